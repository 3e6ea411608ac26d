/*
 * Keeps the client list in memory as an observable collection and mirrors it to a JSON file
 * through the injected helper. The constructor loads the file once. Each add, update and remove
 * changes the in-memory list first and then rewrites the whole file via SalvarClientesNoJson.
 * Invalid input gets a warning and a plain return, load failures are reported and swallowed, and
 * write failures are reported and rethrown to the caller.
 */
using SoltaLor.Helpers;
using SoltaLor.Models;
using SoltaLor.Services.Interfaces;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace SoltaLor.Services
{
    /// <summary>
    /// Serviço responsável por gerenciar operações relacionadas aos clientes,
    /// incluindo busca, adição, atualização e remoção de registros.
    /// </summary>
    public class ClienteService : IClienteService
    {
        private readonly IJsonHelper _jsonHelper;
        private readonly INotificador _notificador;
        private readonly string _fileName = "clientes.json";

        // Observable para que a UI (ComboBox, DataGrid, etc.) seja atualizada automaticamente
        private ObservableCollection<ClienteModel> DbClientes { get; set; } = new ObservableCollection<ClienteModel>();

        /// Construtor do serviço
        public ClienteService(IJsonHelper jsonHelper, INotificador notificador)
        {
            _jsonHelper = jsonHelper ?? throw new ArgumentNullException(nameof(jsonHelper));
            _notificador = notificador ?? throw new ArgumentNullException(nameof(notificador));

            // Ao criar o serviço, já carregamos os clientes do arquivo JSON.
            CarregarClientes();
        }

        public ObservableCollection<ClienteModel> CarregarClientes()
        {
            try
            {
                var clientesCarregados = _jsonHelper.LoadClientesFromJson(_fileName);
                // The collection instance is replaced rather than refilled, so a reference
                // obtained earlier keeps the old contents. A null result from the helper becomes
                // an empty list.
                DbClientes = new ObservableCollection<ClienteModel>(clientesCarregados ?? new List<ClienteModel>());
            }
            catch (Exception ex)
            {
                // A load failure is reported but not rethrown, and DbClientes keeps its previous
                // value, which on first construction is the empty collection from its initializer.
                _notificador.Erro("Erro ao carregar clientes:\n" + ex.Message);
            }
            return DbClientes;
        }

        public ObservableCollection<ClienteModel> BuscarTodosClientes()
        {
            // Returns a new collection holding the same client objects. Later adds and removes on
            // DbClientes do not show up in it, but field edits made by AtualizarCliente do,
            // because the instances are shared.
            return new ObservableCollection<ClienteModel>(DbClientes);
        }

        public ClienteModel BuscarClientePorId(int id)
        {
            // Returns null when no client has that id.
            return DbClientes.FirstOrDefault(c => c.Id == id);
        }


        public void AdicionarCliente(ClienteModel cliente)
        {
            try
            {
                if (cliente == null)
                {
                    _notificador.Aviso("Não é possível adicionar um cliente nulo.");
                    return;
                }

                // Gera um ID incremental simples
                int novoId = DbClientes.Any() ? DbClientes.Max(c => c.Id) + 1 : 1;
                // The id is the current maximum plus one, or 1 on an empty list: ids 1, 2 and 5
                // give 6. Any id the caller set is overwritten, and removing the highest id lets
                // the next add reuse it.
                cliente.Id = novoId;

                // The client is added to memory before saving, so if the save throws it stays in
                // the list even though the file was not rewritten.
                DbClientes.Add(cliente);
                SalvarClientesNoJson();

                _notificador.Mensagem($"Cliente '{cliente.Nome}' adicionado com sucesso!", "Sucesso");
            }
            catch (Exception ex)
            {
                _notificador.Erro("Erro ao adicionar cliente:\n" + ex.Message);
                // When the failure comes from SalvarClientesNoJson, it has already been reported
                // there once before this second report and rethrow.
                throw;
            }
        }

        public void AtualizarCliente(ClienteModel cliente)
        {
            try
            {
                if (cliente == null)
                {
                    _notificador.Aviso("Não é possível atualizar um cliente nulo.");
                    return;
                }

                if (cliente.Id <= 0)
                {
                    _notificador.Aviso("ID inválido para atualização.");
                    return;
                }

                // The stored instance is edited in place, not replaced, so its Id and identity
                // stay the same and anything holding it sees the new values; only the fields
                // listed below are copied.
                var clienteExistente = DbClientes.FirstOrDefault(c => c.Id == cliente.Id);
                if (clienteExistente == null)
                {
                    _notificador.Aviso($"Cliente com ID {cliente.Id} não encontrado.");
                    return;
                }

                // Atualiza os campos
                clienteExistente.Nome = cliente.Nome;
                clienteExistente.CNPJ = cliente.CNPJ;
                clienteExistente.Telefone = cliente.Telefone;
                clienteExistente.Email = cliente.Email;
                clienteExistente.Endereco = cliente.Endereco;
                clienteExistente.Cidade = cliente.Cidade;
                clienteExistente.Estado = cliente.Estado;
                clienteExistente.CEP = cliente.CEP;
                clienteExistente.Classificacao = cliente.Classificacao;
                clienteExistente.Observacao = cliente.Observacao;

                SalvarClientesNoJson();

                _notificador.Mensagem($"Cliente '{clienteExistente.Nome}' atualizado com sucesso!", "Sucesso");
            }
            catch (Exception ex)
            {
                _notificador.Erro("Erro ao atualizar cliente:\n" + ex.Message);
                throw;
            }
        }


        public void RemoverCliente(int id)
        {
            try
            {
                if (id <= 0)
                {
                    _notificador.Aviso("ID inválido para remoção.");
                    return;
                }

                var clienteParaRemover = DbClientes.FirstOrDefault(c => c.Id == id);
                if (clienteParaRemover == null)
                {
                    _notificador.Aviso($"Cliente com ID {id} não encontrado.");
                    return;
                }

                DbClientes.Remove(clienteParaRemover);
                SalvarClientesNoJson();

                _notificador.Mensagem($"Cliente '{clienteParaRemover.Nome}' removido com sucesso!", "Sucesso");
            }
            catch (Exception ex)
            {
                _notificador.Erro("Erro ao remover cliente:\n" + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Salva os clientes em disco (JSON).
        /// </summary>
        private void SalvarClientesNoJson()
        {
            try
            {
                // A List copy of the whole current collection is passed, so the file is always
                // rewritten with every client rather than with a change set.
                _jsonHelper.SaveClientesToJson(_fileName, DbClientes.ToList());
            }
            catch (Exception ex)
            {
                _notificador.Erro("Erro ao salvar no JSON:\n" + ex.Message);
                throw;
            }
        }
    }
}
