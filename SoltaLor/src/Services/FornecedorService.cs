/*
 * Keeps the supplier list in memory as an observable collection and mirrors it to
 * fornecedores.json through the JSON helper. The constructor loads the file once, and reads are
 * served from memory only. Each add, update or remove changes the in-memory list first and then
 * passes the whole list to the helper to save. Invalid input is turned away with a warning and no
 * exception, while failures during the work are reported and rethrown.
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
    public class FornecedorService : IFornecedorService
    {
        private readonly IJsonHelper _jsonHelper;
        private readonly INotificador _notificador;
        /// <summary>
        /// Shared by every method. CarregarFornecedores replaces the instance, so a collection
        /// handed out before a reload does not see later changes.
        /// </summary>
        private ObservableCollection<FornecedorModel> DbFornecedor { get; set; } = [];
        private readonly string _fileName = "fornecedores.json";

        public FornecedorService(IJsonHelper jsonHelper, INotificador notificador)
        {
            _jsonHelper = jsonHelper ?? throw new ArgumentNullException(nameof(jsonHelper));
            _notificador = notificador ?? throw new ArgumentNullException(nameof(notificador));
            // Loading here fills the list before any other call. If reading fails, the error is
            // shown and the list stays empty.
            CarregarFornecedores();
        }

        public ObservableCollection<FornecedorModel> CarregarFornecedores()
        {
            try
            {
                List<FornecedorModel> fornecedoresList = _jsonHelper.LoadFornecedoresFromJson(_fileName);
                // The list is only replaced when reading succeeds; on failure the previous
                // contents are returned unchanged.
                DbFornecedor = new ObservableCollection<FornecedorModel>(fornecedoresList);
            }
            catch (Exception ex)
            {
                _notificador.Erro($"Erro ao carregar fornecedores:\n{ex.Message}");
            }

            return DbFornecedor;
        }

        public ObservableCollection<FornecedorModel> BuscarTodosFornecedores()
        {
            // Returns a new collection holding the same supplier objects. Adding to it or removing
            // from it does not touch the stored list, but editing one of its items does.
            return new ObservableCollection<FornecedorModel>(DbFornecedor);
        }

        public FornecedorModel BuscarFornecedorPorId(int id)
        {
            return DbFornecedor.FirstOrDefault(f => f.Id == id);
        }

        public void AdicionarFornecedor(FornecedorModel fornecedor)
        {
            try
            {
                if (fornecedor == null)
                {
                    _notificador.Aviso("Não é possível adicionar um fornecedor nulo.");
                    return;
                }

                // Ids come from the highest current id plus one: ids 1, 2 and 5 give 6, and an
                // empty list gives 1. Any id already set on the incoming object is overwritten.
                int maxId = DbFornecedor.Any() ? DbFornecedor.Max(f => f.Id) : 0;
                fornecedor.Id = maxId + 1;
                fornecedor.DataCadastro = DateTime.Now;
                fornecedor.DataUltimaAlteracao = DateTime.Now;

                DbFornecedor.Add(fornecedor);
                SalvarFornecedoresNoJson();
                _notificador.Mensagem($"Fornecedor '{fornecedor.Nome}' adicionado com sucesso!", "Sucesso");
            }
            catch (Exception ex)
            {
                _notificador.Erro($"Erro ao adicionar fornecedor:\n{ex.Message}");
                throw;
            }
        }

        public void AtualizarFornecedor(FornecedorModel fornecedor)
        {
            try
            {
                // These early returns sit inside the try and only warn, so the caller gets no
                // exception for a null object, an id of zero or less, or an unknown id.
                if (fornecedor == null)
                {
                    _notificador.Aviso("Não é possível atualizar um fornecedor nulo.");
                    return;
                }

                if (fornecedor.Id <= 0)
                {
                    _notificador.Aviso("ID inválido para atualização.");
                    return;
                }

                // The stored object is found by id and edited in place, so collections from
                // BuscarTodosFornecedores that hold it see the change. All editable fields below
                // are overwritten, empty ones included, while Id and DataCadastro keep their
                // stored values.
                FornecedorModel fornecedorExistente = DbFornecedor.FirstOrDefault(f => f.Id == fornecedor.Id);
                if (fornecedorExistente == null)
                {
                    _notificador.Aviso($"Fornecedor com ID {fornecedor.Id} não encontrado.");
                    return;
                }

                // Atualiza os campos
                fornecedorExistente.Nome = fornecedor.Nome;
                fornecedorExistente.IsDefault = fornecedor.IsDefault;
                fornecedorExistente.CNPJ = fornecedor.CNPJ;
                fornecedorExistente.Telefone = fornecedor.Telefone;
                fornecedorExistente.Email = fornecedor.Email;
                fornecedorExistente.Endereco = fornecedor.Endereco;
                fornecedorExistente.Cidade = fornecedor.Cidade;
                fornecedorExistente.Estado = fornecedor.Estado;
                fornecedorExistente.CEP = fornecedor.CEP;
                fornecedorExistente.Observacao = fornecedor.Observacao;
                fornecedorExistente.Produtos = fornecedor.Produtos;
                fornecedorExistente.DataUltimaAlteracao = DateTime.Now;

                SalvarFornecedoresNoJson();
                _notificador.Mensagem($"Fornecedor '{fornecedorExistente.Nome}' atualizado com sucesso!", "Sucesso");
            }
            catch (Exception ex)
            {
                _notificador.Erro($"Erro ao atualizar fornecedor:\n{ex.Message}");
                throw;
            }
        }

        public void RemoverFornecedor(int id)
        {
            try
            {
                if (id <= 0)
                {
                    _notificador.Aviso("ID inválido para remoção.");
                    return;
                }

                FornecedorModel fornecedor = DbFornecedor.FirstOrDefault(f => f.Id == id);
                if (fornecedor == null)
                {
                    _notificador.Aviso($"Fornecedor com ID {id} não encontrado.");
                    return;
                }

                // The list changes before the save. If the save throws, the in-memory list already
                // lacks this supplier, and the exception reaches the caller.
                DbFornecedor.Remove(fornecedor);
                SalvarFornecedoresNoJson();
                _notificador.Mensagem($"Fornecedor '{fornecedor.Nome}' removido com sucesso!", "Sucesso");
            }
            catch (Exception ex)
            {
                _notificador.Erro($"Erro ao remover fornecedor:\n{ex.Message}");
                throw;
            }
        }

        private void SalvarFornecedoresNoJson()
        {
            try
            {
                // The whole list is passed each time, copied into a new list by the collection
                // expression. Errors are reported here and rethrown, so the calling method's catch
                // reports them again.
                _jsonHelper.SaveFornecedoresToJson(_fileName, [.. DbFornecedor]);
            }
            catch (Exception ex)
            {
                _notificador.Erro($"Erro ao salvar no JSON:\n{ex.Message}");
                throw;
            }
        }
    }
}
