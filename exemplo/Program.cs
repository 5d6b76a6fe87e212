// Does the host's part: creates the plug-in, reads the operation's envelope from an XML file,
// calls the operation and prints the reply.
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using nfsecomum;
using nfsetipos;

namespace exemplo {
    public static class Program {
        public static int Main(string[] args) {
            // Both the operation name and the envelope file are required and the folder is
            // optional. Exit code 2 marks a usage error here, as it does for an unknown operation
            // below.
            if (args.Length < 2) {
                Console.Error.WriteLine("uso: exemplo.exe <Operacao> <envio.xml> [pasta]");
                Console.Error.WriteLine("Operacao: EnviarLoteRps, EnviarLoteRpsSincrono, ConsultarLoteRps, ConsultarNfseRps, ConsultarNfse, CancelarNfse");
                return 2;
            }
            // The host's server runs in pt-BR, and the plug-in reads dates and numbers in it.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("pt-BR");

            IPluginSolucao plugin = new plugins.plugin_prefeituramoderna();
            string pasta = "", homologacao = "";
            // Without a third argument, the folder is the first value that RetornaURLs fills, the
            // production one. The homologation value is read but never used.
            if (args.Length > 2) pasta = args[2]; else plugin.RetornaURLs(ref pasta, ref homologacao);
            // GetFullPath resolves a relative folder against the current directory, so the plug-in
            // receives an absolute path in the parameter its interface calls url.
            pasta = Path.GetFullPath(pasta);

            string resposta = "";
            switch (args[0]) {
                case "EnviarLoteRps":
                    // Every operation gets a null certificate. Each case deserializes its own
                    // envelope type, so the file's root element must match the operation named in
                    // args[0].
                    plugin.BeltaroEnviarLoteRps(Le<BeltaroEnviarLoteRpsEnvio>(args[1]), pasta, null, ref resposta); break;
                case "EnviarLoteRpsSincrono":
                    // This call makes one attempt with a zero interval. The tests expect this
                    // operation to reply only with the not-implemented message.
                    plugin.BeltaroEnviarLoteRpsSincrono(Le<BeltaroEnviarLoteRpsEnvio>(args[1]), pasta, null, 1, 0, ref resposta); break;
                case "ConsultarLoteRps":
                    plugin.BeltaroConsultarLoteRps(Le<BeltaroConsultarLoteRpsEnvio>(args[1]), pasta, null, ref resposta); break;
                case "ConsultarNfseRps":
                    plugin.BeltaroConsultarNfseRps(Le<BeltaroConsultarNfseRpsEnvio>(args[1]), pasta, null, ref resposta); break;
                case "ConsultarNfse":
                    plugin.BeltaroConsultarNfse(Le<BeltaroConsultarNfseEnvio>(args[1]), pasta, null, ref resposta); break;
                case "CancelarNfse":
                    plugin.BeltaroCancelarNfse(Le<BeltaroCancelarNfseEnvio>(args[1]), pasta, null, ref resposta); break;
                default:
                    Console.Error.WriteLine("Operacao desconhecida: " + args[0]);
                    return 2;
            }
            // The reply goes to standard output, and the exit code is 0 even when the reply
            // carries error messages.
            Console.WriteLine(resposta);
            return 0;
        }

        /// <summary>
        /// XmlSerializer throws InvalidOperationException when the file does not fit T. Nothing
        /// here catches it, so the program ends with that exception.
        /// </summary>
        private static T Le<T>(string arquivo) {
            using (StreamReader leitor = new StreamReader(arquivo)) {
                return (T)new XmlSerializer(typeof(T)).Deserialize(leitor);
            }
        }
    }
}
