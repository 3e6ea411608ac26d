namespace BridaRix.Application
{
    /// <summary>
    /// One entry of the cutting queue: a single cutting file together with the map it came from and
    /// that map's progress.
    /// </summary>
    public class ItemDaFilaDeCorte
    {
        public string ArquivoDoMapa { get; set; }    // ex.: "M-2026-00141.xlsx"
        public string Mapa { get; set; }             // ex.: "M-2026-00141"
        public string Talao { get; set; }            // ex.: "T-202605412-001"
        public string Modelo { get; set; }
        public int Pares { get; set; }               // no mapa
        public bool Reposicao { get; set; }          // reposição? (linha inteira, no mapa)
        public int PecasDeReposicao { get; set; }    // quantas peças são de reposição neste mapa
        public string DataCorte { get; set; }        // dd/MM/aaaa, do mapa
        public int Camadas { get; set; } = 1;
        public string Codigo { get; set; }           // código do arquivo
        public string Material { get; set; }
        public bool Complementar { get; set; }
        public string Retalho { get; set; }          // ex.: "116x291"
        public string Formato { get; set; }
        public string Maquina { get; set; }
        public string NomeDoArquivo { get; set; }
        public string CaminhoNoPc { get; set; }      // só para abrir, não é a identidade
        public string GeradoEm { get; set; }         // carimbo do arquivo de corte
        /// <summary>
        /// ArquivosDoMapa and CortadosDoMapa describe the whole map, so every item of the same map
        /// carries the same pair.
        /// </summary>
        public int ArquivosDoMapa { get; set; }      // quantos arquivos o mapa gerou
        public int CortadosDoMapa { get; set; }      // quantos desses já estão cortados
        public BridaRix.Domain.Consumo.MapaDeCorte MapaLido { get; set; }
        public string DoEstoque { get; set; }
        /// <summary>
        /// Null when no metrics were found for the file, which is not the same as zero seconds.
        /// </summary>
        public double? SegundosEstimados { get; set; }
        public string IniciadoEm { get; set; }
    }
}
