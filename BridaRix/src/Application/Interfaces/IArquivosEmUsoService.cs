using System.Collections.Generic;
using BridaRix.Domain.Projetos;

namespace BridaRix.Application.Interfaces
{
    /// <summary>
    /// O que faz um arquivo parecer "em uso por outro usuário" (docs/07 §1 e §6): um CDR do projeto, os
    /// JSONs do painel, mapa de corte ou a produção do projeto aberta por outro. Tudo aqui se resolve
    /// pelos próprios arquivos, sem servidor — e é por isso que ela fica na Application: é regra de
    /// "pode operar ou não", e operar nesse caso corromperia o que o outro está usando.
    /// </summary>
    public interface IArquivosEmUsoService
    {
        /// <summary>Avisa o projeto que está aberto — vale para o CDR, os JSONs do painel e mapas de corte.</summary>
        void MarcarEmUso(string arquivo);
        /// <summary>
        /// Pairs with MarcarEmUso for the same path; without it, other users would see this file as
        /// in use until the notice expires.
        /// </summary>
        void DesmarcarEmUso(string arquivo);

        /// <summary>Os outros usuários com o arquivo aberto — limpando os avisos vencidos pelo caminho.</summary>
        IList<MarcaDeUso> ObterOutrosUsuarios(string arquivo);
    }
}
