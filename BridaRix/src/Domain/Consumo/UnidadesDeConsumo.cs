using System;

namespace BridaRix.Domain.Consumo
{
    /// <summary>
    /// Leituras do PCP do mapa: unidade de medida do consumo (ML / M²).
    /// </summary>
    public static class UnidadesDeConsumo
    {
        public const string MetroLinear = "ML";
        public const string MetroQuadrado = "M2";

        public static readonly string[] Todas = { MetroLinear, MetroQuadrado, "UN", "PR", "KG", "M", "L", "PC" };

        /// <summary>Unidade de corte que entra na metragem.</summary>
        public static bool EhDeCorte(string unidade)
        {
            // Compared as given, ignoring only case: "ml" passes, " ML" or "M²" do not, unlike
            // EhMetroQuadrado, which goes through Normalizar.
            return string.Equals(unidade, MetroLinear, StringComparison.OrdinalIgnoreCase)
                || string.Equals(unidade, MetroQuadrado, StringComparison.OrdinalIgnoreCase);
        }

        public static bool EhMetroQuadrado(string unidade)
        {
            return Normalizar(unidade) == MetroQuadrado;
        }

        /// <summary>
        /// Texto de metragem com sufixo de unidade — m² deriva de ML × largura (mm).
        /// </summary>
        public static string Mostrar(double ml, string unidade, double larguraMm, string formato = "0.0000")
        {
            var pt = new System.Globalization.CultureInfo("pt-BR");
            // Without a positive width the value stays in ML even for M2. E.g. 2 ML at 1500 mm
            // shows "3,0000 m² (2,0000 ML)".
            if (!EhMetroQuadrado(unidade) || larguraMm <= 0)
            {
                return ml.ToString(formato, pt) + " " + MetroLinear;
            }
            var m2 = ml * larguraMm / 1000.0;
            return m2.ToString(formato, pt) + " m² (" + ml.ToString(formato, pt) + " ML)";
        }

        public static double MetrosQuadrados(double ml, double larguraMm)
        {
            // ML times width in metres: 2 × 1500 / 1000 = 3.
            return ml * larguraMm / 1000.0;
        }

        /// <summary>Números nas colunas (ML ou m² conforme a unidade da linha).</summary>
        public static string Valor(double? ml, string unidade, double larguraMm, string formato = "0.0000")
        {
            if (!ml.HasValue)
            {
                // A missing value shows as a dash, not as zero.
                return "—";
            }
            var pt = new System.Globalization.CultureInfo("pt-BR");
            if (!EhMetroQuadrado(unidade) || larguraMm <= 0)
            {
                return ml.Value.ToString(formato, pt);
            }
            return MetrosQuadrados(ml.Value, larguraMm).ToString(formato, pt) + " m²";
        }

        /// <summary>
        /// E.g. " m² " becomes "M2"; blank becomes null.
        /// </summary>
        public static string Normalizar(string unidade)
        {
            if (string.IsNullOrWhiteSpace(unidade))
            {
                return null;
            }
            return unidade.Trim().ToUpperInvariant().Replace("²", "2");
        }
    }

    /// <summary>
    /// Número de peças por par gravado no nome da faca.
    /// Ex.: "CALCA DIREITO 04X1 - MODELO" → 4. Só o padrão <c>&lt;n&gt;x1</c> conta:
    /// nome sem isso fica <see cref="PecasPorPar"/> nulo.
    /// </summary>
    public static class LeituraDeFaca
    {
        /// <summary>
        /// The word boundaries on both sides mean "04X1" and "4 x 1" match, while "4x12" and "A4x1"
        /// do not.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex Padrao =
            new System.Text.RegularExpressions.Regex(@"\b(\d+)\s*[Xx]\s*1\b");

        public static int? PecasPorPar(string faca)
        {
            if (string.IsNullOrWhiteSpace(faca))
            {
                return null;
            }
            var m = Padrao.Match(faca);
            // Zero, or digits too large for int, give null.
            return m.Success && int.TryParse(m.Groups[1].Value, out var n) && n > 0 ? n : (int?)null;
        }

        /// <summary>
        /// Nome da PEÇA (o texto até o "&lt;n&gt;x1"),
        /// sem o número de peças por par: "CALCA DIREITO 04X1 - MODELO" →
        /// "CALCA DIREITO". Sem "&lt;n&gt;x1" no nome: a faca inteira.
        /// </summary>
        public static string NomeDaPeca(string faca)
        {
            if (string.IsNullOrWhiteSpace(faca))
            {
                return null;
            }
            var m = Padrao.Match(faca);
            // When the pattern opens the name, the result is an empty string, not null.
            return (m.Success ? faca.Substring(0, m.Index) : faca).Trim();
        }
    }

    /// <summary>
    /// Um enfesto de retalhos do mapa: o código e o número de camadas.
    /// </summary>
    public class EnfestoDosRetalhos
    {
        public string Codigo { get; set; }
        public int Camadas { get; set; } = 1;
    }
}
