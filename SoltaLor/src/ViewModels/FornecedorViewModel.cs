/*
 * Backs a supplier catalog screen: it loads suppliers from IFornecedorService into an observable
 * list, tracks the selected row, and drives New, Edit, Save, Delete, Cancel and Refresh commands.
 * Two private flags, _modoEdicao and _modoInclusao, together with the selection, decide the Pode*
 * properties, which serve as the command predicates. The flags are plain fields that raise no
 * notification, so each handler that changes them re-raises PropertyChanged for the Pode*
 * properties itself. Edits are made directly on the selected model, and Cancel copies back a
 * cloned snapshot taken on Edit, while a New row lives only in the list until Save hands it to the
 * service. Failures inside the handlers are caught and reported through StatusMessage and a
 * DialogManager error dialog instead of propagating.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using SoltaLor.Models;
using SoltaLor.Services.Interfaces;
using SoltaLor.Helpers;

namespace SoltaLor.ViewModels
{
    /// <summary>
    /// ViewModel para o Catálogo de Fornecedores (MVVM)
    /// Gerencia operações CRUD de fornecedores independentemente de fluxos de orçamento
    /// </summary>
    public class FornecedorViewModel : INotifyPropertyChanged
    {
        // ============================================================
        // SERVIÇOS
        // ============================================================
        private readonly IFornecedorService _fornecedorService;

        // ============================================================
        // PROPRIEDADES OBSERVÁVEIS
        // ============================================================

        private ObservableCollection<FornecedorModel> _listaDeFornecedores;
        /// <summary>
        /// TotalRegistros is re-announced only here, when a whole new collection is assigned, as
        /// CarregarDados does; Add and Remove on the existing collection do not pass through this
        /// setter.
        /// </summary>
        public ObservableCollection<FornecedorModel> ListaDeFornecedores
        {
            get => _listaDeFornecedores;
            set
            {
                _listaDeFornecedores = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(TotalRegistros));
            }
        }

        private FornecedorModel _fornecedorSelecionado;
        /// <summary>
        /// Changing the selection re-announces the four Pode* properties that test it; PodeNovo
        /// depends only on the mode flags, so it is not raised here.
        /// </summary>
        public FornecedorModel FornecedorSelecionado
        {
            get => _fornecedorSelecionado;
            set
            {
                _fornecedorSelecionado = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(PodeEditar));
                OnPropertyChanged(nameof(PodeExcluir));
                OnPropertyChanged(nameof(PodeSalvar));
                OnPropertyChanged(nameof(PodeCancelar));
            }
        }

        /// <summary>
        /// Snapshot of the selected supplier taken by ExecutarEditar and copied back by
        /// ExecutarCancelar; it is null when idle and while a new record is being included.
        /// </summary>
        private FornecedorModel _fornecedorOriginal;

        private string _statusMessage;
        public string StatusMessage
        {
            get => _statusMessage;
            set
            {
                _statusMessage = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Zero when the list is null, for example when the first load in the constructor failed.
        /// </summary>
        public int TotalRegistros => ListaDeFornecedores?.Count ?? 0;

        // ============================================================
        // PROPRIEDADES DE ESTADO (BOTÕES)
        // ============================================================

        private bool _modoEdicao = false;
        /// <summary>
        /// _modoEdicao is true while a record is being edited or created; _modoInclusao is true
        /// only for a new record, so New sets both flags and Edit sets only the first.
        /// </summary>
        private bool _modoInclusao = false;

        /// <summary>
        /// Three states: idle (both flags false) enables New, plus Edit and Delete when a row is
        /// selected; editing (edicao only) and including (both true) enable Cancel, and Save when a
        /// row is selected. Example: right after New, PodeNovo=false, PodeEditar=false,
        /// PodeSalvar=true, PodeCancelar=true.
        /// </summary>
        public bool PodeEditar => FornecedorSelecionado != null && !_modoEdicao && !_modoInclusao;
        public bool PodeExcluir => FornecedorSelecionado != null && !_modoEdicao && !_modoInclusao;
        public bool PodeSalvar => _modoEdicao && FornecedorSelecionado != null;
        public bool PodeCancelar => _modoEdicao || _modoInclusao;
        public bool PodeNovo => !_modoEdicao && !_modoInclusao;

        // ============================================================
        // COMANDOS
        // ============================================================

        public ICommand BtnNovoCommand { get; }
        public ICommand BtnSalvarCommand { get; }
        public ICommand BtnEditarCommand { get; }
        public ICommand BtnExcluirCommand { get; }
        public ICommand BtnCancelarCommand { get; }
        public ICommand BtnAtualizarListaCommand { get; }

        // ============================================================
        // CONSTRUTOR
        // ============================================================

        public FornecedorViewModel(IFornecedorService fornecedorService)
        {
            // A null service fails here at once, before the initial load below would dereference
            // it.
            _fornecedorService = fornecedorService ?? throw new ArgumentNullException(nameof(fornecedorService));

            // Inicializar comandos
            BtnNovoCommand = new RelayCommand(ExecutarNovo, () => PodeNovo);
            BtnSalvarCommand = new RelayCommand(ExecutarSalvar, () => PodeSalvar);
            BtnEditarCommand = new RelayCommand(ExecutarEditar, () => PodeEditar);
            BtnExcluirCommand = new RelayCommand(ExecutarExcluir, () => PodeExcluir);
            BtnCancelarCommand = new RelayCommand(ExecutarCancelar, () => PodeCancelar);
            // Refresh gets a null predicate, unlike the other buttons, each of which is gated by
            // its matching Pode* property.
            BtnAtualizarListaCommand = new RelayCommand(ExecutarAtualizarLista, null);

            // Carregar dados iniciais
            CarregarDados();
        }

        // ============================================================
        // MÉTODOS DE INICIALIZAÇÃO
        // ============================================================

        private void CarregarDados()
        {
            try
            {
                // Whatever collection the service returns is assigned as the bound list; if it
                // returns null, TotalRegistros reads 0.
                ListaDeFornecedores = _fornecedorService.BuscarTodosFornecedores();
                // Produces a line such as "Total de registros: 3 | Última atualização: " followed
                // by the current time as day/month/year and 24-hour hour:minute.
                StatusMessage = $"Total de registros: {TotalRegistros} | Última atualização: {DateTime.Now:dd/MM/yyyy HH:mm}";
            }
            catch (Exception ex)
            {
                // On failure the list keeps its previous value, which is null on the constructor's
                // first load; the error is shown but not rethrown, so construction still
                // completes.
                StatusMessage = "Erro ao carregar dados: " + ex.Message;
                DialogManager.ShowError("Erro ao carregar fornecedores:\n" + ex.Message, "IS Studio");
            }
        }

        // ============================================================
        // MÉTODOS DE COMANDO
        // ============================================================

        /// <summary>
        /// Recarrega a lista de fornecedores a partir do serviço
        /// </summary>
        private void ExecutarAtualizarLista()
        {
            CarregarDados();
            // Overwrites the totals line, or the error line, that CarregarDados has just written.
            StatusMessage = "Lista atualizada com sucesso!";
        }

        private void ExecutarNovo()
        {
            try
            {
                // Id 0 marks the record as unsaved, and ExecutarSalvar treats Id 0 as an insert;
                // text fields start as empty strings rather than null.
                var novoFornecedor = new FornecedorModel
                {
                    Id = 0,
                    DataCadastro = DateTime.Now,
                    DataUltimaAlteracao = DateTime.Now,
                    Nome = "Novo Fornecedor",
                    CNPJ = string.Empty,
                    Telefone = string.Empty,
                    Email = string.Empty,
                    Endereco = string.Empty,
                    Cidade = string.Empty,
                    Estado = string.Empty,
                    CEP = string.Empty,
                    Observacao = string.Empty
                };

                // The row exists only in this in-memory list until Save; if the initial load left
                // the list null, Add throws and the catch below reports it.
                ListaDeFornecedores.Add(novoFornecedor);
                FornecedorSelecionado = novoFornecedor;
                // No snapshot is kept for a new record, because cancelling an inclusion removes
                // the row instead of restoring values.
                _fornecedorOriginal = null;

                // The selection setter above ran its notifications while the flags were still
                // idle, so the flags are set now and all five Pode* values are raised again below.
                _modoInclusao = true;
                _modoEdicao = true;

                StatusMessage = "Novo registro criado. Preencha os dados e clique em Salvar.";

                OnPropertyChanged(nameof(PodeEditar));
                OnPropertyChanged(nameof(PodeExcluir));
                OnPropertyChanged(nameof(PodeSalvar));
                OnPropertyChanged(nameof(PodeCancelar));
                OnPropertyChanged(nameof(PodeNovo));
            }
            catch (Exception ex)
            {
                StatusMessage = "Erro ao criar novo registro: " + ex.Message;
                DialogManager.ShowError("Erro ao criar novo fornecedor:\n" + ex.Message, "IS Studio");
            }
        }

        /// <summary>
        /// Nome must be non-blank; every other field goes to the service as entered, without
        /// checks.
        /// </summary>
        private void ExecutarSalvar()
        {
            if (FornecedorSelecionado == null)
            {
                StatusMessage = "Nenhum registro selecionado para salvar.";
                return;
            }

            if (string.IsNullOrWhiteSpace(FornecedorSelecionado.Nome))
            {
                DialogManager.ShowWarning("O campo 'Nome' é obrigatório.", "IS Studio");
                StatusMessage = "Erro de validação: Nome é obrigatório.";
                return;
            }

            try
            {
                // Inclusion mode or an Id of 0 goes to AdicionarFornecedor, so a record with Id 0
                // is inserted even when it is reached through Edit; any other Id is sent to
                // AtualizarFornecedor.
                if (_modoInclusao || FornecedorSelecionado.Id == 0)
                {
                    _fornecedorService.AdicionarFornecedor(FornecedorSelecionado);
                    StatusMessage = "Registro adicionado com sucesso!";
                }
                else
                {
                    _fornecedorService.AtualizarFornecedor(FornecedorSelecionado);
                    StatusMessage = "Registro atualizado com sucesso!";
                }

                // CarregarDados writes its own totals line into StatusMessage, replacing the
                // success text set just above, and it catches its own errors, so the mode reset
                // below still runs.
                CarregarDados();

                // Reached only if the service call did not throw; on an exception the flags stay
                // set, so the user remains in edit mode with the typed values and can press Save
                // again.
                _modoEdicao = false;
                _modoInclusao = false;
                // The selection is cleared because the list was just replaced by the reload.
                FornecedorSelecionado = null;
                _fornecedorOriginal = null;

                OnPropertyChanged(nameof(PodeEditar));
                OnPropertyChanged(nameof(PodeExcluir));
                OnPropertyChanged(nameof(PodeSalvar));
                OnPropertyChanged(nameof(PodeCancelar));
                OnPropertyChanged(nameof(PodeNovo));
            }
            catch (Exception ex)
            {
                StatusMessage = "Erro ao salvar: " + ex.Message;
                DialogManager.ShowError("Erro ao salvar fornecedor:\n" + ex.Message, "IS Studio");
            }
        }

        private void ExecutarEditar()
        {
            if (FornecedorSelecionado == null)
            {
                StatusMessage = "Selecione um registro para editar.";
                return;
            }

            try
            {
                // The clone is a separate object, so changes made to FornecedorSelecionado while
                // editing do not reach the snapshot that Cancel restores from.
                _fornecedorOriginal = Clone(FornecedorSelecionado);
                _modoEdicao = true;
                // Set to false explicitly so that Cancel takes the restore branch rather than
                // removing the row.
                _modoInclusao = false;

                StatusMessage = "Modo de edição ativado para '" + FornecedorSelecionado.Nome + "'. Altere os dados e clique em Salvar ou Cancelar.";

                OnPropertyChanged(nameof(PodeEditar));
                OnPropertyChanged(nameof(PodeExcluir));
                OnPropertyChanged(nameof(PodeSalvar));
                OnPropertyChanged(nameof(PodeCancelar));
                OnPropertyChanged(nameof(PodeNovo));
            }
            catch (Exception ex)
            {
                StatusMessage = "Erro ao preparar edição: " + ex.Message;
                DialogManager.ShowError("Erro ao editar fornecedor:\n" + ex.Message, "IS Studio");
            }
        }

        private void ExecutarExcluir()
        {
            if (FornecedorSelecionado == null)
            {
                StatusMessage = "Selecione um registro para excluir.";
                return;
            }

            try
            {
                // The question shows the name and Id; any answer other than Yes only sets the
                // cancelled message, and nothing is removed.
                var resultado = DialogManager.ShowQuestion(
                    "Deseja realmente excluir o fornecedor '" + FornecedorSelecionado.Nome + "'?\n\n" +
                    "ID: " + FornecedorSelecionado.Id + "\n" +
                    "Esta ação não pode ser desfeita!",
                    "IS Studio");

                if (resultado == System.Windows.MessageBoxResult.Yes)
                {
                    // Removal is by Id only; the list is then reloaded from the service instead of
                    // the row being removed locally.
                    _fornecedorService.RemoverFornecedor(FornecedorSelecionado.Id);

                    CarregarDados();
                    FornecedorSelecionado = null;
                    _fornecedorOriginal = null;
                    // Set after CarregarDados so that this message, not the totals line, is what
                    // remains on screen.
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
                StatusMessage = "Erro ao excluir: " + ex.Message;
                DialogManager.ShowError("Erro ao excluir fornecedor:\n" + ex.Message, "IS Studio");
            }
        }

        private void ExecutarCancelar()
        {
            try
            {
                // Inclusion is checked first: the unsaved row is simply dropped from the list,
                // since it was never sent to the service.
                if (_modoInclusao && FornecedorSelecionado != null)
                {
                    ListaDeFornecedores.Remove(FornecedorSelecionado);
                    FornecedorSelecionado = null;
                    StatusMessage = "Inclusão cancelada.";
                }
                else if (_fornecedorOriginal != null && FornecedorSelecionado != null)
                {
                    // Copies the snapshot's values back into the same object, so the row already
                    // in the list shows the old values again.
                    RestaurarValoresOriginais();
                    StatusMessage = "Edição cancelada. Valores originais restaurados.";
                }

                // The flags are reset in every case, including when neither branch ran because
                // nothing was selected; StatusMessage is then left unchanged.
                _modoEdicao = false;
                _modoInclusao = false;
                _fornecedorOriginal = null;

                OnPropertyChanged(nameof(PodeEditar));
                OnPropertyChanged(nameof(PodeExcluir));
                OnPropertyChanged(nameof(PodeSalvar));
                OnPropertyChanged(nameof(PodeCancelar));
                OnPropertyChanged(nameof(PodeNovo));
            }
            catch (Exception ex)
            {
                StatusMessage = "Erro ao cancelar: " + ex.Message;
                DialogManager.ShowError("Erro ao cancelar operação:\n" + ex.Message, "IS Studio");
            }
        }

        // ============================================================
        // MÉTODOS AUXILIARES
        // ============================================================

        private void RestaurarValoresOriginais()
        {
            // Copies back the nine text fields Nome through Observacao only; Id, both dates and
            // IsDefault keep their current values, even though Clone captures them.
            if (_fornecedorOriginal == null || FornecedorSelecionado == null)
                return;

            FornecedorSelecionado.Nome = _fornecedorOriginal.Nome;
            FornecedorSelecionado.CNPJ = _fornecedorOriginal.CNPJ;
            FornecedorSelecionado.Telefone = _fornecedorOriginal.Telefone;
            FornecedorSelecionado.Email = _fornecedorOriginal.Email;
            FornecedorSelecionado.Endereco = _fornecedorOriginal.Endereco;
            FornecedorSelecionado.Cidade = _fornecedorOriginal.Cidade;
            FornecedorSelecionado.Estado = _fornecedorOriginal.Estado;
            FornecedorSelecionado.CEP = _fornecedorOriginal.CEP;
            FornecedorSelecionado.Observacao = _fornecedorOriginal.Observacao;
        }

        /// <summary>
        /// Builds a new model with Id, both dates, IsDefault and the text fields copied from the
        /// original; a null input gives null.
        /// </summary>
        private FornecedorModel Clone(FornecedorModel original)
        {
            if (original == null)
                return null;

            return new FornecedorModel
            {
                Id = original.Id,
                DataCadastro = original.DataCadastro,
                DataUltimaAlteracao = original.DataUltimaAlteracao,
                Nome = original.Nome,
                IsDefault = original.IsDefault,
                CNPJ = original.CNPJ,
                Telefone = original.Telefone,
                Email = original.Email,
                Endereco = original.Endereco,
                Cidade = original.Cidade,
                Estado = original.Estado,
                CEP = original.CEP,
                Observacao = original.Observacao
            };
        }

        // ============================================================
        // IMPLEMENTAÇÃO INotifyPropertyChanged
        // ============================================================

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// When called with no argument, CallerMemberName fills in the calling property's name, so
        /// the setters call it bare, while derived properties such as TotalRegistros and the Pode*
        /// flags are raised by name.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
