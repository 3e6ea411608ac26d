/*
 * Backs a WPF screen for browsing, filtering, creating, editing and deleting raw-material records,
 * and for assigning them a CMYK colour taken from a palette or a native colour dialog. Records
 * come from IMaterialService and are reloaded into an observable list after every save or delete.
 * The two mode flags _modoEdicao and _modoInclusao, together with the current selection, drive
 * every Pode* property that the commands use as their can-execute checks. Edits change the
 * selected object in place. Cancel undoes them from a snapshot taken when editing starts, or drops
 * the unsaved record in inclusion mode.
 */
using TelveLin;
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
using Application = System.Windows.Application;

namespace SoltaLor.ViewModels
{
    /// <summary>
    /// ViewModel para o cadastro de Matérias-Primas.
    /// Implementa padrão WPF com INotifyPropertyChanged.
    /// Suporta Inclusão, Edição e Exclusão de registros.
    /// </summary>
    public partial class MateriaPrimaViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Source of persisted records. CarregarDados and AplicarFiltros each ask it for the full
        /// set again rather than reusing the list in memory.
        /// </summary>
        private readonly IMaterialService _materialService;
        private readonly ICorelAutomationService _corelAutomation;
        /// <summary>
        /// Replaced as a whole by CarregarDados and AplicarFiltros, and only appended to by
        /// ExecutarNovo, so a record added by ExecutarNovo exists only here until it is saved.
        /// </summary>
        private ObservableCollection<MateriaPrimaModel> _listaDeMateriasPrimas;
        private MateriaPrimaModel _materiaPrimaSelecionada;
        /// <summary>
        /// Snapshot made by Clone in ExecutarEditar. It stays null for a new record, and Salvar,
        /// Excluir and Cancelar all reset it to null.
        /// </summary>
        private MateriaPrimaModel _materiaPrimaOriginal; // Para cancelar edição
        private string _statusMessage;
        /// <summary>
        /// ExecutarNovo sets both flags to true, ExecutarEditar sets only _modoEdicao, and Salvar
        /// and Cancelar clear both. These are plain fields, so every change is followed by manual
        /// OnPropertyChanged calls for the Pode* properties.
        /// </summary>
        private bool _modoEdicao;
        private bool _modoInclusao;

        // Filtros
        private string _filtroNome;
        private string _filtroFornecedor;

        // ===== Seletor de cores =====
        private ObservableCollection<string> _listaDePaletasParaCor;
        /// <summary>
        /// Backing field for PaletaSelecionadaParaCor. It starts null, which lets
        /// ExecutarAtualizarListaDePaletasParaCor pick a default palette once.
        /// </summary>
        private string _paletaSelecionadaParaCor;
        private ObservableCollection<CorInfo> _listaDeCoresDaPaletaParaCor;
        private CorInfo _corParaEscolher;
  

        #region Propriedades Públicas

        /// <summary>
        /// TotalRegistros is derived from this list's Count, so the setter raises it too. Only
        /// replacing the list raises it, not adding or removing items.
        /// </summary>
        public ObservableCollection<MateriaPrimaModel> ListaDeMateriasPrimas
        {
            get => _listaDeMateriasPrimas;
            set
            {
                _listaDeMateriasPrimas = value;
                OnPropertyChanged(nameof(ListaDeMateriasPrimas));
                OnPropertyChanged(nameof(TotalRegistros));
            }
        }

        /// <summary>
        /// Every Pode* flag that depends on the selection is re-raised here. PodeNovo depends only
        /// on the mode flags, so it is not raised here.
        /// </summary>
        public MateriaPrimaModel MateriaPrimaSelecionada
        {
            get => _materiaPrimaSelecionada;
            set
            {
                _materiaPrimaSelecionada = value;
                OnPropertyChanged(nameof(MateriaPrimaSelecionada));
                OnPropertyChanged(nameof(PodeEditar));
                OnPropertyChanged(nameof(PodeExcluir));
                OnPropertyChanged(nameof(PodeSalvar));
                OnPropertyChanged(nameof(PodeCancelar));
                OnPropertyChanged(nameof(PodeAplicarCor));
            }
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set
            {
                _statusMessage = value;
                OnPropertyChanged(nameof(StatusMessage));
            }
        }

