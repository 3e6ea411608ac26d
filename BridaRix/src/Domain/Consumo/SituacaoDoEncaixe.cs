namespace BridaRix.Domain.Consumo
{
    /// <summary>
    /// Compares measured yield with the PCP range. Incompleto means data was missing, while
    /// NaoAvaliado means nothing was drawn yet.
    /// </summary>
    public enum SituacaoDoEncaixe
    {
        /// <summary>
        /// O aproveitamento medido no desenho caiu dentro da faixa aceita em torno do PCP.
        /// </summary>
        DentroDaTolerancia,

        /// <summary>Aproveitamento medido passou da faixa.</summary>
        AcimaDoPcp,

        /// <summary>Aproveitamento medido ficou abaixo da faixa.</summary>
        AbaixoDoPcp,

        /// <summary>Faltou dado para calcular.</summary>
        Incompleto,

        /// <summary>Sem desenho ainda; nada foi medido.</summary>
        NaoAvaliado,

        /// <summary>Todas as peças da faca entraram no encaixe.</summary>
        Completo,
    }
}
