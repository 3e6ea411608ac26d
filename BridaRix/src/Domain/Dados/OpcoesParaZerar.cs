/*
 * Flags choosing which areas the reset ("Zerar") touches. Every area flag starts on, while keeping
 * the working-folder path starts off. UsaPastaDeTrabalho is true when any of Cadastros, Projetos,
 * Lixeira or Producao is on, and Algum is true when any area flag is on.
 */
namespace BridaRix.Domain.Dados
{
    /// <summary>Os pedaços que o "Zerar" mexe.</summary>
    public class OpcoesParaZerar
    {
        public bool ConfiguracoesModelagem { get; set; } = true;
        public bool ConfiguracoesMontagens { get; set; } = true;
        public bool ConfiguracoesOutrosAddins { get; set; } = true;
        public bool Cadastros { get; set; } = true;
        public bool Projetos { get; set; } = true;
        public bool Lixeira { get; set; } = true;
        public bool Producao { get; set; } = true;
        public bool Diagnostico { get; set; } = true;
        /// <summary>O caminho da pasta de trabalho fica como está.</summary>
        public bool ManterCaminhoDaPastaDeTrabalho { get; set; }
        /// <summary>
        /// ManterCaminhoDaPastaDeTrabalho counts in neither this nor Algum, so it alone never makes
        /// a reset happen.
        /// </summary>
        public bool UsaPastaDeTrabalho => Cadastros || Projetos || Lixeira || Producao;
        public bool Algum => ConfiguracoesModelagem || ConfiguracoesMontagens || ConfiguracoesOutrosAddins
            || UsaPastaDeTrabalho || Diagnostico;
    }
}