        /// <summary>
        /// Returns 0 while the list is still null, for example when the first load failed.
        /// </summary>
        public int TotalRegistros => ListaDeMateriasPrimas?.Count ?? 0;

        // Filtros
        public string FiltroNome
        {
            get => _filtroNome;
            set
            {
                _filtroNome = value;
                OnPropertyChanged(nameof(FiltroNome));
                // Each assignment runs a fresh query through the service, so a text box bound with
                // per-keystroke updates triggers one query per key.
                AplicarFiltros();
            }
        }

        public string FiltroFornecedor
        {
            get => _filtroFornecedor;
            set
            {
                _filtroFornecedor = value;
                OnPropertyChanged(nameof(FiltroFornecedor));
                AplicarFiltros();
            }
        }

        // ===== Propriedades do seletor de cores =====
        /// <summary>Lista de paletas de cores do CorelDRAW (obtida via ICorelAutomationService).</summary>
        public ObservableCollection<string> ListaDePaletasParaCor
        {
            get => _listaDePaletasParaCor;
            set { _listaDePaletasParaCor = value; OnPropertyChanged(nameof(ListaDePaletasParaCor)); }
        }

        /// <summary>Paleta atualmente selecionada no ComboBox.</summary>
        public string PaletaSelecionadaParaCor
        {
            get => _paletaSelecionadaParaCor;
            set
            {
                // Setting this to null or empty leaves ListaDeCoresDaPaletaParaCor empty. Any
                // other value loads that palette's colours right away.
                _paletaSelecionadaParaCor = value;
                OnPropertyChanged(nameof(PaletaSelecionadaParaCor));
                // Quando muda a paleta, recarrega a lista de cores
                CarregarCoresDaPaletaParaCor();
            }
        }

        /// <summary>Lista de cores da paleta selecionada.</summary>
        public ObservableCollection<CorInfo> ListaDeCoresDaPaletaParaCor
        {
            get => _listaDeCoresDaPaletaParaCor;
            set { _listaDeCoresDaPaletaParaCor = value; OnPropertyChanged(nameof(ListaDeCoresDaPaletaParaCor)); }
        }

        /// <summary>Cor de referência selecionada no ComboBox - será aplicada na Matéria-Prima ativa quando clicar em "Aplicar Cor".</summary>
        public CorInfo CorParaEscolher
        {
            get => _corParaEscolher;
            // PodeAplicarCor depends on this value, so it is re-raised together with it.
            set { _corParaEscolher = value; OnPropertyChanged(nameof(CorParaEscolher)); OnPropertyChanged(nameof(PodeAplicarCor)); }
        }

        /// <summary>
        /// True only when a record and a colour are both chosen. ExecutarAplicarCor checks the same
        /// two conditions again before it acts.
        /// </summary>
        public bool PodeAplicarCor => MateriaPrimaSelecionada != null && CorParaEscolher != null;

        // Propriedades para controle de permissões
        public bool PodeEditar => MateriaPrimaSelecionada != null && !_modoEdicao && !_modoInclusao;
        /// <summary>
        /// Example right after ExecutarNovo (both flags true, new record selected): PodeEditar and
        /// PodeExcluir are false, PodeSalvar and PodeCancelar are true, and PodeNovo is false.
        /// </summary>
        public bool PodeExcluir => MateriaPrimaSelecionada != null && !_modoEdicao && !_modoInclusao;
        public bool PodeSalvar => _modoEdicao && MateriaPrimaSelecionada != null;
        public bool PodeCancelar => _modoEdicao || _modoInclusao;
        public bool PodeNovo => !_modoEdicao && !_modoInclusao;

        #endregion

        #region Comandos

