/*
 * Version constants; NumeroCompleto is Numero with a ".0" fourth component appended at compile
 * time.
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
