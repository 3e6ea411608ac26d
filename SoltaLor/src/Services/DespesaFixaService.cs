/*
 * Keeps the monthly fixed expenses in memory and mirrors every change to a JSON file. Loading
 * happens in the constructor and on explicit calls. Add, update and remove each validate input,
 * change the in-memory list, rewrite the whole file, then notify the user. Invalid input triggers
 * a warning and a plain return, while exceptions during the change are reported and rethrown.
 * CalcularTotalDespesasFixas supplies the cost-settings service with the sum of all monthly
 * values.
 */
using SoltaLor.Helpers;
using SoltaLor.Models;
using SoltaLor.Services.Interfaces;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace SoltaLor.Services
{
    public class DespesaFixaService : IDespesaFixaService
    {
        /// <summary>
        /// Starts empty so sums and lookups still work if the first load throws.
        /// </summary>
        private ObservableCollection<DespesaFixaModel> DbDespesasFixas { get; set; } = new();
        private readonly string _fileName = "despesasFixas.json";
        private readonly IJsonHelper _jsonHelper;
        private readonly INotificador _notificador;

        public DespesaFixaService(IJsonHelper jsonHelper, INotificador notificador)
        {
            _jsonHelper = jsonHelper ?? throw new ArgumentNullException(nameof(jsonHelper));
            _notificador = notificador ?? throw new ArgumentNullException(nameof(notificador));
            CarregarDespesasFixas();
        }

        public ObservableCollection<DespesaFixaModel> CarregarDespesasFixas()
        {
            try
            {
                var despesas = _jsonHelper.LoadDespesasFixasFromJson(_fileName);
                // The loaded list is copied into a fresh collection. If loading throws, the catch
                // leaves the previous list in place, which is the empty initial one on first
                // construction.
                DbDespesasFixas = new ObservableCollection<DespesaFixaModel>(despesas);
            }
            catch (Exception ex)
            {
                _notificador.Erro($"Erro ao carregar despesas fixas:\n{ex.Message}");
            }
            return DbDespesasFixas;
        }

        public ObservableCollection<DespesaFixaModel> BuscarTodasDespesasFixas()
        {
            // Returns a copy so callers adding or removing entries don't alter the stored list,
            // though the expense objects themselves are shared.
            return new ObservableCollection<DespesaFixaModel>(DbDespesasFixas);
        }

        public DespesaFixaModel BuscarDespesaFixaPorId(int id)
        {
            return DbDespesasFixas.FirstOrDefault(d => d.Id == id);
        }

        public double CalcularTotalDespesasFixas()
        {
            // An empty list sums to 0, so cost composition then adds no fixed expenses.
            return DbDespesasFixas.Sum(d => d.ValorMensal);
        }

        public void AdicionarDespesaFixa(DespesaFixaModel despesaFixa)
        {
            try
            {
                if (despesaFixa == null)
                {
                    _notificador.Aviso("Não é possível adicionar uma despesa nula.");
                    return;
                }

                // New ids are the current maximum plus one: ids 1, 2, 5 give 6, and an empty list
                // gives 1. Removing the highest id lets that id be issued again.
                int novoId = DbDespesasFixas.Any() ? DbDespesasFixas.Max(d => d.Id) : 0;
                despesaFixa.Id = novoId + 1;
                despesaFixa.DataCadastro = DateTime.Now;
                despesaFixa.DataUltimaAlteracao = DateTime.Now;

                // The expense joins the list before the file write, so if the write throws it
                // stays in memory without reaching the file.
                DbDespesasFixas.Add(despesaFixa);
                SalvarDespesasFixasNoJson();

                _notificador.Mensagem($"Despesa '{despesaFixa.Nome}' adicionada com sucesso!", "Sucesso");
            }
            catch (Exception ex)
            {
                _notificador.Erro($"Erro ao adicionar despesa:\n{ex.Message}");
                throw;
            }
        }

        public void AtualizarDespesaFixa(DespesaFixaModel despesaFixa)
        {
            try
            {
                if (despesaFixa == null)
                {
                    _notificador.Aviso("Não é possível atualizar uma despesa nula.");
                    return;
                }

                if (despesaFixa.Id <= 0)
                {
                    _notificador.Aviso("ID inválido para atualização.");
                    return;
                }

                var existente = DbDespesasFixas.FirstOrDefault(d => d.Id == despesaFixa.Id);
                if (existente == null)
                {
                    _notificador.Aviso($"Despesa com ID {despesaFixa.Id} não encontrada.");
                    return;
                }

                // Only name, category and monthly value are copied onto the stored instance. Its
                // Id and DataCadastro are kept, and the caller's object itself is not stored.
                existente.Nome = despesaFixa.Nome;
                existente.Categoria = despesaFixa.Categoria;
                existente.ValorMensal = despesaFixa.ValorMensal;
                existente.DataUltimaAlteracao = DateTime.Now;

                SalvarDespesasFixasNoJson();
                _notificador.Mensagem($"Despesa '{existente.Nome}' atualizada com sucesso!", "Sucesso");
            }
            catch (Exception ex)
            {
                _notificador.Erro($"Erro ao atualizar despesa:\n{ex.Message}");
                throw;
            }
        }

        public void RemoverDespesaFixa(int id)
        {
            try
            {
                if (id <= 0)
                {
                    _notificador.Aviso("ID inválido para remoção.");
                    return;
                }

                var despesa = DbDespesasFixas.FirstOrDefault(d => d.Id == id);
                if (despesa == null)
                {
                    _notificador.Aviso($"Despesa com ID {id} não encontrada.");
                    return;
                }

                DbDespesasFixas.Remove(despesa);
                SalvarDespesasFixasNoJson();
                _notificador.Mensagem($"Despesa '{despesa.Nome}' removida com sucesso!", "Sucesso");
            }
            catch (Exception ex)
            {
                _notificador.Erro($"Erro ao remover despesa:\n{ex.Message}");
                throw;
            }
        }

        private void SalvarDespesasFixasNoJson()
        {
            try
            {
                // Writes the whole list on every change. A failure is reported here and again by
                // the calling method's catch before it reaches the caller.
                _jsonHelper.SaveDespesasFixasToJson(_fileName, DbDespesasFixas.ToList());
            }
            catch (Exception ex)
            {
                _notificador.Erro($"Erro ao salvar no JSON:\n{ex.Message}");
                throw;
            }
        }
    }
}
