using System.IO;
using TelveLin;

namespace TelroDor
{
	public static class Constants
	{
		/// <summary>Nome da subpasta de dados do IS Montagens.</summary>
		public const string NomeDaPastaDeDados = "Montagens";

		/// <summary>
		/// Empty when the assembly location has no directory, so the paths below become relative to
		/// the working directory.
		/// </summary>
		public static string PastaDoAddon => Path.GetDirectoryName( typeof( Constants ).Assembly.Location ) ?? string.Empty;

		/// <summary>Pasta 'Assets' dentro da pasta do addon; usada como origem ao preparar a pasta de dados.</summary>
		public static string PastaAssetsAntiga => Path.Combine( PastaDoAddon, "Assets" );

		/// <summary>
		/// Pasta de dados do IS Montagens, preparada a partir da pasta 'Assets' antiga.
		/// </summary>
		public static string ResolvedAssetsPath =>
			PastaDeDadosDoAddon.Preparar( NomeDaPastaDeDados, PastaAssetsAntiga );
	}
}
