// Stand-in for the host's library nfsecomum: the plug-in interface, the host's log and its
// "not implemented" reply, only as far as the plug-in calls them.
using System;
using System.Security.Cryptography.X509Certificates;
using nfsetipos;

namespace nfsecomum {
    /// <summary>
    /// What the host calls on a municipality's plug-in.
    /// </summary>
    public interface IPluginSolucao {
        void RetornaURLs(ref string producao, ref string homologacao);
        void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta);
        void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
    }

    /// <summary>
    /// The host's log: one timestamped line on standard error, so standard output keeps the reply.
    /// </summary>
    public static class Log {
        public static void WriteLine(string texto) {
            Console.Error.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + texto);
        }
    }

    public static class Rotinas {
        /// <summary>
        /// The reply for an operation the municipality does not offer, in the shape of the
        /// plug-in's own replies.
        /// </summary>
        public static string OperacaoNaoImplementada(string operacao) {
            return "<" + operacao + "Resposta><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Operação " +
                   operacao + " não implementada para este município</Mensagem></MensagemRetorno></ListaMensagemRetorno></" + operacao + "Resposta>";
        }
    }
}
