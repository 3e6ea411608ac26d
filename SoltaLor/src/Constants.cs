using System.IO;
using System.Reflection;
using TelveLin;

namespace SoltaLor
{
    public static class Constants
    {
        public const string NomeDaPastaDeDados = "Orcamento";

        /// <summary>
        /// When GetDirectoryName returns null, this falls back to an empty string, so the paths
        /// built from it become relative.
        /// </summary>
        public static string PastaDoAddon =>
            Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty;

        public static string PastaAssetsAntiga => Path.Combine(PastaDoAddon, "Assets");

        /// <summary>
        /// Pasta de dados gravável do IS Orçamento (cadastros em JSON e paletas), preparada a partir
        /// da pasta Assets antiga. Worked out again on every read.
        /// </summary>
        public static string ResolvedAssetsPath =>
            PastaDeDadosDoAddon.Preparar(NomeDaPastaDeDados, PastaAssetsAntiga);
    }
}
