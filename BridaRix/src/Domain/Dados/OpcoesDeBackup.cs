namespace BridaRix.Domain.Dados
{
    /// <summary>
    /// O que vai dentro de um backup. O "completo" de Projetos/Produção
    /// inclui os dados da mesma área.
    /// </summary>
    public class OpcoesDeBackup
    {
        /// <summary>Etiqueta do backup (<c>Backup</c>...); a agenda automática usa <see cref="AgendaDeBackup.TipoAutomatico"/>.</summary>
        public string Tipo { get; set; } = "Backup";
        /// <summary>As configurações guardadas.</summary>
        public bool Configuracoes { get; set; }
        /// <summary>Os cadastros.</summary>
        public bool Cadastros { get; set; }
        /// <summary>Os dados dos projetos.</summary>
        public bool DadosDosProjetos { get; set; }
        /// <summary>A pasta de cada projeto inteira.</summary>
        public bool ProjetosCompletos { get; set; }
        /// <summary>Os dados da pasta de produção.</summary>
        public bool DadosDaProducao { get; set; }
        /// <summary>Todos os arquivos da pasta de produção.</summary>
        public bool ProducaoCompleta { get; set; }

        /// <summary>
        /// Either flag counts as including the area, so a complete copy alone still makes Projetos
        /// true.
        /// </summary>
        public bool Projetos => DadosDosProjetos || ProjetosCompletos;
        public bool Producao => DadosDaProducao || ProducaoCompleta;
        /// <summary>
        /// False means nothing was chosen; Tipo is not considered.
        /// </summary>
        public bool Algum => Configuracoes || Cadastros || Projetos || Producao;
    }
}
