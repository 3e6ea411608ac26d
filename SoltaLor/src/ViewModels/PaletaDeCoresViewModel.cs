/*
 * Manages color palettes through ICorelAutomationService: it lists palettes, loads the colors of
 * the selected one, creates new palettes as XML files under the assets path, and adds, renames and
 * removes colors. Choosing a palette fires the color load from the PaletaSelecionada setter, and
 * each command that changes a palette reloads the colors afterwards, so the list always shows what
 * the service returns. Each command catches its own exceptions, writes them to StatusMessage and
 * shows an error dialog. The constructor loads the palette list at once and may pre-select one.
 */
using SoltaLor.Helpers;
using TelveLin;
using SoltaLor.Services;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace SoltaLor.ViewModels
{
    public partial class PaletaDeCoresViewModel : INotifyPropertyChanged
    {
        private ObservableCollection<string> _listaDePaletas;
        private string _paletaSelecionada;
        private ObservableCollection<CorInfo> _listaDeCores;
        private CorInfo _corSelecionada;
        private string _novaCorComponentes;
        private string _novaCorNome;
        private string _novoNomeParaRenomear;
        private string _nomeNovaPaleta;
        private string _statusMessage;
        /// <summary>
        /// Every palette and color read or write goes through this service; the constructor rejects
        /// null.
        /// </summary>
        private readonly ICorelAutomationService _corelAutomation;

        public ObservableCollection<string> ListaDePaletas
        {
            get => _listaDePaletas;
            set { _listaDePaletas = value; OnPropertyChanged(nameof(ListaDePaletas)); }
        }

        public string PaletaSelecionada
        {
            get => _paletaSelecionada;
            set
            {
                _paletaSelecionada = value;
                OnPropertyChanged(nameof(PaletaSelecionada));
                // Runs on every assignment, even a repeated value, so each assignment costs a
                // fresh call to the service; assigning null or empty yields an empty list.
                CarregarCores();
            }
        }

        public ObservableCollection<CorInfo> ListaDeCores
        {
            get => _listaDeCores;
            set
            {
                _listaDeCores = value;
                OnPropertyChanged(nameof(ListaDeCores));
                // TotalCores is computed from ListaDeCores and has no setter of its own, so its
                // change must be raised here or the count shown would go stale after a reload.
                OnPropertyChanged(nameof(TotalCores));
            }
        }

        public CorInfo CorSelecionada
        {
            get => _corSelecionada;
            set
            {
                _corSelecionada = value;
                // Prefills the rename box with the chosen color's name; clearing the selection
                // also clears the box to null.
                NovoNomeParaRenomear = value?.Nome;
                OnPropertyChanged(nameof(CorSelecionada));
                // The rename and delete commands use PodeRenomearOuExcluir as their canExecute, so
                // it is raised whenever the selection changes.
                OnPropertyChanged(nameof(PodeRenomearOuExcluir));
            }
        }

        public string NovaCorComponentes
        {
            get => _novaCorComponentes;
            set { _novaCorComponentes = value; OnPropertyChanged(nameof(NovaCorComponentes)); }
        }

        public string NovaCorNome
        {
            get => _novaCorNome;
            set { _novaCorNome = value; OnPropertyChanged(nameof(NovaCorNome)); }
        }

        public string NovoNomeParaRenomear
        {
            get => _novoNomeParaRenomear;
            set { _novoNomeParaRenomear = value; OnPropertyChanged(nameof(NovoNomeParaRenomear)); }
        }

        public string NomeNovaPaleta
        {
            get => _nomeNovaPaleta;
            set { _nomeNovaPaleta = value; OnPropertyChanged(nameof(NomeNovaPaleta)); }
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set { _statusMessage = value; OnPropertyChanged(nameof(StatusMessage)); }
        }

        /// <summary>
        /// Reads 0 while no list is loaded instead of throwing.
        /// </summary>
        public int TotalCores => ListaDeCores?.Count ?? 0;

        public bool PodeRenomearOuExcluir => CorSelecionada != null;

        public ICommand BtnAdicionarCorCommand { get; }
        public ICommand BtnRenomearCorCommand { get; }
        public ICommand BtnExcluirCorCommand { get; }
        public ICommand BtnAtualizarListaCommand { get; }
        public ICommand BtnEscolherCorCommand { get; }
        public ICommand BtnCriarPaletaCommand { get; }

        public PaletaDeCoresViewModel(ICorelAutomationService corelAutomation)
        {
            _corelAutomation = corelAutomation ?? throw new ArgumentNullException(nameof(corelAutomation));

            BtnAdicionarCorCommand = new RelayCommand(ExecutarAdicionarCor);
            // Rename and delete stay disabled until a color is selected; the Executar methods
            // still check for null on their own.
            BtnRenomearCorCommand = new RelayCommand(ExecutarRenomearCor, () => PodeRenomearOuExcluir);
            BtnExcluirCorCommand = new RelayCommand(ExecutarExcluirCor, () => PodeRenomearOuExcluir);
            BtnAtualizarListaCommand = new RelayCommand(ExecutarAtualizarListaDePaletas);
            BtnEscolherCorCommand = new RelayCommand(ExecutarEscolherCor);
            BtnCriarPaletaCommand = new RelayCommand(ExecutarCriarPaleta);

            // Loading here means a failing service shows an error dialog while the view model is
            // being built, but the constructor itself does not throw for it.
            ExecutarAtualizarListaDePaletas();
        }

        private void ExecutarAtualizarListaDePaletas()
        {
            try
            {
                ListaDePaletas = _corelAutomation.BuscarPaletasDeCores();
                // When the block below selects a palette, CarregarCores overwrites this message
                // with the color count of that palette.
                StatusMessage = $"Total de paletas: {ListaDePaletas?.Count ?? 0}";
                // Auto-selects only when nothing is selected yet, so a refresh keeps the user's
                // choice; this Contains is case-sensitive, unlike the duplicate check in
                // ExecutarCriarPaleta.
                if (string.IsNullOrEmpty(PaletaSelecionada) && ListaDePaletas != null && ListaDePaletas.Contains("CorteLaser"))
                {
                    PaletaSelecionada = "CorteLaser";
                }
            }
            catch (Exception ex)
            {
                StatusMessage = $"Erro ao carregar paletas: {ex.Message}";
                DialogManager.ShowError($"Erro ao carregar paletas de cores:\n{ex.Message}", "IS Studio");
            }
        }

        private void ExecutarCriarPaleta()
        {
            if (string.IsNullOrWhiteSpace(NomeNovaPaleta))
            {
                DialogManager.ShowWarning("Informe um nome pra nova paleta.", "IS Studio");
                return;
            }

            var nome = NomeNovaPaleta.Trim();
            // The trimmed name becomes a file name below, so characters that Windows forbids in
            // file names are refused here.
            if (nome.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                DialogManager.ShowWarning("O nome da paleta não pode conter os caracteres: \\ / : * ? \" < > |", "IS Studio");
                return;
            }

            // Duplicates are checked case-insensitively against the loaded list only; if the list
            // was never loaded the check is skipped and the service decides.
            if (ListaDePaletas != null && ListaDePaletas.Any(p => string.Equals(p, nome, StringComparison.OrdinalIgnoreCase)))
            {
                DialogManager.ShowWarning($"Já existe uma paleta chamada '{nome}'.", "IS Studio");
                return;
            }

            try
            {
                // For a name such as "Clientes" the file is Clientes.xml inside
                // Constants.ResolvedAssetsPath.
                var caminho = Path.Combine(Constants.ResolvedAssetsPath, nome + ".xml");
                bool criada = _corelAutomation.CriarNovaPaleta(caminho, nome);
                // A false result is treated as a refusal rather than an error; the warning lists
                // an existing file or no open Corel document as the causes.
                if (!criada)
                {
                    DialogManager.ShowWarning($"Não foi possível criar a paleta '{nome}' (já existe um arquivo nesse caminho, ou não há documento aberto no Corel).", "IS Studio");
                    return;
                }

                NomeNovaPaleta = string.Empty;
                // The list is refreshed before the new name is selected so the selection matches
                // an entry; selecting then loads its colors, and the final status replaces the
                // count message that the load wrote.
                ExecutarAtualizarListaDePaletas();
                PaletaSelecionada = nome;
                StatusMessage = $"Paleta '{nome}' criada com sucesso!";
            }
            catch (Exception ex)
            {
                StatusMessage = $"Erro ao criar paleta: {ex.Message}";
                DialogManager.ShowError($"Erro ao criar paleta:\n{ex.Message}", "IS Studio");
            }
        }

        private void CarregarCores()
        {
            if (string.IsNullOrEmpty(PaletaSelecionada))
            {
                // An empty collection rather than null keeps bindings and TotalCores working with
                // nothing selected.
                ListaDeCores = new ObservableCollection<CorInfo>();
                return;
            }

            try
            {
                // If this throws, ListaDeCores keeps the colors of the previously loaded palette.
                ListaDeCores = _corelAutomation.BuscarCoresDaPaleta(PaletaSelecionada);
                StatusMessage = $"Total de cores em '{PaletaSelecionada}': {TotalCores}";
            }
            catch (Exception ex)
            {
                StatusMessage = $"Erro ao carregar cores: {ex.Message}";
                DialogManager.ShowError($"Erro ao carregar cores da paleta:\n{ex.Message}", "IS Studio");
            }
        }

        private void ExecutarEscolherCor()
        {
            try
            {
                // Topmost is switched off around the native dialog and restored in the finally
                // block, so it comes back even when the dialog call throws.
                DialogManager.DesativarTopmostTemporariamente();
                string componentes;
                try
                {
                    componentes = _corelAutomation.EscolherCorViaDialogoNativo(DialogManager.ObterHandleDaJanelaDeCadastro());
                }
                finally
                {
                    DialogManager.RestaurarTopmost();
                }

                // A null result leaves the fields and the status message unchanged.
                if (componentes == null)
                {
                    return;
                }

                NovaCorComponentes = componentes;
                StatusMessage = $"Cor capturada: {componentes}. Informe um nome e clique em Adicionar.";
            }
            catch (Exception ex)
            {
                StatusMessage = $"Erro ao abrir o diálogo de cores: {ex.Message}";
                DialogManager.ShowError($"Erro ao abrir o diálogo de cores:\n{ex.Message}", "IS Studio");
            }
        }

        private void ExecutarAdicionarCor()
        {
            if (string.IsNullOrEmpty(PaletaSelecionada))
            {
                StatusMessage = "Selecione uma paleta primeiro.";
                return;
            }

            // Components must come from the color dialog first; NovaCorNome is passed as it
            // stands, even when empty.
            if (string.IsNullOrWhiteSpace(NovaCorComponentes))
            {
                DialogManager.ShowWarning("Clique em \"Escolher cor...\" pra capturar os componentes CMYK antes de adicionar.", "IS Studio");
                return;
            }

            try
            {
                _corelAutomation.AdicionarCorNaPaleta(PaletaSelecionada, NovaCorComponentes, NovaCorNome);
                CarregarCores();
                // The inputs are cleared only after a successful add, so a failed add keeps them
                // for another try.
                NovaCorComponentes = string.Empty;
                NovaCorNome = string.Empty;
                StatusMessage = "Cor adicionada com sucesso!";
            }
            catch (Exception ex)
            {
                StatusMessage = $"Erro ao adicionar cor: {ex.Message}";
                DialogManager.ShowError($"Erro ao adicionar cor:\n{ex.Message}", "IS Studio");
            }
        }

        private void ExecutarRenomearCor()
        {
            if (CorSelecionada == null)
            {
                StatusMessage = "Selecione uma cor para renomear.";
                return;
            }

            if (string.IsNullOrWhiteSpace(NovoNomeParaRenomear))
            {
                DialogManager.ShowWarning("Informe o novo nome da cor.", "IS Studio");
                return;
            }

            try
            {
                // The color is located by its Componentes, not by its current name.
                _corelAutomation.RenomearCorNaPaleta(PaletaSelecionada, CorSelecionada.Componentes, NovoNomeParaRenomear);
                CarregarCores();
                // The reload replaced the collection, so the old selected instance is no longer in
                // it; clearing it also empties the rename box and disables the rename and delete
                // commands.
                CorSelecionada = null;
                StatusMessage = "Cor renomeada com sucesso!";
            }
            catch (Exception ex)
            {
                StatusMessage = $"Erro ao renomear cor: {ex.Message}";
                DialogManager.ShowError($"Erro ao renomear cor:\n{ex.Message}", "IS Studio");
            }
        }

        private void ExecutarExcluirCor()
        {
            if (CorSelecionada == null)
            {
                StatusMessage = "Selecione uma cor para excluir.";
                return;
            }

            try
            {
                // The question names both the color and the palette; any answer other than Yes
                // cancels.
                var resultado = DialogManager.ShowQuestion(
                    $"Deseja realmente excluir a cor '{CorSelecionada.Nome}' da paleta '{PaletaSelecionada}'?\n\nEsta ação não pode ser desfeita!",
                    "IS Studio");

                if (resultado == System.Windows.MessageBoxResult.Yes)
                {
                    // Removal, like renaming, locates the color by its Componentes.
                    _corelAutomation.RemoverCorDaPaleta(PaletaSelecionada, CorSelecionada.Componentes);
                    CarregarCores();
                    CorSelecionada = null;
                    StatusMessage = "Cor removida com sucesso!";
                }
                else
                {
                    StatusMessage = "Exclusão cancelada.";
                }
            }
            catch (Exception ex)
            {
                StatusMessage = $"Erro ao excluir cor: {ex.Message}";
                DialogManager.ShowError($"Erro ao excluir cor:\n{ex.Message}", "IS Studio");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Callers pass nameof explicitly; CallerMemberName only fills the name when it is omitted.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
