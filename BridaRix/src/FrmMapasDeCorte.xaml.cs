/*
 * Window that lists cut maps either for one project or for all of Produção, with filters by
 * situation tab, model and free-text search. On Loaded it warns once about a newer directory
 * structure, then Carregar reads maps, projects and the legacy-folder check on a worker thread and
 * binds the result back on the UI thread. After binding it fills in materials and cut-time
 * estimates before rewriting the footer summary. Filter changes reapply a predicate on the list's
 * default collection view and recount the tab labels. Actions that need drawings resolve a map's
 * project through ProjetoDo, either by legacy folder or by the model the map declares.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using TelveLin;
using BridaRix.Application;
using BridaRix.Application.Interfaces;
using BridaRix.Domain.Consumo;
using BridaRix.Domain.Projetos;

namespace BridaRix
{
    /// <summary>
    /// Central de mapas de corte da Produção. Lista todos os mapas de todos os modelos,
    /// agrupa por situação, filtra por modelo e busca. O modelo de cada mapa vem do campo
    /// Modelo do mapa (ligado ao projeto de Projetos); o link com o Projetos continua por
    /// baixo para desenho, conferência e encaixe. Mapas antigos (versão 1) aparecem com o
    /// modelo da pasta do projeto e podem virar a nova estrutura pelo botão Migrar.
    /// </summary>
    public partial class FrmMapasDeCorte : Window
    {
        /// <summary>
        /// Only required dependency: the constructor throws when it is null. The other services may
        /// be null, which turns off Conferir, migration and model choosing.
        /// </summary>
        private readonly IMapasDeCorteService _mapas;
        /// <summary>Quando aberto pelo plugin em contexto de modelo, limita a Produção a esse modelo.</summary>
        private readonly ProjetoEncontrado _projeto;
        /// <summary>
        /// Conferir is enabled only when both this service and _diretorio are present.
        /// </summary>
        private readonly IPecasDoDesenhoService _pecasDoDesenho;
        private readonly IDiretorioDeTrabalhoService _diretorio;
        private readonly IMateriaisService _materiais;
        private readonly IEncaixeNoCorelService _encaixeNoCorel;
        private readonly ServicosDeSaidaDoConsumo _saidas;
        /// <summary>Modelo que o filtro de modelo já mostra escolhido ao abrir.</summary>
        private readonly string _modeloInicial;
        /// <summary>Quando true, a tela chama Importar assim que termina de carregar.</summary>
        public bool ImportarAoAbrir { get; set; }

        /// <summary>Atalho para o botão "Importar para o Corel" - usado pela importação automática.</summary>
        public void Importar()
        {
            // Reuses the click handler with a fresh RoutedEventArgs, so automatic import follows
            // exactly the same path as the button.
            btnImportar_Click(this, new RoutedEventArgs());
        }

        /// <summary>Projetos de Projetos, usados para achar o projeto de cada mapa.</summary>
        private IList<ProjetoEncontrado> _projetos = new List<ProjetoEncontrado>();

        /// <summary>
        /// Static, so it is shared by every window in the process. It is set only after the warning
        /// is actually shown, so later windows keep checking until one warns.
        /// </summary>
        private static bool _avisouVersao;
        /// <summary>
        /// Sentinel entries of the model selector. PassaNoModeloENaBusca tells them apart from real
        /// models by plain string equality.
        /// </summary>
        private const string TodosOsModelos = "Todos os modelos";
        private const string SemModelo = "(sem modelo)";
        private static string _ultimaAssinaturaPublicada;

        public FrmMapasDeCorte(IMapasDeCorteService mapas, ProjetoEncontrado projeto = null, IPecasDoDesenhoService pecasDoDesenho = null, IDiretorioDeTrabalhoService diretorio = null, IMateriaisService materiais = null, IEncaixeNoCorelService encaixeNoCorel = null, ServicosDeSaidaDoConsumo saidas = null, string modeloInicial = null)
        {
            InitializeComponent();
            LimitadorDeJanela.PrenderNaAreaDoCorel(this);
            // Restores the last tab, clamped into the item range. For example, a stored 9 with 7
            // tabs becomes 6, and an empty combo gives Max(0, -1) = 0. Setting SelectedIndex
            // raises SelectionChanged, and FiltroMudou then exits early because the list has no
            // ItemsSource yet.
            cmbFiltro.SelectedIndex = Math.Max(0, Math.Min(cmbFiltro.Items.Count - 1, PreferenciasDeJanela.LerInteiro("Central.Aba", 0)));
            PreferenciasDeJanela.LembrarColunas(this, lstMapas, "Central.Mapas");
            _mapas = mapas ?? throw new ArgumentNullException(nameof(mapas));
            _projeto = projeto;
            _pecasDoDesenho = pecasDoDesenho;
            _diretorio = diretorio;
            _materiais = materiais;
            _encaixeNoCorel = encaixeNoCorel;
            _saidas = saidas;
            // Blank or whitespace-only means no preselected model; otherwise the value is trimmed.
            _modeloInicial = string.IsNullOrWhiteSpace(modeloInicial) ? null : modeloInicial.Trim();
            btnConferir.IsEnabled = _pecasDoDesenho != null && _diretorio != null;
            if (projeto != null)
            {
                Title = "Mapas de Corte - " + projeto.Modelo;
                lblProjeto.Text = "Mapas do modelo " + projeto.Modelo + "  ·  " + projeto.Descricao;
                lblProjeto.ToolTip = projeto.Pasta;
            }
            else
            {
                Title = "Produção - Mapas de Corte";
                lblProjeto.Text = "Produção  ·  mapas de corte de todos os modelos";
                // The production root comes from saidas.Producao when available, otherwise it is
                // derived from the working directory. It may be null, which leaves the tooltip
                // empty.
                var raiz = saidas?.Producao ?? PastasDaProducao.Do(diretorio);
                lblProjeto.ToolTip = raiz?.Raiz;
                // A failure creating the folder structure is ignored so the window still opens.
                try { raiz?.GarantirEstrutura(); } catch { }
            }
            Loaded += (s, e) =>
            {
                AvisarVersaoDaEstrutura();
                Carregar(null);
                // Import is queued at ApplicationIdle priority instead of running inside Loaded,
                // so pending higher-priority dispatcher work goes first.
                if (ImportarAoAbrir)
                    Dispatcher.BeginInvoke(new Action(Importar), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            };
        }

        private void AvisarVersaoDaEstrutura()
        {
            if (_avisouVersao) return;
            var versao = MigracaoParaProducaoService.LerVersaoDaEstrutura(_diretorio?.ObterCaminho());
            // Only versions above 2 warn. A null result (version unreadable or no directory) and
            // versions 0–2 stay silent.
            if (versao == null || versao.Value <= 2) return;
            _avisouVersao = true;
            Mensagem.Show(this,
                "O diretório de trabalho está na versão " + versao + " da estrutura, e este add-in conhece até a versão " +
                2 + ".\n\n" +
                "Atualize o BridaRix neste computador antes de registrar ou mexer em mapas - uma versão antiga pode gravar arquivos no lugar errado.",
                "BridaRix - add-in desatualizado", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private MigracaoParaProducaoService Migracao()
        {
            // Null means migration is unavailable; both callers treat it that way.
            if (_saidas?.Projetos == null || _diretorio == null) return null;
            return new MigracaoParaProducaoService(_saidas.Projetos, _diretorio);
        }

        private void btnMigrar_Click(object sender, RoutedEventArgs e)
        {
            var migracao = Migracao();
            if (migracao == null) return;
            var janela = new FrmMigracaoParaProducao(migracao);
            // Passes a list reload as the callback given to the navigator together with the
            // migration window.
            NavegadorDeJanelas.Abrir(janela, this, () => Carregar(null));
        }

        /// <summary>
        /// Being async void, it must catch everything itself. arquivoParaSelecionar reselects that
        /// file after the reload, and depois runs only when loading succeeds.
        /// </summary>
        private async void Carregar(string arquivoParaSelecionar, Action depois = null)
        {
            txtRodape.Text = "Carregando...";
            try
            {
                var projetosService = _saidas?.Projetos;
                IList<MapaEncontrado> lista = null;
                var migrar = false;
                // The legacy-folder check is built only in Produção mode, so in project mode
                // migrar stays false and the button is hidden.
                var migracao = _projeto == null ? Migracao() : null;
                await Task.Run(() =>
                {
                    lista = _projeto != null
                        ? _mapas.ListarMapas(_projeto.Pasta)
                        : _mapas.ListarMapasDaProducao();
                    // A failure listing projects is swallowed so the map list still shows; only
                    // project resolution loses its data.
                    try { _projetos = projetosService?.ListarProjetos() ?? new List<ProjetoEncontrado>(); }
                    catch (Exception)
                    {
                        _projetos = new List<ProjetoEncontrado>();
                    }
                    migrar = migracao != null && migracao.HaPastasAntigas();
                });
                btnMigrar.Visibility = migrar ? Visibility.Visible : Visibility.Collapsed;
                // The model choices must be filled before AplicarFiltro, because the filter reads
                // cmbModeloFiltro.SelectedItem.
                PreencherFiltroDeModelos(lista);
                lstMapas.ItemsSource = lista;
                AplicarFiltro();
                // Looks up the file case-insensitively and selects it only if the current filter
                // lets it through to the visible items.
                var selecionar = lista.FirstOrDefault(m => string.Equals(m.Arquivo, arquivoParaSelecionar, StringComparison.OrdinalIgnoreCase));
                if (selecionar != null && lstMapas.Items.Contains(selecionar)) lstMapas.SelectedItem = selecionar;
                // Provisional footer; it is rewritten after materials and cut times are filled,
                // since ResumoDaLista sums those values.
                txtRodape.Text = lista.Count == 0 ? "Nenhum mapa registrado na Produção." : ResumoDaLista(lista);
                await IncorporarMateriais(lista);
                await PreencherTemposDeCorte(lista);
                if (lista.Count > 0) txtRodape.Text = ResumoDaLista(lista);
                if (_projeto == null)
                    AtualizarPainel(lista, false);

                MostrarMapaInicial();

                depois?.Invoke();
            }
            catch (Exception ex)
            {
                txtRodape.Text = "";
                Mensagem.Erro(this, "Não foi possível carregar a lista de mapas da Produção.", ex, "Confira se o diretório de trabalho está acessível (rede, unidade mapeada) e abra de novo.", "BridaRix");
            }
        }

        private void cmbFiltro_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            FiltroMudou();
        }

        private void txtBusca_TextChanged(object sender, TextChangedEventArgs e)
        {
            FiltroMudou();
        }

        private void FiltroMudou()
        {
            if (cmbFiltro != null && cmbFiltro.SelectedIndex >= 0)
                PreferenciasDeJanela.Gravar("Central.Aba", cmbFiltro.SelectedIndex);
            if (lstMapas == null || lstMapas.ItemsSource == null) return;
            AplicarFiltro();
            if (lstMapas.ItemsSource is IList<MapaEncontrado> lista && lista.Count > 0)
                txtRodape.Text = ResumoDaLista(lista);
        }

        /// <summary>
        /// Preenche o seletor de modelo com os modelos presentes nos mapas (os da Produção declaram
        /// o modelo; legados 1 caem na pasta do projeto) e mantém a escolha entre recarregamentos.
        /// </summary>
        private void PreencherFiltroDeModelos(IList<MapaEncontrado> lista)
        {
            // The previous choice is kept across reloads when that model still appears in the new
            // list.
            var anterior = cmbModeloFiltro.SelectedItem as string;
            var primeira = cmbModeloFiltro.ItemsSource == null;
            var itens = new List<string> { TodosOsModelos };
            itens.AddRange(lista
                .Select(m => m.Modelo)
                .Where(m => !string.IsNullOrWhiteSpace(m))
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(m => m, StringComparer.CurrentCultureIgnoreCase));
            // The no-model entry is appended last, and only when at least one map has a blank
            // model.
            if (lista.Any(m => string.IsNullOrWhiteSpace(m.Modelo))) itens.Add(SemModelo);

            if (primeira && _modeloInicial != null)
            {
                anterior = itens.FirstOrDefault(m => string.Equals(m, _modeloInicial, StringComparison.CurrentCultureIgnoreCase));
                if (anterior == null) itens.Insert(1, anterior = _modeloInicial);
            }

            cmbModeloFiltro.ItemsSource = itens;
            // Falls back to all models when the earlier choice disappeared from the list.
            cmbModeloFiltro.SelectedItem = itens.Contains(anterior) ? anterior : TodosOsModelos;
            cmbModeloFiltro.Visibility = _projeto == null ? Visibility.Visible : Visibility.Collapsed;
        }

        private void AplicarFiltro()
        {
            if (lstMapas.ItemsSource == null) return;
            // The filter sits on the default view that lstMapas shows, so lstMapas.Items.Count
            // afterwards is the filtered count used for "mostrando" in the summary.
            var view = CollectionViewSource.GetDefaultView(lstMapas.ItemsSource);
            // Tab index, model and search are captured when the filter is built. Later control
            // changes take effect only through another AplicarFiltro.
            var situacao = cmbFiltro.SelectedIndex;
            var modelo = cmbModeloFiltro.SelectedItem as string;
            var busca = (txtBusca.Text ?? "").Trim();
            view.Filter = o =>
            {
                var m = o as MapaEncontrado;
                return m != null && PassaNaSituacao(m, situacao) && PassaNoModeloENaBusca(m, modelo, busca);
            };
            AtualizarContagens(modelo, busca);
        }

        private static bool PassaNaSituacao(MapaEncontrado m, int situacao)
        {
            // 0 Pendentes · 1 Sem desenho · 2 Desenho pronto · 3 Liberados para corte · 4 Cortados · 5 Conferências · 6 Todos.
            switch (situacao)
            {
                // Tabs 0 and 4 are complements over Cortado. Tabs 1–3 compare EstadoDoCorte
                // strings, tab 5 needs a loaded conference map, and 6 or any other index passes
                // everything.
                case 0: return !m.Cortado;
                case 1: return m.EstadoDoCorte == "NaoCalculado";
                case 2: return m.EstadoDoCorte == "Calculado" || m.EstadoDoCorte == "Parcial";
                case 3: return m.EstadoDoCorte == "ArquivosGerados";
                case 4: return m.Cortado;
                case 5: return m.Mapa != null && MapaDeConferencia.Eh(m.Mapa);
                default: return true;
            }
        }

        private static bool PassaNoModeloENaBusca(MapaEncontrado m, string modelo, string busca)
        {
            if (modelo == SemModelo)
            {
                if (!string.IsNullOrWhiteSpace(m.Modelo)) return false;
            }
            else if (modelo != null && modelo != TodosOsModelos && !string.Equals(m.Modelo, modelo, StringComparison.CurrentCultureIgnoreCase))
            {
                return false;
            }
            if (busca.Length > 0)
            {
                // The fields are joined with spaces, so one query can span adjacent fields and
                // null fields contribute empty text.
                var texto = string.Join(" ", m.Numero, m.Talao, m.Modelo, m.Produto, m.Materiais, m.Setor);
                if (texto.IndexOf(busca, StringComparison.CurrentCultureIgnoreCase) < 0) return false;
            }
            return true;
        }

        /// <summary>Rotulo de cada aba com a quantidade de mapas que o filtro de modelo/busca atual deixa passar.</summary>
        private void AtualizarContagens(string modelo, string busca)
        {
            try
            {
                // Counts apply the model and search filters but not the situation, so each tab
                // label shows how many maps that tab would list.
                var base_ = (lstMapas.ItemsSource as IEnumerable<MapaEncontrado> ?? Enumerable.Empty<MapaEncontrado>())
                    .Where(m => PassaNoModeloENaBusca(m, modelo, busca)).ToList();
                for (var i = 0; i < cmbFiltro.Items.Count; i++)
                {
                    // Only ListBoxItem entries are relabelled; Tag holds the base label so
                    // repeated counts don't pile up on it. Any exception is swallowed so a
                    // counting failure never blocks filtering.
                    if (!(cmbFiltro.Items[i] is ListBoxItem item)) continue;
                    var texto = item.Tag as string ?? "";
                    var quantidade = base_.Count(m => PassaNaSituacao(m, i));
                    item.Content = texto + "  " + quantidade;
                }
            }
            catch (Exception) { }
        }

        private ProjetoEncontrado ProjetoDo(MapaEncontrado mapa)
        {
            if (mapa == null) return null;
            // In project mode every listed map belongs to the window's project.
            if (_projeto != null) return _projeto;
            // Mapa legado: cai sempre na pasta do projeto da qual foi lido.
            if (mapa.Legado)
            {
                // Folder paths are matched case-insensitively. Without a match, a project carrying
                // only the folder is returned so the legacy map still has somewhere to read
                // drawings from.
                var porPasta = _projetos.FirstOrDefault(p => string.Equals(p.Pasta, mapa.PastaDoProjetoLegado, StringComparison.OrdinalIgnoreCase));
                return porPasta ?? new ProjetoEncontrado { Pasta = mapa.PastaDoProjetoLegado };
            }
            // Mapa da Produção: o vínculo é o modelo que o próprio mapa declara.
            return _projetos.FirstOrDefault(p => MapasDeCorteService.MesmoModelo(p.Modelo, mapa.Mapa?.Modelo));
        }

        private bool EscolherModelo(string mensagem, out ProjetoEncontrado projeto)
        {
            // Returns true with projeto still null when the user agrees to go on without a model,
            // and false when they decline.
            projeto = _projeto;
            if (projeto != null) return true;
            if (_saidas?.Projetos != null && _diretorio != null)
                projeto = FrmEscolherProjeto.Escolher(this, _saidas.Projetos, _diretorio, mensagem);
            if (projeto != null) return true;
            return Mensagem.Show(this,
                "Nenhum modelo escolhido.\n\nSeguir SEM modelo? O mapa fica registrado na Produção, mas só dá para conferir e encaixar depois de definir o modelo (botão \"Definir modelo...\").",
                "BridaRix", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }

        private ProjetoEncontrado ProjetoParaDesenho(MapaEncontrado mapa)
        {
            var projeto = ProjetoDo(mapa);
            if (projeto != null) return projeto;
            // The message depends on whether the map lacks a model or its model has no project in
            // Projetos.
            Mensagem.Show(this, string.IsNullOrWhiteSpace(mapa?.Modelo)
                ? "O mapa " + mapa?.Numero + " ainda não tem modelo.\n\nUse \"Definir modelo...\" para ligá-lo ao projeto do modelo - é de lá que vem o desenho das peças."
                : "Não encontrei o projeto do modelo \"" + mapa.Modelo + "\" em Projetos.\n\nConfira o nome do projeto ou use \"Definir modelo...\".", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Information);
            return null;
        }

        /// <summary>Liga o mapa selecionado ao projeto do modelo escolhido e grava o modelo no mapa.</summary>
        private void btnDefinirModelo_Click(object sender, RoutedEventArgs e)
        {
            var mapa = Selecionado;
            if (mapa?.Mapa == null)
            {
                Mensagem.Show(this, "Selecione um mapa na lista.", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Without the Projetos service or a working directory there is no way to choose, so it
            // returns silently.
            if (_saidas?.Projetos == null || _diretorio == null) return;
            var projeto = FrmEscolherProjeto.Escolher(this, _saidas.Projetos, _diretorio, "Modelo (projeto) do mapa " + mapa.Numero + (string.IsNullOrWhiteSpace(mapa.Produto) ? ":" : " - produto no PCP: " + mapa.Produto + ":"));
            if (projeto == null) return;
            try
            {
                // The map is read again from disk instead of using the list copy. The value read
                // alongside it is handed back unchanged to SalvarMapa.
                var mapaLido = _mapas.LerMapa(mapa.Arquivo, out var modificado);
                // A failed read becomes an exception carrying the reader's error text, so the
                // catch below reports it.
                if (mapaLido.Mapa == null) throw new InvalidOperationException(mapaLido.Erro);
                mapaLido.Mapa.Modelo = projeto.Modelo;
                // The map is saved under the chosen project's folder.
                _mapas.SalvarMapa(projeto.Pasta, mapaLido.Mapa, mapa.Arquivo, modificado, false);
                Carregar(mapa.Arquivo);
            }
            catch (Exception ex)
            {
                Mensagem.Erro(this, "Não foi possível gravar o modelo do mapa.", ex, "Confira se o arquivo do mapa não está aberto em outro computador e tente de novo.", "BridaRix");
            }
        }

        private string ResumoDaLista(IList<MapaEncontrado> lista)
        {
            // Pending and cut maps always add up to the total; released maps are counted only by
            // EstadoDoCorte.
            var pendentes = lista.Count(m => !m.Cortado);
            var liberados = lista.Count(m => m.EstadoDoCorte == "ArquivosGerados");
            var cortados = lista.Count(m => m.Cortado);
            var mostrados = lstMapas.Items.Count;
            // Maps without an estimate count as zero seconds.
            var segundos = lista.Sum(m => m.SegundosDeCorte ?? 0);
            // Only maps with at least one measured cut enter the real-time part. The
            // real-versus-estimate comparison appears only when some measurements have an estimate
            // to compare with.
            var reais = lista.Select(m => m.TempoRealResumo).Where(r => r.Medidos > 0).ToList();
            var realTxt = reais.Count == 0
                ? ""
                : $"  ·  corte real {EstimativaDeCorte.Formatar(reais.Sum(r => r.SegundosReais))} em {reais.Count} mapa(s)"
                  + (reais.Sum(r => r.ComEstimativa) > 0
                        ? $" (com estimativa: real {EstimativaDeCorte.Formatar(reais.Sum(r => r.SegundosReaisComEstimativa))} × estimado {EstimativaDeCorte.Formatar(reais.Sum(r => r.SegundosEstimados))})"
                        : "");
            // Example: 10 maps, 6 pending, 2 released, 4 cut, 5 visible, no times gives "10
            // mapa(s) · 6 pendente(s), 2 liberado(s) para corte · 4 cortado(s) · mostrando 5".
            return $"{lista.Count} mapa(s)  ·  {pendentes} pendente(s), {liberados} liberado(s) para corte"
                + (segundos > 0 ? " (⏱ ≈ " + EstimativaDeCorte.Formatar(segundos) + " de corte)" : "")
                + $"  ·  {cortados} cortado(s)" + realTxt + (mostrados != lista.Count ? $"  ·  mostrando {mostrados}" : "");
        }

        /// <summary>Preenche o tempo de corte nos mapas liberados para corte ainda não cortados.</summary>
        private async Task PreencherTemposDeCorte(IList<MapaEncontrado> lista)
        {
            if (_diretorio == null || lista == null || lista.Count == 0) return;
            // Estimates only maps released for cutting, not yet cut, and with a readable map.
            var liberados = lista.Where(m => m.Mapa != null && !m.Cortado && m.EstadoDoCorte == "ArquivosGerados").ToList();
            if (liberados.Count == 0) return;
            try
            {
                await Task.Run(() =>
                {
                    var temposService = new TemposDeCorteService(_diretorio);
                    // Uses the saved time configuration or its default; the out value is
                    // discarded.
                    var configuracao = temposService.ObterOuPadrao(out _);
                    var layout = PastasDaProducao.Do(_diretorio);
                    foreach (var item in liberados)
                    {
                        var estimativa = TemposDeCorteService.Estimar(configuracao, item.Mapa, layout);
                        // A null SegundosDeCorte counts as zero in ResumoDaLista. The text stays
                        // empty when the estimate found no files.
                        item.SegundosDeCorte = estimativa.TemValor ? estimativa.Segundos : (double?)null;
                        item.TempoDeCorte = estimativa.Arquivos > 0 ? estimativa.Texto : "";
                    }
                });
                // Rows are refreshed on the UI thread so the values written on the worker thread
                // show up.
                lstMapas.Items.Refresh();
            }
            catch (Exception ex)
            {
                // On failure the footer keeps the summary and appends the error message instead of
                // raising an error dialog.
                txtRodape.Text = ResumoDaLista(lista) + "  ·  tempo de corte indisponível: " + ex.Message;
            }
        }
    }
}