        /// <summary>
        /// Each command is built in the constructor with RelayCommand. Its second argument, where
        /// present, is the matching Pode* check.
        /// </summary>
        public ICommand BtnNovoCommand { get; }
        public ICommand BtnSalvarCommand { get; }
        public ICommand BtnEditarCommand { get; }
        public ICommand BtnExcluirCommand { get; }
        public ICommand BtnCancelarCommand { get; }
        public ICommand BtnFecharCommand { get; }
        public ICommand BtnAtualizarListaCommand { get; }
        // ===== Comandos do seletor de cores =====
        public ICommand BtnAplicarCorCommand { get; }
        public ICommand BtnAtualizarListaDePaletasParaCorCommand { get; }
        public ICommand BtnEscolherCorViaDialogoCommand { get; }

        #endregion

        #region Construtor

        /// <summary>
        /// Both dependencies are required. The commands are created before the data and palette
        /// loads, and both loads catch their own exceptions, so a failing service shows an error
        /// but the view model is still built.
        /// </summary>
        public MateriaPrimaViewModel(IMaterialService materialService, ICorelAutomationService corelAutomation)
        {
            _materialService = materialService ?? throw new ArgumentNullException(nameof(materialService));
            _corelAutomation = corelAutomation ?? throw new ArgumentNullException(nameof(corelAutomation));

            // Inicializar comandos
            BtnNovoCommand = new RelayCommand(ExecutarNovo, () => PodeNovo);
            BtnSalvarCommand = new RelayCommand(ExecutarSalvar, () => PodeSalvar);
            BtnEditarCommand = new RelayCommand(ExecutarEditar, () => PodeEditar);
            BtnExcluirCommand = new RelayCommand(ExecutarExcluir, () => PodeExcluir);
            BtnCancelarCommand = new RelayCommand(ExecutarCancelar, () => PodeCancelar);
            BtnFecharCommand = new RelayCommand(ExecutarFechar);
            BtnAtualizarListaCommand = new RelayCommand(ExecutarAtualizarLista);
            BtnAplicarCorCommand = new RelayCommand(ExecutarAplicarCor, () => PodeAplicarCor);
            BtnAtualizarListaDePaletasParaCorCommand = new RelayCommand(ExecutarAtualizarListaDePaletasParaCor);
            // Only a selection is required, because the colour comes from the dialog and not from
            // CorParaEscolher.
            BtnEscolherCorViaDialogoCommand = new RelayCommand(ExecutarEscolherCorViaDialogo, () => MateriaPrimaSelecionada != null);
            // Carregar dados ao inicializar
            CarregarDados();

            // Carregar lista de paletas para os ComboBox de cor
            ExecutarAtualizarListaDePaletasParaCor();
        }

        #endregion

        #region Métodos Privados

        /// <summary>
        /// Replaces the whole list with the service result and stamps the status with the record
        /// count and the current time. If the call fails, the previous list stays in place and an
        /// error dialog is shown.
        /// </summary>
        private void CarregarDados()
        {
            try
            {
                ListaDeMateriasPrimas = _materialService.BuscarTodasMateriasPrimas();
                StatusMessage = $"Total de registros: {TotalRegistros} | Última atualização: {DateTime.Now:dd/MM/yyyy HH:mm}";
            }
            catch (Exception ex)
            {
                StatusMessage = $"Erro ao carregar dados: {ex.Message}";
                DialogManager.ShowError($"Erro ao carregar matérias-primas:\n{ex.Message}", "IS Studio");
            }
        }

