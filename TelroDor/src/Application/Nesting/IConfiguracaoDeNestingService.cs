/*
 * Contract for reading and persisting the single nesting configuration.
 */
using BrineZo.Domain;

namespace TelroDor.Application.Nesting
{
    public interface IConfiguracaoDeNestingService
    {
        ConfiguracaoDeNesting Obter();
        void Salvar(ConfiguracaoDeNesting config);
    }
}
