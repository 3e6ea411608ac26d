using System;
using System.Linq;

namespace BridaRix.Application
{
    /// <summary>Uma perda coberta pelo estoque, com o quanto saiu e de onde veio.</summary>
    public class CoberturaPeloEstoque
    {
        public PerdaDePeca Perda { get; set; }
        public int Direito { get; set; }
        public int Esquerdo { get; set; }
        /// <summary>De onde veio.</summary>
        public string Local { get; set; }

        /// <summary>
        /// Unlike the loss total, the sides here are not clamped at zero.
        /// </summary>
        public int Total => Direito + Esquerdo;

        /// <summary>Cobriu a perda inteira?</summary>
        public bool Completa => Perda != null && Direito >= Math.Max(0, Perda.Direito) && Esquerdo >= Math.Max(0, Perda.Esquerdo);

        public string Descrever() => $"{Perda?.Faca} · nº {Perda?.Numeracao}: {BridaRix.Domain.Consumo.EstoqueDeSobras.Lados(Direito, Esquerdo)}"
            + (string.IsNullOrWhiteSpace(Local) ? "" : " · " + Local);
    }
}
