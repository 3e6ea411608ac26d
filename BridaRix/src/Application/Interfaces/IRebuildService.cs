using System;

namespace BridaRix.Application.Interfaces
{
    /// <summary>
    /// Análise e reconstrução das formas do desenho por densidade de nós.
    /// </summary>
    public interface IRebuildService
    {
        bool HasDoc();
        /// <summary>
        /// Returns false when there is nothing to analyse. The out values are read only after a
        /// true result. progresso receives integer progress.
        /// </summary>
        bool Analisar(double densidadeMM, Action<int> progresso,
            out string nome, out int numNos, out int numSubPaths, out int numSegmentos, out int numNosSugerido);
        /// <summary>
        /// Converts a density in millimetres into the node count it gives for the analysed shape.
        /// </summary>
        int NosParaDensidade(double densidadeMM);
        /// <summary>
        /// The preview must be rebuilt for each new node count. Finalizar then keeps it and
        /// LimparPreview discards it.
        /// </summary>
        void AtualizarPreview(int numNos, Action<int> progresso);
        void Finalizar();
        void LimparPreview();
    }
}
