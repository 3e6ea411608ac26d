/*
 * Contract for loading and saving the box configuration between sessions.
 */
using NorbeTra.Domain.Caixas;

namespace NorbeTra.Application.Caixas
{
    public interface IConfiguracaoDeCaixaPersistidaService
    {
        ConfiguracaoDeCaixa Obter();
        void Salvar(ConfiguracaoDeCaixa config);
    }
}
