/*
 * Declares fixed-expense operations: list all expenses, find, add, update or remove one by integer
 * id, and compute a single total as a double.
 */
using SoltaLor.Models;
using System.Collections.ObjectModel;

namespace SoltaLor.Services.Interfaces
{
    public interface IDespesaFixaService
    {
        ObservableCollection<DespesaFixaModel> CarregarDespesasFixas();
        ObservableCollection<DespesaFixaModel> BuscarTodasDespesasFixas();
        DespesaFixaModel BuscarDespesaFixaPorId(int id);
        void AdicionarDespesaFixa(DespesaFixaModel despesaFixa);
        void AtualizarDespesaFixa(DespesaFixaModel despesaFixa);
        void RemoverDespesaFixa(int id);
        double CalcularTotalDespesasFixas();
    }
}
