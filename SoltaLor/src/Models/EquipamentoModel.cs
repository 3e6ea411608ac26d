using System;
using System.Collections.ObjectModel;

namespace SoltaLor.Models
{
    /// <summary>
    /// A machine of one process ("Laser", "Router", "Manual"), with its power draw and wear parts,
    /// kept in equipamentos.json.
    /// </summary>
    public class EquipamentoModel
    {
        private ObservableCollection<PecaDeDesgasteModel> _pecas = new ObservableCollection<PecaDeDesgasteModel>();

        public int Id { get; set; }
        public DateTime DataCadastro { get; set; }
        public DateTime DataUltimaAlteracao { get; set; }
        public string Nome { get; set; }
        public string Processo { get; set; }
        public double ConsumoWatts { get; set; }

        /// <summary>
        /// Never null: a null assignment (for example "Pecas": null in the file) gives an empty list.
        /// </summary>
        public ObservableCollection<PecaDeDesgasteModel> Pecas
        {
            get => _pecas;
            set => _pecas = value ?? new ObservableCollection<PecaDeDesgasteModel>();
        }
    }
}
