/*
 * Writes each RPS of a lot as one fixed-width line in a text file placed in the folder given as
 * url, and answers lot queries by finding that RPS in return files under
 * url\Beltaro_Retorno_<provider CPF/CNPJ>, then wrapping the matching line in a
 * ConsultarLoteRpsResposta XML. Sending runs BeltaroEnviarLoteRps → Municipio.Carrega →
 * MontaRegistro, which builds each column with alfa, num, valor and the per-field helpers, writes
 * a temporary file and rewrites it as ASCII under the requested name. Querying runs
 * BeltaroConsultarLoteRps → retornaArquivos → ExtraiSerieNumRpsProtocolo → a line match →
 * preencheDadosNota → retornoConsultaLote, with error fragments gathered in gsMensagemRetorno.
 * Both directions depend on the same column offsets for the RPS number and series, and the static
 * municipality list must be loaded before Pesquisa is called. Synchronous sending, NFS-e queries
 * and cancellation are answered as not implemented.
 */
using System;
using System.IO;
using System.Collections;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using nfsecomum;
using nfsetipos;

namespace plugins {
    /// <summary>
    /// Implements IPluginSolucao with files rather than a web service: url is used as a folder path
    /// everywhere, and the certificate and retry parameters are accepted but not read by this
    /// class.
    /// </summary>
    public class plugin_prefeituramoderna : IPluginSolucao {
        private const string VERSAONOVA = "2";
        /// <summary>
        /// VERSAO is logged at the start of every public Beltaro method, so the log shows which
        /// plugin text handled each call.
        /// </summary>
        private const string VERSAO     = "v2 04/11/2023";
        private const string NAMESPACE  = "";
        /// <summary>
        /// Prefix of the per-provider return folder; DiretorioRetorno appends the provider's
        /// CPF/CNPJ to it, and both file methods place that folder directly under url.
        /// </summary>
        private const string DIR_RETORNO =  @"Beltaro_Retorno_";

        /// <summary>
        /// Both environments receive the same value, and the other methods treat it as a folder,
        /// building paths by joining it with a backslash.
        /// </summary>
        public void RetornaURLs(ref string producao, ref string homologacao)
        {
          producao    = "PASTA_COMPARTILHADA_NO_SERVIDOR";
          homologacao = "PASTA_COMPARTILHADA_NO_SERVIDOR";
        }
        
        /// <summary>
        /// An empty CNPJ is only logged; the bare prefix is still returned. A null CNPJ skips the
        /// log and, through string concatenation, yields the same bare prefix.
        /// </summary>
        private string DiretorioRetorno(string psPrestadorCnpj)
        {
            if (psPrestadorCnpj == "")
            {
                Log.WriteLine("ERRO: diretório padrão de retorno não encontrado: Beltaro_Retorno_<cnpj do prestador>.");   
            }

            return (DIR_RETORNO+psPrestadorCnpj);
        }

        /// <summary>
        /// Left-aligned text field of exactly tam characters: null becomes empty, surrounding
        /// spaces are trimmed, longer text keeps its first tam characters and shorter text is
        /// padded with spaces on the right, e.g. alfa(" SP ", 3) gives "SP ".
        /// </summary>
        private string alfa(string valor, int tam) {
          if (valor == null) valor = ""; else valor = valor.Trim();
          if (valor.Length > tam) {
             return(valor.Substring(0, tam));
          }
          return(valor.PadRight(tam, ' '));
        }

        private string num(int valor, int tam) {
           return(num(valor.ToString(), tam));
        }

        /// <summary>
        /// Right-aligned numeric field of exactly tam characters: after trimming, only dots are
        /// removed, so '/' or '-' stay in; longer text keeps its leftmost tam characters and
        /// shorter text is padded with zeros, e.g. num("1.234", 7) gives "0001234".
        /// </summary>
        private string num(string valor, int tam) {
          if (valor == null) valor = ""; else valor = valor.Trim();
          valor = valor.Replace(".", "");
          if (valor.Length > tam) return (valor.Substring(0, tam));
          return(valor.PadLeft (tam, '0'));
        }

        private string data(DateTime valor) {
          return (valor.ToString ("yyyyMMdd"));
        }

        /// <summary>
        /// Fixed 16-character amount with 13 integer digits and two decimals. The format's '.'
        /// prints the culture's decimal separator and any '.' left is turned into ',', so 1234.5
        /// gives "0000000001234,50" either way. A negative amount gains a leading minus and one
        /// more character.
        /// </summary>
        private string valor(decimal valor) {
           string v = valor.ToString("0000000000000.00");
           return(v.Replace(".", ","));
        }

