/*
 * Backs a marketplace catalog screen: it loads marketplaces from IMarketplaceService into an
 * observable list and drives New, Edit, Save, Delete, Cancel and Refresh over the selected
 * MarketplaceModel. The private flags _modoEdicao and _modoInclusao, together with the selection,
 * decide the Pode* properties that gate the commands. Each handler that moves between idle,
 * editing and including re-raises those properties, because the flags notify nothing themselves.
 * New rows stay in the in-memory list until Save passes them to the catalog service, and Edit
 * keeps a cloned snapshot that Cancel copies back. Errors inside the handlers go to StatusMessage
 * and an error dialog rather than propagating.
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
    /// ViewModel para o Catálogo de Marketplaces (MVVM)
    /// Gerencia operações CRUD de marketplaces independentemente de fluxos de orçamento
    /// </summary>
    public class MarketplaceCatalogoViewModel : INotifyPropertyChanged
    {
        // ============================================================
        // SERVIÇOS
        // ============================================================
        private readonly IMarketplaceService _marketplaceService;

        // ============================================================
        // PROPRIEDADES OBSERVÁVEIS
        // ============================================================

        private ObservableCollection<MarketplaceModel> _listaDeMarketplaces;
        /// <summary>
        /// Assigning a new collection also re-announces TotalRegistros; adding or removing items on
        /// the current collection does not go through this setter.
        /// </summary>
        public ObservableCollection<MarketplaceModel> ListaDeMarketplaces
        {
            get => _listaDeMarketplaces;
            set
            {
                _listaDeMarketplaces = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(TotalRegistros));
            }
        }

        private MarketplaceModel _marketplaceSelecionado;
        /// <summary>
        /// Raises the four Pode* properties that depend on the selection; PodeNovo reads only the
        /// mode flags and is left out.
        /// </summary>
        public MarketplaceModel MarketplaceSelecionado
        {
            get => _marketplaceSelecionado;
            set
            {
                _marketplaceSelecionado = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(PodeEditar));
                OnPropertyChanged(nameof(PodeExcluir));
                OnPropertyChanged(nameof(PodeSalvar));
                OnPropertyChanged(nameof(PodeCancelar));
            }
        }

        /// <summary>
        /// Snapshot taken on Edit for Cancel to restore; it stays null when idle and for a record
        /// being included.
        /// </summary>
        private MarketplaceModel _marketplaceOriginal;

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
        /// Falls back to 0 when the list is null, as after a failed first load.
        /// </summary>
        public int TotalRegistros => ListaDeMarketplaces?.Count ?? 0;

        // ============================================================
        // PROPRIEDADES DE ESTADO (BOTÕES)
        // ============================================================

        private bool _modoEdicao = false;
        /// <summary>
        /// New sets both flags, Edit sets only _modoEdicao, and Save, Delete and Cancel return both
        /// to false.
        /// </summary>
        private bool _modoInclusao = false;

        /// <summary>
        /// Idle enables New, plus Edit and Delete when a row is selected; while editing or
        /// including, Cancel is enabled, and Save when a row is selected.
        /// </summary>
        public bool PodeEditar => MarketplaceSelecionado != null && !_modoEdicao && !_modoInclusao;
        public bool PodeExcluir => MarketplaceSelecionado != null && !_modoEdicao && !_modoInclusao;
        public bool PodeSalvar => _modoEdicao && MarketplaceSelecionado != null;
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

        public MarketplaceCatalogoViewModel(IMarketplaceService marketplaceService)
        {
            // Rejects a null service before any command is built or any load is attempted.
            _marketplaceService = marketplaceService ?? throw new ArgumentNullException(nameof(marketplaceService));

            // Inicializar comandos
            BtnNovoCommand = new RelayCommand(ExecutarNovo, () => PodeNovo);
            BtnSalvarCommand = new RelayCommand(ExecutarSalvar, () => PodeSalvar);
            BtnEditarCommand = new RelayCommand(ExecutarEditar, () => PodeEditar);
            BtnExcluirCommand = new RelayCommand(ExecutarExcluir, () => PodeExcluir);
            BtnCancelarCommand = new RelayCommand(ExecutarCancelar, () => PodeCancelar);
            // Refresh is the only command built without a predicate.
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
                // The service result becomes the bound list as is; a null result leaves
                // TotalRegistros at 0.
                ListaDeMarketplaces = _marketplaceService.BuscarMarketplacesDisponiveis();
                StatusMessage = $"Total de registros: {TotalRegistros} | Última atualização: {DateTime.Now:dd/MM/yyyy HH:mm}";
            }
            catch (Exception ex)
            {
                // The previous list is kept on failure, which is null on the first load, and the
                // constructor still finishes because nothing is rethrown.
                StatusMessage = "Erro ao carregar dados: " + ex.Message;
                DialogManager.ShowError("Erro ao carregar marketplaces:\n" + ex.Message, "IS Studio");
            }
        }

        // ============================================================
        // MÉTODOS DE COMANDO
        // ============================================================

        /// <summary>
        /// Recarrega a lista de marketplaces a partir do serviço
        /// </summary>
        private void ExecutarAtualizarLista()
        {
            CarregarDados();
            // Replaces whatever CarregarDados just wrote to StatusMessage, including an error
            // line.
            StatusMessage = "Lista atualizada com sucesso!";
        }

        private void ExecutarNovo()
        {
            try
            {
                // The three constructor arguments sit in the same positions that Clone fills with
                // Nome, Taxa and ValorVenda; Id 0 is what makes Save choose the insert call.
                var novoMarketplace = new MarketplaceModel("Novo Marketplace", "0%", string.Empty)
                {
                    Id = 0,
                    DataCadastro = DateTime.Now,
                    DataUltimaAlteracao = DateTime.Now,
                    Descricao = string.Empty,
                    Loja = string.Empty
                };

                // Held only in memory until Save; a null list from a failed load makes Add throw
                // into the catch.
                ListaDeMarketplaces.Add(novoMarketplace);
                MarketplaceSelecionado = novoMarketplace;
                // Without a snapshot, Cancel for this row removes it instead of restoring values.
                _marketplaceOriginal = null;

                // Set after the selection so the explicit notifications below see the new mode;
                // the selection setter ran while the flags were still idle.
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
                DialogManager.ShowError("Erro ao criar novo marketplace:\n" + ex.Message, "IS Studio");
            }
        }

        private void ExecutarSalvar()
        {
            if (MarketplaceSelecionado == null)
            {
                StatusMessage = "Nenhum registro selecionado para salvar.";
                return;
            }

            // Only Nome is validated; Taxa and the other fields reach the service unchecked.
            if (string.IsNullOrWhiteSpace(MarketplaceSelecionado.Nome))
            {
                DialogManager.ShowWarning("O campo 'Nome' é obrigatório.", "IS Studio");
                StatusMessage = "Erro de validação: Nome é obrigatório.";
                return;
            }

            try
            {
                // Either inclusion mode or Id 0 leads to AdicionarMarketplaceAoCatalogo; a saved
                // record with a non-zero Id in edit mode goes to AtualizarMarketplaceNoCatalogo.
                if (_modoInclusao || MarketplaceSelecionado.Id == 0)
                {
                    _marketplaceService.AdicionarMarketplaceAoCatalogo(MarketplaceSelecionado);
                    StatusMessage = "Registro adicionado com sucesso!";
                }
                else
                {
                    _marketplaceService.AtualizarMarketplaceNoCatalogo(MarketplaceSelecionado);
                    StatusMessage = "Registro atualizado com sucesso!";
                }

                // The reload puts its totals line into StatusMessage in place of the success text
                // above, and its own catch keeps a load error from skipping the reset below.
                CarregarDados();

                // Not reached if the service threw, so a failed save leaves the screen in edit
                // mode for another attempt.
                _modoEdicao = false;
                _modoInclusao = false;
                MarketplaceSelecionado = null;
                _marketplaceOriginal = null;

                OnPropertyChanged(nameof(PodeEditar));
                OnPropertyChanged(nameof(PodeExcluir));
                OnPropertyChanged(nameof(PodeSalvar));
                OnPropertyChanged(nameof(PodeCancelar));
                OnPropertyChanged(nameof(PodeNovo));
            }
            catch (Exception ex)
            {
                StatusMessage = "Erro ao salvar: " + ex.Message;
                DialogManager.ShowError("Erro ao salvar marketplace:\n" + ex.Message, "IS Studio");
            }
        }

        private void ExecutarEditar()
        {
            if (MarketplaceSelecionado == null)
            {
                StatusMessage = "Selecione um registro para editar.";
                return;
            }

            try
            {
                // A separate copy, so changes made on MarketplaceSelecionado during editing do not
                // alter what Cancel restores.
                _marketplaceOriginal = Clone(MarketplaceSelecionado);
                _modoEdicao = true;
                // Cleared so that Cancel restores the snapshot instead of deleting the row.
                _modoInclusao = false;

                StatusMessage = "Modo de edição ativado para '" + MarketplaceSelecionado.Nome + "'. Altere os dados e clique em Salvar ou Cancelar.";

                OnPropertyChanged(nameof(PodeEditar));
                OnPropertyChanged(nameof(PodeExcluir));
                OnPropertyChanged(nameof(PodeSalvar));
                OnPropertyChanged(nameof(PodeCancelar));
                OnPropertyChanged(nameof(PodeNovo));
            }
            catch (Exception ex)
            {
                StatusMessage = "Erro ao preparar edição: " + ex.Message;
                DialogManager.ShowError("Erro ao editar marketplace:\n" + ex.Message, "IS Studio");
            }
        }

        private void ExecutarExcluir()
        {
            if (MarketplaceSelecionado == null)
            {
                StatusMessage = "Selecione um registro para excluir.";
                return;
            }

            try
            {
                // Any result other than Yes leaves the catalog untouched and only reports the
                // cancellation.
                var resultado = DialogManager.ShowQuestion(
                    "Deseja realmente excluir o marketplace '" + MarketplaceSelecionado.Nome + "'?\n\n" +
                    "ID: " + MarketplaceSelecionado.Id + "\n" +
                    "Esta ação não pode ser desfeita!",
                    "IS Studio");

                if (resultado == System.Windows.MessageBoxResult.Yes)
                {
                    // Deletes by Id, then rebuilds the list from the service rather than removing
                    // the row locally.
                    _marketplaceService.RemoverMarketplaceDoCatalogo(MarketplaceSelecionado.Id);

                    CarregarDados();
                    MarketplaceSelecionado = null;
                    _marketplaceOriginal = null;
                    // Comes after the reload so it replaces the totals line.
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
                DialogManager.ShowError("Erro ao excluir marketplace:\n" + ex.Message, "IS Studio");
            }
        }

        private void ExecutarCancelar()
        {
            try
            {
                // A row being included was never sent to the service, so cancelling just drops it
                // from the list.
                if (_modoInclusao && MarketplaceSelecionado != null)
                {
                    ListaDeMarketplaces.Remove(MarketplaceSelecionado);
                    MarketplaceSelecionado = null;
                    StatusMessage = "Inclusão cancelada.";
                }
                else if (_marketplaceOriginal != null && MarketplaceSelecionado != null)
                {
                    // Writes the snapshot's values back into the existing object, which is the
                    // same instance shown in the list.
                    RestaurarValoresOriginais();
                    StatusMessage = "Edição cancelada. Valores originais restaurados.";
                }

                // Runs on every path, even when no branch applied because nothing was selected; in
                // that case the status text is left as it was.
                _modoEdicao = false;
                _modoInclusao = false;
                _marketplaceOriginal = null;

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
            // Restores Nome, Descricao, Loja and Taxa only; ValorVenda, Id and the dates keep
            // whatever values they have now.
            if (_marketplaceOriginal == null || MarketplaceSelecionado == null)
                return;

            MarketplaceSelecionado.Nome = _marketplaceOriginal.Nome;
            MarketplaceSelecionado.Descricao = _marketplaceOriginal.Descricao;
            MarketplaceSelecionado.Loja = _marketplaceOriginal.Loja;
            MarketplaceSelecionado.Taxa = _marketplaceOriginal.Taxa;
        }

        private MarketplaceModel Clone(MarketplaceModel original)
        {
            if (original == null)
                return null;

            // Passes Nome, Taxa and ValorVenda through the constructor and copies Id, both dates,
            // Descricao and Loja through the initializer; a null input gives null.
            return new MarketplaceModel(original.Nome, original.Taxa, original.ValorVenda)
            {
                Id = original.Id,
                DataCadastro = original.DataCadastro,
                DataUltimaAlteracao = original.DataUltimaAlteracao,
                Descricao = original.Descricao,
                Loja = original.Loja
            };
        }

        // ============================================================
        // IMPLEMENTAÇÃO INotifyPropertyChanged
        // ============================================================

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Setters call this with no argument and CallerMemberName supplies their name; computed
        /// properties are passed explicitly with nameof.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