        // ===== Métodos do seletor de cores =====
        /// <summary>Carrega a lista de paletas de cores disponíveis no CorelDRAW.</summary>
        private void ExecutarAtualizarListaDePaletasParaCor()
        {
            try
            {
                ListaDePaletasParaCor = _corelAutomation.BuscarPaletasDeCores();
                // The "CorteLaser" palette is chosen only when nothing is selected yet and the
                // service returned it. Going through the property setter also loads that palette's
                // colours.
                if (string.IsNullOrEmpty(PaletaSelecionadaParaCor) && ListaDePaletasParaCor != null && ListaDePaletasParaCor.Contains("CorteLaser"))
                {
                    PaletaSelecionadaParaCor = "CorteLaser";
                }
            }
            catch (Exception ex)
            {
                DialogManager.ShowError($"Erro ao carregar paletas de cores:\n{ex.Message}", "IS Studio");
            }
        }

        /// <summary>Carrega as cores da paleta selecionada.</summary>
        private void CarregarCoresDaPaletaParaCor()
        {
            // An empty collection is used instead of null so that bound lists show no items.
            if (string.IsNullOrEmpty(PaletaSelecionadaParaCor))
            {
                ListaDeCoresDaPaletaParaCor = new ObservableCollection<CorInfo>();
                return;
            }
            try
            {
                // If loading fails, the colour list from the previously selected palette stays
                // visible.
                ListaDeCoresDaPaletaParaCor = _corelAutomation.BuscarCoresDaPaleta(PaletaSelecionadaParaCor);
            }
            catch (Exception ex)
            {
                DialogManager.ShowError($"Erro ao carregar cores da paleta:\n{ex.Message}", "IS Studio");
            }
        }

        /// <summary>Abre o diálogo nativo de cores do Corel e aplica a cor escolhida na Matéria-Prima selecionada.</summary>
        private void ExecutarEscolherCorViaDialogo()
        {
            // Unlike the command's can-execute check, this guard also tells the user why nothing
            // happened.
            if (MateriaPrimaSelecionada == null)
            {
                StatusMessage = "Selecione (ou crie) uma matéria-prima primeiro.";
                return;
            }

            try
            {
                string cmyk;
                // Topmost is turned off so the native dialog can appear in front of this window.
                // The finally block restores it even when the dialog call throws.
                DialogManager.DesativarTopmostTemporariamente();
                try
                {
                    cmyk = _corelAutomation.EscolherCorViaDialogoNativo(DialogManager.ObterHandleDaJanelaDeCadastro());
                }
                finally
                {
                    DialogManager.RestaurarTopmost();
                }

                // Se o usuário cancelou, sai sem mudar nada
                if (cmyk == null) return;

                // Atualiza a Cor da Matéria-Prima diretamente com o CMYK escolhido.
                MateriaPrimaSelecionada.Cor = cmyk;

                // Forca refresh do data binding
                var temp = MateriaPrimaSelecionada;
                // Setting the selection to null and back re-raises MateriaPrimaSelecionada and the
                // Pode* flags, so controls bound to the selected record read its new Cor.
                MateriaPrimaSelecionada = null;
                MateriaPrimaSelecionada = temp;

                // The change exists only in memory on the selected object. Nothing is persisted
                // until ExecutarSalvar runs.
                StatusMessage = $"Cor '{cmyk}' atribuída a '{MateriaPrimaSelecionada.Nome}'. Clique em Salvar pra confirmar.";
            }
            catch (Exception ex)
            {
                StatusMessage = $"Erro ao abrir o diálogo de cores: {ex.Message}";
                DialogManager.ShowError($"Erro ao abrir o diálogo de cores:\n{ex.Message}", "IS Studio");
            }
        }



