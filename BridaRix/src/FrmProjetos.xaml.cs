/*
 * Shows the projects in the shared folder as a filterable list, with the selected project's
 * record, a file tree and a thumbnail of the selected file. CarregarProjetos reads the
 * configuration and the project list on a background thread and stores them in _todos,
 * _statusConfigurados and _regraDoDesenho. PreencherFiltros and AplicarFiltro then rebuild the
 * filter combos and the visible list from those fields without going back to the network. The
 * async handlers re-check the current selection after each await, so a late reply for an earlier
 * project is dropped. Every action that changes the shared folder (new record, record edit, main
 * drawing, trash, restore) ends by calling CarregarProjetos with the folder to reselect.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TelveLin;
using BridaRix.Application.Interfaces;
using BridaRix.Domain.Projetos;

namespace BridaRix
{
    /// <summary>
    /// Lista de projetos da pasta compartilhada, com filtros, ficha, arquivos e lixeira.
    /// </summary>
    public partial class FrmProjetos : Window
    {
        /// <summary>
        /// Sentinel first entry of both filter combos; AplicarFiltro treats it, like a null
        /// selection, as "no filter" for that combo.
        /// </summary>
        private const string Todos = "(Todos)";
        /// <summary>
        /// Pixel size passed to MiniaturaDeArquivo.ObterAsync for the preview of the selected file.
        /// </summary>
        private const int TamanhoDaMiniaturaPx = 340;
        /// <summary>
        /// Glyph strings drawn with the icon font in CriarNo: IconePasta for folders, IconeDesenho
        /// for files whose Extensao equals ".cdr", IconeArquivo for everything else.
        /// </summary>
        private const string IconePasta   = "\uE8B7";                    // Segoe MDL2 Assets - vem no Windows 10 e 11
        private const string IconeArquivo = "\uE8A5";
        private const string IconeDesenho = "\uE790";

        private readonly IDiretorioDeTrabalhoService _diretorio;
        private readonly IProjetosService _projetos;
        /// <summary>
        /// The constructor does not null-check _documentos or _emUso, so both may be null; every
        /// use below checks for null first and skips that feature.
        /// </summary>
        private readonly IDocumentosDoCorelService _documentos;
        private readonly IArquivosEmUsoService _emUso;

        /// <summary>
        /// Full unfiltered result of the last successful load; the filters only project it into
        /// lstProjetos, and the new-record and edit-record forms receive it.
        /// </summary>
        private IList<ProjetoEncontrado> _todos = new List<ProjetoEncontrado>();
        /// <summary>
        /// Statuses from the shared configuration; they appear in the status filter right after the
        /// sentinel, in configured order.
        /// </summary>
        private IList<string> _statusConfigurados = new List<string>();
        /// <summary>
        /// Naming rule for the main drawing, used by DesenhoPrincipal.NomeEsperado and Localizar; a
        /// blank configured rule falls back to this same default on every load.
        /// </summary>
        private string _regraDoDesenho = "{Modelo}_EscalaPreparada";
        /// <summary>
        /// True while PreencherFiltros swaps the combo sources, so the selection changes this
        /// raises do not trigger Filtro_Changed and a premature AplicarFiltro.
        /// </summary>
        private bool _atualizandoFiltros;

        /// <summary>
        /// pastaParaSelecionar is the project folder to select once the first load finishes; null
        /// selects nothing.
        /// </summary>
        public FrmProjetos(IDiretorioDeTrabalhoService diretorio, IProjetosService projetos, IDocumentosDoCorelService documentos, string pastaParaSelecionar = null, IArquivosEmUsoService emUso = null)
        {
            InitializeComponent();
            LimitadorDeJanela.PrenderNaAreaDoCorel(this);
            _diretorio = diretorio ?? throw new ArgumentNullException(nameof(diretorio));
            _projetos = projetos ?? throw new ArgumentNullException(nameof(projetos));
            // Left null-able on purpose; see the note on the field.
            _documentos = documentos;
            _emUso = emUso;

            // Starts with the details disabled and the file tree empty until a project is
            // selected.
            LimparDetalhes();
            // The first load waits for Loaded, so the list controls exist and IsLoaded is true
            // when AplicarFiltro runs.
            Loaded += (s, e) => CarregarProjetos(pastaParaSelecionar);
        }

        // Tudo que toca a rede roda fora da thread da janela

        private async void CarregarProjetos(string pastaParaSelecionar)
        {
            // Footer text stays until AplicarFiltro replaces it with the count, or the catch
            // replaces it with the error text.
            txtRodape.Text = "Carregando projetos...";
            // Disables refresh while loading; the finally re-enables it even when the load throws.
            btnAtualizar.IsEnabled = false;

            try
            {
                // Both network reads run off the UI thread and travel back as one tuple; after the
                // await the code is back on the window thread and may touch controls.
                var carregado = await Task.Run(() =>
                {
                    var cfg = _diretorio.ObterConfiguracaoCompartilhada(out _);
                    var todos = _projetos.ListarProjetos();
                    return Tuple.Create(cfg.Status, todos, cfg.RegraDoDesenhoPrincipal);
                });

                // Fields are assigned only after both reads succeed, so a failed load leaves the
                // previous list and filters as they were.
                _statusConfigurados = carregado.Item1;
                _todos = carregado.Item2;
                _regraDoDesenho = string.IsNullOrWhiteSpace(carregado.Item3) ? "{Modelo}_EscalaPreparada" : carregado.Item3;

                // Filters are rebuilt before filtering, so AplicarFiltro reads the restored combo
                // selections and not the stale ones.
                PreencherFiltros();

                // A null target (refresh button) keeps the project currently selected; for
                // example, refreshing with folder X selected reselects X if it still exists and
                // passes the filters.
                var paraSelecionar = pastaParaSelecionar ?? (lstProjetos.SelectedItem as ProjetoEncontrado)?.Pasta;
                AplicarFiltro(paraSelecionar);
            }
            catch (Exception ex)
            {
                // On failure the previous list stays on screen and only the footer and a warning
                // report it.
                txtRodape.Text = "Não foi possível carregar os projetos.";
                Mensagem.Show(this, ex.Message, "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                btnAtualizar.IsEnabled = true;
            }
        }

        /// <summary>
        /// Rebuilds the client and status combos from the loaded data while keeping the user's
        /// current choices when they still exist.
        /// </summary>
        private void PreencherFiltros()
        {
            _atualizandoFiltros = true;
            try
            {
                // Selections are captured before ItemsSource is replaced, because a new source
                // drops the current selection.
                var cliente = cmbFiltroCliente.SelectedItem as string;
                var status = cmbFiltroStatus.SelectedItem as string;

                var clientes = new List<string> { Todos };
                // Clients are de-duplicated and sorted ignoring case, so "Loja" and "LOJA" give a
                // single entry (the first one met); blank clients are left out.
                clientes.AddRange(_todos.Select(p => p.Cliente)
                    .Where(c => !string.IsNullOrWhiteSpace(c))
                    .Distinct(StringComparer.CurrentCultureIgnoreCase)
                    .OrderBy(c => c, StringComparer.CurrentCultureIgnoreCase));

                // Order of the status list: sentinel, configured statuses, then statuses found
                // only in projects; this last group is compared by exact case.
                var status_ = new List<string> { Todos };
                status_.AddRange(_statusConfigurados);
                status_.AddRange(_todos.Select(p => p.Status)
                    .Where(s => !string.IsNullOrWhiteSpace(s) && !status_.Contains(s))
                    .Distinct());

                cmbFiltroCliente.ItemsSource = clientes;
                cmbFiltroStatus.ItemsSource = status_;
                // Restores the earlier choice only if it is still offered, otherwise falls back to
                // the sentinel; the change events this raises are muted by _atualizandoFiltros.
                cmbFiltroCliente.SelectedItem = clientes.Contains(cliente) ? cliente : Todos;
                cmbFiltroStatus.SelectedItem = status_.Contains(status) ? status : Todos;
            }
            finally
            {
                // Reset in finally so an exception cannot leave the filters permanently muted.
                _atualizandoFiltros = false;
            }
        }

        /// <summary>
        /// Takes plain EventArgs, so one handler can serve the search box and both combos; it keeps
        /// the selected project if it still matches.
        /// </summary>
        private void Filtro_Changed(object sender, EventArgs e)
        {
            // Ignores changes caused by PreencherFiltros and any that fire before the window has
            // loaded.
            if (_atualizandoFiltros || !IsLoaded)
            {
                return;
            }

            AplicarFiltro((lstProjetos.SelectedItem as ProjetoEncontrado)?.Pasta);
        }

        /// <remarks>Roda na thread da janela: só filtra o que já veio da rede.</remarks>
        private void AplicarFiltro(string pastaParaSelecionar)
        {
            // The search text is trimmed; an empty search matches every project.
            var busca = txtBusca.Text?.Trim() ?? "";
            var cliente = cmbFiltroCliente.SelectedItem as string;
            var status = cmbFiltroStatus.SelectedItem as string;

            // A project must pass all three tests. The search is a case-insensitive substring
            // match on any of Modelo, Descricao, Cliente or Colecao, so "ver" matches a Colecao of
            // "Verão". The client must equal the choice ignoring case, and the status must equal
            // it exactly.
            var filtrados = _todos.Where(p =>
                (string.IsNullOrEmpty(busca) || Contem(p.Modelo, busca) || Contem(p.Descricao, busca) || Contem(p.Cliente, busca) || Contem(p.Colecao, busca))
                && (cliente == null || cliente == Todos || string.Equals(p.Cliente, cliente, StringComparison.CurrentCultureIgnoreCase))
                && (status == null || status == Todos || p.Status == status)).ToList();

            lstProjetos.ItemsSource = filtrados;

            // Folder paths are compared ignoring case; a null target matches nothing, which leads
            // to LimparDetalhes.
            var selecionado = filtrados.FirstOrDefault(p => string.Equals(p.Pasta, pastaParaSelecionar, StringComparison.OrdinalIgnoreCase));
            if (selecionado != null)
            {
                lstProjetos.SelectedItem = selecionado;
                lstProjetos.ScrollIntoView(selecionado);
            }
            else
            {
                // Clears the details when the earlier selection was filtered out or no folder was
                // requested.
                LimparDetalhes();
            }

            // With 12 of 40 projects shown the footer reads "12 de 40 projeto(s) · <projects
            // folder>"; when nothing is filtered out only the total appears.
            txtRodape.Text = filtrados.Count == _todos.Count
                ? $"{_todos.Count} projeto(s)  ·  {_diretorio.ObterPastaDeProjetos()}"
                : $"{filtrados.Count} de {_todos.Count} projeto(s)  ·  {_diretorio.ObterPastaDeProjetos()}";
        }

        /// <summary>
        /// A null or empty field never matches; the search is a case-insensitive substring match
        /// under the current culture.
        /// </summary>
        private static bool Contem(string texto, string busca)
        {
            return !string.IsNullOrEmpty(texto) && texto.IndexOf(busca, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        // ------------------------------------------------------------------------------------
        // Cliques
        // ------------------------------------------------------------------------------------

        private void btnAtualizar_Click(object sender, RoutedEventArgs e)
        {
            // Passing null makes CarregarProjetos keep the current selection.
            CarregarProjetos(null);
        }

        private void btnNovoProjeto_Click(object sender, RoutedEventArgs e)
        {
            // A non-null result means a record was created, so the list is reloaded and its folder
            // selected; null (cancelled) changes nothing.
            var criado = FrmFichaDoProjeto.Criar(this, _projetos, _diretorio, _todos);
            if (criado != null)
            {
                CarregarProjetos(criado.Pasta);
            }
        }

        private void lstProjetos_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double-click opens the record editor only when a project is actually selected.
            if (lstProjetos.SelectedItem is ProjetoEncontrado)
            {
                EditarFicha();
            }
        }

        // ------------------------------------------------------------------------------------
        // Detalhes do projeto e lista de arquivos
        // ------------------------------------------------------------------------------------

        private async void lstProjetos_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Shows the record at once from already-loaded data and then reads the folder contents
            // in the background.
            var projeto = lstProjetos.SelectedItem as ProjetoEncontrado;
            if (projeto == null)
            {
                LimparDetalhes();
                return;
            }

            // The record comes from _todos, so only the file tree waits on the network.
            MostrarFicha(projeto);

            // Limpa antes de ler, para não mostrar os arquivos do projeto anterior enquanto a rede responde
            trvArquivos.Items.Clear();
            // The preview of a file from the previous project is hidden as well.
            brdMiniatura.Visibility = Visibility.Collapsed;
            trvArquivos.Items.Add(new TreeViewItem { Header = "Carregando...", IsEnabled = false });

            try
            {
                var itens = await Task.Run(() =>
                {
                    // Projeto com ficha ganha as subpastas que ainda faltarem
                    if (projeto.Projeto != null)
                    {
                        _projetos.GarantirSubpastas(projeto.Pasta);
                    }
                    // MarcarEmUso also runs on the background thread, because it queries the
                    // in-use service once for each .cdr file.
                    return MarcarEmUso(_projetos.ListarItens(projeto.Pasta));
                });

                if (lstProjetos.SelectedItem != projeto)
                {
                    return; // a seleção já mudou - o que chegou agora é do projeto anterior
                }

                // Replaces the "Carregando..." placeholder with the real nodes.
                trvArquivos.Items.Clear();
                foreach (var item in itens)
                {
                    trvArquivos.Items.Add(CriarNo(item));
                }

                // A disabled "(pasta vazia)" node tells an empty folder apart from a failed read.
                if (itens.Count == 0)
                {
                    trvArquivos.Items.Add(new TreeViewItem { Header = "(pasta vazia)", IsEnabled = false });
                }
            }
            catch (Exception ex)
            {
                // The error is shown only if this project is still the selected one, just as on
                // the success path.
                if (lstProjetos.SelectedItem != projeto)
                {
                    return;
                }
                trvArquivos.Items.Clear();
                trvArquivos.Items.Add(new TreeViewItem { Header = "Erro ao ler a pasta: " + ex.Message, IsEnabled = false });
            }
        }

        /// <summary>
        /// Fills the details panel; a folder without a record shows only its load error, in red,
        /// with a hint to create a record.
        /// </summary>
        private void MostrarFicha(ProjetoEncontrado projeto)
        {
            grdDetalhes.IsEnabled = true;
            lblModelo.Text = projeto.Modelo;
            lblModelo.ToolTip = projeto.Pasta;

            // Returns early so none of the record fields below are read from the null Projeto.
            if (projeto.Projeto == null)
            {
                lblDescricao.Text = "";
                lblDetalhes.Text = "⚠ " + projeto.Erro + "\nUse \"Ficha...\" para criar uma ficha para esta pasta.";
                lblDetalhes.Foreground = System.Windows.Media.Brushes.Firebrick;
                return;
            }

            var p = projeto.Projeto;
            lblDescricao.Text = p.Descricao ?? "";
            // Restores the normal text color, because a previously shown folder without a record
            // left it red.
            lblDetalhes.Foreground = SystemColors.ControlTextBrush;
            // Empty fields show as a dash through Traco; Status is used as it stands.
            lblDetalhes.Text =
                "Status: " + p.Status +
                "\nCliente: " + Traco(p.Cliente) + "   ·   Coleção: " + Traco(p.Colecao) +
                "\nNumeração: " + Traco(projeto.Numeracao) + "   ·   Responsável: " + Traco(p.Responsavel) +
                "\nDesenho principal: " + DescreverDesenhoPrincipal(projeto) +
                "\nCriado por " + Traco(p.CriadoPor) + " em " + Traco(p.CriadoEm);
        }

        /// <summary>
        /// Replaces null, empty or whitespace values with an em dash.
        /// </summary>
        private static string Traco(string valor)
        {
            return string.IsNullOrWhiteSpace(valor) ? "—" : valor;
        }

        /// <summary>
        /// Gives a marked drawing's file name, with a warning when the file is missing, or else the
        /// name the rule would expect; any exception becomes a dash, so the record still displays.
        /// </summary>
        private string DescreverDesenhoPrincipal(ProjetoEncontrado projeto)
        {
            try
            {
                var caminho = DesenhoPrincipal.CaminhoDaFicha(projeto.Pasta, projeto.Projeto);
                if (caminho != null)
                {
                    return Path.GetFileName(caminho) + (File.Exists(caminho) ? "" : "  ⚠ não encontrado");
                }
                return "não marcado (pela regra: " + DesenhoPrincipal.NomeEsperado(_regraDoDesenho, projeto.Modelo, projeto.Projeto) + ")";
            }
            catch (Exception)
            {
                return "—";
            }
        }

        /// <summary>
        /// Disables the details panel and clears the labels and the file tree; the thumbnail panel
        /// is not touched here.
        /// </summary>
        private void LimparDetalhes()
        {
            grdDetalhes.IsEnabled = false;
            lblModelo.Text = "Nenhum projeto selecionado";
            lblModelo.ToolTip = null;
            lblDescricao.Text = "";
            lblDetalhes.Text = "";
            trvArquivos.Items.Clear();
        }

        /// <summary>
        /// Builds a tree node whose header has an icon, the name, the size (files only) and an
        /// in-use marker; Tag keeps the item for ItemSelecionado and No_Expanded.
        /// </summary>
        private TreeViewItem CriarNo(ItemDoProjeto item)
        {
            // The extension is compared exactly against ".cdr" here and in every other .cdr check
            // in this window.
            var icone = item.EhPasta ? IconePasta : (item.Extensao == ".cdr" ? IconeDesenho : IconeArquivo);

            var cabecalho = new StackPanel { Orientation = Orientation.Horizontal };
            cabecalho.Children.Add(new TextBlock
            {
                Text = icone,
                FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
                Margin = new Thickness(0, 1, 6, 0),
                Foreground = item.EhPasta ? System.Windows.Media.Brushes.Goldenrod : System.Windows.Media.Brushes.SteelBlue
            });
            cabecalho.Children.Add(new TextBlock { Text = item.Nome });

            if (!item.EhPasta)
            {
                cabecalho.Children.Add(new TextBlock
                {
                    Text = "   " + item.TamanhoTexto,
                    Opacity = 0.5
                });
            }

            // EmUsoPor is filled only by MarcarEmUso, and only for .cdr files that other users
            // have open.
            if (item.EmUsoPor != null)
            {
                cabecalho.Children.Add(new TextBlock
                {
                    Text = "   🔒 " + item.EmUsoPor,
                    Foreground = System.Windows.Media.Brushes.Firebrick,
                    ToolTip = "Aberto por outra pessoa - abrir também pode fazer um sobrescrever o trabalho do outro"
                });
            }

            // Files get the modification time in the tooltip as dd/MM/yyyy HH:mm; folders show
            // only the path.
            var no = new TreeViewItem
            {
                Header = cabecalho,
                Tag = item,
                ToolTip = item.EhPasta ? item.Caminho : item.Caminho + "\nModificado em " + item.ModificadoEm.ToString("dd/MM/yyyy HH:mm")
            };

            if (item.EhPasta)
            {
                // Placeholder pra aparecer o triângulo de expandir; os filhos vêm quando o nó abre (pasta 
                // pode ter centenas de versões salvas na rede - ler tudo de uma vez seria lento)
                no.Items.Add(new TreeViewItem { Header = "Carregando...", IsEnabled = false });
                // Each folder node gets its own subscription, which No_Expanded removes on first
                // use.
                no.Expanded += No_Expanded;
            }

            return no;
        }

        /// <summary>
        /// Loads a folder's children the first time the node is expanded, replacing the
        /// placeholder.
        /// </summary>
        private async void No_Expanded(object sender, RoutedEventArgs e)
        {
            var no = sender as TreeViewItem;
            if (no == null || e.OriginalSource != no)
            {
                return; // o Expanded de uma subpasta também chega aqui
            }
            // Placeholder nodes have no Tag, so they are ignored.
            var item = no.Tag as ItemDoProjeto;
            if (item == null)
            {
                return;
            }

            // Unsubscribing before the await means the read runs once per node; collapsing and
            // reopening does not re-read, and an error node stays until the tree is rebuilt.
            no.Expanded -= No_Expanded;
            try
            {
                // Listing and in-use marking run off the UI thread, as for the top level.
                var filhos = await Task.Run(() => MarcarEmUso(_projetos.ListarItens(item.Caminho)));
                // Clears the "Carregando..." placeholder added by CriarNo.
                no.Items.Clear();
                foreach (var filho in filhos)
                {
                    no.Items.Add(CriarNo(filho));
                }
                if (filhos.Count == 0)
                {
                    no.Items.Add(new TreeViewItem { Header = "(vazia)", IsEnabled = false });
                }
            }
            catch (Exception ex)
            {
                no.Items.Clear();
                no.Items.Add(new TreeViewItem { Header = "Erro: " + ex.Message, IsEnabled = false });
            }
        }

        // Miniatura do arquivo selecionado

        private async void trvArquivos_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Shows a preview for the selected file and hides the panel for folders, placeholders
            // and items without a path.
            var item = ItemSelecionado();
            if (item == null || item.EhPasta || string.IsNullOrEmpty(item.Caminho))
            {
                brdMiniatura.Visibility = Visibility.Collapsed;
                imgMiniatura.Source = null;
                return;
            }

            brdMiniatura.Visibility = Visibility.Visible;
            // The old image is cleared immediately, so the previous file's picture is never shown
            // under the new caption.
            imgMiniatura.Source = null;
            // The caption is built from the item before the await, so it does not depend on what
            // the selection is afterwards.
            var legenda = item.Nome + "  ·  " + item.TamanhoTexto + "  ·  " + item.ModificadoEm.ToString("dd/MM/yyyy HH:mm");
            txtMiniatura.Text = "Carregando a miniatura...";

            MiniaturaDeArquivo.Resultado resultado;
            try
            {
                // Exceptions are turned into a Resultado carrying only Aviso, so success and
                // failure share the display code below.
                resultado = await MiniaturaDeArquivo.ObterAsync(item.Caminho, TamanhoDaMiniaturaPx);
            }
            catch (Exception ex)
            {
                resultado = new MiniaturaDeArquivo.Resultado { Aviso = ex.Message };
            }

            if (ItemSelecionado() != item)
            {
                return; // a seleção já mudou
            }

            // With an image the caption shows alone; without one the image is collapsed and the
            // Aviso text is added under the caption.
            imgMiniatura.Source = resultado.Imagem;
            imgMiniatura.Visibility = resultado.Imagem != null ? Visibility.Visible : Visibility.Collapsed;
            txtMiniatura.Text = resultado.Imagem != null ? legenda : legenda + "\n" + resultado.Aviso;
        }

        /// <summary>
        /// Null when nothing is selected or the selected node is a placeholder, because
        /// placeholders have no Tag.
        /// </summary>
        private ItemDoProjeto ItemSelecionado()
        {
            return (trvArquivos.SelectedItem as TreeViewItem)?.Tag as ItemDoProjeto;
        }

        /// <summary>
        /// Double-click opens files; on a folder the event stays unhandled and the normal expand or
        /// collapse happens.
        /// </summary>
        private void trvArquivos_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var item = ItemSelecionado();
            if (item != null && !item.EhPasta)
            {
                e.Handled = true; // não vira a expansão da pasta, abre o arquivo
                AbrirArquivo(item);
            }
        }

        /// <summary>
        /// Open button: asks for a selection when there is none, opens folders in Explorer and
        /// hands files to AbrirArquivo.
        /// </summary>
        private void btnAbrir_Click(object sender, RoutedEventArgs e)
        {
            var item = ItemSelecionado();
            if (item == null)
            {
                Mensagem.Show(this, "Selecione um arquivo na lista de arquivos do projeto.", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (item.EhPasta)
            {
                AbrirNoExplorer(item.Caminho, false);
                return;
            }
            AbrirArquivo(item);
        }

        /// <summary>
        /// .cdr files go to the document service, when there is one, after the in-use confirmation,
        /// and then this window closes; any other file, or .cdr without the service, goes to the
        /// shell association.
        /// </summary>
        private void AbrirArquivo(ItemDoProjeto item)
        {
            try
            {
                // .cdr abre no Corel; o resto vai pro aplicativo padrão do Windows
                if (item.Extensao == ".cdr" && _documentos != null)
                {
                    // Declining the warning about other users cancels the open.
                    if (!ConfirmarAbrirArquivoEmUso(item.Caminho))
                    {
                        return;
                    }
                    _documentos.AbrirDocumento(item.Caminho);
                    Close();
                    return;
                }

                // UseShellExecute makes the path open with its associated program; clearing
                // Topmost lets that program's window come above this one.
                Process.Start(new ProcessStartInfo(item.Caminho) { UseShellExecute = true });
                Topmost = false;
            }
            catch (Exception ex)
            {
                Mensagem.Erro(this, "Não foi possível abrir o arquivo.", ex, null, "BridaRix");
            }
        }

        /// <summary>
        /// Sets EmUsoPor on the .cdr files of the list in place and returns that same list; with
        /// two other users it reads "A; B", built from each Descricao(). Without the service the
        /// list is returned unchanged.
        /// </summary>
        private IList<ItemDoProjeto> MarcarEmUso(IList<ItemDoProjeto> itens)
        {
            if (_emUso == null)
            {
                return itens;
            }
            foreach (var item in itens.Where(i => !i.EhPasta && i.Extensao == ".cdr"))
            {
                var outros = _emUso.ObterOutrosUsuarios(item.Caminho);
                if (outros.Count > 0)
                {
                    item.EmUsoPor = string.Join("; ", outros.Select(o => o.Descricao()));
                }
            }
            return itens;
        }

        /// <summary>
        /// True when there is no service or nobody else has the file open; otherwise the user's Yes
        /// or No decides.
        /// </summary>
        private bool ConfirmarAbrirArquivoEmUso(string caminho)
        {
            if (_emUso == null)
            {
                return true;
            }
            var outros = _emUso.ObterOutrosUsuarios(caminho);
            if (outros.Count == 0)
            {
                return true;
            }
            var quem = string.Join("\n", outros.Select(o => "  • " + o.Descricao()));
            return Mensagem.Show(this,
                "Este arquivo está aberto em outro computador:\n\n" + quem +
                "\n\nSe os dois salvarem, o último a salvar substitui o trabalho do outro.\n\nAbrir mesmo assim?",
                "BridaRix - Arquivo em uso", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
        }

        /// <summary>
        /// With a tree item selected, Explorer opens that folder or highlights that file; otherwise
        /// it opens the project folder, and with nothing selected nothing happens.
        /// </summary>
        private void btnAbrirPasta_Click(object sender, RoutedEventArgs e)
        {
            var item = ItemSelecionado();
            var projeto = lstProjetos.SelectedItem as ProjetoEncontrado;

            if (item != null)
            {
                // Com arquivo selecionado, o Explorer abre na pasta dele já com o arquivo destacado
                AbrirNoExplorer(item.Caminho, !item.EhPasta);
            }
            else if (projeto != null)
            {
                AbrirNoExplorer(projeto.Pasta, false);
            }
        }

        /// <summary>
        /// With selecionar, Explorer gets "/select,\"path\"" and opens the parent folder with the
        /// file highlighted; otherwise it opens the quoted path itself. The quotes keep paths with
        /// spaces whole.
        /// </summary>
        private void AbrirNoExplorer(string caminho, bool selecionar)
        {
            try
            {
                var args = selecionar ? "/select,\"" + caminho + "\"" : "\"" + caminho + "\"";
                Process.Start("explorer.exe", args);
                // Clears Topmost so the Explorer window can come to the front.
                Topmost = false;
            }
            catch (Exception ex)
            {
                Mensagem.Erro(this, "Não foi possível abrir o Explorer.", ex, null, "BridaRix");
            }
        }

        // ------------------------------------------------------------------------------------
        // Desenho principal da ficha
        // ------------------------------------------------------------------------------------

        private void btnEditarFicha_Click(object sender, RoutedEventArgs e)
        {
            EditarFicha();
        }

        /// <summary>
        /// Opens the record editor for the selected project; a non-null result reloads the list and
        /// selects the folder the editor returns.
        /// </summary>
        private void EditarFicha()
        {
            var projeto = lstProjetos.SelectedItem as ProjetoEncontrado;
            if (projeto == null)
            {
                return;
            }

            var salvo = FrmFichaDoProjeto.Editar(this, _projetos, _diretorio, projeto.Pasta, _todos);
            if (salvo != null)
            {
                CarregarProjetos(salvo.Pasta);
            }
        }

        /// <summary>
        /// Marks the main drawing in the record. The candidate is the selected .cdr, else
        /// DesenhoPrincipal.Localizar, else the only .cdr in the modelling folder. Saved versions
        /// are refused, the file may be renamed to the rule's name, and the record is re-read
        /// before saving the path and logging an event.
        /// </summary>
        private void btnDesenhoPrincipal_Click(object sender, RoutedEventArgs e)
        {
            var projeto = lstProjetos.SelectedItem as ProjetoEncontrado;
            if (projeto == null)
            {
                return;
            }
            if (projeto.Projeto == null)
            {
                Mensagem.Show(this, "Este projeto ainda não tem ficha. Crie a ficha em \"Ficha...\" primeiro.", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            string pastaDeModelagem = null;
            try
            {
                // If the modelling folder cannot be obtained it stays null; Localizar then runs
                // without it and the list of drawings is empty.
                pastaDeModelagem = _projetos.ObterPastaDeModelagem(projeto.Pasta);
            }
            catch (Exception)
            {
                // sem pasta de modelagem ainda
            }

            // O próprio arquivo selecionado na lista passa na frente da busca - se foi selecionado o desenho
            // errado, o botão pode resolver direto o correto
            var selecionado = ItemSelecionado();
            var escolhido = selecionado != null && !selecionado.EhPasta && selecionado.Extensao == ".cdr" ? selecionado.Caminho : null;

            if (escolhido == null)
            {
                var encontrado = DesenhoPrincipal.Localizar(projeto.Pasta, pastaDeModelagem, projeto.Projeto, projeto.Modelo, _regraDoDesenho);
                // Drawings are listed only when the modelling folder exists. With three .cdr files
                // there and no Localizar match, the user is told there are 3 and asked to pick
                // one, and nothing changes.
                var desenhos = !string.IsNullOrEmpty(pastaDeModelagem) && Directory.Exists(pastaDeModelagem) ? Directory.GetFiles(pastaDeModelagem, "*.cdr") : new string[0];

                if (encontrado != null)
                {
                    escolhido = encontrado;
                }
                else if (desenhos.Length == 1)
                {
                    escolhido = desenhos[0];
                }
                else
                {
                    // Nenhum desenho, ou mais de um sem saber qual é - o usuário escolhe na lista
                    Mensagem.Show(this,
                        (desenhos.Length == 0
                            ? "Não há nenhum .cdr na pasta de desenhos do projeto.\n\n"
                            : "A pasta de desenhos tem " + desenhos.Length + " arquivos .cdr.\n\n") +
                        "Selecione na lista de arquivos (abaixo da ficha) o .cdr que é o desenho principal do modelo e clique em \"Desenho principal...\" de novo.",
                        "BridaRix", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
            }

            // Refuses any path with a _Versoes folder segment (case ignored), such as
            // ...\_Versoes\X_v2.cdr, before any rename or save.
            if (escolhido.IndexOf(Path.DirectorySeparatorChar + "_Versoes" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                Mensagem.Show(this, "Este arquivo é uma VERSÃO salva (_Versoes). Escolha o desenho de trabalho do modelo.", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var nomeEsperado = DesenhoPrincipal.NomeEsperado(_regraDoDesenho, projeto.Modelo, projeto.Projeto);
            var destino = escolhido;
            var atual = Path.GetFileName(escolhido);
            var foiRenomeado = false;

            // The compare ignores case, so a file whose name differs only in letter case is taken
            // as already correct and no rename is offered.
            if (!string.Equals(atual, nomeEsperado, StringComparison.OrdinalIgnoreCase))
            {
                var resposta = Mensagem.Show(this,
                    "Desenho principal do modelo " + projeto.Modelo + ":\n  " + atual +
                    "\n\nRenomear para \"" + nomeEsperado + "\" (regra da configuração: " + _regraDoDesenho + ")?" +
                    "\n\nSim - renomeia e marca como desenho principal" +
                    "\nNão - só marca como desenho principal, sem renomear" +
                    "\nCancelar - não muda nada",
                    "BridaRix - Desenho principal", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);

                if (resposta == MessageBoxResult.Cancel)
                {
                    return;
                }
                // Only Yes renames; No keeps destino equal to the chosen path and goes straight to
                // saving.
                if (resposta == MessageBoxResult.Yes)
                {
                    // The new name stays in the same directory as the chosen file.
                    destino = Path.Combine(Path.GetDirectoryName(escolhido), nomeEsperado);

                    // Arquivo aberto (aqui ou em outro computador) ou nome já ocupado: pede pra resolver
                    // antes, em vez de renomear no escuro
                    var emBrio = ImpedimentoParaRenomear(escolhido, destino);
                    // The first blocking reason found stops the whole action; the file is not
                    // renamed and the record is not touched.
                    if (emBrio != null)
                    {
                        Mensagem.Show(this, emBrio, "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    try
                    {
                        // foiRenomeado is set only after a successful move, so the messages below
                        // say "renomeado" only when it really happened.
                        File.Move(escolhido, destino);
                        foiRenomeado = true;
                    }
                    catch (Exception ex)
                    {
                        Mensagem.Erro(this, "Não foi possível renomear.", ex, null, "BridaRix");
                        return;
                    }
                }
            }

            try
            {
                // Relê a ficha e grava - nunca reescreve com base no que estava na tela há um minuto
                // (alguém pode ter editado a ficha por outro caminho neste intervalo)
                DateTime lidoEm;
                // The record's read time comes back in lidoEm and is passed to SalvarFicha
                // together with the freshly read record.
                var projetoEncontrado = _projetos.LerProjeto(projeto.Pasta, out lidoEm);
                if (projetoEncontrado.Projeto == null)
                {
                    // A folder whose record can no longer be read goes to the catch below with the
                    // service's error text.
                    throw new InvalidOperationException(projetoEncontrado.Erro);
                }
                // destino is the new path after a rename, or the chosen path otherwise.
                projetoEncontrado.Projeto.DesenhoPrincipal = DesenhoPrincipal.ParaFicha(projeto.Pasta, destino);
                _projetos.SalvarFicha(projeto.Pasta, projetoEncontrado.Projeto, lidoEm, false);

                try
                {
                    _projetos.RegistrarEvento(projeto.Pasta, new EventoDoProjeto
                    {
                        Tipo = "DesenhoPrincipalDefinido",
                        Detalhe = foiRenomeado ? "Desenho principal: " + atual + " renomeado para " + Path.GetFileName(destino) : "Desenho principal: " + Path.GetFileName(destino),
                        De = foiRenomeado ? atual : null,
                        Para = Path.GetFileName(destino)
                    });
                }
                catch
                {
                    // o histórico é secundário - a ficha já foi gravada
                }
            }
            catch (Exception ex)
            {
                // A failure after the rename does not undo it; the message says the file already
                // has its new name so the user can retry marking it.
                Mensagem.Show(this,
                    (foiRenomeado ? "O arquivo foi renomeado para " + Path.GetFileName(destino) + ", mas " : "") +
                    "não foi possível gravar o desenho principal na ficha:\n" + ex.Message + "\n\nTente de novo.",
                    "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                // Reloads even on failure, so the tree shows the new file name.
                CarregarProjetos(projeto.Pasta);
                return;
            }

            // Reloads first, so the record behind the confirmation already shows the new main
            // drawing.
            CarregarProjetos(projeto.Pasta);
            Mensagem.Show(this,
                "Desenho principal do modelo " + projeto.Modelo + ": " + Path.GetFileName(destino) +
                (foiRenomeado ? " (era " + atual + ")" : "") + "." +
                "\n\nÉ este o arquivo que o \"Abrir modelo no Corel\" da conferência de consumo abre." +
                (foiRenomeado ? "\n\nAs versões já salvas em _Versoes continuam com o nome antigo." : ""),
                "BridaRix", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>Devolve o motivo do impedimento de renomear, ou nulo quando dá.</summary>
        private string ImpedimentoParaRenomear(string arquivo, string destino)
        {
            // Checks run in order, and the first hit is returned: target name already taken, file
            // open in the local document service, file open by other users.
            if (File.Exists(destino))
            {
                return "Já existe um arquivo \"" + Path.GetFileName(destino) + "\" nesta pasta. Renomeie ou remova o outro antes.";
            }

            var abertos = _documentos?.ListarDocumentosAbertos();
            // Paths are compared after GetFullPath and ignoring case; empty entries from the
            // document service are skipped.
            if (abertos != null && abertos.Any(d => !string.IsNullOrEmpty(d) && string.Equals(Path.GetFullPath(d), Path.GetFullPath(arquivo), StringComparison.OrdinalIgnoreCase)))
            {
                return "O desenho está aberto no CorelDRAW. Salve e feche o desenho e tente de novo - não dá para renomear um arquivo aberto.";
            }

            // Without an in-use service this check is skipped and renaming may proceed.
            var outros = _emUso?.ObterOutrosUsuarios(arquivo);
            if (outros != null && outros.Count > 0)
            {
                return "O desenho está aberto em outro computador:\n" + string.Join("\n", outros.Select(o => "  • " + o.Descricao())) +
                    "\n\nPeça para fechar e tente de novo.";
            }

            return null;
        }

        // ------------------------------------------------------------------------------------
        // EXCLUIR - vai pra lixeira, não tem apagar de verdade
        // ------------------------------------------------------------------------------------

        private async void btnExcluir_Click(object sender, RoutedEventArgs e)
        {
            // Moves the whole selected project folder to the trash after checking for open
            // drawings and asking for confirmation.
            var projeto = lstProjetos.SelectedItem as ProjetoEncontrado;
            if (projeto == null)
            {
                return;
            }

            // Desenhos do projeto abertos no Corel impedem a exclusão
            var abertos = new List<string>();
            // If the open-document list cannot be read, the deletion goes on without this check.
            try
            {
                if (_documentos != null)
                {
                    // Only documents inside the project folder count; see EstaDentroDe.
                    abertos = _documentos.ListarDocumentosAbertos()
                        .Where(c => !string.IsNullOrEmpty(c) && EstaDentroDe(c, projeto.Pasta))
                        .ToList();
                }
            }
            catch
            {
                // sem acesso ao Corel, segue sem essa verificação
            }

            if (abertos.Count > 0)
            {
                Mensagem.Show(this,
                    "Feche no Corel os desenhos deste projeto antes de excluir:\n\n" + string.Join("\n", abertos.Select(Path.GetFileName)),
                    "BridaRix", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var descricao = string.IsNullOrWhiteSpace(projeto.Descricao) ? "" : "\n" + projeto.Descricao;
            // No is the default button, so pressing Enter does not delete.
            var resposta = Mensagem.Show(this,
                "EXCLUIR O PROJETO INTEIRO \"" + projeto.Modelo + "\" (não é só o arquivo selecionado)?" + descricao +
                "\n\nA pasta inteira (desenhos, versões, mapas, cortes e relatórios) sai da lista de projetos para TODOS os usuários." +
                "\nDá para restaurar em \"Lixeira...\" enquanto ninguém apagar de vez.",
                "Excluir projeto", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);

            if (resposta != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                // The wait cursor is reset in finally, on success and on failure.
                Mouse.OverrideCursor = Cursors.Wait;
                txtRodape.Text = "Movendo \"" + projeto.Modelo + "\" para a lixeira...";
                // The move runs off the UI thread; the await returns here before the list is
                // touched.
                await Task.Run(() => _projetos.MoverParaLixeira(projeto.Pasta));
                txtRodape.Text = "\"" + projeto.Modelo + "\" movido para a lixeira.";
            }
            catch (Exception ex)
            {
                // On failure the method returns without reloading, so the project stays listed and
                // selected.
                txtRodape.Text = "";
                Mensagem.Show(this, ex.Message, "Excluir projeto", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }

            // Clearing the selection first makes CarregarProjetos(null) find no folder to
            // reselect, since the deleted project is gone.
            lstProjetos.SelectedItem = null;
            CarregarProjetos(null);
        }

        private void btnLixeira_Click(object sender, RoutedEventArgs e)
        {
            // The callback given to NavegadorDeJanelas.Abrir reloads the list selecting
            // janela.UltimoRestaurado; a null value keeps the current selection.
            var janela = new FrmLixeiraDeProjetos(_projetos);
            NavegadorDeJanelas.Abrir(janela, this, () => CarregarProjetos(janela.UltimoRestaurado));
        }

        /// <summary>
        /// True only for paths strictly below the folder. The separator added after the trimmed
        /// base stops "P\Mod1" from matching "P\Mod10\a.cdr", trailing slashes on the folder are
        /// tolerated, and invalid paths give false.
        /// </summary>
        private static bool EstaDentroDe(string caminho, string pasta)
        {
            try
            {
                var arquivo = Path.GetFullPath(caminho);
                var base_ = Path.GetFullPath(pasta).TrimEnd('\\', '/');
                return arquivo.StartsWith(base_ + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }
    }
}
