namespace BridaRix.Domain.Geometria
{
    /// <summary>
    /// Tamanho com que a marca é desenhada.
    /// </summary>
    public enum TamanhoDaMarca
    {
        /// <summary>
        /// The first value, and the default size in every drawing overload of IPiquesService.
        /// </summary>
        Normal,
        Medio,
        Reduzido,
    }
}
