/*
 * Drives the equipment screen through the same browse, edit and inclusion cycle as the expense
 * screen, with a second level: each equipment owns an observable collection of wear parts that can
 * be added and removed while editing. Records come from the equipment service into an observable
 * list, and the selected equipment is edited in place. A deep snapshot taken by Clone, which
 * includes copies of every part, lets Cancelar roll back the fields and the part list together.
 * The Pode* properties derive from two mode flags, the selected equipment and the selected part,
 * and the commands' predicates read them. Saving validates the equipment and its parts, calls the
 * service and reloads the list.
 */
using SoltaLor.Helpers;
using SoltaLor.Models;
using SoltaLor.Services.Interfaces;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace SoltaLor.ViewModels
{
    public class EquipamentoViewModel : INotifyPropertyChanged
    {
        private readonly IEquipamentoService _equipamentoService;

        private ObservableCollection<EquipamentoModel> _listaDeEquipamentos;
        private EquipamentoModel _equipamentoSelecionado;
        /// <summary>
        /// Deep snapshot made when editing starts. It is null during inclusion and when idle, which
        /// Cancelar uses to decide whether to restore.
        /// </summary>
        private EquipamentoModel _equipamentoOriginal;
        /// <summary>
        /// Part currently selected in the parts grid; it only matters while an equipment is
        /// selected.
        /// </summary>
        private PecaDeDesgasteModel _pecaSelecionada;
        private string _statusMessage;
        private bool _modoEdicao;
        /// <summary>
        /// _modoEdicao is set in both edit and inclusion. _modoInclusao is set only while the
        /// unsaved equipment created by ExecutarNovo is selected. Neither field notifies on change.
        /// </summary>
        private bool _modoInclusao;

        public ObservableCollection<EquipamentoModel> ListaDeEquipamentos
        {
            get => _listaDeEquipamentos;
            set { _listaDeEquipamentos = value; OnPropertyChanged(nameof(ListaDeEquipamentos)); OnPropertyChanged(nameof(TotalRegistros)); }
        }

        public EquipamentoModel EquipamentoSelecionado
        {
            get => _equipamentoSelecionado;
            // PodeAdicionarPeca depends on the selection, so it is announced here alongside the
            // other flags.
            set
            {
                _equipamentoSelecionado = value;
                OnPropertyChanged(nameof(EquipamentoSelecionado));
                OnPropertyChanged(nameof(PodeEditar));
                OnPropertyChanged(nameof(PodeExcluir));
                OnPropertyChanged(nameof(PodeSalvar));
                OnPropertyChanged(nameof(PodeCancelar));
                OnPropertyChanged(nameof(PodeAdicionarPeca));
            }
        }

        public PecaDeDesgasteModel PecaSelecionada
        {
            get => _pecaSelecionada;
            // PodeRemoverPeca is raised from this setter because it depends on the part selection.
            set { _pecaSelecionada = value; OnPropertyChanged(nameof(PecaSelecionada)); OnPropertyChanged(nameof(PodeRemoverPeca)); }
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set { _statusMessage = value; OnPropertyChanged(nameof(StatusMessage)); }
        }

        public int TotalRegistros => ListaDeEquipamentos?.Count ?? 0;

        public bool PodeEditar => EquipamentoSelecionado != null && !_modoEdicao && !_modoInclusao;
        public bool PodeExcluir => EquipamentoSelecionado != null && !_modoEdicao && !_modoInclusao;
        public bool PodeSalvar => _modoEdicao && EquipamentoSelecionado != null;
        public bool PodeCancelar => _modoEdicao || _modoInclusao;
        public bool PodeNovo => !_modoEdicao && !_modoInclusao;
        /// <summary>
        /// Parts can be changed only while the selected equipment is in edit or inclusion mode;
        /// removal also needs a selected part. Example: after ExecutarEditar with a part selected
        /// both are true; after Salvar, which clears the flags and the selection, both are false.
        /// </summary>
        public bool PodeAdicionarPeca => (_modoEdicao || _modoInclusao) && EquipamentoSelecionado != null;
        public bool PodeRemoverPeca => PodeAdicionarPeca && PecaSelecionada != null;

        public ICommand BtnNovoCommand { get; }
        public ICommand BtnSalvarCommand { get; }
        public ICommand BtnEditarCommand { get; }
        public ICommand BtnExcluirCommand { get; }
        public ICommand BtnCancelarCommand { get; }
        public ICommand BtnAtualizarListaCommand { get; }
        public ICommand BtnAdicionarPecaCommand { get; }
        public ICommand BtnRemoverPecaCommand { get; }

        /// <summary>
        /// Fixed set of processes offered to the view. ExecutarNovo defaults to the first one, and
        /// Salvar only checks that some non-blank process is set.
        /// </summary>
        public List<string> ListaDeProcessos { get; } = new List<string> { "Laser", "Router", "Manual" };

        public EquipamentoViewModel(IEquipamentoService equipamentoService)
        {
            _equipamentoService = equipamentoService ?? throw new ArgumentNullException(nameof(equipamentoService));

            BtnNovoCommand = new RelayCommand(ExecutarNovo, () => PodeNovo);
            BtnSalvarCommand = new RelayCommand(ExecutarSalvar, () => PodeSalvar);
            BtnEditarCommand = new RelayCommand(ExecutarEditar, () => PodeEditar);
            BtnExcluirCommand = new RelayCommand(ExecutarExcluir, () => PodeExcluir);
            BtnCancelarCommand = new RelayCommand(ExecutarCancelar, () => PodeCancelar);
            BtnAtualizarListaCommand = new RelayCommand(ExecutarAtualizarLista);
            BtnAdicionarPecaCommand = new RelayCommand(ExecutarAdicionarPeca, () => PodeAdicionarPeca);
            // The part commands are gated by the same derived flags, so they are disabled outside
            // edit mode.
            BtnRemoverPecaCommand = new RelayCommand(ExecutarRemoverPeca, () => PodeRemoverPeca);

            CarregarDados();
        }

        private void CarregarDados()
        {
            try
            {
                // Replaces the whole collection, so a new equipment that was not saved is dropped
                // on reload.
                ListaDeEquipamentos = _equipamentoService.BuscarTodosEquipamentos();
                StatusMessage = $"Total de registros: {TotalRegistros} | Última atualização: {DateTime.Now:dd/MM/yyyy HH:mm}";
            }
            catch (Exception ex)
            {
                StatusMessage = $"Erro ao carregar dados: {ex.Message}";
                DialogManager.ShowError($"Erro ao carregar equipamentos:\n{ex.Message}", "IS Studio");
            }
        }

        private void ExecutarAtualizarLista()
        {
            CarregarDados();
            StatusMessage = "Lista atualizada com sucesso!";
        }

        private void ExecutarNovo()
        {
            try
            {
                // Id 0 marks the equipment as unsaved. Its Pecas collection starts empty so parts
                // can be added at once.
                var novoEquipamento = new EquipamentoModel
                {
                    Id = 0,
                    DataCadastro = DateTime.Now,
                    DataUltimaAlteracao = DateTime.Now,
                    Nome = "Novo Equipamento",
                    Processo = "Laser",
                    ConsumoWatts = 0,
                    Pecas = new ObservableCollection<PecaDeDesgasteModel>()
                };

                // The placeholder lives only in the local list until it is saved.
                ListaDeEquipamentos.Add(novoEquipamento);
                EquipamentoSelecionado = novoEquipamento;
                _equipamentoOriginal = null;
                _modoInclusao = true;
                _modoEdicao = true;
                StatusMessage = "Novo registro criado. Preencha os dados (e adicione as peças de desgaste) e clique em Salvar.";

                // The mode flags are plain fields, so the derived flags are announced again by
                // hand after the flags change.
                OnPropertyChanged(nameof(PodeEditar));
                OnPropertyChanged(nameof(PodeExcluir));
                OnPropertyChanged(nameof(PodeSalvar));
                OnPropertyChanged(nameof(PodeCancelar));
                OnPropertyChanged(nameof(PodeNovo));
                OnPropertyChanged(nameof(PodeAdicionarPeca));
            }
            catch (Exception ex)
            {
                StatusMessage = $"Erro ao criar novo registro: {ex.Message}";
                DialogManager.ShowError($"Erro ao criar novo equipamento:\n{ex.Message}", "IS Studio");
            }
        }

        private void ExecutarSalvar()
        {
            // Validation sits outside the try block and returns early without changing mode or
            // selection, so the user can correct the record.
            if (EquipamentoSelecionado == null)
            {
                StatusMessage = "Nenhum registro selecionado para salvar.";
                return;
            }

            if (string.IsNullOrWhiteSpace(EquipamentoSelecionado.Nome))
            {
                DialogManager.ShowWarning("O campo 'Nome' é obrigatório.", "IS Studio");
                StatusMessage = "Erro de validação: Nome é obrigatório.";
                return;
            }

            if (string.IsNullOrWhiteSpace(EquipamentoSelecionado.Processo))
            {
                DialogManager.ShowWarning("Selecione o processo (Laser/Router/Manual) associado ao equipamento.", "IS Studio");
                StatusMessage = "Erro de validação: Processo é obrigatório.";
                return;
            }

            // Zero passes. A negative consumption, or any part with a negative Valor or
            // VidaUtilHoras, rejects the whole save. Example: with parts whose Valor is 10 and -1,
            // the check fails on the second.
            if (EquipamentoSelecionado.ConsumoWatts < 0 || EquipamentoSelecionado.Pecas.Any(p => p.Valor < 0 || p.VidaUtilHoras < 0))
            {
                DialogManager.ShowWarning("Consumo e os valores das peças não podem ser negativos.", "IS Studio");
                StatusMessage = "Erro de validação: valor negativo.";
                return;
            }

            try
            {
                // Inserts when in inclusion mode or when Id is still 0; otherwise updates the
                // existing record.
                if (_modoInclusao || EquipamentoSelecionado.Id == 0)
                {
                    _equipamentoService.AdicionarEquipamento(EquipamentoSelecionado);
                    StatusMessage = "Registro adicionado com sucesso!";
                }
                else
                {
                    _equipamentoService.AtualizarEquipamento(EquipamentoSelecionado);
                    StatusMessage = "Registro atualizado com sucesso!";
                }

                // The reload comes before leaving edit mode. A service failure jumps to the catch
                // and keeps the flags set so the user can retry or cancel.
                CarregarDados();

                _modoEdicao = false;
                _modoInclusao = false;
                EquipamentoSelecionado = null;
                _equipamentoOriginal = null;

                OnPropertyChanged(nameof(PodeEditar));
                OnPropertyChanged(nameof(PodeExcluir));
                OnPropertyChanged(nameof(PodeSalvar));
                OnPropertyChanged(nameof(PodeCancelar));
                OnPropertyChanged(nameof(PodeNovo));
                OnPropertyChanged(nameof(PodeAdicionarPeca));
            }
            catch (Exception ex)
            {
                StatusMessage = $"Erro ao salvar: {ex.Message}";
                DialogManager.ShowError($"Erro ao salvar equipamento:\n{ex.Message}", "IS Studio");
            }
        }

        private void ExecutarEditar()
        {
            if (EquipamentoSelecionado == null)
            {
                StatusMessage = "Selecione um registro para editar.";
                return;
            }

            try
            {
                // Clone copies the parts too, so adding, removing or editing parts on the live
                // object leaves the snapshot untouched.
                _equipamentoOriginal = Clone(EquipamentoSelecionado);
                _modoEdicao = true;
                _modoInclusao = false;
                StatusMessage = $"Modo de edição ativado para '{EquipamentoSelecionado.Nome}'. Altere os dados e clique em Salvar ou Cancelar.";

                OnPropertyChanged(nameof(PodeEditar));
                OnPropertyChanged(nameof(PodeExcluir));
                OnPropertyChanged(nameof(PodeSalvar));
                OnPropertyChanged(nameof(PodeCancelar));
                OnPropertyChanged(nameof(PodeNovo));
                OnPropertyChanged(nameof(PodeAdicionarPeca));
            }
            catch (Exception ex)
            {
                StatusMessage = $"Erro ao preparar edição: {ex.Message}";
                DialogManager.ShowError($"Erro ao editar equipamento:\n{ex.Message}", "IS Studio");
            }
        }

        private void ExecutarExcluir()
        {
            if (EquipamentoSelecionado == null)
            {
                StatusMessage = "Selecione um registro para excluir.";
                return;
            }

            try
            {
                var resultado = DialogManager.ShowQuestion(
                    $"Deseja realmente excluir o equipamento '{EquipamentoSelecionado.Nome}'?\n\n" +
                    $"ID: {EquipamentoSelecionado.Id}\n" +
                    "Esta ação não pode ser desfeita!",
                    "IS Studio");

                // Any result other than Yes is treated as a cancellation.
                if (resultado == System.Windows.MessageBoxResult.Yes)
                {
                    _equipamentoService.RemoverEquipamento(EquipamentoSelecionado.Id);
                    // The list is reloaded before the selection is cleared.
                    CarregarDados();

                    EquipamentoSelecionado = null;
                    _equipamentoOriginal = null;
                    StatusMessage = "Registro excluído com sucesso!";

                    OnPropertyChanged(nameof(PodeEditar));
                    OnPropertyChanged(nameof(PodeExcluir));
                    OnPropertyChanged(nameof(PodeSalvar));
                    OnPropertyChanged(nameof(PodeCancelar));
                    OnPropertyChanged(nameof(PodeNovo));
                    OnPropertyChanged(nameof(PodeAdicionarPeca));
                }
                else
                {
                    StatusMessage = "Exclusão cancelada.";
                }
            }
            catch (Exception ex)
            {
                StatusMessage = $"Erro ao excluir: {ex.Message}";
                DialogManager.ShowError($"Erro ao excluir equipamento:\n{ex.Message}", "IS Studio");
            }
        }

        private void ExecutarCancelar()
        {
            try
            {
                // Inclusion wins: the unsaved equipment is removed outright. Otherwise, if a
                // snapshot exists, the fields and parts are rolled back. With neither, only the
                // flags and the part selection are reset, and the status message stays as it was.
                if (_modoInclusao && EquipamentoSelecionado != null)
                {
                    ListaDeEquipamentos.Remove(EquipamentoSelecionado);
                    EquipamentoSelecionado = null;
                    StatusMessage = "Inclusão cancelada.";
                }
                else if (_equipamentoOriginal != null && EquipamentoSelecionado != null)
                {
                    RestaurarValoresOriginais();
                    StatusMessage = "Edição cancelada. Valores originais restaurados.";
                }

                _modoEdicao = false;
                _modoInclusao = false;
                _equipamentoOriginal = null;
                // Clearing the part selection also announces PodeRemoverPeca again.
                PecaSelecionada = null;

                OnPropertyChanged(nameof(PodeEditar));
                OnPropertyChanged(nameof(PodeExcluir));
                OnPropertyChanged(nameof(PodeSalvar));
                OnPropertyChanged(nameof(PodeCancelar));
                OnPropertyChanged(nameof(PodeNovo));
                OnPropertyChanged(nameof(PodeAdicionarPeca));
            }
            catch (Exception ex)
            {
                StatusMessage = $"Erro ao cancelar: {ex.Message}";
                DialogManager.ShowError($"Erro ao cancelar operação:\n{ex.Message}", "IS Studio");
            }
        }

        /// <summary>
        /// Copies back Nome, Processo and ConsumoWatts; Id and the dates are not touched.
        /// </summary>
        private void RestaurarValoresOriginais()
        {
            if (_equipamentoOriginal == null || EquipamentoSelecionado == null)
                return;

            EquipamentoSelecionado.Nome = _equipamentoOriginal.Nome;
            EquipamentoSelecionado.Processo = _equipamentoOriginal.Processo;
            EquipamentoSelecionado.ConsumoWatts = _equipamentoOriginal.ConsumoWatts;
            // Assigns a fresh copy of the snapshot's parts rather than the snapshot collection
            // itself, so later edits cannot alter the snapshot. Parts added during editing are
            // discarded by this replacement.
            EquipamentoSelecionado.Pecas = ClonarPecas(_equipamentoOriginal.Pecas);

            // Força atualização da grid
            var tempEquipamento = EquipamentoSelecionado;
            // Setting null and then the same object raises the selection notifications twice, so
            // bindings read the replaced Pecas collection again.
            EquipamentoSelecionado = null;
            EquipamentoSelecionado = tempEquipamento;
        }

        private void ExecutarAdicionarPeca()
        {
            // Guard for direct calls; the command predicate already requires a selection.
            if (EquipamentoSelecionado == null)
                return;

            var novaPeca = new PecaDeDesgasteModel
            {
                Id = 0,
                Nome = "Nova Peça",
                Valor = 0,
                VidaUtilHoras = 0
            };
            // Added to the live collection, so it appears at once. It is persisted only by Salvar,
            // and Cancelar during an edit restores the previous part list.
            EquipamentoSelecionado.Pecas.Add(novaPeca);
            // Selecting the new part enables removal through PodeRemoverPeca.
            PecaSelecionada = novaPeca;
        }

        private void ExecutarRemoverPeca()
        {
            if (EquipamentoSelecionado == null || PecaSelecionada == null)
                return;

            // Removes that instance from the live collection; the snapshot keeps its own copy for
            // Cancelar.
            EquipamentoSelecionado.Pecas.Remove(PecaSelecionada);
            PecaSelecionada = null;
        }

        /// <summary>
        /// Copies the scalar fields and deep-copies the parts through ClonarPecas; null yields
        /// null.
        /// </summary>
        private EquipamentoModel Clone(EquipamentoModel original)
        {
            if (original == null) return null;

            return new EquipamentoModel
            {
                Id = original.Id,
                DataCadastro = original.DataCadastro,
                DataUltimaAlteracao = original.DataUltimaAlteracao,
                Nome = original.Nome,
                Processo = original.Processo,
                ConsumoWatts = original.ConsumoWatts,
                Pecas = ClonarPecas(original.Pecas)
            };
        }

        private ObservableCollection<PecaDeDesgasteModel> ClonarPecas(
            ObservableCollection<PecaDeDesgasteModel> original)
        {
            // A null source collection yields an empty one. Each part is recreated with Id, Nome,
            // Valor and VidaUtilHoras, so the result shares no part objects with the source.
            return new ObservableCollection<PecaDeDesgasteModel>(
                (original ?? new ObservableCollection<PecaDeDesgasteModel>())
                .Select(p => new PecaDeDesgasteModel
                {
                    Id = p.Id,
                    Nome = p.Nome,
                    Valor = p.Valor,
                    VidaUtilHoras = p.VidaUtilHoras
                }));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Every call in this class passes the property name through nameof.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(
                this,
                new PropertyChangedEventArgs(propertyName));
        }
    }
}
