using System.Collections.Generic;

namespace BridaRix.Domain.Dados
{
    /// <summary>O que, do backup aberto, deve ser posto de volta.</summary>
    public class OpcoesDeRestauracao
    {
        /// <summary>Ligado (o padrão), cada arquivo entra no lugar do que já existe. Desligado, o que já existe fica como está.</summary>
        public bool Sobrescrever { get; set; } = true;
        /// <summary>
        /// Each flag restores one area. All four start off, while the working-folder path starts
        /// on.
        /// </summary>
        public bool Configuracoes { get; set; }
        public bool Cadastros { get; set; }
        public bool Projetos { get; set; }
        public bool Producao { get; set; }
        /// <summary>Volta o caminho da pasta de trabalho escrito no backup.</summary>
        public bool IncluirCaminhoDaPastaDeTrabalho { get; set; } = true;
        /// <summary>Nomes dos projetos a voltar; null = todos os que o backup tem.</summary>
        public List<string> SomenteProjetos { get; set; }
    }
}
