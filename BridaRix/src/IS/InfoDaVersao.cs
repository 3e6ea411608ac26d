using System.Runtime.CompilerServices;

namespace IS
{
    /// <summary>
    /// Número da versão do programa. Cada release gera uma versão nova.
    /// </summary>
    internal static class InfoDaVersao
    {
        /// <summary>Versão principal no formato X.Y.Z</summary>
        public const string Numero = "1.0.4";

        /// <summary>Versão com revisão no formato X.Y.Z.W</summary>
        public const string NumeroCompleto = "1.0.4.0";

        /// <summary>Ano da versão (para exibição)</summary>
        public const int Ano = 2026;

        /// <summary>Mês da versão (1-12)</summary>
        public const int Mes = 11;

        /// <summary>Dia da versão</summary>
        public const int Dia = 16;
    }
}
