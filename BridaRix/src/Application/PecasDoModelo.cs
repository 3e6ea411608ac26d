/*
 * Holds thumbnail data for a model's pieces: a model lists pieces, each piece lists elements, and
 * each element lists traces. These classes carry only properties, with no behavior beyond one
 * derived flag.
 */
using System.Collections.Generic;

namespace BridaRix.Application
{
    public class MiniaturaDePeca
    {
        public string Nome { get; set; }

        public string Modelo { get; set; }

        public string Tipo { get; set; }

        public int Numeracao { get; set; }

        public string Simetria { get; set; }

        public double[] Caixa { get; set; }

        public List<MiniaturaDoElemento> Elementos { get; set; } = new List<MiniaturaDoElemento>();

        public string AtualizadaEm { get; set; }

        /// <summary>
        /// True only when Simetria equals "Unica" ignoring case, so "UNICA" gives true while null
        /// or any other text gives false.
        /// </summary>
        public bool SemLado
        {
            get { return string.Equals(Simetria, "Unica", System.StringComparison.OrdinalIgnoreCase); }
        }
    }

    public class MiniaturaDoElemento
    {
        public string E { get; set; }

        public int C { get; set; }

        public List<MiniaturaDoTraco> T { get; set; } = new List<MiniaturaDoTraco>();
    }

    public class MiniaturaDoTraco
    {
        public bool F { get; set; }

        public double[] P { get; set; }
    }

    public class MiniaturasDoModelo
    {
        public string Modelo { get; set; }

        public List<MiniaturaDePeca> Pecas { get; set; } = new List<MiniaturaDePeca>();
    }
}
