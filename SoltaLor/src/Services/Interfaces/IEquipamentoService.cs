/*
 * Declares equipment operations. Alongside listing, id lookup, add, update and remove, equipment
 * can be filtered by a process string.
 */
using SoltaLor.Models;
using System.Collections.ObjectModel;

namespace SoltaLor.Services.Interfaces
{
    public interface IEquipamentoService
    {
        ObservableCollection<EquipamentoModel> CarregarEquipamentos();
        ObservableCollection<EquipamentoModel> BuscarTodosEquipamentos();
        EquipamentoModel BuscarEquipamentoPorId(int id);
        /// <summary>
        /// The process key is a free string, so it must match the value callers store on each item.
        /// </summary>
        ObservableCollection<EquipamentoModel> BuscarEquipamentosPorProcesso(string processo);
        void AdicionarEquipamento(EquipamentoModel equipamento);
        void AtualizarEquipamento(EquipamentoModel equipamento);
        void RemoverEquipamento(int id);
    }
}