        /// <summary>
        /// Two-digit nature code: ExigibilidadeISS 3 takes precedence; otherwise retained ISS gives
        /// "01" when the service municipality code equals the provider's and "02" when it differs;
        /// every other case is "01".
        /// </summary>
        private string NaturezaOperacao(tcInfDeclaracaoPrestacaoServico pInfDecPresServ, int piCodigoMunicipioPrestador)
        {
            if (pInfDecPresServ.Servico.ExigibilidadeISS == 3)
            {
                return "03";
            }
            else if (pInfDecPresServ.Servico.IssRetido == 1)
            {
                if (pInfDecPresServ.Servico.CodigoMunicipio == piCodigoMunicipioPrestador)
                {
                    return "01";
                }
                else
                {
                    return "02";
                }
            }
            return "01";
        }

        /// <summary>
        /// Net amount: ValorServicos minus both discounts, e.g. 1000 - 50 - 0 = 950 gives
        /// "0000000000950,00". MontaRegistro writes this same value in two separate columns.
        /// </summary>
        private string ValorServico(tcInfDeclaracaoPrestacaoServico pInfDecPresServ)
        {
            decimal vlServico = (pInfDecPresServ.Servico.Valores.ValorServicos - 
                                pInfDecPresServ.Servico.Valores.DescontoIncondicionado - 
                                pInfDecPresServ.Servico.Valores.DescontoCondicionado);

            return valor(vlServico);
        }

        /// <summary>
        /// Builds the description field, always exactly 2000 characters: one
        /// "~HR~qty~text~unit~total" block per matching service item, then "~", then the RPS
        /// observation and values. Line breaks become spaces, so the record stays on one line.
        /// Longer text is cut at 2000 characters; shorter text is padded with spaces.
        /// </summary>
        private string Discriminacao(BeltaroEnviarLoteRpsEnvio envio, string psSerie, string psNumero)
        {
            string sDiscriminacao = "";

            // A service item belongs to the RPS only when both series and number strings are equal
            // exactly, so "1" in one array and "001" in the other do not match.
            for (int iItem = 0; iItem < envio.ComplementoServicos.Length; iItem++)
            {
                if ((psSerie == envio.ComplementoServicos[iItem].IdentificacaoRps.Serie) && (psNumero == envio.ComplementoServicos[iItem].IdentificacaoRps.Numero))
                {                                           
                    sDiscriminacao += "~HR~" + envio.ComplementoServicos[iItem].Quantidade + "~" + 
                                      envio.ComplementoServicos[iItem].Servico.Discriminacao + "~" + 
                                      envio.ComplementoServicos[iItem].ValorUnitario + "~" + 
                                      envio.ComplementoServicos[iItem].Servico.Valores.ValorServicos.ToString("N2");
                }
            }

            // The lone "~" separates the item blocks from the RPS data even when no item matched.
            sDiscriminacao += "~";

            tcValoresDeclaracaoServico valoresServico;
            // ComplementoRps and ListaRps are read as parallel arrays: entry iItem of one is taken
            // to describe entry iItem of the other, and ListaRps is indexed before the
            // series/number test, so it needs at least as many entries as ComplementoRps.
            for (int iItem = 0; iItem < envio.ComplementoRps.Length; iItem++)
            {
                valoresServico = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[iItem].InfDeclaracaoPrestacaoServico.Servico.Valores;

                if ((psSerie == envio.ComplementoRps[iItem].IdentificacaoRps.Serie) && (psNumero == envio.ComplementoRps[iItem].IdentificacaoRps.Numero))
                {
                    sDiscriminacao += "@@" + envio.ComplementoRps[iItem].Observacao;
                    // ValorServicos is appended without a format string, so it shows only the
                    // digits the value holds, while the discount total below uses N2, with two
                    // decimals and group separators.
                    sDiscriminacao += "#@" + valoresServico.ValorServicos;

                    if (valoresServico.DescontoIncondicionado > 0 || valoresServico.DescontoCondicionado > 0)
                    {
                        sDiscriminacao += "&DI&" + (valoresServico.DescontoIncondicionado + valoresServico.DescontoCondicionado).ToString("N2");
                    }
                    if (envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[iItem].InfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.InscricaoMunicipal != null) {
                       sDiscriminacao += "&M&" + envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[iItem].InfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.InscricaoMunicipal;
                    }
                    if (envio.ComplementoRps[iItem].InscricaoEstadualTomador != null) {
                        sDiscriminacao += "&E&" + envio.ComplementoRps[iItem].InscricaoEstadualTomador;
                    }
                }
            }

            // Removing CR and LF keeps the whole RPS on one output line, since each record is
            // written with a single WriteLine.
            sDiscriminacao = sDiscriminacao.Replace('\r', ' ').Replace('\n', ' ');

            if (sDiscriminacao.Length > 2000)
            {
                return sDiscriminacao.Substring(0, 2000);
            }
            else
            {
                // alfa also trims, so leading and trailing spaces of the built text are dropped
                // before the padding to 2000.
                return alfa(sDiscriminacao, 2000);
            }
        }

