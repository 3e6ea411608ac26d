/*
 * Supplies the add-on's folder names and paths: the executing assembly's folder, its Assets
 * subfolder, and a path that PastaDeDadosDoAddon.Preparar resolves from the Caixas folder name and
 * that Assets path.
 */
using System.IO;
using System.Reflection;
using TelveLin;

namespace NorbeTra
{
    public static class Constants
    {
        public const string NomeDaPastaDeDados = "Caixas";

        public static string PastaDoAddon =>
            Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty;

        public static string PastaAssetsAntiga => Path.Combine(PastaDoAddon, "Assets");

        public static string ResolvedAssetsPath =>
            PastaDeDadosDoAddon.Preparar(NomeDaPastaDeDados, PastaAssetsAntiga);
    }
}
