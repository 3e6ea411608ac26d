namespace BridaRix.Domain.Consumo
{
    /// <summary>
    /// Como as peças são distribuídas na grade do consumo.
    /// </summary>
    public enum ModoDeMontagem
    {
        /// <summary>Os blocos são embaralhados e o posicionamento escolhe o melhor.</summary>
        MelhorAproveitamento,

        /// <summary>
        /// Blocos seguem a ordenação em sequência contínua, sem alinhamento entre grupos.
        /// </summary>
        GruposEmSequencia,

        /// <summary>
        /// Cada grupo alinha por baixo, mas um começa onde o outro para.
        /// </summary>
        GruposEmBlocos,
    }
}
