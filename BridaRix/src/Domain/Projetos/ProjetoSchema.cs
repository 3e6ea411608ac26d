namespace BridaRix.Domain.Projetos
{
    /// <summary>
    /// O que o sistema precisa encontrar em um diretório de trabalho já pronto.
    /// Mudou aqui, muda em todo lugar que olha o diretório.
    /// </summary>
    public static class EstruturaDoDiretorioDeTrabalho
    {
        /// <summary>
        /// These names are matched against folders and files on disk. Renaming one makes existing
        /// working directories look unprepared.
        /// </summary>
        public const string PastaDoSistema = "_IS";
        public const string PastaDeProjetos = "Projetos";
        public const string ArquivoDeConfiguracao = "config.json";
        /// <summary>
        /// Holds the structure version written when the directory was prepared, so it can be
        /// compared with VersaoDaEstrutura.
        /// </summary>
        public const string ArquivoDeVersao = "versao-estrutura.txt";
        public const string ArquivoDoProjeto = "projeto.json";
        /// <summary>
        /// The history file holds one JSON record per line, so each event can be added without
        /// rewriting earlier ones.
        /// </summary>
        public const string ArquivoDeHistorico = "historico.jsonl";

        /// <summary>Pasta da lixeira de uso geral.</summary>
        public const string PastaDaLixeira = "_Lixeira";

        /// <summary>Registro de origem deixado dentro da pasta guardada, para a restauração nunca adivinhar.</summary>
        public const string ArquivoDaLixeira = ".lixeira.json";

        /// <summary>
        /// Versão atual da estrutura do diretório de trabalho.
        /// </summary>
        public const int VersaoDaEstrutura = 2;
    }

    /// <summary>
    /// Situação do diretório de trabalho.
    /// </summary>
    public enum SituacaoDoDiretorioDeTrabalho
    {
        /// <summary>Nenhum diretório informado para esta máquina.</summary>
        NaoConfigurado,

        /// <summary>Caminho informado, mas a unidade ou o compartilhamento está fora do ar.</summary>
        Inacessivel,

        /// <summary>Acessível, porém ainda não foi preparado por este sistema.</summary>
        NaoInicializado,

        /// <summary>
        /// The only state in which the directory can be used. The others tell the user what is
        /// missing: configuration, access, or preparation.
        /// </summary>
        Pronto,
    }

    /// <summary>Tipos de evento usados em todas as máquinas. Mudou aqui, dados antigos param de ser lidos.</summary>
    public static class TiposDeEventoDoProjeto
    {
        /// <summary>
        /// Event names are stored in the history on every machine. Add new ones rather than
        /// renaming these, or older records stop being recognised.
        /// </summary>
        public const string ProjetoCriado = "ProjetoCriado";
        public const string FichaAlterada = "FichaAlterada";
        public const string StatusAlterado = "StatusAlterado";
        public const string SubpastasCriadas = "SubpastasCriadas";
        public const string VersaoSalva = "VersaoSalva";
        public const string DocumentoSalvoNoProjeto = "DocumentoSalvoNoProjeto";
        public const string Exportado = "Exportado";
        public const string MapaRegistrado = "MapaRegistrado";
        public const string MapaAlterado = "MapaAlterado";
        public const string MapaExcluido = "MapaExcluido";
        public const string EncaixeCalculado = "EncaixeCalculado";
        public const string ProjetoExcluido = "ProjetoExcluido";
        public const string ProjetoRestaurado = "ProjetoRestaurado";
        public const string ArquivosDeCorteGerados = "ArquivosDeCorteGerados";
        public const string RelatorioDeCorteGerado = "RelatorioDeCorteGerado";
        public const string DocumentoDeCorteSalvo = "DocumentoDeCorteSalvo";
        public const string MapaCortado = "MapaCortado";
        public const string MapaReaberto = "MapaReaberto";
        public const string MapaMigradoParaProducao = "MapaMigradoParaProducao";
        public const string DesenhoPrincipalDefinido = "DesenhoPrincipalDefinido";
    }
}
