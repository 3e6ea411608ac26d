/*
 * Declares the cost-settings contract: load, fetch and save a single settings object, and derive
 * per-process hourly and monthly figures keyed by a process string.
 */
using SoltaLor.Models;

namespace SoltaLor.Services.Interfaces
{
    public interface IConfiguracoesDeCustoService
    {
        ConfiguracoesDeCustoModel CarregarConfiguracoes();
        ConfiguracoesDeCustoModel BuscarConfiguracoes();
        void SalvarConfiguracoes(ConfiguracoesDeCustoModel configuracoes);
        double ObterValorHoraPorProcesso(string tipoProcesso);
        /// <summary>
        /// Takes the settings object explicitly, so callers can compute from unsaved values.
        /// </summary>
        ComposicaoDeCustoOperacionalModel CalcularComposicaoDeCustoOperacional(ConfiguracoesDeCustoModel configuracoes, string processo);
        double ObterCustoOperacionalMensalPorProcesso(string tipoProcesso);
    }
}
