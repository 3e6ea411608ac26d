/*
 * Holds compile-time constants for a version string, its four-part form, and a year, month and
 * day.
 */
namespace IS
{
    static class InfoDaVersao
    {
        public const string Numero = "1.0.4";
        public const string NumeroCompleto = "1.0.4.0";
        public const int Ano = 2026;
        public const int Mes = 11;
        public const int Dia = 16;
    }
}
