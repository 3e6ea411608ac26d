/*
 * Contract for generating box panels. The body comes from internal dimensions, and each lid
 * variant is built from an already generated body; every call returns a ResultadoGeracaoDeCorpo.
 */
using NorbeTra.Domain.Caixas;

namespace NorbeTra.Application.Caixas
{
    public interface IGeradorDeCaixaSimplesService
    {
        ResultadoGeracaoDeCorpo GerarCorpo(DimensoesInternasDaCaixa dimensoes, ConfiguracaoDeCaixa config);

        ResultadoGeracaoDeCorpo GerarTampa(ResultadoGeracaoDeCorpo corpo, ConfiguracaoDeCaixa config);

        ResultadoGeracaoDeCorpo GerarTampaArticulada(ResultadoGeracaoDeCorpo corpo, ConfiguracaoDeCaixa config);

        ResultadoGeracaoDeCorpo GerarTampaComDobradicaIntegrada(ResultadoGeracaoDeCorpo corpo, ConfiguracaoDeCaixa config);
    }
}