        /// <summary>Aplica a cor escolhida no ComboBox na Matéria-Prima atualmente selecionada.</summary>
        private void ExecutarAplicarCor()
        {
            // Repeats the PodeAplicarCor check so a direct call is a no-op when either value is
            // missing.
            if (MateriaPrimaSelecionada == null || CorParaEscolher == null) return;

            // Atualiza o campo Cor da Matéria-Prima com a cor selecionada
            MateriaPrimaSelecionada.Cor = CorParaEscolher.Componentes;

            // Se a cor tem nome, usa-o como nome da matéria-prima
            if (!string.IsNullOrWhiteSpace(CorParaEscolher.Nome))
            {
                // A colour with a blank Nome leaves the record's current name in place. A named
                // colour replaces the record's name.
                MateriaPrimaSelecionada.Nome = CorParaEscolher.Nome;
            }

            // Forca refresh do data binding (PropertyChanged tem que disparar)
            var temp = MateriaPrimaSelecionada;
            // Same null-and-back cycle as in ExecutarEscolherCorViaDialogo, so bindings pick up
            // the new Cor and Nome.
            MateriaPrimaSelecionada = null;
            MateriaPrimaSelecionada = temp;

            // Uses CorParaEscolher.Nome even when it is blank, so the message can show empty
            // quotes.
            StatusMessage = "Cor '" + CorParaEscolher.Nome + "' atribuída a '" + MateriaPrimaSelecionada.Nome + "'. Clique em Salvar pra confirmar.";
        }


        /// <summary>
        /// Filters against a new service query rather than the current list, so records that exist
        /// only in memory (an unsaved new record) drop out. Example: FiltroNome "acr" with an empty
        /// FiltroFornecedor keeps a record named "Acrílico Azul", because an empty filter passes
        /// and the match is a case-insensitive substring.
        /// </summary>
        private void AplicarFiltros()
        {
            // Skips filtering until a first load has produced a list.
            if (ListaDeMateriasPrimas == null) return;

            var todosRegistros = _materialService.BuscarTodasMateriasPrimas();
            
            var resultado = todosRegistros
                .Where(mp =>
                    (string.IsNullOrEmpty(FiltroNome) || 
                     (mp.Nome != null && mp.Nome.IndexOf(FiltroNome, StringComparison.OrdinalIgnoreCase) >= 0)) &&
                    (string.IsNullOrEmpty(FiltroFornecedor) || 
                     (mp.Fornecedor != null && mp.Fornecedor.IndexOf(FiltroFornecedor, StringComparison.OrdinalIgnoreCase) >= 0))
                );

            ListaDeMateriasPrimas = new ObservableCollection<MateriaPrimaModel>(resultado);

            // Example: 3 of 10 records match, giving "Registros filtrados: 3 de 10".
            StatusMessage = $"Registros filtrados: {ListaDeMateriasPrimas.Count} de {todosRegistros.Count}";
        }

        private void ExecutarAtualizarLista()
        {
            // Each of these two assignments triggers AplicarFiltros, and CarregarDados then
            // reloads again. The final status message replaces the ones those calls set.
            FiltroNome = string.Empty;
            FiltroFornecedor = string.Empty;
            CarregarDados();
            StatusMessage = "Lista atualizada com sucesso!";
        }

