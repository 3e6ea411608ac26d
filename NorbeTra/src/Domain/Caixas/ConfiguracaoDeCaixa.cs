namespace NorbeTra.Domain.Caixas
{
    /// <summary>
    /// Parametros do tipo de caixa. Default de espessura 3mm e folga de encaixe 0.1mm.
    /// </summary>
    public class ConfiguracaoDeCaixa
    {
        /// <summary>
        /// Property initializers supply the defaults both for new objects and for fields absent
        /// from the saved JSON.
        /// </summary>
        public double EspessuraPadraoMm { get; set; } = 3.0;

        public double FolgaEncaixeMm { get; set; } = 0.10;

        /// <summary>
        /// Espacamento horizontal entre paineis no layout (em mm), pra desenharem sem sobreposicao.
        /// </summary>
        public double EspacamentoEntrePainelsMm { get; set; } = 5.0;

        public double FolgaDeslizeTampaMm { get; set; } = 0.30;

        /// <summary>
        /// Diametro do pino da dobradica, entre lateral e tampa. Default 3mm (igual a espessura padrao).
        /// </summary>
        public double DiametroDoPinoDaDobradicaMm { get; set; } = 3.0;

        /// <summary>
        /// Folga aplicada ao encaixe do pino da dobradica.
        /// </summary>
        public double FolgaDoPinoDaDobradicaMm { get; set; } = 0.3;

        /// <summary>
        /// Diametro do disco central da dobradica integrada. Default 10mm.
        /// </summary>
        public double DiametroDoDiscoDaDobradicaIntegradaMm { get; set; } = 10.0;

        /// <summary>
        /// Folga entre o disco da dobradica integrada e os buracos de articulacao.
        /// </summary>
        public double FolgaDaDobradicaIntegradaMm { get; set; } = 0.3;

        /// <summary>
        /// In the nullable properties, null means no manual value was given.
        /// </summary>
        public double? LarguraDoDenteManualMm { get; set; }

        public double? AlturaDaAbaDaTampaMm { get; set; }

        public int? QuantidadeDeDentesCantoManual { get; set; }

        public int? QuantidadeDeDentesBaseFrenteTrasManual { get; set; }

        public int? QuantidadeDeDentesBaseLateralManual { get; set; }

        public int? QuantidadeDeDentesTampaCantoManual { get; set; }

        public int? QuantidadeDeDentesTampaBaseFrenteTrasManual { get; set; }

        public int? QuantidadeDeDentesTampaBaseLateralManual { get; set; }

        public bool ComTampaArticulada { get; set; }

        public bool ComDobradicaIntegrada { get; set; }

        public double? AlturaDaTampaComDobradicaIntegradaMm { get; set; }

        /// <summary>
        /// The copy is shallow. All properties are value types, so the copy shares no state with
        /// the original.
        /// </summary>
        public ConfiguracaoDeCaixa Clonar()
        {
            return (ConfiguracaoDeCaixa)this.MemberwiseClone();
        }
    }
}
