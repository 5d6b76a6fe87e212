// Stand-in for the host's library Funcoes: the per-provider settings, read from a plain file.
using System.IO;

namespace Funcoes {
    public static class FunGenericas {
        /// <summary>
        /// The settings file in the working directory; each line is "cnpj;chave=valor".
        /// </summary>
        public const string ARQUIVO = "complementos_configurador.txt";

        /// <summary>
        /// The value of the provider's setting, or "" when the file or the setting is missing.
        /// </summary>
        public static string BuscaComplementosConfigurador(string cnpjPrestador, string chave) {
            if (!File.Exists(ARQUIVO)) return "";
            string prefixo = cnpjPrestador + ";" + chave + "=";
            foreach (string linha in File.ReadAllLines(ARQUIVO)) {
                if (linha.StartsWith(prefixo)) return linha.Substring(prefixo.Length);
            }
            return "";
        }
    }
}
