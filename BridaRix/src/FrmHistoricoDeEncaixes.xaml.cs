/*
 * Shows the saved fits ("encaixes") of one cutting map in a grid and lets the user act on the
 * selected one. Carregar reads the records from the history service and marks the row whose Id
 * matches the map's current result. It also marks the row the service picks as lowest consumption,
 * and wraps each record in a LinhaDoHistorico that builds every displayed string once. A selection
 * change enables the buttons and fills the detail text. The actions hand the chosen record or its
 * parameters back through the two constructor callbacks, delete through the service and reload, or
 * open the CSV base through the shell.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using BridaRix.Application;
using BridaRix.Domain.Consumo;

namespace BridaRix
{
    /// <summary>
    /// Janela "Histórico de encaixes".
    ///
    /// Lista os encaixes guardados deste mapa e permite: ver o resultado
    /// (ML e m²) e os parâmetros de cada um, comparar um deles com o ativo,
    /// tornar qualquer um o ativo (o resultado e o layout voltam para o mapa),
    /// reabrir os parâmetros dele para recalcular, excluir e abrir a base de
    /// análise (.csv).
    /// </summary>
    public partial class FrmHistoricoDeEncaixes : Window
    {
        /// <summary>
        /// Every number and date shown goes through pt-BR formatting, so 1.5 with "0.0000" appears
        /// as "1,5000".
        /// </summary>
        private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

        private readonly HistoricoDeEncaixesService _historico;
        private readonly MapaDeCorte _mapa;
        /// <summary>
        /// Receives the record to make active and returns true on success; only then does the
        /// window close. It may be null, in which case "Usar" stays disabled and its handler
        /// returns early.
        /// </summary>
        private readonly Func<RegistroDeEncaixe, bool> _usar;
        /// <summary>
        /// May be null; then the parameters button stays disabled and its handler does nothing.
        /// </summary>
        private readonly Action<ParametrosDoEncaixe> _usarParametros;

        /// <summary>
        /// Rows currently bound to the grid, replaced on every Carregar; the selection handler and
        /// the comparison look up the active row here.
        /// </summary>
        private List<LinhaDoHistorico> _linhas = new List<LinhaDoHistorico>();

        public FrmHistoricoDeEncaixes(
            HistoricoDeEncaixesService historico,
            MapaDeCorte mapa,
            Func<RegistroDeEncaixe, bool> usar,
            Action<ParametrosDoEncaixe> usarParametros)
        {
            InitializeComponent();
            TelveLin.LimitadorDeJanela.PrenderNaAreaDoCorel(this);
            _historico = historico ?? throw new ArgumentNullException(nameof(historico));
            _mapa = mapa ?? throw new ArgumentNullException(nameof(mapa));
            _usar = usar;
            _usarParametros = usarParametros;

            Title = "Histórico de encaixes - Mapa " + mapa.Mapa;
            // Reading happens on Loaded rather than in the constructor; Carregar is also called
            // again after each delete.
            Loaded += (s, e) => Carregar();
        }

        // ---- Carga -------------------------------------------------------

        private void Carregar()
        {
            try
            {
                // The wait cursor is cleared in the finally block, so it is reset even when
                // reading throws.
                Mouse.OverrideCursor = Cursors.Wait;

                List<RegistroDeEncaixe> todos = _historico.Listar(_mapa);
                // The active record is the one whose Id equals the IdDoHistorico stored in the
                // map's current result; if no record matches, ativo stays null and no row is
                // marked active.
                string idAtivo = _mapa.Resultado?.IdDoHistorico;
                RegistroDeEncaixe ativo = todos.FirstOrDefault(r => r.Id == idAtivo);
                // The service chooses the lowest-consumption record from the list and the active
                // result; a null answer just means no row gets the star and the footer omits the
                // summary.
                RegistroDeEncaixe melhor = HistoricoDeEncaixesService.Melhor(todos, ativo?.Resultado);

                _linhas = todos.Select(r => new LinhaDoHistorico(r,
                    ativo: r.Id == idAtivo,
                    melhor: melhor != null && r.Id == melhor.Id,
                    registroAtivo: ativo,
                    mapa: _mapa)).ToList();

                // The m² columns only appear when at least one row has a material measured in m²,
                // because ConsumoM2 is an empty string otherwise; the ML column for those
                // materials follows the same visibility.
                bool temM2 = _linhas.Any(l => l.ConsumoM2.Length > 0);
                colM2.Visibility = temM2 ? Visibility.Visible : Visibility.Collapsed;
                colM2Ml.Visibility = colM2.Visibility;

                dgEncaixes.ItemsSource = _linhas;
                // Selects the active row, or the first one when none is active; setting
                // SelectedItem raises SelectionChanged, which enables the buttons and fills the
                // detail. With an empty list nothing is selected.
                var destaque = _linhas.FirstOrDefault(l => l.Ativo) ?? _linhas.FirstOrDefault();
                if (destaque != null)
                    dgEncaixes.SelectedItem = destaque;

                lblMapa.Text = $"Mapa {_mapa.Mapa}  ·  talão {_mapa.Talao}  ·  modelo {_mapa.Modelo}  ·  {todos.Count} encaixe(s) guardado(s)";
                // With no records the footer invites a first calculation; otherwise it shows the
                // best total (if any) followed by the retention note.
                txtRodape.Text = todos.Count == 0
                    ? "Nenhum encaixe guardado ainda - calcule o encaixe (os próximos cálculos ficam aqui)."
                    : (melhor != null ? $"Menor consumo: {melhor.ConsumoTotal().ToString("0.0000", PtBr)} ML ({Data(melhor.Resultado.CalculadoEm)})." : "")
                        + "  Guardados os 20 mais recentes + o ativo + o de menor consumo.";
            }
            catch (Exception ex)
            {
                // Any failure while reading is reported as a warning and the window stays open
                // with whatever was already set.
                MessageBox.Show(this, "Não foi possível ler o histórico:\n" + ex.Message,
                    "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally { Mouse.OverrideCursor = null; }
        }

        /// <summary>
        /// Null when nothing is selected.
        /// </summary>
        private LinhaDoHistorico Selecionada => dgEncaixes.SelectedItem as LinhaDoHistorico;

        private void dgEncaixes_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            var l = Selecionada;
            // The active row cannot be made active again, compared with itself or deleted;
            // reopening parameters only needs saved parameters, so it also works on the active
            // row.
            btnUsar.IsEnabled = l != null && !l.Ativo && _usar != null;
            btnParametros.IsEnabled = l?.Registro.Parametros != null && _usarParametros != null;
            btnComparar.IsEnabled = l != null && !l.Ativo && _linhas.Any(x => x.Ativo);
            btnExcluir.IsEnabled = l != null && !l.Ativo;
            txtDetalhe.Text = l == null ? "" : Detalhe(l.Registro, _mapa);
        }

        private void dgEncaixes_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double-click reuses the "Usar" path only when that button is enabled, so the same
            // rules and confirmation apply.
            if (btnUsar.IsEnabled) btnUsar_Click(sender, e);
        }

        // ---- Ações -------------------------------------------------------

        /// <summary>O consumo de um material, já na unidade do mapa (ML, m² ou m²+ML).</summary>
        private static string Consumo(double? ml, ResultadoGravadoDoMaterial m, MapaDeCorte mapa)
        {
            // A missing calculated value shows a dash, not zero.
            if (!ml.HasValue) return "—";
            // The unit comes from the material's setting in the map, with the width in mm used to
            // turn ML into m².
            return UnidadesDeConsumo.Mostrar(ml.Value, m.UnidadeNoMapa(mapa), m.LarguraMm, "0.0000");
        }

        /// <summary>
        /// Detalhe do encaixe: cada material com o consumo do calculado × o do PCP
        /// (e a diferença), o aproveitamento, o enfesto e os parâmetros usados;
        /// no fim, os avisos.
        /// </summary>
        private static string Detalhe(RegistroDeEncaixe r, MapaDeCorte mapa)
        {
            var sb = new System.Text.StringBuilder();
            var g = r.Resultado;

            // Header line: Id, origin, date, user and seconds, with flags appended for a cancelled
            // (partial) result and for a record without a saved layout.
            sb.AppendLine($"Encaixe {r.Id}  ·  {r.Origem}  ·  calculado em {Data(g.CalculadoEm)} por {g.CalculadoPor}  ·  {g.Segundos.ToString("0.0", PtBr)} s"
                + (g.Cancelado ? "  ·  CANCELADO (parcial)" : "")
                + (r.TemLayout ? "" : "  ·  sem layout guardado"));
            foreach (ResultadoGravadoDoMaterial m in g.Materiais)
            {
                sb.Append($"  {m.Codigo} {m.Material}: ");
                sb.Append(Consumo(m.MlCalculado, m, mapa));
                sb.Append($"  (PCP {UnidadesDeConsumo.Mostrar(m.MlPcp, m.UnidadeNoMapa(mapa), m.LarguraMm, "0.0000")}");
                if (m.Diferenca.HasValue)
                    sb.Append($", {m.Diferenca.Value.ToString("+0.0%;-0.0%", PtBr)}");
                sb.Append(")");
                if (m.Aproveitamento.HasValue)
                    sb.Append($"  ·  aproveitamento {m.Aproveitamento.Value.ToString("0.0%", PtBr)}");
                // The layer count is only mentioned above one.
                if (m.Camadas > 1)
                    sb.Append($"  ·  enfesto {m.Camadas}");
                // Saved parameters are matched to the material by code, ignoring case; a material
                // without a match gets no second line.
                var p = r.Parametros?.Materiais?.FirstOrDefault(x =>
                    string.Equals(x.Codigo, m.Codigo, StringComparison.OrdinalIgnoreCase));
                if (p != null)
                    sb.Append("\n      " + p.Descrever(PtBr));
                sb.AppendLine();
            }
            // A null strategy reads as "melhor aproveitamento"; a null Parametros is reported as a
            // record from before the history.
            if (r.Parametros != null)
                sb.AppendLine("Parâmetros: " + (r.Parametros.Estrategia?.Descrever() ?? "melhor aproveitamento")
                    + "  ·  " + r.Parametros.DescreverOpcoes()
                    + "  ·  agrupamento " + (r.Parametros.Agrupamento ?? "—")
                    + "  ·  tolerância ±" + r.Parametros.ToleranciaPercentual.ToString("0.#", PtBr) + "%");

            else
                sb.AppendLine("Parâmetros: não guardados (encaixe de antes do histórico).");

            // At most the first five warnings are listed, joined with " | ".
            if (g.Avisos != null && g.Avisos.Count > 0)
                sb.AppendLine("Avisos: " + string.Join(" | ", g.Avisos.Take(5)));

            // TrimEnd drops the trailing newline left by the last AppendLine.
            return sb.ToString().TrimEnd();
        }

        private void btnUsar_Click(object sender, RoutedEventArgs e)
        {
            var l = Selecionada;
            if (l == null || l.Ativo || _usar == null) return;

            // Anything other than Yes cancels without calling the callback.
            if (MessageBox.Show(this,
                    $"Usar o encaixe de {Data(l.Registro.Resultado.CalculadoEm)} ({l.Consumo} ML) como o ATIVO do mapa {_mapa.Mapa}?\n\n" +
                    "O resultado e o layout dele voltam para o mapa. " +
                    "Os arquivos de corte e o relatório do encaixe atual deixam de valer - gere de novo.",
                    "Histórico de encaixes", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            // On false the window stays open and the list is left as it was.
            if (_usar(l.Registro))
                Close();
        }

        private void btnParametros_Click(object sender, RoutedEventArgs e)
        {
            var l = Selecionada;
            if (l?.Registro.Parametros == null || _usarParametros == null) return;
            _usarParametros(l.Registro.Parametros);
            // The window closes right after handing over the parameters, with no confirmation.
            Close();
        }

        private void btnComparar_Click(object sender, RoutedEventArgs e)
        {
            var l = Selecionada;
            // The active row is looked up again; the handler returns silently if there is none.
            var ativo = _linhas.FirstOrDefault(x => x.Ativo);
            if (l == null || ativo == null) return;

            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"Selecionado ({Data(l.Registro.Resultado.CalculadoEm)})  ×  Ativo ({Data(ativo.Registro.Resultado.CalculadoEm)})\n");
            foreach (ResultadoGravadoDoMaterial m in l.Registro.Resultado.Materiais)
            {
                // The selected record's materials drive the list, so a material present only in
                // the active record is not shown; matching is by code, ignoring case.
                var outro = ativo.Registro.Resultado.Materiais.FirstOrDefault(x => string.Equals(x.Codigo, m.Codigo, StringComparison.OrdinalIgnoreCase));
                string a = Consumo(m.MlCalculado, m, _mapa);
                string b = outro != null ? Consumo(outro.MlCalculado, outro, _mapa) : "—";
                // The relative difference appears only when both values exist and the active one
                // is positive, which avoids dividing by zero; for 12 against 10 it is (12 − 10) /
                // 10 = 0.2, shown as "+20,0%".
                string dif = (m.MlCalculado.HasValue && outro != null && outro.MlCalculado.HasValue && outro.MlCalculado.Value > 0)
                    ? "  (" + ((m.MlCalculado.Value - outro.MlCalculado.Value) / outro.MlCalculado.Value).ToString("+0.0%;-0.0%", PtBr) + ")"
                    : "";
                sb.AppendLine($"{m.Codigo} {m.Material}: {a} × {b}{dif}");
            }
            // Totals are each record's ConsumoTotal in ML, whatever the unit of the individual
            // materials.
            double dt = l.Registro.ConsumoTotal(), da = ativo.Registro.ConsumoTotal();
            sb.AppendLine($"\nTotal: {dt.ToString("0.0000", PtBr)} × {da.ToString("0.0000", PtBr)} ML"
                + (da > 0 ? $"  ({((dt - da) / da).ToString("+0.0%;-0.0%", PtBr)})" : ""));
            // Strategy and options are compared only when both records kept their parameters.
            if (l.Registro.Parametros != null && ativo.Registro.Parametros != null)
                sb.AppendLine($"\nEstratégia: {l.Registro.Parametros.Estrategia?.Descrever()}  ×  {ativo.Registro.Parametros.Estrategia?.Descrever()}"
                    + $"\nOpções: {l.Registro.Parametros.DescreverOpcoes()}  ×  {ativo.Registro.Parametros.DescreverOpcoes()}");

            MessageBox.Show(this, sb.ToString(), "Comparar encaixes", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void btnExcluir_Click(object sender, RoutedEventArgs e)
        {
            var l = Selecionada;
            if (l == null || l.Ativo) return;

            if (MessageBox.Show(this,
                    $"Excluir do histórico o encaixe de {Data(l.Registro.Resultado.CalculadoEm)}?\n\n(A base de análise encaixes.csv não muda.)",
                    "Histórico de encaixes", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            // The list is reloaded whether or not the delete succeeded, so the grid always shows
            // what the service returns.
            if (!_historico.Excluir(_mapa, l.Registro.Id))
                MessageBox.Show(this, "Não foi possível excluir (arquivo em uso?).", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
            Carregar();
        }

        private void btnBase_Click(object sender, RoutedEventArgs e)
        {
            string caminho = _historico.CaminhoDoCsv;
            // Existence is checked first so a missing base gets an explanatory message with its
            // path instead of a shell error.
            if (!File.Exists(caminho))
            {
                MessageBox.Show(this,
                    "A base ainda não existe - ela nasce no primeiro encaixe calculado com esta versão.\n" + caminho,
                    "BridaRix", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            try
            {
                // UseShellExecute lets the system open the CSV with its associated program instead
                // of trying to run the file as an executable.
                Process.Start(new ProcessStartInfo(caminho) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Não foi possível abrir a base:\n" + ex.Message + "\n\n" + caminho,
                    "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private static string Data(string valor)
        {
            // Stored timestamps are read as "yyyy-MM-dd HH:mm:ss" in the invariant culture and
            // shown as "dd/MM/yyyy HH:mm", dropping the seconds; text that does not parse is
            // returned as is, and null becomes an empty string.
            return DateTime.TryParseExact(valor, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out DateTime d) ? d.ToString("dd/MM/yyyy HH:mm", PtBr) : (valor ?? "");
        }

        // ---- Linha da grade ----------------------------------------------

        /// <summary>Linha do histórico, já com a apresentação da grade.</summary>
        public class LinhaDoHistorico
        {
            /// <summary>
            /// Carregar always passes mapa; it is used to decide which materials are measured in
            /// m².
            /// </summary>
            public LinhaDoHistorico(RegistroDeEncaixe registro, bool ativo, bool melhor,
                RegistroDeEncaixe registroAtivo, MapaDeCorte mapa = null)
            {
                Registro = registro;
                Ativo = ativo;
                Melhor = melhor;

                ResultadoGravadoDoMapa res = registro.Resultado;
                double consumo = registro.ConsumoTotal();
                double pcp = registro.PcpTotal();

                // Active gives "✔ ativo", best gives "★ menor", both give "✔ ativo ★", and neither
                // gives an empty mark.
                Marca = (ativo ? "✔ ativo" : "") + (melhor ? (ativo ? " ★" : "★ menor") : "");
                Data = BridaRix.FrmHistoricoDeEncaixes.Data(res.CalculadoEm);
                Usuario = res.CalculadoPor;
                Consumo = consumo.ToString("0.0000", PtBr);
                Pcp = pcp.ToString("0.0000", PtBr);

                // m²: soma dos materiais com consumo em m² e largura.
                var comAreaCalculado = res.Materiais.Where(m => m.EmMetroQuadrado(mapa) && m.LarguraMm > 0).ToList();
                // Calculated total / PCP total in m², over materials in m² with a positive width;
                // a missing calculated value counts as zero. The empty string when no material
                // qualifies is what hides the column.
                ConsumoM2 = comAreaCalculado.Count == 0 ? "" :
                    comAreaCalculado.Sum(m => UnidadesDeConsumo.MetrosQuadrados(m.MlCalculado.GetValueOrDefault(), m.LarguraMm)).ToString("0.0000", PtBr)
                    + " / " + comAreaCalculado.Sum(m => UnidadesDeConsumo.MetrosQuadrados(m.MlPcp, m.LarguraMm)).ToString("0.0000", PtBr);
                ConsumoM2Ml = comAreaCalculado.Count == 0 ? "" :
                    comAreaCalculado.Sum(m => m.MlCalculado.GetValueOrDefault()).ToString("0.0000", PtBr)
                    + " / " + comAreaCalculado.Sum(m => m.MlPcp).ToString("0.0000", PtBr);
                // Multi-line breakdown: first the ML totals of the m² materials, then one line per
                // material with its width and both values converted to m².
                ConsumoM2EmMl = comAreaCalculado.Count == 0 ? "" :
                    "Em ML: calculado " + comAreaCalculado.Sum(m => m.MlCalculado.GetValueOrDefault()).ToString("0.0000", PtBr)
                    + " · PCP " + comAreaCalculado.Sum(m => m.MlPcp).ToString("0.0000", PtBr) + "\n"
                    + string.Join("\n", comAreaCalculado.Select(m => m.Codigo + " (largura " + m.LarguraMm.ToString("0", PtBr) + " mm): "
                        + (m.MlCalculado.HasValue ? UnidadesDeConsumo.Mostrar(m.MlCalculado.Value, "M2", m.LarguraMm, "0.0000") : "—")
                        + " · PCP " + UnidadesDeConsumo.Mostrar(m.MlPcp, "M2", m.LarguraMm, "0.0000")));
                // The difference to PCP exists only when the PCP total is positive: 9.5 against 10
                // gives −0.05, "-5,0%", green because it is not above zero; a positive difference
                // is red, and no difference is grey.
                double? dif = pcp > 0 ? (consumo - pcp) / pcp : (double?)null;
                Diferenca = dif.HasValue ? dif.Value.ToString("+0.0%;-0.0%", PtBr) : "";
                CorDaDiferenca = dif == null ? "#606060" :
                    dif.Value <= 0 ? "#2E7D32" : "#C62828";
                // Set only for non-active rows whose result the record type considers comparable
                // with the active one and when the active total is positive; otherwise it stays
                // null.
                if (!ativo && registroAtivo != null
                    && RegistroDeEncaixe.Comparaveis(res, registroAtivo.Resultado)
                    && registroAtivo.ConsumoTotal() > 0)
                    ContraAtivo = ((consumo - registroAtivo.ConsumoTotal()) / registroAtivo.ConsumoTotal()).ToString("+0.0%;-0.0%", PtBr);
                // The average covers only materials that have a utilization value; the others are
                // left out rather than counted as zero.
                var comEncaixe = res.Materiais.Where(m => m.Aproveitamento.HasValue).Select(m => m.Aproveitamento.Value).ToList();
                Aproveitamento = comEncaixe.Count > 0 ? comEncaixe.Average().ToString("0.0%", PtBr) : "";
                // Without parameters the strategy reads "(não guardada)"; with parameters but no
                // strategy it reads "melhor aproveitamento".
                Estrategia = registro.Parametros?.Estrategia?.Descrever() ?? (registro.Parametros == null ? "(não guardada)" : "melhor aproveitamento");
                Opcoes = registro.Parametros?.DescreverOpcoes() ?? "";
                Tempo = res.Segundos.ToString("0", PtBr) + " s";
                Parcial = res.Cancelado;
                // The "anterior ao histórico" note depends on an exact match of the Origem text.
                Situacao = (res.Cancelado ? "Parcial (cancelado)" : "Completo") + (registro.Origem == "Anterior ao histórico" ? " · anterior ao histórico" : "")
                           + (registro.TemLayout ? "" : " · sem layout");
            }

            /// <summary>
            /// All properties are read-only and computed once in the constructor; a reload builds
            /// new rows instead of updating these.
            /// </summary>
            public RegistroDeEncaixe Registro { get; }
            public bool Ativo { get; }
            public bool Melhor { get; }
            public bool Parcial { get; }
            public string Marca { get; }
            public string Data { get; }
            public string Usuario { get; }
            public string Consumo { get; }
            public string Pcp { get; }
            public string ConsumoM2 { get; }
            public string ConsumoM2EmMl { get; }
            public string ConsumoM2Ml { get; }
            public string Diferenca { get; }
            public string CorDaDiferenca { get; }
            public string ContraAtivo { get; }
            public string Aproveitamento { get; }
            public string Estrategia { get; }
            public string Opcoes { get; }
            public string Tempo { get; }
            public string Situacao { get; }
        }
    }
}
