using System.Collections.Generic;

namespace BridaRix.Domain.Dados
{
    /// <summary>
    /// O índice do backup: o que continha, de onde veio e quantos arquivos levava.
    /// </summary>
    public class ManifestoDoBackup
    {
        /// <summary>Versão atual do formato do índice.</summary>
        public const int VersaoAtual = 1;

        /// <summary>
        /// New instances carry VersaoAtual, and the value read back tells which index format a
        /// backup used.
        /// </summary>
        public int Versao { get; set; } = VersaoAtual;
        public string Tipo { get; set; }
        public string CriadoEm { get; set; }
        public string Usuario { get; set; }
        public string Computador { get; set; }
        public string VersaoDoAddin { get; set; }
        /// <summary>Caminho da pasta de trabalho na hora do backup.</summary>
        public string PastaDeTrabalho { get; set; }
        public bool Configuracoes { get; set; }
        public bool Cadastros { get; set; }
        public bool DadosDosProjetos { get; set; }
        public bool ProjetosCompletos { get; set; }
        public bool DadosDaProducao { get; set; }
        public bool ProducaoCompleta { get; set; }
        /// <summary>Nome dos projetos guardados.</summary>
        public List<string> Projetos { get; set; } = new List<string>();
        /// <summary>Itens que ficaram de fora.</summary>
        public List<string> Ignorados { get; set; } = new List<string>();
        /// <summary>
        /// Totals for the files the backup carried.
        /// </summary>
        public int Arquivos { get; set; }
        public long Bytes { get; set; }
    }
}
