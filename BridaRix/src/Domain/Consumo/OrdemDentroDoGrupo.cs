namespace BridaRix.Domain.Consumo
{
    /// <summary>
    /// Ordem das peças dentro de cada grupo quando o consumo distribui as peças.
    /// Maior área primeiro é o ponto de partida; a ordem por numeração existe para comparar.
    /// </summary>
    public enum OrdemDentroDoGrupo
    {
        /// <summary>Peças de mesma marca lado a lado, na ordem da numeração.</summary>
        PorNumeracao = 1,

        /// <summary>Peças de maior área primeiro.</summary>
        MaioresPrimeiro = 0,
    }
}
