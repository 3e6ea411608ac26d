/*
 * Reads the cutting maps in one spreadsheet, checks them against the maps already in Production,
 * and saves the chosen new ones there, each under its model's project folder or with no model.
 * When the window loads, Carregar reads the sheet and the existing maps off the UI thread.
 * MontarLinhas then turns each map read into a LinhaDeImportacao row marked as already registered,
 * new, or clashing with a number in use, and SugerirModelos proposes a model for each new row and
 * subscribes to its changes. Picking a model in one row copies it to other rows of the same
 * normalized product that still have none. btnImportar_Click checks the marked rows and saves them
 * one after another, updating each row and the public counters.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BridaRix.Application.Interfaces;
using TelveLin;
using BridaRix.Domain.Consumo;
using BridaRix.Domain.Projetos;

namespace BridaRix
{
    /// <summary>Importação em lote dos mapas de uma planilha: lê os mapas, cruza com os mapas já registrados na Produção (o número do mapa é único) e grava os novos marcados.</summary>
    public partial class FrmImportarMapas : Window
    {
        /// <summary>Entrada disponível para modelo nenhum — o mapa entra na Produção, mas fica para definir depois e não aparece ao conferir.</summary>
        public const string SemModelo = "(sem modelo)";

        /// <summary>
        /// Required, since the constructor throws on null: the same service lists the maps already
        /// in Production and saves the new ones.
        /// </summary>
        private readonly IMapasDeCorteService _mapas;
        /// <summary>
        /// Last-resort model for SugerirModelos when no project's model matches the product; may be
        /// null.
        /// </summary>
        private readonly ProjetoEncontrado _projeto;
        /// <summary>
        /// Supplies both the model choices and the folder each map is saved into; never null after
        /// the constructor.
        /// </summary>
        private readonly IList<ProjetoEncontrado> _projetos;
        private readonly string _arquivoExcel;

        /// <summary>
        /// Starts empty so the footer and button logic work before Carregar replaces it; it also
        /// stays empty if loading fails.
        /// </summary>
        private List<LinhaDeImportacao> _linhas = new List<LinhaDeImportacao>();

        /// <summary>Retorno da gravação do último mapa gravado.</summary>
        public string UltimoImportado { get; private set; }

        /// <summary>Quantos mapas foram gravados nesta abertura da janela.</summary>
        public int Importados { get; private set; }

        public FrmImportarMapas(IMapasDeCorteService mapas, ProjetoEncontrado projeto, string arquivoExcel,
                                IList<ProjetoEncontrado> projetos = null)
        {
            InitializeComponent();
            LimitadorDeJanela.PrenderNaAreaDoCorel(this);

            _mapas = mapas ?? throw new ArgumentNullException(nameof(mapas));
            _projeto = projeto;
            _projetos = projetos ?? new List<ProjetoEncontrado>();
            _arquivoExcel = arquivoExcel;
            Title = "Importar Mapas do Excel para a Produção";
            lblArquivo.Text = Path.GetFileName(arquivoExcel) + "  →  Produção  ·  confira o modelo de cada mapa na coluna \"Modelo\"";

            // The SemModelo entry comes first, then distinct non-blank model names sorted
            // case-insensitively; for "Bota", "bota", "Alpha" the list is "(sem modelo)", "Alpha",
            // "Bota", and Distinct keeps the first spelling.
            var combo = new List<string> { SemModelo };
            combo.AddRange(_projetos.Select(p => p.Modelo)
                .Where(m => !string.IsNullOrWhiteSpace(m))
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(m => m, StringComparer.CurrentCultureIgnoreCase));
            colModelo.ItemsSource = combo;

            lblArquivo.ToolTip = arquivoExcel;
            // Reading waits for Loaded, so the slow work starts only after the window exists and
            // the footer can show progress.
            Loaded += delegate { Carregar(); };
        }

        /// <summary>Lê a planilha e os mapas da Produção fora da thread da janela — pode demorar.</summary>
        private async void Carregar()
        {
            txtRodape.Text = "Lendo a planilha...";
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                List<ImportacaoDeMapaExcel.MapaImportado> lidos = null;
                IList<MapaEncontrado> existentes = null;
                // Both reads run in one background task and fill the captured locals, which are
                // used only after the await resumes on the UI thread.
                await Task.Run(() =>
                {
                    lidos = ImportacaoDeMapaExcel.Ler(_arquivoExcel);
                    existentes = _mapas.ListarMapasDaProducao();
                });
                // MontarLinhas must run before SugerirModelos, which relies on the JaRegistrado
                // flags it sets; the grid is bound only after the suggestions are in place.
                _linhas = MontarLinhas(lidos, existentes);
                SugerirModelos();
                dgMapas.ItemsSource = _linhas;
                if (_linhas.Count > 0) dgMapas.SelectedIndex = 0;
                AtualizarRodape();
            }
            catch (Exception ex)
            {
                // On failure _linhas keeps its previous, empty, contents, so the call after the
                // finally block leaves the import button disabled.
                txtRodape.Text = "";
                Mensagem.Erro(this, "Não foi possível ler a planilha.", ex, null, "BridaRix");
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
            AtualizarBotoes();
        }

        /// <summary>Para cada mapa novo: o modelo igual ao Produto, senão um modelo cujo nome o Produto contenha, senão o do filtro da Central — ou nenhum.</summary>
        private void SugerirModelos()
        {
            foreach (LinhaDeImportacao linha in _linhas)
            {
                // Already registered rows get no model and no change handler, so they never take
                // part in model propagation.
                if (linha.JaRegistrado) { linha.DefinirModelo(null); continue; }
                string produto = Normalizar(linha.Produto);
                // Exact match on normalized text; the Length check stops a blank product from
                // matching a blank model.
                ProjetoEncontrado do_mesmo = _projetos.FirstOrDefault(p => Normalizar(p.Modelo) == produto && produto.Length > 0);
                // Failing that, takes the longest model whose normalized name appears as whole
                // words in the product. The space padding makes "BOTA" match "BOTA ALTA 12" but
                // not "BOTAS 12". For product "Tênis Bota-Alta", both "Bota" and "Bota Alta"
                // match, and "Bota Alta" wins.
                ProjetoEncontrado contem = do_mesmo ?? _projetos.Where(p => Normalizar(p.Modelo).Length >= 2 && (" " + produto + " ").Contains(" " + Normalizar(p.Modelo) + " "))
                                                                    .OrderByDescending(p => p.Modelo.Length).FirstOrDefault();
                // The window's own project is the last resort; if that is null too, the row gets
                // SemModelo.
                ProjetoEncontrado f = contem ?? _projeto;
                linha.DefinirModelo(f?.Modelo ?? SemModelo);
                // Set after DefinirModelo, which leaves ModeloSugerido untouched; the Modelo
                // setter would clear it.
                linha.ModeloSugerido = do_mesmo != null ? "pelo Produto" : contem != null ? "pelo Produto (parecido - confira)" : f != null ? "do filtro da Central" : null;
                // Appends to the Situacao written by MontarLinhas; Linha_PropertyChanged later
                // strips the " · escolha o modelo" suffix when it copies a model in.
                linha.Situacao += linha.ModeloSugerido != null ? $" · modelo {linha.ModeloSugerido}" : " · escolha o modelo";
                // Subscribed only after the suggestion is applied, so the DefinirModelo call above
                // does not start propagation.
                linha.PropertyChanged += Linha_PropertyChanged;
            }
        }

        /// <summary>
        /// Uppercases, turns every character that is not a letter or digit into a space and
        /// collapses runs of spaces: "  bota-alta/12 " becomes "BOTA ALTA 12". Null or blank input
        /// gives "".
        /// </summary>
        private static string Normalizar(string texto)
        {
            if (string.IsNullOrWhiteSpace(texto)) return "";
            var s = new StringBuilder();
            string m = texto.Trim().ToUpperInvariant();
            for (int i = 0; i < m.Length; i++) s.Append(char.IsLetterOrDigit(m[i]) ? m[i] : ' ');
            return string.Join(" ", s.ToString().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>Escolheu o modelo de um mapa → carimba nos outros mapas do mesmo produto que estão sem modelo.</summary>
        private void Linha_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Changes to Marcado, Numero and Situacao also arrive here and are ignored.
            if (e.PropertyName != nameof(LinhaDeImportacao.Modelo)) return;
            var linha = sender as LinhaDeImportacao;
            // Choosing "(sem modelo)" or clearing the model only refreshes the footer and copies
            // nothing.
            if (linha == null || linha.FaltaModelo) { AtualizarRodape(); return; }
            // Targets other new rows that still lack a model and share this row's non-empty
            // normalized product. Rows that already have a model, even a suggested one, are left
            // alone.
            List<LinhaDeImportacao> iguais = _linhas.Where(l => !ReferenceEquals(l, linha) && !l.JaRegistrado && l.FaltaModelo
                                                                && Normalizar(l.Produto) == Normalizar(linha.Produto) && Normalizar(l.Produto).Length > 0).ToList();
            // DefinirModelo raises a Modelo change on each target, so this handler runs again for
            // that target while the loop is still going.
            foreach (LinhaDeImportacao l in iguais) { l.DefinirModelo(linha.Modelo); l.Situacao = (l.Situacao ?? "").Replace(" · escolha o modelo", "") + $" · modelo igual ao da linha {linha.Numero}"; }
            AtualizarRodape();
        }

        /// <summary>O projeto (com a pasta para gravar o mapa) desse modelo, ou nenhum — o mapa fica na Produção sem modelo.</summary>
        private ProjetoEncontrado ProjetoDaLinha(LinhaDeImportacao linha)
        {
            // The first project whose model MesmoModelo accepts; null when the row has no model or
            // none matches, and the map is then saved with no folder and no model.
            return linha.FaltaModelo ? null : _projetos.FirstOrDefault(p => MapasDeCorteService.MesmoModelo(p.Modelo, linha.Modelo));
        }

        private void AtualizarRodape()
        {
            if (_linhas.Count == 0)
            {
                txtRodape.Text = "Nenhum mapa encontrado na planilha (procuro blocos \"Data Corte - ... Data de Emissão -\").";
                return;
            }
            // Counts only marked rows, with models counted case-insensitively: five rows with
            // three marked ("Bota", "bota", none) show "3 marcado(s) para importar em 1 modelo(s)
            // · 1 sem modelo".
            int marcados = _linhas.Count(l => l.Marcado);
            int modelos = _linhas.Where(l => l.Marcado && !l.FaltaModelo).Select(l => l.Modelo).Distinct(StringComparer.CurrentCultureIgnoreCase).Count();
            int semModelo = _linhas.Count(l => l.Marcado && l.FaltaModelo);
            txtRodape.Text = $"{_linhas.Count} mapa(s) na planilha · {marcados} marcado(s) para importar" + (modelos > 0 ? $" em {modelos} modelo(s)" : "")
                             + (semModelo > 0 ? $" · {semModelo} sem modelo (linhas laranja)" : "")
                             + (_linhas.Count(l => l.JaRegistrado) > 0 ? $" · {_linhas.Count(l => l.JaRegistrado)} já registrado(s)" : "");
        }

        /// <summary>Monta as linhas: o número do mapa é único — um mapa já gravado aparece como "já registrado" (não entra), e um mapa novo com número já usado ganha o sufixo do talão.</summary>
        private static List<LinhaDeImportacao> MontarLinhas(List<ImportacaoDeMapaExcel.MapaImportado> lidos, IList<MapaEncontrado> existentes)
        {
            // Entries without a parsed map are skipped here, but their file names still count in
            // arquivosExistentes, and a null Arquivo adds "".
            var omni = existentes.Where(e => e.Mapa != null).Select(e => e.Mapa).ToList();
            var arquivosExistentes = new HashSet<string>(existentes.Select(e => Path.GetFileName(e.Arquivo ?? "")), StringComparer.OrdinalIgnoreCase);
            // File names already taken by earlier rows of the same sheet, so two maps in one sheet
            // can also clash.
            var arquivosDaLista = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var linhas = new List<LinhaDeImportacao>();
            foreach (ImportacaoDeMapaExcel.MapaImportado lido in lidos)
            {
                MapaDeCorte mapa = lido.Mapa;
                var linha = new LinhaDeImportacao(lido);

                // Já registrado na Produção (mesmo número e talão)?
                MapaDeCorte ja = omni.FirstOrDefault(m => Igual(m.Mapa, mapa.Mapa) && Igual(m.Talao, mapa.Talao))
                                 ?? (string.IsNullOrWhiteSpace(mapa.Talao) ? null : omni.FirstOrDefault(m => Igual(m.Talao, mapa.Talao) && Igual(m.Mapa, NumeroComTalao(mapa))));
                // Matches on the same number and talão, or, when talão is set, on an earlier
                // import that got the suffix: map "120" with talão "7" matches an existing "120
                // (T7)" with talão "7". Such rows are shown unmarked with the stored number.
                if (ja != null)
                {
                    linha.JaRegistrado = true;
                    linha.Marcado = false;
                    linha.Numero = ja.Mapa;
                    linha.Situacao = "Já registrado na Produção (não sobrescreve)";
                    linhas.Add(linha);
                    continue;
                }

                string numero = mapa.Mapa;
                string arquivo = MapaDeCorte.NomeDoArquivo(numero);
                // Clashes are tested on the file names given by NomeDoArquivo, not on the raw
                // numbers.
                bool repetido = arquivosDaLista.Contains(arquivo) || arquivosExistentes.Contains(arquivo);
                if (repetido)
                {
                    numero = NumeroComTalao(mapa);
                    arquivo = MapaDeCorte.NomeDoArquivo(numero);
                    linha.Situacao = "Novo · número repetido com outro talão - sufixo do talão no número";
                }
                else
                {
                    linha.Situacao = "Novo";
                }
                if (lido.Avisos.Count > 0) linha.Situacao += $" · {lido.Avisos.Count} aviso(s)";
                linha.Numero = numero;
                // The suffixed name can be taken as well, for example when a second "120" without
                // a talão also becomes "120 (2)". The row then stays unmarked and its Situacao is
                // replaced, which drops the warnings note.
                linha.Marcado = !arquivosDaLista.Contains(arquivo) && !arquivosExistentes.Contains(arquivo);
                if (!linha.Marcado) linha.Situacao = "Número já usado - edite o número para importar";
                // Recorded even for unmarked rows, so later rows clash against this name too.
                arquivosDaLista.Add(arquivo);
                linhas.Add(linha);
            }
            return linhas;
        }

        private static string NumeroComTalao(MapaDeCorte mapa)
        {
            // "120" with talão "7" gives "120 (T7)"; with a blank talão it gives "120 (2)".
            return string.IsNullOrWhiteSpace(mapa.Talao) ? mapa.Mapa + " (2)" : mapa.Mapa + " (T" + mapa.Talao + ")";
        }

        /// <summary>
        /// Null counts as "", and values are trimmed and compared ordinally, ignoring case.
        /// </summary>
        private static bool Igual(string a, string b) => string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

        private void dgMapas_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var linha = dgMapas.SelectedItem as LinhaDeImportacao;
            // A cleared selection empties the details pane.
            txtDetalhe.Text = linha?.Detalhe ?? "";
            AtualizarBotoes();
        }

        private void AtualizarBotoes()
        {
            btnImportar.IsEnabled = _linhas.Any(l => l.Marcado);
        }

        /// <summary>Grava os mapas marcados na Produção, fora da thread da janela.</summary>
        private async void btnImportar_Click(object sender, RoutedEventArgs e)
        {
            // Commits a pending cell edit so a number or model just typed is in the rows before
            // they are read.
            dgMapas.CommitEdit(DataGridEditingUnit.Row, true);
            // A snapshot: rows unmarked while saving are still processed from this list.
            List<LinhaDeImportacao> marcados = _linhas.Where(l => l.Marcado).ToList();
            if (marcados.Count == 0) return;

            // Mapa sem modelo entra na Produção, mas fica de fora do conferir — para não esquecer, confirma antes.
            List<LinhaDeImportacao> semModelo = marcados.Where(l => l.FaltaModelo).ToList();
            if (semModelo.Count > 0)
            {
                if (Mensagem.Show(this,
                     $"{semModelo.Count} mapa(s) marcado(s) sem modelo:\n  " + string.Join(", ", semModelo.Take(15).Select(l => l.Numero)) + (semModelo.Count > 15 ? " ..." : "")
                     + "\n\nEles entram na Produção, mas só dá para conferir e encaixar depois de definir o modelo (\"Definir modelo...\" na Central). Importar assim mesmo?"
                     + "\n\nNão - voltar e escolher o modelo na coluna \"Modelo\".",
                         "Importar mapas", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            }

            // Número único: confere se há números repetidos entre os marcados
            var repetidos = marcados.GroupBy(l => MapaDeCorte.NomeDoArquivo(l.Numero), StringComparer.OrdinalIgnoreCase)
                                    .Where(g => g.Count() > 1).Select(g => g.First().Numero).ToList();
            // Grouped by file name, so numbers that give the same file name count as repeats; only
            // the first number of each group is listed.
            if (repetidos.Count > 0)
            {
                Mensagem.Show(this, "Há mapas marcados com o mesmo número:\n" + string.Join("\n", repetidos) + "\n\nEdite o número de um deles antes de importar.",
                              "BridaRix", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var falhas = new List<string>();
            // Disabled while saving; AtualizarBotoes turns it back on afterwards only if some row
            // is still marked, for example after a failure.
            btnImportar.IsEnabled = false;
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                // Saves one map at a time, awaiting each, and a failure on one map does not stop
                // the others.
                foreach (LinhaDeImportacao linha in marcados)
                {
                    try
                    {
                        MapaDeCorte mapa = linha.Lido.Mapa;
                        // The row's edited number and chosen model are written into the parsed
                        // MapaDeCorte itself before it is saved.
                        mapa.Mapa = (linha.Numero ?? "").Trim();
                        ProjetoEncontrado projetoDoMapa = ProjetoDaLinha(linha);
                        mapa.Modelo = projetoDoMapa?.Modelo;
                        string arquivo = await Task.Run(() => _mapas.SalvarMapa(projetoDoMapa?.Pasta, mapa, null, DateTime.MinValue, false));
                        UltimoImportado = arquivo;
                        Importados++;
                        // A saved row is unmarked and flagged as registered so a second click does
                        // not save it again; a failed row stays marked for a retry.
                        linha.Marcado = false;
                        linha.JaRegistrado = true;
                        linha.Situacao = projetoDoMapa != null ? $"Importado (modelo {projetoDoMapa.Modelo})" : "Importado (sem modelo)";
                    }
                    catch (Exception ex)
                    {
                        falhas.Add($"{linha.Numero}: {ex.Message}");
                        linha.Situacao = "Falhou: " + ex.Message;
                    }
                }
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
            // JaRegistrado raises no change notification, and FaltaModelo depends on it, so the
            // grid is refreshed by hand.
            dgMapas.Items.Refresh();
            AtualizarBotoes();
            AtualizarRodape();
            int gravados = marcados.Count - falhas.Count;
            // Replaces the footer AtualizarRodape just wrote: four marked with one failure gives
            // "3 mapa(s) importado(s) · 1 falha(s).".
            txtRodape.Text = $"{gravados} mapa(s) importado(s)" + (falhas.Count > 0 ? $" · {falhas.Count} falha(s)" : "") + ".";
            if (falhas.Count > 0)
                Mensagem.Show(this, (gravados > 0 ? $"{gravados} mapa(s) importado(s).\n\n" : "") + "Não importado(s):\n" + string.Join("\n", falhas), "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>Um mapa lido da planilha, com o número (editável quando repetido), o modelo e a situação da importação.</summary>
        public class LinhaDeImportacao : INotifyPropertyChanged
        {
            private bool _marcado;
            private string _numero;
            private string _situacao;
            private string _modelo;

            public LinhaDeImportacao(ImportacaoDeMapaExcel.MapaImportado lido) { Lido = lido; }

            public ImportacaoDeMapaExcel.MapaImportado Lido { get; }

            /// <summary>Entra na importação.</summary>
            public bool Marcado { get => _marcado; set { _marcado = value; Avisar(nameof(Marcado)); } }
            /// <summary>Número do mapa — único na Produção; editável quando o número da planilha já é usado (outro talão), sufixo do talão já sugerido.</summary>
            public string Numero { get => _numero; set { _numero = value; Avisar(nameof(Numero)); } }
            /// <summary>
            /// Status text shown in the grid, rewritten at each stage from reading to saving.
            /// </summary>
            public string Situacao { get => _situacao; set { _situacao = value; Avisar(nameof(Situacao)); } }
            /// <summary>Esse número (e talão) já está na Produção → não entra nem sobrescreve.</summary>
            public bool JaRegistrado { get; set; }
            /// <summary>Modelo cortado (o projeto em que o mapa vai ficar) — editável: (sem modelo) deixa o mapa na Produção sem modelo, para definir depois.</summary>
            public string Modelo { get => _modelo; set { _modelo = value; ModeloSugerido = null; Avisar(nameof(Modelo)); Avisar(nameof(FaltaModelo)); } }

            /// <summary>Define o modelo sem apagar a indicação de onde veio a sugestão.</summary>
            public void DefinirModelo(string modelo)
            {
                // Writes the field directly instead of using the setter, so ModeloSugerido
                // survives, but still raises Modelo so Linha_PropertyChanged reacts.
                _modelo = modelo;
                Avisar(nameof(Modelo));
                Avisar(nameof(FaltaModelo));
            }
            /// <summary>De onde veio o modelo sugerido (pelo Produto ou do filtro da Central).</summary>
            public string ModeloSugerido { get; set; }
            /// <summary>Mapa novo ainda sem modelo escolhido — entra na Produção mas não aparece ao conferir, até definir o modelo.</summary>
            public bool FaltaModelo => !JaRegistrado && (string.IsNullOrWhiteSpace(_modelo) || _modelo == SemModelo);
            public bool TemAvisos => Lido.Avisos.Count > 0;
            public string Talao => Lido.Mapa.Talao ?? "";
            public string Produto => Lido.Mapa.Produto ?? "";
            public string DataCorte => Lido.Mapa.DataCorte ?? "";
            /// <summary>
            /// Both counts are recomputed from the parsed map on every read.
            /// </summary>
            public int Pares => Lido.Mapa.TotalDePares();
            public int Facas => Lido.Mapa.ItensDeCorte().Count();
            public string Grade
            {
                get
                {
                    // Sizes with pairs only: sizes 34:0, 35:4, 38:2 give "35–38", and no pairs
                    // gives "".
                    List<int> num = Lido.Mapa.Grade.Where(i => i.Pares > 0).Select(i => i.Numeracao).ToList();
                    return num.Count == 0 ? "" : $"{num.Min()}–{num.Max()}";
                }
            }
            public string Detalhe
            {
                get
                {
                    MapaDeCorte m = Lido.Mapa;
                    var s = new StringBuilder();
                    s.Append(m.Mapa + " · talão " + m.Talao + " · " + m.Setor + " · " + m.Marca + " · " + m.Produto);
                    s.AppendLine($"   (planilha \"{Lido.Aba}\", linha {Lido.LinhaInicial})");
                    s.AppendLine("Grade: " + string.Join("  ", m.Grade.Where(i => i.Pares > 0).Select(i => $"{i.Numeracao}:{i.Pares}")) + $"  = {m.TotalDePares()} pares");
                    // Other supplies are all items minus the cutting items, and at most 30
                    // distinct knives are listed.
                    s.AppendLine($"{m.ItensDeCorte().Count()} faca(s) de corte, {m.Itens.Count - m.ItensDeCorte().Count()} outro(s) insumo(s): " + string.Join(" · ", m.ItensDeCorte().Select(i => i.Faca).Distinct().Take(30)));
                    foreach (string a in Lido.Avisos) s.AppendLine("⚠ " + a);
                    // TrimEnd drops the trailing newline left by AppendLine.
                    return s.ToString().TrimEnd();
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;
            /// <summary>
            /// Each setter calls this, so the grid and Linha_PropertyChanged see every change to
            /// those properties.
            /// </summary>
            private void Avisar(string nome) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nome));
        }
    }
}
