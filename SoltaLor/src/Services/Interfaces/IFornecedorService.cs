/*
 * Declares supplier operations: two calls return every supplier, and the others find, add, update
 * or remove one supplier by integer id.
 */
using SoltaLor.Models;
using System.Collections.ObjectModel;

namespace SoltaLor.Services.Interfaces
{
    public interface IFornecedorService
    {
        ObservableCollection<FornecedorModel> CarregarFornecedores();
        ObservableCollection<FornecedorModel> BuscarTodosFornecedores();
        FornecedorModel BuscarFornecedorPorId(int id);
        void AdicionarFornecedor(FornecedorModel fornecedor);
        void AtualizarFornecedor(FornecedorModel fornecedor);
        void RemoverFornecedor(int id);
    }
}
