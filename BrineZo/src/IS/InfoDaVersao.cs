/*
 * Constants for the version, its four-part form ending in .0, and a year, month and day.
 */
namespace IS
{
    internal static class InfoDaVersao
    {
        public const string Numero = "1.0.4";
        public const string NumeroCompleto = Numero + ".0";
        public const int Ano = 2026;
        public const int Mes = 11;
        public const int Dia = 16;
    }
}
