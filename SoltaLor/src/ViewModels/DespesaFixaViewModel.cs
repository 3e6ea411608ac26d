/*
 * Drives a screen for fixed monthly expenses. It loads records from the expense service into an
 * observable list, tracks one selected record, and moves between browsing, editing and inclusion
 * through two private flags. The Pode* properties are computed from those flags and the selection,
 * and each command's can-execute predicate reads them, so every action that changes a flag raises
 * notifications for all of them. Edits happen directly on the selected object, and a snapshot
 * taken by Clonar lets Cancelar copy values back. Saving or deleting goes through the service and
 * then reloads the whole list.
 */
using SoltaLor.Helpers;
using SoltaLor.Models;
using SoltaLor.Services.Interfaces;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace SoltaLor.ViewModels
{
    public class DespesaFixaViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Source of all persisted data and of the monthly total; it is required, so the
        /// constructor throws on null.
        /// </summary>
        private readonly IDespesaFixaService _despesaFixaService;

        private ObservableCollection<DespesaFixaModel> _listaDeDespesasFixas;
        private DespesaFixaModel _despesaFixaSelecionada;
        /// <summary>
        /// Snapshot of the selected record, taken when editing starts. It is null during inclusion
        /// and outside edit mode, which is how Cancelar tells whether there is anything to restore.
        /// </summary>
        private DespesaFixaModel _despesaFixaOriginal;
        private string _statusMessage;
        /// <summary>
        /// _modoEdicao is true in both edit and inclusion. _modoInclusao is also true, but only
        /// while the unsaved record created by ExecutarNovo is selected. Neither field raises
        /// notifications on its own.
        /// </summary>
        private bool _modoEdicao;
        private bool _modoInclusao;

        public ObservableCollection<DespesaFixaModel> ListaDeDespesasFixas
        {
            get => _listaDeDespesasFixas;
            // TotalRegistros depends on the collection reference, so it is announced again when
            // the list is replaced; adding or removing items in place does not raise it here.
            set { _listaDeDespesasFixas = value; OnPropertyChanged(nameof(ListaDeDespesasFixas)); OnPropertyChanged(nameof(TotalRegistros)); }
        }

        public DespesaFixaModel DespesaFixaSelecionada
        {
            get => _despesaFixaSelecionada;
            // Changing the selection announces the flags that depend on it again. PodeNovo is not
            // among them because it reads only the mode flags.
            set
            {
                _despesaFixaSelecionada = value;
                OnPropertyChanged(nameof(DespesaFixaSelecionada));
                OnPropertyChanged(nameof(PodeEditar));
                OnPropertyChanged(nameof(PodeExcluir));
                OnPropertyChanged(nameof(PodeSalvar));
                OnPropertyChanged(nameof(PodeCancelar));
            }
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set { _statusMessage = value; OnPropertyChanged(nameof(StatusMessage)); }
        }

        /// <summary>
        /// Zero when no list has been loaded, for example when the first load threw.
        /// </summary>
        public int TotalRegistros => ListaDeDespesasFixas?.Count ?? 0;

        /// <summary>
        /// Asked of the service on every read rather than summed from the list, so it reflects
        /// saved data; CarregarDados refreshes it with an explicit notification.
        /// </summary>
        public double TotalMensal => _despesaFixaService.CalcularTotalDespesasFixas();

        /// <summary>
        /// Editing and deleting need a selection and idle mode; saving needs edit mode, which
        /// inclusion also sets; cancel and new depend only on the mode. Example: after ExecutarNovo
        /// both flags are true, so PodeSalvar and PodeCancelar are true and the other three are
        /// false.
        /// </summary>
        public bool PodeEditar => DespesaFixaSelecionada != null && !_modoEdicao && !_modoInclusao;
        public bool PodeExcluir => DespesaFixaSelecionada != null && !_modoEdicao && !_modoInclusao;
        public bool PodeSalvar => _modoEdicao && DespesaFixaSelecionada != null;
        public bool PodeCancelar => _modoEdicao || _modoInclusao;
        public bool PodeNovo => !_modoEdicao && !_modoInclusao;

        public ICommand BtnNovoCommand { get; }
        public ICommand BtnSalvarCommand { get; }
        public ICommand BtnEditarCommand { get; }
        public ICommand BtnExcluirCommand { get; }
        public ICommand BtnCancelarCommand { get; }
        public ICommand BtnAtualizarListaCommand { get; }

        public DespesaFixaViewModel(IDespesaFixaService despesaFixaService)
        {
            _despesaFixaService = despesaFixaService ?? throw new ArgumentNullException(nameof(despesaFixaService));

            BtnNovoCommand = new RelayCommand(ExecutarNovo, () => PodeNovo);
            BtnSalvarCommand = new RelayCommand(ExecutarSalvar, () => PodeSalvar);
            BtnEditarCommand = new RelayCommand(ExecutarEditar, () => PodeEditar);
            BtnExcluirCommand = new RelayCommand(ExecutarExcluir, () => PodeExcluir);
            BtnCancelarCommand = new RelayCommand(ExecutarCancelar, () => PodeCancelar);
            // Refreshing has no predicate, so it stays available in every mode.
            BtnAtualizarListaCommand = new RelayCommand(ExecutarAtualizarLista);

            // Loads the list during construction; a failure is reported by a dialog and the list
            // stays null.
            CarregarDados();
        }

        private void CarregarDados()
        {
            try
            {
                // Replaces the collection object instead of updating it, so any item that was
                // added locally but not saved disappears after a reload.
                ListaDeDespesasFixas = _despesaFixaService.BuscarTodasDespesasFixas();
                OnPropertyChanged(nameof(TotalMensal));
                // Read after the assignment above, so the count is that of the new list.
                StatusMessage = $"Total de registros: {TotalRegistros} | Última atualização: {DateTime.Now:dd/MM/yyyy HH:mm}";
            }
            catch (Exception ex)
            {
                StatusMessage = $"Erro ao carregar dados: {ex.Message}";
                DialogManager.ShowError($"Erro ao carregar despesas fixas:\n{ex.Message}", "IS Studio");
            }
        }

        private void ExecutarAtualizarLista()
        {
            CarregarDados();
            // Overwrites the timestamped message that CarregarDados just wrote.
            StatusMessage = "Lista atualizada com sucesso!";
        }

        private void ExecutarNovo()
        {
            try
            {
                // Id 0 marks the record as not yet persisted; ExecutarSalvar uses that value to
                // choose insert over update.
                var novaDespesa = new DespesaFixaModel
                {
                    Id = 0,
                    DataCadastro = DateTime.Now,
                    DataUltimaAlteracao = DateTime.Now,
                    Nome = "Nova Despesa",
                    Categoria = string.Empty,
                    ValorMensal = 0
                };

                // The placeholder is added to the bound list so it can be edited in the grid; it
                // exists only locally until it is saved.
                ListaDeDespesasFixas.Add(novaDespesa);
                DespesaFixaSelecionada = novaDespesa;
                _despesaFixaOriginal = null;
                _modoInclusao = true;
                _modoEdicao = true;
                StatusMessage = "Novo registro criado. Preencha os dados e clique em Salvar.";

                // The mode flags are plain fields, so the derived properties are raised by hand
                // after the flags change.
                OnPropertyChanged(nameof(PodeEditar));
                OnPropertyChanged(nameof(PodeExcluir));
                OnPropertyChanged(nameof(PodeSalvar));
                OnPropertyChanged(nameof(PodeCancelar));
                OnPropertyChanged(nameof(PodeNovo));
            }
            catch (Exception ex)
            {
                StatusMessage = $"Erro ao criar novo registro: {ex.Message}";
                DialogManager.ShowError($"Erro ao criar nova despesa:\n{ex.Message}", "IS Studio");
            }
        }

        private void ExecutarSalvar()
        {
            // Validation runs before the try block and returns early, leaving the mode and
            // selection unchanged so the user can correct the record.
            if (DespesaFixaSelecionada == null)
            {
                StatusMessage = "Nenhum registro selecionado para salvar.";
                return;
            }

            if (string.IsNullOrWhiteSpace(DespesaFixaSelecionada.Nome))
            {
                DialogManager.ShowWarning("O campo 'Nome' é obrigatório.", "IS Studio");
                StatusMessage = "Erro de validação: Nome é obrigatório.";
                return;
            }

            // Zero is accepted; only negative values are rejected.
            if (DespesaFixaSelecionada.ValorMensal < 0)
            {
                DialogManager.ShowWarning("O valor mensal não pode ser negativo.", "IS Studio");
                StatusMessage = "Erro de validação: valor mensal inválido.";
                return;
            }

            try
            {
                // Inserts when in inclusion mode or when the record has never been persisted.
                // Example: a listed record with Id 0 that is edited goes to AdicionarDespesaFixa
                // even though _modoInclusao is false.
                if (_modoInclusao || DespesaFixaSelecionada.Id == 0)
                {
                    _despesaFixaService.AdicionarDespesaFixa(DespesaFixaSelecionada);
                    StatusMessage = "Registro adicionado com sucesso!";
                }
                else
                {
                    _despesaFixaService.AtualizarDespesaFixa(DespesaFixaSelecionada);
                    StatusMessage = "Registro atualizado com sucesso!";
                }

                // The reload happens before leaving edit mode. If the service call throws, the
                // catch keeps both flags set so the user can retry or cancel.
                CarregarDados();

                _modoEdicao = false;
                _modoInclusao = false;
                DespesaFixaSelecionada = null;
                _despesaFixaOriginal = null;

                OnPropertyChanged(nameof(PodeEditar));
                OnPropertyChanged(nameof(PodeExcluir));
                OnPropertyChanged(nameof(PodeSalvar));
                OnPropertyChanged(nameof(PodeCancelar));
                OnPropertyChanged(nameof(PodeNovo));
            }
            catch (Exception ex)
            {
                StatusMessage = $"Erro ao salvar: {ex.Message}";
                DialogManager.ShowError($"Erro ao salvar despesa:\n{ex.Message}", "IS Studio");
            }
        }

        private void ExecutarEditar()
        {
            if (DespesaFixaSelecionada == null)
            {
                StatusMessage = "Selecione um registro para editar.";
                return;
            }

            try
            {
                // The copy is separate from the bound object, so edits made through the grid
                // change DespesaFixaSelecionada but not the snapshot.
                _despesaFixaOriginal = Clonar(DespesaFixaSelecionada);
                _modoEdicao = true;
                _modoInclusao = false;
                StatusMessage = $"Modo de edição ativado para '{DespesaFixaSelecionada.Nome}'. Altere os dados e clique em Salvar ou Cancelar.";

                OnPropertyChanged(nameof(PodeEditar));
                OnPropertyChanged(nameof(PodeExcluir));
                OnPropertyChanged(nameof(PodeSalvar));
                OnPropertyChanged(nameof(PodeCancelar));
                OnPropertyChanged(nameof(PodeNovo));
            }
            catch (Exception ex)
            {
                StatusMessage = $"Erro ao preparar edição: {ex.Message}";
                DialogManager.ShowError($"Erro ao editar despesa:\n{ex.Message}", "IS Studio");
            }
        }

        private void ExecutarExcluir()
        {
            if (DespesaFixaSelecionada == null)
            {
                StatusMessage = "Selecione um registro para excluir.";
                return;
            }

            try
            {
                var resultado = DialogManager.ShowQuestion(
                    $"Deseja realmente excluir a despesa '{DespesaFixaSelecionada.Nome}'?\n\n" +
                    $"ID: {DespesaFixaSelecionada.Id}\n" +
                    "Esta ação não pode ser desfeita!",
                    "IS Studio");

                // Any answer other than Yes counts as a cancellation.
                if (resultado == System.Windows.MessageBoxResult.Yes)
                {
                    _despesaFixaService.RemoverDespesaFixa(DespesaFixaSelecionada.Id);
                    // The list is reloaded before the selection is cleared, so the deleted item is
                    // gone from the new collection.
                    CarregarDados();

                    DespesaFixaSelecionada = null;
                    _despesaFixaOriginal = null;
                    StatusMessage = "Registro excluído com sucesso!";

                    OnPropertyChanged(nameof(PodeEditar));
                    OnPropertyChanged(nameof(PodeExcluir));
                    OnPropertyChanged(nameof(PodeSalvar));
                    OnPropertyChanged(nameof(PodeCancelar));
                    OnPropertyChanged(nameof(PodeNovo));
                }
                else
                {
                    StatusMessage = "Exclusão cancelada.";
                }
            }
            catch (Exception ex)
            {
                StatusMessage = $"Erro ao excluir: {ex.Message}";
                DialogManager.ShowError($"Erro ao excluir despesa:\n{ex.Message}", "IS Studio");
            }
        }

        private void ExecutarCancelar()
        {
            try
            {
                // Inclusion takes precedence: the unsaved placeholder is removed from the list
                // instead of being restored. If neither branch applies, the flags are still reset
                // but the status message is left as it was.
                if (_modoInclusao && DespesaFixaSelecionada != null)
                {
                    ListaDeDespesasFixas.Remove(DespesaFixaSelecionada);
                    DespesaFixaSelecionada = null;
                    StatusMessage = "Inclusão cancelada.";
                }
                else if (_despesaFixaOriginal != null && DespesaFixaSelecionada != null)
                {
                    RestaurarValoresOriginais();
                    StatusMessage = "Edição cancelada. Valores originais restaurados.";
                }

                _modoEdicao = false;
                _modoInclusao = false;
                _despesaFixaOriginal = null;

                OnPropertyChanged(nameof(PodeEditar));
                OnPropertyChanged(nameof(PodeExcluir));
                OnPropertyChanged(nameof(PodeSalvar));
                OnPropertyChanged(nameof(PodeCancelar));
                OnPropertyChanged(nameof(PodeNovo));
            }
            catch (Exception ex)
            {
                StatusMessage = $"Erro ao cancelar: {ex.Message}";
                DialogManager.ShowError($"Erro ao cancelar operação:\n{ex.Message}", "IS Studio");
            }
        }

        /// <summary>
        /// Copies back only Nome, Categoria and ValorMensal; Id and the two dates stay as they are
        /// on the selected object.
        /// </summary>
        private void RestaurarValoresOriginais()
        {
            if (_despesaFixaOriginal == null || DespesaFixaSelecionada == null)
                return;

            DespesaFixaSelecionada.Nome = _despesaFixaOriginal.Nome;
            DespesaFixaSelecionada.Categoria = _despesaFixaOriginal.Categoria;
            DespesaFixaSelecionada.ValorMensal = _despesaFixaOriginal.ValorMensal;
        }

        /// <summary>
        /// Copies each property set here, field by field, into a new object; null input yields
        /// null.
        /// </summary>
        private DespesaFixaModel Clonar(DespesaFixaModel original)
        {
            if (original == null) return null;

            return new DespesaFixaModel
            {
                Id = original.Id,
                DataCadastro = original.DataCadastro,
                DataUltimaAlteracao = original.DataUltimaAlteracao,
                Nome = original.Nome,
                Categoria = original.Categoria,
                ValorMensal = original.ValorMensal
            };
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Every call in this class passes the name explicitly through nameof, so the caller-name
        /// default is not relied on.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(
                this,
                new PropertyChangedEventArgs(propertyName));
        }
    }
}
