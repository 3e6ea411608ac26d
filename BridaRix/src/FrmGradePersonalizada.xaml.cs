/*
 * Builds a WPF editing window for a cut map. The window lays out a grid in code: two header rows
 * of numerals with D/E sub-columns, then for each material a shortcut row, and for each of that
 * material's knives a PCP row, a "tenho" row and a "cortar" row. Every value cell is a TextBox
 * from Caixa whose confirm callback writes into the shared _linhas list. Atualizar then runs every
 * registered updater closure to repaint all cells and the summary. The mode (Descontar or
 * Informar) decides which rows show and which boxes are editable. Pulling from stock and saving
 * hand the same _linhas list to GradePersonalizadaService, and a successful save stores Resultado
 * and closes the window.
 */
using BridaRix.Application;
using BridaRix.Domain.Consumo;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace BridaRix
{
    /// <summary>
    /// "Grade personalizada": tabela com todas as facas do mapa do PCP (material em cima, numerais de um
    /// lado e outro) para informar quantas peças já estão na mão de cada uma e cortar só o que falta. O
    /// mapa gravado com as mesmas sobras do original (podendo puxar do estoque de sobras) entra em MAPAS
    /// PENDENTES DE CORTE com o número digitado.
    /// </summary>
    public partial class FrmGradePersonalizada : Window
    {
        /// <summary>
        /// Caption used by every message box this window shows.
        /// </summary>
        private const string Titulo = "Grade personalizada";

        // Larguras fixas das colunas da tabela, para a linha de rótulos alinhar com os campos mesmo quando
        // uma numeração for sumindo/aparecendo na troca de modo (coluna com Width Auto encolheria junto).
        private const int LarguraDoRotulo = 300;
        /// <summary>
        /// Each numeral takes two cells of this width, one for side D and one for side E.
        /// </summary>
        private const int LarguraDaCelula = 40;

        /// <summary>
        /// PCP map the window was opened for; it is passed unchanged to every service and summary
        /// call.
        /// </summary>
        private readonly MapaDeCorte _base;
        private readonly GradePersonalizadaService _servico;
        private readonly List<LinhaDaGradePersonalizada> _linhas;   // a mesma lista vai para o serviço ao gravar
        /// <summary>
        /// Built from the distinct Numeracao values of _linhas, so a numeral only becomes a column
        /// if some line carries it.
        /// </summary>
        private readonly List<int> _numeros;                         // colunas numéricas da grade, ordem crescente
        private readonly List<MaterialDaTabela> _materiais;
        /// <summary>
        /// Only forwarded to the service when saving.
        /// </summary>
        private readonly string _pastaDoProjeto;

        /// <summary>
        /// Written only by AplicarModo. The closures read it each time they run, so they always
        /// follow the current mode rather than the mode at build time.
        /// </summary>
        private ModoDaGradePersonalizada _modo;
        /// <summary>
        /// True only while Atualizar runs; confirmar in Caixa returns early while it is set, so
        /// text written by updaters is never treated as user input.
        /// </summary>
        private bool _atualizando;

        // O que muda quando a pessoa digita num campo: atualizadores dependentes, linhas ocultas e
        // o recolhimento dos materiais.
        private readonly List<Action> _atualizadores = new List<Action>();
        /// <summary>
        /// Each cell registered by Registrar, with its material code and whether it belongs to the
        /// Descontar-only row; header cells and material shortcut rows are never registered, so
        /// they stay visible.
        /// </summary>
        private readonly List<LinhaVisivel> _linhasVisiveis = new List<LinhaVisivel>();
        /// <summary>
        /// Codes of collapsed materials, compared case-insensitively to match the grouping done in
        /// the constructor.
        /// </summary>
        private readonly HashSet<string> _recolhidos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Used only to format consumption figures with the pt-BR decimal comma.
        /// </summary>
        private static readonly CultureInfo PtBr = new CultureInfo("pt-BR");

        /// <summary>
        /// Stays null unless btnGravar_Click gets a result back from the service; it keeps that
        /// value after the window closes.
        /// </summary>
        public ResultadoDaGradePersonalizada Resultado { get; private set; }   // o que foi gravado

        /// <param name="baseDoPcp">O mapa do PCP - as facas/tipos saem dele, nunca digitados.</param>
        /// <param name="numerosDoModelo">Os numerais que o modelo tem (para já pré-colocar na grade).</param>
        /// <param name="pastaDoProjeto">A pasta do projeto.</param>
        public FrmGradePersonalizada(MapaDeCorte baseDoPcp, GradePersonalizadaService servico,
                                     IEnumerable<int> numerosDoModelo, string pastaDoProjeto)
        {
            InitializeComponent();

            _base = baseDoPcp ?? throw new ArgumentNullException(nameof(baseDoPcp));
            _servico = servico ?? throw new ArgumentNullException(nameof(servico));
            _pastaDoProjeto = pastaDoProjeto;

            // Example: lines with numerals 38, 37, 38, 39 give the columns 37, 38, 39.
            _linhas = _servico.MontarTabela(_base, numerosDoModelo);
            _numeros = _linhas.Select(l => l.Numeracao).Distinct().OrderBy(n => n).ToList();
            // Knives are grouped by trimmed code, ignoring case, and a null code falls into the ""
            // group. The material name comes from the first knife of each group, and GroupBy keeps
            // first-appearance order.
            _materiais = GradePersonalizada.FacasDaBase(_base)
                .GroupBy(i => (i.Codigo ?? "").Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(g => new MaterialDaTabela
                {
                    Codigo = g.Key,
                    Material = g.First().Material,
                    Facas = g.ToList()
                }).ToList();  // ordem do mapa do PCP

            // Talão and model are left out when blank; the pair count comes from the base map.
            lblBase.Text = "Base: mapa " + _base.Mapa
                + (string.IsNullOrWhiteSpace(_base.Talao) ? "" : " · talão " + _base.Talao)
                + (string.IsNullOrWhiteSpace(_base.Modelo) ? "" : " · " + _base.Modelo)
                + string.Format(" · {0} pares no PCP", _base.TotalDePares());

            // If the suggestion throws, the error is logged and the fallback is the base map
            // number plus "-GP1".
            try { txtNumero.Text = _servico.NumeroSugerido(_base); }
            catch (Exception ex) { RegistrarErro("sugerir o número do mapa " + _base.Mapa, ex); txtNumero.Text = _base.Mapa + "-GP1"; }

            // AplicarModo later sets this again and also requires Descontar mode.
            btnPuxarEstoque.IsEnabled = _servico.TemEstoque;
            if (!_servico.TemEstoque)
                btnPuxarEstoque.ToolTip = "O estoque de sobras não está acessível (pasta da Produção).";

            // The table must exist before AplicarModo, because AplicarModo recalculates and then
            // runs the updaters that MontarTabela registered.
            MontarTabela();
            AplicarModo();
        }

        /// <summary>Checked dos dois rádios: aplica o modo escolhido (nada enquanto a tela ainda está em
        /// construção).</summary>
        private void Modo_Checked(object sender, RoutedEventArgs e)
        {
            // _linhas is assigned only after InitializeComponent, so a Checked event raised before
            // that finds it null and is ignored.
            if (_linhas == null) return;   // ainda em construção
            AplicarModo();
        }

        /// <summary>
        /// Aplica o modo escolhido (Descontar = já tenho; Informar = informo o que cortar), refaz a
        /// conta com ele e mostra/esconde as linhas que o modo não usa.
        /// </summary>
        private void AplicarModo()
        {
            // Anything other than rbInformar being checked, including a null IsChecked, means
            // Descontar.
            _modo = rbInformar.IsChecked == true ? ModoDaGradePersonalizada.Informar : ModoDaGradePersonalizada.Descontar;
            // Lines are recalculated for the new mode before anything is repainted.
            GradePersonalizada.Recalcular(_linhas, _modo);

            var descontar = _modo == ModoDaGradePersonalizada.Descontar;
            txtExplicacao.Text = descontar
                ? "Digite em TENHO as peças que você já tem de cada faca, número e lado (D = como desenhada, E = espelhada). Cortar = PCP − tenho. A linha do MATERIAL é um atalho: o valor digitado nela vale para todas as facas do material."
                : "Digite em CORTAR quantas peças cortar de cada faca, número e lado (D = como desenhada, E = espelhada). A linha do MATERIAL é um atalho: o valor digitado nela vale para todas as facas do material.";

            // Both buttons change "tenho" values, which only exist in Descontar mode.
            btnPuxarEstoque.IsEnabled = descontar && _servico.TemEstoque;
            btnZerar.IsEnabled = descontar;

            // Visibility is applied first; then Atualizar refreshes texts, read-only state and the
            // summary for the new mode.
            AplicarVisibilidade();
            Atualizar();
        }

        // ---------------------------------------------------------------------
        // Montagem da tabela

        /// <summary>Coluna da grade para um numeral e lado (esquerdo/direito).</summary>
        private int ColunaDe(int numero, bool direito) { return 1 + 2 * _numeros.IndexOf(numero) + (direito ? 0 : 1); }

        /// <summary>
        /// Column 0 holds labels, and numeral index i uses column 1+2i for D and 2+2i for E.
        /// Example with numerals 37, 38, 39: ColunaDe(38, false) = 1+2+1 = 4, and the total column
        /// is 1+2·3 = 7.
        /// </summary>
        private int ColunaDoTotal { get { return 1 + 2 * _numeros.Count; } }

        private void MontarTabela()
        {
            // Everything is cleared because the updaters and visibility entries point at controls
            // that are being discarded.
            grdTabela.Children.Clear();
            grdTabela.RowDefinitions.Clear();
            grdTabela.ColumnDefinitions.Clear();
            _atualizadores.Clear();
            _linhasVisiveis.Clear();

            // Column widths: 300 for labels, two fixed 40-wide cells per numeral, then 70 for
            // totals.
            grdTabela.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(LarguraDoRotulo) });
            foreach (var n in _numeros)
            {
                grdTabela.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(LarguraDaCelula) });
                grdTabela.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(LarguraDaCelula) });
            }
            grdTabela.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });

            // Cabeçalho - faixas de numerais
            int linha = NovaLinha();
            Celula(Texto("", true, tamanho: 12), linha, 0, fundo: Recurso("IsFundoPainel"));
            foreach (var n in _numeros)
                Celula(Texto(n.ToString(CultureInfo.InvariantCulture), true, true, tamanho: 14), linha, ColunaDe(n, true), 2, Recurso("IsFundoPainel"));
            // The Total header spans both header rows.
            Celula(Texto("Total", true, true, tamanho: 12), linha, ColunaDoTotal, 1, Recurso("IsFundoPainel"), linhas: 2);

            // Cabeçalho - D / E
            linha = NovaLinha();
            Celula(Texto("Material / faca", true, tamanho: 12), linha, 0, fundo: Recurso("IsFundoPainel"));
            foreach (var n in _numeros)
            {
                Celula(Texto("D", true, true, tamanho: 12), linha, ColunaDe(n, true), fundo: Recurso("IsFundoPainel"));
                Celula(Texto("E", true, true, tamanho: 12), linha, ColunaDe(n, false), fundo: Recurso("IsFundoPainel"));
            }

            // Materials are laid out in map order.
            foreach (var material in _materiais)
                MontarMaterial(material);
        }

        /// <summary>Linha do material (atalho) e, abaixo, uma linha por faca desse material.</summary>
        private void MontarMaterial(MaterialDaTabela material)
        {
            var codigo = material.Codigo;
            // Evaluated again on every update, so it always sees the current values in _linhas.
            Func<IEnumerable<LinhaDaGradePersonalizada>> doMaterial =
                () => _linhas.Where(l => MesmoCodigo(l.Codigo, codigo));

            int linha = NovaLinha();
            var rotulo = new TextBlock
            {
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(6, 3, 6, 3),
                Cursor = Cursors.Hand,
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = "Clique para mostrar/esconder as facas deste material"
            };
            // Add returns false when the code is already collapsed, so a click toggles it.
            // Atualizar follows so the arrow in the label is redrawn.
            rotulo.MouseLeftButtonUp += (s, e) =>
            {
                if (!_recolhidos.Add(codigo)) _recolhidos.Remove(codigo);
                AplicarVisibilidade(); Atualizar();
            };
            // Example label: "▾ X · Y  (2 facas · atalho: tenho)"; the shortcut word follows the
            // mode when the updater runs.
            _atualizadores.Add(() =>
                rotulo.Text = (_recolhidos.Contains(codigo) ? "▸" : "▾") + " " + codigo + " · " + material.Material
                              + "  " + string.Format("({0} faca{1} · atalho: {2})",
                                    material.Facas.Count, material.Facas.Count == 1 ? "" : "s",
                                    _modo == ModoDaGradePersonalizada.Descontar ? "tenho" : "cortar"));
            Celula(rotulo, linha, 0, fundo: Recurso("IsFundoDestaque"));

            foreach (var n in _numeros)
                foreach (var lado in new[] { true, false })
                {
                    var numero = n; var doLado = lado;
                    var caixa = Caixa(valor =>
                    {
                        // Clearing the shortcut box leaves the knives unchanged; only a typed
                        // number is spread.
                        if (!valor.HasValue) return;
                        // Sets the given numeral and side on every line of this material, as
                        // "tenho" or "cortar" depending on the mode.
                        GradePersonalizada.AplicarAoMaterial(_linhas, codigo, numero, doLado, valor.Value, _modo);
                    });
                    caixa.FontWeight = FontWeights.SemiBold;
                    _atualizadores.Add(() =>
                    {
                        var valor = GradePersonalizada.ValorComumDoMaterial(_linhas, codigo, numero, doLado, _modo);
                        // Both zero and a null common value show as an empty box; only a null
                        // value also gets the disabled background and the "different values"
                        // tooltip.
                        caixa.Text = valor.HasValue ? (valor.Value == 0 ? "" : valor.Value.ToString(CultureInfo.InvariantCulture)) : "";
                        caixa.ToolTip = valor.HasValue
                            ? $"{codigo} nº {numero} {(doLado ? "D" : "E")}: digite para aplicar a todas as facas do material"
                            : "As facas deste material têm valores diferentes neste número - digite para igualar todas";
                        caixa.Background = valor.HasValue ? Brushes.White : Recurso("IsFundoDesabilitado");
                    });
                    Celula(caixa, linha, ColunaDe(n, doLado), fundo: Recurso("IsFundoDestaque"));
                }

            var totalMaterial = Texto("", true, true, tamanho: 12);
            // Sums the cortar values of both sides over all of the material's lines.
            _atualizadores.Add(() => totalMaterial.Text = doMaterial().Sum(l => l.CortarDireito + l.CortarEsquerdo)
                                                              .ToString(CultureInfo.InvariantCulture));
            Celula(totalMaterial, linha, ColunaDoTotal, fundo: Recurso("IsFundoDestaque"));

            foreach (var faca in material.Facas)
                MontarFaca(codigo, faca);
        }

        /// <summary>Uma faca do material: informações do mapa do PCP + linhas de PCP, Tenho (se o modo pedir) e Cortar.</summary>
        private void MontarFaca(string codigo, ItemDoMapa faca)
        {
            // porNumeral can return null when the knife has no line for a numeral; those cells
            // become empty placeholders in all three rows.
            var chave = GradePersonalizada.Chave(faca.Faca, faca.Codigo);
            Func<int, LinhaDaGradePersonalizada> porNumeral = n =>
                _linhas.FirstOrDefault(l => l.Numeracao == n && GradePersonalizada.Chave(l.Faca, l.Codigo) == chave);
            Func<IEnumerable<LinhaDaGradePersonalizada>> daFaca =
                () => _linhas.Where(l => GradePersonalizada.Chave(l.Faca, l.Codigo) == chave);

            // The pieces-per-pair note is shown only when the map gives a value.
            var agruparPor = faca.PecasPorPar.HasValue ? $" ({faca.PecasPorPar} pç/par)" : "";

            // Linha de informações do mapa do PCP + PCP
            int linha = NovaLinha();
            var rotuloFaca = Texto(faca.Faca + agruparPor, false);
            rotuloFaca.Margin = new Thickness(18, 3, 6, 3);
            rotuloFaca.ToolTip = faca.Faca + " · " + faca.TipoDePeca;

            // The PCP label is docked right and added first, so the knife name fills the remaining
            // width and gets the ellipsis.
            var rotuloLinha = new DockPanel();
            var rotuloPcp = Texto("PCP", false);
            rotuloPcp.Foreground = Recurso("IsTextoSecundario");
            DockPanel.SetDock(rotuloPcp, Dock.Right);
            rotuloLinha.Children.Add(rotuloPcp);
            rotuloLinha.Children.Add(rotuloFaca);
            // Rows registered with soNoDescontar false are shown in both modes and hide only when
            // their material is collapsed.
            Registrar(Celula(rotuloLinha, linha, 0), codigo, soNoDescontar: false);

            foreach (var n in _numeros)
                foreach (var lado in new[] { true, false })
                {
                    var l = porNumeral(n);
                    var pcp = l == null ? 0 : (lado ? l.PcpDireito : l.PcpEsquerdo);
                    // "·" no lugar do 0.
                    var coluna = Texto(pcp == 0 ? "·" : pcp.ToString(CultureInfo.InvariantCulture), false, true, 12);
                    coluna.Foreground = Recurso("IsTextoSecundario");
                    Registrar(Celula(coluna, linha, ColunaDe(n, lado)), codigo, soNoDescontar: false);
                }
            // Computed once at build time, unlike the tenho and cortar totals, which are
            // recomputed by updaters.
            var totalPcp = Texto(daFaca().Sum(x => x.PcpDireito + x.PcpEsquerdo).ToString(CultureInfo.InvariantCulture), false, true, 12);
            totalPcp.Foreground = Recurso("IsTextoSecundario");
            Registrar(Celula(totalPcp, linha, ColunaDoTotal), codigo, soNoDescontar: false);

            // Linha o que já tenho (só no modo Descontar)
            linha = NovaLinha();
            // Every cell of the tenho row is registered as Descontar-only, so the whole row hides
            // in Informar mode.
            Registrar(Celula(RotuloDaLinha("tenho"), linha, 0), codigo, soNoDescontar: true);
            foreach (var n in _numeros)
                foreach (var lado in new[] { true, false })
                {
                    var l = porNumeral(n);
                    // Placeholders are registered too, so they hide together with the rest of the
                    // row.
                    if (l == null) { Registrar(Celula(Texto("", false), linha, ColunaDe(n, lado)), codigo, true); continue; }
                    var doLado = lado;
                    // An empty box stores 0 on that side; Calcular then recomputes only this line
                    // for the current mode.
                    var caixa = Caixa(valor => { if (doLado) l.TenhoDireito = valor ?? 0; else l.TenhoEsquerdo = valor ?? 0;
                                                 GradePersonalizada.Calcular(l, _modo); });
                    _atualizadores.Add(() =>
                    {
                        var ch = doLado ? l.TenhoDireito : l.TenhoEsquerdo;
                        var cp = doLado ? l.PcpDireito : l.PcpEsquerdo;
                        var cu = doLado ? l.DoEstoqueDireito : l.DoEstoqueEsquerdo;
                        caixa.Text = ch == 0 ? "" : ch.ToString(CultureInfo.InvariantCulture);
                        // Orange when "tenho" exceeds the PCP, green when some pieces came from
                        // stock, otherwise white. Example: PCP 5 and tenho 7 gives "2 a mais do
                        // que o PCP pede (5)"; stock 3 and tenho 5 gives "3 do estoque de sobras +
                        // 2 contada(s)".
                        caixa.Background = ch > cp ? Recurso("IsEstadoAvisoFundo")
                                         : cu > 0 ? Recurso("IsEstadoOkFundo") : Brushes.White;
                        caixa.ToolTip = ch > cp ? $"{ch - cp} a mais do que o PCP pede ({cp}) - não entram no corte"
                                      : cu > 0 ? $"{cu} do estoque de sobras" + (ch > cu ? $" + {ch - cu} contada(s)" : "")
                                      : null;
                    });
                    Registrar(Celula(caixa, linha, ColunaDe(n, lado)), codigo, soNoDescontar: true);
                }
            var totalTenho = Texto("", false, true);
            _atualizadores.Add(() => totalTenho.Text = daFaca().Sum(x => x.TenhoDireito + x.TenhoEsquerdo)
                                                             .ToString(CultureInfo.InvariantCulture));
            Registrar(Celula(totalTenho, linha, ColunaDoTotal), codigo, soNoDescontar: true);

            // Linha o que cortar (sempre)
            linha = NovaLinha();
            Registrar(Celula(RotuloDaLinha("cortar"), linha, 0), codigo, soNoDescontar: false);
            foreach (var n in _numeros)
                foreach (var lado in new[] { true, false })
                {
                    var l = porNumeral(n);
                    if (l == null) { Registrar(Celula(Texto("", false), linha, ColunaDe(n, lado)), codigo, false); continue; }
                    var doLado = lado;
                    // Outside Informar mode the typed value is ignored; the updater also makes the
                    // box read-only there, which stops confirmar earlier.
                    var caixa = Caixa(valor => { if (_modo != ModoDaGradePersonalizada.Informar) return;
                                                 if (doLado) l.CortarDireito = valor ?? 0; else l.CortarEsquerdo = valor ?? 0;
                                                 GradePersonalizada.Calcular(l, _modo); });
                    caixa.FontWeight = FontWeights.SemiBold;
                    _atualizadores.Add(() =>
                    {
                        var c = doLado ? l.CortarDireito : l.CortarEsquerdo;
                        var editavel = _modo == ModoDaGradePersonalizada.Informar;
                        // Zero shows as blank in an editable box and as "0" in a read-only one.
                        caixa.Text = c == 0 ? (editavel ? "" : "0") : c.ToString(CultureInfo.InvariantCulture);
                        caixa.IsReadOnly = !editavel;
                        // Read-only cells are also taken out of the Tab order.
                        caixa.IsTabStop = editavel;
                        // Só a caixa editável tem campo; nas outras o 0 aparece como texto comum (sem a borda de
                        // caixa, que de longe parecia um campo em branco para preencher).
                        caixa.Background = editavel ? Brushes.White : Brushes.Transparent;
                        caixa.BorderThickness = editavel ? new Thickness(1) : new Thickness(0);
                        caixa.Foreground = c == 0 ? Recurso("IsTextoApagado") : Recurso("IsTexto");
                    });
                    Registrar(Celula(caixa, linha, ColunaDe(n, lado)), codigo, soNoDescontar: false);
                }
            var totalCortar = Texto("", true, true);
            _atualizadores.Add(() => totalCortar.Text = daFaca().Sum(x => x.CortarDireito + x.CortarEsquerdo)
                                                              .ToString(CultureInfo.InvariantCulture));
            Registrar(Celula(totalCortar, linha, ColunaDoTotal), codigo, soNoDescontar: false);
        }

        private TextBlock RotuloDaLinha(string texto)
        {
            var t = Texto(texto, false);
            t.Margin = new Thickness(0, 3, 8, 3);
            t.HorizontalAlignment = HorizontalAlignment.Right;
            t.Foreground = Recurso("IsTextoSecundario");
            return t;
        }

        // ---------------------------------------------------------------------
        private void Atualizar()
        {
            // The flag is reset in finally, so an exception in an updater cannot leave every box
            // ignoring input.
            _atualizando = true;
            try
            {
                // Updaters run in the order they were registered, so each cell is repainted from
                // the current _linhas.
                foreach (var atualizar in _atualizadores) atualizar();
                AtualizarResumo();
            }
            finally { _atualizando = false; }
        }

        private void AtualizarResumo()
        {
            // All summary figures come from one Resumir call over the base map and the current
            // lines.
            var resumo = GradePersonalizada.Resumir(_base, _linhas);
            // Example in Descontar mode: "Cortar: 10 peça(s) de 24 do PCP · tenho: 14 (4 do
            // estoque de sobras) · ≈ …".
            txtResumo.Text = string.Format("Cortar: {0} peça(s) de {1} do PCP", resumo.PecasACortar, resumo.PecasDoPcp) +
                (_modo == ModoDaGradePersonalizada.Descontar ? string.Format(" · tenho: {0}", resumo.PecasTenho) +
                    (resumo.PecasDoEstoque > 0 ? string.Format(" ({0} do estoque de sobras)", resumo.PecasDoEstoque) : "") : "") +
                string.Format(" · ≈ {0} de {1} pares", resumo.ParesEquivalentes, resumo.ParesDoPcp);

            // Entries are grouped by trimmed, upper-cased code and unit, so one material listed
            // with two units gives two entries. Amounts are summed and printed with three decimals
            // in pt-BR, e.g. 1.5 of 3 becomes "1,500 de 3,000".
            txtConsumo.Text = "Consumo do PCP rateado pelas peças: " + string.Join("  ·  ",
                resumo.Facas.GroupBy(f => new { Codigo = (f.Codigo ?? "").Trim().ToUpperInvariant(),
                                                Unidade = (f.Unidade ?? "").Trim().ToUpperInvariant() })
                            .Select(g => g.Key.Codigo + " " + g.First().Material
                                         + string.Format(PtBr, ": {0:0.000} de {1:0.000} {2}",
                                               g.Sum(f => f.ConsumoPcpRateado),
                                               g.Sum(f => f.ConsumoPcpInteiro), g.First().Unidade)));

            // The excess warning appears only in Descontar mode, where "tenho" can exceed the PCP.
            if (_modo == ModoDaGradePersonalizada.Descontar && resumo.Excedente > 0)
            {
                txtAviso.Text = string.Format("⚠ {0} peça(s) a mais do que a grade do PCP pede (em laranja) - não entram no corte. Lance-as no estoque de sobras para não se perderem.", resumo.Excedente);
                txtAviso.Visibility = Visibility.Visible;
            }
            else
            {
                txtAviso.Visibility = Visibility.Collapsed;
            }
            // Saving is possible only when at least one piece is left to cut.
            btnGravar.IsEnabled = resumo.PecasACortar > 0;
        }

        /// <summary>Mostra/esconde cada linha da tabela, em função do modo e dos materiais recolhidos.</summary>
        private void AplicarVisibilidade()
        {
            foreach (var linha in _linhasVisiveis)
            {
                // A cell is visible when its material is not collapsed and it is not
                // Descontar-only, or the mode is Descontar.
                var visivel = !_recolhidos.Contains(linha.Codigo)
                              && (!linha.SoNoDescontar || _modo == ModoDaGradePersonalizada.Descontar);
                linha.Elemento.Visibility = visivel ? Visibility.Visible : Visibility.Collapsed;
            }
            // The label reads "Mostrar facas" only when every material is collapsed; with no
            // materials, All is true and it reads that way too.
            txtRecolher.Text = _materiais.All(m => _recolhidos.Contains(m.Codigo)) ? "Mostrar facas" : "Recolher facas";
        }

        private void btnRecolher_Click(object sender, RoutedEventArgs e)
        {
            // If every material is collapsed, all are expanded; otherwise, including a partly
            // collapsed table, all are collapsed.
            var todosRecolhidos = _materiais.All(m => _recolhidos.Contains(m.Codigo));
            _recolhidos.Clear();
            if (!todosRecolhidos) foreach (var m in _materiais) _recolhidos.Add(m.Codigo);
            AplicarVisibilidade(); Atualizar();
        }

        private void btnZerar_Click(object sender, RoutedEventArgs e)
        {
            // With no "tenho" anywhere there is nothing to reset, and no question is asked.
            if (_linhas.All(l => l.TenhoDireito + l.TenhoEsquerdo == 0)) return;
            if (Mensagem.Show(this, "Zerar o \"tenho\" de todas as facas?", Titulo,
                              MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            GradePersonalizada.ZerarTenho(_linhas, _modo);
            Atualizar();
        }

        private void btnPuxarEstoque_Click(object sender, RoutedEventArgs e)
        {
            // Clearing focus makes the box being edited lose focus, so confirmar commits its value
            // before _linhas is read.
            Keyboard.ClearFocus();
            // Confirmation is asked only when some "tenho" was already typed, since the stock
            // values replace it.
            if (_linhas.Any(l => l.TenhoDireito + l.TenhoEsquerdo > 0)
                && Mensagem.Show(this, "Nas facas e números que o estoque de sobras tiver, o \"tenho\" digitado será trocado pelo que está no estoque. Os outros continuam como estão.\n\nPuxar do estoque?",
                                 Titulo, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            // The wait cursor is reset before each message box and again in finally.
            Mouse.OverrideCursor = Cursors.Wait;
            int puxadas;
            // An InvalidOperationException is shown as a warning with its own message; any other
            // exception is logged and shown as an error.
            try { puxadas = _servico.PuxarDoEstoque(_base, _linhas); }
            catch (InvalidOperationException ex)
            {
                Mouse.OverrideCursor = null;
                Mensagem.Show(this, ex.Message, Titulo, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                RegistrarErro("puxar do estoque de sobras (mapa " + _base.Mapa + ")", ex);
                Mensagem.Erro(this, "Não foi possível ler o estoque de sobras.", ex, null, "BridaRix");
                return;
            }
            finally { Mouse.OverrideCursor = null; }

            // A successful pull changes _linhas, so everything is repainted before the notice.
            Atualizar();
            Mensagem.Notificar(this, puxadas > 0
                ? string.Format("{0} peça(s) do estoque de sobras (em verde). Elas ficam reservadas para este mapa ao gravar.", puxadas)
                : "O estoque de sobras não tem peças destas facas e números.", 3200);
        }

        private void btnGravar_Click(object sender, RoutedEventArgs e)
        {
            // As when pulling from stock, clearing focus commits a pending edit before the lines
            // are saved.
            Keyboard.ClearFocus();
            // The number is trimmed, and a blank number is rejected before any file name check.
            var numero = (txtNumero.Text ?? "").Trim();
            if (numero.Length == 0)
            {
                Mensagem.Show(this, "Informe o número do novo mapa.", Titulo, MessageBoxButton.OK, MessageBoxImage.Information);
                txtNumero.Focus();
                return;
            }
            // Nome igual ao do mapa base (no disco, maiúsculas não contam): o mapa gravado cairia em cima do
            // mapa pendente original.
            if (string.Equals(MapaDeCorte.NomeDoArquivo(numero), MapaDeCorte.NomeDoArquivo(_base.Mapa), StringComparison.OrdinalIgnoreCase))
            {
                Mensagem.Show(this, "O número do novo mapa não pode ser o do mapa do PCP (ex.: " + _base.Mapa + "-GP1).",
                              Titulo, MessageBoxButton.OK, MessageBoxImage.Information);
                txtNumero.Focus();
                return;
            }

            Mouse.OverrideCursor = Cursors.Wait;
            // The service receives the same line list and mode shown on screen, plus the reason
            // text and the Windows user name.
            try { Resultado = _servico.Gravar(_base, _linhas, _modo, numero, txtMotivo.Text,
                                              _pastaDoProjeto, Environment.UserName); }
            catch (InvalidOperationException ex)
            {
                Mouse.OverrideCursor = null;
                Mensagem.Show(this, ex.Message, Titulo, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                RegistrarErro("gravar a grade personalizada " + numero, ex);
                Mensagem.Erro(this, "Não foi possível gravar o mapa da grade personalizada.", ex, null, "BridaRix");
                return;
            }
            finally { Mouse.OverrideCursor = null; }

            var mapa = Resultado.Mapa;
            // Reserved pieces are counted on both sides.
            var reservadas = Resultado.Reservadas.Sum(u => u.Direito + u.Esquerdo);
            // Example: "Mapa X-GP1 gravado nos mapas pendentes: 12 peça(s) a cortar (3 facas).".
            var mensagem = $"Mapa {mapa.Mapa} gravado nos mapas pendentes: {mapa.TotalDePecasDeReposicao()} peça(s) a cortar "
                         + $"({mapa.Itens.Count} faca{(mapa.Itens.Count == 1 ? "" : "s")}).";
            if (reservadas > 0) mensagem += $"\n\n{reservadas} peça(s) do estoque de sobras ficaram reservadas para ele.";
            if (Resultado.Avisos.Count > 0) mensagem += "\n\n" + string.Join("\n", Resultado.Avisos);
            mensagem += "\n\nPara cortar: selecione o mapa na lista → Conferir e encaixar.";

            // The icon becomes a warning when the service returned any warnings.
            Mensagem.Show(this, mensagem, Titulo, MessageBoxButton.OK,
                          Resultado.Avisos.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Asterisk);
            // The window closes only after a successful save; every failure path returns earlier
            // and leaves it open.
            Close();
        }

        // ---------------------------------------------------------------------
        // Peças da grade

        private int NovaLinha()
        {
            // Each table row has Auto height; the returned index is the new row's position.
            grdTabela.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            return grdTabela.RowDefinitions.Count - 1;
        }

        /// <summary>
        /// Wraps content in a border placed at the given cell and returns the border, so callers
        /// can register it for visibility.
        /// </summary>
        private Border Celula(UIElement conteudo, int linha, int coluna, int colunas = 1,
                              Brush fundo = null, int linhas = 1)
        {
            // Only the right and bottom edges are drawn, so neighbouring cells share a single
            // dividing line.
            var borda = new Border
            {
                Child = conteudo,
                BorderBrush = Recurso("IsDivisoria"),
                BorderThickness = new Thickness(0, 0, 1, 1),
                Background = fundo ?? Brushes.Transparent
            };
            Grid.SetRow(borda, linha);
            Grid.SetColumn(borda, coluna);
            // Spans are set only when greater than 1, leaving the grid defaults otherwise.
            if (colunas > 1) Grid.SetColumnSpan(borda, colunas);
            if (linhas > 1) Grid.SetRowSpan(borda, linhas);
            grdTabela.Children.Add(borda);
            return borda;
        }

        /// <summary>
        /// Links a cell to its material and to whether it belongs only to Descontar mode, for
        /// AplicarVisibilidade.
        /// </summary>
        private void Registrar(UIElement elemento, string codigo, bool soNoDescontar) =>
            _linhasVisiveis.Add(new LinhaVisivel { Elemento = elemento, Codigo = codigo, SoNoDescontar = soNoDescontar });

        /// <summary>
        /// Shared text cell: vertically centred, trimmed with an ellipsis, centred horizontally
        /// only on request.
        /// </summary>
        private static TextBlock Texto(string texto, bool negrito, bool centro = false, double tamanho = 12) =>
            new TextBlock
            {
                Text = texto,
                FontWeight = negrito ? FontWeights.SemiBold : FontWeights.Normal,
                FontSize = tamanho,
                Margin = new Thickness(6, 3, 6, 3),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = centro ? HorizontalAlignment.Center : HorizontalAlignment.Left,
                TextTrimming = TextTrimming.CharacterEllipsis
            };

        /// <summary>
        /// Builds a numeric entry box. aoConfirmar gets null for an empty or unparsable box,
        /// otherwise the number; MaxLength 4 caps input at 9999.
        /// </summary>
        private TextBox Caixa(Action<int?> aoConfirmar)
        {
            var caixa = new TextBox
            {
                Height = 22,
                Margin = new Thickness(2),
                Padding = new Thickness(0),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                MaxLength = 4
            };

            // Só dígitos: nem ponto/vírgula decimal nem sinal de menos são aceitos digitando ou colando.

            // Com foco: guarda o texto ao entrar e seleciona tudo (digitar substitui o valor antigo). Sem
            // foco: o clique só dá o foco, sem posicionar o cursor, para não desfazer a seleção.
            string aoEntrar = null;
            // The text on entry is the baseline that confirmar compares against to decide whether
            // anything changed.
            caixa.GotKeyboardFocus += (s, e) => { aoEntrar = caixa.Text; caixa.SelectAll(); };
            // A click on an unfocused box is swallowed and replaced by Focus, so
            // GotKeyboardFocus's SelectAll is not undone by caret placement.
            caixa.PreviewMouseLeftButtonDown += (s, e) =>
            {
                if (caixa.IsKeyboardFocusWithin) return;
                e.Handled = true;
                caixa.Focus();
            };
            // Any typed character that is not a digit is rejected.
            caixa.PreviewTextInput += (s, e) => e.Handled = e.Text.Any(c => !char.IsDigit(c));
            DataObject.AddPastingHandler(caixa, (s, e) =>
            {
                var texto = e.DataObject.GetDataPresent(DataFormats.UnicodeText) ? e.DataObject.GetData(DataFormats.UnicodeText) as string : null;
                // A paste is cancelled when it is not text or when its trimmed text has anything
                // but digits.
                if (texto == null || texto.Trim().Any(c => !char.IsDigit(c))) e.CancelCommand();
            });

            Action confirmar = () =>
            {
                // Also stops a re-entrant confirm while updaters are rewriting the boxes.
                if (_atualizando) return;
                if (caixa.IsReadOnly) return;   // campo que não é editável neste modo: nada para gravar
                if (caixa.Text == aoEntrar) return;   // entrou e saiu sem mexer: nada para gravar
                var texto = (caixa.Text ?? "").Trim();
                // NumberStyles.None accepts only digits; a value that fails to parse is passed as
                // null.
                aoConfirmar(texto.Length == 0 ? (int?)null
                                              : (int.TryParse(texto, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : (int?)null));
                // The baseline is set before Atualizar so a re-entrant confirm sees no change, and
                // again after it so the baseline matches the repainted text. Example: typing "05"
                // stores 5, the updater shows "5", and aoEntrar becomes "5".
                aoEntrar = caixa.Text;
                Atualizar();
                aoEntrar = caixa.Text;
            };
            // Leaving the box confirms it, which is what ClearFocus relies on in the button
            // handlers.
            caixa.LostKeyboardFocus += (s, e) => confirmar();
            caixa.KeyDown += (s, e) =>
            {
                // Enter confirms and moves focus to the next control, which in turn triggers the
                // focus-loss confirm, now without a change.
                if (e.Key != Key.Return) return;
                e.Handled = true;
                confirmar();
                caixa.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            };
            return caixa;
        }

        private static void RegistrarErro(string contexto, Exception ex)
        {
            // Iniciar may return null, so the error call is skipped in that case; using accepts a
            // null resource.
            using (var diagnostico = RegistroDeDiagnostico.Iniciar("GradePersonalizada", contexto))
                diagnostico?.Erro(contexto, ex);
        }

        /// <summary>Recurso (brush) da paleta. Chave faltando vira transparente (TryFindResource em vez de
        /// FindResource, que jogaria exceção).</summary>
        private Brush Recurso(string chave) =>
            TryFindResource(chave) as Brush ?? Brushes.Transparent;

        /// <summary>
        /// Codes match after trimming and ignoring case, with null treated as "".
        /// </summary>
        private static bool MesmoCodigo(string a, string b) =>
            string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

        /// <summary>Um material do mapa do PCP, na tabela, com as suas facas.</summary>
        private class MaterialDaTabela
        {
            /// <summary>
            /// Trimmed code that groups the material's knives and keys _recolhidos.
            /// </summary>
            public string Codigo;
            public string Material;
            /// <summary>
            /// Map items in the order they appear in the PCP map; a knife row is built for each
            /// one.
            /// </summary>
            public List<ItemDoMapa> Facas;
        }

        /// <summary>Elemento da tabela (linha de uma faca do material) que some quando o material está recolhido ou o modo não o usa.</summary>
        private class LinhaVisivel
        {
            /// <summary>
            /// The Border returned by Celula, whose Visibility is toggled.
            /// </summary>
            public UIElement Elemento;
            public string Codigo;
            /// <summary>
            /// True only for cells of the tenho row.
            /// </summary>
            public bool SoNoDescontar;
        }
    }
}
