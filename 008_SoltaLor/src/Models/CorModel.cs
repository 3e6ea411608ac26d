using SoltaLor.Helpers;
using SoltaLor.Services;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Media;

namespace SoltaLor.Models
{
    /// <summary>
    /// Raises PropertyChanged but does not declare INotifyPropertyChanged, so WPF bindings do not
    /// subscribe to it.
    /// </summary>
    public class CorModel
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public string Componentes { get; set; }

        public string Nome { get; set; }

        int? _materiaPrimaIdSelecionada;
        public int? MateriaPrimaIdSelecionada
        {
            get => _materiaPrimaIdSelecionada;
            set => _materiaPrimaIdSelecionada = value;
        }

        private string _tipoSelecionado;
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
        /// Worked out again on every read from the Componentes text, and it is not refreshed
        /// through PropertyChanged.
        /// </summary>
        public SolidColorBrush CorBackground => ConvertCMYKToBrush(Componentes);
        
        public CorModel(string componentes, string nome)
        {
            Componentes = componentes;
            Nome = nome;
            // Every new colour starts with the "Laser" process.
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
        /// Expects four comma-separated parts, each from 0 to 255. Anything else gives a
        /// transparent brush. For example, "0,255,255,0" gives pure red (255,0,0), and K at 255
        /// gives black.
        /// </summary>
        public SolidColorBrush ConvertCMYKToBrush(string cmyk)
        {

            if (string.IsNullOrEmpty(cmyk))
                return Brushes.Transparent;

            string[] cmykArray = cmyk.Split(',');

            if (cmykArray.Length != 4)
                return Brushes.Transparent;

            if (byte.TryParse(cmykArray[0], out byte c) &&
                byte.TryParse(cmykArray[1], out byte m) &&
                byte.TryParse(cmykArray[2], out byte y) &&
                byte.TryParse(cmykArray[3], out byte k))
            {
                // Each channel is (1 − ink) × (1 − black) × 255, truncated to a byte. For example,
                // C 128 with K 0 gives about 127.
                byte r = (byte)(255 * (1 - (c / 255.0)) * (1 - (k / 255.0)));
                byte g = (byte)(255 * (1 - (m / 255.0)) * (1 - (k / 255.0)));
                byte b = (byte)(255 * (1 - (y / 255.0)) * (1 - (k / 255.0)));

                return new SolidColorBrush(Color.FromRgb(r, g, b));
            }

            return Brushes.Transparent;
        }
    }
}
