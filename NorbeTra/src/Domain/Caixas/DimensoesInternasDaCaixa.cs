namespace NorbeTra.Domain.Caixas
{
    /// <summary>
    /// Dimensoes internas da caixa (medidas do conteudo que vai dentro).
    /// </summary>
    public class DimensoesInternasDaCaixa
    {
        /// <summary>
        /// All three values are in mm and are not validated.
        /// </summary>
        public double ComprimentoMm { get; }
        public double LarguraMm { get; }
        public double AlturaMm { get; }

        /// <summary>
        /// Accepts any value, including zero or negative ones.
        /// </summary>
        public DimensoesInternasDaCaixa(double comprimentoMm, double larguraMm, double alturaMm)
        {
            ComprimentoMm = comprimentoMm;
            LarguraMm = larguraMm;
            AlturaMm = alturaMm;
        }
    }
}
