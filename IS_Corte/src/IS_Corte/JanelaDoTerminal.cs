/*
 * Runs a cutting terminal: it asks FilaDeCorteService for the queue of the chosen machine, lets
 * the operator pick a row by clicking it or by scanning a QR code into the text box, and passes
 * start, cancel, mark-as-cut, undo and machine-change requests for that row back to the service.
 * Each of these requests goes through Executar, which catches any exception, rebuilds the queue
 * with Atualizar and then shows the outcome in the status line, green or red. The machine choice
 * and the full-screen flag live in ConfiguracaoDoTerminal and are saved as soon as they change.
 * Only the last mark-as-cut made in this window can be undone, because it is held in two fields
 * that are cleared after the undo.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BridaRix;
using BridaRix.Application;
using BridaRix.Domain.Consumo;

namespace IS_Corte
{
    /// <summary>
    /// Janela do terminal de corte: a fila da máquina escolhida (os arquivos de corte dos mapas
    /// pendentes), a busca pelo QR Code lido na máquina, o início do corte (abre o arquivo no
    /// programa da máquina), a baixa e o seu desfazer, a troca de máquina e a pasta da empresa.
    /// </summary>
    public class JanelaDoTerminal : Window
    {
        /// <summary>
        /// Read once, when the window is built; the machine, its cutting program and the
        /// full-screen flag all come from this object.
        /// </summary>
        private readonly ConfiguracaoDoTerminal _config = ConfiguracaoDoTerminal.Ler();
        private readonly DiretorioDeTrabalhoService _diretorio = new DiretorioDeTrabalhoService();
        private readonly FilaDeCorteService _fila;

        private readonly ComboBox _cmbMaquina = new ComboBox { MinWidth = 140, Margin = new Thickness(8, 0, 16, 0) };
        private readonly TextBox _txtQr = new TextBox { MinWidth = 320, Padding = new Thickness(6) };
        private readonly ListView _lstFila = new ListView();
        private readonly TextBlock _lblSituacao = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        /// <summary>
        /// AcharPeloQr searches only this list, so a scan finds only what was in the queue at the
        /// last Atualizar.
        /// </summary>
        private List<ItemDaFilaDeCorte> _itens = new List<ItemDaFilaDeCorte>();

        // a última baixa dada neste terminal, para o "Desfazer baixa"
        private string _baixaArquivoDoMapa, _baixaNomeDoArquivo;

        public JanelaDoTerminal()
        {
            // Built here, not in a field initializer, because it needs _diretorio; field
            // initializers have already run when the constructor body starts.
            _fila = new FilaDeCorteService(_diretorio);
            Title = "IS Corte";
            Icon = Programa.Icone;
            Width = 1100;
            Height = 720;
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
            FontSize = 16;

            DockPanel root = new DockPanel { Margin = new Thickness(16) };

            StackPanel topo = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
            topo.Children.Add(new TextBlock { Text = "Máquina:", VerticalAlignment = VerticalAlignment.Center });
            foreach (string maquina in MaquinasDeCorte.Todas) _cmbMaquina.Items.Add(maquina);
            // If the saved machine does not normalize to a known one, the first machine in the
            // list is used. This runs before the SelectionChanged handler is attached, so the
            // initial choice neither saves the config nor loads the queue; the first load comes
            // from Loaded.
            _cmbMaquina.SelectedItem = MaquinasDeCorte.Normalizar(_config.Maquina) ?? MaquinasDeCorte.Todas[0];
            _cmbMaquina.SelectionChanged += (s, e) =>
            {
                _config.Maquina = _cmbMaquina.SelectedItem as string;
                _config.Gravar();
                Atualizar();
            };
            topo.Children.Add(_cmbMaquina);
            topo.Children.Add(new TextBlock { Text = "QR Code:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
            // The scan is searched when Enter arrives in the box, so the search runs once per scan
            // rather than on every typed character.
            _txtQr.KeyDown += (s, e) => { if (e.Key == Key.Enter) AcharPeloQr(); };
            topo.Children.Add(_txtQr);
            DockPanel.SetDock(topo, Dock.Top);
            root.Children.Add(topo);

            WrapPanel botoes = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
            botoes.Children.Add(Botao("Iniciar corte", IniciarCorte));
            botoes.Children.Add(Botao("Cancelar início", CancelarInicio));
            botoes.Children.Add(Botao("Cortado (baixa)", Baixar));
            botoes.Children.Add(Botao("Desfazer baixa", DesfazerBaixa));
            botoes.Children.Add(Botao("Trocar de máquina", TrocarMaquina));
            botoes.Children.Add(Botao("Atualizar", Atualizar));
            botoes.Children.Add(Botao("Tela cheia", AlternarTelaCheia));
            botoes.Children.Add(Botao("Pasta da empresa…", EscolherPasta));
            StackPanel rodape = new StackPanel();
            rodape.Children.Add(botoes);
            rodape.Children.Add(_lblSituacao);
            DockPanel.SetDock(rodape, Dock.Bottom);
            root.Children.Add(rodape);

            GridView colunas = new GridView();
            colunas.Columns.Add(Coluna("Mapa", "Mapa", 150));
            colunas.Columns.Add(Coluna("Modelo", "Modelo", 160));
            colunas.Columns.Add(Coluna("Pares", "Pares", 70));
            colunas.Columns.Add(Coluna("Material", "Material", 220));
            colunas.Columns.Add(Coluna("Camadas", "Camadas", 90));
            colunas.Columns.Add(Coluna("Arquivo", "NomeDoArquivo", 260));
            colunas.Columns.Add(Coluna("Iniciado em", "IniciadoEm", 160));
            _lstFila.View = colunas;
            // Double-clicking a row follows the same path as the "Iniciar corte" button.
            _lstFila.MouseDoubleClick += (s, e) => IniciarCorte();
            root.Children.Add(_lstFila);

            Content = root;
            // Applies the saved full-screen state before the window is shown.
            AplicarTelaCheia();
            // The first queue load waits for Loaded; focus then goes to the QR box so a scan can
            // be read at once.
            Loaded += (s, e) => { Atualizar(); _txtQr.Focus(); };
        }

        private Button Botao(string texto, Action acao)
        {
            Button b = new Button { Content = texto, Padding = new Thickness(16, 8, 16, 8), Margin = new Thickness(0, 0, 8, 6) };
            // The focus goes back to the QR box, so the next scan (and its Enter) is not typed into the button.
            b.Click += (s, e) => { acao(); _txtQr.Focus(); };
            return b;
        }

        private static GridViewColumn Coluna(string titulo, string caminho, double largura)
        {
            return new GridViewColumn { Header = titulo, Width = largura, DisplayMemberBinding = new System.Windows.Data.Binding(caminho) };
        }

        private string Maquina { get { return _cmbMaquina.SelectedItem as string; } }

        /// <summary>
        /// Reading this property has a side effect: with no row selected it writes a red prompt to
        /// the status line, so callers only need to return on null.
        /// </summary>
        private ItemDaFilaDeCorte Selecionado
        {
            get
            {
                ItemDaFilaDeCorte item = _lstFila.SelectedItem as ItemDaFilaDeCorte;
                if (item == null) Situacao("Escolha um arquivo da fila (ou leia o QR Code).", false);
                return item;
            }
        }

        private void Atualizar()
        {
            try
            {
                List<string> avisos;
                // Warnings do not hide the list, but any warning turns the status line red.
                _itens = _fila.Montar(Maquina, out avisos);
                _lstFila.ItemsSource = _itens;
                Situacao(_itens.Count + " arquivo(s) na fila da máquina " + Maquina + "."
                    + (avisos.Count > 0 ? "\n" + string.Join("\n", avisos) : ""), avisos.Count == 0);
            }
            catch (Exception erro)
            {
                // On failure the list is emptied so no row from an older load can still be acted
                // on.
                _itens = new List<ItemDaFilaDeCorte>();
                _lstFila.ItemsSource = _itens;
                Situacao(erro.Message, false);
            }
        }

        private void AcharPeloQr()
        {
            ItemDaFilaDeCorte item = FilaDeCorteService.AcharPeloQr(_itens, _txtQr.Text);
            // The box is cleared whether or not a match is found, so the next scan starts from an
            // empty box.
            _txtQr.Clear();
            if (item == null) { Situacao("Nenhum arquivo da fila corresponde ao QR Code lido.", false); return; }
            _lstFila.SelectedItem = item;
            _lstFila.ScrollIntoView(item);
            Situacao(item.NomeDoArquivo + " (mapa " + item.Mapa + ").", true);
        }

        private void IniciarCorte()
        {
            ItemDaFilaDeCorte item = Selecionado;
            if (item == null) return;
            Executar(() =>
            {
                string iniciadoEm;
                // Returns false when the file was already started, with iniciadoEm holding that
                // earlier start; the file is opened on this PC in both cases.
                bool marcado = _fila.IniciarCorte(item.ArquivoDoMapa, item.NomeDoArquivo, out iniciadoEm);
                string aviso = marcado ? "Corte iniciado: " + item.NomeDoArquivo + "." : item.NomeDoArquivo + " já estava iniciado (" + iniciadoEm + ").";
                // With no local path, the start is still recorded but nothing is opened.
                if (string.IsNullOrEmpty(item.CaminhoNoPc)) return aviso + " O arquivo não foi encontrado neste PC.";
                string programa = _config.ProgramaDa(Maquina);
                // A program configured for the machine gets the path in quotes as one argument, so
                // spaces in the path survive; otherwise the shell opens the file with its
                // associated program.
                if (programa != null) Process.Start(programa, "\"" + item.CaminhoNoPc + "\"");
                else Process.Start(new ProcessStartInfo(item.CaminhoNoPc) { UseShellExecute = true });
                return aviso;
            });
        }

        private void CancelarInicio()
        {
            ItemDaFilaDeCorte item = Selecionado;
            if (item == null) return;
            Executar(() => { _fila.CancelarInicio(item.ArquivoDoMapa, item.NomeDoArquivo); return "Início cancelado: " + item.NomeDoArquivo + "."; });
        }

        private void Baixar()
        {
            ItemDaFilaDeCorte item = Selecionado;
            if (item == null) return;
            Executar(() =>
            {
                ResultadoDaBaixa r = _fila.Baixar(item.ArquivoDoMapa, item.NomeDoArquivo, item.SegundosEstimados);
                // The undo target is recorded only after Baixar returns; if it throws, the
                // previous target is kept.
                _baixaArquivoDoMapa = item.ArquivoDoMapa;
                _baixaNomeDoArquivo = item.NomeDoArquivo;
                return "Baixa de " + r.NomeDoArquivo + ": " + r.CortadosDoMapa + " de " + r.ArquivosDoMapa + " arquivos do mapa " + r.Mapa
                    + (r.MapaCompleto ? " (mapa cortado)" : "") + "." + (r.Avisos.Count > 0 ? "\n" + string.Join("\n", r.Avisos) : "");
            });
        }

        private void DesfazerBaixa()
        {
            // A null name means no mark-as-cut was made in this window, or the last one was
            // already undone.
            if (_baixaNomeDoArquivo == null) { Situacao("Nenhuma baixa dada neste terminal para desfazer.", false); return; }
            Executar(() =>
            {
                _fila.DesfazerBaixa(_baixaArquivoDoMapa, _baixaNomeDoArquivo);
                string nome = _baixaNomeDoArquivo;
                // Cleared only after a successful undo, so a second click reports there is nothing
                // to undo; if DesfazerBaixa throws, the fields stay and the undo can be retried.
                _baixaArquivoDoMapa = _baixaNomeDoArquivo = null;
                return "Baixa desfeita: " + nome + " voltou para a fila.";
            });
        }

        private void TrocarMaquina()
        {
            ItemDaFilaDeCorte item = Selecionado;
            if (item == null) return;
            // Takes the first machine that differs from the item's; with machines A and B and the
            // item on A, the target is B. If no other machine exists, the machine selected in the
            // list is used.
            string outra = MaquinasDeCorte.Todas.FirstOrDefault(m => m != item.Maquina) ?? Maquina;
            if (MessageBox.Show(this, "Mandar " + item.NomeDoArquivo + " para a máquina " + outra + "?", Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            Executar(() =>
            {
                List<string> avisos = _fila.TrocarMaquina(item.ArquivoDoMapa, item.NomeDoArquivo, outra);
                return item.NomeDoArquivo + " foi para a máquina " + outra + "." + (avisos.Count > 0 ? "\n" + string.Join("\n", avisos) : "");
            });
        }

        private void AlternarTelaCheia()
        {
            _config.TelaCheia = !_config.TelaCheia;
            _config.Gravar();
            AplicarTelaCheia();
        }

        private void AplicarTelaCheia()
        {
            WindowStyle = _config.TelaCheia ? WindowStyle.None : WindowStyle.SingleBorderWindow;
            WindowState = _config.TelaCheia ? WindowState.Maximized : WindowState.Normal;
        }

        private void EscolherPasta()
        {
            JanelaDaPasta janela = new JanelaDaPasta(_diretorio.ObterCaminho()) { Owner = this };
            if (janela.ShowDialog() != true) return;
            // The new path is set before the refresh that Executar runs next.
            Executar(() => { _diretorio.DefinirCaminho(janela.Caminho); return "Pasta da empresa: " + janela.Caminho + "."; });
        }

        /// <summary>Faz a ação, mostra o que ela devolveu (ou o erro) e atualiza a fila.</summary>
        private void Executar(Func<string> acao)
        {
            string texto = null;
            bool bom = true;
            try { texto = acao(); }
            catch (Exception erro) { texto = erro.Message; bom = false; }
            // Atualizar writes its own status text, so the action's message is set after it to
            // stay visible.
            Atualizar();
            Situacao(texto, bom);
        }

        private void Situacao(string texto, bool bom)
        {
            _lblSituacao.Text = texto;
            // Green marks success and red marks an error or something the operator must act on.
            _lblSituacao.Foreground = bom ? System.Windows.Media.Brushes.ForestGreen : System.Windows.Media.Brushes.Firebrick;
        }
    }
}