        /// <summary>
        /// Cria um novo registro de matéria-prima para inclusão.
        /// NÃO salva imediatamente - o ViewModel fica no modo de edição até clicar em Salvar.
        /// </summary>
        private void ExecutarNovo()
        {
            // The message is shown before the record is built, so it appears even if the creation
            // below fails.
            DialogManager.ShowMessage(
                "Criando um novo registro. Preencha os dados e clique em Salvar.",
                "Novo Registro");

            try
            {
                // Criar novo registro em memória (ainda não salvo)
                var novaMateriaPrima = new MateriaPrimaModel
                {
                    Id = 0, // Será atribuído ao salvar
                    DataCadastro = DateTime.Now,
                    DataUltimaAlteracao = DateTime.Now,
                    Nome = "Nova Matéria Prima",
                    Cor = "0,0,0,0", // CMYK padrão
                    Acabamento = string.Empty,
                    Tipo = string.Empty,
                    Marca = string.Empty,
                    Fornecedor = string.Empty,
                    CodFornecedor = string.Empty,
                    MedidaX = 1200.0,
                    MedidaY = 900.0,
                    MedidaZ = 3.0,
                    Peso = 0.0,
                    ValorMateriaPrima = 0.0,
                    VelocidaDeCorte = 10.0,
                    PotenciaCorte = 50.0,
                    VelocidaDeGravacao = 80.0,
                    PotenciaGravacao = 20.0
                };

                // Adicionar à lista (para aparecer na interface) mas NÃO salvar ainda
                ListaDeMateriasPrimas.Add(novaMateriaPrima);

                // Selecionar o novo registro
                MateriaPrimaSelecionada = novaMateriaPrima;

                // Guardar referência para cancelar caso o usuário desista
                _materiaPrimaOriginal = null; // null = é novo registro

                // ATIVAR MODO DE INCLUSÃO (não fecha a janela!)
                _modoInclusao = true;
                // Both flags are set: _modoInclusao makes Cancel remove the record, and
                // _modoEdicao makes PodeSalvar true.
                _modoEdicao = true; // Para permitir os campos virem editáveis

                StatusMessage = "Novo registro criado. Preencha os dados e clique em Salvar.";

                // Forçar atualização de todos os botões
                OnPropertyChanged(nameof(PodeEditar));
                // The mode flags are plain fields, so the dependent properties are re-raised here
                // by hand.
                OnPropertyChanged(nameof(PodeExcluir));
                OnPropertyChanged(nameof(PodeSalvar));
                OnPropertyChanged(nameof(PodeCancelar));
                OnPropertyChanged(nameof(PodeNovo));
            }
            catch (Exception ex)
            {
                StatusMessage = $"Erro ao criar novo registro: {ex.Message}";
                DialogManager.ShowError($"Erro ao criar nova matéria-prima:\n{ex.Message}", "IS Studio");
            }
        }

        /// <summary>
        /// Saves the selected record, whether it is new or edited, then reloads the list and
        /// returns to browse mode with no selection.
        /// </summary>
        private void ExecutarSalvar()
        {
            if (MateriaPrimaSelecionada == null)
            {
                StatusMessage = "Nenhum registro selecionado para salvar.";
                return;
            }

            // Validações
            if (string.IsNullOrWhiteSpace(MateriaPrimaSelecionada.Nome))
            {
                // A blank name stops the save and keeps the current mode, so the user can correct
                // the name and try again.
                DialogManager.ShowWarning("O campo 'Nome' é obrigatório.", "IS Studio");
                StatusMessage = "Erro de validação: Nome é obrigatório.";
                return;
            }

            try
            {
                // A record is also treated as new when its Id is 0, even outside inclusion mode.
                // Example: Id 0 with only _modoEdicao set still goes to AdicionarMateriaPrima.
                if (_modoInclusao || MateriaPrimaSelecionada.Id == 0)
                {
                    // INCLUSÃO: Adicionar novo registro
                    _materialService.AdicionarMateriaPrima(MateriaPrimaSelecionada);
                    StatusMessage = "Registro adicionado com sucesso!";
                }
                else
                {
                    // EDIÇÃO: Atualizar registro existente
                    _materialService.AtualizarMateriaPrima(MateriaPrimaSelecionada);
                    StatusMessage = "Registro atualizado com sucesso!";
                }

                // Reloading after the service call makes the list show what the service now holds,
                // in place of the in-memory object that was just saved.
                CarregarDados();
                _modoEdicao = false;
                _modoInclusao = false;
                // The selection is cleared because the reloaded list holds new instances.
                MateriaPrimaSelecionada = null;
                _materiaPrimaOriginal = null;

                OnPropertyChanged(nameof(PodeEditar));
                OnPropertyChanged(nameof(PodeExcluir));
                OnPropertyChanged(nameof(PodeSalvar));
                OnPropertyChanged(nameof(PodeCancelar));
                OnPropertyChanged(nameof(PodeNovo));
            }
            catch (Exception ex)
            {
                StatusMessage = $"Erro ao salvar: {ex.Message}";
                DialogManager.ShowError($"Erro ao salvar matéria-prima:\n{ex.Message}", "IS Studio");
            }
        }

