using System.Globalization;

namespace BridaRix.Domain.Elementos
{
    /// <summary>
    /// O que um contorno mede: a forma geométrica e as dimensões reais.
    ///
    /// Rasgo é um retângulo de pontas arredondadas: largura curta, comprimento longo.
    /// Circulo tem DiametroMm.
    /// </summary>
    public class MedidaDeForma
    {
        /// <summary>
        /// Starts as Outra, so a measure that is never classified still describes as "—" or as
        /// width × length.
        /// </summary>
        public FormaGeometrica Forma { get; set; } = FormaGeometrica.Outra;

        /// <summary>False = traço aberto.</summary>
        public bool Fechada { get; set; }

        /// <summary>
        /// Diameter is filled only for Circulo; width and length then repeat it.
        /// </summary>
        public double DiametroMm { get; set; }
        public double LarguraMm { get; set; }
        public double ComprimentoMm { get; set; }

        /// <summary>
        /// O ângulo do eixo maior do retângulo de área mínima, em graus (0 a 180).
        /// </summary>
        public double AnguloGraus { get; set; }

        /// <summary>
        /// Set only for open strokes: the sum of the segments, without the closing one.
        /// </summary>
        public double ComprimentoDoTracoMm { get; set; }

        /// <summary>
        /// O centro da caixa do contorno, em mm.
        /// </summary>
        public double CentroXMm { get; set; }
        public double CentroYMm { get; set; }

        /// <summary>Descrição curta da medida.</summary>
        public string Descrever()
        {
            // Brazilian culture, so decimals use a comma, e.g. "Ø 4,5 mm".
            var c = new CultureInfo("pt-BR");
            switch (Forma)
            {
                case FormaGeometrica.Circulo:
                    return "Ø " + DiametroMm.ToString("0.0#", c) + " mm";
                case FormaGeometrica.Rasgo:
                    return LarguraMm.ToString("0.0#", c) + " × " + ComprimentoMm.ToString("0.0#", c) + " mm";
                case FormaGeometrica.Aberta:
                    return "traço " + ComprimentoDoTracoMm.ToString("0.0#", c) + " mm";
                default:
                    // Outra uses one optional decimal; with no width it shows a dash.
                    return LarguraMm > 0
                        ? LarguraMm.ToString("0.#", c) + " × " + ComprimentoMm.ToString("0.#", c) + " mm"
                        : "—";
            }
        }
    }
}
