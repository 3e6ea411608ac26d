using BridaRix.Domain.Projetos;
using System;
using System.Collections.Generic;

namespace BridaRix.Application.Interfaces
{
    /// <summary>
    /// Operações sobre as pastas de projeto dentro do diretório de trabalho.
    /// </summary>
    public interface IProjetosService
    {
        /// <summary>
        /// Lists the project folders found under the working directory.
        /// </summary>
        IList<ProjetoEncontrado> ListarProjetos();

        /// <returns>O projeto lido, ou null se a pasta não tem ficha nem registros antigos.</returns>
        ProjetoEncontrado LerProjeto(string pasta, out DateTime carimbo);

        /// <summary>Cria a pasta e a ficha de um projeto novo.</summary>
        /// <exception cref="InvalidOperationException">Já existe uma pasta com esse número e esse nome.</exception>
        ProjetoEncontrado CriarProjeto(Projeto dados);

        /// <summary>Grava a ficha devolvendo o novo carimbo. Com forçar, grava sem conferir o carimbo.</summary>
        /// <exception cref="ExcecaoDeConflito">A ficha foi alterada depois da abertura.</exception>
        DateTime SalvarFicha(string pasta, Projeto projeto, DateTime carimboDaLeitura, bool forcar);

        /// <summary>
        /// Adds an event to the history of the project in the given folder.
        /// </summary>
        void RegistrarEvento(string pasta, EventoDoProjeto evento);
        /// <summary>
        /// Makes sure the project's standard subfolders exist. The int it returns is set by the
        /// implementation.
        /// </summary>
        int GarantirSubpastas(string pasta);
        IList<ItemDoProjeto> ListarItens(string pasta);

        /// <returns>O projeto mais específico que contém o caminho; <c>null</c> quando o arquivo está fora de qualquer projeto.</returns>
        ProjetoEncontrado ResolverProjetoDoArquivo(string caminhoArquivo);
        /// <summary>
        /// The four getters give fixed subfolders of a project folder. Callers should use them
        /// instead of joining folder names themselves.
        /// </summary>
        string ObterPastaDeModelagem(string pastaDoProjeto);
        string ObterPastaDeCortes(string pastaDoProjeto);
        string ObterPastaDeMapas(string pastaDoProjeto);
        string ObterPastaDeRelatorios(string pastaDoProjeto);

        /// <summary>
        /// Cria a versão da modelagem: cópia do arquivo com nome padronizado, número pela
        /// contagem da pasta e registro no histórico, tudo ou nada.
        /// </summary>
        /// <exception cref="ArgumentException">O arquivo não está dentro de uma pasta de projeto.</exception>
        VersaoCriada CriarVersao(string pastaDoProjeto, string caminhoArquivo, string comentario);

        /// <summary>
        /// Quais dos arquivos do projeto estão abertos em outro programa.
        /// </summary>
        IList<string> ArquivosEmUsoPorOutros(string pastaDoProjeto);

        /// <summary>
        /// Move a pasta do projeto para a lixeira de uso geral e registra o caminho onde
        /// ela foi parar, de modo que restaurar nunca caia em uma pasta errada.
        /// </summary>
        ItemDaLixeira MoverParaLixeira(string pastaDoProjeto);

        /// <summary>
        /// Lists what the general recycle bin holds, so one item can be passed to restore or
        /// delete.
        /// </summary>
        IList<ItemDaLixeira> ListarLixeira();

        /// <summary>
        /// Traz um projeto da lixeira de volta à pasta de projetos e devolve o registro já
        /// lido de lá, com os números atuais.
        /// </summary>
        /// <remarks>
        /// O registro vai atualizado de propósito e mesmo quando o salvamento falha: os
        /// arquivos já saíram da lixeira, e devolvê-los sem avisar deixaria o usuário olhando
        /// uma pasta de projeto que o programa parece não enxergar.
        /// </remarks>
        /// <exception cref="InvalidOperationException">
        /// A pasta da lixeira sumiu, que basta para não haver o que trazer de volta.
        /// </exception>
        /// <exception cref="System.IO.IOException">Os arquivos voltaram, mas o registro deles não foi gravado.</exception>
        ProjetoEncontrado RestaurarDaLixeira(string pastaNaLixeira);

        /// <summary>
        /// Remove a pasta da lixeira.
        /// </summary>
        void ApagarDaLixeira(string pastaNaLixeira);
    }
}