        /// <summary>
        /// Takes a snapshot with Clone before switching to edit mode, so ExecutarCancelar can copy
        /// the old values back.
        /// </summary>
        private void ExecutarEditar()
        {
            if (MateriaPrimaSelecionada == null)
            {
                StatusMessage = "Selecione um registro para editar.";
                return;
            }

            try
            {
                // Clonar o original para poder cancelar
                _materiaPrimaOriginal = Clone(MateriaPrimaSelecionada);
                
                // _modoInclusao is cleared so that Cancel restores the snapshot instead of
                // removing the record.
                _modoEdicao = true;
                _modoInclusao = false;
                StatusMessage = $"Modo de edição ativado para '{MateriaPrimaSelecionada.Nome}'. Altere os dados e clique em Salvar ou Cancelar.";

                // Forçar atualização das propriedades
                OnPropertyChanged(nameof(PodeEditar));
                OnPropertyChanged(nameof(PodeExcluir));
                OnPropertyChanged(nameof(PodeSalvar));
                OnPropertyChanged(nameof(PodeCancelar));
                OnPropertyChanged(nameof(PodeNovo));
            }
            catch (Exception ex)
            {
                StatusMessage = $"Erro ao preparar edição: {ex.Message}";
                DialogManager.ShowError($"Erro ao editar matéria-prima:\n{ex.Message}", "IS Studio");
            }
        }

