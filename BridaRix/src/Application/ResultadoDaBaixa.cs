/*
 * Holds the outcome of one cut file returning from cutting: its map and file, the map's file
 * counts, completion, files moved, real seconds and a list of warnings.
 */
using System.Collections.Generic;

namespace BridaRix.Application
{
    /// <summary>O que aconteceu quando um arquivo voltou do corte.</summary>
    public class ResultadoDaBaixa
    {
        public string Mapa { get; set; }
        public string NomeDoArquivo { get; set; }
        public int ArquivosDoMapa { get; set; }
        public int CortadosDoMapa { get; set; }
        public bool MapaCompleto { get; set; }
        public int ArquivosMovidos { get; set; }
        public double? SegundosReais { get; set; }
        public List<string> Avisos { get; } = new List<string>();
    }
}
