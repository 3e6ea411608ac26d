namespace BridaRix.Domain.Consumo
{
    /// <summary>
    /// Uma linha do "o que cortar" do mapa-síntese do agrupado:
    /// um material (código, nome, consumo e medida) com os totais rateados
    /// entre os mapas de origem.
    /// </summary>
    public class MaterialEmAgrupado
    {
        public string Codigo { get; set; }
        public string Material { get; set; }

        /// <summary>Qual mapa de origem trouxe este material.</summary>
        public string MapaAgrupado { get; set; }

        /// <summary>Quando o PCP marcou este material como mapa agrupado.
        /// Null nas linhas que nunca foram marcadas.</summary>
        public string MarcadoEm { get; set; }

        /// <summary>Consumo total do material nos mapas de origem.</summary>
        public double MlPcp { get; set; }

        /// <summary>Parte (0–1) do consumo total que esta linha representa.</summary>
        public double? Participacao { get; set; }

        /// <summary>ML do PCP rateado pela participação.</summary>
        public double? MlRateado { get; set; }

        /// <summary>
        /// Width in millimetres.
        /// </summary>
        public double LarguraMm { get; set; }

        /// <summary>
        /// Unit of MlPcp and MlRateado.
        /// </summary>
        public string Unidade { get; set; }

        /// <summary>Quando o rateio desta linha foi calculado.</summary>
        public string RateadoEm { get; set; }

        /// <summary>Quando a linha foi cortada. Null nas linhas não cortadas.</summary>
        public string CortadoEm { get; set; }

        /// <summary>Por quem a linha foi cortada. Null nas linhas não cortadas.</summary>
        public string CortadoPor { get; set; }
    }
}
