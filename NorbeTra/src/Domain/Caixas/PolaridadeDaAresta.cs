namespace NorbeTra.Domain.Caixas
{
    /// <summary>
    /// Polaridade de cada borda do painel.
    /// Reta = sem encaixe.
    /// Macho = tem tabs projetando pra fora da borda.
    /// Femea = tem recortes que se encaixam com os tabs do painel oposto.
    /// </summary>
    public enum PolaridadeDaAresta
    {
        /// <summary>
        /// Only the straight edge has no joint.
        /// </summary>
        Reta,
        Macho,
        Femea
    }
}