        /// <summary>
        /// Deletes the selected record by Id, but only when the user answers Yes. Any other answer
        /// just updates the status.
        /// </summary>
        private void ExecutarExcluir()
        {
            if (MateriaPrimaSelecionada == null)
            {
                StatusMessage = "Selecione um registro para excluir.";
                return;
            }

            try
            {
                var resultado = DialogManager.ShowQuestion(
                    $"Deseja realmente excluir a matéria-prima '{MateriaPrimaSelecionada.Nome}'?\n\n" +
                    $"ID: {MateriaPrimaSelecionada.Id}\n" +
                    "Esta ação não pode ser desfeita!",
                    "IS Studio"
                );

                if (resultado == System.Windows.MessageBoxResult.Yes)
                {
                    // The record is removed through the service and the list is then reloaded,
                    // instead of removing the item from the collection directly.
                    _materialService.RemoverMateriaPrima(MateriaPrimaSelecionada.Id);
                    CarregarDados();
                    MateriaPrimaSelecionada = null;
                    _materiaPrimaOriginal = null;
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
                DialogManager.ShowError($"Erro ao excluir matéria-prima:\n{ex.Message}", "IS Studio");
            }
        }

        /// <summary>
        /// Leaves inclusion or edit mode. An unsaved new record is removed from the list, an edited
        /// record gets its snapshot values back, and in every case both flags and the snapshot are
        /// then cleared.
        /// </summary>
        private void ExecutarCancelar()
        {
            try
            {
                // Inclusion is checked first, because a new record has no snapshot to restore.
                if (_modoInclusao && MateriaPrimaSelecionada != null)
                {
                    // Se estava inclusão, remove o registro vazio
                    ListaDeMateriasPrimas.Remove(MateriaPrimaSelecionada);
                    MateriaPrimaSelecionada = null;
                    StatusMessage = "Inclusão cancelada.";
                }
                else if (_materiaPrimaOriginal != null && MateriaPrimaSelecionada != null)
                {
                    // Restaurar valores originais
                    RestaurarValoresOriginais();
                    StatusMessage = "Edição cancelada. Valores originais restaurados.";
                }

                // These lines run even when neither branch matched, so Cancel always returns to
                // browse mode.
                _modoEdicao = false;
                _modoInclusao = false;
                _materiaPrimaOriginal = null;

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
        /// Copies the editable fields back onto the same instance rather than replacing it, so the
        /// list entry and the selection both show the restored values. Id, the dates and Imagem are
        /// not copied back.
        /// </summary>
        private void RestaurarValoresOriginais()
        {
            if (_materiaPrimaOriginal == null || MateriaPrimaSelecionada == null)
                return;

            // Copiar valores do original para o selecionado
            MateriaPrimaSelecionada.Nome = _materiaPrimaOriginal.Nome;
            MateriaPrimaSelecionada.Cor = _materiaPrimaOriginal.Cor;
            MateriaPrimaSelecionada.Fornecedor = _materiaPrimaOriginal.Fornecedor;
            MateriaPrimaSelecionada.CodFornecedor = _materiaPrimaOriginal.CodFornecedor;
            MateriaPrimaSelecionada.Acabamento = _materiaPrimaOriginal.Acabamento;
            MateriaPrimaSelecionada.Tipo = _materiaPrimaOriginal.Tipo;
            MateriaPrimaSelecionada.Marca = _materiaPrimaOriginal.Marca;
            MateriaPrimaSelecionada.MedidaX = _materiaPrimaOriginal.MedidaX;
            MateriaPrimaSelecionada.MedidaY = _materiaPrimaOriginal.MedidaY;
            MateriaPrimaSelecionada.MedidaZ = _materiaPrimaOriginal.MedidaZ;
            MateriaPrimaSelecionada.Peso = _materiaPrimaOriginal.Peso;
            MateriaPrimaSelecionada.ValorMateriaPrima = _materiaPrimaOriginal.ValorMateriaPrima;
            MateriaPrimaSelecionada.VelocidaDeCorte = _materiaPrimaOriginal.VelocidaDeCorte;
            MateriaPrimaSelecionada.PotenciaCorte = _materiaPrimaOriginal.PotenciaCorte;
            MateriaPrimaSelecionada.VelocidaDeGravacao = _materiaPrimaOriginal.VelocidaDeGravacao;
            MateriaPrimaSelecionada.PotenciaGravacao = _materiaPrimaOriginal.PotenciaGravacao;
        }

        /// <summary>Solicita fechar a janela. A janela escuta este evento.</summary>
        public event Action RequestClose;

        /// <summary>
        /// Invokes RequestClose when the window has subscribed to it.
        /// </summary>
        private void ExecutarFechar()
        {
            try
            {
                if (RequestClose != null) { RequestClose(); }
                else
                {
                    var app = System.Windows.Application.Current;
                    var win = app?.Windows.OfType<System.Windows.Window>()
                       .FirstOrDefault(w => false);
                    win?.Close();
                }
            }
            catch (Exception ex)
            {
                DialogManager.ShowError($"Erro ao fechar janela:\n{ex.Message}", "IS Studio");
            }
        }

        /// <summary>
        /// Cria uma cópia de uma Matéria-Prima (para poder cancelar edição).
        /// </summary>
        private MateriaPrimaModel Clone(MateriaPrimaModel original)
        {
            // Null input gives null. Otherwise a new MateriaPrimaModel is filled property by
            // property, including Id, the dates and Imagem.
            if (original == null) return null;

            return new MateriaPrimaModel
            {
                Id = original.Id,
                DataCadastro = original.DataCadastro,
                DataUltimaAlteracao = original.DataUltimaAlteracao,
                Nome = original.Nome,
                Cor = original.Cor,
                Fornecedor = original.Fornecedor,
                CodFornecedor = original.CodFornecedor,
                Acabamento = original.Acabamento,
                Tipo = original.Tipo,
                Marca = original.Marca,
                Imagem = original.Imagem,
                MedidaX = original.MedidaX,
                MedidaY = original.MedidaY,
                MedidaZ = original.MedidaZ,
                Peso = original.Peso,
                ValorMateriaPrima = original.ValorMateriaPrima,
                VelocidaDeCorte = original.VelocidaDeCorte,
                PotenciaCorte = original.PotenciaCorte,
                VelocidaDeGravacao = original.VelocidaDeGravacao,
                PotenciaGravacao = original.PotenciaGravacao
            };
        }

        #endregion

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the caller's name when no argument is passed. The calls in
        /// this class all pass nameof explicitly, because they raise properties other than the
        /// caller.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
