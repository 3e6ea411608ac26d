/*
 * Code-behind for a WPF tab that opens over a CorelDRAW instance: it builds the tab's services,
 * tracks which project the active Corel document belongs to, and opens the tool windows. The
 * services that work only on files and settings are always built, while the ones that talk to
 * Corel are built only when a Corel application object exists, so every tool button checks its
 * services for null first. A two-second timer calls AtualizarProjetoAtivo, which fills
 * _chaveDocumentoMonitorado, _documentoAtivo and _projetoAtivo; the label, the project buttons,
 * the Produção menu, the export window and the save-version flow all read that cached state.
 * Actions that touch the working directory first pass through DiretorioDeTrabalhoProntoOuAvisar.
 * Windows open through NavegadorDeJanelas.AbrirRaiz, and a callback refreshes the project label,
 * the economy summary and the getting-started card when they close.
 */
using BridaRix.Application;
using BridaRix.Application.Interfaces;
using BridaRix.Domain.Consumo;
using BridaRix.Domain.Projetos;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace BridaRix
{
    public partial class ModelagemView
    {
        /// <summary>
        /// Service references for the whole tab. The ones that need Corel arrive null when the
        /// default constructor finds no CorelDRAW, so each handler that uses them checks for null
        /// and shows a message instead of opening its window.
        /// </summary>
        private readonly IPiquesService _piquesService;
        private readonly IMarcaPersonalizadaService _marcaPersonalizadaService;
        private readonly IOffsetsService _offsetsService;
        private readonly IPinosDeGabaritacaoService _pinosDeGabaritacaoService;
        private readonly IPinoMolaService _pinoMolaService;
        private readonly IVazadoresService _vazadoresService;
        private readonly IPiqueEmNoService _piqueEmNoService;
        private readonly IConfiguracoesDeElementosService _configuracoesDeElementosService;
        private readonly IRebuildService _rebuildService;
        private readonly IConfiguracoesDeNomeacaoService _configuracoesDeNomeacaoService;
        private readonly INomeacaoService _nomeacaoService;
        private readonly IAplicacaoAutomaticaDeMarcasService _aplicacaoAutomaticaDeMarcasService;
        private readonly IFiltrosDeExportacaoService _filtrosDeExportacaoService;
        private readonly IExportacaoService _exportacaoService;
        private readonly IDiretorioDeTrabalhoService _diretorioDeTrabalhoService;
        private readonly IProjetosService _projetosService;
        private readonly IArquivosEmUsoService _arquivosEmUsoService;
        private readonly IMapasDeCorteService _mapasDeCorteService;
        private readonly IPecasDoDesenhoService _pecasDoDesenhoService;
        private readonly IMateriaisService _materiaisService;
        private readonly IEncaixeNoCorelService _encaixeNoCorelService;
        private readonly IDocumentosDoCorelService _documentosDoCorelService;

        /// <summary>
        /// Polls the Corel document. Started on Loaded and stopped on Unloaded, so no ticks happen
        /// while the tab is detached.
        /// </summary>
        private readonly DispatcherTimer _timerProjetoAtivo;

        // O que está em cache na UI. O caminho determina o modelo: outro documento → relê.
        private string _chaveDocumentoMonitorado;
        /// <summary>
        /// The last document read successfully, or null before the first poll.
        /// AtualizarBotoesDeProjeto and btnSalvarVersao_Click read its Existe and Caminho.
        /// </summary>
        private InfoDoDocumentoAtivo _documentoAtivo;
        /// <summary>
        /// Project of the active document, or null when the document is unsaved, outside the
        /// working directory or absent. The buttons, the Produção menu and the export window all
        /// use this snapshot.
        /// </summary>
        private ProjetoEncontrado _projetoAtivo;

        // O modelo do documento do Corel, para os submenus de Produção. Memoiza caminho → modelo.
        private string _caminhoDoModeloEmCache;
        private string _modeloEmCache;

        /// <summary>
        /// Automação do Corel (cores CMYK, diálogo de cor) que a janela de exportação recebe; null sem
        /// CorelDRAW.
        /// </summary>
        private readonly TelveLin.ICorelAutomationService _corelAutomation;

        /// <summary>
        /// O DockerUI abre esta aba pelo endereço "ModelagemView.xaml", o que pede um construtor sem
        /// parâmetros: os serviços são criados aqui, sobre o CorelDRAW que o docker recebeu.
        /// </summary>
        public ModelagemView() : this(new ServicosDaModelagem(DockerUI.CorelApp))
        {
        }

        /// <summary>
        /// Splits the service bundle across the public constructor. The automation object is not
        /// one of that constructor's parameters, so it is copied here afterwards.
        /// </summary>
        private ModelagemView(ServicosDaModelagem servicos)
            : this(servicos.Piques, servicos.MarcaPersonalizada, servicos.Offsets, servicos.PinosDeGabaritacao,
                servicos.PinoMola, servicos.Vazadores, servicos.PiqueEmNo, servicos.ConfiguracoesDeElementos,
                servicos.Rebuild, servicos.ConfiguracoesDeNomeacao, servicos.Nomeacao, servicos.AplicacaoAutomaticaDeMarcas,
                servicos.FiltrosDeExportacao, servicos.Exportacao, servicos.DiretorioDeTrabalho, servicos.Projetos,
                servicos.ArquivosEmUso, servicos.MapasDeCorte, servicos.PecasDoDesenho, servicos.Materiais,
                servicos.EncaixeNoCorel, servicos.DocumentosDoCorel)
        {
            // Stays null when the public constructor is called directly, and btnExportar_Click
            // then refuses to open.
            _corelAutomation = servicos.CorelAutomation;
        }

        /// <summary>
        /// Os serviços da aba, montados uma vez. Os que falam com o Corel ficam null quando não há
        /// CorelDRAW (os botões deles avisam); os de arquivos e configuração existem sempre.
        /// </summary>
        private sealed class ServicosDaModelagem
        {
            public readonly TelveLin.ICorelAutomationService CorelAutomation;
            public readonly IPiquesService Piques;
            public readonly IMarcaPersonalizadaService MarcaPersonalizada;
            public readonly IOffsetsService Offsets;
            public readonly IPinosDeGabaritacaoService PinosDeGabaritacao;
            public readonly IPinoMolaService PinoMola;
            public readonly IVazadoresService Vazadores;
            public readonly IPiqueEmNoService PiqueEmNo;
            public readonly IConfiguracoesDeElementosService ConfiguracoesDeElementos;
            public readonly IRebuildService Rebuild;
            public readonly IConfiguracoesDeNomeacaoService ConfiguracoesDeNomeacao;
            public readonly INomeacaoService Nomeacao;
            public readonly IAplicacaoAutomaticaDeMarcasService AplicacaoAutomaticaDeMarcas;
            public readonly IFiltrosDeExportacaoService FiltrosDeExportacao;
            public readonly IExportacaoService Exportacao;
            public readonly IDiretorioDeTrabalhoService DiretorioDeTrabalho;
            public readonly IProjetosService Projetos;
            public readonly IArquivosEmUsoService ArquivosEmUso;
            public readonly IMapasDeCorteService MapasDeCorte;
            public readonly IPecasDoDesenhoService PecasDoDesenho;
            public readonly IMateriaisService Materiais;
            public readonly IEncaixeNoCorelService EncaixeNoCorel;
            public readonly IDocumentosDoCorelService DocumentosDoCorel;

            /// <summary>
            /// File and configuration services are built first so they exist even without Corel.
            /// DiretorioDeTrabalho must come before Projetos, MapasDeCorte and Materiais, because
            /// each of these receives it.
            /// </summary>
            public ServicosDaModelagem(Corel.Interop.VGCore.Application app)
            {
                ConfiguracoesDeElementos = new ConfiguracoesDeElementosService();
                ConfiguracoesDeNomeacao = new ConfiguracoesDeNomeacaoService();
                FiltrosDeExportacao = new FiltrosDeExportacaoService();
                DiretorioDeTrabalho = new DiretorioDeTrabalhoService();
                // Projetos is built before MapasDeCorte, which takes it as a dependency.
                Projetos = new ProjetosService(DiretorioDeTrabalho);
                ArquivosEmUso = new ArquivosEmUsoService();
                MapasDeCorte = new MapasDeCorteService(Projetos, DiretorioDeTrabalho);
                Materiais = new MateriaisService(DiretorioDeTrabalho);
                // Without a Corel application the constructor stops here, which leaves
                // CorelAutomation and every Corel-bound field null.
                if (app == null) return;

                // Created first because most of the services below receive it.
                CorelAutomation = new TelveLin.CorelAutomationService(app);
                Piques = new PiquesService(app, ConfiguracoesDeNomeacao, CorelAutomation);
                MarcaPersonalizada = new MarcaPersonalizadaService(app);
                Offsets = new OffsetsService(app, CorelAutomation);
                PinosDeGabaritacao = new PinosDeGabaritacaoService(ConfiguracoesDeElementos, CorelAutomation);
                PinoMola = new PinoMolaService(ConfiguracoesDeElementos, CorelAutomation);
                Vazadores = new VazadoresService(CorelAutomation);
                PiqueEmNo = new PiqueEmNoService(app);
                Rebuild = new RebuildService(CorelAutomation);
                // Nomeacao has to exist before AplicacaoAutomaticaDeMarcas, Exportacao and
                // PecasDoDesenho, which take it. Piques is already built for
                // AplicacaoAutomaticaDeMarcas as well.
                Nomeacao = new NomeacaoService(app, ConfiguracoesDeNomeacao, CorelAutomation);
                AplicacaoAutomaticaDeMarcas = new AplicacaoAutomaticaDeMarcasService(app, Nomeacao, Piques);
                Exportacao = new ExportacaoService(app, ConfiguracoesDeNomeacao, Nomeacao, CorelAutomation);
                PecasDoDesenho = new PecasDoDesenhoService(app, Nomeacao);
                EncaixeNoCorel = new EncaixeNoCorelService(app);
                DocumentosDoCorel = new DocumentosDoCorelService(app);
            }
        }

        /// <summary>
        /// Takes every service as a parameter. Any of them may be null, and the handlers test the
        /// ones they use before opening a window.
        /// </summary>
        public ModelagemView(IPiquesService piquesService, IMarcaPersonalizadaService marcaPersonalizadaService,
            IOffsetsService offsetsService, IPinosDeGabaritacaoService pinosDeGabaritacaoService,
            IPinoMolaService pinoMolaService, IVazadoresService vazadoresService,
            IPiqueEmNoService piqueEmNoService, IConfiguracoesDeElementosService configuracoesDeElementosService,
            IRebuildService rebuildService, IConfiguracoesDeNomeacaoService configuracoesDeNomeacaoService,
            INomeacaoService nomeacaoService, IAplicacaoAutomaticaDeMarcasService aplicacaoAutomaticaDeMarcasService,
            IFiltrosDeExportacaoService filtrosDeExportacaoService, IExportacaoService exportacaoService,
            IDiretorioDeTrabalhoService diretorioDeTrabalhoService, IProjetosService projetosService,
            IArquivosEmUsoService arquivosEmUsoService, IMapasDeCorteService mapasDeCorteService,
            IPecasDoDesenhoService pecasDoDesenhoService, IMateriaisService materiaisService,
            IEncaixeNoCorelService encaixeNoCorelService, IDocumentosDoCorelService documentosDoCorelService)
        {
            // Builds the XAML controls before anything below hooks events that touch them.
            InitializeComponent();
            _piquesService = piquesService;
            _marcaPersonalizadaService = marcaPersonalizadaService;
            _offsetsService = offsetsService;
            _pinosDeGabaritacaoService = pinosDeGabaritacaoService;
            _pinoMolaService = pinoMolaService;
            _vazadoresService = vazadoresService;
            _piqueEmNoService = piqueEmNoService;
            _configuracoesDeElementosService = configuracoesDeElementosService;
            _rebuildService = rebuildService;
            _configuracoesDeNomeacaoService = configuracoesDeNomeacaoService;
            _nomeacaoService = nomeacaoService;
            _aplicacaoAutomaticaDeMarcasService = aplicacaoAutomaticaDeMarcasService;
            _filtrosDeExportacaoService = filtrosDeExportacaoService;
            _exportacaoService = exportacaoService;
            _diretorioDeTrabalhoService = diretorioDeTrabalhoService;
            _projetosService = projetosService;
            _arquivosEmUsoService = arquivosEmUsoService;
            _mapasDeCorteService = mapasDeCorteService;
            _pecasDoDesenhoService = pecasDoDesenhoService;
            _materiaisService = materiaisService;
            _encaixeNoCorelService = encaixeNoCorelService;
            _documentosDoCorelService = documentosDoCorelService;

            // Monitora o documento do Corel para mostrar/abrir o projeto a que pertence e
            // manter os botões de projeto atualizados.
            _timerProjetoAtivo = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            // Non-forced: the refresh returns at once when the document key has not changed since
            // the last tick.
            _timerProjetoAtivo.Tick += (s, e) => AtualizarProjetoAtivo(forcar: false);
            // The first refresh is forced so the cached state fills even with no document, then
            // the economy summary and the getting-started card are computed once, and only then
            // does polling start.
            Loaded += (s, e) => { AtualizarProjetoAtivo(forcar: true); AtualizarResumoDeEconomia(); AtualizarComeceAqui(); _timerProjetoAtivo.Start(); };
            // Stopping here and starting on Loaded keeps one running timer per attached tab, even
            // if the tab is unloaded and reloaded.
            Unloaded += (s, e) => _timerProjetoAtivo.Stop();
        }

        /// <summary>
        /// Opens the project list. Closing it forces a project refresh, since projects may have
        /// been created, moved or edited there.
        /// </summary>
        private void btnProjetos_Click(object sender, RoutedEventArgs e)
        {
            if (!DiretorioDeTrabalhoProntoOuAvisar()) return;

            // The active project's folder is passed so the list can start on it. With no active
            // project it receives null.
            NavegadorDeJanelas.AbrirRaiz(() => new FrmProjetos(_diretorioDeTrabalhoService, _projetosService,
                _documentosDoCorelService, _projetoAtivo?.Pasta, _arquivosEmUsoService), () => AtualizarProjetoAtivo(forcar: true), "Projetos");
        }

        /// <summary>
        /// Creates a project through its form, then offers to show its folder.
        /// </summary>
        private void btnNovoProjeto_Click(object sender, RoutedEventArgs e)
        {
            if (!DiretorioDeTrabalhoProntoOuAvisar()) return;

            var dono = Window.GetWindow(this);
            var novo = FrmFichaDoProjeto.Criar(dono, _projetosService, _diretorioDeTrabalhoService);
            // Criar returns null when the form is cancelled, and nothing else happens.
            if (novo == null) return; // cancelado

            // Forced so the label reflects the new project right away, for example when the open
            // document lies inside it.
            AtualizarProjetoAtivo(forcar: true);
            var resposta = CaixaDeMensagem.Show(dono, "Projeto \"" + novo.Modelo + "\" criado em:\n" + novo.Pasta
                                                      + "\n\nAbrir a pasta do projeto?", "BridaRix",
                MessageBoxButton.YesNo, MessageBoxImage.Information);
            if (resposta == MessageBoxResult.Yes)
            {
                // The folder is quoted so paths with spaces reach Explorer as one argument. A
                // launch failure is reported, not thrown.
                try { System.Diagnostics.Process.Start("explorer.exe", "\"" + novo.Pasta + "\""); }
                catch (Exception erro)
                {
                    CaixaDeMensagem.Show(dono, "Não foi possível abrir o Explorer:\n" + erro.Message, "BridaRix",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        /// <summary>
        /// Reads the active document, skips all work when its identity is unchanged (unless
        /// forcar), and otherwise resolves its project and repaints the label and buttons. Any
        /// exception is swallowed so a Corel hiccup during a poll leaves the tab as it was.
        /// </summary>
        private void AtualizarProjetoAtivo(bool forcar)
        {
            try
            {
                // Without the Corel-backed document service the cached fields keep their values,
                // but the label says Corel is unavailable and the buttons are recomputed.
                if (_documentosDoCorelService == null || _projetosService == null)
                {
                    MostrarProjetoAtivo("CorelDRAW indisponível", null, "", temProjeto: false);
                    AtualizarBotoesDeProjeto();
                    return;
                }

                var doc = _documentosDoCorelService.ObterDocumentoAtivo();
                // A failed read keeps the previous label and cache instead of flashing a "no
                // document" state between polls.
                if (doc.LeituraFalhou) return; // mantém o que estava

                // Documento salvo: caminho é a chave. Sem caminho, o título distingue o documento não salvo.
                var chave = doc.Existe
                    ? doc.Caminho ?? "<nao-salvo>|" + doc.Titulo
                    : "<nenhum>";
                // The == test is ordinal and case-sensitive, so a path that differs only in letter
                // case triggers a new resolve.
                if (!forcar && chave == _chaveDocumentoMonitorado) return;

                _chaveDocumentoMonitorado = chave;
                _documentoAtivo = doc;
                // Only saved documents are looked up. An unsaved one always ends with a null
                // project.
                _projetoAtivo = doc.Caminho != null ? _projetosService.ResolverProjetoDoArquivo(doc.Caminho) : null;

                // Four cases in order: no document, document with no project (unsaved or outside
                // the working directory), project folder found without a project record, and full
                // project. Only the last two make the label clickable.
                if (!doc.Existe)
                {
                    MostrarProjetoAtivo("Nenhum documento aberto", null, "", temProjeto: false);
                }
                else if (_projetoAtivo == null)
                {
                    MostrarProjetoAtivo(doc.Caminho == null ? "Documento ainda não salvo" : "Documento fora do diretório de trabalho",
                        null, doc.Caminho ?? doc.Titulo, temProjeto: false);
                }
                else if (_projetoAtivo.Projeto == null)
                {
                    // A folder with no record shows the warning detail, and alerta hides the
                    // status dot.
                    MostrarProjetoAtivo(_projetoAtivo.Modelo, "⚠ sem ficha", _projetoAtivo.Pasta,
                        temProjeto: true, alerta: true);
                }
                else
                {
                    // The tooltip puts folder, client, collection and file name on separate lines.
                    // Traco turns blank client or collection values into a dash.
                    MostrarProjetoAtivo(_projetoAtivo.Modelo, _projetoAtivo.Projeto.Status,
                        _projetoAtivo.Pasta + "\nCliente: " + Traco(_projetoAtivo.Cliente) + "   ·   Coleção: " + Traco(_projetoAtivo.Colecao)
                        + "\nArquivo: " + Path.GetFileName(doc.Caminho) + "\n(clique para abrir a ficha)",
                        temProjeto: true);
                }

                AtualizarBotoesDeProjeto();
            }
            catch
            {
                // não atrapalha a tela
            }
        }

        /// <summary>Modelo (pasta do projeto) do documento do Corel — para os submenus de Produção; null fora de um projeto.
        /// Reconsulta o Corel e resolve o projeto quando o caminho muda (memoizando caminho → modelo).
        /// Qualquer falha devolve null (cai no caso "sem projeto ativo").</summary>
        private string ModeloDoDocumentoAtivo()
        {
            try
            {
                if (_documentosDoCorelService == null || _projetosService == null) return null;
                var doc = _documentosDoCorelService.ObterDocumentoAtivo();
                if (doc == null || !doc.Existe || doc.LeituraFalhou || doc.Caminho == null) return null;
                // Case-insensitive, unlike the key test in AtualizarProjetoAtivo. The cache also
                // holds a null result, so a path outside any project is resolved once per path
                // change, not on every call.
                if (!string.Equals(doc.Caminho, _caminhoDoModeloEmCache, StringComparison.OrdinalIgnoreCase))
                {
                    // Stored before the path so an exception here leaves the old pair intact and
                    // the next call tries again.
                    _modeloEmCache = _projetosService.ResolverProjetoDoArquivo(doc.Caminho)?.Modelo;
                    _caminhoDoModeloEmCache = doc.Caminho;
                }
                return _modeloEmCache;
            }
            catch { return null; }
        }

        /// <summary>
        /// Null, empty or whitespace-only values show as an em dash, so the tooltip never shows an
        /// empty field.
        /// </summary>
        private static string Traco(string valor) => string.IsNullOrWhiteSpace(valor) ? "—" : valor;

        /// <summary>
        /// Sets the project label's text, tooltip and look. temProjeto controls weight, opacity and
        /// the hand cursor, detalhe controls the detail panel, and alerta hides the status dot.
        /// </summary>
        private void MostrarProjetoAtivo(string texto, string detalhe, string dica, bool temProjeto, bool alerta = false)
        {
            lblProjetoAtivo.Text = texto;
            // An empty tooltip string is turned into null so no blank tooltip pops up.
            lblProjetoAtivo.ToolTip = string.IsNullOrEmpty(dica) ? null : dica;
            lblProjetoAtivo.FontWeight = temProjeto ? FontWeights.SemiBold : FontWeights.Normal;
            lblProjetoAtivo.Opacity = temProjeto ? 1.0 : 0.6;
            // The hand cursor appears only when there is a project to open. The click handler also
            // checks _projetoAtivo, so the cursor and the behaviour agree.
            lblProjetoAtivo.Cursor = temProjeto ? Cursors.Hand : null;

            var temDetalhe = !string.IsNullOrWhiteSpace(detalhe);
            // The detail panel collapses for null or blank detail, and the text is set to empty so
            // old text does not linger.
            pnlDetalheProjeto.Visibility = temDetalhe ? Visibility.Visible : Visibility.Collapsed;
            lblDetalheProjeto.Text = detalhe ?? "";
            // Com ⚠ "sem ficha", o aviso já sinaliza — não pinta o ponto verde por cima.
            pontoStatus.Visibility = alerta ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Syncs the buttons with the cached fields. It is always called after those fields change
        /// in AtualizarProjetoAtivo.
        /// </summary>
        private void AtualizarBotoesDeProjeto()
        {
            var projeto = _projetoAtivo != null;
            btnAbrirPastaProjeto.IsEnabled = projeto;
            btnFichaProjeto.IsEnabled = projeto;
            // Salvar versão funciona também fora de projeto (abre o diálogo de escolher projeto).
            btnSalvarVersao.IsEnabled = _documentoAtivo != null && _documentoAtivo.Existe;
            btnSalvarVersao.ToolTip = projeto
                ? "Salvar Versão (salva o documento e guarda uma cópia numerada em _Versoes)"
                : "Salvar no Projeto... (escolhe o projeto, salva o documento nele e cria a versão v001)";
            // The link text includes the model only when a project exists, because
            // _projetoAtivo.Modelo is read only in that branch.
            lnkMapasDoModelo.IsEnabled = projeto;
            lnkMapasDoModelo.ToolTip = projeto
                ? "Produção já filtrada nos mapas do modelo " + _projetoAtivo.Modelo
                : "Abra um documento de um projeto para ver só os mapas dele";
        }

        // ---------------- Produção ----------------

        // "Ver todos" (modelo nulo) e "Importar PCP" — sem filtro de projeto.
        private void btnMapasDeCorte_Click(object sender, RoutedEventArgs e) => AbrirProducao(null, false);
        private void lnkImportarPcp_Click(object sender, RoutedEventArgs e) => AbrirProducao(null, true);

        // Antes de subir: liga "Mapas deste modelo (x)" só com um projeto ativo, e atualiza o rótulo.
        private void menuProducao_Opened(object sender, RoutedEventArgs e)
        {
            // Relies on the second menu item (index 1) being "Mapas deste modelo". A menu with
            // fewer than two items, or a non-MenuItem in that slot, is left as it is.
            if (!(sender is System.Windows.Controls.ContextMenu menu) || menu.Items.Count <= 1) return;
            var item = menu.Items[1] as System.Windows.Controls.MenuItem;
            if (item == null) return;
            item.IsEnabled = _projetoAtivo != null;
            item.Header = _projetoAtivo != null
                ? "Mapas deste modelo (" + _projetoAtivo.Modelo + ")"
                : "Mapas deste modelo (nenhum projeto ativo)";
        }

        // Mapas deste modelo — reaproveita o modelo já resolvido pelo poll do projeto ativo.
        private void mnuMapasDoModelo_Click(object sender, RoutedEventArgs e)
        {
            // Uses the model cached by the poll instead of querying Corel again. The menu item is
            // already disabled without a project, and this test covers a click that arrives
            // anyway.
            if (_projetoAtivo != null) AbrirProducao(_projetoAtivo.Modelo, false);
        }

        // Abre a tela de produção (sempre a raiz da navegação): modelo filtra pelos mapas desse
        // modelo; importar=true já abre o seletor de PCP.
        private void AbrirProducao(string modelo, bool importar = false)
        {
            // The production window reads the working directory, so an unreachable one stops here
            // with the configuration offer.
            if (!DiretorioDeTrabalhoProntoOuAvisar()) return;

            // Bundles what the production window needs to export and locate folders.
            // PastaDoSistema can be null when it cannot be derived from the working directory.
            var saidas = new ServicosDeSaidaDoConsumo
            {
                Projetos = _projetosService,
                Exportacao = _exportacaoService,
                Filtros = _filtrosDeExportacaoService,
                PastaDoSistema = PastaDoSistemaAtual(),
                Documentos = _documentosDoCorelService,
                Producao = PastasDaProducao.Do(_diretorioDeTrabalhoService)
            };

            // Closing the window refreshes the economy summary and the getting-started card, since
            // producing maps changes both.
            var abriu = NavegadorDeJanelas.AbrirRaiz(() => new FrmMapasDeCorte(_mapasDeCorteService, null,
                _pecasDoDesenhoService, _diretorioDeTrabalhoService, _materiaisService, _encaixeNoCorelService, saidas, modelo) { ImportarAoAbrir = importar },
                () => { AtualizarResumoDeEconomia(); AtualizarComeceAqui(); }, "Produção");

            // Já aberta e veio do card "Começo por aqui" (Subir PCP): dispara o seletor nela também — o
            // AbrirRaiz acima só ativa a janela existente (não recria com importar=true).
            if (importar && !abriu && NavegadorDeJanelas.Atual is FrmMapasDeCorte jaAberta) jaAberta.Importar();
        }

        /// <summary>
        /// Any failure while deriving the folder, including an unconfigured directory, becomes
        /// null. Callers treat null or empty as "not available".
        /// </summary>
        private string PastaDoSistemaAtual()
        {
            try { return EconomiaDeChapaService.PastaDoSistemaDe(_diretorioDeTrabalhoService.ObterCaminho()); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Checks the working directory first, then needs the derived system folder. If either is
        /// missing, the window does not open.
        /// </summary>
        private void btnEconomia_Click(object sender, RoutedEventArgs e)
        {
            if (!DiretorioDeTrabalhoProntoOuAvisar()) return;
            var sistema = PastaDoSistemaAtual();
            if (string.IsNullOrEmpty(sistema))
            {
                Mensagem.Show(Window.GetWindow(this), "O diretório de trabalho precisa estar configurado para ver a economia de chapa.",
                    "BridaRix", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // AtualizarResumoDeEconomia is the close callback, so the card shows any new total.
            NavegadorDeJanelas.AbrirRaiz(() => new FrmEconomiaDeChapa(sistema), AtualizarResumoDeEconomia, "Economia de chapa");
        }

        private void lblResumoEconomia_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Clicking the summary label behaves exactly like the economy button.
            btnEconomia_Click(sender, e);
        }

        /// <summary>Mostra no card da economia o total do mês atual (m²). Engole falhas (mostra "—").</summary>
        private void AtualizarResumoDeEconomia()
        {
            try
            {
                var sistema = PastaDoSistemaAtual();
                ResumoMensal atual = null;
                if (!string.IsNullOrEmpty(sistema))
                {
                    // The current month is formatted as yyyy-MM with the invariant culture so it
                    // matches the Mes strings in the summary, whatever the user's locale.
                    var mes = DateTime.Now.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture);
                    // Builds a full summary with both filter arguments null, then keeps only the
                    // entry for the current month.
                    var resumo = new EconomiaDeChapaService().Resumo(sistema, null, null);
                    atual = resumo.Meses.FirstOrDefault(m => m.Mes == mes);
                }
                // A missing month and a month with zero area both show the dash.
                if (atual != null && atual.M2 > 0)
                {
                    var br = CultureInfo.GetCultureInfo("pt-BR");
                    // N1 with pt-BR gives one decimal, a comma as decimal sign and dots for
                    // thousands: 1234.56 becomes "1.234,6 m²".
                    lblResumoEconomia.Text = atual.M2.ToString("N1", br) + " m²";
                }
                else
                    lblResumoEconomia.Text = "—";
            }
            catch (Exception)
            {
                // Even writing the dash is guarded, so a failure on the label itself cannot escape
                // the handler.
                try { lblResumoEconomia.Text = "—"; } catch (Exception) { }
            }
        }

        // Atalho: clicar no projeto ativo abre a ficha.
        private void lblProjetoAtivo_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Clicks on the label without a project do nothing.
            if (_projetoAtivo != null) AbrirFichaDoProjetoAtivo();
        }

        private void btnFichaProjeto_Click(object sender, RoutedEventArgs e) => AbrirFichaDoProjetoAtivo();

        /// <summary>Abre a ficha do projeto ativo, se existir, e depois atualiza o projeto ativo.</summary>
        private void AbrirFichaDoProjetoAtivo()
        {
            // Both a project and a reachable working directory are required, because the form
            // reads and writes the project folder.
            if (_projetoAtivo == null || !DiretorioDeTrabalhoProntoOuAvisar()) return;
            // Afterwards the refresh is forced so edits to model, client or status appear on the
            // label.
            FrmFichaDoProjeto.Editar(Window.GetWindow(this), _projetosService, _diretorioDeTrabalhoService, _projetoAtivo.Pasta);
            AtualizarProjetoAtivo(forcar: true);
        }

        private void btnAbrirPastaProjeto_Click(object sender, RoutedEventArgs e)
        {
            // Disabled without a project, and this test covers a click that arrives anyway.
            if (_projetoAtivo == null) return;
            try
            {
                // Sabendo o arquivo do documento ativo, mostra ele selecionado na pasta; senão abre a pasta do projeto.
                // (Toca o servidor de arquivos — botão, não poll.)
                var doc = _documentoAtivo?.Caminho;
                // File.Exists touches the file server, which is why it runs only on a click. If
                // the active file exists, Explorer gets "/select," plus the quoted path and opens
                // its folder with the file selected; otherwise only the project folder opens.
                var argumentos = doc != null && File.Exists(doc)
                    ? "/select,\"" + doc + "\""
                    : "\"" + _projetoAtivo.Pasta + "\"";
                System.Diagnostics.Process.Start("explorer.exe", argumentos);
            }
            catch (Exception erro)
            {
                CaixaDeMensagem.Show(Window.GetWindow(this), "Não foi possível abrir o Explorer:\n" + erro.Message,
                    "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>Salva o documento atual e guarda uma cópia numerada em _Versoes.
        /// Com projeto ativo: mesmo caminho. Sem: pergunta o projeto de destino, escolhe
        /// o nome de arquivo, e grava o documento no projeto. Alerta se outro usuário está
        /// com o desenho aberto (quem salva por último sobrescreve o outro).</summary>
        private void btnSalvarVersao_Click(object sender, RoutedEventArgs e)
        {
            // The whole flow drives Corel's save, so it stops without the document service.
            if (_documentosDoCorelService == null)
            {
                Mensagem.Show("Não foi possível conectar ao CorelDRAW.", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            if (!DiretorioDeTrabalhoProntoOuAvisar()) return;

            var dono = Window.GetWindow(this);
            // Forced so the decisions below use the document and project as they are now, not as
            // of the last poll.
            AtualizarProjetoAtivo(forcar: true);
            if (!_documentoAtivo.Existe)
            {
                CaixaDeMensagem.Show(dono, "Nenhum documento aberto no CorelDRAW.", "BridaRix",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // With an active project the document is saved in place. Otherwise the user picks a
            // project and a file name, and the document is saved there with save-as.
            var projeto = _projetoAtivo;
            string caminhoNoProjeto = null; // só preenchido quando o documento vem de fora
            if (projeto == null)
            {
                var cabecalho = _documentoAtivo.Caminho == null
                    ? "Este documento ainda não foi salvo. Escolha o projeto em que ele vai ser salvo:"
                    : "Este documento está fora do diretório de trabalho:\n" + _documentoAtivo.Caminho
                      + "\n\nEscolha o projeto em que ele vai ser salvo (o arquivo original continua onde"
                      + " está; o documento aberto passa a ser o do projeto):";
                // The picker gets a header that explains both cases. For a file outside the
                // working directory it says the original stays where it is.
                projeto = FrmEscolherProjeto.Escolher(dono, _projetosService, _diretorioDeTrabalhoService, cabecalho);
                if (projeto == null) return; // cancelado
                caminhoNoProjeto = EscolherArquivoNoProjeto(dono, projeto);
                if (caminhoNoProjeto == null) return; // cancelado
            }

            // The in-use check runs only when saving over an existing file in place. A new file
            // chosen in the project has no other users yet.
            if (caminhoNoProjeto == null && _documentoAtivo.Caminho != null)
            {
                var outros = _arquivosEmUsoService.ObterOutrosUsuarios(_documentoAtivo.Caminho);
                if (outros.Count > 0)
                {
                    // One bullet line per other user, built from Descricao. Any answer other than
                    // Yes cancels the save.
                    var lista = string.Join("\n", System.Linq.Enumerable.Select(outros, o => "  • " + o.Descricao()));
                    var resposta = CaixaDeMensagem.Show(dono,
                        "Este arquivo também está aberto em outro computador:\n\n" + lista
                        + "\n\nSe você salvar agora e a outra pessoa salvar depois, a versão dela substitui a sua (e vice-versa).\n\nSalvar mesmo assim?",
                        "BridaRix - Arquivo em uso", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                    if (resposta != MessageBoxResult.Yes) return;
                }
            }

            // A null result means the dialog was cancelled. An empty comment is accepted and saved
            // as the version comment.
            var comentario = FrmEntradaDeTexto.Mostrar(dono, "Salvar Versão - " + projeto.Modelo,
                "Comentário da versão (opcional):", "");
            if (comentario == null) return;

            try
            {
                // The wait cursor covers the save and the version copy, which may run over the
                // network.
                Mouse.OverrideCursor = Cursors.Wait;
                string caminhoSalvo;
                VersaoCriada versao;
                // Save-as moves the open document to the new path. The event records the previous
                // path, which is null for a document never saved.
                if (caminhoNoProjeto != null)
                {
                    var antigo = _documentoAtivo.Caminho;
                    _documentosDoCorelService.SalvarDocumentoAtivoComo(caminhoNoProjeto);
                    TentarRegistrarEvento(projeto.Pasta, new EventoDoProjeto
                    {
                        Tipo = "DocumentoSalvoNoProjeto",
                        Detalhe = Path.GetFileName(caminhoNoProjeto),
                        De = antigo
                    });
                }
                else
                {
                    _documentosDoCorelService.SalvarDocumentoAtivo();
                }
                // The path is read back from Corel after saving. If Corel reports none, the path
                // chosen in the project is used.
                caminhoSalvo = _documentosDoCorelService.ObterDocumentoAtivo().Caminho ?? caminhoNoProjeto;
                // CriarVersao receives the project folder, the saved file and the comment, and
                // returns the version label and the copy's path shown below.
                versao = _projetosService.CriarVersao(projeto.Pasta, caminhoSalvo, comentario);
                Mouse.OverrideCursor = null;
                // Reset before the message box so the message does not show a wait cursor. The
                // forced refresh picks up that the document now belongs to the project.
                AtualizarProjetoAtivo(forcar: true);
                CaixaDeMensagem.Show(dono, "Versão " + versao.Rotulo + " salva em:\n" + versao.Caminho, "BridaRix",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception erro)
            {
                // Any failure in save or version creation is shown as a warning. Nothing is rolled
                // back.
                Mouse.OverrideCursor = null;
                CaixaDeMensagem.Show(dono, "Não foi possível salvar a versão:\n" + erro.Message, "BridaRix",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                // Runs on every exit path, so no branch leaves the wait cursor stuck.
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>Nome de arquivo do "Salvar no Projeto...": começa pelo modelo do projeto; se já
        /// existir um .cdr com esse nome, sugere o próximo modelo-N livre e pede o nome exato. Valida
        /// de novo a cada resposta; null = cancelado.</summary>
        private string EscolherArquivoNoProjeto(Window dono, ProjetoEncontrado projeto)
        {
            // If the project's modelling folder cannot be obtained, its error message is shown and
            // the result is null, the same as a cancel.
            string pastaModelagem;
            try { pastaModelagem = _projetosService.ObterPastaDeModelagem(projeto.Pasta); }
            catch (Exception erro)
            {
                CaixaDeMensagem.Show(dono, erro.Message, "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return null;
            }

            // The first attempt uses the project's model name as the file name.
            var nome = projeto.Modelo;
            while (true)
            {
                var caminho = Path.Combine(pastaModelagem, nome + ".cdr");
                // A free name ends the loop at once.
                if (!File.Exists(caminho)) return caminho;

                // Já existe: acha o próximo número livre do modelo e sugere.
                var sugerido = 2;
                while (File.Exists(Path.Combine(pastaModelagem, projeto.Modelo + "-" + sugerido + ".cdr"))) sugerido++;

                var resposta = FrmEntradaDeTexto.Mostrar(dono, "Salvar no Projeto",
                    "Já existe \"" + nome + ".cdr\" no projeto. Nome do novo arquivo (sem extensão):",
                    projeto.Modelo + "-" + sugerido);
                if (resposta == null) return null; // cancelado

                // The typed name goes through the folder-name rules. On failure the message is
                // shown and the loop asks again with a fresh suggestion.
                if (!ValidacaoDeNomes.ValidarNomeDePasta(resposta, out var invalido))
                {
                    CaixaDeMensagem.Show(dono, invalido, "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                    continue;
                }
                // Trims the name and strips a typed .cdr ending of any case, so "Bolsa-3.CDR"
                // becomes "Bolsa-3". The loop then checks whether that name is free too.
                nome = resposta.Trim();
                if (nome.EndsWith(".cdr", StringComparison.OrdinalIgnoreCase)) nome = nome.Substring(0, nome.Length - 4);
            }
        }

        /// <summary>
        /// Writes a history event. Any failure is swallowed so the save that has already happened
        /// still counts as successful.
        /// </summary>
        private void TentarRegistrarEvento(string pasta, EventoDoProjeto evento)
        {
            try { _projetosService.RegistrarEvento(pasta, evento); }
            catch { /* histórico é melhor esforço */ }
        }

        /// <summary>Antes de qualquer ação que toca o diretório de trabalho (servidor de
        /// arquivos): se a rede/unidade estiver fora do ar, oferece ir configurar em vez
        /// de deixar o Explorer travar. Retorna true se pode prosseguir.</summary>
        private bool DiretorioDeTrabalhoProntoOuAvisar()
        {
            string mensagem;
            // Ready returns true at once. Every other state builds a message and returns false,
            // whether or not the user chooses to configure.
            switch (_diretorioDeTrabalhoService.VerificarSituacao())
            {
                case SituacaoDoDiretorioDeTrabalho.Pronto:
                    return true;
                case SituacaoDoDiretorioDeTrabalho.NaoConfigurado:
                    mensagem = "Nenhum diretório de trabalho configurado neste computador.";
                    break;
                case SituacaoDoDiretorioDeTrabalho.Inacessivel:
                    // For an unreachable directory the configured path is added so the user sees
                    // which folder failed.
                    mensagem = "O diretório de trabalho não está acessível (rede fora do ar, unidade não"
                               + " mapeada ou sem permissão):\n" + _diretorioDeTrabalhoService.ObterCaminho();
                    break;
                // Covers any other state, including the "not initialised" case.
                default:
                    mensagem = "O diretório de trabalho ainda não foi inicializado.";
                    break;
            }

            var resposta = CaixaDeMensagem.Show(Window.GetWindow(this), mensagem + "\n\nO BridaRix guarda os projetos e a produção nessa pasta da empresa.\nConfigurar agora?",
                "BridaRix", MessageBoxButton.YesNo, MessageBoxImage.Information);
            // The configuration window refreshes the tab when it closes, but the action that
            // called this method is not resumed and has to be clicked again.
            if (resposta == MessageBoxResult.Yes) AbrirConfiguracaoDeProjetos();
            return false;
        }

        // ---------------- Começo por aqui (guia de 4 passos pra quem instalou) ----------------

        private static string ArquivoComeceAquiOculto =>
            Path.Combine(Constants.ResolvedAssetsPath, "comece-aqui-oculto.txt");

        // true durante o próprio recálculo: evita um segundo recálculo em paralelo enquanto o
        // Task.Run ainda está rodando.
        private bool _atualizandoComeceAqui;

        /// <summary>Checa o que falta (diretório, PCP importado, materiais, mapa calculado) e
        /// marca os passos na lista visual — a etapa pendente mais cedo fica destacada. As
        /// consultas de disco rodam dentro de Task.Run. Some sozinho quando os 4 passos fecham.</summary>
        private async void AtualizarComeceAqui()
        {
            // Stops overlapping runs. The flag is checked and set on the UI thread before the
            // first await, and cleared in finally, so calls that arrive during a run are dropped,
            // not queued.
            if (_atualizandoComeceAqui) return;
            _atualizandoComeceAqui = true;
            try
            {
                var oculto = false;
                // If the existence check for the marker file fails, the card is treated as not
                // hidden.
                try { oculto = File.Exists(ArquivoComeceAquiOculto); } catch (Exception) { }
                if (oculto)
                {
                    cartaoComeceAqui.Visibility = Visibility.Collapsed;
                    return;
                }

                bool diretorio = false, mapas = false, materiais = false, calculado = false;
                // The disk and network queries run on a worker thread. The four flags are captured
                // locals written there and read after the await, back on the UI thread through
                // WPF's dispatcher context.
                await Task.Run(() =>
                {
                    diretorio = _diretorioDeTrabalhoService.VerificarSituacao() == SituacaoDoDiretorioDeTrabalho.Pronto;
                    // With no usable working directory the other three steps stay false, since
                    // each reads from it.
                    if (!diretorio) return;
                    // Step 2 needs at least one production map. Step 4 needs at least one map
                    // whose EstadoDoCorte is anything other than "NaoCalculado". A failed listing
                    // leaves both false.
                    try { var lista = _mapasDeCorteService.ListarMapasDaProducao(); mapas = lista != null && lista.Count > 0; calculado = mapas && System.Linq.Enumerable.Any(lista, m => m.EstadoDoCorte != "NaoCalculado"); }
                    catch (Exception) { }
                    // Step 3 needs a non-empty catalogue in which no material is pending
                    // configuration. An empty catalogue counts as not done.
                    try { var cat = _materiaisService.Obter(out var vers); materiais = cat?.Materiais != null && cat.Materiais.Count > 0 && System.Linq.Enumerable.All(cat.Materiais, m => !m.PendenteDeConfiguracao); }
                    catch (Exception) { }
                });

                var passos = new[] { diretorio, mapas, materiais, calculado };
                var concluidos = System.Linq.Enumerable.Count(passos, f => f);
                // All four done hides the card for this run. Nothing is written to disk, so a
                // later run can show it again if a step regresses.
                if (concluidos == passos.Length) { cartaoComeceAqui.Visibility = Visibility.Collapsed; return; }

                // The highlighted step is the first one not done. For [true, false, true, false]
                // step 2 is highlighted, step 3 is painted done and step 4 plain.
                var proximo = Array.IndexOf(passos, false);
                PintarPassoDoComeco(circComeco1, numComeco1, txtComeco1, 1, diretorio, proximo == 0);
                PintarPassoDoComeco(circComeco2, numComeco2, txtComeco2, 2, mapas, proximo == 1);
                PintarPassoDoComeco(circComeco3, numComeco3, txtComeco3, 3, materiais, proximo == 2);
                PintarPassoDoComeco(circComeco4, numComeco4, txtComeco4, 4, calculado, proximo == 3);
                // With zero steps done an intro line is shown, otherwise the count, such as "2 de
                // 4 concluídos".
                lblProgressoComeco.Text = concluidos == 0
                    ? "Do zero ao primeiro encaixe em 4 passos."
                    : string.Format("{0} de 4 concluídos - falta pouco.", concluidos);
                cartaoComeceAqui.Visibility = Visibility.Visible;
            }
            catch (Exception) { try { cartaoComeceAqui.Visibility = Visibility.Collapsed; } catch (Exception) { } }
            finally { _atualizandoComeceAqui = false; }
        }

        // Brush do tema pela chave NOMEADA; se não existir, cai na cor fixa — nunca lança.
        private System.Windows.Media.Brush CorDoTema(string chave, System.Windows.Media.Brush reserva)
        {
            // TryFindResource searches the element's resources and the application's, and returns
            // null when the key is missing. A missing key or a non-Brush value falls back to the
            // given brush.
            return TryFindResource(chave) as System.Windows.Media.Brush ?? reserva;
        }

        /// <summary>
        /// Paints one step in one of three looks: done (success circle with a check), current
        /// (accent circle, bold text) or pending (transparent circle, dimmed number). feito wins
        /// over atual.
        /// </summary>
        private void PintarPassoDoComeco(System.Windows.Controls.Border circulo, System.Windows.Controls.TextBlock numero,
            System.Windows.Controls.TextBlock texto, int n, bool feito, bool atual)
        {
            var branco = Brushes.White;
            if (feito)
            {
                // The same brush is used for fill and border so the circle looks solid.
                circulo.Background = circulo.BorderBrush = CorDoTema("IsSucesso", Brushes.Green); numero.Text = "✓";
                numero.Foreground = branco;
                texto.Foreground = CorDoTema("IsTextoApagado", Brushes.Gray); texto.FontWeight = FontWeights.Normal;
            }
            else if (atual)
            {
                circulo.Background = circulo.BorderBrush = CorDoTema("IsAcento", Brushes.SteelBlue);
                numero.Text = n.ToString(); numero.Foreground = branco;
                texto.Foreground = CorDoTema("IsTexto", Brushes.Black); texto.FontWeight = FontWeights.SemiBold;
            }
            else
            {
                circulo.Background = Brushes.Transparent; circulo.BorderBrush = CorDoTema("IsBordaControle", Brushes.Gray);
                numero.Text = n.ToString();
                numero.Foreground = CorDoTema("IsTextoApagado", Brushes.Gray);
                texto.Foreground = CorDoTema("IsTexto", Brushes.Black); texto.FontWeight = FontWeights.Normal;
            }
        }

        // Ações dos 4 botões do card "Começo por aqui".
        private void AbrirConfiguracaoDeProjetos()
        {
            // Closing the configuration window refreshes all three pieces of tab state, since a
            // new directory changes projects, economy and onboarding.
            NavegadorDeJanelas.AbrirRaiz(() => new FrmConfiguracoesProjetos(_diretorioDeTrabalhoService),
                () => { AtualizarProjetoAtivo(forcar: true); AtualizarResumoDeEconomia(); AtualizarComeceAqui(); }, "Configurar Projetos");
        }

        /// <summary>
        /// Step 1 goes straight to the working directory configuration.
        /// </summary>
        private void btnComeco1_Click(object sender, RoutedEventArgs e) { AbrirConfiguracaoDeProjetos(); }

        /// <summary>
        /// Step 2 opens production with the PCP picker. If production is already open,
        /// AbrirProducao triggers the picker in that window.
        /// </summary>
        private void btnComeco2_Click(object sender, RoutedEventArgs e) { AbrirProducao(null, importar: true); }

        private void btnComeco3_Click(object sender, RoutedEventArgs e)
        {
            if (!DiretorioDeTrabalhoProntoOuAvisar()) return;
            // Closing the materials window only rechecks the getting-started card, since materials
            // affect step 3.
            NavegadorDeJanelas.AbrirRaiz(() => new FrmMateriais(_materiaisService), AtualizarComeceAqui, "Materiais de Corte");
        }

        /// <summary>
        /// Step 4 opens production without a filter or import.
        /// </summary>
        private void btnComeco4_Click(object sender, RoutedEventArgs e) { AbrirProducao(null, false); }

        private void lnkOcultarComeceAqui_Click(object sender, RoutedEventArgs e)
        {
            // Only the marker file's existence matters; its content is a sortable timestamp. If
            // the write fails the card is still hidden now but shows again on the next check.
            try { File.WriteAllText(ArquivoComeceAquiOculto, DateTime.Now.ToString("s")); } catch (Exception) { }
            cartaoComeceAqui.Visibility = Visibility.Collapsed;
        }

        private void btnMarcacoesNumeracao_Click(object sender, RoutedEventArgs e)
        {
            // Checks every service the marks window uses except the automatic-marks service.
            if (_piquesService == null || _marcaPersonalizadaService == null || _nomeacaoService == null
                || _configuracoesDeNomeacaoService == null)
            {
                Mensagem.Show("Não foi possível conectar ao CorelDRAW.", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // A null callback means nothing is refreshed when this window closes.
            NavegadorDeJanelas.AbrirRaiz(() => new FrmMarcasNumeracao(_piquesService,
                _marcaPersonalizadaService, _nomeacaoService, _configuracoesDeNomeacaoService,
                _aplicacaoAutomaticaDeMarcasService), null, "Marcações e piques");
        }

        private void btnCosturas_Click(object sender, RoutedEventArgs e)
        {
            if (_offsetsService == null)
            {
                Mensagem.Show("Não foi possível conectar ao CorelDRAW.", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            NavegadorDeJanelas.AbrirRaiz(() => new FrmOffsets(_offsetsService), null, "Costuras");
        }

        private void btnFurosEPinos_Click(object sender, RoutedEventArgs e)
        {
            if (_pinosDeGabaritacaoService == null || _pinoMolaService == null || _vazadoresService == null
                || _configuracoesDeElementosService == null || _piqueEmNoService == null)
            {
                Mensagem.Show("Não foi possível conectar ao CorelDRAW.", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            NavegadorDeJanelas.AbrirRaiz(() => new FrmElementos(_pinosDeGabaritacaoService,
                _pinoMolaService, _vazadoresService, _configuracoesDeElementosService, _piqueEmNoService), null, "Furos e pinos");
        }

        private void btnRebuild_Click(object sender, RoutedEventArgs e)
        {
            if (_rebuildService == null)
            {
                Mensagem.Show("Não foi possível conectar ao CorelDRAW.", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            NavegadorDeJanelas.AbrirRaiz(() => new FrmRebuild(_rebuildService), null, "Rebuild");
        }

        private void btnNomear_Click(object sender, RoutedEventArgs e)
        {
            if (_nomeacaoService == null)
            {
                Mensagem.Show("Não foi possível conectar ao CorelDRAW.", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // ModeloDoDocumentoAtivo is passed as a method, so the window can ask for the current
            // model whenever it needs it and gets the memoised lookup.
            NavegadorDeJanelas.AbrirRaiz(() => new FrmNomear(_nomeacaoService, _configuracoesDeNomeacaoService, ModeloDoDocumentoAtivo), null, "Nomear");
        }

        private void btnSentido_Click(object sender, RoutedEventArgs e)
        {
            if (_nomeacaoService == null)
            {
                Mensagem.Show("Não foi possível conectar ao CorelDRAW.", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            NavegadorDeJanelas.AbrirRaiz(() => new FrmSentido(_nomeacaoService), null, "Sentido");
        }

        private void btnRastrear_Click(object sender, RoutedEventArgs e)
        {
            if (_nomeacaoService == null)
            {
                Mensagem.Show("Não foi possível conectar ao CorelDRAW.", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Tracing also receives the element settings service, which this handler does not test
            // for null.
            NavegadorDeJanelas.AbrirRaiz(() => new FrmRastreador(_nomeacaoService, _configuracoesDeElementosService), null, "Rastrear elementos");
        }

        private void btnExportar_Click(object sender, RoutedEventArgs e)
        {
            // Export also needs the Corel automation object, which exists only when the default
            // constructor found CorelDRAW.
            if (_exportacaoService == null || _filtrosDeExportacaoService == null || _configuracoesDeNomeacaoService == null || _corelAutomation == null)
            {
                Mensagem.Show("Não foi possível conectar ao CorelDRAW.", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Forced so the project snapshot handed to the export window is current. Only that
            // value is passed, so later document changes do not reach the window.
            AtualizarProjetoAtivo(forcar: true);
            NavegadorDeJanelas.AbrirRaiz(() => new FrmExportacao(_exportacaoService, _filtrosDeExportacaoService,
                _configuracoesDeNomeacaoService, _corelAutomation, _projetoAtivo, _projetosService));
        }
    }
}
