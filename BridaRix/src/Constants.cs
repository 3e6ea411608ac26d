using System.IO;
using System.Reflection;
using TelveLin;

namespace BridaRix
{
    public static class Constants
    {
        public const string NomeDaPastaDeDados = "Modelagem";

        public static string PastaDoAddon =>
            Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty;

        /// <summary>
        /// Assets folder beside the add-on assembly, used as the source for the data folder.
        /// </summary>
        public static string PastaAssetsAntiga => Path.Combine(PastaDoAddon, "Assets");

        // Pasta de dados gravável deste add-on, preparada a partir da pasta Assets antiga.
        public static string ResolvedAssetsPath =>
            PastaDeDadosDoAddon.Preparar(NomeDaPastaDeDados, PastaAssetsAntiga);
    }
}
