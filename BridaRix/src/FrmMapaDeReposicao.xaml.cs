using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using TelveLin;
using BridaRix.Application;
using BridaRix.Domain.Consumo;
using BridaRix.Domain.Projetos;

namespace BridaRix
{
    /// <summary>
    /// Reposição de peças - gera um MAPA DE REPOSIÇÃO novinho: um mapa no modelo do original
    /// com SÓ as peças pedidas, para encaixar o que faltou ou o que deu defeito e não repetir
    /// o talão inteiro. Uma linha por (peça, número, lado).
    ///
    /// Lê as peças que estão no desenho e deixa escolher pela faca do mapa vinculada a uma
    /// peça do desenho. As perdas registradas podem pré-encher as linhas (PreencherComPerdas).
    /// </summary>
    public partial class FrmMapaDeReposicao : Window
    {
        public const string LadoDireito = "Direito";
        public const string LadoEsquerdo = "Esquerdo";
        public const string LadoPar = "Par (D + E)";
        public const string LadoUnico = "Única (sem lado)";

        private readonly MapaDeCorte _base;
        private readonly Func<MapaDeCorte, string> _gravar;
        private List<PecaDoDesenho> _pecasDoModelo;
        private readonly Func<List<PecaDoDesenho>> _lerDesenho;
        private readonly AgrupamentoDeNumeracao _agrupamento;
        private readonly Func<string, double> _larguraDoMaterial;
        private readonly ObservableCollection<LinhaDeReposicao> _linhas = new ObservableCollection<LinhaDeReposicao>();
        private List<PlacaDeRetalho> _retalhos = new List<PlacaDeRetalho>();

        /// <summary>O mapa criado (null se cancelado); ele já foi gravado.</summary>
        public MapaDeCorte MapaGerado { get; private set; }

        public FrmMapaDeReposicao(
            MapaDeCorte baseDoMapa,
            string modelo,
            List<PecaDoDesenho> pecasDoModelo,
            IEnumerable<int> numeros,
            string numeroSugerido,
            Func<MapaDeCorte, string> gravar,
            AgrupamentoDeNumeracao agrupamento = null,
            Func<List<PecaDoDesenho>> lerDesenho = null,
            Func<string, double> larguraDoMaterial = null)
        {
            InitializeComponent();
            // This runs right after InitializeComponent so the window is bound to the Corel area
            // before any content is set.
            LimitadorDeJanela.PrenderNaAreaDoCorel(this);
            _base = baseDoMapa ?? throw new ArgumentNullException(nameof(baseDoMapa));
            _gravar = gravar ?? throw new ArgumentNullException(nameof(gravar));
            _pecasDoModelo = pecasDoModelo ?? new List<PecaDoDesenho>();
            _agrupamento = agrupamento ?? AgrupamentoDeNumeracao.Individual;
            _lerDesenho = lerDesenho;
            _larguraDoMaterial = larguraDoMaterial;
            btnLerDesenho.IsEnabled = lerDesenho != null;

            Title = "Mapa de reposição - " + (modelo ?? _base.Modelo);
            lblModelo.Text = "Modelo " + (modelo ?? _base.Modelo) + "  ·  peças do mapa " + _base.Mapa + " (talão " + _base.Talao + ")";
            txtNumero.Text = numeroSugerido;

            // Numbers are de-duplicated and sorted, then widened to int? so the combo values match
            // the row's nullable Numeracao.
            Numeros = (numeros ?? Enumerable.Empty<int>()).Distinct().OrderBy(n => n).Select(n => (int?)n).ToList();
            OpcoesDePeca = Opcoes();
            // Every row added, whether from the grid, from losses, or from the Adicionar button,
            // gets this window as its Janela. Its property changes then refresh the summary, and
            // so does every add or remove.
            _linhas.CollectionChanged += (s, e) =>
            {
                // NewItems is null on Remove and Reset, so those only refresh the summary.
                if (e.NewItems != null)
                    foreach (LinhaDeReposicao linha in e.NewItems)
                        linha.Janela = this;
                AtualizarResumo();
            };
            dgLinhas.ItemsSource = _linhas;
            // This must come after the CollectionChanged handler is attached, otherwise the first
            // row would have no Janela and would not update the summary.
            _linhas.Add(new LinhaDeReposicao());   //  começa com uma linha

            //  facas que o mapa corta mas sem peça do desenho vinculada: ficam de fora
            //  deste mapa, até vincular.
            int semVinculo = OpcoesDePeca.Count(o => !o.Vinculada);
            // These messages stay only until the first AtualizarResumo finds a complete row. They
            // are set after the first row is added because that add already overwrote nothing,
            // since an empty summary leaves the text alone.
            if (OpcoesDePeca.Count == 0)
                txtResumo.Text = "O mapa não tem facas de corte.";
            else if (semVinculo > 0)
                txtResumo.Text = $"{semVinculo} faca(s) sem peça do desenho vinculada (marcadas com ⚠) - vincule na conferência para poder repor.";

            MostrarDesenho();
        }

