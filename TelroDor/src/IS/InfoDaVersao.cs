/*
 * Compile-time version constants: a three-part number, its four-part form, and year, month and day
 * integers.
 */
namespace IS
{
    internal static class InfoDaVersao
    {
        public const string Numero = "1.0.4";
        public const string NumeroCompleto = "1.0.4.0";
        public const int Ano = 2026;
        public const int Mes = 11;
        public const int Dia = 16;
    }
}
