/*
 * Keeps the version number, in short and four-part form, and its date as year, month and day
 * constants.
 */
namespace IS
{
    // Número e data da versão.
    internal static class InfoDaVersao
    {
        public const string Numero = "1.0.4";
        public const string NumeroCompleto = "1.0.4.0";

        public const int Ano = 2026;
        public const int Mes = 11;
        public const int Dia = 16;
    }
}
