using BridaRix.Application;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace BridaRix
{
    /// <summary>Campos que viram a etiqueta de uma peça picada ou o rótulo de um estoque de sobras.</summary>
    public class DadosDaEtiqueta
    {
        public string Tipo { get; set; }
        public string Local { get; set; }
        public string Titulo { get; set; }
        /// <summary>
        /// Lists start empty, never null, so callers can add lines without checking.
        /// </summary>
        public List<string> Linhas { get; set; } = new List<string>();
        public List<string> Quantidades { get; set; } = new List<string>();
        public MiniaturaDePeca Miniatura { get; set; }
        public string Qr { get; set; }
    }
}
