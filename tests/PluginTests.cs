/*
 * Checks the plug-in's batch send and batch query through the interface the host calls. xUnit
 * builds a new instance for each test, so each test has its own folder under the temp path: the
 * plug-in creates it when it writes, and Dispose deletes it. Envelopes come from envio_lote.xml
 * and consulta_lote.xml in the working directory and are changed in memory before they are sent. A
 * send writes one fixed-width line per RPS to Arquivo plus .txt, and the tests read fields back by
 * column. The query tests first send a batch, then build a return file from its second line and
 * search it.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using nfsecomum;
using nfsetipos;
using Xunit;

namespace tests {
    /// <summary>
    /// Calls the plug-in as the host does: through IPluginSolucao, in pt-BR, from the folder where
    /// municipios_prefeituramoderna.txt lies, with the example's envelopes.
    /// </summary>
    public class PluginTests : IDisposable {
        /// <summary>
        /// The return folder that the first test finds after sending envio_lote.xml unchanged shows
        /// that the example's batch is sent for this CNPJ.
        /// </summary>
        private const string CNPJ = "12345678000195";
        private readonly IPluginSolucao plugin = new plugins.plugin_prefeituramoderna();
        /// <summary>
        /// The GUID in format N is 32 hex digits with no dashes, so tests running in parallel never
        /// share a folder. Nothing here creates the folder; the last-but-one test relies on that.
        /// </summary>
        private readonly string pasta = Path.Combine(Path.GetTempPath(), "plugin_prefeituramoderna_" + Guid.NewGuid().ToString("N"));

        public PluginTests() {
            // Decimals are then written with a comma, as in 950,00 below.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("pt-BR");
            // This makes the relative names of the example envelopes and of the settings file
            // resolve in the test output folder.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
        }

        public void Dispose() {
            if (Directory.Exists(pasta)) Directory.Delete(pasta, true);
        }

        private static T Le<T>(string arquivo) {
            using (StreamReader leitor = new StreamReader(arquivo)) return (T)new XmlSerializer(typeof(T)).Deserialize(leitor);
        }

        private string Envia(BeltaroEnviarLoteRpsEnvio envio) {
            string resposta = "";
            plugin.BeltaroEnviarLoteRps(envio, pasta, null, ref resposta);
            return resposta;
        }

        private string[] EnviaLinhas(BeltaroEnviarLoteRpsEnvio envio) {
            // Code 00 in the reply means the batch was written. Otherwise the test fails here
            // before it reads the file.
            Assert.Contains("<Codigo>00</Codigo>", Envia(envio));
            return File.ReadAllLines(Path.Combine(pasta, envio.Arquivo + ".txt"));
        }

        private string Consulta(string cnpj, string protocolo, string arquivos) {
            BeltaroConsultarLoteRpsEnvio envio = Le<BeltaroConsultarLoteRpsEnvio>("consulta_lote.xml");
            // The pipe-separated names in arquivos are return files without their .txt extension,
            // looked for in the provider's return folder.
            envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item = cnpj;
            envio.ConsultarLoteRpsEnvio.Protocolo = protocolo;
            envio.Arquivo = arquivos;
            string resposta = "";
            plugin.BeltaroConsultarLoteRps(envio, pasta, null, ref resposta);
            return resposta;
        }

        /// <summary>
        /// Sends the example's batch for the provider and leaves its second line in the provider's
        /// return folder as ret1.txt, with the first 35 characters the municipality fills in.
        /// </summary>
        private void PreparaRetorno(string cnpj) {
            BeltaroEnviarLoteRpsEnvio envio = Le<BeltaroEnviarLoteRpsEnvio>("envio_lote.xml");
            envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item = cnpj;
            // Index 1 is the second RPS, number 000000000000002, series 00001.
            string linha = EnviaLinhas(envio)[1];
            // The 35 characters are 15 digits, one more character and the date-time 13/12/2026
            // 10:15:00. The query expects the 15 digits back in the note number 202600000000042.
            File.WriteAllText(Path.Combine(pasta, "Beltaro_Retorno_" + cnpj, "ret1.txt"),
                              "000000000000042113/12/2026 10:15:00" + linha.Substring(35) + "\r\n");
        }

        [Fact]
        public void EnviarLoteRps_EscreveUmaLinhaPorRpsNasPosicoesFixas() {
            BeltaroEnviarLoteRpsEnvio envio = Le<BeltaroEnviarLoteRpsEnvio>("envio_lote.xml");
            // With codes that match no municipality, the codes come from the list by name and UF.
            envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio = 0;
            envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.CodigoMunicipio = 0;
            // A description on two lines and a taker without UF still give one line of the same width.
            envio.ComplementoServicos[0].Servico.Discriminacao = "Desenvolvimento\r\nde sistemas";
            envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Tomador.Endereco.Uf = null;

            string[] linhas = EnviaLinhas(envio);

            // The envelope carries two RPS, so the file has two lines.
            Assert.Equal(2, linhas.Length);
            Assert.Equal(linhas[0].Length, linhas[1].Length);
            Assert.True(Directory.Exists(Path.Combine(pasta, "Beltaro_Retorno_" + CNPJ)));
            // The 22 characters at column 56 are the 2-character nature, the 15-digit RPS number
            // and the 5-digit series.
            Assert.Equal("01" + "000000000000001" + "00001", linhas[0].Substring(56, 22));
            Assert.Equal("01" + "000000000000002" + "00001", linhas[1].Substring(56, 22));
            Assert.Equal("13/12/2026", linhas[0].Substring(79, 10));
            // The 16-character value field is zero-padded on the left, with the pt-BR decimal
            // comma.
            Assert.Equal("0000000000950,00", linhas[0].Substring(110, 16));
            // Each of CR and LF becomes a space, so the two-line description keeps two spaces, and
            // the description is set between tildes.
            Assert.Contains("~Desenvolvimento  de sistemas~", linhas[0]);
            // Although both codes were set to 0, the line still holds code 4115200 in a 15-digit
            // field, found through the lookup by name and UF.
            Assert.Equal("000000004115200", linhas[0].Substring(2197, 15));
            // The name fills its 35-character field exactly, and the test expects the ç as a
            // space.
            Assert.Equal("Prestadora de Servi os Exemplo Ltda", linhas[0].Substring(2258, 35));
        }

        [Fact]
        public void EnviarLoteRps_RecusaNomeForaDaPasta() {
            BeltaroEnviarLoteRpsEnvio envio = Le<BeltaroEnviarLoteRpsEnvio>("envio_lote.xml");
            // A relative name that climbs out of the folder must be refused, and the check below
            // confirms nothing was written beside it.
            envio.Arquivo = @"..\fora";

            Assert.Contains("<Codigo>E99</Codigo><Mensagem>Nome de arquivo inválido", Envia(envio));
            Assert.False(File.Exists(Path.Combine(pasta, "..", "fora.txt")));
        }

        [Theory]
        [InlineData(3, 1, 4115200, "03")]  // exigibility 3 wins over retention
        [InlineData(1, 1, 4115200, "01")]  // retained in the provider's municipality
        [InlineData(1, 1, 4106902, "02")]  // retained elsewhere
        public void EnviarLoteRps_NaturezaOperacao(sbyte exigibilidade, sbyte issRetido, int codigoMunicipio, string natureza) {
            BeltaroEnviarLoteRpsEnvio envio = Le<BeltaroEnviarLoteRpsEnvio>("envio_lote.xml");
            tcDadosServico servico = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico;
            servico.ExigibilidadeISS = exigibilidade;
            servico.IssRetido = issRetido;
            servico.CodigoMunicipio = codigoMunicipio;

            // Only the 2-character nature at column 56 of the first line is checked.
            Assert.Equal(natureza, EnviaLinhas(envio)[0].Substring(56, 2));
        }

        [Fact]
        public void EnviarLoteRps_TipoPessoa() {
            BeltaroEnviarLoteRpsEnvio envio = Le<BeltaroEnviarLoteRpsEnvio>("envio_lote.xml");
            string[] linhas = EnviaLinhas(envio);
            // The taker's type follows the taker's 14-digit CNPJ or CPF field.
            int pos = linhas[0].IndexOf("98765432000198") + 14;
            // The first taker gets 02 and the second gets 01. The same column is used for both
            // because the lines share one layout.
            Assert.Equal("02", linhas[0].Substring(pos, 2));
            Assert.Equal("01", linhas[1].Substring(pos, 2));

            // The second send writes exterior.txt, so it reads a fresh file. UF EX then gives type
            // 03.
            envio.Arquivo = "exterior";
            envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Tomador.Endereco.Uf = "EX";
            Assert.Equal("03", EnviaLinhas(envio)[0].Substring(pos, 2));
        }

        [Fact]
        public void ConsultarLoteRps_AchaRpsNoArquivoDeRetorno() {
            PreparaRetorno(CNPJ);

            // The protocol is series.number, so 1.2 means series 1, number 2, which matches the
            // second RPS. The missing file listed first does not stop the search in ret1.
            string resposta = Consulta(CNPJ, "1.2", "nao_existe|ret1");

            // Situation 4 is given when the RPS is found; the not-found test expects 2.
            Assert.Contains("<Situacao>4</Situacao>", resposta);
            Assert.Contains("<InfNfse><Numero>202600000000042</Numero>", resposta);
            // The return file's dd/MM/yyyy HH:mm:ss date comes back in ISO form.
            Assert.Contains("<DataEmissao>2026-12-13T10:15:00</DataEmissao>", resposta);
            Assert.Contains("<IdentificacaoRps><Numero>000000000000002</Numero><Serie>00001</Serie>", resposta);
        }

        [Fact]
        public void ConsultarLoteRps_RetirarZerosRpsSerie() {
            const string cnpj = "11222333000181";
            // The setting is keyed by this second CNPJ, so this test's sends and return folder are
            // separate from those of the CNPJ constant.
            File.WriteAllText(Funcoes.FunGenericas.ARQUIVO, cnpj + ";retirarZerosRpsSerie=sim\n");
            PreparaRetorno(cnpj);

            // With the setting, 000000000000002 becomes 2 and 00001 becomes 1.
            Assert.Contains("<IdentificacaoRps><Numero>2</Numero><Serie>1</Serie>", Consulta(cnpj, "1.2", "ret1"));
        }

        [Theory]
        [InlineData("1.3", "O RPS de série.número 1.3, não foi encontrado no arquivo ret1.txt!")]
        [InlineData("2", "O RPS de série.número ., não foi encontrado no arquivo ret1.txt!")]  // no dot: nothing to split
        public void ConsultarLoteRps_NaoAchaRpsListaErros(string protocolo, string mensagem) {
            PreparaRetorno(CNPJ);

            // Three names give three errors: the RPS is missing from ret1, nao_existe does not
            // exist, and the name ..\ret1 is refused.
            string resposta = Consulta(CNPJ, protocolo, @"ret1|nao_existe|..\ret1");

            Assert.Contains("<Situacao>2</Situacao>", resposta);
            Assert.Contains("<Codigo>E99</Codigo><Mensagem>" + mensagem, resposta);
            Assert.Contains("<Codigo>E99</Codigo><Mensagem>Arquivo não encontrado: ", resposta);
            Assert.Contains(@"<Codigo>E99</Codigo><Mensagem>Arquivo inválido: ..\ret1!", resposta);
        }

        [Fact]
        public void OperacoesNaoOferecidas_RespondemNaoImplementada() {
            string sincrono = "", nfseRps = "", nfse = "", cancelar = "";
            plugin.BeltaroEnviarLoteRpsSincrono(Le<BeltaroEnviarLoteRpsEnvio>("envio_lote.xml"), pasta, null, 1, 0, ref sincrono);
            plugin.BeltaroConsultarNfseRps(new BeltaroConsultarNfseRpsEnvio(), pasta, null, ref nfseRps);
            plugin.BeltaroConsultarNfse(new BeltaroConsultarNfseEnvio(), pasta, null, ref nfse);
            plugin.BeltaroCancelarNfse(new BeltaroCancelarNfseEnvio(), pasta, null, ref cancelar);

            Assert.Equal(Rotinas.OperacaoNaoImplementada("EnviarLoteRpsSincrono"), sincrono);
            Assert.Equal(Rotinas.OperacaoNaoImplementada("ConsultarNfseRps"), nfseRps);
            Assert.Equal(Rotinas.OperacaoNaoImplementada("ConsultarNfse"), nfse);
            Assert.Equal(Rotinas.OperacaoNaoImplementada("CancelarNfse"), cancelar);
            // None of the four operations writes anything, so the folder is never created.
            Assert.False(Directory.Exists(pasta));
        }

        [Fact]
        public void RetornaURLs_DaAPastaCompartilhada() {
            string producao = "", homologacao = "";
            plugin.RetornaURLs(ref producao, ref homologacao);

            // Production and homologation get the same value, which the example program uses as
            // its folder when none is given.
            Assert.Equal("PASTA_COMPARTILHADA_NO_SERVIDOR", producao);
            Assert.Equal(producao, homologacao);
        }
    }
}
