using System.Collections.Generic;

namespace NorbeTra.Domain.Caixas
{
    /// <summary>
    /// Resultado do gerador de corpo: os paineis e as dimensoes externas da caixa.
    /// </summary>
    public class ResultadoGeracaoDeCorpo
    {
        /// <summary>
        /// The list is stored as passed and may be null; Aplicar checks for null and empty.
        /// </summary>
        public IReadOnlyList<PainelDaCaixa> Paineis { get; }

        /// <summary>
        /// The external dimensions are not used by the drawing code shown.
        /// </summary>
        public double ComprimentoExternoMm { get; }
        public double LarguraExternaMm { get; }
        public double AlturaExternaMm { get; }

        public ResultadoGeracaoDeCorpo(IReadOnlyList<PainelDaCaixa> paineis, double comprimentoExternoMm, double larguraExternaMm, double alturaExternaMm)
        {
            Paineis = paineis;
            ComprimentoExternoMm = comprimentoExternoMm;
            LarguraExternaMm = larguraExternaMm;
            AlturaExternaMm = alturaExternaMm;
        }
    }
}
