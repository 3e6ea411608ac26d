/*
 * Holds the five movement type labels as constants so every caller compares the same text.
 */
namespace BridaRix.Domain.Consumo
{
    /// <summary>
    /// Tipos de movimento de material.
    /// </summary>
    public static class TiposDeMovimento
    {
        public const string Entrada = "Entrada";
        public const string Ajuste = "Ajuste";
        public const string Reserva = "Reserva";
        /// <summary>
        /// These values carry accents and spaces, unlike their identifiers.
        /// </summary>
        public const string Devolucao = "Devolução";
        public const string Reposicao = "Reposição de perda";
    }
}
