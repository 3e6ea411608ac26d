/*
 * Keeps the raw-material catalogue in memory, loaded from one JSON file when the service is built
 * and saved to that file after every add, update or remove. The lookups differ in how they handle
 * a miss. The colour lookup used for budgets tries the id chosen on the CorModel, then the CMYK
 * text, and warns when nothing matches. The other lookups return null or an empty list without a
 * message. Add, update and remove notify the user, then rethrow any failure. Unlike marketplaces,
 * ids read from the file are not renumbered.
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
    public class MaterialService : IMaterialService
    {
        private readonly IJsonHelper _jsonHelper;
        private readonly INotificador _notificador;
        /// <summary>
        /// The only store of materials; lookups, edits and saves all read this collection.
        /// </summary>
        private ObservableCollection<MateriaPrimaModel> DbMateriasPrimas { get; set; } = new ObservableCollection<MateriaPrimaModel>();
        /// <summary>
        /// One name serves both loading and saving, so changing it moves both.
        /// </summary>
        private string _fileName = "materiasPrimas.json";


        public MaterialService(IJsonHelper jsonHelper, INotificador notificador)
        {
            _jsonHelper = jsonHelper ?? throw new ArgumentNullException(nameof(jsonHelper));
            _notificador = notificador ?? throw new ArgumentNullException(nameof(notificador));

            // A failed load shows an error and leaves the catalogue empty without throwing.
            CarregarMateriasPrimas();
        }


        public ObservableCollection<MateriaPrimaModel> CarregarMateriasPrimas()
        {
            try
            {
                var materiasPrimas = _jsonHelper.LoadMateriasPrimasFromJson(_fileName);
                // Replaced only after a successful load; on an exception the previous collection
                // is returned.
                DbMateriasPrimas = new ObservableCollection<MateriaPrimaModel>(materiasPrimas);
            }
            catch (Exception ex)
            {
                _notificador.Erro($"Erro ao carregar DB de matérias-primas:\n{ex.Message}");
            }

            return DbMateriasPrimas;
        }

        public ObservableCollection<MateriaPrimaModel> BuscarTodasMateriasPrimas()
        {
            // A new collection with the same instances: changes to the list stay out of the
            // catalogue, but edits to items do not.
            return new ObservableCollection<MateriaPrimaModel>(DbMateriasPrimas);
        }
        /// <summary>
        /// Used by OrcamentoService once for each colour, so each colour that finds no material
        /// shows its own warning.
        /// </summary>
        public MateriaPrimaModel BuscarMateriaPrimaNoBancoPorCor(CorModel cor)
        {
            try
            {
                if (cor == null)
                {
                    _notificador.Aviso("BuscarMateriaPrimaNoBancoPorCor(): Cor não pode ser nula.");
                    return null;
                }

                if (DbMateriasPrimas == null || DbMateriasPrimas.Count == 0)
                {
                    _notificador.Aviso("Banco de dados Vazio");
                    return null;
                }

                // ==========================================
                // 1. PRIORIDADE: Busca PELO MESMO ID
                // ==========================================
                if (cor.MateriaPrimaIdSelecionada.HasValue)
                {
                    var materialPrimaPorId = DbMateriasPrimas.FirstOrDefault(
                        mp => mp.Id == cor.MateriaPrimaIdSelecionada.Value);

                    if (materialPrimaPorId != null)
                        return materialPrimaPorId;
                }

                // ==========================================
                // 2. FALLBACK: Busca pela mesma COR EXATA
                // ==========================================
                var materiaPrimaEncontrada = DbMateriasPrimas.FirstOrDefault(
                    mp => mp.Cor != null && mp.Cor.Equals(cor.Componentes, StringComparison.OrdinalIgnoreCase));

                if (materiaPrimaEncontrada == null)
                {
                    _notificador.Aviso($"Não existe registro para a matéria-prima {cor.Nome} no banco de dados");
                    return null;
                }

                return materiaPrimaEncontrada;
            }
            catch (Exception ex)
            {
                _notificador.Erro($"Erro ao buscar matéria-prima por cor:\n{ex.Message}");
                return null;
            }
        }
                /// <summary>
                /// Returns every material with the CMYK text, for cases where the single match
                /// above is not enough. Empty text gives an empty list rather than null.
                /// </summary>
                public List<MateriaPrimaModel> BuscarMateriasPrimasPorCor(string componentesCor)
        {
            if (string.IsNullOrEmpty(componentesCor) || DbMateriasPrimas == null)
                return new List<MateriaPrimaModel>();

            return DbMateriasPrimas
                .Where(mp => mp.Cor != null && mp.Cor.Equals(componentesCor, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        public MateriaPrimaModel BuscarMateriaPrimaPorFornecedorAcabamentoTipo(string fornecedor, string acabamento, string tipo)
        {
            try
            {
                // An empty catalogue gives null with no warning here, unlike the colour lookup.
                if (DbMateriasPrimas == null || DbMateriasPrimas.Count == 0)
                {
                    return null;
                }

                // Validação dos parâmetros
                if (string.IsNullOrEmpty(fornecedor) ||
                    string.IsNullOrEmpty(acabamento) ||
                    string.IsNullOrEmpty(tipo))
                {
                    return null;
                }

                // All three fields must match, ignoring case; the first such material in catalogue
                // order is returned.
                var materiaPrimaEncontrada = DbMateriasPrimas.FirstOrDefault(mp =>
                    mp.Fornecedor.Equals(fornecedor, StringComparison.OrdinalIgnoreCase) &&
                    mp.Acabamento.Equals(acabamento, StringComparison.OrdinalIgnoreCase) &&
                    mp.Tipo.Equals(tipo, StringComparison.OrdinalIgnoreCase));

                return materiaPrimaEncontrada;
            }
            catch (Exception ex)
            {
                _notificador.Erro($"Erro ao buscar matéria-prima:\n{ex.Message}");
                return null;
            }
        }

        public MateriaPrimaModel BuscarMateriaPrimaPorId(int id)
        {
            try
            {
                if (DbMateriasPrimas == null || DbMateriasPrimas.Count == 0)
                {
                    return null;
                }

                // Null when no material has the id; callers must check for it.
                var materiaPrimaEncontrada = DbMateriasPrimas.FirstOrDefault(mp => mp.Id == id);
                return materiaPrimaEncontrada;
            }
            catch (Exception ex)
            {
                _notificador.Erro($"Erro ao buscar matéria-prima por ID:\n{ex.Message}");
                return null;
            }
        }

        public void AdicionarMateriaPrima(MateriaPrimaModel materiaPrima)
        {
            try
            {
                if (materiaPrima == null)
                {
                    _notificador.Aviso("Não é possível adicionar uma matéria-prima nula.");
                    return;
                }

                // Gera novo ID único
                int novoId = DbMateriasPrimas.Any() ? DbMateriasPrimas.Max(mp => mp.Id) + 1 : 1;
                materiaPrima.Id = novoId;

                // Preenche as datas
                materiaPrima.DataCadastro = DateTime.Now;
                materiaPrima.DataUltimaAlteracao = DateTime.Now;

                // Adiciona à coleção
                DbMateriasPrimas.Add(materiaPrima);

                // Salva no JSON
                SalvarMateriasPrimasNoJson();

                _notificador.Mensagem(
                    $"Matéria-prima '{materiaPrima.Nome}' adicionada com sucesso!",
                    "Sucesso");
            }
            catch (Exception ex)
            {
                _notificador.Erro($"Erro ao adicionar matéria-prima:\n{ex.Message}");
                throw;
            }
        }

        public void AtualizarMateriaPrima(MateriaPrimaModel materiaPrima)
        {
            try
            {
                if (materiaPrima == null)
                {
                    _notificador.Aviso("Não é possível atualizar uma matéria-prima nula.");
                    return;
                }

                if (materiaPrima.Id <= 0)
                {
                    _notificador.Aviso("ID inválido para atualização.");
                    return;
                }

                // Edits the stored instance in place, so lists made by BuscarTodasMateriasPrimas
                // see the new values at once.
                var materiaPrimaExistente = DbMateriasPrimas.FirstOrDefault(mp => mp.Id == materiaPrima.Id);

                if (materiaPrimaExistente == null)
                {
                    _notificador.Aviso($"Matéria-prima com ID {materiaPrima.Id} não encontrada.");
                    return;
                }

                // Atualiza os campos
                materiaPrimaExistente.Nome = materiaPrima.Nome;
                materiaPrimaExistente.Cor = materiaPrima.Cor;
                materiaPrimaExistente.Acabamento = materiaPrima.Acabamento;
                materiaPrimaExistente.Tipo = materiaPrima.Tipo;
                materiaPrimaExistente.Marca = materiaPrima.Marca;
                materiaPrimaExistente.Fornecedor = materiaPrima.Fornecedor;
                materiaPrimaExistente.CodFornecedor = materiaPrima.CodFornecedor;
                materiaPrimaExistente.MedidaX = materiaPrima.MedidaX;
                materiaPrimaExistente.MedidaY = materiaPrima.MedidaY;
                materiaPrimaExistente.MedidaZ = materiaPrima.MedidaZ;
                materiaPrimaExistente.Peso = materiaPrima.Peso;
                materiaPrimaExistente.ValorMateriaPrima = materiaPrima.ValorMateriaPrima;
                materiaPrimaExistente.VelocidaDeCorte = materiaPrima.VelocidaDeCorte;
                materiaPrimaExistente.PotenciaCorte = materiaPrima.PotenciaCorte;
                materiaPrimaExistente.VelocidaDeGravacao = materiaPrima.VelocidaDeGravacao;
                materiaPrimaExistente.PotenciaGravacao = materiaPrima.PotenciaGravacao;
                materiaPrimaExistente.DataUltimaAlteracao = DateTime.Now;

                SalvarMateriasPrimasNoJson();


                _notificador.Mensagem(
                    $"Matéria-prima '{materiaPrimaExistente.Nome}' atualizada com sucesso!",
                    "Sucesso");
            }
            catch (Exception ex)
            {
                _notificador.Erro($"Erro ao atualizar matéria-prima:\n{ex.Message}");
                throw;
            }
        }

        public void RemoverMateriaPrima(int id)
        {
            try
            {
                // Ids below 1 cannot exist after an add, so they are rejected before the search.
                if (id <= 0)
                {
                    _notificador.Aviso("ID inválido para remoção.");
                    return;
                }

                var materiaPrimaExistente = DbMateriasPrimas.FirstOrDefault(mp => mp.Id == id);

                if (materiaPrimaExistente == null)
                {
                    _notificador.Aviso($"Matéria-prima com ID {id} não encontrada.");
                    return;
                }

                // Removed by instance, so only the entry found above is taken out even if another
                // entry carries the same id.
                DbMateriasPrimas.Remove(materiaPrimaExistente);

                // Atualiza no JSON
                SalvarMateriasPrimasNoJson();

                _notificador.Mensagem(
                    $"Matéria-prima '{materiaPrimaExistente.Nome}' removida com sucesso!",
                    "Sucesso");
            }
            catch (Exception ex)
            {
                _notificador.Erro($"Erro ao remover matéria-prima:\n{ex.Message}");
                throw;
            }
        }

        private void SalvarMateriasPrimasNoJson()
        {
            try
            {
                // Passes the live collection itself, not a copy.
                _jsonHelper.SaveMateriasPrimasToJson(_fileName, DbMateriasPrimas);
            }
            catch (Exception ex)
            {
                _notificador.Erro($"Erro ao salvar no JSON:\n{ex.Message}");
                throw;
            }
        }
    }
}
