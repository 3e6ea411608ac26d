/*
 * A WPF dialog for editing a list of leftover sheet plates in a DataGrid bound to an
 * ObservableCollection of LinhaDeRetalho rows. It runs in one of two modes. The map mode (Editar)
 * offers plates read from the stock service for the given materials and can let the person choose
 * layers per material. The warehouse mode (EditarAlmoxarifado) hides "Usar" and shows the location
 * column and the label button. Each row keeps a Janela back-reference to the window, so every edit
 * raises PropertyChanged and refreshes the summary, and layer choices are written to the window's
 * shared _camadas dictionary. OK validates the rows, sets Resultado and then closes with
 * DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TelveLin;
using BridaRix.Domain.Consumo;
using BridaRix.Application;
using System.ComponentModel;
using System.Collections.ObjectModel;

namespace BridaRix
{
    /// <summary>
    /// Entrada das placas de retalho a aproveitar num mapa de corte, ou cadastro dos retalhos do almoxarifado.
    /// </summary>
    public partial class FrmPlacasDeRetalho : Window
    {
        /// <summary>
        /// A fixed culture, so sizes and areas always use pt-BR formatting whatever the machine
        /// culture is.
        /// </summary>
        private static readonly CultureInfo PtBr = new CultureInfo("pt-BR");

        // Por material, camadas que a pessoa escolheu nesta tela.
        private readonly Dictionary<string, int> _camadas;

        /// <summary>Esta janela permite escolher o enfesto por material?</summary>
        internal bool EscolheCamadas
        {
            get { return _camadas != null; }
        }

        /// <summary>Camadas cadastradas no material.</summary>
        internal int CamadasDo(string codigo)
        {
            // Looks up the offered material by trimmed, case-insensitive code. An unknown code, or
            // a registered value below 1, yields 1. For example, a material registered with 0
            // layers gives 1.
            return Math.Max(1, Materiais.FirstOrDefault(m => string.Equals(m.Codigo, (codigo ?? "").Trim(), StringComparison.OrdinalIgnoreCase))?.Camadas ?? 1);
        }

        /// <summary>Camadas escolhidas agora nesta janela para o material.</summary>
        internal int CamadasEscolhidas(string codigo)
        {
            int c;
            // Returns the chosen value only when choosing is enabled and the trimmed code is a
            // key; in every other case it returns 1, which means no spreading.
            return _camadas != null && codigo != null && _camadas.TryGetValue(codigo.Trim(), out c) ? Math.Max(1, c) : 1;
        }

        /// <summary>
        /// The value belongs to the material, not to the row. Every row with the same code is
        /// notified so its combo and text refresh: setting 3 on one row of a material shows 3 on
        /// all of that material's rows. The call is ignored when choosing is disabled or the code
        /// is blank.
        /// </summary>
        internal void DefinirCamadas(string codigo, int camadas)
        {
            if (_camadas == null || string.IsNullOrWhiteSpace(codigo)) return;
            _camadas[codigo.Trim()] = Math.Max(1, camadas);
            foreach (LinhaDeRetalho l in _linhas.Where(l => string.Equals((l.Codigo ?? "").Trim(), codigo.Trim(), StringComparison.OrdinalIgnoreCase)))
            {
                l.AvisarEnfesto();
            }
        }

        /// <summary>
        /// Rows bound to the grid. The CollectionChanged handler attached in the constructor wires
        /// each new row to this window.
        /// </summary>
        private readonly ObservableCollection<LinhaDeRetalho> _linhas =
            new ObservableCollection<LinhaDeRetalho>();

        /// <summary>
        /// Stock plates read when the window opens, already filtered to the offered materials; only
        /// "Trazer do almoxarifado" uses them.
        /// </summary>
        private readonly List<PlacaDeRetalho> _doAlmoxarifado = new List<PlacaDeRetalho>();
        public List<OpcaoDeMaterial> Materiais { get; }
        /// <summary>
        /// Stays null until OK is accepted.
        /// </summary>
        public List<PlacaDeRetalho> Resultado { get; private set; }

        /// <summary>
        /// InitializeComponent must run first, because the steps below touch columns, buttons and
        /// texts defined in the XAML.
        /// </summary>
        private FrmPlacasDeRetalho(IEnumerable<OpcaoDeMaterial> materiais, IEnumerable<PlacaDeRetalho> atuais, string titulo, bool almoxarifado = false,
            IDictionary<string, int> camadas = null)
        {
            InitializeComponent();
            // Builds a private copy of the caller's dictionary: blank keys are dropped, keys that
            // match after trimming are merged keeping the first value, and values are clamped to
            // at least 1. For example, {" a": 0, "A": 5} becomes {"a": 1}.
            _camadas = almoxarifado || camadas == null
                ? null
                : new Dictionary<string, int>(
                    camadas.Where(kv => !string.IsNullOrWhiteSpace(kv.Key))
                           .GroupBy(kv => kv.Key.Trim(), StringComparer.OrdinalIgnoreCase)
                           .ToDictionary(g => g.Key, g => Math.Max(1, g.First().Value), StringComparer.OrdinalIgnoreCase),
                    StringComparer.OrdinalIgnoreCase);
            if (_camadas == null) colEnfestar.Visibility = Visibility.Collapsed;
            if (almoxarifado)
            {
                colUsar.Visibility = Visibility.Collapsed; // No almoxarifado o "Usar" não existe — cada placa é um retalho do cadastro.
                btnMarcarTodas.Visibility = Visibility.Collapsed;
                btnDesmarcarTodas.Visibility = Visibility.Collapsed;
            }
            LimitadorDeJanela.PrenderNaAreaDoCorel(this);

            // A null material list becomes empty, so the later FirstOrDefault and Any lookups
            // always have a list to search.
            Materiais = (materiais ?? Enumerable.Empty<OpcaoDeMaterial>()).ToList();
            if (!string.IsNullOrWhiteSpace(titulo)) Title = "Placas de retalho - " + titulo;

            if (almoxarifado)
            {
                Title = "Retalhos do almoxarifado (cadastro)";
                colLocal.Visibility = Visibility.Visible;
                btnEtiqueta.Visibility = Visibility.Visible;
                // Widened to at least 900 so the extra location column fits.
                Width = Math.Max(Width, 900);
                txtExplicacao.Text =
                    "Placas de retalho guardadas no almoxarifado, por material. Na tela \"Placas de retalho\" de cada mapa, o botão \"Trazer do almoxarifado\" " +
                    "usa este cadastro. Quando o arquivo de corte de um retalho tem baixa (terminal da máquina) ou o mapa é marcado como cortado, a placa sai " +
                    "daqui sozinha; se a baixa for desfeita, ela volta.\n" +
                    "Largura = no sentido da largura do rolo; Comprimento = no sentido do comprimento do rolo (fio do material).";
            }
            else
            {
                // Any exception while finding the folders or reading the stock is swallowed, and
                // the window works only with the plates that came in. Only valid plates whose
                // trimmed code matches an offered material are kept.
                try
                {
                    var pastas = PastasDaProducao.Do(new DiretorioDeTrabalhoService());
                    if (pastas != null)
                    {
                        _doAlmoxarifado.AddRange(
                            new EstoqueDeRetalhosService(pastas).Ler().Placas
                                .Where(p => p != null && p.Valida && Materiais.Any(m => string.Equals(m.Codigo, p.Codigo?.Trim(), StringComparison.OrdinalIgnoreCase))));
                    }
                }
                catch { /* a tela continua só com o que veio do mapa */ }

                if (_doAlmoxarifado.Count > 0)
                {
                    // The count is the sum of quantities, not the number of entries: two entries
                    // with quantity 3 and 2 show 5.
                    btnAlmoxarifado.Content = string.Format("Trazer do almoxarifado ({0} placa(s))", _doAlmoxarifado.Sum(p => p.Quantidade));
                    btnAlmoxarifado.Visibility = Visibility.Visible;
                }
            }

            if (!almoxarifado)
            {
                txtExplicacao.Text =
                    "Retalhos do almoxarifado para aproveitar neste mapa. No encaixe, as peças de cada material vão primeiro para os retalhos dele (os maiores primeiro) " +
                    "e só o que não couber vai para o rolo. Cada retalho usado vira um arquivo de corte do tamanho da placa.\n" +
                    "Largura = no sentido da largura do rolo; Comprimento = no sentido do comprimento do rolo (fio do material) - a ancoragem do " +
                    "material é descontada nas duas pontas do comprimento.\n" +
                    "Usar (18/11): só as placas marcadas entram no encaixe. Camadas (por material): o retalho é cortado em partes iguais empilhadas " +
                    "(face para cima), cada uma só do comprimento que as peças usam (até 4500 mm); o resto volta ao almoxarifado. O rolo do restante " +
                    "usa as mesmas camadas; 1 = sem enfesto.";
            }

            // Each incoming plate becomes an editable row; null entries are skipped. A zero or
            // negative size or quantity becomes null, so the cell shows empty and the row is not
            // Valida.
            foreach (var atual in (atuais ?? Enumerable.Empty<PlacaDeRetalho>()).Where(p => p != null))
            {
                _linhas.Add(new LinhaDeRetalho
                {
                    Codigo = atual.Codigo,
                    Largura = atual.LarguraMm > 0 ? atual.LarguraMm : (double?)null,
                    Comprimento = atual.ComprimentoMm > 0 ? atual.ComprimentoMm : (double?)null,
                    Quantidade = atual.Quantidade > 0 ? atual.Quantidade : (int?)null,
                    Observacao = atual.Observacao,
                    Local = atual.Local,
                    Usar = atual.Usar
                });
            }
            // Escutando as alterações, o resumo de baixo da tela acompanha o que está sendo digitado.
            _linhas.CollectionChanged += (s, e) =>
            {
                // The window reference is set before the notification so that Camadas, TemMaterial
                // and TextoDasCamadas are computed against this window.
                if (e.NewItems != null) foreach (LinhaDeRetalho l in e.NewItems) { l.Janela = this; l.AvisarEnfesto(); }
                AtualizarResumo();
            };
            // Rows added before the handler was attached are wired here by hand.
            foreach (var l in _linhas) { l.Janela = this; l.AvisarEnfesto(); }
            dgPlacas.ItemsSource = _linhas;
            // There is always at least one row to type into. Because the handler is already
            // attached, this row is wired automatically.
            if (_linhas.Count == 0) Adicionar();
            AtualizarResumo();
        }

        /// <summary>Abre o cadastro dos retalhos do almoxarifado: retorna a lista nova
        /// ou null se a pessoa cancelou.</summary>
        public static List<PlacaDeRetalho> EditarAlmoxarifado(Window dono, IEnumerable<OpcaoDeMaterial> materiais, IEnumerable<PlacaDeRetalho> atuais)
        {
            // Warehouse mode passes no layers, so _camadas stays null. Cancelling returns null.
            var tela = new FrmPlacasDeRetalho(materiais, atuais, null, almoxarifado: true) { Owner = dono };
            return tela.ShowDialog() == true ? tela.Resultado : null;
        }

        // Etiqueta das placas selecionadas (ou de todas as válidas, se nenhuma selecionada).
        private void btnEtiqueta_Click(object sender, RoutedEventArgs e)
        {
            // Commits the cell and then the row, so a value still being typed reaches the bound
            // row before it is read.
            dgPlacas.CommitEdit(DataGridEditingUnit.Cell, true);
            dgPlacas.CommitEdit(DataGridEditingUnit.Row, true);

            // Only valid rows turn into labels, which makes the .Value reads below safe. The
            // selection takes priority; with no valid selected row, every valid row is used.
            var marcadas = dgPlacas.SelectedItems.OfType<LinhaDeRetalho>().Where(l => l.Valida).ToList();
            if (marcadas.Count == 0) marcadas = _linhas.Where(l => l.Valida).ToList();
            if (marcadas.Count == 0)
            {
                MessageBox.Show(this, "Preencha material, largura, comprimento e quantidade.", "Etiqueta");
                return;
            }

            var linhas = marcadas.Select(l =>
            {
                OpcaoDeMaterial mat = Materiais.FirstOrDefault(m => string.Equals(m.Codigo, l.Codigo, StringComparison.OrdinalIgnoreCase));
                // Width first, then length, each rounded to whole millimetres: 1200.4 and 800 give
                // "1200 × 800 mm".
                string tam = l.Largura.Value.ToString("0", PtBr) + " × " + l.Comprimento.Value.ToString("0", PtBr) + " mm";
                return new DadosDaEtiqueta
                {
                    Tipo       = "RETALHO",
                    Local      = l.Local,
                    Titulo     = mat?.Texto ?? l.Codigo,
                    Linhas     = new List<string> { "Largura × comprimento (sentido do fio)", l.Observacao ?? "" }.Where(x => !string.IsNullOrWhiteSpace(x)).ToList(),
                    Quantidades = new List<string> { string.Format("{0} placa(s) de {1}", l.Quantidade, tam) },
                    Qr         = string.Format("IS-RETALHO|{0}|{1:0}x{2:0}", l.Codigo, l.Largura.Value, l.Comprimento.Value)
                };
            }).ToList();
            EtiquetaDeAlmoxarifado.Mostrar(this, linhas, false);
        }

        // As placas do almoxarifado que ainda não estão na lista entram desmarcadas para a pessoa escolher.
        private void btnAlmoxarifado_Click(object sender, RoutedEventArgs e)
        {
            // Empty rows (no sizes and no note) are removed first, so the placeholder row doesn't
            // stay among the imported ones. Each removal fires CollectionChanged and a summary
            // refresh.
            dgPlacas.CommitEdit(DataGridEditingUnit.Row, true);
            foreach (LinhaDeRetalho l in _linhas.Where(l => l.Vazia).ToList()) _linhas.Remove(l);
            int adicionadas = 0;
            foreach (PlacaDeRetalho p in _doAlmoxarifado)
            {
                // Duplicates are detected by code, width and length only, using exact double
                // equality. An existing row with the same size keeps its own quantity.
                bool jaNaTela = _linhas.Any(l => string.Equals(l.Codigo, p.Codigo, StringComparison.OrdinalIgnoreCase)
                    && l.Largura == p.LarguraMm && l.Comprimento == p.ComprimentoMm);
                if (jaNaTela) continue; // não duplica a linha
                // Imported rows come in unchecked so they stay out of the nesting until they are
                // marked. A blank note becomes "almoxarifado", and the location is not copied.
                _linhas.Add(new LinhaDeRetalho
                {
                    Codigo = p.Codigo.Trim(), Largura = p.LarguraMm, Comprimento = p.ComprimentoMm, Quantidade = p.Quantidade,
                    Observacao = string.IsNullOrWhiteSpace(p.Observacao) ? "almoxarifado" : p.Observacao, Usar = false
                });
                adicionadas++;
            }
            // The message is put in front of the summary that the adds just refreshed. The next
            // AtualizarResumo call overwrites it.
            txtResumo.Text = (adicionadas > 0
                ? string.Format("{0} linha(s) trazida(s) do almoxarifado, DESMARCADAS - marque em \"Usar\" as que vão para o encaixe. ", adicionadas)
                : "As placas do almoxarifado já estão na lista. ") + txtResumo.Text;
        }

        /// <summary>
        /// Map mode without layer choice: _camadas is null, so the layer column is hidden.
        /// </summary>
        public static List<PlacaDeRetalho> Editar(Window dono, IEnumerable<OpcaoDeMaterial> materiais, IEnumerable<PlacaDeRetalho> atuais, string titulo = null)
        {
            var tela = new FrmPlacasDeRetalho(materiais, atuais, titulo) { Owner = dono };
            return tela.ShowDialog() == true ? tela.Resultado : null;
        }

        // Igual ao acima, mas a janela também escolhe as camadas por material; devolve as
        // camadas escolhidas no dicionário recebido (chave = código do material).
        /// <summary>Abre a tela com o enfesto escolhível por material.</summary>
        public static List<PlacaDeRetalho> Editar(Window dono, IEnumerable<OpcaoDeMaterial> materiais, IEnumerable<PlacaDeRetalho> atuais,
            string titulo, IDictionary<string, int> camadas)
        {
            // The caller's dictionary changes only after OK; on cancel it is left untouched. It is
            // cleared and refilled, so blank keys, or keys merged in the constructor, disappear
            // from it.
            var tela = new FrmPlacasDeRetalho(materiais, atuais, titulo, almoxarifado: false, camadas: camadas) { Owner = dono };
            if (tela.ShowDialog() != true) return null;
            if (camadas != null && tela._camadas != null)
            {
                camadas.Clear();
                foreach (var kv in tela._camadas) camadas[kv.Key] = kv.Value;
            }
            return tela.Resultado;
        }

        private void btnMarcarTodas_Click(object sender, RoutedEventArgs e)
        {
            // Each Usar setter already refreshes the summary through Avisar; the final call covers
            // the case of an empty list.
            foreach (var l in _linhas) l.Usar = true;
            AtualizarResumo();
        }

        private void btnDesmarcarTodas_Click(object sender, RoutedEventArgs e)
        {
            foreach (var l in _linhas) l.Usar = false;
            AtualizarResumo();
        }

        // Uma opção por material do mapa, em ordem de código, com a largura do rolo de cada
        // material para o alerta "largura maior que o rolo".
        public static List<OpcaoDeMaterial> MateriaisDo(MapaDeCorte mapa, Func<string, double> larguraDo = null)
        {
            // A null map gives an empty list. Cutting items are grouped by trimmed,
            // case-insensitive code, and the label uses the first item's material. A missing or
            // failing width callback yields 0, which turns off both the roll suffix and the width
            // warning in OK. Camadas keeps its default of 1.
            if (mapa == null) return new List<OpcaoDeMaterial>();
            return mapa.ItensDeCorte()
                .Where(i => !string.IsNullOrWhiteSpace(i.Codigo))
                .GroupBy(i => i.Codigo.Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(g =>
                {
                    double largura = 0;
                    try { largura = larguraDo?.Invoke(g.Key) ?? 0; } catch { largura = 0; }
                    return new OpcaoDeMaterial
                    {
                        Codigo = g.Key,
                        LarguraMm = largura,
                        Texto = (g.Key + "  " + g.First().Material).Trim() + (largura > 0 ? "  (rolo " + largura.ToString("0", PtBr) + " mm)" : "")
                    };
                })
                .OrderBy(o => o.Codigo, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private void Adicionar()
        {
            // A new row repeats the previous row's material to speed up typing; when there is no
            // previous row, a material is preselected only if exactly one is offered. With
            // quantity 1 and no sizes, the row stays Vazia until a size or a note is typed.
            var anterior = _linhas.LastOrDefault();
            var linha = new LinhaDeRetalho
            {
                Codigo = anterior?.Codigo ?? (Materiais.Count == 1 ? Materiais[0].Codigo : null),
                Quantidade = 1
            };
            _linhas.Add(linha);
            dgPlacas.SelectedItem = linha;
            dgPlacas.ScrollIntoView(linha);
        }

        private void btnAdicionar_Click(object sender, RoutedEventArgs e)
        {
            // Commits the row being edited before adding, so the grid doesn't stay in edit mode on
            // the old row.
            dgPlacas.CommitEdit(DataGridEditingUnit.Row, true);
            Adicionar();
        }

        private void btnRemover_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing when no row is selected.
            if (!(dgPlacas.SelectedItem is LinhaDeRetalho linha)) return;
            dgPlacas.CommitEdit(DataGridEditingUnit.Row, true);
            _linhas.Remove(linha);
        }

        /// <summary>
        /// In map mode only checked valid rows count; in warehouse mode the "Usar" column is
        /// collapsed, so every valid row counts. Area comes from millimetres: 1000 × 500 with
        /// quantity 2 is 1,000,000 mm², shown as 1,000 m².
        /// </summary>
        internal void AtualizarResumo()
        {
            // Só o que tem "Usar" marcado — sem a coluna "Usar" (almoxarifado) todas as válidas contam.
            var validas = _linhas.Where(l => l.Valida && (l.Usar || colUsar.Visibility != Visibility.Visible)).ToList();
            if (validas.Count == 0)
            {
                // Tells "rows filled but none checked" apart from "nothing filled".
                txtResumo.Text = _linhas.Any(l => l.Valida) ? "Nenhuma placa marcada para usar." : "Nenhuma placa preenchida.";
                return;
            }
            int pecas = validas.Sum(l => l.Quantidade.Value);
            double m2 = validas.Sum(l => l.Largura.Value * l.Comprimento.Value * l.Quantidade.Value) / 1000000.0;
            txtResumo.Text = string.Format("{0} placa(s), {1} m², em {2} material(is).", pecas, m2.ToString("0.000", PtBr),
                validas.Select(l => l.Codigo).Distinct(StringComparer.OrdinalIgnoreCase).Count());
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            dgPlacas.CommitEdit(DataGridEditingUnit.Cell, true);
            dgPlacas.CommitEdit(DataGridEditingUnit.Row, true);

            var avisos = new List<string>();
            var resultado = new List<PlacaDeRetalho>();
            // The counter includes blank rows, so every message names the row's real position in
            // the grid.
            int linha = 0;
            foreach (LinhaDeRetalho l in _linhas)
            {
                linha++;
                // Vazia ignores material and quantity, so a row holding only those is skipped
                // silently rather than reported.
                if (l.Vazia) continue; // linha deixada em branco: não vale nada

                if (string.IsNullOrWhiteSpace(l.Codigo))
                {
                    avisos.Add(string.Format("Linha {0}: escolha o material.", linha));
                    continue;
                }
                // Written as !(x > 0) so that null is caught as well, because a lifted comparison
                // with null is false.
                if (!(l.Largura > 0)) { avisos.Add(string.Format("Linha {0}: informe a largura (mm).", linha)); continue; }
                if (!(l.Comprimento > 0)) { avisos.Add(string.Format("Linha {0}: informe o comprimento (mm).", linha)); continue; }
                if (!(l.Quantidade > 0)) { avisos.Add(string.Format("Linha {0}: informe a quantidade (1 ou mais).", linha)); continue; }

                var mat = Materiais.FirstOrDefault(m => string.Equals(m.Codigo, l.Codigo, StringComparison.OrdinalIgnoreCase));
                // A 0.5 mm tolerance: with a 1500 mm roll, 1500.4 passes and 1501 warns. This
                // warning doesn't skip the plate, and the check is skipped when the material is
                // unknown or has no roll width.
                if (mat != null && mat.LarguraMm > 0 && l.Largura.Value > mat.LarguraMm + 0.5)
                {
                    avisos.Add(string.Format("Linha {0}: largura {1} mm maior que a do rolo ({2} mm) - ", linha, l.Largura.Value.ToString("0", PtBr), mat.LarguraMm.ToString("0", PtBr)) +
                        "confira se largura e comprimento não estão trocados.");
                }

                resultado.Add(new PlacaDeRetalho
                {
                    Codigo = l.Codigo.Trim(),
                    LarguraMm = l.Largura.Value,
                    ComprimentoMm = l.Comprimento.Value,
                    Quantidade = l.Quantidade.Value,
                    Observacao = string.IsNullOrWhiteSpace(l.Observacao) ? null : l.Observacao.Trim(),
                    Local = string.IsNullOrWhiteSpace(l.Local) ? null : l.Local.Trim(),
                    Usar = l.Usar
                });
            }

            // Blocking messages are told apart by text: only the roll-width message contains this
            // phrase, so changing its wording turns it into a blocking message. At most ten
            // messages are shown.
            var bloqueantes = avisos.Where(x => !x.Contains("maior que a do rolo")).ToList();
            if (bloqueantes.Count > 0)
            {
                MessageBox.Show(this, string.Join("\n", bloqueantes.Take(10)), "Placas de retalho", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // At this point the remaining warnings can only be roll-width ones, and the person
            // must answer Yes to go on.
            if (avisos.Count > 0 && MessageBox.Show(this, string.Join("\n", avisos.Take(10)) + "\n\nConfirmar assim mesmo?", "Placas de retalho", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            // Resultado is set before DialogResult, because setting DialogResult closes the window
            // and the static callers read Resultado as soon as ShowDialog returns.
            Resultado = resultado;
            DialogResult = true;
        }

        public class OpcaoDeMaterial
        {
            public string Codigo { get; set; }
            public string Texto { get; set; }
            public double LarguraMm { get; set; }
            /// <summary>
            /// Defaults to 1; MateriaisDo never sets it.
            /// </summary>
            public int Camadas { get; set; } = 1;
        }

        /// <summary>
        /// Grid row. Most setters raise PropertyChanged and refresh the window summary through
        /// Janela; Codigo also re-raises the layer-related properties, because those depend on the
        /// material.
        /// </summary>
        public class LinhaDeRetalho : INotifyPropertyChanged
        {
            private string _codigo;
            private double? _largura;
            private double? _comprimento;
            private int? _quantidade;
            private string _observacao;
            private string _local;
            public string Codigo { get { return _codigo; } set { _codigo = value; Avisar("Codigo"); AvisarEnfesto(); } }
            public bool Usar { get { return _usar; } set { _usar = value; Avisar("Usar"); } }
            /// <summary>
            /// Has no field of its own: it reads and writes the window's dictionary by material, so
            /// every row of a material shares it. Without Janela it reads 1 and ignores writes.
            /// </summary>
            public int Camadas
            {
                get { return Janela == null ? 1 : Janela.CamadasEscolhidas(_codigo); }
                set { Janela?.DefinirCamadas(_codigo, value); }
            }
            /// <summary>
            /// Usar starts true, so typed rows count immediately; stock imports set it to false
            /// explicitly.
            /// </summary>
            public List<int> OpcoesDeCamadas { get { return Opcoes; } } private bool _usar = true;
            public LinhaDeRetalho() { }
            /// <summary>
            /// A shared static list holding the values 1 through 12 for the layer combo.
            /// </summary>
            public static readonly List<int> Opcoes = Enumerable.Range(1, 12).ToList();
            // A combo do enfesto só faz sentido depois de escolher o material (e só quando a janela permite escolher).
            public bool TemMaterial { get { return Janela != null && Janela.EscolheCamadas && !string.IsNullOrWhiteSpace(_codigo); } }
            // Recado ao lado da combo do enfesto, com as camadas do cadastro do material.
            public string TextoDasCamadas
            {
                get
                {
                    if (Janela == null || string.IsNullOrWhiteSpace(_codigo)) return "";
                    // Shows the registered layers, with wording that depends on the chosen value:
                    // chosen 1 with 2 registered gives "sem enfesto (cad. 2)".
                    return Camadas > 1 ? string.Format("cadastro: {0}", Janela.CamadasDo(_codigo)) : string.Format("sem enfesto (cad. {0})", Janela.CamadasDo(_codigo));
                }
            }
            /// <summary>
            /// Raises only the three derived properties and doesn't refresh the summary.
            /// </summary>
            internal void AvisarEnfesto() { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Camadas")); PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("TemMaterial")); PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("TextoDasCamadas")); }
            /// <summary>
            /// Set by the window when the row enters the collection; until then it is null, and the
            /// derived properties fall back to their defaults.
            /// </summary>
            internal FrmPlacasDeRetalho Janela;
            public double? Largura { get { return _largura; } set { _largura = value; Avisar("Largura"); } }
            public double? Comprimento { get { return _comprimento; } set { _comprimento = value; Avisar("Comprimento"); } }
            public int? Quantidade { get { return _quantidade; } set { _quantidade = value; Avisar("Quantidade"); } }
            public string Observacao { get { return _observacao; } set { _observacao = value; Avisar("Observacao"); } }
            public string Local { get { return _local; } set { _local = value; Avisar("Local"); } }
            public bool Valida
            {
                // Lifted comparisons make a null size or quantity count as invalid.
                get { return !string.IsNullOrWhiteSpace(_codigo) && _largura > 0 && _comprimento > 0 && _quantidade > 0; }
            }
            public bool Vazia
            {
                // Looks only at sizes and the note; material, quantity and location don't matter.
                get { return !_largura.HasValue && !_comprimento.HasValue && string.IsNullOrWhiteSpace(_observacao); }
            }

            public event PropertyChangedEventHandler PropertyChanged;
            /// <summary>
            /// Every edit refreshes the window summary once the row is wired.
            /// </summary>
            private void Avisar(string propriedade) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propriedade)); Janela?.AtualizarResumo(); }
        }
    }
}
