using System.Collections.Generic;

namespace BridaRix.Domain.Dados
{
    /// <summary>
    /// O que está dentro de um backup (o índice dele + quantos arquivos de cada parte) —
    /// o que a tela de "Restaurar" usa para mostrar o resumo e os pedaços do backup.
    /// </summary>
    public class ConteudoDoBackup
    {
        /// <summary>
        /// Path of the backup file that was read.
        /// </summary>
        public string Arquivo { get; set; }
        public ManifestoDoBackup Manifesto { get; set; }
        /// <summary>Quantos arquivos de cada tipo o backup tem (0 = pedaço que não foi guardado).</summary>
        public int ArquivosDeConfiguracao { get; set; }
        public int ArquivosDeCadastro { get; set; }
        public int ArquivosDeProjetos { get; set; }
        public int ArquivosDaProducao { get; set; }
        /// <summary>Se o backup traz o caminho da pasta de trabalho.</summary>
        public bool TemCaminhoDaPastaDeTrabalho { get; set; }
        /// <summary>Se o backup traz as configurações de montagem.</summary>
        public bool TemConfiguracoesDoMontagens { get; set; }
        /// <summary>
        /// Starts as an empty list, never null unless replaced.
        /// </summary>
        public System.Collections.Generic.List<string> Projetos { get; set; } = new System.Collections.Generic.List<string>();
    }
}
