/*
 * Manages the equipment catalogue, where each item is tied to a process name and owns a list of
 * wear parts, and persists every change to a JSON file. The constructor loads the file. When the
 * load yields nothing, a migration builds a laser item from part and power fields read out of the
 * cost-settings JSON file, saves it and tells the user. Add, update and remove follow the same
 * sequence: validate, change in memory, rewrite the whole file, notify; along the way they assign
 * equipment ids and part ids. BuscarEquipamentosPorProcesso decides which machines the
 * cost-settings service counts toward a process's depreciation and energy.
 */
using SoltaLor.Helpers;
using SoltaLor.Models;
using SoltaLor.Services.Interfaces;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace SoltaLor.Services
{
    public class EquipamentoService : IEquipamentoService
    {
        /// <summary>
        /// Starts empty so lookups work if the first load throws. Each successful load replaces it
        /// wholesale.
        /// </summary>
        private ObservableCollection<EquipamentoModel> DbEquipamentos { get; set; } = new();
        private readonly string _fileName = "equipamentos.json";
        /// <summary>
        /// The same file name the cost-settings service saves to. It is read here only as raw JSON
        /// for migration.
        /// </summary>
        private const string ArquivoConfiguracoesAntigo = "configuracoesDeCusto.json";
        private readonly IJsonHelper _jsonHelper;
        private readonly INotificador _notificador;

        public EquipamentoService(IJsonHelper jsonHelper, INotificador notificador)
        {
            _jsonHelper = jsonHelper ?? throw new ArgumentNullException(nameof(jsonHelper));
            _notificador = notificador ?? throw new ArgumentNullException(nameof(notificador));
            CarregarEquipamentos();
        }

        public ObservableCollection<EquipamentoModel> CarregarEquipamentos()
        {
            try
            {
                var equipamentos = _jsonHelper.LoadEquipamentosFromJson(_fileName);

                // Migration runs on every load that finds a null or empty list, not only the
                // first. It can therefore recreate the laser item after all equipment is removed,
                // as long as the settings file still holds the old fields.
                if (equipamentos == null || equipamentos.Count == 0)
                {
                    var migrados = MigrarDadosAntigos();
                    if (migrados.Count > 0)
                    {
                        // Migrated items are written to the equipment file at once, so the next
                        // load reads them instead of migrating again.
                        _jsonHelper.SaveEquipamentosToJson(_fileName, migrados.ToList());
                        _notificador.Mensagem(
                            "Os dados de canhão/lente que já estavam preenchidos em Custo Operacional foram migrados automaticamente pro novo cadastro de Equipamentos (aba Equipamentos, item \"Laser (migrado automaticamente)\") - confira e ajuste o nome se quiser.",
                            "Equipamentos");
                    }
                    // When nothing was migrated this is an empty list and nothing is saved.
                    equipamentos = migrados.ToList();
                }

                DbEquipamentos = new ObservableCollection<EquipamentoModel>(equipamentos);
            }
            catch (Exception ex)
            {
                _notificador.Erro($"Erro ao carregar equipamentos:\n{ex.Message}");
            }
            return DbEquipamentos;
        }

        public ObservableCollection<EquipamentoModel> BuscarTodosEquipamentos()
        {
            return new ObservableCollection<EquipamentoModel>(DbEquipamentos);
        }

        public EquipamentoModel BuscarEquipamentoPorId(int id)
        {
            return DbEquipamentos.FirstOrDefault(e => e.Id == id);
        }

        public ObservableCollection<EquipamentoModel> BuscarEquipamentosPorProcesso(string processo)
        {
            // Uses an ordinal, case-insensitive match, so "laser" finds items stored as "Laser".
            // The result is a new collection holding the same equipment objects.
            return new ObservableCollection<EquipamentoModel>(
                DbEquipamentos.Where(e => string.Equals(e.Processo, processo, StringComparison.OrdinalIgnoreCase)));
        }

        public void AdicionarEquipamento(EquipamentoModel equipamento)
        {
            try
            {
                if (equipamento == null)
                {
                    _notificador.Aviso("Não é possível adicionar um equipamento nulo.");
                    return;
                }

                // Same max-plus-one scheme as expenses: ids 1 and 4 give 5, and an empty catalogue
                // gives 1.
                int novoId = DbEquipamentos.Any() ? DbEquipamentos.Max(e => e.Id) : 0;
                equipamento.Id = novoId + 1;
                equipamento.DataCadastro = DateTime.Now;
                equipamento.DataUltimaAlteracao = DateTime.Now;

                // Parts with id zero or less are numbered after the highest id on this equipment:
                // ids 0, 5, 0 become 6, 5, 7. Positive ids are kept, and numbering is per
                // equipment, not global.
                int novoPecaId = equipamento.Pecas.Any() ? equipamento.Pecas.Max(p => p.Id) : 0;
                foreach (var peca in equipamento.Pecas.Where(p => p.Id <= 0))
                {
                    peca.Id = ++novoPecaId;
                }

                DbEquipamentos.Add(equipamento);
                SalvarEquipamentosNoJson();
                _notificador.Mensagem($"Equipamento '{equipamento.Nome}' adicionado com sucesso!", "Sucesso");
            }
            catch (Exception ex)
            {
                _notificador.Erro($"Erro ao adicionar equipamento:\n{ex.Message}");
                throw;
            }
        }

        public void AtualizarEquipamento(EquipamentoModel equipamento)
        {
            try
            {
                if (equipamento == null)
                {
                    _notificador.Aviso("Não é possível atualizar um equipamento nulo.");
                    return;
                }

                if (equipamento.Id <= 0)
                {
                    _notificador.Aviso("ID inválido para atualização.");
                    return;
                }

                var existente = DbEquipamentos.FirstOrDefault(e => e.Id == equipamento.Id);
                if (existente == null)
                {
                    _notificador.Aviso($"Equipamento com ID {equipamento.Id} não encontrado.");
                    return;
                }

                // Name, process and power are copied onto the stored item, while its Id and
                // DataCadastro are kept.
                existente.Nome = equipamento.Nome;
                existente.Processo = equipamento.Processo;
                existente.ConsumoWatts = equipamento.ConsumoWatts;

                // Unlike adding, only positive ids count toward the maximum here. Parts 2, 0, 0
                // become 2, 3, 4, and a list of only new parts starts at 1.
                int novoPecaId = equipamento.Pecas.Any(p => p.Id > 0)
                    ? equipamento.Pecas.Where(p => p.Id > 0).Max(p => p.Id)
                    : 0;
                foreach (var peca in equipamento.Pecas.Where(p => p.Id <= 0))
                {
                    peca.Id = ++novoPecaId;
                }

                // The stored item gets a new collection holding the caller's part objects. Later
                // changes to those parts through the caller's references therefore show up in the
                // stored item too.
                existente.Pecas = new ObservableCollection<PecaDeDesgasteModel>(equipamento.Pecas);
                existente.DataUltimaAlteracao = DateTime.Now;

                SalvarEquipamentosNoJson();
                _notificador.Mensagem($"Equipamento '{existente.Nome}' atualizado com sucesso!", "Sucesso");
            }
            catch (Exception ex)
            {
                _notificador.Erro($"Erro ao atualizar equipamento:\n{ex.Message}");
                throw;
            }
        }

        public void RemoverEquipamento(int id)
        {
            try
            {
                if (id <= 0)
                {
                    _notificador.Aviso("ID inválido para remoção.");
                    return;
                }

                var equipamento = DbEquipamentos.FirstOrDefault(e => e.Id == id);
                if (equipamento == null)
                {
                    _notificador.Aviso($"Equipamento com ID {id} não encontrado.");
                    return;
                }

                DbEquipamentos.Remove(equipamento);
                SalvarEquipamentosNoJson();
                _notificador.Mensagem($"Equipamento '{equipamento.Nome}' removido com sucesso!", "Sucesso");
            }
            catch (Exception ex)
            {
                _notificador.Erro($"Erro ao remover equipamento:\n{ex.Message}");
                throw;
            }
        }

        private void SalvarEquipamentosNoJson()
        {
            try
            {
                // Rewrites the whole equipment list. A failure is reported here and again by the
                // calling method's catch before rethrowing.
                _jsonHelper.SaveEquipamentosToJson(_fileName, DbEquipamentos.ToList());
            }
            catch (Exception ex)
            {
                _notificador.Erro($"Erro ao salvar no JSON:\n{ex.Message}");
                throw;
            }
        }

        private ObservableCollection<EquipamentoModel> MigrarDadosAntigos()
        {
            var resultado = new ObservableCollection<EquipamentoModel>();

            // A null read ends migration with an empty result. Text that fails to parse does the
            // same through the catch below.
            var jsonString = _jsonHelper.ReadRawJson(ArquivoConfiguracoesAntigo);
            if (jsonString == null)
                return resultado;

            JObject jsonAntigo;
            try
            {
                jsonAntigo = JObject.Parse(jsonString);
            }
            catch (Exception)
            {
                return resultado;
            }

            // Missing fields count as 0. A part is migrated when either its value or its life is
            // positive. For example, a lens with value 300 and no life field still becomes a part
            // with 0 hours, which cost composition then skips.
            double valorCanhao = jsonAntigo["ValorCanhao"]?.Value<double>() ?? 0.0;
            double vidaUtilCanhao = jsonAntigo["VidaUtilCanhaoHoras"]?.Value<double>() ?? 0.0;
            double valorLente = jsonAntigo["ValorLente"]?.Value<double>() ?? 0.0;
            double vidaUtilLente = jsonAntigo["VidaUtilLenteHoras"]?.Value<double>() ?? 0.0;

            bool temCanhao = valorCanhao > 0 || vidaUtilCanhao > 0;
            bool temLente = valorLente > 0 || vidaUtilLente > 0;

            if (!temCanhao && !temLente)
                return resultado;

            // The five old power fields, each defaulting to 0, are summed because each equipment
            // holds one consumption figure: 2000 + 800 + 300 + 0 + 150 gives 3250 W.
            double consumoWatts =
                (jsonAntigo["ConsumoMaquinaWatts"]?.Value<double>() ?? 0.0) +
                (jsonAntigo["ConsumoChillerWatts"]?.Value<double>() ?? 0.0) +
                (jsonAntigo["ConsumoExaustorWatts"]?.Value<double>() ?? 0.0) +
                (jsonAntigo["ConsumoIluminacaoWatts"]?.Value<double>() ?? 0.0) +
                (jsonAntigo["ConsumoComputadorWatts"]?.Value<double>() ?? 0.0);

            // Id 1 is fixed because this method's only caller runs it when the loaded equipment
            // list is null or empty.
            var laser = new EquipamentoModel
            {
                Id = 1,
                Nome = "Laser (migrado automaticamente)",
                Processo = "Laser",
                ConsumoWatts = consumoWatts
            };

            // Part ids count up from 1, with Canhão before Lente. A lens alone gets id 1, and both
            // parts get 1 and 2.
            int pecaId = 1;
            if (temCanhao)
            {
                laser.Pecas.Add(new PecaDeDesgasteModel
                {
                    Id = pecaId++,
                    Nome = "Canhão",
                    Valor = valorCanhao,
                    VidaUtilHoras = vidaUtilCanhao
                });
            }
            if (temLente)
            {
                laser.Pecas.Add(new PecaDeDesgasteModel
                {
                    Id = pecaId++,
                    Nome = "Lente",
                    Valor = valorLente,
                    VidaUtilHoras = vidaUtilLente
                });
            }

            resultado.Add(laser);
            return resultado;
        }
    }
}
