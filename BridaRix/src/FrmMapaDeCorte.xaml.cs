/*
 * Edits a cutting map in a WPF window: the header fields, a size grid of numbers and pairs, and a
 * list of material and knife lines with PCP consumption. The static Editar and EditarNovo methods
 * build the window and hand it to NavegadorDeJanelas. Once loaded, the window reads the material
 * registry and earlier project maps in the background to fill the cell combos, and a new map with
 * a project also gets a prefill suggestion. Every edit ends in AtualizarResumo, which re-estimates
 * consumptions, relabels number groups, applies the cut-only filter and rebuilds subtotals. Salvar
 * validates through Montar and writes with the read timestamp, while the flags _alterado, _salvo
 * and _fechada coordinate close prompts and async continuations.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TelveLin;
using BridaRix.Application;
using BridaRix.Application.Interfaces;
using BridaRix.Domain;
using BridaRix.Domain.Consumo;
using BridaRix.Domain.Projetos;

namespace BridaRix
{
    public partial class FrmMapaDeCorte : Window
    {
        /// <summary>
        /// Brazilian culture used for every number shown or copied, so decimals use a comma
        /// (1,5496) as the pasted PCP text does.
        /// </summary>
        private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

        /// <summary>
        /// Rows of the size grid bound to dgGrade; adding or removing rows marks the map changed
        /// through the CollectionChanged handler set in the constructor.
        /// </summary>
        private readonly ObservableCollection<LinhaDaGrade> _grade = new ObservableCollection<LinhaDaGrade>();
        /// <summary>
        /// Material and knife rows bound to dgItens; Montar skips rows whose EstaVazia is true, so
        /// the grid's blank add row never reaches the saved map.
        /// </summary>
        private readonly ObservableCollection<LinhaDoItem> _itens = new ObservableCollection<LinhaDoItem>();

        // Sugestões dos combos das células de Número, Código, Material e Faca (dropdown + digitação livre).
        private readonly ObservableCollection<string> _opcoesDeNumero = new ObservableCollection<string>();
        /// <summary>
        /// Each option list is refilled in place by Repor and never replaced, so anything holding
        /// the instance keeps seeing the current values.
        /// </summary>
        private readonly ObservableCollection<string> _opcoesDeCodigo = new ObservableCollection<string>();
        private readonly ObservableCollection<string> _opcoesDeMaterial = new ObservableCollection<string>();
        private readonly ObservableCollection<string> _opcoesDeFaca = new ObservableCollection<string>();
        /// <summary>
        /// Catalogue rebuilt by AtualizarOpcoes; CompletarLinha reads it to cascade code, material,
        /// unit and knife, and quietly does nothing while it is null.
        /// </summary>
        private CatalogoDoMapa _catalogo;
        /// <summary>
        /// Materials registry read in the background by CarregarOpcoes; it stays null when no
        /// IMateriaisService was passed or the read failed.
        /// </summary>
        private List<MaterialDeCorte> _cadastroDeMateriais;
        /// <summary>
        /// Set before the first await so the Loaded handler loads options only once.
        /// </summary>
        private bool _opcoesCarregadas;
        /// <summary>
        /// Set by a single click on a list cell just before BeginEdit, then consumed and cleared by
        /// ComboDaCelula_Loaded so that editor opens its dropdown.
        /// </summary>
        private bool _abrirListaAoEditar;

        public ObservableCollection<string> OpcoesDeNumero { get { return _opcoesDeNumero; } }
        public ObservableCollection<string> OpcoesDeCodigo { get { return _opcoesDeCodigo; } }
        public ObservableCollection<string> OpcoesDeMaterial { get { return _opcoesDeMaterial; } }
        public ObservableCollection<string> OpcoesDeFaca { get { return _opcoesDeFaca; } }

        // "Conferir e encaixar": arquivo a repassar ao encaixe quando a janela fecha.
        private string _conferirAoFechar;
        /// <summary>
        /// Path returned by the last successful save; "Conferir e encaixar" prefers it over
        /// _arquivo because a new map only gets a file when it is first saved.
        /// </summary>
        private string _arquivoGravado;
        /// <summary>
        /// True while MostrarAgrupamentoDoMapa fills the grouping combos, so the SelectionChanged
        /// handler does not count the fill as a user change.
        /// </summary>
        private bool _preenchendoAgrupamento;
        /// <summary>
        /// Set only by a user change of grouping; AvisoDeRecalculo uses it to warn that the stored
        /// nesting result was computed with another grouping.
        /// </summary>
        private bool _agrupamentoMudou;
        /// <summary>
        /// Set on Closed; every async method checks it after an await so it does not touch the
        /// controls of a closed window.
        /// </summary>
        private bool _fechada;

        /// <summary>
        /// Reads, lists and saves maps; both SalvarMapa and the conflict exception come from this
        /// service.
        /// </summary>
        private readonly IMapasDeCorteService _mapas;
        private readonly ProjetoEncontrado _projeto;
        private readonly IDiretorioDeTrabalhoService _diretorio;
        private readonly IMateriaisService _materiais;
        /// <summary>
        /// Current suggestion built by MontarSugestao for the selected base; Reestimar also uses
        /// its Base as the preferred source of per-pair consumption.
        /// </summary>
        private SugestaoDeNovoMapa _sugestao;
        /// <summary>
        /// Earlier maps of the project, filled by CarregarSugestao or CarregarBasesParaEstimar;
        /// they feed the combo catalogue and the consumption estimate. Starts empty so
        /// AtualizarOpcoes works before any load.
        /// </summary>
        private List<MapaDeCorte> _basesDaSugestao = new List<MapaDeCorte>();
        private List<ItemDoMapa> _itensSugeridos;  // itens vieram da sugestão
        /// <summary>
        /// Guards the base combo's SelectionChanged while its ItemsSource and first selection are
        /// being set.
        /// </summary>
        private bool _preenchendoSugestao;
        /// <summary>
        /// Set once the suggestion load starts; it also tells CarregarOpcoes that the project maps
        /// are already being fetched by it.
        /// </summary>
        private bool _sugestaoCarregada;
        /// <summary>
        /// True only after a project-map read that did not fail; AcompanharPares will not
        /// re-estimate before it, and CarregarBasesParaEstimar returns early once it is set.
        /// </summary>
        private bool _basesCarregadas;
        /// <summary>
        /// Answer of the last SubstituirOuAcrescentar call (true = clear before adding); callers
        /// read it immediately after the call, before any other paste can change it.
        /// </summary>
        private bool _substituir;
        private readonly string _arquivo;           // null = novo mapa
        /// <summary>
        /// The map as loaded; Montar writes the screen values into this same instance, so fields
        /// the window does not show survive the save.
        /// </summary>
        private readonly MapaDeCorte _original;
        /// <summary>
        /// Timestamp of the read, given back to SalvarMapa so it can report a newer write by
        /// someone else through ConflitoDeGravacaoException.
        /// </summary>
        private DateTime _carimboDaLeitura;
        /// <summary>
        /// Unsaved-change flag checked by Window_Closing and "Conferir e encaixar"; text boxes, the
        /// date, cell edits, checkboxes and collection changes set it.
        /// </summary>
        private bool _alterado;
        /// <summary>
        /// Set by a successful save; AoFechar then runs the aoSalvar callback and Window_Closing
        /// stops asking.
        /// </summary>
        private bool _salvo;

        /// <summary>
        /// Private: the window is only built through Editar or EditarNovo. A null arquivo means a
        /// new map; carimbo is DateTime.MinValue when nothing was read.
        /// </summary>
        private FrmMapaDeCorte(
            IMapasDeCorteService mapas,
            ProjetoEncontrado projeto,
            string arquivo,
            MapaDeCorte mapa,
            DateTime carimbo,
            IDiretorioDeTrabalhoService diretorio = null,
            IMateriaisService materiais = null)
        {
            // InitializeComponent must run first, since every line below touches controls declared
            // in the XAML.
            InitializeComponent();
            OrdemAlfabeticaDosCombos.Fixar(cmbAgrupamentoDoMapa);
            OrdemAlfabeticaDosCombos.Fixar(cmbBaseDaSugestao);
            LimitadorDeJanela.PrenderNaAreaDoCorel(this);

            _diretorio = diretorio;
            _materiais = materiais;
            _mapas = mapas;
            _projeto = projeto;
            _arquivo = arquivo;
            _original = mapa;
            _carimboDaLeitura = carimbo;

            // Units column offers the fixed list from UnidadesDeConsumo.Todas; LinhaDoItem
            // normalizes whatever unit text arrives.
            colUnidade.ItemsSource = UnidadesDeConsumo.Todas;
            dgGrade.ItemsSource = _grade;
            dgItens.ItemsSource = _itens;

            // O padrão só-corte é da configuração compartilhada.
            bool soCortePadrao = true;
            // The shared configuration only supplies the default of the cut-only box; any error
            // while reading it keeps the default of true.
            try
            {
                // Discards the configuration timestamp returned through the out parameter.
                DateTime _;
                ConfiguracaoCompartilhadaDeProjetosModel cfg =
                    diretorio != null ? diretorio.ObterConfiguracaoCompartilhada(out _) : null;
                if (cfg != null)
                    soCortePadrao = cfg.SoMapaDeCortePadrao;
            }
            catch { }
            chkSoCorte.IsChecked = soCortePadrao;
            // In cut-only mode the add row is hidden, since a newly added blank row would be
            // filtered out of the view at once.
            dgItens.CanUserAddRows = !soCortePadrao;

            // A null map fills the form from an empty MapaDeCorte so every control gets a defined
            // value.
            Preencher(mapa ?? new MapaDeCorte());
            // Se a leitura ajustou algo para fechar a grade, o aviso fica visível junto da grade.
            string aviso = mapa == null ? null : mapa.AjusteDaGradeNaImportacao;
            // Shows the note left by the import when the read had to adjust the grid; with no note
            // the panel stays collapsed.
            pnlAjusteDaGrade.Visibility = string.IsNullOrWhiteSpace(aviso) ? Visibility.Collapsed : Visibility.Visible;
            lblAjusteDaGrade.Text = "⚠ " + aviso;
            // Title: existing maps show their number, new ones "Nova Ficha Técnica", followed by
            // the project model, the map's own model, or "sem modelo".
            Title = (arquivo != null ? "Ficha Técnica - mapa " + mapa?.Mapa : "Nova Ficha Técnica") + " - " +
                (projeto?.Modelo ?? (string.IsNullOrWhiteSpace(mapa?.Modelo) ? "sem modelo" : mapa.Modelo));
            // The number is the identifier of an existing map, so it is read-only and dimmed when
            // editing a file.
            txtMapa.IsReadOnly = arquivo != null;               // identificador não é renomeado
            if (arquivo != null) txtMapa.Opacity = 0.7;

            // O mapa de conferência só é montado em mapa novo.
            btnUmParPorNumero.IsEnabled = arquivo == null;
            if (arquivo != null)
                btnUmParPorNumero.ToolTip = "Disponível só em Novo Mapa (para não alterar um mapa do PCP já registrado).";

            // Change tracking is wired only after Preencher has filled the form, so loading does
            // not count as an edit.
            _grade.CollectionChanged += (s, e) => MarcarAlterado();
            _itens.CollectionChanged += (s, e) => MarcarAlterado();
            foreach (TextBox caixa in new[] { txtMapa, txtTalao, txtSetor, txtProduto, txtMarca, txtObservacoes })
                caixa.TextChanged += (s, e) => { _alterado = true; };
            dtpDataCorte.SelectedDateChanged += (s, e) => { _alterado = true; };
            // The form starts clean; EditarNovo sets the flag again afterwards for a pre-filled
            // map.
            _alterado = false;

            // Existing maps open with focus on the item grid, new ones on the map number.
            Loaded += (s, e) => (arquivo != null ? (UIElement)dgItens : txtMapa).Focus();

            // Novo mapa com modelo: tenta sugerir cabeçalho/numeração/materiais a partir de um mapa anterior.
            if (arquivo == null && mapa == null && projeto != null)
                Loaded += (s, e) => CarregarSugestao();

            Closed += delegate { _fechada = true; };

            // Builds the combo lists right away from the project alone; CarregarOpcoes refills
            // them once materials and earlier maps arrive.
            AtualizarOpcoes();
            Loaded += (s, e) => CarregarOpcoes();
        }

        // Carrega em segundo plano o cadastro de materiais e, se a sugestão não o fizer, os mapas do
        // projeto; depois refaz as listas dos combos.
        private async void CarregarOpcoes()
        {
            // async void on Loaded: the flag is set before the first await so a second Loaded does
            // not start another load.
            if (_opcoesCarregadas) return;
            _opcoesCarregadas = true;

            // Reads the registry on the thread pool; a failed read leaves _cadastroDeMateriais
            // null and the combos simply lack those materials.
            IMateriaisService materiais = _materiais;
            try
            {
                if (materiais != null)
                    _cadastroDeMateriais = await Task.Run(delegate
                    {
                        DateTime _;
                        return materiais.Obter(out _)?.Materiais;
                    });
            }
            catch { }
            // After each await the window may already be closed; stop before touching controls.
            if (_fechada) return;

            // Sem a sugestão (que já carrega os mapas do projeto), busca os mapas do projeto agora.
            if (!_sugestaoCarregada)
            {
                // Errors are swallowed here: combo options are a convenience, and Estimar consumo
                // reports its own read failures.
                try { await CarregarBasesParaEstimar(); }
                catch { }
                if (_fechada) return;
            }
            AtualizarOpcoes();
        }

        private void AtualizarOpcoes()
        {
            // Rebuilds the catalogue from whatever has loaded so far (bases may still be empty,
            // materials may be null) and copies its four lists into the bound collections.
            _catalogo = CatalogoDoMapa.Montar(_projeto, _basesDaSugestao, _cadastroDeMateriais);
            Repor(_opcoesDeNumero, _catalogo.Numeros.Select(n => n.ToString()));
            Repor(_opcoesDeCodigo, _catalogo.Codigos);
            Repor(_opcoesDeMaterial, _catalogo.Materiais);
            Repor(_opcoesDeFaca, _catalogo.Facas);
        }

        /// <summary>
        /// Clears and re-adds instead of assigning a new collection, keeping the instances the
        /// properties expose.
        /// </summary>
        private static void Repor(ObservableCollection<string> lista, IEnumerable<string> itens)
        {
            lista.Clear();
            foreach (string item in itens) lista.Add(item);
        }

        // Ao abrir o editor de uma célula de lista: o texto fica selecionado e, se a célula estava
        // vazia (ou com "0") ou foi aberta por clique, o dropdown já abre.
        private void ComboDaCelula_Loaded(object sender, RoutedEventArgs e)
        {
            // Handler for the combo editor of a list cell; sender may be another element, in which
            // case nothing happens.
            ComboBox combo = sender as ComboBox;
            if (combo == null) return;
            // The dropdown opens after a single click (flag from the mouse handler) or when the
            // cell is blank or "0"; the flag is cleared so keyboard-started edits don't inherit
            // it.
            bool vazia = _abrirListaAoEditar || string.IsNullOrWhiteSpace(combo.Text) || combo.Text == "0";
            _abrirListaAoEditar = false;
            combo.Focus();
            combo.ApplyTemplate();
            ((combo.Template?.FindName("PART_EditableTextBox", combo)) as TextBox)?.SelectAll();
            if (vazia && combo.Items.Count > 0)
                combo.IsDropDownOpen = true;
        }

        // Células com lista entram em edição com um clique só.
        private void CelulaComLista_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Preview handler on list cells: turns the first click into an edit instead of the
            // DataGrid's select-then-edit two clicks.
            DataGridCell celula = sender as DataGridCell;
            if (celula == null || celula.IsEditing || celula.IsReadOnly) return;
            DataGrid tabela = Ancestral<DataGrid>(celula);
            if (tabela == null) return;

            if (!celula.IsFocused)
                celula.Focus();   // sem foco, o DataGrid não entra em edição
            // Selects only the clicked row, clearing any other selection, before editing starts.
            DataGridRow linha = Ancestral<DataGridRow>(celula);
            if (linha != null && !linha.IsSelected)
            {
                tabela.SelectedItems.Clear();
                linha.IsSelected = true;
            }
            // The flag is set before BeginEdit because the combo's Loaded event runs during it; if
            // no edit starts the flag is cleared again.
            _abrirListaAoEditar = true;
            if (tabela.BeginEdit(e))
                e.Handled = true;
            else
                _abrirListaAoEditar = false;
        }

        /// <summary>
        /// Walks up the visual tree from d and returns the first element of type T, or null at the
        /// root.
        /// </summary>
        private static T Ancestral<T>(DependencyObject d) where T : DependencyObject
        {
            while (d != null && !(d is T)) d = VisualTreeHelper.GetParent(d);
            return d as T;
        }

        // Preenche o elo que faltar na linha ao escolher pelo combo: o par de campos cascateia
        // (escolheu o código → preenche o material; escolheu o material → preenche o código), e
        // escolher a faca traz código, material, unidade e tipo de peça de um uso conhecido dela.
        private void CompletarLinha(LinhaDoItem linha, string coluna)
        {
            // Works on a local copy of _catalogo, which AtualizarOpcoes may replace while the grid
            // is being edited.
            CatalogoDoMapa catalogo = _catalogo;
            if (linha == null || catalogo == null) return;

            // The column is matched by header text, so these strings must match the XAML headers
            // exactly.
            if (coluna == "Código")
            {
                // Code and material fill each other only when the other side is blank; a typed
                // value is never overwritten.
                if (string.IsNullOrWhiteSpace(linha.Material))
                    linha.Material = catalogo.MaterialDoCodigo(linha.Codigo);
            }
            else if (coluna == "Material")
            {
                if (string.IsNullOrWhiteSpace(linha.Codigo))
                    linha.Codigo = catalogo.CodigoDoMaterial(linha.Material);
            }
            else if (coluna == "Faca")
            {
                // For a knife, the catalogue looks up a known use matching the knife and the code
                // or material already on the row.
                ItemDoMapa uso = catalogo.UsoDaFaca(linha.Faca, linha.Codigo, linha.Material);
                if (uso != null)
                {
                    // Code and material are copied together, and only when both are blank, so a
                    // row never mixes one side from the row with the other side from the known
                    // use.
                    if (string.IsNullOrWhiteSpace(linha.Codigo) && string.IsNullOrWhiteSpace(linha.Material))
                    {
                        linha.Codigo = uso.Codigo;
                        linha.Material = uso.Material;
                    }
                    if (string.IsNullOrWhiteSpace(linha.Unidade)) linha.Unidade = uso.Unidade;
                    if (string.IsNullOrWhiteSpace(linha.TipoDePeca)) linha.TipoDePeca = uso.TipoDePeca;

                    // Peças por par gravadas à mão no uso conhecido valem, desde que a linha ainda
                    // esteja com o valor lido do nome da faca.
                    if (uso.PecasPorPar != null && uso.PecasPorPar != LeituraDeFaca.PecasPorPar(uso.Faca)
                        && linha.PecasPorPar == LeituraDeFaca.PecasPorPar(linha.Faca))
                        linha.PecasPorPar = uso.PecasPorPar;
                }
            }
            else
                return;

            // For the code, material and knife columns alike, a still-blank unit comes from the
            // catalogue for the code and material; other columns return before this.
            if (string.IsNullOrWhiteSpace(linha.Unidade))
                linha.Unidade = catalogo.UnidadeDe(linha.Codigo, linha.Material);
        }

        // ---------------- Abrir ----------------

        // Mapa novo (vazio ou já preenchido, como um mapa de conferência gerado), sem arquivo.
        public static void EditarNovo(Window owner, IMapasDeCorteService mapas, ProjetoEncontrado projeto,
            MapaDeCorte preenchido, IDiretorioDeTrabalhoService diretorio = null,
            IMateriaisService materiais = null, Action aoSalvar = null, Action<string> conferir = null)
        {
            // A new map has no file and no read timestamp, so DateTime.MinValue goes to the
            // constructor.
            FrmMapaDeCorte janela = new FrmMapaDeCorte(mapas, projeto, null, preenchido, DateTime.MinValue, diretorio, materiais);
            // Set after the constructor because the constructor ends by clearing _alterado; a
            // generated map should prompt to save even if untouched.
            janela._alterado = preenchido != null;   // mapa gerado vale a pena salvar
            if (preenchido != null) janela.txtInfo.Text = "Mapa de conferência gerado - confira e clique em Salvar.";
            janela.PrepararConferir(conferir);
            // The closing callback receives aoSalvar and conferir so the caller can refresh after
            // a save or continue to the nesting step.
            NavegadorDeJanelas.Abrir(janela, owner, () => janela.AoFechar(aoSalvar, conferir));
        }

        /// <summary>
        /// Opens an existing file, or a blank new map when arquivo is null; a map that cannot be
        /// read is reported and no window opens.
        /// </summary>
        public static void Editar(Window owner, IMapasDeCorteService mapas, ProjetoEncontrado projeto,
            string arquivo, IDiretorioDeTrabalhoService diretorio = null, IMateriaisService materiais = null,
            Action aoSalvar = null, Action<string> conferir = null)
        {
            MapaDeCorte mapa = null;
            DateTime carimbo = DateTime.MinValue;

            if (arquivo != null)
            {
                // Reads the map together with its timestamp, which Salvar later returns to the
                // service for conflict detection.
                MapaEncontrado encontrado = mapas.LerMapa(arquivo, out carimbo);
                if (encontrado.Mapa == null)
                {
                    CaixaDeMensagem.Show(owner, "Não foi possível abrir o mapa:\n" + encontrado.Erro,
                        "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                mapa = encontrado.Mapa;
            }

            FrmMapaDeCorte janela = new FrmMapaDeCorte(mapas, projeto, arquivo, mapa, carimbo, diretorio, materiais);
            janela.PrepararConferir(conferir);
            NavegadorDeJanelas.Abrir(janela, owner, () => janela.AoFechar(aoSalvar, conferir));
        }

        // O botão "Conferir e encaixar" só aparece quando há quem receba o mapa.
        private void PrepararConferir(Action<string> conferir)
        {
            btnConferirEncaixar.Visibility = conferir != null ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Runs aoSalvar only after a successful save, then passes the pending file to conferir.
        /// _conferirAoFechar is cleared first so the hand-off happens at most once.
        /// </summary>
        private void AoFechar(Action aoSalvar, Action<string> conferir)
        {
            if (_salvo && aoSalvar != null) aoSalvar();
            string atualizarEncaixe = _conferirAoFechar;
            _conferirAoFechar = null;
            if (!string.IsNullOrEmpty(atualizarEncaixe) && conferir != null)
                conferir(atualizarEncaixe);
        }

        // Salva o mapa (se preciso) e fecha, repassando o arquivo gravado ao encaixe.
        private void btnConferirEncaixar_Click(object sender, RoutedEventArgs e)
        {
            // Commits cells still being edited so the changed check and the save see the latest
            // values.
            dgGrade.CommitEdit(DataGridEditingUnit.Row, true);
            dgItens.CommitEdit(DataGridEditingUnit.Row, true);

            // A new map that was saved in this window already has _arquivoGravado even though
            // _arquivo is null.
            string gravado = _arquivoGravado ?? _arquivo;

            // Unchanged and already on disk: no save, just close and pass the file on.
            if (!_alterado && gravado != null)
            {
                _conferirAoFechar = gravado;        // nada novo a gravar
                Close();
                return;
            }

            if (Mensagem.Show(this, gravado == null
                    ? "Para conferir e encaixar, a ficha técnica precisa ser salva. Salvar agora?"
                    : "Salvar as alterações da ficha técnica antes de conferir e encaixar?",
                    "Conferir e encaixar", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
                return;

            // The empty string means "pass whatever file the save writes"; Salvar replaces it with
            // the written path, and a failed save resets it to null so nothing is passed on close.
            _conferirAoFechar = gravado ?? "";      // "" = usar o arquivo que o salvamento gravar
            if (!Salvar(false))
                _conferirAoFechar = null;
        }

        /// <summary>
        /// Loads a map into every control. It is also used to reload the screen with a generated
        /// check map, and it does not touch _alterado.
        /// </summary>
        private void Preencher(MapaDeCorte mapa)
        {
            txtMapa.Text = mapa.Mapa;
            txtTalao.Text = mapa.Talao;
            txtSetor.Text = mapa.Setor;
            txtProduto.Text = mapa.Produto;
            txtMarca.Text = mapa.Marca;
            txtObservacoes.Text = mapa.Observacoes;
            // The cut date is stored as "yyyy-MM-dd"; any other text leaves the picker empty
            // rather than failing.
            dtpDataCorte.SelectedDate = DateTime.TryParseExact(mapa.DataCorte, "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime data) ? data : (DateTime?)null;

            _grade.Clear();
            // Null grid or item lists load as empty.
            foreach (ItemDaGrade g in mapa.Grade ?? new List<ItemDaGrade>())
                _grade.Add(new LinhaDaGrade { Numeracao = g.Numeracao, Pares = g.Pares });

            MostrarAgrupamentoDoMapa(mapa);

            _itens.Clear();
            foreach (ItemDoMapa item in mapa.Itens ?? new List<ItemDoMapa>())
                _itens.Add(LinhaDoItem.De(item));

            AtualizarResumo();
            // The registration line appears only when CriadoPor is set; the "alterado por" part is
            // added only when AlteradoPor is also set.
            txtInfo.Text = string.IsNullOrEmpty(mapa.CriadoPor)
                ? ""
                : "Registrado por " + mapa.CriadoPor + " em " + mapa.CriadoEm +
                  (string.IsNullOrEmpty(mapa.AlteradoPor) ? "" : "  ·  alterado por " + mapa.AlteradoPor + " em " + mapa.AlteradoEm);
            MostrarTempoDeCorte(mapa);
        }

        // Estimativa do tempo de corte dos arquivos de corte ainda não cortados.
        private async void MostrarTempoDeCorte(MapaDeCorte mapa)
        {
            // Hidden first so an old estimate never stays on screen when this map gets none.
            txtTempoDeCorte.Visibility = Visibility.Collapsed;
            // No estimate without a working folder, or once the whole map is marked as cut.
            if (_diretorio == null || mapa == null || !string.IsNullOrWhiteSpace(mapa.CortadoEm)) return;
            List<ArquivoDeCorteGerado> arquivos = mapa.Resultado?.ArquivosDeCorte;
            if (arquivos == null || !arquivos.Any(a => string.IsNullOrWhiteSpace(a.CortadoEm))) return;   // tudo cortado: sem estimativa
            try
            {
                EstimativaDoMapa estimativa = null;
                // Reads the cut-time settings and computes the estimate on the thread pool; the
                // result is read back through the captured variable after the await.
                await Task.Run(delegate
                {
                    string _;
                    ConfiguracaoDosTemposDeCorte tempos = new TemposDeCorteService(_diretorio).ObterOuPadrao(out _);
                    estimativa = TemposDeCorteService.Estimar(tempos, mapa, PastasDaProducao.Do(_diretorio));
                });
                // An estimate with no files left to cut stays hidden.
                if (estimativa == null || estimativa.Arquivos == 0) return;
                // The laser and table split is shown only when both parts have time; otherwise
                // only the total text.
                string dentro = estimativa.SegundosLaser > 0 && estimativa.SegundosMesa > 0
                    ? " (laser " + EstimativaDeCorte.Formatar(estimativa.SegundosLaser) + " · mesa " + EstimativaDeCorte.Formatar(estimativa.SegundosMesa) + ")"
                    : "";
                txtTempoDeCorte.Text = "⏱ Corte: ≈ " + estimativa.Texto + dentro;
                txtTempoDeCorte.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                // A failure keeps the line hidden and only leaves the reason in its tooltip.
                txtTempoDeCorte.ToolTip = "Estimativa indisponível: " + ex.Message;
            }
        }

        // ---------------- Edição das tabelas ----------------

        private void MarcarAlterado()
        {
            // Used for collection changes and applied suggestions; cell edits go through
            // Tabela_CellEditEnding instead.
            _alterado = true;
            AtualizarResumo();
        }

        // Encerrada a edição de uma célula: completa a linha escolhida nos combos e atualiza o resumo.
        private void Tabela_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // CellEditEnding fires before the edited value is written to the row, so the
            // completion and the summary are deferred to a Background dispatcher pass that runs
            // after the commit.
            _alterado = true;
            LinhaDoItem linha = e.Row?.Item as LinhaDoItem;
            // Row and header are captured now; the deferred action reads them once the row holds
            // its committed value.
            string coluna = Convert.ToString(e.Column?.Header);

            Dispatcher.BeginInvoke(new Action(delegate
            {
                // A cancelled edit refreshes the summary but never auto-fills the row.
                if (e.EditAction == DataGridEditAction.Commit)
                    CompletarLinha(linha, coluna);
                AtualizarResumo();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        // Marcar/desmarcar corte na mão muda o resumo e os subtotais.
        private void chkCorte_Click(object sender, RoutedEventArgs e)
        {
            _alterado = true;
            AtualizarResumo();
        }

        /// <summary>
        /// Central refresh after any change: re-estimates, totals pairs, relabels groups, rebuilds
        /// the item summary and then the subtotals, in that order so subtotals use the re-estimated
        /// consumptions.
        /// </summary>
        private void AtualizarResumo()
        {
            // A coluna do material original só aparece quando alguma linha tem.
            colMaterialOriginal.Visibility = _itens.Any(l => !string.IsNullOrWhiteSpace(l.MaterialOriginal))
                ? Visibility.Visible : Visibility.Collapsed;
            AcompanharPares();        // consumos estimados acompanham a mudança de pares
            int totalPares = _grade.Sum(g => g.Pares);
            lblTotalPares.Text = "Total: " + totalPares + " pares";
            AtualizarAgrupamento();

            // Resumo de todas as linhas: as de corte, os materiais delas e as facas sem peças/par.
            var lidos = _itens.Where(i => i.EhDeCorte).ToList();
            // Materials are counted by code, or by material when the code is null, ignoring case;
            // e.g. cut rows with codes A, a and B count as 2.
            int facas = lidos.Select(i => i.Codigo ?? i.Material).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            // Cut rows without a positive pieces-per-pair are counted for the warning, which
            // Montar later turns into a save error.
            int semPeca = lidos.Count(i => i.PecasPorPar == null || i.PecasPorPar <= 0);

            // Example: 10 rows with 7 cut rows in 3 materials and cut-only on reads "10 linha(s) ·
            // 7 faca(s) de corte em 3 material(is) · 3 insumo(s) sem corte · mostrando só as 7 de
            // corte".
            lblResumoItens.Text = _itens.Count + " linha(s)  ·  " + lidos.Count + " faca(s) de corte em " + facas + " material(is)  ·  " +
                (_itens.Count - lidos.Count) + " insumo(s) sem corte" +
                (SoCorte && _itens.Count != lidos.Count ? "  ·  mostrando só as " + lidos.Count + " de corte" : "") +
                (semPeca > 0 ? "  ·  ⚠ " + semPeca + " faca(s) sem peças/par" : "");

            AtualizarSubtotais();
        }

        // Mantém o filtro "só corte" da lista de itens sincronizado com a caixa.
        private void AplicarFiltroDosItens()
        {
            // Filters the default view of _itens, which is the view dgItens shows since it binds
            // to the same collection.
            System.ComponentModel.ICollectionView visao = System.Windows.Data.CollectionViewSource.GetDefaultView(_itens);
            if (visao == null) return;
            // Durante a edição ou a adição de uma linha não se mexe no filtro.
            if (visao is System.ComponentModel.IEditableCollectionView esqueleca &&
                (esqueleca.IsAddingNew || esqueleca.IsEditingItem)) return;
            bool soCorte = SoCorte;
            // With cut-only off and no filter set there is nothing to undo, so the view is not
            // refreshed needlessly.
            if (!soCorte && visao.Filter == null) return;
            visao.Filter = soCorte ? (object o) => (o as LinhaDoItem)?.EhDeCorte ?? false : (Predicate<object>)null;
        }

        // Totais por material e por unidade das linhas preenchidas (só as de corte com "Só corte").
        private void AtualizarSubtotais()
        {
            // Subtotals are computed from _itens itself, not from the filtered view; cut-only is
            // applied to the consolidated list below.
            AplicarFiltroDosItens();

            // Non-empty rows are converted to ItemDoMapa and consolidated by
            // SubtotalDoMaterialPcp.
            var consolidado = SubtotalDoMaterialPcp.Calcular(
                _itens.Where(i => !i.EstaVazia).Select(i => i.ParaItem()));
            if (SoCorte)
                consolidado = consolidado.Where(s => s.EhDeCorte).ToList();
            AtualizarConsumoDoEncaixe(consolidado);
            // Leaves any footer edit before swapping ItemsSource.
            dgSubtotais.CancelEdit(DataGridEditingUnit.Row);   // sai do modo de edição do rodapé
            dgSubtotais.ItemsSource = consolidado;

            // One total per unit over the shown subtotals, rows without a unit grouped as "sem
            // unid."; e.g. "Total (3 material(is)): 2,5000 ML · 12,0000 PR".
            IEnumerable<string> porUnidade = consolidado
                .GroupBy(s => s.Unidade ?? "sem unid.")
                .Select(g => g.Sum(s => s.ConsumoPcp).ToString("0.0000", PtBr) + " " + g.Key);
            lblTotaisPorUnidade.Text = consolidado.Count == 0
                ? ""
                : "Total (" + consolidado.Count + " material(is)): " + string.Join("  ·  ", porUnidade);
        }

        /// <summary>
        /// Null-safe because the handlers can run while the XAML is still being built, before
        /// chkSoCorte exists.
        /// </summary>
        private bool SoCorte { get { return chkSoCorte?.IsChecked == true; } }

        // O consumo do encaixe gravado ao lado do consumo do PCP, por faca e por material.
        private void AtualizarConsumoDoEncaixe(List<SubtotalDoMaterialPcp> subtotais)
        {
            // Uses the result stored with the loaded map; a new map has no _original, so the
            // nesting columns stay hidden.
            ResultadoGravadoDoMapa resultado = _original?.Resultado;
            bool temEncaixe = resultado?.Materiais != null && resultado.Materiais.Count > 0;
            Visibility visibilidade = temEncaixe ? Visibility.Visible : Visibility.Collapsed;
            colConsumoEncaixe.Visibility = visibilidade;
            colSubtotalEncaixe.Visibility = visibilidade;
            if (!temEncaixe) return;

            // Both columns carry "Encaixe (parcial)" when the stored result was cancelled;
            // ValorParaCopiar accepts either header.
            colConsumoEncaixe.Header = colSubtotalEncaixe.Header = resultado.Cancelado ? "Encaixe (parcial)" : "Consumo encaixe";
            // Only cut rows get a nesting consumption; other rows are cleared to null.
            foreach (LinhaDoItem linha in _itens)
                linha.ConsumoEncaixe = linha.EhDeCorte
                    ? ConsumoDoEncaixe.DaFaca(resultado, linha.Codigo, linha.Material, linha.Faca, linha.Unidade)
                    : null;
            foreach (SubtotalDoMaterialPcp subtotal in subtotais.Where(s => s.EhDeCorte))
                subtotal.ConsumoEncaixe = ConsumoDoEncaixe.DoMaterial(resultado, subtotal.Codigo, subtotal.Material, subtotal.Unidade);
        }

        // Só-corte esconde a linha de adição da grade e aplica o filtro.
        private void chkSoCorte_Click(object sender, RoutedEventArgs e)
        {
            // Commits the edit first, since changing CanUserAddRows or the filter mid-edit would
            // disturb the grid.
            dgItens.CommitEdit(DataGridEditingUnit.Row, true);
            dgItens.CanUserAddRows = !SoCorte;
            AtualizarResumo();
        }

        // ---------------- Rodapé: copiar para colar no Excel ----------------

        private void dgSubtotais_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Handles Ctrl+C on the footer grid; the bitwise check also lets Ctrl+Shift+C through.
            if (e.Key != Key.C || (Keyboard.Modifiers & ModifierKeys.Control) == 0) return;
            if (e.OriginalSource is TextBox) return;   // Ctrl+C numa caixa de edição copia o texto dela
            CopiarSubtotais(false);
            e.Handled = true;
        }

        private void mnuCopiarSelecao_Click(object sender, RoutedEventArgs e) { CopiarSubtotais(false); }
        private void mnuCopiarTudo_Click(object sender, RoutedEventArgs e) { CopiarSubtotais(true); }

        // Copia os subtotais para a área de transferência (TSV): cola direto em célula do Excel.
        // Sem "tudo", copia só as linhas e colunas das células selecionadas; sem seleção, o rodapé todo.
        private void CopiarSubtotais(bool tudo)
        {
            // Selection and ItemsSource decide the copy, so a pending footer edit is committed
            // first.
            dgSubtotais.CommitEdit(DataGridEditingUnit.Row, true);
            var todos = (dgSubtotais.ItemsSource as System.Collections.Generic.IEnumerable<SubtotalDoMaterialPcp>)?.ToList()
                        ?? new System.Collections.Generic.List<SubtotalDoMaterialPcp>();
            if (todos.Count == 0) return;

            // Columns follow their on-screen order (DisplayIndex), so a reordered footer copies as
            // it looks.
            var colunas = dgSubtotais.Columns.OrderBy(c => c.DisplayIndex).ToList();
            var linhas = dgSubtotais.SelectedCells
                .Where(c => c.Item is SubtotalDoMaterialPcp).ToList();

            // With a selection, only the columns and rows touched by selected cells are copied.
            // Example: cells "Material" of rows 1 and 3 plus "Unid." of row 2 copy 3 rows × 2
            // columns, filling cells that were not selected.
            if (!tudo && linhas.Count > 0)
            {
                var colunasUsadas = new System.Collections.Generic.HashSet<DataGridColumn>(linhas.Select(c => c.Column));
                var itensUsados = new System.Collections.Generic.HashSet<object>(linhas.Select(c => c.Item));
                colunas = colunas.Where(colunasUsadas.Contains).ToList();
                todos = todos.Where(itensUsados.Contains).ToList();
            }

            var texto = new System.Text.StringBuilder();
            // The first line holds the headers, then one tab-separated line per subtotal.
            texto.AppendLine(string.Join("\t", colunas.Select(c => Convert.ToString(c.Header))));
            foreach (SubtotalDoMaterialPcp s in todos)
                texto.AppendLine(string.Join("\t", colunas.Select(c => ValorParaCopiar(c, s))));

            try
            {
                // The clipboard can be held by another program and throw; the error is shown
                // instead of propagating.
                Clipboard.SetText(texto.ToString());
                txtInfo.Text = "Subtotais copiados: " + todos.Count + " linha(s) × " + colunas.Count + " coluna(s) - cole no Excel (Ctrl+V).";
            }
            catch (Exception erro)
            {
                Avisar("Não foi possível copiar (área de transferência ocupada por outro programa):\n" + erro.Message);
            }
        }

        /// <summary>
        /// Chooses the value by header text, so renaming a footer column in the XAML without
        /// updating this switch copies an empty column.
        /// </summary>
        private string ValorParaCopiar(DataGridColumn coluna, SubtotalDoMaterialPcp s)
        {
            switch (Convert.ToString(coluna.Header))
            {
                case "Código": return Celula(s.Codigo);
                case "Material": return Celula(s.Material);
                // Counts and consumptions use pt-BR formatting, consumption with four decimals
                // (e.g. 1,5496).
                case "Facas": return s.Facas.ToString(PtBr);
                case "Linhas": return s.Linhas.ToString(PtBr);
                case "Consumo PCP": return s.ConsumoPcp.ToString("0.0000", PtBr);
                case "Unid.": return Celula(s.Unidade);
                case "Consumo encaixe":
                case "Encaixe (parcial)": return s.ConsumoEncaixe?.ToString("0.0000", PtBr) ?? "";
            }
            return "";
        }

        /// <summary>
        /// Tabs and line breaks inside a text would break the tab-separated layout, so each becomes
        /// a space; null becomes empty.
        /// </summary>
        private static string Celula(string texto)
        {
            return (texto ?? "").Replace("\t", " ").Replace("\r", " ").Replace("\n", " ");
        }

        // ---------------- Numeração agrupada (2 em 2, 3 em 3, 4 em 4) ----------------

        // Rotula cada número da grade com o seu grupo e resume os pares por grupo; grupo com
        // números fora da grade aparece como incompleto.
        private void AtualizarAgrupamento()
        {
            // Uses the grouping chosen on screen even before saving; soNoMapa is true when it
            // overrides the project sheet.
            AgrupamentoDeNumeracao agrupamento = AgrupamentoDaTela();
            bool soNoMapa = TamanhoDaTela() != null;

            colGrupo.Visibility = agrupamento.Agrupado ? Visibility.Visible : Visibility.Collapsed;
            // Rows with number 0 (blank rows) get no group label.
            foreach (LinhaDaGrade linha in _grade)
                linha.Grupo = agrupamento.Agrupado && linha.Numeracao != 0 ? agrupamento.Rotulo(linha.Numeracao) : null;

            if (!agrupamento.Agrupado)
            {
                lblAgrupamento.Text = "Numeração individual (cada número com a sua peça)" + (soNoMapa ? " - só neste mapa." : ".") + AvisoDeRecalculo();
                return;
            }

            // Groups the numbered rows by the start of their group, sums the pairs and flags
            // partial groups. Example: groups of 2 with only 37 of its group in the grid adds "(só
            // 37 na grade)".
            List<string> grupos = _grade.Where(g => g.Numeracao != 0)
                .GroupBy(g => agrupamento.InicioDoGrupo(g.Numeracao))
                .OrderBy(g => g.Key)
                .Select(g => "  " + agrupamento.Rotulo(g.Key) + ": " + g.Sum(x => x.Pares) + " par(es)" +
                    (g.Count() < agrupamento.Tamanho ? "  (só " + string.Join(", ", g.Select(x => x.Numeracao).OrderBy(n => n)) + " na grade)" : ""))
                .ToList();

            lblAgrupamento.Text = "Numeração agrupada de " + agrupamento.Tamanho + " em " + agrupamento.Tamanho +
                (soNoMapa ? " (só neste mapa)" : " (ficha do modelo)") +
                (grupos.Count > 0 ? ":\n" + string.Join("\n", grupos) : ".") + AvisoDeRecalculo();

            // The tooltip keeps the grouping the last stored nesting used, for comparison with the
            // current choice.
            string usada = _original?.Resultado?.NumeracaoAgrupada;
            if (!string.IsNullOrEmpty(usada))
                lblAgrupamento.ToolTip = "Usada no último encaixe calculado: " + usada;
        }

        // Mostra o agrupamento gravado no mapa (ou "Da ficha" quando não há) e o início do agrupamento.
        private void MostrarAgrupamentoDoMapa(MapaDeCorte mapa)
        {
            _preenchendoAgrupamento = true;
            try
            {
                // The first entry describes the sheet's grouping so "Da ficha" shows what it means
                // for this model.
                AgrupamentoDeNumeracao doProjeto = AgrupamentoDeNumeracao.DoProjeto(_projeto?.Projeto);
                cmbAgrupamentoDoMapa.ItemsSource = new List<string>
                {
                    _projeto?.Projeto != null
                        ? "Da ficha (" + (doProjeto.Agrupado
                            ? doProjeto.Tamanho + " em " + doProjeto.Tamanho
                            : "individual") + ")"
                        : "Da ficha (sem modelo: individual)",
                    "Individual",
                    "De 2 em 2",
                    "De 3 em 3",
                    "De 4 em 4"
                };
                int? tamanho = mapa?.AgrupamentoDaNumeracao;
                // Index 0 is "Da ficha"; a stored size is clamped to 1..4, which are also the
                // indexes of those entries. Examples: null → 0, 3 → "De 3 em 3", 6 → "De 4 em 4".
                cmbAgrupamentoDoMapa.SelectedIndex = tamanho == null ? 0 : Math.Max(1, Math.Min(4, tamanho.Value));

                List<string> inicios = new List<string>();
                // Start options cover the 14..47 scale that Montar accepts for the grid.
                for (int n = 14; n <= 47; n++)
                    inicios.Add(n.ToString());
                cmbInicioDoAgrupamento.ItemsSource = inicios;
                int? inicioGravado = mapa?.InicioDoAgrupamento;
                int inicio = inicioGravado ?? AgrupamentoDeNumeracao.InicioPadrao(mapa, _projeto?.Projeto);
                // A start outside the options leaves the combo empty, and InicioDaTela then
                // returns null.
                cmbInicioDoAgrupamento.SelectedItem = inicios.Contains(inicio.ToString()) ? inicio.ToString() : null;

                // A fresh load is not a user change, so the recalculation warning is cleared.
                _agrupamentoMudou = false;
            }
            finally { _preenchendoAgrupamento = false; }

            AtualizarControlesDoAgrupamento();
        }

        // Mudar o agrupamento na tela atinge só este mapa e marca como alterado.
        private void AgrupamentoDoMapa_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Ignores events fired while the combos are filled and during XAML building, when
            // either combo may still be null.
            if (_preenchendoAgrupamento || cmbAgrupamentoDoMapa == null || cmbInicioDoAgrupamento == null)
                return;
            _alterado = true;
            _agrupamentoMudou = true;
            AtualizarControlesDoAgrupamento();
            AtualizarResumo();
        }

        // O início só vale com agrupamento de mais de um número.
        private void AtualizarControlesDoAgrupamento()
        {
            if (cmbAgrupamentoDoMapa == null || cmbInicioDoAgrupamento == null) return;
            // The start applies only to a size above 1; "Da ficha" (null) counts as 1 here, so the
            // start is disabled.
            bool usaInicio = (TamanhoDaTela() ?? 1) > 1;
            cmbInicioDoAgrupamento.IsEnabled = usaInicio;
            lblInicioDoAgrupamento.Opacity = usaInicio ? 1 : 0.5;
        }

        // A escolha explícita da tela, ou (no "Da ficha") vazio.
        private int? TamanhoDaTela()
        {
            // Combo index equals group size: 1 individual, 2 to 4 grouped, 0 ("Da ficha") returns
            // null.
            int indice = cmbAgrupamentoDoMapa?.SelectedIndex ?? 0;
            return indice > 0 ? indice : (int?)null;
        }

        private int? InicioDaTela()
        {
            // Null when nothing is selected or the selection is not a number.
            return int.TryParse(cmbInicioDoAgrupamento?.SelectedItem as string, out int inicio) ? inicio : (int?)null;
        }

        // O agrupamento que vale para o mapa - o da tela, mesmo ainda sem salvar.
        private AgrupamentoDeNumeracao AgrupamentoDaTela()
        {
            // "Da ficha" uses the project's grouping; an explicit size uses the chosen start or,
            // without one, the default start computed from the current grid.
            int? tamanho = TamanhoDaTela();
            if (tamanho == null)
                return AgrupamentoDeNumeracao.DoProjeto(_projeto?.Projeto);
            // Temporary map holding only the current grid, used for InicioPadrao when no start is
            // chosen.
            MapaDeCorte temporario = new MapaDeCorte { Grade = _grade.Select(g => new ItemDaGrade
                { Numeracao = g.Numeracao, Pares = g.Pares }).ToList() };
            return new AgrupamentoDeNumeracao(tamanho.Value, InicioDaTela() ?? AgrupamentoDeNumeracao.InicioPadrao(temporario, _projeto?.Projeto));
        }

        // Mudar o agrupamento invalida o encaixe gravado até recalcular.
        private string AvisoDeRecalculo()
        {
            // Shown only after a user change of grouping on a map that already has a stored
            // result.
            return _agrupamentoMudou && _original?.Resultado != null
                ? "\n⚠ O encaixe gravado foi calculado com outro agrupamento - recalcule depois de salvar."
                : "";
        }

        // Sugestão de cabeçalho/numeração/materiais a partir de um mapa anterior do modelo. É uma
        // proposta: o operador marca o que aplicar, e a base pode ser trocada no combo.
        private async void CarregarSugestao()
        {
            // async void on Loaded: set before the await so the suggestion loads once;
            // CarregarOpcoes then knows not to fetch the project maps itself.
            if (_sugestaoCarregada) return;
            _sugestaoCarregada = true;

            pnlSugestao.Visibility = Visibility.Visible;
            btnAplicarSugestao.IsEnabled = false;
            cmbBaseDaSugestao.Visibility = Visibility.Collapsed;
            lblBaseDaSugestao.Text = "";
            lblSugestao.Text = "Buscando mapas anteriores do modelo " + _projeto.Modelo + "...";

            string erro = null;
            List<MapaDeCorte> basesPossiveis;
            try
            {
                string pasta = _projeto.Pasta;
                // Lists the project's maps on the thread pool, ignoring unreadable entries, and
                // keeps those SugestaoDeNovoMapa accepts as bases.
                basesPossiveis = await Task.Run(() => SugestaoDeNovoMapa.BasesPossiveis(
                    _mapas.ListarMapas(pasta)
                        .Where(m => m.Mapa != null).Select(m => m.Mapa)));
            }
            catch (Exception ex)
            {
                basesPossiveis = new List<MapaDeCorte>();
                // Only the first line of the error is kept for the short label.
                erro = ex.Message.Split('\n')[0];
            }
            if (_fechada) return;

            _basesDaSugestao = basesPossiveis;
            // A failed read leaves _basesCarregadas false, so Estimar consumo will try to read the
            // maps again.
            _basesCarregadas = erro == null;
            AtualizarOpcoes();

            // One option per base plus a final empty option meaning "start from zero" (its Mapa is
            // null).
            var opcoes = basesPossiveis.Select(b => new OpcaoDeBase { Mapa = b }).ToList();
            opcoes.Add(new OpcaoDeBase());     // começar do zero
            // Sets the options and first selection under the guard, then builds the suggestion
            // once explicitly below.
            _preenchendoSugestao = true;
            cmbBaseDaSugestao.ItemsSource = opcoes;
            cmbBaseDaSugestao.SelectedIndex = 0;
            _preenchendoSugestao = false;

            bool temBases = basesPossiveis.Count > 0;
            cmbBaseDaSugestao.Visibility = temBases ? Visibility.Visible : Visibility.Collapsed;
            lblBaseDaSugestao.Text = temBases
                ? "  ·  base:"
                : "  ·  " + (erro != null ? "mapas anteriores não lidos (" + erro + ")" : "nenhum mapa anterior deste modelo") + " - só a ficha";
            MontarSugestao();

            SugestaoDeNovoMapa s = _sugestao;
            // With no header, numbers or items to offer, the panel is hidden and the user is told
            // why.
            if (!s.TemCabecalho && s.Numeros.Count == 0 && s.Itens.Count == 0)
            {
                pnlSugestao.Visibility = Visibility.Collapsed;
                txtInfo.Text = "Sem pré-preenchimento para " + _projeto.Modelo + ": nenhum mapa anterior do modelo e a ficha sem numeração.";
                return;
            }
            btnAplicarSugestao.IsEnabled = true;
        }

        private void MontarSugestao()
        {
            // The empty "start from zero" option gives a null base.
            MapaDeCorte base_ = (cmbBaseDaSugestao.SelectedItem as OpcaoDeBase)?.Mapa;
            _sugestao = SugestaoDeNovoMapa.Montar(_projeto, base_, _basesDaSugestao, DateTime.Today);
            // A section with nothing to apply has its checkbox disabled, which
            // AtualizarTextoDaSugestao and the Apply handler also respect.
            chkSugNumeros.IsEnabled = _sugestao.Numeros.Count > 0;
            chkSugItens.IsEnabled = _sugestao.Itens.Count > 0;
            AtualizarTextoDaSugestao();
        }

        private void cmbBaseDaSugestao_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null selection happens while ItemsSource is replaced; nothing to rebuild then.
            if (_preenchendoSugestao || cmbBaseDaSugestao.SelectedItem == null) return;
            MontarSugestao();
        }

        private void chkSugestao_Click(object sender, RoutedEventArgs e)
        {
            AtualizarTextoDaSugestao();
        }

        /// <summary>
        /// Describes each checked section in the panel; the header part lists only the fields the
        /// suggestion has, plus the cut date.
        /// </summary>
        private void AtualizarTextoDaSugestao()
        {
            SugestaoDeNovoMapa s = _sugestao;
            if (s == null) return;

            var linhas = new List<string>();
            if (chkSugCabecalho.IsChecked == true)
            {
                var campos = new List<string>();
                if (s.Setor != null) campos.Add("setor " + s.Setor);
                if (s.Produto != null) campos.Add("produto " + s.Produto);
                if (s.Marca != null) campos.Add("marca " + s.Marca);
                campos.Add("data de corte " + s.DataCorte.ToString("dd/MM/yyyy"));
                // Long observations are cut to 50 characters with an ellipsis in the description
                // only; Apply uses the full text.
                if (s.Observacoes != null) campos.Add("obs. \"" + (s.Observacoes.Length > 50 ? s.Observacoes.Substring(0, 50) + "…" : s.Observacoes) + "\"");
                linhas.Add("Cabeçalho (só campos vazios): " + string.Join(" · ", campos));
            }
            if (chkSugNumeros.IsEnabled && chkSugNumeros.IsChecked == true)
                linhas.Add("Grade: " + AgrupamentoDaPeca.FormatarNumeros(s.Numeros) + " (" + s.Numeros.Count + " números, da " + s.OrigemDosNumeros + ")" +
                    (s.AgrupamentoDaNumeracao is null ? "" : ", agrupamento " + (s.AgrupamentoDaNumeracao > 1 ? "de " + s.AgrupamentoDaNumeracao + " em " + s.AgrupamentoDaNumeracao : "individual") + " do mapa base") +
                    " - pares em branco");
            if (chkSugItens.IsEnabled && chkSugItens.IsChecked == true)
            {
                List<ItemDoMapa> facas = s.Itens.Where(i => i.EhDeCorte()).ToList();
                // Materials are counted by trimmed code, or material, ignoring case, over the cut
                // rows only.
                int materiais = facas.Select(i => (i.Codigo ?? i.Material ?? "").Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Count();
                linhas.Add("Materiais/facas: " + s.Itens.Count + " linha(s) - " + facas.Count + " faca(s) de corte em " + materiais + " material(is), " +
                    (s.Itens.Count - facas.Count) + " insumo(s) - consumo do PCP em branco");
            }
            if (s.Base != null)
                linhas.Add("Mapa e talão vêm do PCP (último deste modelo: " + s.Base.Mapa + (string.IsNullOrWhiteSpace(s.Base.Talao) ? "" : ", talão " + s.Base.Talao.Trim()) + ").");

            // The instruction line is inserted first after the other lines are collected.
            linhas.Insert(0, "Marque o que quer preencher e clique em Aplicar (ou Dispensar para preencher à mão, com as listas das células):");
            lblSugestao.Text = string.Join("\n", linhas);
        }

        private void btnDispensarSugestao_Click(object sender, RoutedEventArgs e)
        {
            pnlSugestao.Visibility = Visibility.Collapsed;
            // The counts come from the live option lists, so they reflect whatever has loaded so
            // far.
            txtInfo.Text = "Preenchimento manual: clique numa célula de Número, Código, Material ou Faca para escolher da lista " +
                "(" + _opcoesDeNumero.Count + " números, " + _opcoesDeMaterial.Count + " materiais, " + _opcoesDeFaca.Count + " facas) ou digitar.";
            (!string.IsNullOrWhiteSpace(txtMapa.Text) ? (UIElement)dgGrade : txtMapa).Focus();
        }

        /// <summary>
        /// Applies only the checked and enabled sections; filled fields and a grid with data are
        /// not overwritten without confirmation.
        /// </summary>
        private void btnAplicarSugestao_Click(object sender, RoutedEventArgs e)
        {
            SugestaoDeNovoMapa s = _sugestao;
            if (s == null) return;
            dgGrade.CommitEdit(DataGridEditingUnit.Row, true);
            dgItens.CommitEdit(DataGridEditingUnit.Row, true);

            var aplicados = new List<string>();

            if (chkSugCabecalho.IsChecked == true)
            {
                // Each field counts 1 only when it was empty and the suggestion had a value.
                int preenchidos = PreencherSeVazio(txtSetor, s.Setor) +
                                  PreencherSeVazio(txtProduto, s.Produto) +
                                  PreencherSeVazio(txtMarca, s.Marca) +
                                  PreencherSeVazio(txtObservacoes, s.Observacoes);
                if (dtpDataCorte.SelectedDate == null)
                {
                    dtpDataCorte.SelectedDate = s.DataCorte;
                    preenchidos++;
                }
                if (preenchidos > 0) aplicados.Add("cabeçalho");
            }

            if (chkSugNumeros.IsEnabled && chkSugNumeros.IsChecked == true)
            {
                // A grid whose rows all have number 0 and 0 pairs counts as empty and is replaced
                // without asking.
                bool gradeComDados = _grade.Any(g => g.Numeracao != 0 || g.Pares != 0);
                if (!gradeComDados || Mensagem.Show(this,
                        "A grade já tem " + _grade.Count + " linha(s).\n\nSubstituir pelos números sugeridos (" +
                        AgrupamentoDaPeca.FormatarNumeros(s.Numeros) + ", pares em branco)?",
                        "Pré-preenchimento", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    _grade.Clear();
                    foreach (int n in s.Numeros)
                        _grade.Add(new LinhaDaGrade { Numeracao = n, Pares = 0 });
                    // A base grouping is shown through MostrarAgrupamentoDoMapa with a temporary
                    // map, which also resets the user-change flag.
                    if (s.AgrupamentoDaNumeracao != null)
                        MostrarAgrupamentoDoMapa(new MapaDeCorte { AgrupamentoDaNumeracao = s.AgrupamentoDaNumeracao,
                            InicioDoAgrupamento = s.InicioDoAgrupamento,
                            Grade = s.Numeros.Select(n => new ItemDaGrade { Numeracao = n }).ToList() });
                    aplicados.Add("números da grade");
                }
            }

            if (chkSugItens.IsEnabled && chkSugItens.IsChecked == true)
            {
                // Blank rows don't count, so a grid holding only the add row takes the suggestion
                // without asking.
                if (SubstituirOuAcrescentar(_itens.Count(i => !i.EstaVazia), "materiais sugeridos"))
                {
                    if (_substituir) _itens.Clear();
                    foreach (ItemDoMapa i in s.Itens)
                        _itens.Add(LinhaDoItem.De(SugestaoDeNovoMapa.ItemSemConsumo(i)));
                    // Remembering the suggested items switches on the zero-consumption warning
                    // before save and the silent replace on paste.
                    _itensSugeridos = s.Itens.Select(SugestaoDeNovoMapa.ItemSemConsumo).ToList();
                    aplicados.Add("materiais e facas");
                }
            }

            // When nothing was applied the panel stays open so the user can change the choices.
            if (aplicados.Count == 0)
            {
                txtInfo.Text = "Nada aplicado - os campos já estavam preenchidos.";
                return;
            }
            pnlSugestao.Visibility = Visibility.Collapsed;
            MarcarAlterado();
            txtInfo.Text = "Sugestão aplicada (" + string.Join(", ", aplicados) + (s.Base != null ? ", base " + s.Base.Mapa : "") + "): preencha mapa, talão e os pares da grade; depois cole os itens do PCP ou use \"Estimar consumo\".";
            (!string.IsNullOrWhiteSpace(txtMapa.Text) ? (UIElement)dgGrade : txtMapa).Focus();
        }

        // Preenche o campo só se estiver vazio (a sugestão nunca desfaz o que já foi digitado).
        private static int PreencherSeVazio(TextBox caixa, string valor)
        {
            // Returns 1 when the box was filled, 0 otherwise, so the caller can count what was
            // applied.
            if (string.IsNullOrWhiteSpace(valor) || !string.IsNullOrWhiteSpace(caixa.Text)) return 0;
            caixa.Text = valor;
            return 1;
        }

        // A lista ainda é só a sugestão (linhas estimadas ou, vindas da sugestão, com consumo zero):
        // colar passa a substituir sem perguntar.
        private bool SoItensSugeridos()
        {
            // True only when there is at least one non-empty row and each one is estimated or,
            // after a suggestion was applied, has zero PCP consumption.
            return _itens.Any(i => !i.EstaVazia) &&
                   _itens.Where(i => !i.EstaVazia).All(i => i.ConsumoEstimado || (_itensSugeridos != null && i.ConsumoPcp == 0));
        }

        // Antes de salvar, avisa das linhas com consumo estimado e (quando os itens vieram da sugestão,
        // fora de mapa de reposição) das facas de corte com consumo do PCP zerado.
        private bool ConfirmarConsumoDoPcp()
        {
            // The zero-consumption check runs only when items came from the suggestion and the map
            // is not a replacement map (MapaDeReposicao).
            bool somente = _itensSugeridos != null && !MapaDeReposicao.Eh(_original);
            var zeradas = !somente
                ? new System.Collections.Generic.List<LinhaDoItem>()
                : _itens.Where(i => !i.EstaVazia && i.EhDeCorte && i.ConsumoPcp == 0 && !i.ConsumoEstimado).ToList();
            // Estimated rows are listed regardless of where the items came from.
            var estimadas = _itens.Where(i => !i.EstaVazia && i.ConsumoEstimado).ToList();
            if (zeradas.Count == 0 && estimadas.Count == 0) return true;

            var aviso = new System.Text.StringBuilder();
            if (estimadas.Count > 0)
                aviso.AppendLine(estimadas.Count + " linha(s) com o consumo do PCP ESTIMADO (consumo por par de um mapa anterior × pares), " +
                                 "não o do mapa do PCP:").AppendLine(Lista(estimadas)).AppendLine();
            if (zeradas.Count > 0)
                aviso.AppendLine(zeradas.Count + " faca(s) de corte com o consumo do PCP zerado:").AppendLine(Lista(zeradas)).AppendLine();
            aviso.Append("A comparação do encaixe com o PCP usa esses valores. Salvar assim mesmo?\n" +
                         "(O mapa guarda quais são estimados - cole os itens do PCP depois para substituir.)");
            // The default answer is No, so pressing Enter does not save estimated or zero values.
            return Mensagem.Show(this, aviso.ToString(), "Consumo do PCP",
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes;
        }

        private static string Lista(System.Collections.Generic.List<LinhaDoItem> linhas)
        {
            // Lists up to 8 rows by knife, else material, else code; e.g. 11 rows show 8 bullets
            // and "… e mais 3.".
            string lista = string.Join("\n", linhas.Take(8).Select(i => "  • " + (i.Faca ?? i.Material ?? i.Codigo)));
            return linhas.Count <= 8 ? lista : lista + "\n  … e mais " + (linhas.Count - 8) + ".";
        }

        // Carrega uma vez os mapas do projeto (sem o que está sendo editado) como bases da estimativa
        // e das listas dos combos.
        private async System.Threading.Tasks.Task CarregarBasesParaEstimar()
        {
            // Returns at once once the maps are loaded or without a project; otherwise reads them
            // and may throw, leaving error handling to the caller.
            if (_basesCarregadas || _projeto == null) return;
            string pasta = _projeto.Pasta;
            string guidAtual = _original?.Guid;
            // Skips the map being edited, matched by Guid ignoring case, so a map never estimates
            // from itself.
            List<MapaDeCorte> bases = await Task.Run(() => SugestaoDeNovoMapa.BasesPossiveis(
                _mapas.ListarMapas(pasta)
                    .Where(m => m.Mapa != null && (string.IsNullOrEmpty(guidAtual) || !string.Equals(m.Mapa.Guid, guidAtual, StringComparison.OrdinalIgnoreCase)))
                    .Select(m => m.Mapa)));
            // CarregarSugestao may have finished during the await; its result is kept and this one
            // discarded.
            if (_basesCarregadas) return;     // outra carga chegou antes
            _basesDaSugestao = bases;
            _basesCarregadas = true;
            AtualizarOpcoes();
        }

        /// <summary>
        /// Only numbered rows count, and negative pairs count as 0; e.g. rows (0, 5), (34, 3), (35,
        /// −2) give 3.
        /// </summary>
        private int ParesDaGrade()
        {
            return _grade.Where(g => g.Numeracao != 0).Sum(g => Math.Max(0, g.Pares));
        }

        // Recalcula as linhas estimadas contra a grade atual. Com incluirZeradoPcp, também estima as
        // linhas com consumo do PCP zerado. Devolve as linhas novas sem histórico nos mapas anteriores.
        private List<LinhaDoItem> Reestimar(bool incluirZeradoPcp, out int estimadas)
        {
            // Walks a snapshot of the matching rows since DefinirEstimativa raises change events
            // while it runs.
            estimadas = 0;
            var semHistorico = new List<LinhaDoItem>();
            int pares = ParesDaGrade();
            foreach (LinhaDoItem linha in _itens.Where(i => !i.EstaVazia &&
                    (i.ConsumoEstimado || (incluirZeradoPcp && i.ConsumoPcp == 0))).ToList())
            {
                // Looks up consumption per pair for the row in the earlier maps, preferring the
                // suggestion's base when there is one.
                SugestaoDeNovoMapa.EstimativaDeConsumo estimativa =
                    SugestaoDeNovoMapa.ConsumoPorPar(linha.ParaItem(), _basesDaSugestao, _sugestao?.Base);
                if (estimativa == null)
                {
                    // Rows without history keep their value; only rows not already estimated are
                    // reported, so an earlier estimate is not listed again.
                    if (!linha.ConsumoEstimado) semHistorico.Add(linha);
                    continue;
                }
                // Estimate = per pair × current pairs; the tooltip shows the full sum, e.g.
                // 0,050000 per pair (5,0000 ÷ 100 pares) × 60 pares.
                linha.DefinirEstimativa(SugestaoDeNovoMapa.Estimar(estimativa, pares),
                    "ESTIMADO: " + estimativa.PorPar.ToString("0.000000", PtBr) + " por par (" +
                    estimativa.ConsumoDaBase.ToString("0.0000", PtBr) + " ÷ " + estimativa.ParesDaBase + " pares " +
                    "no mapa " + estimativa.Mapa + ") × " + pares + " pares. Digite ou cole o consumo do PCP para substituir.");
                estimadas++;
            }
            return semHistorico;
        }

        // Mudar os pares da grade recalcula as linhas já estimadas.
        private bool _reestimando;

        /// <summary>
        /// Re-runs only already-estimated rows after a grid change, once the bases are loaded; the
        /// flag stops a nested pass from starting while one runs.
        /// </summary>
        private void AcompanharPares()
        {
            if (_reestimando || !_basesCarregadas || !_itens.Any(i => i.ConsumoEstimado)) return;
            _reestimando = true;
            try { Reestimar(false, out int _); }
            finally { _reestimando = false; }
        }

        // Estima o consumo do PCP que falta: consumo por par de um mapa anterior do modelo × pares da grade.
        private async void btnEstimarConsumo_Click(object sender, RoutedEventArgs e)
        {
            // Commits pending edits so pairs and consumptions are current.
            dgGrade.CommitEdit(DataGridEditingUnit.Row, true);
            dgItens.CommitEdit(DataGridEditingUnit.Row, true);

            int pares = ParesDaGrade();
            if (pares <= 0)
            {
                Avisar("Preencha os pares da grade antes de estimar o consumo (a estimativa é consumo por par × pares).");
                return;
            }
            if (!_itens.Any(i => !i.EstaVazia))
            {
                Avisar("A lista de materiais/facas está vazia - não há o que estimar.");
                return;
            }
            // Only estimated rows and rows with zero PCP consumption are candidates.
            if (!_itens.Any(i => !i.EstaVazia && (i.ConsumoEstimado || i.ConsumoPcp == 0)))
            {
                Avisar("Todas as linhas já têm o consumo do PCP - nada a estimar.\n\n(Para estimar uma linha, zere o consumo dela.)");
                return;
            }
            if (_projeto == null)
            {
                Avisar("Mapa sem modelo: não há mapas anteriores para tirar o consumo por par.");
                return;
            }

            // Disables the button and shows a wait cursor during the read; the finally block
            // restores both even on error or an early return.
            btnEstimarConsumo.IsEnabled = false;
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                await CarregarBasesParaEstimar();
            }
            catch (Exception ex)
            {
                Avisar("Não foi possível ler os mapas anteriores do modelo:\n" + ex.Message);
                return;
            }
            finally
            {
                Mouse.OverrideCursor = null;
                btnEstimarConsumo.IsEnabled = true;
            }
            // The window may have closed during the read.
            if (_fechada) return;
            // No earlier map qualified as a base, so there is nothing to estimate from.
            if (_basesDaSugestao.Count == 0)
            {
                Avisar("Nenhum mapa anterior do modelo " + _projeto.Modelo + " com consumo para servir de base.");
                return;
            }

            // Includes rows with zero PCP consumption, unlike the automatic re-estimate after grid
            // changes.
            List<LinhaDoItem> semHistorico = Reestimar(true, out int estimadas);

            _alterado = true;
            AtualizarResumo();
            txtInfo.Text = "Consumo estimado em " + estimadas + " linha(s) para " + pares + " pares" +
                           " (em itálico - passe o mouse para ver a conta)" +
                           (semHistorico.Count > 0 ? "  ·  " + semHistorico.Count + " sem histórico" : "") + ".";
            if (semHistorico.Count > 0)
                Mensagem.Show(this, "" + estimadas + " linha(s) estimada(s).\n\n" +
                    semHistorico.Count + " linha(s) sem a mesma faca/material/unidade com consumo nos mapas anteriores " +
                    "do modelo - preencha à mão:\n\n" + Lista(semHistorico), "Estimar consumo",
                    MessageBoxButton.OK, MessageBoxImage.Information);
        }

        // ---------------- Colar materiais e facas do PCP ----------------

        // Texto da área de transferência no formato do mapa: "<Nome> <consumo> <UNIDADE>",
        // podendo vir várias linhas (selecionar a região no Excel e copiar). O nome pode trazer
        // espaços - o consumo é o número antes da unidade, no fim da linha.
        private void btnColarItens_Click(object sender, RoutedEventArgs e)
        {
            // A missing clipboard text has already been reported here.
            string texto = TextoDaAreaDeTransferencia();
            if (texto == null) return;

            // Pasted lines are parsed by LeitorDeTextoDoMapa; lines it cannot read come back in
            // Ignoradas and are listed afterwards.
            LeitorDeTextoDoMapa.Resultado<ItemDoMapa> leitura = LeitorDeTextoDoMapa.LerItens(texto);
            if (leitura.Lidos.Count == 0)
            {
                Avisar("Nenhuma linha de material reconhecida no texto copiado.\n\n" +
                    "Cada linha precisa terminar com o consumo e a unidade (ex.: \"1,5496 ML\").");
                return;
            }

            // Commits the grid before replacing its rows.
            dgItens.CommitEdit(DataGridEditingUnit.Row, true);

            // A list that still holds only suggested or estimated rows is replaced without asking.
            bool soSugeridos = SoItensSugeridos();
            if (soSugeridos)
                _substituir = true;
            else if (!SubstituirOuAcrescentar(_itens.Count, "itens"))
                return;

            // Colando por cima da sugestão, as linhas coladas aproveitam o que a sugestão trazia
            // (vínculo, peças por par, corte) para a mesma faca.
            int mantidos = soSugeridos
                ? SugestaoDeNovoMapa.AproveitarDaSugestao(leitura.Lidos, _itens.Where(i => !i.EstaVazia).Select(i => i.ParaItem()).ToList())
                : 0;
            // _substituir was set just above, either directly or by the replace/append prompt.
            if (_substituir) _itens.Clear();
            foreach (ItemDoMapa item in leitura.Lidos)
                _itens.Add(LinhaDoItem.De(item));
            if (soSugeridos)
                txtInfo.Text = "Itens do PCP colados no lugar dos sugeridos" +
                    (mantidos > 0 ? " - " + mantidos + " faca(s) mantiveram vínculo/peças por par/corte do mapa base." : ".");

            MostrarIgnoradas(leitura.Lidos.Count, leitura.Ignoradas);
        }

        // Colar a grade do PCP: os números numa linha e os pares logo abaixo, ou cada "número pares"
        // em uma linha. Uma grade ainda sem pares é substituída sem perguntar.
        private void btnColarGrade_Click(object sender, RoutedEventArgs e)
        {
            // Reads the clipboard and parses the grid; unreadable text is reported and nothing
            // changes.
            string texto = TextoDaAreaDeTransferencia();
            if (texto == null) return;

            LeitorDeTextoDoMapa.Resultado<ItemDaGrade> leitura = LeitorDeTextoDoMapa.LerGrade(texto);
            if (leitura.Lidos.Count == 0)
            {
                Avisar("Não reconheci uma grade no texto copiado.\n\n" +
                    "Copie a linha dos números e a linha dos pares (ex.: \"34 35 36…\" e \"3 6 9…\"), ou uma " +
                    "linha \"número pares\" por número.");
                return;
            }

            dgGrade.CommitEdit(DataGridEditingUnit.Row, true);
            // A grid with rows but no pairs at all is replaced silently; an empty grid goes to
            // SubstituirOuAcrescentar, which accepts with replace at once.
            if (_grade.Count > 0 && _grade.All(g => g.Pares == 0))
                _substituir = true;
            else if (!SubstituirOuAcrescentar(_grade.Count, "números da grade"))
                return;

            if (_substituir) _grade.Clear();
            foreach (ItemDaGrade g in leitura.Lidos)
                _grade.Add(new LinhaDaGrade { Numeracao = g.Numeracao, Pares = g.Pares });
            // Collection changes already mark the map changed; this refresh covers the totals and
            // groups after the last add.
            AtualizarResumo();
        }

        // Mapa de conferência: 1 par de cada número e todas as facas de corte no material único CONF,
        // para o modelo inteiro caber num encaixe só. Sem itens na tela, os materiais e facas vêm de
        // um mapa do projeto.
        private void btnUmParPorNumero_Click(object sender, RoutedEventArgs e)
        {
            // Commits edits so the current grid and items are used.
            dgGrade.CommitEdit(DataGridEditingUnit.Row, true);
            dgItens.CommitEdit(DataGridEditingUnit.Row, true);

            MapaDeCorte base_ = null;
            // With no items on screen, materials and knives must come from an earlier project map;
            // declining it cancels.
            if (!_itens.Any(i => !i.EstaVazia))
            {
                base_ = EscolherMapaBase();
                if (base_ == null) return;
            }

            // Without a base, the proposal is the current grid with numbered rows only and
            // negative pairs as 0.
            MapaDeCorte proposta = base_ ?? new MapaDeCorte
            {
                Grade = _grade.Where(g => g.Numeracao != 0)
                    .Select(g => new ItemDaGrade { Numeracao = g.Numeracao, Pares = Math.Max(0, g.Pares) }).ToList()
            };

            // Proposes numbers from the proposal and the project's first and last number, shown
            // for the user to edit.
            List<int> numeros = MapaDeConferencia.NumerosPropostos(proposta,
                _projeto?.Projeto?.NumeracaoInicial, _projeto?.Projeto?.NumeracaoFinal);
            string texto = FrmEntradaDeTexto.Mostrar(this, "Mapa de conferência - 1 par por número",
                "Números do mapa (ex.: 34-44 ou 34, 36, 38):", AgrupamentoDaPeca.FormatarNumeros(numeros));
            if (texto == null) return;

            if (!AgrupamentoDaPeca.TentarLerNumeros(texto, out List<int> lidos, out string erro))
            {
                Avisar(erro);
                return;
            }
            // Same 14..47 scale that Montar enforces for the grid.
            List<int> foraDaEscala = lidos.Where(n => n < 14 || n > 47).ToList();
            if (foraDaEscala.Count > 0)
            {
                Avisar("Número fora da escala (" + 14 + " a " + 47 + "): " + string.Join(", ", foraDaEscala));
                return;
            }

            int paresAtuais = proposta.TotalDePares();
            // Only the screen-data path asks before replacing; the base path was already confirmed
            // in EscolherMapaBase.
            if (base_ == null && paresAtuais > 0 &&
                Mensagem.Show(this, "A grade atual (" + paresAtuais + " pares) será substituída por 1 par de cada número (" +
                        lidos.Count + " pares), e todas as facas de corte " +
                        "passam para o material único CONF (os insumos saem). Continuar?",
                        "Mapa de conferência", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            if (base_ != null)
            {
                // With a base, the whole screen is reloaded from the generated check map.
                Preencher(MapaDeConferencia.Gerar(base_, lidos));
            }
            else
            {
                _grade.Clear();
                foreach (int n in lidos)
                    _grade.Add(new LinhaDaGrade { Numeracao = n, Pares = 1 });

                // Keeps only the cut rows, each moved to the single CONF material; other inputs
                // are dropped.
                List<LinhaDoItem> facas = _itens.Where(i => !i.EstaVazia && i.EhDeCorte)
                    .Select(i => LinhaDoItem.De(MapaDeConferencia.ParaMaterialUnico(i.ParaItem()))).ToList();
                _itens.Clear();
                foreach (LinhaDoItem f in facas)
                    _itens.Add(f);

                // O número do mapa ganha a marca de conferência, quando aplicável.
                string comConf = MapaDeConferencia.NumeroDeConferencia(txtMapa.Text);
                if (comConf != null) txtMapa.Text = comConf;
                txtObservacoes.Text = MapaDeConferencia.ComObservacao(txtObservacoes.Text);
            }

            MarcarAlterado();
            txtInfo.Text = "Mapa de conferência: 1 par em " + lidos.Count + " número(s) (" +
                AgrupamentoDaPeca.FormatarNumeros(lidos) + ")" +
                (base_ != null ? " · materiais e facas do mapa " + base_.Mapa : "") +
                " · todas as facas no material único CONF (o modelo inteiro num encaixe só)" +
                (string.IsNullOrWhiteSpace(txtMapa.Text) ? " · informe o número do mapa (sugestão: terminar em -CONF)" : "");
        }

        // Base do mapa de conferência: o primeiro mapa do projeto com facas de corte que não seja
        // ele mesmo de conferência (-CONF), confirmado pelo operador.
        private MapaDeCorte EscolherMapaBase()
        {
            // Candidate bases are the project maps with at least one cut item and a number not
            // ending in "-CONF"; a read error is reported and null returned.
            List<MapaDeCorte> mapas;
            try
            {
                mapas = (_projeto == null ? new List<MapaEncontrado>() : _mapas.ListarMapas(_projeto.Pasta))
                    .Where(m => m.Mapa != null
                        && m.Mapa.ItensDeCorte().Any()
                        && !(m.Mapa.Mapa ?? "").EndsWith("-CONF", StringComparison.OrdinalIgnoreCase))
                    .Select(m => m.Mapa).ToList();
            }
            catch (Exception erro)
            {
                Avisar("Não foi possível ler os mapas do projeto:\n" + erro.Message);
                return null;
            }

            if (mapas.Count == 0)
            {
                Avisar("Para um mapa completo (que possa ser cortado) é preciso de materiais e facas.\n\n" +
                    "Nenhum mapa do PCP com facas neste projeto: cole os itens do mapa (\"Colar itens\") e " +
                    "clique de novo.");
                return null;
            }

            // The first candidate in list order is offered; Cancel returns null and the check map
            // is not built.
            MapaDeCorte base_ = mapas[0];
            MessageBoxResult resposta = Mensagem.Show(this,
                "Copiar materiais, facas e vínculos do mapa " + base_.Mapa + " (talão " + base_.Talao + ", " +
                base_.TotalDePares() + " pares, " + base_.ItensDeCorte().Count() + " faca(s))?\n\n" +
                "Para usar outro mapa como base: feche esta janela, selecione o mapa na lista e use " +
                "\"Mapa de conferência...\".",
                "Mapa de conferência", MessageBoxButton.OKCancel, MessageBoxImage.Question);
            return resposta == MessageBoxResult.OK ? base_ : null;
        }

        // Substituir, acrescentar no fim, ou Cancelar para desistir da colagem.
        private bool SubstituirOuAcrescentar(int linhasAtuais, string oQue)
        {
            // Defaults to replace; an empty table needs no question.
            _substituir = true;
            if (linhasAtuais == 0) return true;

            MessageBoxResult resposta = Mensagem.Show(this,
                "A tabela já tem " + linhasAtuais + " linha(s).\n\n" +
                "Sim - substituir pelos " + oQue + " colados\n" +
                "Não - acrescentar no fim\n" +
                "Cancelar - não colar",
                "Colar", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            // Yes replaces, No appends (flag false), Cancel aborts the paste.
            if (resposta == MessageBoxResult.Cancel) return false;
            _substituir = resposta == MessageBoxResult.Yes;
            return true;
        }

        private string TextoDaAreaDeTransferencia()
        {
            try
            {
                // Clipboard access can throw when another program holds it; that is treated the
                // same as no text.
                if (Clipboard.ContainsText()) return Clipboard.GetText();
            }
            catch { }
            Avisar("Não há texto na área de transferência.\n\n" +
                "Selecione as linhas no Excel ou no PDF, copie (Ctrl+C) e clique em Colar de novo.");
            return null;
        }

        private void MostrarIgnoradas(int lidas, List<string> ignoradas)
        {
            // Lists up to 10 skipped lines, each cut to 80 characters, so the user can check
            // nothing was lost.
            if (ignoradas.Count == 0) return;

            string lista = string.Join("\n", ignoradas.Take(10).Select(l => "  • " + (l.Length > 80 ? l.Substring(0, 80) + "…" : l)));
            if (ignoradas.Count > 10) lista += "\n  … e mais " + (ignoradas.Count - 10) + ".";

            Mensagem.Show(this,
                lidas + " linha(s) lida(s). " + ignoradas.Count + " linha(s) ignorada(s) (sem consumo + unidade no fim - " +
                "títulos, totais…):\n\n" + lista + "\n\nConfira se nenhum material ficou de fora.",
                "Colar itens", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        // ---------------- Remover / Salvar ----------------

        private void btnRemoverItem_Click(object sender, RoutedEventArgs e)
        {
            // Takes the selection before committing, since the commit can change which rows are
            // selected.
            List<LinhaDoItem> selecionadas = dgItens.SelectedItems.OfType<LinhaDoItem>().ToList();
            if (selecionadas.Count == 0) return;
            dgItens.CommitEdit(DataGridEditingUnit.Row, true);
            foreach (LinhaDoItem l in selecionadas)
                _itens.Remove(l);
        }

        private void btnSalvar_Click(object sender, RoutedEventArgs e)
        {
            // The save closes the window on success.
            Salvar(false);
        }

        /// <summary>
        /// forcar overwrites despite a conflict; definirResultado false keeps the window open,
        /// which the closing prompt needs because it is already closing.
        /// </summary>
        private bool Salvar(bool forcar, bool definirResultado = true)
        {
            dgGrade.CommitEdit(DataGridEditingUnit.Row, true);
            dgItens.CommitEdit(DataGridEditingUnit.Row, true);
            // The user can stop here on estimated or zero consumptions before validation runs.
            if (!ConfirmarConsumoDoPcp()) return false;

            if (!Montar(out MapaDeCorte mapa, out string erro))
            {
                Avisar(erro);
                return false;
            }

            try
            {
                string gravado = _mapas.SalvarMapa(_projeto?.Pasta, mapa, _arquivo, _carimboDaLeitura, forcar);
                // A blank return keeps the old path, so an existing file keeps its name.
                _arquivoGravado = string.IsNullOrEmpty(gravado) ? _arquivo : gravado;
                // Fills the "use the saved file" marker set by Conferir e encaixar.
                if (_conferirAoFechar == "") _conferirAoFechar = _arquivoGravado;   // vale o arquivo recém-gravado
                _salvo = true;
                _alterado = false;
                // Close runs Window_Closing, which returns at once because _salvo is already true.
                if (definirResultado) Close();
                return true;
            }
            catch (ConflitoDeGravacaoException conflito)
            {
                string quem = string.IsNullOrEmpty(conflito.AlteradoPor) ? "outra pessoa" : conflito.AlteradoPor;
                string quando = string.IsNullOrEmpty(conflito.AlteradoEm) ? "" : " em " + conflito.AlteradoEm;
                MessageBoxResult decisao = Mensagem.Show(this,
                    "Este mapa foi alterado por " + quem + quando + ", depois que você o abriu.\n\n" +
                    "Sim - salvar mesmo assim (as alterações da outra pessoa serão perdidas)\n" +
                    "Não - descartar as suas alterações\n" +
                    "Cancelar - voltar à edição",
                    "BridaRix - Conflito", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
                // Yes saves again with forcar true; No discards the edits and closes; Cancel keeps
                // editing.
                if (decisao == MessageBoxResult.Yes)
                    return Salvar(true, definirResultado);
                if (decisao == MessageBoxResult.No)
                {
                    // Clearing the flag lets the close, or the closing prompt that called this, go
                    // ahead without asking again.
                    _alterado = false;
                    if (definirResultado) Close();
                }
                return false;
            }
            catch (Exception ex)
            {
                Avisar(ex.Message);
                return false;
            }
        }

        // Valida a tela e monta o mapa a gravar; sobre o original, mantém o que a tela não mostra.
        private bool Montar(out MapaDeCorte mapa, out string erro)
        {
            // Returns false with a message in erro at the first failed check; mapa is set only
            // when all checks pass.
            mapa = null;
            erro = null;

            string numero = txtMapa.Text?.Trim();
            if (string.IsNullOrEmpty(numero)) { erro = "Informe o número do mapa."; return false; }

            // Rows with both number and pairs at 0 are blank and dropped; a row with pairs but
            // number 0 is kept and then fails the scale check.
            List<LinhaDaGrade> grade = _grade.Where(g => g.Numeracao != 0 || g.Pares != 0).ToList();
            List<LinhaDaGrade> foraDaEscala = grade.Where(g => g.Numeracao < 14 || g.Numeracao > 47).ToList();
            if (foraDaEscala.Count > 0)
            {
                erro = "Grade: número fora da escala (" + 14 + " a " + 47 + "): " +
                       string.Join(", ", foraDaEscala.Select(g => g.Numeracao));
                return false;
            }
            List<int> repetidos = grade.GroupBy(g => g.Numeracao).Where(gr => gr.Count() > 1).Select(gr => gr.Key).ToList();
            if (repetidos.Count > 0)
            {
                erro = "Grade: número repetido: " + string.Join(", ", repetidos);
                return false;
            }
            if (grade.Any(g => g.Pares < 0)) { erro = "Grade: a quantidade de pares não pode ser negativa."; return false; }
            // A replacement map may have no pairs; any other map needs a positive total.
            if (!MapaDeReposicao.Eh(_original) && grade.Sum(g => g.Pares) <= 0) { erro = "Grade: informe os pares de pelo menos um número."; return false; }

            List<LinhaDoItem> itensEditados = _itens.Where(i => !i.EstaVazia).ToList();
            // Row numbers in messages count non-empty rows only, so they can differ from grid row
            // positions when blank rows sit between them.
            for (int c = 0; c < itensEditados.Count; c++)
            {
                LinhaDoItem item = itensEditados[c];
                string ref_ = "Linha " + (c + 1) + " (" + (item.Material ?? item.Codigo) + ")";
                if (string.IsNullOrWhiteSpace(item.Material) && string.IsNullOrWhiteSpace(item.Codigo))
                { erro = "Linha " + (c + 1) + ": informe o código ou o material."; return false; }
                if (item.ConsumoPcp < 0) { erro = ref_ + ": consumo negativo."; return false; }
                if (string.IsNullOrWhiteSpace(item.Unidade)) { erro = ref_ + ": escolha a unidade."; return false; }
                if (item.EhDeCorte && string.IsNullOrWhiteSpace(item.Faca))
                { erro = ref_ + ": marcada como corte - informe a faca (ou desmarque \"Corte\")."; return false; }
                if (item.EhDeCorte && (item.PecasPorPar == null || item.PecasPorPar <= 0))
                { erro = ref_ + ": informe as peças por par da faca (ex.: 4 para \"4X1\")."; return false; }
            }

            // Writes into the loaded instance so fields the screen does not show, such as the
            // stored result, are kept.
            mapa = _original ?? new MapaDeCorte();
            mapa.Mapa = numero;
            mapa.Talao = Vazio(txtTalao.Text);
            mapa.Setor = Vazio(txtSetor.Text);
            mapa.Produto = Vazio(txtProduto.Text);
            mapa.Marca = Vazio(txtMarca.Text);
            mapa.Observacoes = Vazio(txtObservacoes.Text);
            mapa.DataCorte = dtpDataCorte.SelectedDate?.ToString("yyyy-MM-dd");
            // The grid is saved sorted by number whatever its order on screen.
            mapa.Grade = grade.OrderBy(g => g.Numeracao).Select(g => new ItemDaGrade { Numeracao = g.Numeracao, Pares = g.Pares }).ToList();
            mapa.Itens = itensEditados.Select(i => i.ParaItem()).ToList();
            int? agrupamento = TamanhoDaTela();
            mapa.AgrupamentoDaNumeracao = agrupamento;
            // A start is saved only for a size above 1; with "Da ficha" the size is null and null
            // > 1 is false, so the start is also null.
            mapa.InicioDoAgrupamento = agrupamento > 1 ? InicioDaTela() : (int?)null;

            return true;
        }

        private static string Vazio(string texto)
        {
            // Blank text is stored as null, other text trimmed.
            return string.IsNullOrWhiteSpace(texto) ? null : texto.Trim();
        }

        private void Avisar(string mensagem)
        {
            Mensagem.Show(this, mensagem, "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Asks only when there are unsaved changes and no save has happened yet.
            if (_salvo || !_alterado) return;

            MessageBoxResult resposta = Mensagem.Show(this, "Há alterações não salvas neste mapa. Salvar antes de fechar?",
                "BridaRix", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (resposta == MessageBoxResult.Cancel)
            {
                e.Cancel = true;
                return;
            }
            // Saves without closing from inside the close; if the save fails or the user goes back
            // to editing, _alterado stays true and the close is cancelled, while a discarded
            // conflict clears it and the close goes on.
            if (resposta == MessageBoxResult.Yes && !Salvar(false, false) && _alterado)
                e.Cancel = true;    // salvar falhou ou foi cancelado: mantém a janela aberta
        }

        // ---------------- Modelos de linha ----------------

        public class LinhaDaGrade : INotifyPropertyChanged
        {
            /// <summary>
            /// Number and pairs raise no change notification; only Grupo does, since it is the one
            /// value set from code.
            /// </summary>
            public int Numeracao { get; set; }
            public int Pares { get; set; }

            // Rótulo do grupo do agrupamento da numeração; linha sem número fica sem.
            private string _grupo;
            public string Grupo
            {
                get { return _grupo; }
                set
                {
                    // Notifies only on a real change, so repeated relabelling does not refresh
                    // every row.
                    if (_grupo == value) return;
                    _grupo = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Grupo)));
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;
        }

        public class LinhaDoItem : INotifyPropertyChanged
        {
            private string _faca;
            private int? _pecasPorPar;
            private bool _pecasAutomaticas = true;
            private string _unidade;
            /// <summary>
            /// Code and material raise change events so completions made by CompletarLinha show up
            /// in the row.
            /// </summary>
            public string Codigo { get { return _codigo; } set { _codigo = value; Avisar(nameof(Codigo)); } }
            public string Material { get { return _material; } set { _material = value; Avisar(nameof(Material)); } }
            public string TipoDePeca { get; set; }
            private string _codigo;
            private string _material;
            private double _consumoPcp;
            private bool _estimado;      // consumo veio da estimativa por par, não do PCP
            private string _dicaDaEstimativa;    // de onde o estimado saiu - explicado na dica

            public double ConsumoPcp
            {
                get { return _consumoPcp; }
                set
                {
                    // A value differing by more than 1e-9 counts as typed or pasted and drops the
                    // estimated mark; writing back the same value keeps it.
                    if (Math.Abs(value - _consumoPcp) > 0.000000001) { _estimado = false; _dicaDaEstimativa = null; }   // valor manual/colado = o do PCP
                    _consumoPcp = value;
                    AvisarConsumo();
                }
            }

            // Consumo estimado: sai sozinho assim que o consumo do PCP é colado ou digitado.
            public bool ConsumoEstimado { get { return _estimado; } }

            public string DicaDoConsumo
            {
                // Null when the value is not estimated, so no tooltip shows.
                get { return _estimado ? _dicaDaEstimativa ?? "Consumo ESTIMADO (não veio do PCP)" : null; }
            }

            /// <summary>
            /// Sets the value without going through the setter, keeping the estimated mark and its
            /// explanation.
            /// </summary>
            public void DefinirEstimativa(double valor, string dica)
            {
                _consumoPcp = valor;
                _estimado = true;
                _dicaDaEstimativa = dica;
                AvisarConsumo();
            }

            /// <summary>
            /// The nesting colour and hint compare against ConsumoPcp, so they are refreshed with
            /// it.
            /// </summary>
            private void AvisarConsumo()
            {
                Avisar(nameof(ConsumoPcp));
                Avisar(nameof(ConsumoEstimado));
                Avisar(nameof(DicaDoConsumo));
                Avisar(nameof(CorDoEncaixe));
                Avisar(nameof(DicaDoEncaixe));
            }

            // Código/material originais da linha, guardados junto com o mapa.
            public string CodigoOriginal { get; set; }
            public string MaterialOriginal { get; set; }

            // Quantidades de reposição da linha, guardadas junto com o mapa.
            public List<QuantidadeDeReposicao> Reposicao { get; set; }

            // Trocar a faca relê as peças por par do nome dela (LeituraDeFaca.PecasPorPar), enquanto
            // o valor não tiver sido digitado à mão.
            public string Faca
            {
                get { return _faca; }
                set
                {
                    // Blank knife text becomes null, other text is trimmed.
                    _faca = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
                    // Pieces per pair are re-read from the knife name unless they were typed by
                    // hand and are not null; e.g. switching knives from "4X1" to "2X1" moves an
                    // automatic 4 to whatever the new name yields.
                    if (_pecasAutomaticas || _pecasPorPar == null)
                    {
                        _pecasPorPar = LeituraDeFaca.PecasPorPar(_faca);
                        _pecasAutomaticas = true;
                        Avisar(nameof(PecasPorPar));
                    }
                    Avisar(nameof(Faca));
                    Avisar(nameof(EhDeCorte));    // a faca entra ou sai do corte
                }
            }
            /// <summary>
            /// Any assignment here counts as manual, so later knife changes leave the value alone.
            /// </summary>
            public int? PecasPorPar { get { return _pecasPorPar; } set { _pecasPorPar = value; _pecasAutomaticas = false; Avisar(nameof(PecasPorPar)); } }

            public string Unidade
            {
                get { return _unidade; }
                set
                {
                    _unidade = UnidadesDeConsumo.Normalizar(value);
                    Avisar(nameof(Unidade));
                    Avisar(nameof(EhDeCorte));    // a unidade entra na regra automática do corte
                }
            }

            // Vai para o corte: a marcação manual, se houver; senão a regra automática por faca e unidade.
            public bool EhDeCorte
            {
                // A stored override wins; otherwise ItemDoMapa.CorteAutomatico decides from knife
                // and unit.
                get { return _corte is bool forçado ? forçado : ItemDoMapa.CorteAutomatico(_faca, _unidade); }
                // Setting the same value the automatic rule gives clears the override, so the row
                // follows knife and unit changes again.
                set { _corte = value == ItemDoMapa.CorteAutomatico(_faca, _unidade) ? (bool?)null : value; Avisar(nameof(EhDeCorte)); }
            }
            private bool? _corte;

            // Consumo do encaixe gravado para esta faca, ao lado do consumo do PCP.
            private double? _consumoEncaixe;
            public double? ConsumoEncaixe
            {
                get { return _consumoEncaixe; }
                set { _consumoEncaixe = value; Avisar(nameof(ConsumoEncaixe)); Avisar(nameof(CorDoEncaixe)); Avisar(nameof(DicaDoEncaixe)); }
            }
            public string CorDoEncaixe => ConsumoDoEncaixe.Cor(_consumoEncaixe, ConsumoPcp);
            public string DicaDoEncaixe => ConsumoDoEncaixe.Dica(_consumoEncaixe, ConsumoPcp);

            public bool EstaVazia
            {
                // A row with only a unit or a cut mark still counts as empty; it is ignored by
                // summaries, validation and save.
                get { return string.IsNullOrWhiteSpace(Codigo) && string.IsNullOrWhiteSpace(Material)
                    && string.IsNullOrWhiteSpace(_faca) && ConsumoPcp == 0; }
            }

            public static LinhaDoItem De(ItemDoMapa item)
            {
                // Writes knife, unit, pieces and cut mark straight to the fields, bypassing the
                // Faca setter that would re-read pieces from the name.
                return new LinhaDoItem
                {
                    Codigo = item.Codigo,
                    Material = item.Material,
                    _consumoPcp = item.ConsumoPcp,
                    _estimado = item.ConsumoEstimado == true,
                    TipoDePeca = item.TipoDePeca,
                    CodigoOriginal = item.CodigoOriginal,
                    MaterialOriginal = item.MaterialOriginal,
                    Reposicao = item.Reposicao,
                    _faca = item.Faca,
                    _unidade = UnidadesDeConsumo.Normalizar(item.Unidade),
                    _pecasPorPar = item.PecasPorPar,
                    _pecasAutomaticas = item.PecasPorPar == LeituraDeFaca.PecasPorPar(item.Faca),
                    _corte = item.Corte
                };
            }

            public ItemDoMapa ParaItem()
            {
                // Code and material are blanked to null and trimmed; the estimated mark is stored
                // as true or left null, never false.
                return new ItemDoMapa
                {
                    Codigo = Vazio(Codigo),
                    Material = Vazio(Material),
                    Faca = _faca,
                    PecasPorPar = _pecasPorPar,
                    TipoDePeca = TipoDePeca,
                    CodigoOriginal = CodigoOriginal,
                    MaterialOriginal = MaterialOriginal,
                    Reposicao = Reposicao,
                    ConsumoPcp = ConsumoPcp,
                    ConsumoEstimado = _estimado ? true : (bool?)null,
                    Unidade = _unidade,
                    Corte = _corte
                };
            }

            public event PropertyChangedEventHandler PropertyChanged;
            private void Avisar(string propriedade) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propriedade)); }
        }

        // Item com nome fixo (ToString) para o combo de base dos mapas sugeridos.
        private class OpcaoDeBase
        {
            public MapaDeCorte Mapa { get; set; }
            /// <summary>
            /// The combo shows each base by SugestaoDeNovoMapa.Descrever; the extra "start from
            /// zero" option passes a null map.
            /// </summary>
            public override string ToString() { return SugestaoDeNovoMapa.Descrever(Mapa); }
        }
    }
}