        /// <summary>
        /// Pré-enche as linhas com as perdas (faltaram / removeram) - uma linha por
        /// (peça, número, lado). As perdas cuja faca não está entre as opções não cabem aqui.
        /// Devolve quantas perdas entraram.
        /// </summary>
        public int PreencherComPerdas(IEnumerable<PerdaDePeca> perdas)
        {
            // Losses with a total of zero or less are dropped. A null sequence returns 0 and
            // leaves the rows untouched.
            List<PerdaDePeca> lista = (perdas ?? Enumerable.Empty<PerdaDePeca>()).Where(p => p.Total > 0).ToList();
            if (lista.Count == 0)
                return 0;

            //  as linhas sem peça saem.
            foreach (LinhaDeReposicao vazia in _linhas.Where(l => l.Peca == null).ToList())
                _linhas.Remove(vazia);

            int preenchidas = 0;
            foreach (PerdaDePeca perda in lista)
            {
                // The faca and code must match (trimmed, case-insensitive) first. If nothing
                // matches, the first option with the same faca is taken, so a loss can land on a
                // faca of a different material.
                OpcaoDePeca opcao = OpcoesDePeca.FirstOrDefault(o =>
                    string.Equals((o.Item.Faca ?? "").Trim(), (perda.Faca ?? "").Trim(), StringComparison.OrdinalIgnoreCase) &&
                    string.Equals((o.Item.Codigo ?? "").Trim(), (perda.Codigo ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                    //  senão, só pela faca.
                    ?? OpcoesDePeca.FirstOrDefault(o =>
                        string.Equals((o.Item.Faca ?? "").Trim(), (perda.Faca ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
                if (opcao == null)
                    continue;
                // A loss number that is not in the list is added, so the number combo can display
                // it. This changes the Numeros list in place and the grid binds to it.
                if (!Numeros.Contains(perda.Numeracao))
                    Numeros.Add(perda.Numeracao);

                //  sem lado: o total; com lado: os pares e o que sobra de cada lado.
                Action<string, int> linha = (lado, quantidade) =>
                {
                    if (quantidade <= 0)
                        return;
                    _linhas.Add(new LinhaDeReposicao
                    {
                        Numeracao = perda.Numeracao,
                        Peca = opcao,
                        Lado = lado,
                        Quantidade = quantidade
                    });
                };

                if (!opcao.Simetrica)
                {
                    linha(LadoUnico, perda.Total);
                }
                else
                {
                    // The pairs are the smaller side, and the rest of each side becomes its own
                    // line. With Direito 5 and Esquerdo 3 this gives a Par line of 3 and a Direito
                    // line of 2. The Esquerdo remainder is 0, so that line is skipped.
                    int pares = Math.Min(perda.Direito, perda.Esquerdo);
                    linha(LadoPar, pares);
                    linha(LadoDireito, perda.Direito - pares);
                    linha(LadoEsquerdo, perda.Esquerdo - pares);
                }

                // This counts losses, not rows. One symmetric loss can create up to three rows,
                // and a loss with Direito 0 and Esquerdo 0 still counts here even though it adds
                // no row.
                preenchidas++;
            }

            // This keeps one row in the grid when every loss was skipped and the blank rows have
            // already been removed.
            if (_linhas.Count == 0)
                _linhas.Add(new LinhaDeReposicao());

            AtualizarResumo();
            return preenchidas;
        }

        /// <summary>Mostra se o que está no desenho bate com as peças vinculadas do mapa.</summary>
        private void MostrarDesenho()
        {
            var vinculadas = OpcoesDePeca.Where(o => o.Vinculada).ToList();
            int comPeca = vinculadas.Count(o => o.Desenhadas.Count > 0);

            if (_pecasDoModelo.Count == 0)
            {
                lblDesenho.Text = "⚠ Nenhuma peça lida do desenho - abra o desenho do modelo no Corel " +
                    "(sem seleção, ou com as peças selecionadas) e clique em \"Ler desenho de novo\".";
                lblDesenho.Foreground = System.Windows.Media.Brushes.Firebrick;
            }
            else if (comPeca < vinculadas.Count)
            {
                lblDesenho.Text = $"⚠ Desenho lido: {_pecasDoModelo.Count} contorno(s); " +
                    $"{vinculadas.Count - comPeca} peça(s) vinculada(s) não estão nele.";
                lblDesenho.Foreground = System.Windows.Media.Brushes.DarkOrange;
            }
            else
            {
                lblDesenho.Text = $"✔ Desenho lido: {_pecasDoModelo.Count} contorno(s), " +
                    "todas as peças vinculadas encontradas.";
                lblDesenho.Foreground = System.Windows.Media.Brushes.ForestGreen;
            }
        }

        private void btnLerDesenho_Click(object sender, RoutedEventArgs e)
        {
            if (_lerDesenho == null)
                return;
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                // The previous reading is replaced only on success. On an exception the old
                // _pecasDoModelo and the options stay as they were.
                _pecasDoModelo = _lerDesenho() ?? new List<PecaDoDesenho>();
            }
            catch (Exception ex)
            {
                Avisar("Não foi possível ler o desenho:\n" + ex.Message);
                return;
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }

            //  a peça do desenho vem do VÍNCULO do mapa (o tipo de peça posto na faca).
            foreach (OpcaoDePeca opcao in OpcoesDePeca)
                PreencherDoDesenho(opcao);
            foreach (LinhaDeReposicao linha in _linhas)
                linha.AtualizarDesenho();
            MostrarDesenho();
        }

        /// <summary>
        /// Preenche numerações, simetria e as peças lidas de uma faca, pelo vínculo:
        /// as peças do desenho cujo tipo é o da peça vinculada.
        /// </summary>
        private void PreencherDoDesenho(OpcaoDePeca opcao)
        {
            // The link is by tipo de peça only: every drawn contour whose TipoPeca equals the
            // linked type (trimmed, case-insensitive) belongs to this faca, whatever its number.
            var daPeca = opcao.Vinculada
                ? _pecasDoModelo.Where(p => string.Equals((p.TipoPeca ?? "").Trim(), opcao.Item.TipoDePeca.Trim(), StringComparison.OrdinalIgnoreCase)).ToList()
                : new List<PecaDoDesenho>();
            string simetria = daPeca.Select(p => p.Simetria).FirstOrDefault(s => !string.IsNullOrEmpty(s));
            // A piece counts as symmetric unless the first non-empty simetria read is "Unica".
            // When nothing is read, or the faca is not linked, it stays symmetric, so the lado
            // list offers D/E/Par.
            opcao.Simetrica = !string.Equals(simetria, "Unica", StringComparison.OrdinalIgnoreCase);
            opcao.Numeros = daPeca.Select(p => p.Numeracao).Distinct().OrderBy(n => n).ToList();
            // Contours without a NomePeca are left out of Desenhadas. They still count toward
            // Numeros and toward simetria.
            opcao.Desenhadas = daPeca.Where(p => !string.IsNullOrEmpty(p.NomePeca)).ToList();
            // This records how many contours the whole reading returned, so Desenho can tell
            // "drawing not read" (0) apart from "type missing in the drawing".
            opcao.TiposLidos = _pecasDoModelo.Count;
        }

        /// <summary>Numerações escolhíveis de uma linha.</summary>
        public List<int?> Numeros { get; }

        /// <summary>Uma opção por FACA de corte do mapa.</summary>
        public List<OpcaoDePeca> OpcoesDePeca { get; }

        /// <summary>
        /// Options without a faca are dropped. Linked options come first, then they are sorted by
        /// text in the current culture ignoring case.
        /// </summary>
        private List<OpcaoDePeca> Opcoes()
        {
            //  com vínculo primeiro, sem vínculo (fora deste mapa) por último.
            return _base.ItensDeCorte()
                .Where(i => !string.IsNullOrWhiteSpace(i.Faca))
                .Select(i =>
                {
                    bool vinculada = !string.IsNullOrWhiteSpace(i.TipoDePeca);
                    var opcao = new OpcaoDePeca { Item = i, Vinculada = vinculada, Agrupamento = _agrupamento };
                    PreencherDoDesenho(opcao);
                    // The original material and code are preferred when an original material
                    // exists; otherwise the current code and material are used.
                    string material = string.IsNullOrWhiteSpace(i.MaterialOriginal) ? i.Codigo + " " + i.Material : i.CodigoOriginal + " " + i.MaterialOriginal;
                    opcao.Texto = vinculada
                        ? $"{i.TipoDePeca}  —  {LeituraDeFaca.NomeDaPeca(i.Faca)}  ({material.Trim()})"
                        : $"⚠ {LeituraDeFaca.NomeDaPeca(i.Faca)}  ({material.Trim()}) - sem peça do desenho vinculada";
                    return opcao;
                })
                .OrderBy(o => o.Vinculada ? 0 : 1)
                .ThenBy(o => o.Texto, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        internal void AtualizarResumo()
        {
            var prontas = _linhas.Where(
                l => l.Peca != null && l.Numeracao != null && l.Quantidade.GetValueOrDefault() > 0).ToList();
            int pecas = prontas.Sum(l => l.Pecas);
            int modelos = prontas.Select(l => l.Peca.Item).Distinct().Count();
            if (prontas.Count > 0)
            {
                //  a soma das facas e a soma de cada número (a faca com mais pares
                //  naquele número) - quando diferem, as duas aparecem.
                double somaFacas = prontas.Sum(l => l.Pares);
                // For each number, only the faca with the most pairs is counted, because the facas
                // of one size make up the same pairs. Example: nº 38 with faca A at 2 pairs and
                // faca B at 1.5 pairs adds 2 to this sum, while the faca sum adds 3.5. Both are
                // shown only when they differ by more than 0.001.
                double somaNumeros = prontas.GroupBy(l => l.Numeracao.Value)
                    .Sum(n => n.GroupBy(l => l.Peca.Item).Max(f => f.Sum(l => l.Pares)));
                IEnumerable<string> porNumero = prontas.GroupBy(l => l.Numeracao.Value).OrderBy(g => g.Key)
                    .Select(g => string.Format("nº {0}: {1}", g.Key,
                        LinhaDeReposicao.FormatarPares(g.GroupBy(l => l.Peca.Item).Max(f => f.Sum(l => l.Pares)))));
                txtResumo.Text = $"{pecas} peça(s) em {modelos} faca(s), " +
                    $"{prontas.Select(l => l.Numeracao).Distinct().Count()} número(s)  ·  " +
                    LinhaDeReposicao.FormatarPares(somaNumeros) + " par(es) (" + string.Join(" · ", porNumero) + ")" +
                    (Math.Abs(somaFacas - somaNumeros) > 0.001 ? "  ·  soma das facas: " + LinhaDeReposicao.FormatarPares(somaFacas) : "");
            }
        }

        //  o resumo acompanha a edição das células
        private void dgLinhas_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // This is deferred with Background priority so it runs after the edited value has been
            // committed to the row.
            Dispatcher.BeginInvoke(new Action(AtualizarResumo), DispatcherPriority.Background);
        }

        private void btnAdicionar_Click(object sender, RoutedEventArgs e)
        {
            LinhaDeReposicao ultima = _linhas.LastOrDefault();
            var nova = new LinhaDeReposicao
            {
                Numeracao = ultima?.Numeracao,   //  o que mais se repete é o mesmo número
                Peca = ultima?.Peca
            };
            _linhas.Add(nova);
            dgLinhas.SelectedItem = nova;
            dgLinhas.ScrollIntoView(nova);
        }

        private void btnRemover_Click(object sender, RoutedEventArgs e)
        {
            if (!(dgLinhas.SelectedItem is LinhaDeReposicao linha))
                return;
            // The pending edit is committed before removing, so the grid is not left editing a row
            // that no longer exists.
            dgLinhas.CommitEdit(DataGridEditingUnit.Row, true);
            _linhas.Remove(linha);
        }

        private void btnRetalhos_Click(object sender, RoutedEventArgs e)
        {
            List<FrmPlacasDeRetalho.OpcaoDeMaterial> materiais = FrmPlacasDeRetalho.MateriaisDo(_base, _larguraDoMaterial);
            if (materiais.Count == 0)
            {
                Avisar("O mapa não tem materiais de corte.");
                return;
            }
            // A null result means the retalho editor was cancelled, so the current list is kept.
            List<PlacaDeRetalho> retalhos = FrmPlacasDeRetalho.Editar(this, materiais, _retalhos, txtNumero.Text?.Trim());
            if (retalhos == null)
                return;
            _retalhos = retalhos;
            string resumo = PlacaDeRetalho.Resumo(_retalhos);
            txtRetalhos.Text = resumo.Length > 0 ? "Retalhos: " + resumo : "";
            txtRetalhos.Visibility = resumo.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void btnGerar_Click(object sender, RoutedEventArgs e)
        {
            // The cell is committed before the row so a value still typed in a cell reaches the
            // row before the rows are read.
            dgLinhas.CommitEdit(DataGridEditingUnit.Cell, true);
            dgLinhas.CommitEdit(DataGridEditingUnit.Row, true);

            string numero = txtNumero.Text?.Trim();
            if (string.IsNullOrEmpty(numero))
            {
                Avisar("Informe o número do mapa de reposição.");
                return;
            }

            var erros = new List<string>();
            var pedidos = new List<BridaRix.Domain.Consumo.MapaDeReposicao.Pedido>();
            int indice = 0;
            foreach (LinhaDeReposicao linha in _linhas)
            {
                indice++;
                // A row with nothing chosen is skipped. A row with only a lado set is also
                // skipped, because every row has a lado by default.
                if (linha.Peca == null && linha.Numeracao == null && linha.Quantidade == null)
                    continue;   //  linha em branco
                if (linha.Numeracao == null)
                    erros.Add($"Linha {indice}: escolha o número.");
                else if (linha.Peca == null)
                    erros.Add($"Linha {indice}: escolha a peça.");
                else if (!linha.Peca.Vinculada)
                    erros.Add($"Linha {indice}: a faca {LeituraDeFaca.NomeDaPeca(linha.Peca.Item.Faca)} não tem peça do desenho vinculada - " +
                        "escolha a peça dela na coluna \"Peça do desenho\" da conferência e abra a reposição de novo.");
                else if (linha.Quantidade.GetValueOrDefault() <= 0)
                    erros.Add($"Linha {indice}: informe a quantidade (maior que zero).");
                else
                {
                    int quantidade = linha.Quantidade.Value;
                    pedidos.Add(new BridaRix.Domain.Consumo.MapaDeReposicao.Pedido
                    {
                        Item = linha.Peca.Item,
                        Numeracao = linha.Numeracao.Value,
                        Direito = linha.Lado == LadoEsquerdo ? 0 : quantidade,
                        Esquerdo = linha.Lado == LadoEsquerdo || linha.Lado == LadoPar ? quantidade : 0
                    });
                }
            }
            // Only the first 10 errors are shown. Nothing is saved while any error exists.
            if (erros.Count > 0)
            {
                Avisar(string.Join("\n", erros.Take(10)));
                return;
            }
            if (pedidos.Count == 0)
            {
                Avisar("Preencha pelo menos uma peça.");
                return;
            }

            //  os números que têm linha mas nenhuma peça do desenho atendendo (nem pelo
            //  agrupamento): no encaixe essa peça falta - aviso antes de gravar.
            var semPeca = _linhas
                .Where(l => l.Peca != null && l.Peca.Vinculada && l.Numeracao != null
                            && l.Peca.PecaDoNumero(l.Numeracao.Value) == null)
                .Select(l => $"{l.Peca.Item.TipoDePeca} {l.Numeracao}")
                .Distinct().ToList();
            if (semPeca.Count > 0 && MessageBox.Show(this,
                    "Nenhuma peça do desenho atende estes números (nem pelo agrupamento da numeração):\n  " +
                    string.Join("\n  ", semPeca.Take(10)) +
                    "\n\nNo encaixe elas vão faltar. Gerar o mapa mesmo assim?",
                    "Mapa de reposição", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            MapaDeCorte mapa = BridaRix.Domain.Consumo.MapaDeReposicao.Gerar(_base, pedidos, numero, txtMotivo.Text);
            //  o retalho de um material que nenhuma peça pedida usa fica de fora (o material saiu do mapa)
            var nosCortes = new HashSet<string>(mapa.ItensDeCorte().Select(i => (i.Codigo ?? "").Trim()), StringComparer.OrdinalIgnoreCase);
            var retalhos = _retalhos.Where(r => r.Valida && nosCortes.Contains(r.Codigo.Trim())).Select(r => r.Clonar()).ToList();
            int foraDoMapa = _retalhos.Count(r => r.Valida && !nosCortes.Contains(r.Codigo.Trim()));
            if (foraDoMapa > 0 && MessageBox.Show(this,
                    $"{foraDoMapa} linha(s) de retalho são de material que nenhuma peça pedida usa - ficam de fora do mapa. Continuar?",
                    "Mapa de reposição", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            // With no retalho left, the field is set to null instead of an empty list.
            mapa.Retalhos = retalhos.Count > 0 ? retalhos : null;

            string erro;
            // _gravar returns null on success and an error text otherwise. A thrown exception is
            // treated as that text. MapaGerado is set only after a successful save.
            try { erro = _gravar(mapa); } catch (Exception ex) { erro = ex.Message; }
            if (erro != null) { Avisar("Não foi possível gravar o mapa:\n" + erro); return; }
            MapaGerado = mapa;
            Close();
        }

        private void Avisar(string texto)
        {
            MessageBox.Show(this, texto, "Mapa de reposição", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// Uma faca escolhível: o item do mapa + as numerações e as peças
        /// que a leitura do desenho encontrou para a peça vinculada a ela.
        /// </summary>
        public class OpcaoDePeca
        {
            public ItemDoMapa Item { get; set; }
            public string Texto { get; set; }
            public List<int> Numeros { get; set; } = new List<int>();
            public List<PecaDoDesenho> Desenhadas { get; set; } = new List<PecaDoDesenho>();
            public bool Simetrica { get; set; }

            /// <summary>Faca com peça do desenho vinculada - sem o vínculo não é possível repor.</summary>
            public bool Vinculada { get; set; }
            public AgrupamentoDeNumeracao Agrupamento { get; set; }
            public int TiposLidos { get; set; }

            /// <summary>A peça do desenho deste número (direto, ou pelo grupo do agrupamento).</summary>
            public PecaDoDesenho PecaDoNumero(int numero)
            {
                // Without an agrupamento, Individual is used, so a number is served only by a
                // drawn piece of that same number.
                return (Agrupamento ?? AgrupamentoDeNumeracao.Individual)
                    .Resolver(Desenhadas, p => p.Numeracao, numero, p => p.AgrupamentoDaNumeracao);
            }

            public override string ToString() => Texto;
        }

        /// <summary>
        /// Uma linha do grid: o número, a faca, o lado (D/E, o par de uma vez ou a Única
        /// sem lado) e a quantidade.
        /// </summary>
        public class LinhaDeReposicao : INotifyPropertyChanged
        {
            internal FrmMapaDeReposicao Janela;

            public event PropertyChangedEventHandler PropertyChanged;

            private void Avisar(string propriedade)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propriedade));
                // Pares, ParesTexto and ParesDica are derived from Pecas, so they are raised
                // together with it.
                if (propriedade == nameof(Pecas))
                {
                    //  os pares dependem das peças
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Pares)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ParesTexto)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ParesDica)));
                }
                //  o resumo da janela acompanha
                Janela?.AtualizarResumo();
            }

            private int? _numeracao;
            /// <summary>Número da peça.</summary>
            public int? Numeracao
            {
                get { return _numeracao; }
                set
                {
                    _numeracao = value;
                    //  a coluna Desenho muda junto
                    Avisar(nameof(Numeracao));
                    Avisar(nameof(Desenho));
                }
            }

            private OpcaoDePeca _peca;
            /// <summary>A peça (faca do mapa) que vai ser reposta.</summary>
            public OpcaoDePeca Peca
            {
                get { return _peca; }
                set
                {
                    _peca = value;
                    //  peça sem lado (Única) não tem esquerda nem direita
                    if (_peca != null && !_peca.Simetrica)
                        _lado = LadoUnico;
                    else if (_peca != null && _lado == LadoUnico)
                        _lado = LadoDireito;
                    Avisar(nameof(Peca));
                    Avisar(nameof(Lados));
                    Avisar(nameof(Lado));
                    Avisar(nameof(Pecas));
                    Avisar(nameof(Desenho));
                }
            }

            /// <summary>Os lados da peça: um lado só, o par todo num clique, ou a Única (sem D/E).</summary>
            public List<string> Lados => _peca == null || _peca.Simetrica
                ? new List<string> { LadoDireito, LadoEsquerdo, LadoPar }
                : new List<string> { LadoUnico };

            private string _lado = LadoDireito;
            /// <summary>
            /// Qual lado a quantidade cobre: Direito, Esquerdo, Par (D + E) = os dois lados,
            /// ou Única = peça sem lado.
            /// </summary>
            public string Lado
            {
                get { return _lado; }
                set
                {
                    // A null lado is ignored. The combo can send null while its list is being
                    // swapped, and accepting it would wipe the lado.
                    if (value == null)
                        return;
                    _lado = value;
                    //  as peças da linha mudam junto
                    Avisar(nameof(Lado));
                    Avisar(nameof(Pecas));
                }
            }

            private int? _quantidade = 1;
            /// <summary>Quantidade a repor, no lado escolhido.</summary>
            public int? Quantidade
            {
                get { return _quantidade; }
                set
                {
                    _quantidade = value;
                    Avisar(nameof(Quantidade));
                    Avisar(nameof(Pecas));
                }
            }

            /// <summary>Quantas peças a linha põe no talão: a quantidade × os lados (Par = D + E).</summary>
            public int Pecas => Math.Max(0, _quantidade.GetValueOrDefault())
                                * (_lado == LadoPar ? 2 : 1);

            /// <summary>Quantas peças formam UM PAR numa faca destas: o que a faca informa,
            /// senão 2 numa peça com lado e 1 numa peça sem lado.</summary>
            public int PecasPorPar => _peca == null ? 0
                : _peca.Item.PecasPorPar.GetValueOrDefault() > 0 ? _peca.Item.PecasPorPar.Value
                : _peca.Simetrica ? 2 : 1;

            /// <summary>As peças da linha ÷ as peças de um par.</summary>
            public double Pares => PecasPorPar > 0 ? (double)Pecas / PecasPorPar : 0;

            /// <summary>Os pares da linha, inteiros sem casas ou com até duas casas.</summary>
            public string ParesTexto => _peca == null || Pecas == 0 ? "" : FormatarPares(Pares);

            /// <summary>
            /// Whole values print without decimals and others with up to two, using the Brazilian
            /// comma. For example, 2.5 prints as "2,5". The 0.0001 tolerance absorbs division
            /// error.
            /// </summary>
            public static string FormatarPares(double pares)
                => pares.ToString(Math.Abs(pares - Math.Round(pares)) < 0.0001 ? "0" : "0.##", new CultureInfo("pt-BR"));

            /// <summary>A conta por trás do Par: peças da linha ÷ peças por par da faca.</summary>
            public string ParesDica => _peca == null
                ? null
                : $"{Pecas} peça(s) ÷ {PecasPorPar} peça(s) por par";

            /// <summary>
            /// O que a leitura do desenho acha no número: a peça do tipo posto
            /// na faca do mapa - ou o alerta, quando o número não está no desenho lido.
            /// </summary>
            public string Desenho
            {
                get
                {
                    if (_peca == null)
                        return "";
                    if (!_peca.Vinculada)
                        return "⚠ faca sem peça do desenho";
                    if (_numeracao == null)
                        return "";
                    if (_peca.Desenhadas.Count == 0)
                        return _peca.TiposLidos == 0
                            ? "⚠ desenho não lido - \"Ler desenho de novo\""
                            : $"⚠ não há \"{_peca.Item.TipoDePeca}\" no desenho lido";

                    //  o número pode ser atendido pelo agrupamento
                    PecaDoDesenho peca = _peca.PecaDoNumero(_numeracao.Value);
                    if (peca == null)
                        return $"⚠ nenhuma peça atende o nº {_numeracao} (desenhadas: {string.Join(", ", _peca.Numeros)})";
                    // A match with a different number means it came through the agrupamento, and
                    // it is marked that way.
                    return peca.Numeracao == _numeracao.Value
                        ? "✔ " + peca.NomePeca
                        : $"✔ {peca.NomePeca} (agrupamento)";
                }
            }

            /// <summary>Chamado pela janela ao reler o desenho: a simetria e as peças da faca podem ter mudado.</summary>
            public void AtualizarDesenho()
            {
                //  Um lado que não servia mais acompanha o que o desenho acabou de trazer.
                if (_peca != null && !_peca.Simetrica)
                    _lado = LadoUnico;
                else if (_peca != null && _lado == LadoUnico)
                    _lado = LadoDireito;
                Avisar(nameof(Lados));
                Avisar(nameof(Lado));
                Avisar(nameof(Pecas));
                Avisar(nameof(Desenho));
            }
        }
    }
}
