// Stand-in for the host's library nfsetipos: the ABRASF v2 data types (nfse.xsd) in the style that
// xsd.exe writes, and the host's envelopes around them; only the members the plug-in reads.
using System;
using System.Xml.Serialization;

namespace nfsetipos {
    public enum ItemChoiceType { Cnpj, Cpf }

    public class tcCpfCnpj {
        [XmlElement("Cnpj", typeof(string))]
        [XmlElement("Cpf", typeof(string))]
        [XmlChoiceIdentifier("ItemElementName")]
        public string Item;

        [XmlIgnore]
        public ItemChoiceType ItemElementName;
    }

    public class tcIdentificacaoRps {
        public string Numero;
        public string Serie;
    }

    public class tcInfRps {
        public tcIdentificacaoRps IdentificacaoRps;
        [XmlElement(DataType = "date")]
        public DateTime DataEmissao;
    }

    public class tcValoresDeclaracaoServico {
        public decimal ValorServicos;
        public decimal ValorPis;
        public decimal ValorCofins;
        public decimal ValorInss;
        public decimal ValorIr;
        public decimal ValorCsll;
        public decimal OutrasRetencoes;
        public decimal ValorIss;
        public decimal Aliquota;
        public decimal DescontoIncondicionado;
        public decimal DescontoCondicionado;
    }

    public class tcDadosServico {
        public tcValoresDeclaracaoServico Valores;
        public sbyte IssRetido;
        public int CodigoCnae;
        public string CodigoTributacaoMunicipio;
        public string Discriminacao;
        public int CodigoMunicipio;
        public sbyte ExigibilidadeISS;
    }

    public class tcIdentificacaoPrestador {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    public class tcIdentificacaoTomador {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    public class tcEndereco {
        public string Endereco;
        public string Numero;
        public string Complemento;
        public string Bairro;
        public int CodigoMunicipio;
        public string Uf;
        public string Cep;
    }

    public class tcContato {
        public string Telefone;
        public string Email;
    }

    public class tcDadosTomador {
        public tcIdentificacaoTomador IdentificacaoTomador;
        public string RazaoSocial;
        public tcEndereco Endereco;
        public tcContato Contato;
    }

    public class tcDadosPrestador {
        public tcIdentificacaoPrestador IdentificacaoPrestador;
        public string RazaoSocial;
        public string NomeFantasia;
        public tcEndereco Endereco;
        public tcContato Contato;
    }

    public class tcInfDeclaracaoPrestacaoServico {
        public tcInfRps Rps;
        public tcDadosServico Servico;
        public tcIdentificacaoPrestador Prestador;
        public tcDadosTomador Tomador;
    }

    public class tcDeclaracaoPrestacaoServico {
        public tcInfDeclaracaoPrestacaoServico InfDeclaracaoPrestacaoServico;
    }

    public class tcLoteRps {
        public tcCpfCnpj CpfCnpj;
        [XmlArrayItem("Rps", IsNullable = false)]
        public tcDeclaracaoPrestacaoServico[] ListaRps;
    }

    public class EnviarLoteRpsEnvio {
        public tcLoteRps LoteRps;
    }

    public class ConsultarLoteRpsEnvio {
        public tcIdentificacaoPrestador Prestador;
        public string Protocolo;
    }

    // The host's envelopes: the ABRASF message plus what the host adds for a file-based municipality.

    public class ComplementoLote {
        public tcDadosPrestador DadosPrestador;
        public string NomeMunicipioPrestador;
    }

    public class ComplementoRps {
        public tcIdentificacaoRps IdentificacaoRps;
        public string Observacao;
        public string InscricaoEstadualTomador;
        public string NomeMunicipioTomador;
    }

    public class ComplementoServico {
        public tcIdentificacaoRps IdentificacaoRps;
        public decimal Quantidade;
        public tcDadosServico Servico;
        public decimal ValorUnitario;
    }

    public class BeltaroEnviarLoteRpsEnvio {
        public EnviarLoteRpsEnvio EnviarLoteRpsEnvio;
        public ComplementoLote ComplementoLote;
        [XmlElement("ComplementoRps")]
        public ComplementoRps[] ComplementoRps;
        [XmlElement("ComplementoServicos")]
        public ComplementoServico[] ComplementoServicos;
        public string Arquivo;
    }

    public class BeltaroConsultarLoteRpsEnvio {
        public ConsultarLoteRpsEnvio ConsultarLoteRpsEnvio;
        public string Arquivo;
    }

    public class BeltaroConsultarNfseRpsEnvio { }

    public class BeltaroConsultarNfseEnvio { }

    public class BeltaroCancelarNfseEnvio { }
}
