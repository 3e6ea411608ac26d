/*
 * Describes one colour found in a drawing by its CMYK text and display name, along with the
 * material and process chosen for it. The preview brush is worked out again from Componentes each
 * time it is read, through CmykColorHelper. Other services use the object as a lookup key.
 * MaterialService matches a stored material first by MateriaPrimaIdSelecionada and then by
 * Componentes. OrcamentoService reads TipoSelecionado to fetch that process's hourly and monthly
 * costs.
 */
using SoltaLor.Helpers;
using SoltaLor.Services;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Media;

namespace SoltaLor.Models
{
    public class CorModel
    {
        /// <summary>
        /// Raised only by the TipoSelecionado setter; the other properties change without notice.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public string Componentes { get; set; }

        public string Nome { get; set; }

        /// <summary>
        /// Plain backing field: setting the id raises no PropertyChanged, unlike TipoSelecionado.
        /// </summary>
        int? _materiaPrimaIdSelecionada;
        public int? MateriaPrimaIdSelecionada
        {
            get => _materiaPrimaIdSelecionada;
            set => _materiaPrimaIdSelecionada = value;
        }

        private string _tipoSelecionado;
        /// <summary>
        /// Process name that OrcamentoService passes to the cost settings, so its text must match a
        /// process those settings know.
        /// </summary>
        public string TipoSelecionado
        {
            get => _tipoSelecionado;
            set
            {
                _tipoSelecionado = value;
                OnPropertyChanged(nameof(TipoSelecionado));
            }
        }

        /// <summary>
        /// No cache: every read parses Componentes again and builds a new brush, so a changed
        /// Componentes shows on the next read.
        /// </summary>
        public SolidColorBrush CorBackground => ConvertCMYKToBrush(Componentes);
        
        public CorModel(string componentes, string nome)
        {
            Componentes = componentes;
            Nome = nome;
            // Set through the field, so the default process is in place without raising
            // PropertyChanged during construction.
            _tipoSelecionado = "Laser";
        }
        public CorModel BuscarCorPorNomeNaLista(string nomedaCor, ObservableCollection<MateriaPrimaModel> listaDeMateriasPrimas)
        {
            CorModel corEncontrada = null;

            if (!string.IsNullOrEmpty(nomedaCor))
            {
                MateriaPrimaModel materiaPrimaEncontrada = listaDeMateriasPrimas.FirstOrDefault(mp => mp.Cor.Equals(nomedaCor, StringComparison.OrdinalIgnoreCase));
            }

            return corEncontrada;
        }
        /// <summary>
        /// Expects four comma-separated parts, each from 0 to 100, as every CMYK text in the suite.
        /// Anything else gives a transparent brush. For example, "0,100,100,0" gives pure red
        /// (255,0,0), and K at 100 gives black.
        /// </summary>
        public SolidColorBrush ConvertCMYKToBrush(string cmyk)
        {

            // Null or empty text goes straight to a transparent brush, before any parsing.
            if (string.IsNullOrEmpty(cmyk))
                return Brushes.Transparent;

            // The split only checks the part count. Parsing the values is left to CmykColorHelper,
            // which gets the whole original string.
            string[] cmykArray = cmyk.Split(',');

            // For example, "10,20,30" has three parts and "1,2,3,4,5" has five, so both return a
            // transparent brush without calling the helper.
            if (cmykArray.Length != 4)
                return Brushes.Transparent;

            // Each channel is (1 − ink) × (1 − black) × 255, on the 0-100 scale of CmykColorHelper.
            // For example, C 50 with K 0 gives about 128.
            if (CmykColorHelper.TryConverterParaRgb(cmyk, out byte r, out byte g, out byte b))
            {
                // A new brush on each call, so callers that compare brushes see distinct
                // instances.
                return new SolidColorBrush(Color.FromRgb(r, g, b));
            }

            // Reached when the helper rejects the text, for example when a part is not a number.
            return Brushes.Transparent;
        }
    }
}
