/*
 * Shows a cutting map's fitting screen and compares a new calculation with the saved one, material
 * by material. The constructor checks its dependencies and restores the operator's saved choices
 * from PreferenciasDeJanela. If the operator agrees, it first moves a conference map onto a single
 * material, then fills the header, lists and buttons and shows any saved result. A 15-second timer
 * adds liveness lines to the diagnostic log, but only once that log has been created. During a
 * recalculation, PrepararComparacao builds one row per material and hooks progress and completion
 * callbacks into the request; those callbacks run on the UI thread and update rows through
 * LinhaDaComparacao and ConcluirNaComparacao.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using BridaRix.Application;
using BridaRix.Application.Interfaces;
using BridaRix.Domain.Consumo;
using BridaRix.Domain.Projetos;
using BrineZo.Presentation;
using TelveLin;

namespace BridaRix
{
    // Tela do ENCAIXE DO MAPA: calcula o encaixe dos materiais do mapa e compara o novo com o
    // encaixe gravado.
    public partial class FrmEncaixeDoMapa : Window
    {
        private readonly MapaDeCorte _mapa;
        private readonly string _modelo;           // modelo do desenho aberto
        private readonly List<PecaDoDesenho> _pecas;
        private readonly IMateriaisService _materiais;
        private readonly IEncaixeNoCorelService _corel;
        private readonly double _toleranciaPercentual;
        private readonly double _limiteDePlacaMm;
        private readonly double _ancoragemMm;
        /// <summary>
        /// Name used for output files: the project's model if there is a project, otherwise the
        /// grouped source's name, otherwise the model open in the drawing, otherwise an empty
        /// string.
        /// </summary>
        private string ModeloParaArquivos => _projeto?.Modelo ?? _agrupado?.Nome ?? _modelo ?? "";
        /// <summary>
        /// The log is started on first read of this property and kept in _registro, so later reads
        /// reuse the same log; reading _registro directly never creates it.
        /// </summary>
        private RegistroDeDiagnostico Registro => _registro ?? (_registro = RegistroDeDiagnostico.Iniciar(
            "Encaixe_" + _mapa.Mapa,
            "mapa " + _mapa.Mapa + " · talão " + _mapa.Talao + " · modelo '" + _modelo
            + "' · projeto '" + _projeto?.Modelo + "'"));
        private CancellationTokenSource _cancelamento;
        private readonly DispatcherTimer _pulso = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };     // registra que o app está vivo enquanto a janela de encaixe está aberta
        private readonly Stopwatch _relogioDoCalculo = new Stopwatch();
        /// <summary>
        /// Once started, ticks every second and calls MostrarTempoDecorrido(false); nothing in the
        /// constructor starts it, unlike the liveness timer.
        /// </summary>
        private readonly DispatcherTimer _tempoDecorrido = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        private ResultadoDoEncaixeDoMapa _resultado;
        private RegistroDeDiagnostico _registro;
        private readonly ProjetoEncontrado _projeto;           // pasta/arquivo do modelo, para gravar o mapa
        private readonly ServicosDeSaidaDoConsumo _saidas;     // null = sem saídas
        private readonly Func<bool> _gravarMapa;               // grava o mapa - devolve se deu certo
        private readonly FonteDoAgrupado _agrupado;            // null = encaixe de um modelo só
        private List<PaginaDeCorte> _paginasGeradas;
        private string _ultimaMescla;

        #region Passos guiados e encaixes que a máquina já guardou

        private bool _novoFicouAtivo;
        private List<LinhaDeComparacao> _comparacao;  // novo × gravado de CADA material na hora, enquanto refaz

        private int _buscaDeProntos;

        private const int MinutosPadraoDaBusca = 10;
        private const int MaximoDeMinutosDaBusca = 240;
        private const int MaximoDeTentativas = 200;

        private bool _preenchendoEstrategia;
        private OpcoesDoLote _lote;
        private Dictionary<string, string> _tentativaForcada;
        private Dictionary<string, List<TentativaFeita>> _tentativasAnteriores;
        private bool _loteTerminado;
        private bool _falhouNoLote;
        private int _arquivosDoLote;
        private string _relatorioDoLote;
        private readonly List<string> _avisosDoLote = new List<string>();
        private const double ToleranciaDoArquivoMm = 0.02;

        private readonly ObservableCollection<OpcaoDeGrupo> _grupos = new ObservableCollection<OpcaoDeGrupo>();
        private LayoutDoEncaixe _layout;
        private ParametrosDoEncaixe _parametros;

        private Dictionary<string, QuantidadeDeReposicao> _doEstoque;
        private bool _estoqueConsultado;

        #endregion

        /// <summary>
        /// mapa, materiais and corel are required and throw ArgumentNullException when null; a null
        /// pecas becomes an empty list and the other optional services may stay null.
        /// </summary>
        public FrmEncaixeDoMapa(MapaDeCorte mapa, string modelo, List<PecaDoDesenho> pecas,
            IMateriaisService materiais, IEncaixeNoCorelService corel,
            double toleranciaPercentual, double limiteDePlacaMm,
            ProjetoEncontrado projeto = null, ServicosDeSaidaDoConsumo saidas = null,
            Func<bool> gravarMapa = null, FonteDoAgrupado agrupado = null, double ancoragemMm = 25,
            int tentativasPadrao = 10, bool porFacaPadrao = false)
        {
            // A negative anchoring value is clamped, so -5 becomes 0 while 25 stays 25.
            _ancoragemMm = Math.Max(0, ancoragemMm);
            InitializeComponent();
            // A prévia fica aberta ou fechada do jeito em que o operador deixou.
            expPrevia.IsExpanded = PreferenciasDeJanela.Ler("Encaixe.PreviaAberta") != "0";
            expPrevia.Expanded += (s0, e0) => PreferenciasDeJanela.Gravar("Encaixe.PreviaAberta", "1");
            expPrevia.Collapsed += (s0, e0) => PreferenciasDeJanela.Gravar("Encaixe.PreviaAberta", "0");
            // With nothing saved, "stop above PCP" starts checked because any value other than "0"
            // counts as on, while "generate on finish" and the optimized search start unchecked
            // unless "1" was saved.
            chkPararAcimaDoPcp.IsChecked = PreferenciasDeJanela.Ler("Encaixe.PararAcimaDoPcp") != "0";
            chkGerarAoTerminar.IsChecked = PreferenciasDeJanela.Ler("Encaixe.GerarAoTerminar") == "1";
            chkGerarAoTerminar.Checked += (s0, e0) => PreferenciasDeJanela.Gravar("Encaixe.GerarAoTerminar", "1");
            chkGerarAoTerminar.Unchecked += (s0, e0) => PreferenciasDeJanela.Gravar("Encaixe.GerarAoTerminar", "0");
            chkPararAcimaDoPcp.Checked += (s0, e0) => PreferenciasDeJanela.Gravar("Encaixe.PararAcimaDoPcp", "1");
            chkBuscaOtimizada.IsChecked = PreferenciasDeJanela.Ler("Encaixe.BuscaOtimizada") == "1";
            chkBuscaOtimizada.Checked += (s0, e0) =>
            {
                PreferenciasDeJanela.Gravar("Encaixe.BuscaOtimizada", "1");
                chkBuscaDoGravado.IsEnabled = true;
            };
            chkBuscaOtimizada.Unchecked += (s0, e0) =>
            {
                PreferenciasDeJanela.Gravar("Encaixe.BuscaOtimizada", "0");
                chkBuscaDoGravado.IsEnabled = false;
            };
            // IsChecked was set before the Checked and Unchecked handlers were attached, so they
            // did not fire; this line syncs the dependent checkbox with the restored state.
            chkBuscaDoGravado.IsEnabled = chkBuscaOtimizada.IsChecked == true;
            SelecionarTempoDaBusca(PreferenciasDeJanela.Ler("Encaixe.TempoDaBusca"));
            txtTempoDaBusca.LostFocus += (s0, e0) =>
            {
                // Only a positive minute count is saved, so an empty or invalid entry leaves the
                // last saved value unchanged.
                int minutos = MinutosDaBusca();
                if (minutos > 0) PreferenciasDeJanela.Gravar("Encaixe.TempoDaBusca",
                    minutos.ToString(CultureInfo.InvariantCulture));
            };
            chkPararAcimaDoPcp.Unchecked += (s0, e0) => PreferenciasDeJanela.Gravar("Encaixe.PararAcimaDoPcp", "0");
            // These three handlers run in the order they are added, after the window loads, so by
            // then every field below has been assigned.
            Loaded += (s0, e0) => AtualizarPassos();
            Loaded += (s0, e0) => ProcurarSugestoesDeEstrategia();
            Loaded += (s0, e0) => ProcurarEncaixesProntos();
            // Any enabled-state change of these buttons refreshes the guided steps, including the
            // enabling done later in this constructor.
            btnGerarArquivos.IsEnabledChanged += (s0, e0) => AtualizarPassos();
            btnGerarDocumento.IsEnabledChanged += (s0, e0) => AtualizarPassos();
            btnRelatorio.IsEnabledChanged += (s0, e0) => AtualizarPassos();
            btnCalcular.IsEnabledChanged += (s0, e0) => AtualizarPassos();
            LimitadorDeJanela.PrenderNaAreaDoCorel(this);

            _mapa = mapa ?? throw new ArgumentNullException(nameof(mapa));
            _modelo = modelo;
            _pecas = pecas ?? new List<PecaDoDesenho>();
            _materiais = materiais ?? throw new ArgumentNullException(nameof(materiais));
            _corel = corel ?? throw new ArgumentNullException(nameof(corel));
            _toleranciaPercentual = toleranciaPercentual;
            _limiteDePlacaMm = limiteDePlacaMm;
            _projeto = projeto;
            _saidas = saidas;
            _gravarMapa = gravarMapa;
            _agrupado = agrupado;

            // Mapa de CONFERÊNCIA: todas as facas do modelo em UM material só (CONF), num encaixe
            // único, para CONTAR as peças. Se o mapa ainda tem as facas em materiais separados
            // (gravado antes), passa na hora de abrir - com confirmação, porque os insumos e o
            // encaixe anterior saem do mapa (o material antigo de cada faca fica guardado).
            if (MapaDeConferencia.PrecisaUnificar(_mapa))
            {
                // The count is of distinct material codes among the map's cutting items, which
                // tells the operator how many materials would be merged.
                var pergunta = "O mapa de conferência " + _mapa.Mapa + " ainda tem as facas em "
                    + _mapa.ItensDeCorte().Select(i => i.Codigo).Distinct().Count() + " materiais.\n\n"
                    + "Passar todas para o material único CONF"
                    + "? O modelo inteiro sai num encaixe só, para a contagem das peças. "
                    + "(O material de cada faca fica guardado; os insumos e o encaixe anterior"
                    + " saem do mapa.)";
                if (Mensagem.Show(pergunta, "Mapa de conferência",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    MapaDeConferencia.UnificarMaterial(_mapa);
                    // Any exception from saving is ignored and the unification stays applied in
                    // memory, even if the save did not succeed.
                    try { _gravarMapa?.Invoke(); } catch { }
                }
            }

            Title = "Encaixe do Mapa " + _mapa.Mapa;
            // No agrupado o cabeçalho mostra os modelos em vez do talão.
            lblMapa.Text = _agrupado != null
                ? "Encaixe agrupado " + _mapa.Mapa + "  ·  " + _mapa.DescreverQuantidade()
                  + "  ·  modelos: " + _agrupado.Descricao
                  + "  ·  tolerância ±" + _toleranciaPercentual.ToString("0.#", PtBr) + "%"
                : "Mapa " + _mapa.Mapa + "  ·  talão " + _mapa.Talao
                  + "  ·  " + _mapa.DescreverQuantidade()
                  + "  ·  modelo no desenho: " + _modelo
                  + "  ·  tolerância ±" + _toleranciaPercentual.ToString("0.#", PtBr) + "%";

            PreencherMateriais();
            PreencherEstrategia();
            MostrarRetalhos();
            // The default per-knife choice is applied first and then forced off for conference or
            // replacement maps, so the type of map overrides porFacaPadrao.
            chkPorFaca.IsChecked = porFacaPadrao;
            SelecionarTentativas(tentativasPadrao);
            if (MapaDeConferencia.Eh(_mapa) || MapaDeReposicao.Eh(_mapa))
            {
                chkPorFaca.IsChecked = false;
            }
            PreencherFiltrosDeCorte();

            // The report needs output services and a saved result; file generation needs output
            // services and an available layout.
            btnRelatorio.IsEnabled = SaidasDisponiveis && _mapa.Resultado != null;
            btnHistorico.IsEnabled = Historico() != null;
            btnGerarArquivos.IsEnabled = SaidasDisponiveis && LayoutDisponivel;
            if (LayoutDisponivel)
                txtRodape.Text = "Encaixe calculado em " + _mapa.Resultado.CalculadoEm
                    + ": dá para gerar os arquivos de corte direto (escolha o filtro e clique em \"Gerar arquivos\").";

            // A cada 15 s, enquanto a janela está aberta, o registro de diagnóstico ganha uma linha
            // dizendo que ela segue viva (ativa ou em segundo plano).
            _pulso.Tick += (s, e) =>
            {
                // Writes only when some other code has already created the log, so the pulse never
                // starts a diagnostic session on its own.
                if (_registro != null)
                    _registro.Memoria("pulso (janela "
                        + (IsActive ? "ativa" : "em segundo plano") + ")");
            };
            _pulso.Start();
            // O tempo decorrido do cálculo, atualizado a cada segundo.
            _tempoDecorrido.Tick += (s, e) => MostrarTempoDecorrido(false);
            if (_mapa.Resultado != null)
                MostrarResultadoGravado();

            // When the previous session for this map did not finish, this warning replaces any
            // footer text set above about generating files from the saved fit.
            var sessaoInterrompida = ColetaDeDiagnostico.UltimaSessaoInterrompida(_mapa);
            if (sessaoInterrompida != null)
                txtRodape.Text = string.Format("⚠ A última sessão de encaixe deste mapa ({0:dd/MM HH:mm}) não terminou - o Corel pode ter fechado. ",
                        sessaoInterrompida.LastWriteTime)
                    + "Use \"Coletar diagnóstico...\" para enviar o registro.";
        }

        /// <summary>
        /// Fills the offcut summary; in grouped mode the button is disabled and the summary
        /// explains why instead.
        /// </summary>
        private void MostrarRetalhos()
        {
            if (_agrupado != null)
            {
                btnRetalhos.IsEnabled = false;
                txtRetalhos.Text = "(não disponível no encaixe agrupado)";
                return;
            }

            var texto = PlacaDeRetalho.Resumo(_mapa.Retalhos);
            // Only spreads with more than one layer are listed; a null list is treated as empty.
            var enfestos = (_mapa.EnfestoDosRetalhos ?? new List<EnfestoDosRetalhos>()).Where(e => e.Camadas > 1).ToList();
            if (texto.Length > 0 && enfestos.Count > 0)
                texto += " · enfesto: " + string.Join(", ", from e in enfestos
                                                            select e.Codigo + " " + e.Camadas + " camadas");

            // Each unchecked plate counts at least once, so quantities of 0 and 3 add up to 1 + 3
            // = 4.
            var desmarcadas = (_mapa.Retalhos ?? new List<PlacaDeRetalho>())
                .Where(p => p != null && !p.Usar).Sum(p => Math.Max(1, p.Quantidade));
            if (desmarcadas > 0)
                texto += " · " + desmarcadas + " placa(s) desmarcada(s)";

            txtRetalhos.Text = texto.Length > 0 ? texto : "nenhuma - só o rolo";
            // Bold marks that offcuts are in use; the plain "roll only" text stays at normal
            // weight.
            txtRetalhos.FontWeight = texto.Length > 0
                ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal;
        }

        // O quadro do novo × gravado na hora: parte do que já está gravado e prepara a coluna
        // "novo", que vai sendo preenchida à medida que cada material melhora ou termina.
        private void PrepararComparacao(ICollection<string> codigos, EncaixeDoMapaService.Pedido pedido)
        {
            // Cleared first, so callbacks left over from an earlier run find no rows until a new
            // list is set below.
            _comparacao = null;
            var ultimo = _mapa.Resultado;
            // No comparison without a usable saved result or when the request is not per material;
            // the callbacks are then not attached.
            if (ultimo == null || ultimo.Cancelado || ultimo.Materiais == null || ultimo.Materiais.Count == 0
                || !pedido.PorMaterial)
            {
                pnlComparacao.Visibility = System.Windows.Visibility.Collapsed;
                return;
            }

            var opcoes = (lstMateriais.ItemsSource as IEnumerable<OpcaoDeMaterial>
                          ?? Enumerable.Empty<OpcaoDeMaterial>()).ToList();
            var linhas = new List<LinhaDeComparacao>();
            foreach (var codigo in codigos)
            {
                // Codes match after trimming and ignoring case, so " ab12 " finds "AB12".
                var gravado = ultimo.Materiais.FirstOrDefault(x => string.Equals(
                    (x.Codigo ?? "").Trim(), (codigo ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
                var opcao = opcoes.FirstOrDefault(o => string.Equals(
                    (o.Codigo ?? "").Trim(), (codigo ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
                // A saved material marked Incompleto gives no baseline (Anterior stays null), as
                // does a material with no saved entry; the label falls back to the option text or
                // the bare code.
                linhas.Add(new LinhaDeComparacao
                {
                    Codigo = codigo,
                    Material = gravado == null ? (opcao?.Texto ?? codigo) : (codigo + " " + gravado.Material).Trim(),
                    Anterior = gravado == null || gravado.Situacao != SituacaoDoEncaixe.Incompleto.ToString()
                        ? gravado?.MlCalculado : (double?)null,
                    MlPcp = gravado?.MlPcp ?? 0,
                });
            }

            // If no row has a baseline, the panel stays hidden and _comparacao stays null, so the
            // callbacks are never wired.
            if (!linhas.Any(l => l.Anterior.HasValue))
            {
                pnlComparacao.Visibility = System.Windows.Visibility.Collapsed;
                return;
            }
            _comparacao = linhas;
            dgComparacao.ItemsSource = linhas;
            lblComparacao.Text = "Refazendo " + linhas.Count + " material(is) - novo × encaixe gravado de "
                + ultimo.CalculadoEm + ":";
            pnlComparacao.Visibility = System.Windows.Visibility.Visible;

            // Progress may be reported off the UI thread, so each update is posted through the
            // Dispatcher. The 0.00005 margin ignores tiny differences: with a baseline of 10.0, a
            // value of 9.99996 is not below 9.99995 and shows "ainda não melhorou".
            pedido.AoMelhorarTentativa = (codigo, ml) => Dispatcher.BeginInvoke(new Action(() =>
            {
                var l = LinhaDaComparacao(codigo);
                // A row already finished ignores late progress, so a closing verdict is never
                // overwritten by an older partial result.
                if (l == null || l.Concluido) return;
                l.Novo = "≈ " + l.Texto(ml) + " · melhor tentativa até agora";
                l.MostrarDiferenca(ml);
                l.Veredito = l.Anterior.HasValue
                    ? (ml < l.Anterior.Value - 0.00005 ? "melhorando…" : "ainda não melhorou…") : "";
            }));
            pedido.AoConcluirMaterial = m => Dispatcher.BeginInvoke(
                new Action(() => ConcluirNaComparacao(m)));
        }

        /// <summary>
        /// Reads the field once into a local, so a reset to null during the lookup still sees a
        /// consistent list.
        /// </summary>
        private LinhaDeComparacao LinhaDaComparacao(string codigo)
        {
            var linhas = _comparacao;
            return linhas?.FirstOrDefault(l => string.Equals(
                (l.Codigo ?? "").Trim(), (codigo ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
        }

        private void ConcluirNaComparacao(ResultadoDoMaterial m)
        {
            var l = LinhaDaComparacao(m?.Codigo);
            if (l == null) return;
            l.Concluido = true;
            // The saved PCP value is kept unless the new result brings a positive one.
            if (m.MlPcp > 0) l.MlPcp = m.MlPcp;
            // When the material was not evaluated or has no value, the saved fit stays the choice
            // if there is one.
            if (m.Situacao == SituacaoDoEncaixe.NaoAvaliado || !m.MlCalculado.HasValue)
            {
                l.Novo = "não avaliado";
                l.Veredito = l.Anterior.HasValue ? "fica o gravado" : "";
                return;
            }
            var novo = m.MlCalculado.Value;
            l.NovoMl = novo;
            l.Novo = l.Texto(novo) + (m.Situacao == SituacaoDoEncaixe.Incompleto ? " · incompleto" : "");
            l.MostrarDiferenca(novo);
            // Without a baseline the new result wins, marked if incomplete; with a baseline, an
            // incomplete new result loses, and a complete one wins only when it is at least
            // 0.00005 below the saved value.
            if (!l.Anterior.HasValue)
                l.Veredito = m.Situacao == SituacaoDoEncaixe.Incompleto ? "o novo (incompleto)" : "✓ o novo";
            else if (m.Situacao == SituacaoDoEncaixe.Incompleto)
                l.Veredito = "✗ o gravado (novo incompleto)";
            else if (novo < l.Anterior.Value - 0.00005) l.Veredito = "✓ o novo (melhor)";
            else l.Veredito = "✗ o gravado (novo não melhorou)";
        }
    }
}
