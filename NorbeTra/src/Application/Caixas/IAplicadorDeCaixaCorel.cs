/*
 * Contract for drawing generated box panels in a running CorelDRAW and reporting how many were
 * drawn, along with any errors.
 */
using Corel.Interop.VGCore;
using NorbeTra.Domain.Caixas;

namespace NorbeTra.Application.Caixas
{
    public interface IAplicadorDeCaixaCorel
    {
        ResultadoAplicacaoDeCaixa Aplicar(ResultadoGeracaoDeCorpo corpo, Corel.Interop.VGCore.Application corelApp, ConfiguracaoDeCaixa config);
    }
}