        /// <summary>
        /// Counts matching service items, not their quantities: three items of quantity 2 give "3".
        /// MontaRegistro pads the count to 15 digits.
        /// </summary>
        private string QuantidadeServico(BeltaroEnviarLoteRpsEnvio envio, string psSerie, string psNumero)
        {      
            int iQuantidade = 0;              
            for (int iItem = 0; iItem < envio.ComplementoServicos.Length; iItem++)
            {
                if ((psSerie == envio.ComplementoServicos[iItem].IdentificacaoRps.Serie) && (psNumero == envio.ComplementoServicos[iItem].IdentificacaoRps.Numero))
                {
                    iQuantidade += 1;
                }
            }

            return iQuantidade.ToString();
        }

        /// <summary>
        /// Person type: UF "EX" gives "03" before the document is looked at; a CNPJ gives "02"; any
        /// other document kind gives "01".
        /// </summary>
        private string TipoPessoa(tcDadosTomador pDadosTomador)
        {
            if (pDadosTomador.Endereco.Uf == "EX")
            {
                return "03";
            }
            else if (pDadosTomador.IdentificacaoTomador.CpfCnpj.ItemElementName == ItemChoiceType.Cnpj)
            {
                return "02";
            }
            return "01";
        }

        private string CodigoMunicipioServico(int piCodMunicipioServico,
                                              int piCodMunicipioTomador,
                                              string psMunicipioTomador,
                                              string psUfTomador,
                                              int piCodMunicipioPrestador,
                                              string psMunicipioPrestador,
                                              string psUfPrestador)
        {
            // Chooses whose name and UF to look up: the provider's when the service municipality
            // code equals the provider's, otherwise the tomador's. Pesquisa falls back to the
            // service code when the name is not listed, and the result is zero-padded to 15
            // digits.
            if (piCodMunicipioServico == piCodMunicipioPrestador)
            {
                return num(Municipio.Pesquisa(psMunicipioPrestador, psUfPrestador, piCodMunicipioServico), 15);
            }
            else
            {
                return num(Municipio.Pesquisa(psMunicipioTomador, psUfTomador, piCodMunicipioServico), 15);
            }
        }

