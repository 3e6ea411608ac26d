namespace BridaRix.Domain.Consumo
{
    /// <summary>
    /// Outcome of checking usage against the roll. Impossivel comes from width, before waste is
    /// considered.
    /// </summary>
    public enum SituacaoDoConsumo
    {
        /// <summary>Peças cabem e o desperdício está dentro do informado.</summary>
        Ok,

        /// <summary>Peças cabem, mas o desperdício medido ficou acima do informado.</summary>
        Atencao,

        /// <summary>Peças não cabem na largura útil do rolo.</summary>
        Impossivel,

        /// <summary>Não deu para calcular.</summary>
        NaoAvaliado,
    }
}
