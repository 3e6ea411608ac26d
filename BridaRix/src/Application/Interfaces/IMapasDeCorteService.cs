using System;
using System.Collections.Generic;
using BridaRix.Domain.Consumo;

namespace BridaRix.Application.Interfaces
{
    /// <summary>
    /// Os mapas de corte gerados pelo nesting, com o que acontece com cada um deles — encontrá-los,
    /// ler, salvar e, do que está pendente, tirá-los da produção de quem trabalha na mesa. Aqui se
    /// acha "o mapa deste blueprint", "o que falta cortar deste projeto" e "com que o aninhador
    /// organiza a pasta dos mapas". A tela casa o nome do arquivo com os blueprints e mostra; a
    /// coreografia do CorelDRAW fica no adapter.
    /// </summary>
    public interface IMapasDeCorteService
    {
        /// <summary>
        /// Lists only the maps in one project's folder. ListarMapasDaProducao covers the whole
        /// directory.
        /// </summary>
        IList<MapaEncontrado> ListarMapas(string pastaDoProjeto);

        /// <summary>
        /// Todo mapa de corte do diretório inteiro — toda produção de todos os projetos. Base do
        /// aninhador (docs/07 §12): os retalhos de todos os mapas que não foram desmembrados ou
        /// processados viram peça útil do próximo nesting.
        /// </summary>
        IList<MapaEncontrado> ListarMapasDaProducao();

        /// <summary>
        /// Lê um mapa de corte, na pasta de mapas de um projeto, junto do carimbo da leitura.
        /// Quem guarda o carimbo e o confere na hora de salvar é a tela aberta sobre o mapa — a
        /// service não guarda estado entre uma conversa e outra.
        /// Causa com DiagnosticoException.
        /// </summary>
        MapaEncontrado LerMapa(string arquivo, out DateTime carimbo);

        /// <summary>
        /// Devolve o caminho do arquivo escrito de fato — o nome pode mudar, conforme o penteado da
        /// máquina e o caminho padrão para mapas fora da produção. O operador que trocou
        /// o nome vê o que aconteceu na tela que confirmou a operação.
        /// </summary>
        string SalvarMapa(string pastaDoProjeto, MapaDeCorte mapa, string arquivoExistente, DateTime carimboDaLeitura, bool forcar);

        /// <summary>
        /// Deletes the map file. Screens holding a read stamp for it can no longer save over it.
        /// </summary>
        void ExcluirMapa(string pastaDoProjeto, string arquivo);

        /// <summary>
        /// Marca o mapa como cortado — finaliza o projeto se for o último pendente. Lê o mapa antes
        /// de gravar, pra avisar o cartão do desenho que entrou quando virar o espelho da cópia.
        /// </summary>
        MudancaDeSituacaoDoMapa MarcarComoCortado(string pastaDoProjeto, string arquivo);

        /// <summary>O oposto: volta o mapa cortado a pendente e reativa o projeto, se tiver sido finalizado.</summary>
        MudancaDeSituacaoDoMapa Reabrir(string pastaDoProjeto, string arquivo);

        /// <summary>
        /// Troca a máquina do mapa. Aceita nome único feito à mão — esse caminho não passa pelo
        /// seletor; ver Mapas_TrocarMaquina.
        /// </summary>
        MudancaDeSituacaoDoMapa TrocarMaquina(string arquivo, IEnumerable<string> nomesDosArquivos, string maquina);
    }
}
