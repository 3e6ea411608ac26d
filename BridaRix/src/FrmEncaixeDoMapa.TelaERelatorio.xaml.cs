/*
 * Builds the window entirely in code, with no XAML. Four numbered step cards sit on the left
 * (materials and assembly, nesting calculation, cut files, report), a map heading and progress
 * area sit around them, and on the right are the preview, the comparison panel, the result grid
 * and a thumbnail panel, with every handler attached as each control is created. The rest of the
 * file runs after a nesting exists: it reapplies saved parameters from history, writes the layout
 * JSON and the cut-document path, and generates the PDF report. Report and cut-document paths are
 * stored on _mapa.Resultado and then persisted through TentarGravarMapa, with a project event
 * recorded. It also drives the elapsed-time label, which Window_Closing stops.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using BridaRix.Application;
using BridaRix.Domain.Consumo;
using BridaRix.Domain.Projetos;

namespace BridaRix
{
    public partial class FrmEncaixeDoMapa : Window
    {
        /// <summary>
        /// Every control below is assigned in InitializeComponent, so any method that touches them
        /// needs that call first. The circle, number and title fields of each card are filled
        /// through Cartao's out parameters.
        /// </summary>
        private Border cartao1;
        private Border circ1;
        private TextBlock num1;
        private TextBlock tit1;
        private ListBox lstMateriais;
        private Button btnSoAcimaDoPcp;
        private Button btnMarcarTodos;
        private Border pnlProntos;
        private ItemsControl lstProntos;
        private Border pnlSugestoes;
        private ItemsControl lstSugestoes;
        private Button btnRetalhos;
        private TextBlock txtRetalhos;
        private ComboBox cmbModoDeMontagem;
        private TextBlock txtExplicacaoDoModo;
        private WrapPanel pnlOpcoesDeGrupo;
        private ComboBox cmbOrdemDentroDoGrupo;
        private StackPanel pnlFolga;
        private TextBox txtFolgaEntreBlocos;
        private DockPanel pnlOrdemDosGrupos;
        private Button btnSubirGrupo;
        private Button btnDescerGrupo;
        private ListBox lstGrupos;
        private RadioButton rbPecasAMais;
        private RadioButton rbQuantidadeExata;
        private Border cartao2;
        private Border circ2;
        private TextBlock num2;
        private TextBlock tit2;
        private CheckBox chkPorFaca;
        private CheckBox chkPorMaterial;
        private ComboBox cmbTentativas;
        private ComboBoxItem itemTentativasPersonalizadas;
        private StackPanel pnlTentativasPersonalizadas;
        private TextBox txtTentativas;
        private CheckBox chkPararAcimaDoPcp;
        private CheckBox chkBuscaOtimizada;
        private TextBox txtTempoDaBusca;
        private CheckBox chkBuscaDoGravado;
        private CheckBox chkGerarAoTerminar;
        private Button btnCalcular;
        private TextBlock lblEstado2;
        private Border cartao3;
        private Border circ3;
        private TextBlock num3;
        private TextBlock tit3;
        private ComboBox cmbFiltroDeCorte;
        private ComboBox cmbMaquinaDeCorte;
        private Button btnGerarArquivos;
        private TextBlock lblEstado3;
        private Button btnGerarDocumento;
        private Border cartao4;
        private Border circ4;
        private TextBlock num4;
        private TextBlock tit4;
        private Button btnRelatorio;
        private Button btnHistorico;
        private Button btnDescartarEncaixe;
        private TextBlock lblMapa;
        private ProgressBar barraProgresso;
        private TextBlock txtTempo;
        private TextBlock txtProgresso;
        private Expander expPrevia;
        /// <summary>
        /// Nesting preview control, created in InitializeComponent and shown as the content of the
        /// expPrevia expander.
        /// </summary>
        private BrineZo.Presentation.PreviaDoEncaixe previa;
        private Border pnlComparacao;
        private TextBlock lblComparacao;
        private DataGrid dgComparacao;
        private DataGrid dgResultado;
        private Border painelMiniatura;
        private Button btnFecharMiniatura;
        private TextBlock lblTituloMiniatura;
        private Button btnTelaCheia;
        private Button btnOutraTentativa;
        private Button btnArquivoDoSelecionado;
        private TextBlock lblLegendaMiniatura;
        private Image imgMiniatura;
        private TextBox txtAvisos;
        private Button btnDiagnostico;
        private TextBlock txtRodape;

        /// <summary>Monta a janela: os quatro passos à esquerda, a prévia, a comparação, o resultado e a miniatura à direita.</summary>
        public void InitializeComponent()
        {
            Closing += Window_Closing;

            // Passo 1: materiais e montagem
            lstMateriais = new ListBox { MinHeight = 120 };
            btnSoAcimaDoPcp = new Button { Content = "Só acima do PCP", Margin = new Thickness(0, 0, 4, 0) };
            btnSoAcimaDoPcp.Click += btnSoAcimaDoPcp_Click;
            btnMarcarTodos = new Button { Content = "Marcar todos" };
            btnMarcarTodos.Click += btnMarcarTodos_Click;

            lstProntos = new ItemsControl { ItemTemplate = ModeloComBotao("Aproveitar", btnAproveitarPronto_Click) };
            pnlProntos = new Border { Margin = new Thickness(0, 4, 0, 0), Child = lstProntos };
            lstSugestoes = new ItemsControl { ItemTemplate = ModeloComBotao("Usar", btnUsarSugestao_Click) };
            pnlSugestoes = new Border { Margin = new Thickness(0, 4, 0, 0), Child = lstSugestoes };

            btnRetalhos = new Button { Content = "Retalhos...", Margin = new Thickness(0, 0, 4, 0) };
            btnRetalhos.Click += btnRetalhos_Click;
            txtRetalhos = new TextBlock { VerticalAlignment = VerticalAlignment.Center };

            cmbModoDeMontagem = new ComboBox { MinWidth = 160 };
            cmbModoDeMontagem.SelectionChanged += cmbModoDeMontagem_SelectionChanged;
            txtExplicacaoDoModo = new TextBlock { TextWrapping = TextWrapping.Wrap };

            cmbOrdemDentroDoGrupo = new ComboBox { MinWidth = 120, Margin = new Thickness(0, 0, 8, 0) };
            cmbOrdemDentroDoGrupo.SelectionChanged += cmbOrdemDentroDoGrupo_SelectionChanged;
            txtFolgaEntreBlocos = new TextBox { Width = 50 };
            pnlFolga = new StackPanel { Orientation = Orientation.Horizontal };
            pnlFolga.Children.Add(new TextBlock { Text = "Folga (mm): ", VerticalAlignment = VerticalAlignment.Center });
            pnlFolga.Children.Add(txtFolgaEntreBlocos);
            pnlOpcoesDeGrupo = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
            pnlOpcoesDeGrupo.Children.Add(cmbOrdemDentroDoGrupo);
            pnlOpcoesDeGrupo.Children.Add(pnlFolga);

            btnSubirGrupo = new Button { Content = "▲" };
            btnSubirGrupo.Click += btnSubirGrupo_Click;
            btnDescerGrupo = new Button { Content = "▼" };
            btnDescerGrupo.Click += btnDescerGrupo_Click;
            lstGrupos = new ListBox { MinHeight = 60 };
            var botoesDosGrupos = Coluna(btnSubirGrupo, btnDescerGrupo);
            DockPanel.SetDock(botoesDosGrupos, Dock.Right);
            pnlOrdemDosGrupos = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
            pnlOrdemDosGrupos.Children.Add(botoesDosGrupos);
            pnlOrdemDosGrupos.Children.Add(lstGrupos);

            rbPecasAMais = new RadioButton { Content = "Peças a mais", GroupName = "Quantidade", Margin = new Thickness(0, 0, 8, 0) };
            rbQuantidadeExata = new RadioButton { Content = "Quantidade exata", GroupName = "Quantidade" };

            cartao1 = Cartao("1", "Materiais", Coluna(
                lstMateriais,
                Linha(btnSoAcimaDoPcp, btnMarcarTodos),
                pnlProntos,
                pnlSugestoes,
                Linha(btnRetalhos, txtRetalhos),
                cmbModoDeMontagem,
                txtExplicacaoDoModo,
                pnlOpcoesDeGrupo,
                pnlOrdemDosGrupos,
                Linha(rbPecasAMais, rbQuantidadeExata)), out circ1, out num1, out tit1);

            // Passo 2: cálculo
            chkPorFaca = new CheckBox { Content = "Por faca" };
            chkPorMaterial = new CheckBox { Content = "Por material" };
            itemTentativasPersonalizadas = new ComboBoxItem { Content = "Personalizado" };
            cmbTentativas = new ComboBox { MinWidth = 120 };
            cmbTentativas.Items.Add(itemTentativasPersonalizadas);
            cmbTentativas.SelectionChanged += cmbTentativas_SelectionChanged;
            txtTentativas = new TextBox { Width = 60 };
            txtTentativas.PreviewTextInput += txtTentativas_PreviewTextInput;
            txtTentativas.AddHandler(DataObject.PastingEvent, new DataObjectPastingEventHandler(txtTentativas_Pasting));
            pnlTentativasPersonalizadas = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
            pnlTentativasPersonalizadas.Children.Add(new TextBlock { Text = "Tentativas: ", VerticalAlignment = VerticalAlignment.Center });
            pnlTentativasPersonalizadas.Children.Add(txtTentativas);
            chkPararAcimaDoPcp = new CheckBox { Content = "Parar acima do PCP" };
            chkBuscaOtimizada = new CheckBox { Content = "Busca otimizada (min)", Margin = new Thickness(0, 0, 4, 0) };
            txtTempoDaBusca = new TextBox { Width = 50 };
            txtTempoDaBusca.PreviewTextInput += txtTentativas_PreviewTextInput;
            txtTempoDaBusca.AddHandler(DataObject.PastingEvent, new DataObjectPastingEventHandler(txtTentativas_Pasting));
            chkBuscaDoGravado = new CheckBox { Content = "Partir do encaixe gravado" };
            chkGerarAoTerminar = new CheckBox { Content = "Gerar ao terminar" };
            btnCalcular = new Button { Content = "Calcular encaixe", Margin = new Thickness(0, 8, 0, 0) };
            btnCalcular.Click += btnCalcular_Click;
            lblEstado2 = new TextBlock { TextWrapping = TextWrapping.Wrap };

            cartao2 = Cartao("2", "Encaixe", Coluna(
                chkPorFaca,
                chkPorMaterial,
                cmbTentativas,
                pnlTentativasPersonalizadas,
                chkPararAcimaDoPcp,
                Linha(chkBuscaOtimizada, txtTempoDaBusca),
                chkBuscaDoGravado,
                chkGerarAoTerminar,
                btnCalcular,
                lblEstado2), out circ2, out num2, out tit2);

            // Passo 3: arquivos de corte
            cmbFiltroDeCorte = new ComboBox { MinWidth = 120, Margin = new Thickness(0, 0, 4, 0) };
            cmbFiltroDeCorte.SelectionChanged += cmbFiltroDeCorte_SelectionChanged;
            cmbMaquinaDeCorte = new ComboBox { MinWidth = 120 };
            btnGerarArquivos = new Button { Content = "Gerar arquivos de corte", Margin = new Thickness(0, 8, 0, 0) };
            btnGerarArquivos.Click += btnGerarArquivos_Click;
            lblEstado3 = new TextBlock { TextWrapping = TextWrapping.Wrap };
            btnGerarDocumento = new Button { Content = "Gerar documento de corte", Margin = new Thickness(0, 4, 0, 0) };
            btnGerarDocumento.Click += btnGerarDocumento_Click;

            cartao3 = Cartao("3", "Corte", Coluna(
                Linha(cmbFiltroDeCorte, cmbMaquinaDeCorte),
                btnGerarArquivos,
                lblEstado3,
                btnGerarDocumento), out circ3, out num3, out tit3);

            // Passo 4: relatório
            btnRelatorio = new Button { Content = "Relatório", Margin = new Thickness(0, 0, 4, 0) };
            btnRelatorio.Click += btnRelatorio_Click;
            btnHistorico = new Button { Content = "Histórico", Margin = new Thickness(0, 0, 4, 0) };
            btnHistorico.Click += btnHistorico_Click;
            btnDescartarEncaixe = new Button { Content = "Descartar encaixe" };
            btnDescartarEncaixe.Click += btnDescartarEncaixe_Click;

            cartao4 = Cartao("4", "Relatório", Linha(btnRelatorio, btnHistorico, btnDescartarEncaixe), out circ4, out num4, out tit4);

            var passos = new ScrollViewer
            {
                Width = 380,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = Coluna(cartao1, cartao2, cartao3, cartao4)
            };

            // Situação do mapa e progresso
            lblMapa = new TextBlock { FontWeight = FontWeights.SemiBold, Margin = new Thickness(8) };
            barraProgresso = new ProgressBar { Height = 14 };
            txtTempo = new TextBlock { Margin = new Thickness(0, 0, 8, 0) };
            txtProgresso = new TextBlock { TextWrapping = TextWrapping.Wrap };
            var progresso = Coluna(barraProgresso, Linha(txtTempo, txtProgresso));
            progresso.Margin = new Thickness(8, 4, 8, 4);

            // Prévia, comparação, resultado e miniatura
            previa = new BrineZo.Presentation.PreviaDoEncaixe();
            expPrevia = new Expander { Header = "Prévia do encaixe", Content = previa };

            var fecharComparacao = new Button { Content = "✕" };
            fecharComparacao.Click += btnFecharComparacao_Click;
            lblComparacao = new TextBlock { TextWrapping = TextWrapping.Wrap };
            dgComparacao = new DataGrid { MaxHeight = 200 };
            var cabecalhoDaComparacao = new DockPanel();
            DockPanel.SetDock(fecharComparacao, Dock.Right);
            cabecalhoDaComparacao.Children.Add(fecharComparacao);
            cabecalhoDaComparacao.Children.Add(lblComparacao);
            pnlComparacao = new Border
            {
                BorderThickness = new Thickness(1),
                BorderBrush = Brushes.LightGray,
                Padding = new Thickness(4),
                Child = Coluna(cabecalhoDaComparacao, dgComparacao)
            };

            dgResultado = new DataGrid();
            dgResultado.SelectionChanged += dgResultado_SelectionChanged;

            btnFecharMiniatura = new Button { Content = "✕" };
            btnFecharMiniatura.Click += btnFecharMiniatura_Click;
            lblTituloMiniatura = new TextBlock { FontWeight = FontWeights.SemiBold };
            var cabecalhoDaMiniatura = new DockPanel();
            DockPanel.SetDock(btnFecharMiniatura, Dock.Right);
            cabecalhoDaMiniatura.Children.Add(btnFecharMiniatura);
            cabecalhoDaMiniatura.Children.Add(lblTituloMiniatura);
            btnTelaCheia = new Button { Content = "Tela cheia", Margin = new Thickness(0, 0, 4, 0) };
            btnTelaCheia.Click += btnTelaCheia_Click;
            btnOutraTentativa = new Button { Content = "Outra tentativa", Margin = new Thickness(0, 0, 4, 0) };
            btnOutraTentativa.Click += btnOutraTentativa_Click;
            btnArquivoDoSelecionado = new Button { Content = "Arquivo" };
            btnArquivoDoSelecionado.Click += btnArquivoDoSelecionado_Click;
            lblLegendaMiniatura = new TextBlock { TextWrapping = TextWrapping.Wrap };
            imgMiniatura = new Image { Stretch = Stretch.Uniform, Cursor = Cursors.Hand };
            imgMiniatura.MouseLeftButtonDown += imgMiniatura_MouseLeftButtonDown;
            painelMiniatura = new Border
            {
                Width = 320,
                BorderThickness = new Thickness(1),
                BorderBrush = Brushes.LightGray,
                Padding = new Thickness(4),
                Child = Coluna(cabecalhoDaMiniatura, Linha(btnTelaCheia, btnOutraTentativa, btnArquivoDoSelecionado), lblLegendaMiniatura, imgMiniatura)
            };

            txtAvisos = new TextBox { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, Height = 80, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

            var direita = new DockPanel { Margin = new Thickness(8, 0, 8, 0) };
            DockPanel.SetDock(expPrevia, Dock.Top);
            DockPanel.SetDock(pnlComparacao, Dock.Top);
            DockPanel.SetDock(txtAvisos, Dock.Bottom);
            DockPanel.SetDock(painelMiniatura, Dock.Right);
            direita.Children.Add(expPrevia);
            direita.Children.Add(pnlComparacao);
            direita.Children.Add(txtAvisos);
            direita.Children.Add(painelMiniatura);
            direita.Children.Add(dgResultado);

            // Rodapé
            btnDiagnostico = new Button { Content = "Diagnóstico" };
            btnDiagnostico.Click += btnDiagnostico_Click;
            txtRodape = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
            var rodape = new DockPanel { Margin = new Thickness(8, 4, 8, 8) };
            DockPanel.SetDock(btnDiagnostico, Dock.Right);
            rodape.Children.Add(btnDiagnostico);
            rodape.Children.Add(txtRodape);

            var raiz = new DockPanel();
            DockPanel.SetDock(lblMapa, Dock.Top);
            DockPanel.SetDock(rodape, Dock.Bottom);
            DockPanel.SetDock(progresso, Dock.Bottom);
            DockPanel.SetDock(passos, Dock.Left);
            raiz.Children.Add(lblMapa);
            raiz.Children.Add(rodape);
            raiz.Children.Add(progresso);
            raiz.Children.Add(passos);
            raiz.Children.Add(direita);
            Content = raiz;
        }

        /// <summary>
        /// Builds one step card from a header and a body. The header is a 24x24 border with corner
        /// radius 12, which is half its size, so it draws a circle around the step number, followed
        /// by the title. The card's body goes underneath. The circle, number and title go back to
        /// the caller through out parameters, so each card's pieces land in their own fields.
        /// </summary>
        private static Border Cartao(string numero, string titulo, UIElement corpo, out Border circulo, out TextBlock numeroDoPasso, out TextBlock tituloDoPasso)
        {
            numeroDoPasso = new TextBlock { Text = numero, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            circulo = new Border { Width = 24, Height = 24, CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1), BorderBrush = Brushes.Gray, Child = numeroDoPasso };
            tituloDoPasso = new TextBlock { Text = titulo, FontWeight = FontWeights.SemiBold, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            var cabecalho = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            cabecalho.Children.Add(circulo);
            cabecalho.Children.Add(tituloDoPasso);
            return new Border
            {
                BorderThickness = new Thickness(1),
                BorderBrush = Brushes.LightGray,
                Padding = new Thickness(8),
                Margin = new Thickness(8, 0, 0, 8),
                Child = Coluna(cabecalho, corpo)
            };
        }

        /// <summary>
        /// Stacks the elements vertically in argument order, with no spacing of its own.
        /// </summary>
        private static StackPanel Coluna(params UIElement[] elementos)
        {
            var coluna = new StackPanel();
            foreach (var elemento in elementos) coluna.Children.Add(elemento);
            return coluna;
        }

        /// <summary>
        /// Lays the elements out side by side, wrapping onto a new row when the card is too narrow,
        /// with a 4-unit gap above.
        /// </summary>
        private static WrapPanel Linha(params UIElement[] elementos)
        {
            var linha = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
            foreach (var elemento in elementos) linha.Children.Add(elemento);
            return linha;
        }

        /// <summary>
        /// Row template for a list of items: a text bound to the item itself (the empty Binding
        /// shows the item's ToString) and a button with the given caption. Every row's button
        /// raises the same handler, and in WPF each generated row's DataContext is its item.
        /// </summary>
        private static DataTemplate ModeloComBotao(string texto, RoutedEventHandler aoClicar)
        {
            var descricao = new FrameworkElementFactory(typeof(TextBlock));
            descricao.SetBinding(TextBlock.TextProperty, new Binding());
            descricao.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            var botao = new FrameworkElementFactory(typeof(Button));
            botao.SetValue(ContentControl.ContentProperty, texto);
            botao.SetValue(FrameworkElement.MarginProperty, new Thickness(8, 0, 0, 0));
            botao.AddHandler(Button.ClickEvent, aoClicar);
            var linha = new FrameworkElementFactory(typeof(StackPanel));
            linha.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            linha.AppendChild(descricao);
            linha.AppendChild(botao);
            return new DataTemplate { VisualTree = linha };
        }

        // Os campos numéricos só aceitam colar texto feito de dígitos.
        private void txtTentativas_Pasting(object sender, System.Windows.DataObjectPastingEventArgs e)
        {
            // Only plain Unicode text is examined. Any other clipboard format gives null and the
            // paste is cancelled. This handler also guards txtTempoDaBusca.
            var texto = e.DataObject.GetDataPresent(DataFormats.UnicodeText) ? e.DataObject.GetData(DataFormats.UnicodeText) as string : null;
            // The digit check runs on the trimmed text, so " 12 " is accepted while "1,5", "-3"
            // and an empty paste are rejected. The text actually pasted still keeps its spaces.
            if (string.IsNullOrEmpty(texto) || !texto.Trim().All(char.IsDigit)) e.CancelCommand();
        }

        /// <summary>
        /// Aplica no painel os parâmetros que geraram um encaixe já feito (estratégia, opções e
        /// camadas) e avisa quais materiais mudaram de cadastro desde aquele encaixe.
        /// </summary>
        private void UsarParametrosDoHistorico(ParametrosDoEncaixe p)
        {
            // A null parameter set leaves the panel untouched and shows no message.
            if (p == null) return;
            if (p.Estrategia != null)
            {
                // The strategy is set from a clone of the saved one, and the strategy controls are
                // then refilled from _mapa.
                _mapa.Estrategia = p.Estrategia.Clonar();
                PreencherEstrategia();
            }
            chkPorFaca.IsChecked = p.PorFaca;
            chkPorMaterial.IsChecked = p.PorMaterial;
            // Both radio buttons are set explicitly from the one flag, so exactly one ends up
            // checked.
            rbQuantidadeExata.IsChecked = p.QuantidadeExata;
            rbPecasAMais.IsChecked = !p.QuantidadeExata;
            SelecionarTentativas(p.Tentativas);
            // A value of zero or less just unchecks the optimized search and leaves the time box
            // as it was.
            chkBuscaOtimizada.IsChecked = p.BuscaOtimizadaMinutos > 0;
            if (p.BuscaOtimizadaMinutos > 0) SelecionarTempoDaBusca(p.BuscaOtimizadaMinutos.ToString(CultureInfo.InvariantCulture));

            var diferentes = new List<string>();
            // If the list has no source, or its source isn't a sequence of OpcaoDeMaterial, the
            // loop runs zero times and nothing is reported.
            foreach (var opcao in lstMateriais.ItemsSource as IEnumerable<OpcaoDeMaterial> ?? Enumerable.Empty<OpcaoDeMaterial>())
            {
                // Materials are matched by code, ignoring case. A material missing from the saved
                // set keeps its current layers.
                var salvo = p.Materiais?.FirstOrDefault(m => string.Equals(m.Codigo, opcao.Codigo, StringComparison.OrdinalIgnoreCase));
                if (salvo == null) continue;
                // The layer count is at least 1: a saved 0 or a negative value becomes 1.
                opcao.Camadas = Math.Max(1, salvo.Camadas);
                try
                {
                    // Compares the current register with the values stored in the nesting. Widths
                    // and spacings count as changed only beyond 0.01 mm. Rotations are compared in
                    // order, with null treated as empty, so [0, 90] against [90, 0] counts as a
                    // change. A lookup that throws only skips the warning for that material.
                    var atual = _materiais.ObterOuPadrao(opcao.Codigo, null, out bool existeAtual);
                    if (existeAtual && atual != null
                        && (Math.Abs(atual.LarguraMm - salvo.LarguraMm) > 0.01
                            || Math.Abs(atual.EspacamentoMm - salvo.EspacamentoMm) > 0.01
                            || !(atual.RotacoesGraus ?? new List<double>()).SequenceEqual(salvo.RotacoesGraus ?? new List<double>())))
                        diferentes.Add(opcao.Codigo + ": no encaixe " + salvo.Descrever(PtBr));
                }
                catch (Exception) { }
            }
            // Camadas was changed directly on the items, so the list is redrawn to show the new
            // values.
            lstMateriais.Items.Refresh();
            txtRodape.Text = "Parâmetros do encaixe escolhido aplicados (estratégia, opções e camadas) - clique em \"Calcular encaixe\".";
            if (diferentes.Count > 0)
                Mensagem.Show(this,
                    "O cadastro destes materiais mudou desde aquele encaixe (o cálculo usa o cadastro ATUAL):\n\n" + string.Join("\n", diferentes) + "\n\nPara repetir exatamente, ajuste em Materiais.",
                    "BridaRix", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>Grava o layout do encaixe (JSON) na pasta de layouts do projeto e devolve o caminho; null se não houver o que gravar ou se falhar.</summary>
        private string GravarLayout(LayoutDoEncaixe layout)
        {
            // Nothing is written when outputs are unavailable, when there is no layout, or when
            // the layout has no pages.
            if (!SaidasDisponiveis || layout == null || layout.Paginas.Count == 0) return null;
            try
            {
                var pasta = PastaDosLayouts();
                Directory.CreateDirectory(pasta);
                var nomeDoMapa = Path.GetFileNameWithoutExtension(MapaDeCorte.NomeDoArquivo(_mapa.Mapa));
                // The name is made from the model, the map's file name without extension and
                // "_encaixe", with invalid characters replaced. The same map always gets the same
                // path, so a new layout replaces the previous file.
                string caminho = Path.Combine(pasta, LimparNome(ModeloParaArquivos + "_" + nomeDoMapa + "_encaixe") + ".json");
                // The length limit is raised to int.MaxValue so that a large layout is not refused
                // by the serializer's default maximum.
                var texto = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(layout);
                // Written as UTF-8 without a byte-order mark. The logged size is characters
                // divided by 1024 with integer division, so 1500 characters logs as 1 KB.
                File.WriteAllText(caminho, texto, new UTF8Encoding(false));
                Registro.Linha("layout gravado em " + caminho + " (" + texto.Length / 1024 + " KB)");
                return caminho;
            }
            catch (Exception ex) { Registro.Erro("gravar o layout do encaixe", ex); return null; }
        }

        /// <summary>Devolve quem acha a miniatura já gravada da peça de cada faca, para o relatório reusar a imagem existente; null se não houver onde procurar.</summary>
        private System.Func<ResultadoGravadoDaFaca, MiniaturaDePeca> MiniaturaRealDaFaca()
        {
            // Without the production output there is nowhere to look, so the report gets null. A
            // service that fails to construct also gives null.
            if (_saidas?.Producao == null) return null;
            MiniaturasDasPecasService servico;
            try { servico = new MiniaturasDasPecasService(_saidas.Producao); } catch { return null; }
            // As peças do mapa, para achar o modelo da faca pelo nome dela.
            var pecas = (_agrupado != null ? _agrupado.Pecas : _pecas) ?? new List<PecaDoDesenho>();
            // The service and the piece list are captured once. Each call of the returned function
            // then resolves one knife result, returning null whenever the knife, its piece type or
            // the model can't be found.
            return resultado =>
            {
                var faca = resultado?.Detalhe;
                if (faca == null || string.IsNullOrWhiteSpace(resultado.TipoDePeca)) return null;
                // The piece is found by the name stored on the knife first, then by piece type.
                // Types are trimmed and compared ignoring case.
                var peca = pecas.FirstOrDefault(p => string.Equals(p.NomePeca, faca.PecaDaMiniatura, StringComparison.OrdinalIgnoreCase))
                           ?? pecas.FirstOrDefault(p => string.Equals((p.TipoPeca ?? "").Trim(), resultado.TipoDePeca.Trim(), StringComparison.OrdinalIgnoreCase));
                // Without a matching piece, the project's model is used.
                string modelo = peca?.Modelo ?? _projeto?.Modelo;
                if (string.IsNullOrWhiteSpace(modelo)) return null;
                // 1) a miniatura daquela peça específica, pelo nome; 2) senão, a do tipo de peça na
                // numeração da peça, ou na do meio das numerações da faca.
                var naMao = !string.IsNullOrWhiteSpace(faca.PecaDaMiniatura) ? servico.Ler(modelo).Pecas.FirstOrDefault(p => string.Equals(p.Nome, faca.PecaDaMiniatura, StringComparison.OrdinalIgnoreCase)) : null;
                if (naMao != null) return naMao;
                // The knife's sizes are sorted so the middle one can be picked. For example, [34,
                // 36, 38, 40] gives index 4/2 = 2, which is 38, and [35, 37, 39] gives 37. With no
                // sizes the number is 0. A matched piece's own size takes precedence.
                var tamanhos = (faca.PorNumero ?? new List<QuantidadePorNumero>()).Select(q => q.Numeracao).OrderBy(n => n).ToList();
                int numero = peca?.Numeracao ?? (tamanhos.Count > 0 ? tamanhos[tamanhos.Count / 2] : 0);
                return servico.Achar(modelo, resultado.TipoDePeca, numero);
            };
        }

        /// <summary>
        /// Manual generation: on success it offers to open the PDF.
        /// </summary>
        private void btnRelatorio_Click(object sender, RoutedEventArgs e) => GerarRelatorio(automatico: false);

        /// <summary>
        /// Returns the PDF path, or null when there is no nesting result or generation fails. With
        /// automatico set, it returns as soon as the map is recorded, without asking anything.
        /// </summary>
        private string GerarRelatorio(bool automatico)
        {
            if (_mapa.Resultado == null)
            {
                // The message box appears only when Lote returns false for the given text.
                if (!Lote("relatório não gerado: sem encaixe"))
                    Mensagem.Show(this, "Calcule o encaixe antes de gerar o relatório.", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Information);
                return null;
            }
            string caminho;
            try
            {
                var pasta = PastaDeRelatorios();
                caminho = Path.Combine(pasta, RelatorioDeCorte.NomeDoArquivo(_mapa));
                Mouse.OverrideCursor = Cursors.Wait;
                txtProgresso.Text = "Gerando o relatório (PDF)...";
                Registro.Secao("RELATÓRIO PDF: " + caminho);
                string pastaPedidos = PastaDosCortesPendentes();
                // The report title is the group description when pieces are grouped, otherwise the
                // project model.
                RelatorioDeCortePdf.Gerar(_mapa, _agrupado != null ? _agrupado.Descricao : _projeto.Modelo,
                    Environment.UserName, DateTime.Now, pastaPedidos, caminho, LayoutAtual(), MiniaturaRealDaFaca());
                Registro.Linha("relatório gravado (" + new FileInfo(caminho).Length / 1024 + " KB)");
            }
            catch (Exception ex)
            {
                Registro.Erro("gerar o relatório", ex);
                txtProgresso.Text = "";
                if (!Lote("relatório não gerado: " + ex.Message))
                    Mensagem.Erro(this, "Não foi possível gerar o relatório da produção.", ex, "Se o PDF anterior estiver aberto (leitor de PDF), feche-o e tente de novo.", "BridaRix");
                return null;
            }
            finally { Mouse.OverrideCursor = null; }

            // The report path is stored on the result only after the PDF was written, and the map
            // is then persisted so the path survives.
            _mapa.Resultado.Relatorio = caminho;
            TentarGravarMapa();
            RegistrarEvento("RelatorioDeCorteGerado", "Mapa " + _mapa.Mapa + " - " + Path.GetFileName(caminho));
            txtProgresso.Text = "Relatório gerado: " + caminho;
            if (automatico) return caminho;
            if (Mensagem.Show(this, "Relatório gerado:\n" + caminho + "\n\nAbrir o PDF para imprimir?", "Relatório da produção", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
            {
                // Opens the PDF with the program registered for the file type. A failure here
                // doesn't undo the report.
                try { System.Diagnostics.Process.Start(caminho); }
                catch (Exception ex) { Mensagem.Erro(this, "O relatório foi gerado, mas não foi possível abrir o PDF.", ex, "Abra o arquivo pela pasta de relatórios do projeto. Confira se há um leitor de PDF instalado.", "BridaRix"); }
            }
            return caminho;
        }

        /// <summary>O documento de corte do resultado já foi salvo e o arquivo existe?</summary>
        private bool DocumentoSalvoExiste => !string.IsNullOrEmpty(_mapa.Resultado?.DocumentoDeCorte) && File.Exists(_mapa.Resultado.DocumentoDeCorte);

        /// <summary>Caminho do documento de corte (.cdr) na pasta de layouts do projeto; null sem pasta de saída.</summary>
        private string CaminhoDoDocumentoDeCorte()
        {
            // No output folder means no path. Unlike the layout, the folder is not created here.
            if (!SaidasDisponiveis) return null;
            try
            {
                var pasta = PastaDosLayouts();
                var nomeDoMapa = Path.GetFileNameWithoutExtension(MapaDeCorte.NomeDoArquivo(_mapa.Mapa));
                // Uses the same naming as the layout file, but with the "_documento-de-corte"
                // suffix and a .cdr extension.
                return Path.Combine(pasta, LimparNome(ModeloParaArquivos + "_" + nomeDoMapa + "_documento-de-corte") + ".cdr");
            }
            catch { return null; }
        }

        /// <summary>Salva o documento ativo do CorelDRAW como o documento de corte, anota no mapa e devolve o texto para o usuário.</summary>
        private string SalvarDocumentoDeCorte(string caminho)
        {
            // With no path, nothing is saved and only the user text is returned.
            if (caminho == null) return "Ele é o documento ativo agora (não foi salvo: projeto sem pasta de cortes).";
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                txtProgresso.Text = "Salvando o documento de corte...";
                Registro.Linha("salvando o documento de corte em " + caminho);
                _corel.SalvarDocumentoDeCorte(caminho);
                // After the save call, the log shows either the file size or that the file is
                // missing.
                Registro.Memoria("documento de corte salvo" + (File.Exists(caminho) ? " (" + new FileInfo(caminho).Length / 1024 + " KB)" : " - ARQUIVO NÃO EXISTE"));
                // The path and the time, as dd/MM/yyyy HH:mm, are recorded and persisted only when
                // a nesting result exists.
                if (_mapa.Resultado != null)
                {
                    _mapa.Resultado.DocumentoDeCorte = caminho;
                    _mapa.Resultado.DocumentoDeCorteSalvoEm = DateTime.Now.ToString("dd/MM/yyyy HH:mm", PtBr);
                    TentarGravarMapa();
                }
                RegistrarEvento("DocumentoDeCorteSalvo", "Mapa " + _mapa.Mapa + " - " + Path.GetFileName(caminho));
                // Appended to the "Salvando..." text already shown.
                txtProgresso.Text += " Salvo na pasta de cortes.";
                return "Salvo em:\n" + caminho + "\n\nDá para gerar os arquivos de corte agora ou depois (o documento salvo é reaberto).";
            }
            catch (Exception ex)
            {
                Registro.Erro("salvar o documento de corte", ex);
                // Errors don't propagate. The caller gets a warning text with the exception
                // message instead.
                return "⚠ Não foi possível salvar o documento de corte (" + ex.Message + "). Ele continua aberto - salve pelo Corel se quiser guardá-lo.";
            }
            finally { Mouse.OverrideCursor = null; }
        }

        /// <summary>Código da página: a 1ª palavra do nome, ou o número da página (a partir de 1) se o nome estiver vazio.</summary>
        private static string CodigoDaPagina(string nome, int indice)
        {
            // For example, "A12 frente" gives "A12". A null or blank name with indice 0 gives "1".
            string primeira = (nome ?? "").Trim().Split(' ').FirstOrDefault();
            return string.IsNullOrWhiteSpace(primeira) ? (indice + 1).ToString(CultureInfo.InvariantCulture) : primeira;
        }
        private void TentarGravarMapa()
        {
            try
            {
                // With no callback nothing happens. A false return or an exception becomes a
                // footer warning and is never thrown to the caller.
                if (_gravarMapa != null && !_gravarMapa.Invoke())
                    txtRodape.Text = "⚠ Não foi possível gravar no mapa (conflito ou erro ao salvar).";
            }
            catch (Exception ex) { txtRodape.Text = "⚠ Não foi possível gravar no mapa: " + ex.Message; }
        }

        private void RegistrarEvento(string tipo, string detalhe)
        {
            // Skipped without a project service or a project. Failures while recording are
            // ignored.
            if (_saidas?.Projetos == null || _projeto == null) return;
            try { _saidas.Projetos.RegistrarEvento(_projeto.Pasta, new EventoDoProjeto { Tipo = tipo, Detalhe = detalhe }); }
            catch { }
        }

        private static string LimparNome(string nome)
        {
            // Each character invalid in a file name becomes '-', so "A/B:C" turns into "A-B-C".
            // Surrounding spaces are trimmed afterwards.
            foreach (var c in Path.GetInvalidFileNameChars()) nome = nome.Replace(c, '-');
            return nome.Trim();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The batch stop flag is raised only while a batch is still running. Then the running
            // calculation is cancelled, both timers are stopped and the log is closed. The close
            // itself is never cancelled.
            if (_lote != null && !_loteTerminado) PararLote = true;
            _cancelamento?.Cancel();
            _pulso.Stop();
            _tempoDecorrido.Stop();
            _registro?.Encerrar("janela fechada");
        }

        /// <summary>Coleta o pacote de diagnóstico do mapa.</summary>
        private void btnDiagnostico_Click(object sender, RoutedEventArgs e)
        {
            // Logged before collecting, so the request itself shows up in the log.
            _registro?.Linha("usuário pediu a coleta do diagnóstico");
            ColetaDeDiagnostico.Coletar(this, _mapa);
        }

        private void IniciarTempoDecorrido()
        {
            // Restart sets the stopwatch back to zero for the new calculation.
            _relogioDoCalculo.Restart();
            txtTempo.ToolTip = "Tempo decorrido do cálculo do encaixe";
            txtTempo.Visibility = Visibility.Visible;
            // Shows "0:00" right away instead of leaving the previous value until the timer runs.
            MostrarTempoDecorrido(false);
            _tempoDecorrido.Start();
        }

        private void PararTempoDecorrido()
        {
            _tempoDecorrido.Stop();
            _relogioDoCalculo.Stop();
            // Writes the final time with the "last calculation" label and tooltip.
            MostrarTempoDecorrido(true);
        }

        private void MostrarTempoDecorrido(bool final)
        {
            var tempo = _relogioDoCalculo.Elapsed;
            // Hours appear only from one hour up: 75 s shows "1:15" and 3725 s shows "1:02:05".
            string texto = tempo.TotalHours >= 1
                ? string.Format("{0}:{1:00}:{2:00}", (int)tempo.TotalHours, tempo.Minutes, tempo.Seconds)
                : string.Format("{0}:{1:00}", tempo.Minutes, tempo.Seconds);
            txtTempo.Text = (final ? "⏱ Último cálculo: " : "⏱ Decorrido: ") + texto;
            if (final) txtTempo.ToolTip = "Tempo do último cálculo do encaixe";
        }

        /// <summary>Tempo de relógio em texto legível: "37,4 s" abaixo de um minuto, "2 min 17s" acima.</summary>
        private static string Duracao(double segundos)
        {
            var t = TimeSpan.FromSeconds(segundos);
            // Below one minute it shows one decimal with a comma, so 37.44 gives "37,4 s". From
            // one minute up, 137 gives "2 min 17s".
            return t.TotalMinutes < 1 ? segundos.ToString("0.0", PtBr) + " s" : string.Format("{0} min {1}s", (int)t.TotalMinutes, t.Seconds);
        }
    }
}
