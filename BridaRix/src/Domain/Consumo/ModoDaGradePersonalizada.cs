namespace BridaRix.Domain.Consumo
{
    /// <summary>
    /// Como o consumo compara a área total das peças com a área de um retângulo.
    /// </summary>
    public enum ModoDaGradePersonalizada
    {
        /// <summary>Usa a área da grade sugerida e tira a fita; o desperdício medido é o dos espaços entre as peças.</summary>
        Descontar,

        /// <summary>
        /// Usa a área da grade informada, sem tirar a fita.
        /// </summary>
        Informar,
    }
}
