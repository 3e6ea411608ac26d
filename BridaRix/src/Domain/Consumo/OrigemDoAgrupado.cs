namespace BridaRix.Domain.Consumo
{
    /// <summary>Rateio de um mapa de origem no agrupado.</summary>
    public class RateioDoAgrupado
    {
        public string Mapa { get; set; }
        /// <summary>
        /// Participacao is the fraction of the grouped total that belongs to this source.
        /// </summary>
        public double MlPcp { get; set; }
        public double Participacao { get; set; }
        public double? MlRateado { get; set; }
    }

    /// <summary>Um mapa de origem do agrupado.</summary>
    public class OrigemDoAgrupado
    {
        public string Mapa { get; set; }
        public string Talao { get; set; }
        public string Arquivo { get; set; }
        public string Modelo { get; set; }
        /// <summary>
        /// Pares and ConsumoPcp are this source map's own figures before the split.
        /// </summary>
        public int Pares { get; set; }
        public double ConsumoPcp { get; set; }
        public string Unidade { get; set; }
        /// <summary>Série deste mapa dentro do agrupado.</summary>
        public int AgrupamentoInicio { get; set; }
        /// <summary>
        /// Defaults to 1 so a source without series data counts as a single model.
        /// </summary>
        public int AgrupamentoTamanho { get; set; } = 1;
    }
}