        /// <summary>
        /// Writes one line per RPS in ListaRps order; ComplementoRps[iItem] supplies the tomador's
        /// municipality name, so it must line up with ListaRps. Municipio.Carrega must have run
        /// first, or each Pesquisa call logs an error and yields 0.
        /// </summary>
        private void MontaRegistro(StreamWriter arq, BeltaroEnviarLoteRpsEnvio envio) {

          tcLoteRps loteRps = envio.EnviarLoteRpsEnvio.LoteRps;
          int iItem;
          for (iItem=0; iItem<loteRps.ListaRps.Length; iItem++) {

              // Offsets of the record: 35 + 6 + 15 = 56 characters precede the two-digit nature
              // code, so the 15-digit RPS number starts at zero-based 58 and the 5-digit series at
              // 73. PadLeft never shortens, so a longer number or series shifts every later
              // column.
              tcInfDeclaracaoPrestacaoServico infServico = loteRps.ListaRps[iItem].InfDeclaracaoPrestacaoServico;

               int iSerie;
               // A non-numeric series is only logged; the record is still written with the series
               // text as given, and iSerie is not read afterwards.
               if (!int.TryParse(infServico.Rps.IdentificacaoRps.Serie, out iSerie))
               {
                   Log.WriteLine("ERRO: A serie deve ser numerica: " + infServico.Rps.IdentificacaoRps.Serie);
               }

               // The trade-name column uses NomeFantasia only when it holds non-blank text;
               // otherwise it repeats RazaoSocial.
               string sNomeFantasiaPrestador = envio.ComplementoLote.DadosPrestador.RazaoSocial;

               if(envio.ComplementoLote.DadosPrestador.NomeFantasia != null)
               {
                  if(envio.ComplementoLote.DadosPrestador.NomeFantasia.Trim() != "") 
                  {
                    sNomeFantasiaPrestador = envio.ComplementoLote.DadosPrestador.NomeFantasia;             
                  }
               }

              // Each field has a fixed width. Changing any width shifts every later column,
              // including the number/series positions that BeltaroConsultarLoteRps and
              // preencheDadosNota read back.
              arq.WriteLine("0000000000000001                   " +                    //  1 -  35
                            infServico.Rps.DataEmissao.ToString("yyyyMM") +            // 36 -  41
                            "000000000000000" +                                        // 42 -  56
                            NaturezaOperacao(infServico, envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio) +
                            infServico.Rps.IdentificacaoRps.Numero.PadLeft(c_NumeroRPS_tam, '0') +
                            infServico.Rps.IdentificacaoRps.Serie.PadLeft(c_Serie_tam, '0') +
                            "1" +
                            infServico.Rps.DataEmissao.ToString("dd/MM/yyyy") +
                            "100000000000000000000" +
                            ValorServico(infServico) +
                            num(infServico.Servico.CodigoCnae, 7) +
                            num(infServico.Servico.CodigoTributacaoMunicipio, 15) +
                            ValorServico(infServico) +
                            valor(infServico.Servico.Valores.Aliquota) +
                            valor(infServico.Servico.Valores.ValorIss) +
                            infServico.Servico.IssRetido +
                            Discriminacao(envio, infServico.Rps.IdentificacaoRps.Serie, infServico.Rps.IdentificacaoRps.Numero) +
                            CodigoMunicipioServico(infServico.Servico.CodigoMunicipio,
                                                   infServico.Tomador.Endereco.CodigoMunicipio,
                                                   envio.ComplementoRps[iItem].NomeMunicipioTomador,
                                                   infServico.Tomador.Endereco.Uf,
                                                   envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio,
                                                   envio.ComplementoLote.NomeMunicipioPrestador,
                                                   envio.ComplementoLote.DadosPrestador.Endereco.Uf) +
                            num(QuantidadeServico(envio, infServico.Rps.IdentificacaoRps.Serie, infServico.Rps.IdentificacaoRps.Numero), 15) +
                            valor(infServico.Servico.Valores.ValorServicos) +
                            num(infServico.Prestador.InscricaoMunicipal, 15) +
                            alfa(envio.ComplementoLote.DadosPrestador.RazaoSocial, 115) +
                            alfa(sNomeFantasiaPrestador, 60) +
                            num(envio.ComplementoLote.DadosPrestador.IdentificacaoPrestador.CpfCnpj.Item, 14) +
                            alfa(envio.ComplementoLote.DadosPrestador.Endereco.Endereco, 125) +
                            alfa(envio.ComplementoLote.DadosPrestador.Endereco.Numero, 10) +
                            alfa(envio.ComplementoLote.DadosPrestador.Endereco.Complemento, 60) +
                            alfa(envio.ComplementoLote.DadosPrestador.Endereco.Bairro, 60) +
                            num(Municipio.Pesquisa(envio.ComplementoLote.NomeMunicipioPrestador,
                                                   envio.ComplementoLote.DadosPrestador.Endereco.Uf,
                                                   envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio), 15) +
                            alfa(envio.ComplementoLote.DadosPrestador.Endereco.Uf, 2) +
                            num(envio.ComplementoLote.DadosPrestador.Endereco.Cep, 8) +
                            alfa(envio.ComplementoLote.DadosPrestador.Contato.Email, 80) +
                            alfa(envio.ComplementoLote.DadosPrestador.Contato.Telefone, 11) +
                            num(infServico.Tomador.IdentificacaoTomador.CpfCnpj.Item, 14) +
                            TipoPessoa(infServico.Tomador) +
                            alfa(infServico.Tomador.RazaoSocial, 115) +
                            alfa(infServico.Tomador.Endereco.Endereco, 125) +
                            alfa(infServico.Tomador.Endereco.Numero, 10) +
                            alfa(infServico.Tomador.Endereco.Complemento, 60) +
                            alfa(infServico.Tomador.Endereco.Bairro, 60) +
                            num(Municipio.Pesquisa(envio.ComplementoRps[iItem].NomeMunicipioTomador,
                                                   infServico.Tomador.Endereco.Uf,
                                                   infServico.Tomador.Endereco.CodigoMunicipio), 15) +
                            alfa(infServico.Tomador.Endereco.Uf, 2) +
                            num(infServico.Tomador.Endereco.Cep, 8) +
                            alfa(infServico.Tomador.Contato.Email, 80) +
                            alfa(infServico.Tomador.Contato.Telefone, 11) +
                            "          1" +
                            valor(0) + // Valor Cargas Tributárias
                            valor(infServico.Servico.Valores.ValorPis) +
                            valor(infServico.Servico.Valores.ValorCofins) +
                            valor(infServico.Servico.Valores.ValorInss) +
                            valor(infServico.Servico.Valores.ValorIr) +
                            valor(infServico.Servico.Valores.ValorCsll) +
                            valor(infServico.Servico.Valores.OutrasRetencoes));
            }
        }

