/*
 * Compares, knife by knife, a cutting map's consumption against a theoretical minimum computed
 * from the pieces read out of the open drawing, and lets the user link each knife to a piece type
 * of the drawing. On Loaded it reads the map, opens the model's drawing when one is found, reads
 * the pieces, fills in suggested links, wraps each cut item in a grid row and recalculates. Any
 * later change (grid edit, model combo, width, re-reading the drawing) goes back through
 * Recalcular, which refreshes the rows, totals, legend and filter from the shared fields _mapa,
 * _pecas, _linhas and _larguraMm. From here the user can test a strip nesting of selected shapes
 * on a background task, open the full map nesting window, or create a replacement map. Links are
 * saved back to the map file with a timestamp check against concurrent changes, and closing offers
 * to save and closes the drawing this window opened.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BridaRix.Application;
using BridaRix.Application.Interfaces;
using BridaRix.Domain.Consumo;
using BridaRix.Domain.Projetos;
using TelveLin;
using BrineZo.Application;
using BrineZo.Domain;

namespace BridaRix
{
    /// <summary>
    /// Tela de conferência: resultado do código x PCP do modelo (Mapas de corte).
    /// Linha a linha: agrupamento, quantidade, área por peça (do desenho do modelo), o ML MÍNIMO
    /// e o aproveitamento implícito do PCP. O teste "em faixa" encaixa as peças selecionadas no Corel.
    /// </summary>
    public partial class FrmConferenciaDeConsumo : Window
    {
        /// <summary>
        /// Fixed pt-BR culture, so numbers are formatted and the typed width is parsed with a
        /// decimal comma whatever the machine's culture is.
        /// </summary>
        private static readonly CultureInfo PtBr = new CultureInfo("pt-BR");

        private readonly IMapasDeCorteService _mapas;
        private readonly IPecasDoDesenhoService _pecasDoDesenho;
        private readonly ProjetoEncontrado _projeto;
        private readonly string _arquivo;
        private readonly IMateriaisService _materiais;
        private readonly IEncaixeNoCorelService _encaixeNoCorel;
        private readonly IDiretorioDeTrabalhoService _diretorio;
        private readonly ServicosDeSaidaDoConsumo _saidas;
        /// <summary>
        /// Non-null only while a strip nesting test is running. btnTestarFaixa_Click treats it as
        /// the "test in progress" flag and as the way to cancel, and Window_Closing cancels it too.
        /// </summary>
        private CancellationTokenSource _cancelamentoDoTeste;

        /// <summary>
        /// Placeholder shown in the piece column for knives with no link. The TipoDePeca setter of
        /// LinhaDaConferencia turns it back into null, so it is never stored in the map.
        /// </summary>
        private const string SemPeca = "(nenhuma)";

        /// <summary>Filtros das facas mostradas na conferência.</summary>
        private enum FiltroDasFacas
        {
            Todas,
            ComPecaNoDocumento,
            SemPecaNoDocumento,
            ComProblema,
            SoMetroLinear
        }

        /// <summary>
        /// Pairs of filter value and label. The combo shows the Value (DisplayMemberPath) and
        /// FiltroAtual reads the Key back from the selected pair.
        /// </summary>
        private static readonly List<KeyValuePair<FiltroDasFacas, string>> OpcoesDeFiltro =
            new List<KeyValuePair<FiltroDasFacas, string>>
            {
                new KeyValuePair<FiltroDasFacas, string>(FiltroDasFacas.Todas, "Todas as facas"),
                new KeyValuePair<FiltroDasFacas, string>(FiltroDasFacas.ComPecaNoDocumento, "Só com peça no documento"),
                new KeyValuePair<FiltroDasFacas, string>(FiltroDasFacas.SemPecaNoDocumento, "Só sem peça no documento"),
                new KeyValuePair<FiltroDasFacas, string>(FiltroDasFacas.ComProblema, "Só com problema (atenção/impossível)"),
                new KeyValuePair<FiltroDasFacas, string>(FiltroDasFacas.SoMetroLinear, "Só de corte (ML e M2)")
            };

        /// <summary>
        /// The map being checked. It stays null until Carregar reads it, which is why several
        /// handlers check for null before doing anything.
        /// </summary>
        private MapaDeCorte _mapa;
        /// <summary>
        /// Pieces read from the whole drawing, possibly of several models. PecasDoModelo narrows
        /// them to the model chosen in cmbModelo.
        /// </summary>
        private List<PecaDoDesenho> _pecas = new List<PecaDoDesenho>();
        /// <summary>
        /// One row per cut item of _mapa, wrapping the same ItemDoMapa objects, so a link chosen in
        /// the grid is written directly into the map that Salvar writes.
        /// </summary>
        private List<LinhaDaConferencia> _linhas = new List<LinhaDaConferencia>();
        /// <summary>
        /// Timestamp of the map file as last read or written. SalvarMapa receives it to detect that
        /// the file changed after this window read it.
        /// </summary>
        private DateTime _carimbo;
        /// <summary>
        /// Material width in mm, used to convert between m² and linear metres in the rows and
        /// totals.
        /// </summary>
        private double _larguraMm;
        /// <summary>
        /// True when links differ from the saved file. It is set by grid edits and by auto-filled
        /// suggestions, and cleared only by a successful save.
        /// </summary>
        private bool _alterado;
        /// <summary>
        /// True while PreencherModelos fills cmbModelo, so the SelectionChanged that this raises
        /// does not recalculate halfway through.
        /// </summary>
        private bool _carregando;
        /// <summary>
        /// Path of the drawing this window opened itself. Only this document is closed on exit; it
        /// stays null when the drawing was already open.
        /// </summary>
        private string _desenhoAbertoAqui;
        /// <summary>
        /// Guards the filter handlers, which can fire while the XAML is loading, before the combo
        /// has its options and the view has its filter.
        /// </summary>
        private bool _filtroPronto;

        /// <summary>
        /// Maps, drawing pieces, directory and project are required. Materials, nesting and outputs
        /// are optional, and the buttons that need them are disabled when they are missing.
        /// </summary>
        public FrmConferenciaDeConsumo(
            IMapasDeCorteService mapas,
            IPecasDoDesenhoService pecasDoDesenho,
            IDiretorioDeTrabalhoService diretorio,
            ProjetoEncontrado projeto,
            string arquivoDoMapa,
            IMateriaisService materiais = null,
            IEncaixeNoCorelService encaixeNoCorel = null,
            ServicosDeSaidaDoConsumo saidas = null)
        {
            InitializeComponent();
            OrdemAlfabeticaDosCombos.Fixar(cmbFiltro);
            LimitadorDeJanela.PrenderNaAreaDoCorel(this);
            _mapas = mapas ?? throw new ArgumentNullException(nameof(mapas));
            _pecasDoDesenho = pecasDoDesenho ?? throw new ArgumentNullException(nameof(pecasDoDesenho));
            _projeto = projeto ?? throw new ArgumentNullException(nameof(projeto));
            _arquivo = arquivoDoMapa;
            _materiais = materiais;
            _encaixeNoCorel = encaixeNoCorel;
            // O teste "em faixa" e o encaixe do mapa precisam do cadastro de materiais e do encaixe no Corel.
            btnTestarFaixa.IsEnabled = _materiais != null && _encaixeNoCorel != null;
            btnEncaixarMapa.IsEnabled = _materiais != null && _encaixeNoCorel != null;
            btnAbrirModelo.IsEnabled = saidas != null && saidas.Documentos != null && saidas.Projetos != null;
            _diretorio = diretorio;
            _saidas = saidas;
            // Fallback width when the shared configuration cannot be read; the configured width
            // replaces it on success.
            _larguraMm = 1380;
            try
            {
                DateTime carimbo;
                var config = diretorio.ObterConfiguracaoCompartilhada(out carimbo);
                _larguraMm = config.LarguraPadraoDoMaterialMm;
            }
            catch { /* larguras padrão */ }
            // Shown with at most two decimals, e.g. 1380 shows as "1380" and 1380,5 as "1380,5".
            txtLargura.Text = _larguraMm.ToString("0.##", PtBr);

            // Loading runs on Loaded rather than in the constructor, so the grid, combos and
            // footer exist and a failed read can close the window that is already shown.
            Loaded += (s, e) => Carregar();
        }

        /// <summary>
        /// The order matters: the drawing must be open before LerDesenho reads pieces, suggestions
        /// need the model's piece types from _pecas, the rows must wrap the items after the
        /// suggestions are applied, and Recalcular needs the rows.
        /// </summary>
        private void Carregar()
        {
            var lido = _mapas.LerMapa(_arquivo, out _carimbo);
            if (lido.Mapa == null)
            {
                Mensagem.Show(this, "Não foi possível abrir o mapa: " + lido.Erro,
                    "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                Close();
                return;
            }

            _mapa = lido.Mapa;
            Title = "Conferir e Encaixar - Mapa " + _mapa.Mapa;
            lblMapa.Text = "Mapa " + _mapa.Mapa + "  ·  talão " + _mapa.Talao + "  ·  " + _mapa.Setor
                         + "  ·  " + _mapa.DescreverQuantidade() + "  ·  " + _projeto.Modelo;

            // O desenho do modelo: abre sozinho (não precisa lembrar de abrir antes).
            var enderecoDoDesenho = AbrirDesenhoDoModelo();

            LerDesenho();
            int vinculosPreenchidos = AplicarVinculosSugeridos();
            MontarLinhas();
            Recalcular();

            // Counted after the suggestions were applied, so this is the number of knives still
            // without a piece.
            int semPeca = _mapa.ItensDeCorte().Count(i => string.IsNullOrWhiteSpace(i.TipoDePeca));
            // Auto-filled links count as unsaved, so closing asks whether to save them.
            _alterado = vinculosPreenchidos > 0;
            // Example: 3 links filled and 2 knives still empty gives the auto-fill message
            // followed by " Ainda sem peça: 2 faca(s)."; nothing filled and nothing missing gives
            // "Vínculos das peças carregados.".
            txtRodape.Text = (enderecoDoDesenho != null ? enderecoDoDesenho + " " : "")
                + (vinculosPreenchidos > 0
                    ? string.Format("{0} vínculo(s) preenchido(s) automaticamente (outros mapas do modelo / nome da faca) - confira e clique em \"Salvar vínculos\".", vinculosPreenchidos)
                    : semPeca == 0
                        ? "Vínculos das peças carregados."
                        : "Escolha a peça do desenho de cada faca na coluna \"Peça do desenho\".")
                + (semPeca > 0 && vinculosPreenchidos > 0
                    ? string.Format(" Ainda sem peça: {0} faca(s).", semPeca)
                    : "");

            // Peças que foram perdidas no corte e ainda não têm reposição.
            var perdasPendentes = PerdasPendentes();
            // The warning is put in front of the existing footer text so it is read first. The
            // count sums Total over all pending loss records, e.g. records of 2 and 3 pieces show
            // 5.
            if (perdasPendentes.Count > 0)
            {
                txtRodape.Text = string.Format(
                    "⚠ {0} peça(s) perdida(s) no corte deste mapa, ainda sem reposição - use \"Mapa de reposição\". ",
                    perdasPendentes.Sum(p => p.Total)) + txtRodape.Text;
            }
        }

        /// <summary>
        /// Abre o arquivo (.cdr) do modelo no Corel, para conferir as peças. Se o desenho já é o
        /// documento ativo, nada muda; se esta conferência o abriu, ele é fechado ao sair.
        /// </summary>
        /// <returns>Texto sobre o que aconteceu (aberto / não encontrado), ou null.</returns>
        private string AbrirDesenhoDoModelo()
        {
            // Without the document and project services nothing can be opened; returning null
            // leaves the footer without a drawing note.
            if (_saidas?.Documentos == null || _saidas?.Projetos == null) return null;
            string arquivo, comoAchou;
            // A failure while locating the file is ignored here, and the pieces are then read from
            // whatever document is already open.
            try { arquivo = LocalizarArquivoDoModelo(out comoAchou); }
            catch (Exception)
            {
                return null;
            }
            if (arquivo == null)
            {
                // "Not found" is only reported when no document is open at all; with one open, the
                // check simply goes on with it.
                if (!_pecasDoDesenho.HasDoc())
                    return "Desenho do modelo " + _projeto.Modelo + " não encontrado (Projetos → \"Desenho principal...\").";
                return null; // nada achado, mas já há um desenho aberto para conferir
            }

            // The active document's path is compared after normalising both paths and ignoring
            // case.
            string jaAberto = EncaixeAgrupado.CaminhoDoAtivo(_saidas.Documentos);
            if (jaAberto != null && MesmoArquivo(jaAberto, arquivo))
                return null; // o desenho principal já está aberto

            // Whatever EstaAberto returns other than false counts as already open, so the document
            // is only remembered for closing when it is reported as not open.
            bool estavaAberto = _saidas.Documentos.EstaAberto(arquivo) != false;
            // comoAchou is set only when the file was picked as the most recent of several, and
            // then the user must confirm. "No" keeps the current document.
            if (comoAchou != null && Mensagem.Show(this,
                    "O modelo " + _projeto.Modelo + " não tem desenho principal marcado. " + comoAchou + ":\n\n  "
                    + System.IO.Path.GetFileName(arquivo) + "\n\nAbrir este para conferir? (Não = usar o documento que "
                    + "já está aberto. Para não perguntar mais, marque o desenho em Projetos → \"Desenho principal...\".)",
                    "Conferir e encaixar", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return null;
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                _saidas.Documentos.AbrirDocumento(arquivo);
                // A failure to clear the selection is ignored, since the document itself did open.
                try { _saidas.Documentos.LimparSelecao(); }
                catch { }
                // Only a drawing that was not open before is remembered, so Window_Closing never
                // closes a document the user had opened.
                if (!estavaAberto) _desenhoAbertoAqui = arquivo; // fecha ao sair
                return "Desenho " + System.IO.Path.GetFileName(arquivo) + " aberto no Corel.";
            }
            catch (Exception ex)
            {
                Mensagem.Erro(this, "Não foi possível abrir o desenho do modelo no CorelDRAW - as peças serão lidas do documento aberto.",
                    ex, null, "BridaRix");
                return null;
            }
            finally { Mouse.OverrideCursor = null; }
        }

        /// <summary>
        /// Prefers the production folders handed in through the outputs, otherwise derives them
        /// from the work directory.
        /// </summary>
        private PastasDaProducao Producao()
        {
            return _saidas?.Producao ?? PastasDaProducao.Do(_diretorio);
        }

        /// <summary>Perdas de peças do modelo ainda sem reposição (vazia se não der para ler).</summary>
        private List<PerdaDePeca> PerdasPendentes()
        {
            // Any failure, or a map not yet read, gives an empty list, so loading and the
            // replacement flow carry on without the loss warning.
            try
            {
                var producao = Producao();
                return producao == null || _mapa == null
                    ? new List<PerdaDePeca>()
                    : new PerdasDePecasService(producao).PendentesDoModelo(_mapa);
            }
            catch
            {
                return new List<PerdaDePeca>();
            }
        }

        /// <summary>Fecha o desenho que esta conferência abriu.</summary>
        private void FecharDesenhoAbertoAqui()
        {
            // The field is cleared before closing, so a second call (from the navigator callback
            // and from Window_Closing) finds nothing to close.
            var aberto = _desenhoAbertoAqui;
            if (aberto == null || _saidas?.Documentos == null) return;
            _desenhoAbertoAqui = null;
            // When the close fails, the message assumes the document was kept open because it has
            // unsaved changes.
            bool ok = _saidas.Documentos.FecharDocumento(aberto);
            // The footer is only touched while the window is still loaded.
            if (IsLoaded)
                txtRodape.Text = ok
                    ? "Desenho " + System.IO.Path.GetFileName(aberto) + " fechado no Corel (não é mais necessário). \"Ler desenho de novo\" abre de novo se precisar."
                    : "O desenho " + System.IO.Path.GetFileName(aberto) + " ficou aberto no Corel: tem alterações não salvas.";
        }

        private static bool MesmoArquivo(string a, string b)
        {
            // GetFullPath resolves relative parts before the case-insensitive comparison; if it
            // throws on an invalid path, the raw strings are compared instead.
            try { return string.Equals(System.IO.Path.GetFullPath(a), System.IO.Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
            catch { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
        }

        private void LerDesenho()
        {
            // With no open document, the piece list is emptied and the model combo is still
            // refreshed, so old models and piece types disappear.
            if (!_pecasDoDesenho.HasDoc())
            {
                _pecas = new List<PecaDoDesenho>();
                lblEscopo.Text = "⚠ nenhum documento aberto no Corel";
                PreencherModelos();
                return;
            }

            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                string escopo;
                _pecas = _pecasDoDesenho.LerPecas(out escopo);
                // Pieces that came back with an error are counted as having no area and are
                // flagged in the scope label.
                int semArea = _pecas.Count(p => p.Erro != null);
                lblEscopo.Text = "Lido: " + escopo + (semArea > 0 ? "  ·  ⚠ " + semArea + " sem área" : "");
                lblEscopo.ToolTip = lblEscopo.Text;
            }
            catch (Exception ex)
            {
                _pecas = new List<PecaDoDesenho>();
                lblEscopo.Text = "⚠ erro ao ler o desenho";
                Mensagem.Erro(this, "Não foi possível ler as peças do desenho.", ex, null, "BridaRix");
            }
            finally { Mouse.OverrideCursor = null; }

            // Runs after both a successful and a failed read, so the combo and piece options
            // always match the current _pecas.
            PreencherModelos();
        }

        private void PreencherModelos()
        {
            // The flag stops cmbModelo_SelectionChanged from recalculating while ItemsSource and
            // SelectedItem change here.
            _carregando = true;
            try
            {
                var atual = cmbModelo.SelectedItem as string;
                // Models grouped case-insensitively, with null taken as "", and ordered by piece
                // count. Example: model A with 12 pieces and B with 3 gives [A, B].
                var modelos = _pecas
                    .GroupBy(p => p.Modelo ?? "", StringComparer.OrdinalIgnoreCase)
                    .OrderByDescending(g => g.Count())
                    .Select(g => g.Key)
                    .ToList();
                cmbModelo.ItemsSource = modelos;

                // O do mapa (PCP) é o que casa com o que se leu: mesmo nome, ou o mesmo normalizado.
                string doProjeto = SugestaoDeVinculo.Normalizar(_projeto.Modelo);
                // Selection priority: keep the previous selection when it still exists; otherwise
                // the model whose normalised name equals the project's model; otherwise the model
                // with the most pieces.
                cmbModelo.SelectedItem = modelos.FirstOrDefault(m =>
                        string.Equals(m, atual, StringComparison.OrdinalIgnoreCase))
                    ?? modelos.FirstOrDefault(m =>
                        SugestaoDeVinculo.Normalizar(m) == doProjeto)
                    ?? modelos.FirstOrDefault();
            }
            finally { _carregando = false; }
            // Runs after the flag is cleared, so the piece options follow the final selection.
            AtualizarOpcoesDePeca();
        }

        private List<PecaDoDesenho> PecasDoModelo()
        {
            string modelo = cmbModelo.SelectedItem as string;
            // A null or empty model matches pieces with no model, so an empty combo yields only
            // the unnamed pieces.
            return _pecas.Where(p => string.Equals(p.Modelo ?? "", modelo ?? "", StringComparison.OrdinalIgnoreCase))
                         .ToList();
        }

        private List<string> TiposDoModelo()
        {
            // Distinct piece types of the selected model, without blanks, compared without case
            // and sorted alphabetically. These feed both the combo options and the suggestions.
            return PecasDoModelo().Select(p => p.TipoPeca).Where(t => !string.IsNullOrWhiteSpace(t))
                                  .Distinct(StringComparer.OrdinalIgnoreCase)
                                  .OrderBy(t => t, StringComparer.CurrentCultureIgnoreCase)
                                  .ToList();
        }

        private void AtualizarOpcoesDePeca()
        {
            // The placeholder comes first, so the option to unlink a knife is always the first
            // one.
            var opcoes = new List<string> { SemPeca };
            opcoes.AddRange(TiposDoModelo());

            // Tipos que as facas usam mas o modelo não tem - entram fora da lista (manter a escolha).
            if (_mapa != null)
            {
                // Example: a knife linked to type X that the selected model lacks still gets X as
                // an option, so its cell keeps showing the chosen value instead of going blank.
                opcoes.AddRange(_mapa.ItensDeCorte().Select(i => i.TipoDePeca)
                    .Where(t => !string.IsNullOrWhiteSpace(t) && !opcoes.Contains(t, StringComparer.OrdinalIgnoreCase))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList());
            }
            // One option list shared by every row of the piece column.
            colPeca.ItemsSource = opcoes;
        }

        private int AplicarVinculosSugeridos()
        {
            // Only items without a link are touched; a link that already exists is never
            // overwritten.
            var semVinculo = _mapa.ItensDeCorte().Where(i => string.IsNullOrWhiteSpace(i.TipoDePeca)).ToList();
            if (semVinculo.Count == 0) return 0;

            // Vínculos já existentes no projeto - prevalecem sobre o cálculo: se um mapa anterior do
            // modelo já casou esta faca com uma peça do desenho, o mesmo vínculo vale agora.
            var jaVinculadas = new Dictionary<string, string>();
            try
            {
                // Links from other maps of the same project folder, keyed by the normalised piece
                // name from the knife. The first link met for a name wins, and the current file is
                // skipped.
                foreach (var outro in _mapas.ListarMapas(_projeto.Pasta))
                {
                    if (outro.Mapa == null
                        || string.Equals(outro.Arquivo, _arquivo, StringComparison.OrdinalIgnoreCase)) continue;
                    foreach (var item in outro.Mapa.ItensDeCorte().Where(i => !string.IsNullOrWhiteSpace(i.TipoDePeca)))
                    {
                        var nome = SugestaoDeVinculo.Normalizar(LeituraDeFaca.NomeDaPeca(item.Faca));
                        // Knives whose name normalises to empty are left out, so they cannot all
                        // share one key.
                        if (nome.Length > 0 && !jaVinculadas.ContainsKey(nome))
                            jaVinculadas[nome] = item.TipoDePeca;
                    }
                }
            }
            catch { /* sugestão é auxiliar - segue sem os vínculos de outros mapas */ }

            var tipos = TiposDoModelo();
            int aplicados = 0;
            foreach (var item in semVinculo)
            {
                var nome = SugestaoDeVinculo.Normalizar(LeituraDeFaca.NomeDaPeca(item.Faca));
                string tipo;
                // A link from another map wins; only when there is none is a type suggested by
                // matching the knife name against the model's types.
                if (!jaVinculadas.TryGetValue(nome, out tipo))
                    tipo = SugestaoDeVinculo.Sugerir(item.Faca, tipos);
                if (!string.IsNullOrWhiteSpace(tipo))
                {
                    item.TipoDePeca = tipo;
                    aplicados++;
                }
            }

            // Types taken from other maps may not exist in the current drawing, so the options are
            // rebuilt to include them.
            AtualizarOpcoesDePeca();
            return aplicados;
        }

        private void MontarLinhas()
        {
            // Rebuilding creates a new list, so PrepararFiltro must attach the filter again to
            // this list's default view.
            _linhas = _mapa.ItensDeCorte().Select(i => new LinhaDaConferencia(i)).ToList();
            dgConferencia.ItemsSource = _linhas;
            PrepararFiltro();
        }

        private void Recalcular()
        {
            if (_mapa == null) return;

            // One theoretical result per cut item, from the map, the selected model's pieces, the
            // width and the numbering grouping of the map/project. Rows find their own result by
            // reference to the item.
            var resultado = CalculoDeConsumoTeorico.Calcular(_mapa, PecasDoModelo(), _larguraMm,
                AgrupamentoDeNumeracao.DoMapa(_mapa, _projeto?.Projeto));
            // Tipos das peças do desenho com área: a faca com um desses tipos tem peça no desenho.
            var tiposNoDesenho = new HashSet<string>(
                PecasDoModelo().Where(p => p.AreaMm2 > 0 && !string.IsNullOrWhiteSpace(p.TipoPeca)).Select(p => p.TipoPeca),
                StringComparer.OrdinalIgnoreCase);

            foreach (var linha in _linhas)
            {
                // A row with no matching result only gets the width update and keeps its previous
                // values.
                linha.Atualizar(
                    resultado.FirstOrDefault(r => ReferenceEquals(r.Item, linha.Item)),
                    _larguraMm);
                // A knife has a piece in the drawing only when its type matches a piece of the
                // selected model with a positive area.
                linha.TemPecaNoDesenho = !string.IsNullOrWhiteSpace(linha.Item.TipoDePeca)
                                         && tiposNoDesenho.Contains(linha.Item.TipoDePeca);
            }

            // Totals, legend and filter all use the values just updated, so they come after the
            // loop.
            MostrarTotais(resultado);
            AtualizarLegenda();
            AplicarFiltro();
        }

        private void PrepararFiltro()
        {
            if (!_filtroPronto)
            {
                // Done only once: setting the combo's items and index again would raise its change
                // event every time.
                cmbFiltro.ItemsSource = OpcoesDeFiltro;
                cmbFiltro.DisplayMemberPath = "Value";
                cmbFiltro.SelectedIndex = 0;
                _filtroPronto = true;
            }

            var visao = System.Windows.Data.CollectionViewSource.GetDefaultView(_linhas);
            // The filter sits on the default view of _linhas, the view the grid shows, and is
            // evaluated per row by Passa.
            if (visao != null) visao.Filter = o => Passa(o as LinhaDaConferencia);
            AtualizarContagem();
        }

        private FiltroDasFacas FiltroAtual => (cmbFiltro.SelectedItem is KeyValuePair<FiltroDasFacas, string> f)
            ? f.Key : FiltroDasFacas.Todas;

        private bool Passa(LinhaDaConferencia linha)
        {
            // The chosen filter and the text search must both pass.
            if (linha == null) return false;

            switch (FiltroAtual)
            {
                case FiltroDasFacas.ComPecaNoDocumento:
                    if (!linha.TemPecaNoDesenho) return false;
                    break;
                case FiltroDasFacas.SemPecaNoDocumento:
                    if (linha.TemPecaNoDesenho) return false;
                    break;
                case FiltroDasFacas.ComProblema:
                    if (linha.Situacao != SituacaoDoConsumo.Atencao && linha.Situacao != SituacaoDoConsumo.Impossivel) return false;
                    break;
                case FiltroDasFacas.SoMetroLinear:
                    // Só as de corte (ML e M²).
                    if (!UnidadesDeConsumo.EhDeCorte(UnidadesDeConsumo.Normalizar(linha.Item.Unidade))) return false;
                    break;
            }

            // The search text and each of code, material, knife and piece type are normalised the
            // same way before the substring test, so a match in any one field is enough.
            var busca = txtBusca.Text?.Trim();
            if (string.IsNullOrEmpty(busca)) return true;
            var alvo = SugestaoDeVinculo.Normalizar(busca);
            // If normalising leaves nothing, the search is ignored and every row that passed the
            // filter stays.
            if (alvo.Length == 0) return true;
            return new[] { linha.Item.Codigo, linha.Item.Material, linha.Item.Faca, linha.Item.TipoDePeca }
                .Any(t => SugestaoDeVinculo.Normalizar(t).Contains(alvo));
        }

        private void Filtro_Changed(object sender, RoutedEventArgs e)
        {
            // The combo and search box can raise events during loading, before the view has its
            // filter.
            if (!_filtroPronto) return;   // ainda está no InitializeComponent (carga dos combos)
            AplicarFiltro();
        }

        private void AplicarFiltro()
        {
            if (!_filtroPronto) return;
            var visao = System.Windows.Data.CollectionViewSource.GetDefaultView(_linhas);
            if (visao == null) return;
            // Uma edição aberta na grade impede o Refresh: confirma antes e, se ainda assim
            // não der, tenta de novo quando a tela estiver ociosa.
            try
            {
                // The open row edit is committed first, because Refresh throws while an edit is in
                // progress.
                dgConferencia.CommitEdit(DataGridEditingUnit.Row, true);
                visao.Refresh();
            }
            catch (InvalidOperationException)
            {
                // If the refresh still fails, it is retried once the dispatcher is idle, and the
                // count is updated again after that retry.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try { visao.Refresh(); } catch (InvalidOperationException) { }
                    AtualizarContagem();
                }), System.Windows.Threading.DispatcherPriority.ContextIdle);
            }
            // The count is updated right away as well, even when the refresh was postponed.
            AtualizarContagem();
        }

        private void AtualizarContagem()
        {
            // The count box can still be null while the XAML is being loaded.
            if (txtContagem == null) return;
            int total = _linhas.Count;
            // Counted with Passa rather than from the view, so it matches the filter even when the
            // refresh was postponed. Example: 7 of 20 rows pass shows "mostrando 7 de 20 faca(s)".
            int mostrando = _linhas.Count(Passa);
            txtContagem.Text = mostrando == total
                ? string.Format("{0} faca(s)", total)
                : string.Format("mostrando {0} de {1} faca(s)", mostrando, total);
        }

        private void AtualizarLegenda()
        {
            // Counts rows per status for the four legend labels.
            int Conta(SituacaoDoConsumo s) { return _linhas.Count(l => l.Situacao == s); }
            txtLegOk.Text = string.Format("OK ({0})", Conta(SituacaoDoConsumo.Ok));
            txtLegAtencao.Text = string.Format("Atenção ({0})", Conta(SituacaoDoConsumo.Atencao));
            txtLegImpossivel.Text = string.Format("Impossível ({0})", Conta(SituacaoDoConsumo.Impossivel));
            txtLegNaoAvaliado.Text = string.Format("Não avaliado ({0})", Conta(SituacaoDoConsumo.NaoAvaliado));
        }

        private void MostrarTotais(List<LinhaDeConsumoTeorico> resultado)
        {
            var txt = new StringBuilder();
            // Width in metres, needed to turn ML into m².
            double larguraM = _larguraMm / 1000.0;

            // Uma linha por material de corte, agrupado pelo código + descrição do PCP: o PCP, o mínimo
            // e o aproveitamento implícito; em m², também os valores em ML.
            foreach (var grupo in resultado
                .Where(r => UnidadesDeConsumo.EhDeCorte(UnidadesDeConsumo.Normalizar(r.Item.Unidade)))
                .GroupBy(r => r.Item.Codigo + " " + r.Item.Material))
            {
                bool temM2 = grupo.Any(r => UnidadesDeConsumo.EhMetroQuadrado(r.Item.Unidade));
                // The PCP is always summed in ML, even for m² items.
                double totalPcpMl = grupo.Sum(r => r.Item.PcpEmMl(_larguraMm));
                // The minimum total is only shown when every row of the group has a minimum;
                // otherwise "incompleto".
                bool mlMinCompleto = grupo.All(r => r.MlMinimo.HasValue);
                double mlMinTotal = grupo.Sum(r => r.MlMinimo ?? 0);
                // Implicit yield = net area / (PCP in ML × width in m). Example: 1,2 m² net, PCP 2
                // ML, width 1380 mm gives 1,2 / 2,76 ≈ 43%.
                string aprovGrupo = mlMinCompleto && totalPcpMl > 0
                    ? (grupo.Sum(r => r.AreaLiquidaM2) / (totalPcpMl * larguraM)).ToString("P0", PtBr) : "—";
                string un = temM2 ? "m²" : "ML";
                // k turns ML into m² for groups that have m² items. Example: 2 ML × 1,38 m shows
                // as 2,7600 m², followed by the ML values.
                double k = temM2 ? larguraM : 1.0;
                txt.AppendLine(
                    string.Format(@"{0,-38}  PCP {1,9} {2,-2}", grupo.Key.Trim(), (totalPcpMl * k).ToString("0.0000", PtBr), un)
                    + string.Format(@"   mínimo {0,10} {1,-2}   aproveit. PCP {2}",
                        mlMinCompleto ? (mlMinTotal * k).ToString("0.0000", PtBr) : "incompleto", un, aprovGrupo)
                    + (temM2 ? "   = PCP " + totalPcpMl.ToString("0.0000", PtBr) + " ML"
                               + (mlMinCompleto ? " · mínimo " + mlMinTotal.ToString("0.0000", PtBr) + " ML" : "") : ""));
            }

            // Counts knives whose PCP is below the possible minimum.
            int impossiveis = resultado.Count(r => r.Situacao == SituacaoDoConsumo.Impossivel);
            if (impossiveis > 0)
                txt.AppendLine(string.Format("⚠ {0} faca(s) com consumo do PCP abaixo do mínimo possível.", impossiveis));

            txtTotais.Text = txt.ToString().TrimEnd();
        }

        private void dgConferencia_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // CellEditEnding runs before the new value reaches the item, so Recalcular is queued
            // at Background priority to run after the commit.
            _alterado = true;
            Dispatcher.BeginInvoke(new Action(Recalcular), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void cmbModelo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Ignores the selection that PreencherModelos sets itself, and any change before a map
            // exists.
            if (_carregando || _mapa == null) return;
            AtualizarOpcoesDePeca();
            Recalcular();
        }

        private void txtLargura_LostFocus(object sender, RoutedEventArgs e)
        {
            double largura;
            // Parsed with pt-BR. Example: "1380,5" becomes 1380.5; zero, negative or unparseable
            // text puts the previous width back into the box.
            if (double.TryParse(txtLargura.Text, NumberStyles.Float, PtBr, out largura) && largura > 0)
            {
                _larguraMm = largura;
                Recalcular();
            }
            else
            {
                txtLargura.Text = _larguraMm.ToString("0.##", PtBr);
            }
        }

        private void btnLerDesenho_Click(object sender, RoutedEventArgs e)
        {
            // Re-reading replaces _pecas and the model list, and the recalculation then applies
            // the new areas.
            LerDesenho();
            Recalcular();
        }

        private async void btnTestarFaixa_Click(object sender, RoutedEventArgs e)
        {
            // Com um teste em andamento, o botão cancela.
            if (_cancelamentoDoTeste != null)
            {
                _cancelamentoDoTeste.Cancel();
                return;
            }

            var linha = dgConferencia.SelectedItem as LinhaDaConferencia;
            if (linha == null)
            {
                Mensagem.Show(this,
                    "Selecione na tabela a faca (linha) cujo MATERIAL será usado no teste - "
                    + "largura, espaçamento e rotações vêm do cadastro de materiais.",
                    "BridaRix", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            bool materialCadastrado;
            // Unregistered materials get default values, and materialCadastrado tells the message
            // which case applies.
            var material = _materiais.ObterOuPadrao(linha.Item.Codigo, linha.Item.Material, out materialCadastrado);
            // Spacing and rotations come from the material. The simplification tolerance of 0.1 mm
            // is also used to extract the shapes, so extraction and nesting use the same geometry.
            var config = new ConfiguracaoDeNesting
            {
                EspacamentoMinimoMm = material.EspacamentoMm,
                RotacoesPermitidasGraus = material.RotacoesGraus.ToList(),
                RotacaoLivre = false,
                EncaixarEmCavidades = false,
                ToleranciaSimplificacaoMm = 0.1
            };

            ResultadoExtracao selecao;
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                // The selection is read on the UI thread before the background work starts.
                selecao = _encaixeNoCorel.ExtrairSelecao(config.ToleranciaSimplificacaoMm);
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                Mensagem.Erro(this, "Não foi possível ler as peças selecionadas.", ex, null, "BridaRix");
                return;
            }
            finally { Mouse.OverrideCursor = null; }
            // Nothing selected: up to 10 extraction warnings are shown to explain why.
            if (selecao.Pecas.Count == 0)
            {
                Mensagem.Show(this,
                    "Nenhuma peça selecionada no Corel.\n\nSelecione as peças (ou cópias delas) que quer testar e clique de novo."
                    + (selecao.Avisos.Count > 0 ? "\n\n" + string.Join("\n", selecao.Avisos.Take(10)) : ""),
                    "BridaRix", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (Mensagem.Show(this,
                    string.Format("Encaixar {0} peça(s) selecionada(s) em faixa:\n\n", selecao.Pecas.Count)
                    + "Material: " + material.Codigo + " " + material.Descricao
                    + (!materialCadastrado ? "  (não cadastrado - valores padrão)" : material.PendenteDeConfiguracao ? "  (importado do PCP, a configurar - valores padrão)" : "") + "\n"
                    + string.Format("Largura: {0:0} mm  ·  espaçamento {1:0.##} mm  ·  rotações {2}°\n\n",
                        material.LarguraMm, material.EspacamentoMm, MaterialDeCorte.RotacoesParaTexto(material.RotacoesGraus))
                    + "O cálculo roda em segundo plano (clique de novo no botão para cancelar). Continuar?",
                    "Testar encaixe em faixa",
                    MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;

            // The token source is created only after confirmation, and the button text changes so
            // the next click cancels.
            _cancelamentoDoTeste = new CancellationTokenSource();
            var token = _cancelamentoDoTeste.Token;
            btnTestarFaixa.Content = "Cancelar encaixe";
            // Progress is created on the UI thread, so its callback updates the footer on the UI
            // thread while the nesting runs in the background.
            var progresso = new Progress<ProgressoNesting>(p =>
            {
                if (p.Etapa == EtapaDoNesting.Calculando)
                    txtRodape.Text = "Encaixando peça " + p.PecaAtual + " de " + p.Total + "...";
            });
            var cronometro = Stopwatch.StartNew();

            ResultadoEncaixeEmFaixa teste;
            try
            {
                double largura = material.LarguraMm;
                // The width is copied to a local, and the nesting runs on a pool thread through
                // Task.Run so the window stays responsive.
                teste = await Task.Run(() =>
                    new EncaixeEmFaixa(new OtimizadorDeNestingFfd(new ServicoDeNfp()))
                        .Encaixar(selecao.Pecas, largura, config, progresso, token));
            }
            catch (Exception ex)
            {
                txtRodape.Text = "";
                Mensagem.Erro(this, "O cálculo do encaixe parou por um erro.", ex, null, "BridaRix");
                return;
            }
            finally
            {
                // The flag and the button text are reset on success, error and cancel alike, so
                // the next click starts a new test.
                _cancelamentoDoTeste = null;
                btnTestarFaixa.Content = "Testar encaixe em faixa...";
            }
            cronometro.Stop();

            var r = teste.Resultado;
            var txt = new StringBuilder();
            // A cancelled run that still returns a result is reported with its partial numbers.
            if (r.Cancelado) txt.AppendLine("⚠ Cálculo cancelado - números parciais.");
            txt.AppendLine(string.Format("Peças encaixadas: {0} de {1}", r.Posicionadas.Count, selecao.Pecas.Count));
            txt.AppendLine(string.Format("Comprimento usado: {0} ML (largura {1:0} mm)",
                teste.ConsumoEmMetrosLineares.ToString("0.0000", PtBr), material.LarguraMm));
            txt.AppendLine("Aproveitamento: " + teste.Aproveitamento.ToString("P1", PtBr));
            txt.AppendLine("Tempo: " + cronometro.Elapsed.TotalSeconds.ToString("0.0", PtBr) + " s");
            // At most 10 warnings, nesting warnings before extraction warnings.
            foreach (var aviso in teste.Avisos.Concat(selecao.Avisos).Take(10)) txt.AppendLine("• " + aviso);

            txtRodape.Text = "Teste de faixa: " + teste.ConsumoEmMetrosLineares.ToString("0.0000", PtBr)
                             + " ML · aproveitamento " + teste.Aproveitamento.ToString("P1", PtBr);

            // With nothing placed there is nothing to apply, so only the report is shown.
            if (r.Posicionadas.Count == 0)
            {
                Mensagem.Show(this, txt.ToString(), "Testar encaixe em faixa",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            txt.AppendLine();
            txt.Append("Aplicar no desenho? (move/gira as peças selecionadas para as posições calculadas e desenha o contorno da faixa - Ctrl+Z desfaz)");
            if (Mensagem.Show(this, txt.ToString(), "Testar encaixe em faixa",
                    MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes) return;

            try
            {
                // The strip rectangle is at least 1 mm long, e.g. a used length of 0 gives a 1 mm
                // strip.
                var aplicado = _encaixeNoCorel.Aplicar(r.Posicionadas,
                    new RetanguloChapa(material.LarguraMm, Math.Max(teste.ComprimentoUsadoMm, 1)));
                if (aplicado.Erros.Count > 0)
                    Mensagem.Show(this,
                        string.Format("{0} peça(s) aplicada(s). Avisos:\n", aplicado.Aplicadas)
                        + string.Join("\n", aplicado.Erros.Take(10)),
                        "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                Mensagem.Erro(this, "Não foi possível aplicar no desenho.", ex, null, "BridaRix");
            }
        }

        private void btnEncaixarMapa_Click(object sender, RoutedEventArgs e)
        {
            // Commits the open edit so a combo choice that is still pending is in _mapa before the
            // nesting window copies it.
            dgConferencia.CommitEdit(DataGridEditingUnit.Row, true);
            if (_mapa == null) return;

            // Abre o desenho do modelo, se preciso, e relê as peças.
            var enderecoDoDesenho = AbrirDesenhoDoModelo();
            if (enderecoDoDesenho != null)
            {
                LerDesenho();
                Recalcular();
                txtRodape.Text = enderecoDoDesenho;
            }

            // Nesting needs an open document with pieces read from it.
            if (!_pecasDoDesenho.HasDoc() || _pecas.Count == 0)
            {
                Mensagem.Show(this,
                    "Abra no Corel o desenho do modelo, com os contornos nomeados, e clique em \"Ler desenho de novo\".",
                    "BridaRix", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // At least one knife must be linked, or there is nothing to place.
            if (!_mapa.ItensDeCorte().Any(i => !string.IsNullOrWhiteSpace(i.TipoDePeca)))
            {
                Mensagem.Show(this, "Vincule as facas às peças do desenho (coluna \"Peça do desenho\") antes de encaixar.",
                    "BridaRix", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Defaults for when the shared configuration cannot be read or is missing.
            double tolerancia = 3;
            double limiteMm = 4500;
            double ancoragemMm = 25;
            int tentativasDoEncaixe = 10;
            bool porFacaPadrao = false;
            try
            {
                DateTime carimbo;
                var config = _diretorio?.ObterConfiguracaoCompartilhada(out carimbo);
                if (config != null)
                {
                    tolerancia = config.ToleranciaDeConsumoPercentual;
                    limiteMm = config.LimiteDePlacaMm;
                    ancoragemMm = config.AncoragemMm;
                    tentativasDoEncaixe = config.TentativasDoEncaixe;
                    porFacaPadrao = config.EncaixePorFacaPadrao;
                }
            }
            catch { /* tolerância/limite padrão */ }

            // The nesting window receives Salvar(false) as a callback, so it can save the links
            // through this window's timestamp check.
            var janela = new FrmEncaixeDoMapa(_mapa, cmbModelo.SelectedItem as string,
                _pecas, _materiais, _encaixeNoCorel, tolerancia, limiteMm, _projeto, _saidas,
                () => Salvar(false),
                null,
                ancoragemMm,
                tentativasDoEncaixe,
                porFacaPadrao);
            // FecharDesenhoAbertoAqui is handed to the navigator as the callback for the nesting
            // window.
            NavegadorDeJanelas.Abrir(janela, this, FecharDesenhoAbertoAqui);
        }

        private void btnReposicao_Click(object sender, RoutedEventArgs e)
        {
            // Commits the open edit, because the replacement map uses the links as they are on
            // screen.
            dgConferencia.CommitEdit(DataGridEditingUnit.Row, true);
            if (_mapa == null) return;

            if (!_mapa.ItensDeCorte().Any(i => !string.IsNullOrWhiteSpace(i.TipoDePeca)))
            {
                Mensagem.Show(this,
                    "Vincule as facas às peças do desenho (coluna \"Peça do desenho\") antes de criar o mapa de reposição - a reposição escolhe as peças por essas facas.",
                    "BridaRix", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Com alterações pendentes, pergunta se salva os vínculos antes.
            if (_alterado)
            {
                // Cancel stops here; Yes goes on only if the save succeeds; No goes on with
                // unsaved links.
                var salvar = Mensagem.Show(this,
                    "Salvar os vínculos faca ↔ peça deste mapa antes? (o mapa de reposição usa os vínculos da tela de qualquer jeito)",
                    "BridaRix", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (salvar == MessageBoxResult.Cancel) return;
                if (salvar == MessageBoxResult.Yes && !Salvar(false)) return;
            }

            // Numeração: a do projeto, a da grade do mapa e a das peças do desenho; sem nenhuma, 34 a 44.
            var numeracao = new List<int>();
            var projeto = _projeto.Projeto;
            // Project range example: 35 to 40 gives Range(35, 6) = 35..40. An inverted range is
            // skipped.
            if (projeto != null && projeto.NumeracaoInicial.HasValue && projeto.NumeracaoFinal.HasValue
                && projeto.NumeracaoFinal.Value >= projeto.NumeracaoInicial.Value)
                numeracao.AddRange(Enumerable.Range(projeto.NumeracaoInicial.Value,
                    projeto.NumeracaoFinal.Value - projeto.NumeracaoInicial.Value + 1));
            numeracao.AddRange((_mapa.Grade ?? new List<ItemDaGrade>()).Select(g => g.Numeracao).Where(n => n > 0));
            numeracao.AddRange(PecasDoModelo().Select(p => p.Numeracao).Where(n => n > 0));
            // Only when no source gave a number: Range(34, 11) = 34..44.
            if (numeracao.Count == 0) numeracao.AddRange(Enumerable.Range(34, 11));

            // Próximo mapa de reposição sugerido pelos mapas já gravados do projeto.
            var existentes = new List<string>();
            try
            {
                // Map numbers already saved in the project, used to suggest the next replacement
                // number; a failure leaves the list empty.
                existentes = _mapas.ListarMapas(_projeto.Pasta).Where(m => m.Mapa != null).Select(m => m.Mapa.Mapa).ToList();
            }
            catch { /* sugestão é auxiliar */ }
            var numeroSugerido = MapaDeReposicao.NumeroSugerido(_mapa.Mapa, existentes);

            string arquivoGravado = null;
            // The callbacks given to the dialog: save the new map as a new file and keep its path,
            // re-read the drawing's pieces, and look up a material's width (0 without the
            // materials service).
            var janela = new FrmMapaDeReposicao(_mapa, _projeto.Modelo, PecasDoModelo(), numeracao, numeroSugerido,
                mapa =>
                {
                    if (string.IsNullOrWhiteSpace(mapa.Modelo)) mapa.Modelo = _projeto.Modelo;
                    // A null file and DateTime.MinValue make this a new map file, not an overwrite
                    // of the current one.
                    arquivoGravado = _mapas.SalvarMapa(_projeto.Pasta, mapa, null, DateTime.MinValue, false);
                    return null; // erros saem como exceção do salvar - o diálogo mostra a mensagem
                },
                AgrupamentoDeNumeracao.DoMapa(_mapa, _projeto?.Projeto),
                () => // relê as peças do desenho aberto
                {
                    LerDesenho();
                    Recalcular();
                    return PecasDoModelo();
                },
                codigoMaterial =>
                {
                    if (_materiais == null) return 0d;
                    bool cadastrado;
                    return _materiais.ObterOuPadrao(codigoMaterial, null, out cadastrado)?.LarguraMm ?? 0d;
                });

            // Peças perdidas: se houver, o mapa de reposição pode abrir já preenchido com elas.
            List<PerdaDePeca> perdasUsadas = null;
            // Losses still pending for this model; the dialog is filled with them only when the
            // user agrees.
            var perdas = PerdasPendentes();
            if (perdas.Count > 0)
            {
                var pergunta = Mensagem.Show(this,
                    string.Format("Há {0} peça(s) PERDIDA(S) aguardando reposição - de {1} mapa(s) deste modelo:\n\n",
                        perdas.Sum(p => p.Total), perdas.Select(p => p.Mapa).Distinct().Count())
                    + string.Join("\n", perdas.Take(12).Select(p => string.Format("  • mapa {0}: {1} nº {2}: {3} ({4})",
                        p.Mapa, p.Faca, p.Numeracao, EstoqueDeSobras.Lados(p.Direito, p.Esquerdo), p.Motivo)))
                    + (perdas.Count > 12 ? "\n  ... e mais " + (perdas.Count - 12) : "")
                    + "\n\nPreencher a reposição com elas? (Gravado o mapa de reposição, elas ficam como repostas.)",
                    "Mapa de reposição", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (pergunta == MessageBoxResult.Yes)
                {
                    janela.PreencherComPerdas(perdas);
                    perdasUsadas = perdas;
                }
            }

            // Runs when the replacement dialog closes. Nothing happens unless a map was generated
            // and its file was written.
            NavegadorDeJanelas.Abrir(janela, this, () =>
            {
                if (arquivoGravado == null || janela.MapaGerado == null) return; // fechou sem gerar
                var reposicao = janela.MapaGerado;
                if (perdasUsadas != null)
                {
                    try
                    {
                        // The losses are marked as replaced by the new map's number only after the
                        // map was written, so a failure here leaves the map saved.
                        new PerdasDePecasService(Producao())
                            .MarcarRepostas(perdasUsadas.Select(p => p.Id), reposicao.Mapa);
                    }
                    catch (Exception ex)
                    {
                        Mensagem.Erro(this, "O mapa de reposição foi gravado, mas as perdas não foram marcadas como repostas.",
                            ex, null, "BridaRix");
                    }
                }
                var abrirRepo = Mensagem.Show(this,
                    string.Format("Mapa de reposição {0} gravado nos mapas pendentes ({1} peça(s)).\n\n", reposicao.Mapa, reposicao.TotalDePecasDeReposicao())
                    + "Abrir a conferência dele agora, para encaixar e gerar o arquivo de corte?",
                    "Mapa de reposição", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (abrirRepo != MessageBoxResult.Yes)
                {
                    txtRodape.Text = "Mapa de reposição " + reposicao.Mapa + " gravado - está em Mapas de corte (pendentes).";
                    return;
                }
                // Opens a new check window for the replacement map, with the same services.
                var repo = new FrmConferenciaDeConsumo(_mapas, _pecasDoDesenho, _diretorio, _projeto, arquivoGravado,
                    _materiais, _encaixeNoCorel, _saidas);
                NavegadorDeJanelas.Abrir(repo, this, null);
            });
        }

        private void btnAbrirModelo_Click(object sender, RoutedEventArgs e)
        {
            // Needs the document and project services, like AbrirDesenhoDoModelo.
            if (_saidas?.Documentos == null || _saidas?.Projetos == null)
            {
                Mensagem.Show(this, "Abrir o modelo não está disponível nesta janela.",
                    "BridaRix", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            string arquivo, comoAchou;
            try { arquivo = LocalizarArquivoDoModelo(out comoAchou); }
            catch (Exception ex)
            {
                Mensagem.Erro(this, "Não foi possível localizar o desenho do modelo.", ex, null, "BridaRix");
                return;
            }
            if (arquivo == null)
            {
                Mensagem.Show(this,
                    "Não encontrei o desenho (.cdr) do modelo \"" + _projeto.Modelo
                    + "\" na pasta de modelagem do projeto.\n\nMarque o desenho principal em Projetos → \"Desenho principal...\", ou abra o desenho no CorelDRAW manualmente.",
                    "BridaRix", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The same confirmation as on load when the file was picked as the most recent of
            // several.
            if (comoAchou != null && Mensagem.Show(this,
                    "O modelo " + _projeto.Modelo + " não tem desenho principal marcado. " + comoAchou + ":\n\n  "
                    + System.IO.Path.GetFileName(arquivo) + "\n\nAbrir este? (Para não perguntar mais, marque o desenho em Projetos → \"Desenho principal...\".)",
                    "BridaRix", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                // Unlike AbrirDesenhoDoModelo, _desenhoAbertoAqui is not set, so a drawing opened
                // here stays open when the window closes.
                _saidas.Documentos.AbrirDocumento(arquivo);
            }
            catch (Exception ex)
            {
                Mensagem.Erro(this, "Não foi possível abrir o desenho no CorelDRAW.", ex, null, "BridaRix");
            }
            finally { Mouse.OverrideCursor = null; }
        }

        /// <summary>
        /// Acha o .cdr do modelo do projeto. A regra é o desenho PRINCIPAL do modelo
        /// (Projetos → "Desenho principal..."). Sem ele: <c>&lt;modelo&gt;.cdr</c> na pasta de modelagem
        /// ou na do projeto; se não tem esse nome e só há um .cdr na pasta, esse; se há vários, o
        /// alterado por último - com o aviso que diz qual é, para confirmar antes de abrir.
        /// </summary>
        private string LocalizarArquivoDoModelo(out string comoAchou)
        {
            comoAchou = null;
            var pastas = new List<string>();
            // Modelling folder of the project, searched before the project folder itself.
            string emCreate = _saidas.Projetos.ObterPastaDeModelagem(_projeto.Pasta);
            string regra = null;
            try
            {
                DateTime carimbo;
                // Rule for the main drawing from the shared configuration; any failure leaves it
                // null.
                regra = _diretorio?.ObterConfiguracaoCompartilhada(out carimbo)?.RegraDoDesenhoPrincipal;
            }
            catch (Exception) { /* regra padrão */ }
            // A marked main drawing wins and leaves comoAchou null, so callers open it without
            // asking.
            var marcado = BridaRix.Domain.Projetos.DesenhoPrincipal.Localizar(
                _projeto.Pasta, emCreate, _projeto.Projeto, _projeto.Modelo, regra);
            if (marcado != null) return marcado;
            // Blank folders are skipped, and missing ones are passed over in the loop.
            if (!string.IsNullOrWhiteSpace(emCreate)) pastas.Add(emCreate);
            if (!string.IsNullOrWhiteSpace(_projeto.Pasta)) pastas.Add(_projeto.Pasta);

            foreach (var pasta in pastas)
            {
                if (!System.IO.Directory.Exists(pasta)) continue;
                var esperado = System.IO.Path.Combine(pasta, _projeto.Modelo + ".cdr");
                // The file named after the model is taken without asking.
                if (System.IO.File.Exists(esperado)) return esperado;

                var cdrs = System.IO.Directory.EnumerateFiles(pasta, "*.cdr", System.IO.SearchOption.TopDirectoryOnly).ToList();
                if (cdrs.Count == 1) return cdrs[0];
                if (cdrs.Count > 1)
                {
                    comoAchou = string.Format("A pasta tem {0} desenhos; o alterado por último é", cdrs.Count);
                    // With several .cdr files (top level only) the most recently written one is
                    // chosen, and comoAchou makes the caller confirm. Example: three files give "A
                    // pasta tem 3 desenhos; o alterado por último é" and the newest.
                    return cdrs.OrderByDescending(a => System.IO.File.GetLastWriteTimeUtc(a)).First();
                }
            }
            // Null when no folder had a .cdr file.
            return null;
        }

        private void btnSalvar_Click(object sender, RoutedEventArgs e)
        {
            Salvar(false);
        }

        private bool Salvar(bool forcar)
        {
            // Encerra a edição da célula que está aberta antes de gravar: o clique no botão não tira o
            // foco da grade (Focusable false), então a escolha do combo não entraria em _mapa.
            dgConferencia.CommitEdit(DataGridEditingUnit.Row, true);
            // forcar true writes over a concurrent change; false lets SalvarMapa raise
            // ConflitoDeGravacaoException.
            try
            {
                _mapas.SalvarMapa(_projeto.Pasta, _mapa, _arquivo, _carimbo, forcar);
                DateTime carimboLido;
                // Re-reading takes the timestamp of the file just written, so the next save
                // compares against it and not against the old one.
                _mapas.LerMapa(_arquivo, out carimboLido); // compara a partir do arquivo que gravamos
                _carimbo = carimboLido;
                _alterado = false;
                txtRodape.Text = "Vínculos salvos no mapa.";
                return true;
            }
            catch (ConflitoDeGravacaoException ex)
            {
                // The conflict message names whoever changed the file when the exception carries
                // it.
                var outraPessoa = string.IsNullOrEmpty(ex.AlteradoPor) ? "outra pessoa" : ex.AlteradoPor;
                if (Mensagem.Show(this,
                        "O mapa foi alterado por " + outraPessoa + " depois que esta conferência foi aberta.\n\n"
                        + "Salvar os vínculos mesmo assim? (as alterações da outra pessoa no mapa serão perdidas)",
                        "BridaRix - Conflito", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                    return Salvar(true);
                return false;
            }
            catch (Exception ex)
            {
                Mensagem.Erro(this, "Não foi possível salvar.", ex, null, "BridaRix");
                return false;
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The background nesting is cancelled before the window goes away.
            if (_cancelamentoDoTeste != null) _cancelamentoDoTeste.Cancel(); // encerra o cálculo de fundo

            if (_alterado)
            {
                // Cancel keeps the window open; No closes without saving.
                var r = Mensagem.Show(this, "Salvar os vínculos faca ↔ peça antes de fechar?",
                    "BridaRix", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (r == MessageBoxResult.Cancel)
                {
                    e.Cancel = true;
                    return;
                }
                // A failed save keeps the window open while links are still unsaved, so they are
                // not lost.
                if (r == MessageBoxResult.Yes && !Salvar(false) && _alterado)
                {
                    e.Cancel = true;
                    return;
                }
            }

            // Fechando de fato: o desenho que a conferência abriu não fica aberto no Corel.
            if (!e.Cancel) FecharDesenhoAbertoAqui();
        }

        /// <summary>
        /// Linha da tela de conferência: a faca do mapa + o resultado do cálculo de consumo teórico.
        /// </summary>
        public class LinhaDaConferencia : INotifyPropertyChanged
        {
            /// <summary>
            /// Width of the last Atualizar. It is 0 until then, and MlPcp shows the raw PCP value
            /// while it is not positive.
            /// </summary>
            private double _larguraMm;

            public LinhaDaConferencia(ItemDoMapa item) { Item = item; }

            public ItemDoMapa Item { get; }
            public string Codigo { get { return Item.Codigo; } }
            public string Faca { get { return Item.Faca; } }

            /// <summary>Quantidade de peças por par, da faca do mapa.</summary>
            public int? PecasPorPar { get { return Item.PecasPorPar; } }

            /// <summary>Consumo do PCP; em m², mostrado também na largura do material.</summary>
            public string MlPcp
            {
                get
                {
                    // Non-m² items, or an unknown width, show the PCP as stored with its own unit.
                    // !(x > 0) also rejects NaN.
                    if (!UnidadesDeConsumo.EhMetroQuadrado(Item.Unidade) || !(_larguraMm > 0))
                        return Item.ConsumoPcp.ToString("0.0000", PtBr) + " " + Item.Unidade;
                    return UnidadesDeConsumo.Mostrar(Item.PcpEmMl(_larguraMm), Item.Unidade, _larguraMm, "0.0000");
                }
            }

            public string TipoDePeca
            {
                // An empty link shows as the placeholder, so the combo cell always has a value.
                get { return string.IsNullOrWhiteSpace(Item.TipoDePeca) ? SemPeca : Item.TipoDePeca; }
                set
                {
                    // The placeholder or blank text stores null, so "(nenhuma)" never reaches the
                    // map file.
                    Item.TipoDePeca = value == SemPeca || string.IsNullOrWhiteSpace(value) ? null : value;
                    Avisar("TipoDePeca");
                }
            }

            /// <summary>Agrupamento da peça no desenho.</summary>
            public string Agrupamento { get; private set; }

            public string Quantidade { get; private set; }

            /// <summary>Área líquida da peça (m²), do desenho do modelo.</summary>
            public string Area { get; private set; }

            /// <summary>ML MÍNIMO possível da peça - o PCP não pode dar menos que isto.</summary>
            public string MlMinimo { get; private set; }

            /// <summary>Aproveitamento implícito no consumo do PCP.</summary>
            public string Aproveitamento { get; private set; }

            public SituacaoDoConsumo Situacao { get; private set; }
            public string Mensagem { get; private set; }

            /// <summary>O tipo da faca do mapa existe numa das peças lidas do desenho do modelo.</summary>
            public bool TemPecaNoDesenho { get; set; }

            public void Atualizar(LinhaDeConsumoTeorico linha, double larguraMm)
            {
                // MlPcp depends only on the width and the item, so it is notified only when the
                // width changed.
                bool mudouLargura = _larguraMm != larguraMm;
                _larguraMm = larguraMm;
                if (mudouLargura) Avisar("MlPcp");
                // A row without a result keeps its earlier values.
                if (linha == null) return;

                Agrupamento = linha.AgrupamentoNoDesenho.HasValue ? linha.AgrupamentoNoDesenho.Value.ToString() : "—";
                Quantidade = linha.QuantidadeDePecas.ToString();
                Area = linha.AreaLiquidaM2 > 0
                    ? linha.AreaLiquidaM2.ToString("0.0000", PtBr) : "—";
                // For m² items the minimum is shown as net area with the ML in brackets, e.g.
                // "0,5000 m² (0,3623 ML)"; otherwise in ML only.
                MlMinimo = !linha.MlMinimo.HasValue ? "—"
                    : UnidadesDeConsumo.EhMetroQuadrado(Item.Unidade)
                        ? linha.AreaLiquidaM2.ToString("0.0000", PtBr) + " m² ("
                          + linha.MlMinimo.Value.ToString("0.0000", PtBr) + " ML)"
                        : linha.MlMinimo.Value.ToString("0.0000", PtBr) + " ML";
                Aproveitamento = linha.AproveitamentoImplicito.HasValue
                    ? linha.AproveitamentoImplicito.Value.ToString("P1", PtBr) : "—";
                Situacao = linha.Situacao;
                Mensagem = linha.Mensagem;
                // The setters are private auto-properties, so the grid is notified here, once
                // after all values are set.
                foreach (var p in new[] { "Agrupamento", "Quantidade", "Area", "MlMinimo", "Aproveitamento",
                                          "Situacao", "Mensagem" })
                    Avisar(p);
            }

            public event PropertyChangedEventHandler PropertyChanged;
            /// <summary>
            /// Raises PropertyChanged only when something listens, e.g. the grid's bindings.
            /// </summary>
            private void Avisar(string prop) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop)); }
        }
    }
}
