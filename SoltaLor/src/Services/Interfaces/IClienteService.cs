/*
 * Declares client operations: two calls return every client as an ObservableCollection, and the
 * others find, add, update or remove one client.
 */
using SoltaLor.Models;
using System.Collections.ObjectModel;

namespace SoltaLor.Services.Interfaces
{
    public interface IClienteService
    {
        ObservableCollection<ClienteModel> CarregarClientes();
        ObservableCollection<ClienteModel> BuscarTodosClientes();
        ClienteModel BuscarClientePorId(int id);
        void AdicionarCliente(ClienteModel cliente);
        void AtualizarCliente(ClienteModel cliente);
        void RemoverCliente(int id);
    }
}
