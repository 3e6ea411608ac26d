/*
 * Contract for nesting parts onto a single sheet under a configuration, returning one
 * ResultadoNesting, with optional progress reports and cancellation.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using BrineZo.Domain;

namespace BrineZo.Application
{
    public interface IOtimizadorDeNesting
    {
        ResultadoNesting Encaixar(
            IReadOnlyList<PecaParaEncaixe> pecas,
            RetanguloChapa chapa,
            ConfiguracaoDeNesting config,
            IProgress<ProgressoNesting> progresso = null,
            CancellationToken cancelamento = default(CancellationToken));
    }
}