        /// <summary>
        /// Tells whether caminho resolves inside pasta. GetFullPath collapses ".." segments, the
        /// appended separator keeps a sibling folder "ab" from passing for "a", and the prefix test
        /// ignores case. Any exception from path resolution, such as invalid characters, counts as
        /// outside.
        /// </summary>
        private static bool DentroDaPasta(string pasta, string caminho)
        {
            try
            {
                string pastaCompleta = Path.GetFullPath(pasta).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                string caminhoCompleto = Path.GetFullPath(caminho);
                return caminhoCompleto.StartsWith(pastaCompleta, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Splits the request's file list on '|' and adds ".txt" only to names with no dot at all,
        /// so "lote1|lote2.ret" gives "lote1.txt" and "lote2.ret". An empty entry, such as after a
        /// trailing '|', becomes ".txt".
        /// </summary>
        private string[] retornaArquivos(string nomeArquivos)
        {
            string[] arquivos;
            arquivos = nomeArquivos.Split('|');

            Log.WriteLine("Numero Arquivos:" + arquivos.Length);
            for (int iNumArq = 0; iNumArq < arquivos.Length; iNumArq++)
            {
                if (!arquivos[iNumArq].Contains("."))
                    arquivos[iNumArq] = arquivos[iNumArq] + ".txt";

                Log.WriteLine("ARQUIVO(" + (iNumArq + 1) + "): " + arquivos[iNumArq]);
            }

            return arquivos;
        }

        /// <summary>
        /// Error fragments gathered while a query checks its files; when no file holds the RPS they
        /// become the body of the not-found answer. It is an instance field that
        /// retornoConsultarLoteErro only appends to.
        /// </summary>
        private string gsMensagemRetorno = "";

        /// <summary>
        /// Each fragment gets code E99 and lands inside the single MensagemRetorno element, so
        /// several failed files give several Codigo/Mensagem pairs in that one element.
        /// </summary>
        private void retornoConsultarLoteErro(string mensagemRetorno) {
        gsMensagemRetorno = gsMensagemRetorno 
        + "<Codigo>E99</Codigo>" + mensagemRetorno;
        }

        /// <summary>
        /// Text fields read from one return-file line; codigoAutenticidade is always "0" and
        /// competencia is replaced by the built timestamp before the XML is written.
        /// </summary>
        private class Nota {
           public string numeroNFSe = "";
           public string numeroRps = "";
           public string serieRps = "";
           public string dataEmissao = "";
           public string horaEmissao = "";
           public string codigoAutenticidade = "";
           public string competencia = "";
        }

        private string retornoConsultaLote(Nota nota, string cnpjPrestador) {
        // The date text is parsed with DateTime.Parse under the current culture, rebuilt as
        // year-month-day with two-digit month and day, and joined to the raw time text with "T".
        // This timestamp fills both DataEmissao elements and Competencia.
        string dataExecucao = (DateTime.Parse(nota.dataEmissao).Year + "-" + 
                               DateTime.Parse(nota.dataEmissao).Month.ToString().PadLeft(2, '0') + "-" +
                               DateTime.Parse(nota.dataEmissao).Day.ToString().PadLeft(2, '0') + "T" +
                               nota.horaEmissao);

        // When the provider's setting retirarZerosRpsSerie is "sim" (trimmed, any case), leading
        // zeros are stripped, e.g. "000000000000123" becomes "123"; an all-zero value becomes
        // empty.
        if (Funcoes.FunGenericas.BuscaComplementosConfigurador(cnpjPrestador, "retirarZerosRpsSerie").Trim().ToLower().Equals("sim")) {
           nota.numeroRps = nota.numeroRps.TrimStart('0');
           nota.serieRps = nota.serieRps.TrimStart('0');
        }

        nota.competencia = dataExecucao;

        // Situacao 4 is used for a found RPS; the not-found answer in BeltaroConsultarLoteRps uses
        // 2.
        return ("<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>4</Situacao>" + 
          "<ListaNfse><CompNfse><Nfse><InfNfse>" +
          "<Numero>" + nota.numeroNFSe + "</Numero>" +
          "<CodigoVerificacao>" + nota.codigoAutenticidade + "</CodigoVerificacao>" +
          "<DataEmissao>" + dataExecucao + "</DataEmissao>" +
          "<DeclaracaoPrestacaoServico>" +
          "<InfDeclaracaoPrestacaoServico>" +
          "<Rps><IdentificacaoRps><Numero>" + nota.numeroRps + "</Numero><Serie>" + nota.serieRps + "</Serie><Tipo>1</Tipo></IdentificacaoRps>" + 
          "<DataEmissao>" + dataExecucao + "</DataEmissao> <Status>0</Status></Rps>" +
          "<Competencia>" + nota.competencia + "</Competencia>" +
          "<OptanteSimplesNacional>0</OptanteSimplesNacional>" +
          "<IncentivoFiscal>0</IncentivoFiscal>" +
          "</InfDeclaracaoPrestacaoServico>" +
          "</DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse></ListaNfse></ConsultarLoteRpsResposta>");
        }

        /// <summary>
        /// Splits a protocol "serie.numero" at its first dot: "1.123" gives series "1" and number
        /// "123". Without a dot it only logs and leaves both ref values as they were, which in the
        /// query are the previous file's values or empty.
        /// </summary>
        public static void ExtraiSerieNumRpsProtocolo(string protocolo, ref string numero, ref string serie) {
           int pos = protocolo.IndexOf(".");
           if (pos < 0) {
              Log.WriteLine("ERRO: Protocolo nao esta no formato correto: <serieRPS>.<numeroRPS>!");
              return;
           }
           if (pos > 0) {
              serie = protocolo.Substring (0, pos);
              numero = protocolo.Substring (pos+1, protocolo.Length - serie.Length - 1);
           } else {
              serie = protocolo.Substring (0, 3);
           }
        }

        private static string RetornoSimNao(string psDado) {
            if (psDado == "0") {
               return "nao";
            } else {
               return "sim";
            }
        }

        /// <summary>
        /// Reads one return-file line by zero-based inclusive ranges. The NFS-e number is
        /// characters 22..25 (the year, 4) followed by 4..14 (11), so it is 15 characters long. The RPS
        /// number and series use the same positions the lookup compares against.
        /// </summary>
        private static Nota preencheDadosNota(string sLinha) {
            Nota nota = new Nota();
            nota.numeroNFSe = sLinha.Substring(22, (25 - 22 + 1)) + sLinha.Substring(4, (14 - 4 + 1));
            nota.codigoAutenticidade = "0";
            // The date takes 10 characters (16..25) and the time 8 (27..34); retornoConsultaLote
            // parses the date, so it must be in a form DateTime.Parse accepts under the current
            // culture.
            nota.dataEmissao = sLinha.Substring(16, (25 - 16 + 1));
            nota.horaEmissao = sLinha.Substring(27, (34 - 27 + 1));
            nota.competencia = nota.dataEmissao;
            nota.numeroRps = sLinha.Substring(58, (72 - 58 + 1));
            nota.serieRps = sLinha.Substring(73, (77 - 73 + 1));

            return nota;
        }

        /// <summary>
        /// Name-to-code table loaded from a text file into a static list shared by all instances
        /// and kept for the life of the process.
        /// </summary>
        private class Municipio {
           public int codigo;
           public string nome;
           public string uf;

           private static ArrayList arlMunicipios = null;

           public static void Carrega() {

              // Returns at once when a list is already loaded, so repeated sends read the file
              // only once.
              if (arlMunicipios != null) return;

              // The relative file name is resolved against the process's current directory.
              StreamReader tArq = new StreamReader("municipios_prefeituramoderna.txt" );
              ArrayList lista = new ArrayList();

              string linha;
              using (tArq)
              while ((linha = tArq.ReadLine()) != null) {
                 // Each line is split on single spaces: the first item is the code, the last the
                 // UF (upper-cased), and the items between are joined by one space as the name,
                 // e.g. "123 Vila Nova SP" gives 123, "Vila Nova", "SP". int.Parse throws on a
                 // non-numeric code.
                 string[] items = linha.Split (' ');
                 if (items.Length < 2) {
                    continue;
                 }
                 Municipio m = new Municipio();
                 m.codigo = int.Parse (items [0]);
                 for (int i = 1; i < items.Length - 1; i++) {
                   m.nome += items [i] + " ";
                 }
                 m.nome = m.nome.Trim ();
                 m.uf = items [items.Length - 1].Trim().ToUpper();
                 lista.Add (m);
              }

              // The list is published only after the whole file is read, so a failing parse leaves
              // arlMunicipios null and the next call reads the file again.
              arlMunicipios = lista;
            }

            /// <summary>
            /// Linear search by exact, case-sensitive match on both name and UF; the first hit
            /// wins, and with no hit the given code is returned. Any exception, such as the list
            /// never having been loaded, is logged and gives 0.
            /// </summary>
            public static int Pesquisa(string psCidade, string psUf, int piIbge) {
               try {
                  foreach (Municipio m in arlMunicipios) {
                     if (m.nome.Equals(psCidade) && m.uf.Equals(psUf)) {
                        return m.codigo;
                     }
                  }
                  return piIbge;
               } catch {
                  Log.WriteLine("ERRO na Pesquisa() de municipios: nome: " + psCidade + "; ibge: " + piIbge + "; UfTomador: " + psUf);
                  return 0;
               }
            }
        }

        /// <summary>
        /// Output goes directly under url as envio.Arquivo, with ".txt" appended unless the name
        /// already contains ".txt" somewhere; the provider's return folder is created here but not
        /// written to.
        /// </summary>
        public void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_prefeituramoderna BeltaroEnviarLoteRps " + VERSAO);

            string dirRetorno = DiretorioRetorno(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item);

            if (!System.IO.Directory.Exists(url + @"\" + dirRetorno))
            {
                System.IO.Directory.CreateDirectory(url + @"\" + dirRetorno);
            }

            string nomeArquivo = envio.Arquivo;

            if (!nomeArquivo.Contains(".txt")) nomeArquivo = nomeArquivo + ".txt";

            // The final path is checked against url before anything is written; a name that
            // resolves outside it is refused with code E99.
            if (!DentroDaPasta(url + @"\", url + @"\" + nomeArquivo))
            {
                Log.WriteLine("ERRO: nome de arquivo invalido: " + nomeArquivo);
                resposta = "<EnviarLoteRpsResposta><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Nome de arquivo inválido</Mensagem></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";
                return;
            }

            // Records go first to a fixed temporary file under url; the using block closes it
            // before it is read back.
            using (StreamWriter arqTempNFSE = new StreamWriter(url + @"\temporario.txt"))
            {
                Municipio.Carrega();

                MontaRegistro(arqTempNFSE, envio);
            }
               
            StreamReader arqRead = new StreamReader(url + @"\temporario.txt");
            string texto = arqRead.ReadToEnd();

            // The ASCII round trip turns each non-ASCII character, such as an accented letter,
            // into '?', and the Replace below turns every '?' into a space, including one that was
            // in the data. Each character stays one character, so the fixed columns keep their
            // positions.
            Byte[] bytes = System.Text.Encoding.ASCII.GetBytes(texto);
            string texto_convertido = System.Text.Encoding.ASCII.GetString(bytes);
            
            arqRead.Close();
            arqRead.Dispose();


            // The StreamWriter overwrites any existing file of that name.
            StreamWriter arqWriter = new StreamWriter(url + @"\" + nomeArquivo);
            texto_convertido = texto_convertido.Replace("?", " ");
            arqWriter.Write(texto_convertido);
            arqWriter.Close();

            // Success code 00 and the full output path are reported after the file is closed.
            resposta = "<EnviarLoteRpsResposta><ListaMensagemRetorno><MensagemRetorno><Codigo>00</Codigo><Mensagem>Arquivo " + url + @"\" + nomeArquivo + " gerado com sucesso</Mensagem></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";
        }

        /// <summary>
        /// Synchronous sending is answered through Rotinas.OperacaoNaoImplementada, as are the
        /// NFS-e query and cancel methods below.
        /// </summary>
        public void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta)
        {
            Log.WriteLine("plugin_prefeituramoderna BeltaroEnviarLoteRpsSincrono " + VERSAO);

            resposta = Rotinas.OperacaoNaoImplementada("EnviarLoteRpsSincrono");
        }

        /// <summary>
        /// The widths of the RPS number and series that MontaRegistro writes and the query reads.
        /// </summary>
        private const int c_NumeroRPS_tam = 15;
        private const int c_Serie_tam = 5;

        /// <summary>
        /// Searches the listed files in order inside the provider's return folder for the RPS named
        /// by the protocol; the first matching line ends the search and becomes the answer. Files
        /// that are outside the folder, missing or without the RPS each add an error fragment.
        /// </summary>
        public void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_prefeituramoderna BeltaroConsultarLoteRps " + VERSAO);

            string dirRetorno = DiretorioRetorno(envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item);

            if (!System.IO.Directory.Exists(url + @"\" + dirRetorno))
            {
                System.IO.Directory.CreateDirectory(url + @"\" + dirRetorno);
            }

            string[] arquivos = retornaArquivos(envio.Arquivo);

            bool bAchou = false;
            string numero = "";
            string serie = "";

            for (int numArquivo = 0; numArquivo < arquivos.Length; numArquivo++)
            {            
                if (!System.IO.Directory.Exists(url + @"\" + dirRetorno))
                {
                     System.IO.Directory.CreateDirectory(url + @"\" + dirRetorno);
                }

                string pathArquivo = url + @"\" + dirRetorno + @"\" + arquivos[numArquivo];

                // Each joined name is resolved and checked, so a name that leads outside the
                // return folder is rejected and the next file is tried.
                if (!DentroDaPasta(url + @"\" + dirRetorno, pathArquivo))
                {
                    Log.WriteLine("Arquivo " + arquivos[numArquivo] + " fora do diretorio de retorno!");
                    retornoConsultarLoteErro("<Mensagem>Arquivo inválido: " + arquivos[numArquivo] + "!</Mensagem><Correcao>Pesquise novamente um arquivo existente no diretório (" + dirRetorno + ").</Correcao>");
                }
                else if (!System.IO.File.Exists(pathArquivo))
                {
                    Log.WriteLine("Arquivo " + pathArquivo + ", não encontrado!");
                    retornoConsultarLoteErro("<Mensagem>Arquivo não encontrado: " + pathArquivo + "!</Mensagem><Correcao>Pesquise novamente um arquivo existente no diretório (" + dirRetorno + ").</Correcao>");
                }
                else
                {
                    StreamReader arqRead = new StreamReader(pathArquivo);
                    string sLinha;

                    // The protocol is parsed again for every file; it yields the same values each
                    // time.
                    ExtraiSerieNumRpsProtocolo (envio.ConsultarLoteRpsEnvio.Protocolo, ref numero, ref serie);

                    using (arqRead)
                    while ((sLinha = arqRead.ReadLine()) != null)
                    {
                        // Series and number from the protocol are zero-padded to the column widths
                        // and compared with the line's characters 73..77 and 58..72: protocol
                        // "1.123" needs "00001" and "000000000000123" there. Every line read must
                        // be at least 78 characters long, or Substring throws.
                        if (((serie.PadLeft(c_Serie_tam, '0')) == sLinha.Substring(73, c_Serie_tam)) &&
                            ((numero.PadLeft(c_NumeroRPS_tam, '0')) == sLinha.Substring(58, c_NumeroRPS_tam)))
                        {
                            resposta = retornoConsultaLote(preencheDadosNota(sLinha), envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item);
                            bAchou = true;
                            break;
                        }
                    }

                    // This fragment is added after every file that was read, found or not; it only
                    // reaches the caller when no file matched, because a match sets resposta and
                    // the not-found answer is built only while bAchou stays false.
                    retornoConsultarLoteErro("<Mensagem>O RPS de série.número " + serie + "." + numero + ", não foi encontrado no arquivo " + arquivos[numArquivo] + "!</Mensagem><Correcao>Pesquise novamente esse RPS em outro arquivo</Correcao>");
                }

                if (bAchou)
                    break;
            }

            // Situacao 2 carrying all gathered fragments is the answer when no listed file held
            // the RPS, including when every file was rejected.
            if (!bAchou)
                resposta = "<ConsultarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>2</Situacao><ListaMensagemRetorno><MensagemRetorno>" + gsMensagemRetorno + "</MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>";
        }

        public void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_prefeituramoderna BeltaroConsultarNfseRps " + VERSAO);

            resposta = Rotinas.OperacaoNaoImplementada("ConsultarNfseRps");
        }

        public void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_prefeituramoderna BeltaroConsultarNfse " + VERSAO);

            resposta = Rotinas.OperacaoNaoImplementada("ConsultarNfse");
        }

        /// <summary>
        /// Cancellation is likewise answered as not implemented.
        /// </summary>
        public void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_prefeituramoderna BeltaroCancelarNfse " + VERSAO);

            resposta = Rotinas.OperacaoNaoImplementada("CancelarNfse");
        }
    }
}
