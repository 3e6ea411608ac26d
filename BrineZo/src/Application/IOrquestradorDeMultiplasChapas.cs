/*
 * Contract for nesting parts across as many sheets of the base size as needed, capped by
 * limiteDeChapas (200 by default), with optional progress reports and cancellation.
 */
using System.Collections.Generic;
using System.Threading;

using BrineZo.Domain;

namespace BrineZo.Application
{
    public interface IOrquestradorDeMultiplasChapas
    {
        ResultadoNestingMultiplasChapas Encaixar(
            IReadOnlyList<PecaParaEncaixe> pecas,
            RetanguloChapa chapaBase,
            ConfiguracaoDeNesting config,
            System.IProgress<ProgressoNesting> progresso = null,
            CancellationToken cancelamento = default(CancellationToken),
            int limiteDeChapas = 200);
    }
}
