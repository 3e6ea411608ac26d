/*
 * Contract pairing Obter, which returns a ConfiguracoesDeElementosModel, with Salvar, which
 * accepts one back.
 */
using BridaRix.Domain;

namespace BridaRix.Application.Interfaces
{
    public interface IConfiguracoesDeElementosService
    {
        ConfiguracoesDeElementosModel Obter();
        void Salvar(ConfiguracoesDeElementosModel config);
    }
}
