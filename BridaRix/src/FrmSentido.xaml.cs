/*
 * Marks pieces in the open CorelDRAW drawing through INomeacaoService with either a material
 * direction angle or free rotation, one click at a time on the page or for the current selection.
 * The constructor restores the last angle, tolerance, step, checkboxes and mode from
 * PreferenciasDeJanela, and LerOpcoes validates the fields and saves them back before any marking.
 * Text and checkbox handlers keep two displays in step: the rotated preview arrow and a summary of
 * every angle the Nest will test, built by FaixaDeAngulos and formatted by Lista. The click loop
 * runs on the UI thread, with the controls disabled and re-enabled in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BridaRix.Application.Interfaces;
using BridaRix.Domain;

namespace BridaRix
{
    /// <summary>
    /// Sentido do Material: marca, num clique, em qual ângulo a peça deve ser encaixada,
    /// ou que ela pode girar livre no encaixe.
    /// </summary>
    public partial class FrmSentido : Window
    {
        private readonly INomeacaoService _nomeacao;

        /// <summary>Formata os ângulos exibidos com vírgula decimal.</summary>
        private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

        public FrmSentido(INomeacaoService nomeacao)
        {
            InitializeComponent();
            TelveLin.LimitadorDeJanela.PrenderNaAreaDoCorel(this);
            _nomeacao = nomeacao ?? throw new ArgumentNullException(nameof(nomeacao));

            // Preferences are stored with the invariant culture and shown with a pt-BR comma, so a
            // stored "22.5" appears as "22,5". A missing or unparsable value leaves the field's
            // XAML default.
            if (double.TryParse(PreferenciasDeJanela.Ler("Sentido.Angulo") ?? "",
                    NumberStyles.Float, CultureInfo.InvariantCulture, out var anguloGuardado))
            {
                txtAngulo.Text = anguloGuardado.ToString("0.#", PtBr);
            }
            // Any stored value other than "0", including no value at all, leaves these boxes
            // checked.
            chkTodasAsNumeracoes.IsChecked = PreferenciasDeJanela.Ler("Sentido.TodasAsNumeracoes") != "0";
            chkPodeInverter.IsChecked = PreferenciasDeJanela.Ler("Sentido.PodeInverter") != "0";
            if (double.TryParse(PreferenciasDeJanela.Ler("Sentido.Folga") ?? "",
                    NumberStyles.Float, CultureInfo.InvariantCulture, out var folgaGuardada))
            {
                txtFolga.Text = folgaGuardada.ToString("0.#", PtBr);
            }
            if (double.TryParse(PreferenciasDeJanela.Ler("Sentido.Passo") ?? "",
                    NumberStyles.Float, CultureInfo.InvariantCulture, out var passoGuardado))
            {
                txtPasso.Text = passoGuardado.ToString("0.#", PtBr);
            }
            // Free mode is restored only for the exact stored value "Livre"; anything else keeps
            // the XAML default.
            if (PreferenciasDeJanela.Ler("Sentido.Modo") == "Livre") rbLivre.IsChecked = true;
            // Both calls run after the fields are filled, so the preview, the summary and the
            // enabled areas reflect the restored values.
            AtualizarPrevia();
            AtualizarModo();
        }

        /// <summary>Ferramenta aberta no modo "gira a peça livre no encaixe".</summary>
        private bool GiroLivre => rbLivre != null && rbLivre.IsChecked == true;

        private void Modo_Checked(object sender, RoutedEventArgs e) => AtualizarModo();

        /// <summary>
        /// Troca a cara da ferramenta conforme o modo. No modo livre, as áreas do
        /// ângulo e da folga ficam desabilitadas e esmaecidas.
        /// </summary>
        private void AtualizarModo()
        {
            // Checked and TextChanged handlers can fire while InitializeComponent is still
            // building the window, before later named elements are assigned, so the method does
            // nothing until they exist.
            if (areaAngulo == null || chkPodeInverter == null || lblSituacao == null || areaFolga == null) return;
            var livre = GiroLivre;
            areaAngulo.IsEnabled = !livre;
            areaAngulo.Opacity = livre ? 0.4 : 1.0;
            lblTituloAngulo.Opacity = livre ? 0.4 : 1.0;
            chkPodeInverter.IsEnabled = !livre;
            areaFolga.IsEnabled = !livre;
            areaFolga.Opacity = livre ? 0.4 : 1.0;
            lblSituacao.Text = livre
                ? "Cada peça clicada passa a girar livre no encaixe (a seta de sentido dela, se houver, sai)."
                : "Clicar numa peça que já tem seta troca o ângulo dela.";
        }

        // ====================================================================================
        // ÂNGULO
        // ====================================================================================

        /// <summary>Lê o ângulo, com ponto ou vírgula decimal (0,5 = meio grau).</summary>
        private bool LerAngulo(out double angulo)
        {
            // The invariant culture accepts "NaN" and "Infinity" as numbers, which is why the
            // extra checks reject them.
            var texto = (txtAngulo.Text ?? "").Trim().Replace(',', '.');
            return double.TryParse(texto, NumberStyles.Float, CultureInfo.InvariantCulture, out angulo)
                   && !double.IsNaN(angulo)
                   && !double.IsInfinity(angulo);
        }

        /// <summary>Grava o ângulo no campo, 0–360 e sem ruído de ponto flutuante.</summary>
        private void DefinirAngulo(double angulo)
        {
            // Wraps into 0–360: -90 gives 270 and 725 gives 5. The value is then shown with at
            // most one decimal.
            angulo %= 360.0;
            if (angulo < 0) angulo += 360.0;
            txtAngulo.Text = Math.Round(angulo, 1).ToString("0.#", PtBr);
        }

        /// <summary>
        /// Gira a seta da prévia conforme o ângulo informado; com ângulo inválido,
        /// a seta fica apagada.
        /// </summary>
        private void AtualizarPrevia()
        {
            if (giroDaPrevia == null) return;
            if (LerAngulo(out var angulo))
            {
                // The entered angle is negated before it becomes the transform's Angle, so the
                // preview turns the opposite way from the transform's own positive direction.
                giroDaPrevia.Angle = -angulo;
                setaPrevia.Opacity = 1.0;
            }
            else
            {
                // An unreadable angle only dims the arrow; its rotation stays at the last valid
                // angle.
                setaPrevia.Opacity = 0.25;
            }
            // The tolerance summary also depends on the angle, so it is refreshed on every angle
            // change.
            AtualizarFolga();
        }

        private void txtAngulo_TextChanged(object sender, TextChangedEventArgs e) => AtualizarPrevia();

        // ====================================================================================
        // FOLGA
        // ====================================================================================

        /// <summary>Lê a folga em graus, de 0 a 45. Vazio = 0 (sem folga).</summary>
        private bool LerFolga(out double folga)
        {
            var texto = (txtFolga.Text ?? "").Trim().Replace(',', '.');
            // An empty field counts as a valid zero tolerance rather than an error.
            if (texto.Length == 0) { folga = 0; return true; }
            // The range is 0 to 45 inclusive; NaN fails both comparisons and is rejected.
            return double.TryParse(texto, NumberStyles.Float, CultureInfo.InvariantCulture, out folga)
                   && folga >= 0 && folga <= 45;
        }

        private void txtFolga_TextChanged(object sender, TextChangedEventArgs e) => AtualizarFolga();

        /// <summary>Lê o passo, em graus: de quanto em quanto o Nest testa dentro da folga.</summary>
        private bool LerPasso(out double passo)
        {
            // Empty means 0. Otherwise the step must be exactly 0 or between 0.5 and 45, so 0.3 is
            // rejected.
            var texto = (txtPasso?.Text ?? "").Trim().Replace(',', '.');
            if (texto.Length == 0) { passo = 0; return true; }
            return double.TryParse(texto, NumberStyles.Float, CultureInfo.InvariantCulture, out passo)
                   && (passo == 0 || (passo >= 0.5 && passo <= 45));
        }

        /// <summary>
        /// Os ângulos que o Nest testa, em ordem crescente: o do desenho e, dentro da folga,
        /// os dos dois lados; se há passo, de passo em passo (0 = só os extremos da folga).
        /// </summary>
        private static List<double> FaixaDeAngulos(double angulo, double folga, double passo)
        {
            var angulos = new List<double> { angulo };
            if (folga > 0 && passo > 0)
            {
                // The epsilon absorbs rounding in the division. For example, 1.5 / 0.5 must give 3
                // steps even if the quotient comes out just under 3. If the step exceeds the
                // tolerance, n is 0 and only the drawing's angle remains.
                int n = (int)Math.Floor(folga / passo + 1e-9);
                // Example: angle 90, tolerance 5, step 2 gives n = 2 and adds 88, 92, 86 and 94.
                // No angle ever goes past the tolerance.
                for (var k = 1; k <= n; k++)
                {
                    angulos.Add(angulo - k * passo);
                    angulos.Add(angulo + k * passo);
                }
            }
            else if (folga > 0)
            {
                // With no step, only the two ends are tested: angle 90 and tolerance 5 give 85, 90
                // and 95.
                angulos.Add(angulo - folga);
                angulos.Add(angulo + folga);
            }
            // The values are not wrapped here, so angle 0 with tolerance 5 yields -5, 0 and 5;
            // Lista wraps them only for display.
            angulos.Sort();
            return angulos;
        }

        /// <summary>"0°, -2° … 2° (5 ângulos)" quando a faixa é longa; a lista inteira quando cabe.</summary>
        private static string Lista(List<double> angulos)
        {
            string F(double a)
            {
                // Display only: -5 becomes "355°" and 365 becomes "5°".
                a %= 360.0;
                if (a < 0) a += 360.0;
                return Math.Round(a, 1).ToString("0.#", PtBr) + "°";
            }
            // Ranges of more than seven angles show the first two, the last and the count. For
            // example, angle 0, tolerance 5 and step 1 give "355°, 356° … 5° (11 ângulos)".
            if (angulos.Count > 7)
                return $"{F(angulos[0])}, {F(angulos[1])} … {F(angulos[angulos.Count - 1])} ({angulos.Count} ângulos)";
            return string.Join(", ", angulos.Select(F));
        }

        /// <summary>Resumo vivo: quais ângulos o Nest vai testar com a folga e o passo informados.</summary>
        private void AtualizarFolga()
        {
            if (lblFolga == null || txtFolga == null || txtPasso == null) return;
            // Checks run in this order, so an invalid tolerance hides any problem with the step,
            // and a zero tolerance skips the range listing.
            if (!LerFolga(out var folga)) { lblFolga.Text = "Folga: use de 0 a 45°."; return; }
            if (!LerPasso(out var passo))
            {
                lblFolga.Text = "Passo: use de 0,5 a 45° (0 = só os extremos).";
                return;
            }
            if (folga <= 0) { lblFolga.Text = "Sem folga: só o ângulo exato."; return; }
            // An unreadable angle is treated as 0 only for this summary; LerOpcoes still refuses
            // it when the marking starts.
            if (!LerAngulo(out var angulo)) angulo = 0;
            var faixa = FaixaDeAngulos(angulo, folga, passo);
            var aviso = "Testa " + Lista(faixa);
            var testes = faixa.Count;
            if (chkPodeInverter.IsChecked == true)
            {
                // The flipped orientation gets its own range around angle + 180, and its angles
                // add to the count of tests.
                var invertida = FaixaDeAngulos(angulo + 180, folga, passo);
                aviso += "; invertida: " + Lista(invertida);
                testes += invertida.Count;
            }
            aviso += ".";
            // Cada teste é um encaixe inteiro candidato: passo pequeno em folga larga
            // multiplica o tempo do rearranjo.
            if (testes > 24) aviso += $" ⚠ {testes} ângulos por peça: o cálculo fica mais demorado.";
            lblFolga.Text = aviso;
        }

        private void chkPodeInverter_Changed(object sender, RoutedEventArgs e) => AtualizarFolga();

        private void btnAnguloPronto_Click(object sender, RoutedEventArgs e)
        {
            // Preset buttons carry their angle as a Tag string in invariant format; a Tag that is
            // missing or not a number does nothing.
            if (double.TryParse(((FrameworkElement)sender).Tag as string, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var angulo))
            {
                DefinirAngulo(angulo);
            }
        }

        private void btnInverter_Click(object sender, RoutedEventArgs e)
        {
            // Flips by half a turn through DefinirAngulo, so 30 becomes 210 and 270 becomes 90; an
            // unreadable angle is left alone.
            if (LerAngulo(out var angulo)) DefinirAngulo(angulo + 180);
        }

        private void btnLerDaSelecao_Click(object sender, RoutedEventArgs e)
        {
            // Null means the selection has no piece with a direction arrow, and the field is left
            // unchanged.
            var angulo = _nomeacao.AnguloDoSentidoNaSelecao();
            if (angulo.HasValue)
            {
                DefinirAngulo(angulo.Value);
                lblSituacao.Text = "Ângulo lido da peça selecionada.";
            }
            else
            {
                lblSituacao.Text = "A seleção não tem peça com seta de sentido.";
            }
        }

        // ====================================================================================
        // AÇÕES
        // ====================================================================================

        /// <summary>Lê as Opções e grava as preferências antes do trabalho.</summary>
        private bool LerOpcoes(out double angulo)
            => LerOpcoes(out angulo, out _, out _);

        /// <summary>
        /// Modo "Sentido" lê o ângulo, a folga e o passo e grava as preferências. Modo "Livre"
        /// pula tudo isso: cada peça clicada passa a girar livre no encaixe.
        /// </summary>
        private bool LerOpcoes(out double angulo, out double folga, out double passo)
        {
            // Set up front so that free mode returns zero tolerance and step without reading those
            // fields.
            folga = 0;
            passo = 0;
            // The mode is saved before any validation, so it is remembered even if a later field
            // is rejected.
            PreferenciasDeJanela.Gravar("Sentido.Modo", GiroLivre ? "Livre" : "Sentido");
            PreferenciasDeJanela.Gravar("Sentido.TodasAsNumeracoes", chkTodasAsNumeracoes.IsChecked == true ? "1" : "0");
            if (GiroLivre)
            {
                angulo = 0;
                return true;
            }
            if (!LerAngulo(out angulo))
            {
                Mensagem.Show(this, "Informe o ângulo da seta em graus (ex.: 90).",
                    "Sentido do Material", MessageBoxButton.OK, MessageBoxImage.Information);
                txtAngulo.Focus();
                txtAngulo.SelectAll();
                return false;
            }
            // Saved as 0–360 without the display rounding, so -90 is stored as "270".
            PreferenciasDeJanela.Gravar("Sentido.Angulo", (((angulo % 360) + 360) % 360).ToString(CultureInfo.InvariantCulture));
            PreferenciasDeJanela.Gravar("Sentido.TodasAsNumeracoes", chkTodasAsNumeracoes.IsChecked == true ? "1" : "0");
            PreferenciasDeJanela.Gravar("Sentido.PodeInverter", chkPodeInverter.IsChecked == true ? "1" : "0");
            // Each preference is saved only once the fields before it are valid, so a rejected
            // tolerance keeps the newly saved angle.
            if (!LerFolga(out folga))
            {
                Mensagem.Show(this, "Informe a folga do ângulo em graus, de 0 a 45 (ex.: 5 = testa 5° para cada lado).",
                    "Sentido do Material", MessageBoxButton.OK, MessageBoxImage.Information);
                txtFolga.Focus();
                txtFolga.SelectAll();
                return false;
            }
            PreferenciasDeJanela.Gravar("Sentido.Folga", folga.ToString(CultureInfo.InvariantCulture));
            if (!LerPasso(out passo))
            {
                Mensagem.Show(this, "Informe o passo em graus, de 0,5 a 45 (ex.: 1 = testa de 1 em 1 grau dentro da folga; 0 = só o ângulo e os extremos).",
                    "Sentido do Material", MessageBoxButton.OK, MessageBoxImage.Information);
                txtPasso.Focus();
                txtPasso.SelectAll();
                return false;
            }
            PreferenciasDeJanela.Gravar("Sentido.Passo", passo.ToString(CultureInfo.InvariantCulture));
            return true;
        }

        /// <summary>
        /// Marca: a ferramenta some, o usuário clica uma peça, e ela volta para o
        /// próximo clique — até apertar Esc.
        /// </summary>
        private void btnClicar_Click(object sender, RoutedEventArgs e)
        {
            if (!_nomeacao.HasDoc())
            {
                Mensagem.Show(this, "Abra o desenho no CorelDRAW antes de usar esta ferramenta.",
                    "Sentido do Material", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The options are read once; every click in the loop below uses these same values.
            if (!LerOpcoes(out var angulo, out var folga, out var passo)) return;
            var todas = chkTodasAsNumeracoes.IsChecked == true;
            var podeInverter = chkPodeInverter.IsChecked == true;
            var marcadas = 0;
            // The mode radio buttons are disabled along with the rest, so GiroLivre stays the same
            // for the whole loop.
            HabilitarTela(false);
            Situacao("Clique dentro das peças no Corel. Esc termina.");
            try
            {
                // The loop ends when LerCliqueNaPagina returns false, which the status text ties
                // to pressing Esc.
                while (_nomeacao.LerCliqueNaPagina(out var x, out var y))
                {
                    var resultado = GiroLivre
                        ? _nomeacao.ColocarGiroLivreNoPonto(x, y, todas)
                        : _nomeacao.ColocarSentidoNoPonto(x, y, angulo, todas, podeInverter, folga, passo);
                    // Only successful clicks are counted; a failed click still shows its message
                    // and the loop goes on.
                    if (resultado.Ok) marcadas++;
                    Situacao((resultado.Ok ? "✓ " : "⚠ ") + resultado.Mensagem + "\nContinue clicando ou Esc para terminar.");
                }
            }
            catch (Exception ex)
            {
                // An exception ends the loop, but clicks that were already marked still count in
                // the final summary.
                Mensagem.Erro(this, "A ferramenta parou por um erro.", ex);
            }
            finally
            {
                // Runs whether the loop ends normally or by an error, so the window never stays
                // locked.
                HabilitarTela(true);
            }
            // The final text depends on how many clicks succeeded and on the mode chosen.
            lblSituacao.Text = marcadas == 0
                ? "Nenhuma peça foi alterada. Clique dentro do contorno de uma peça já nomeada."
                : (GiroLivre
                    ? $"Giro livre em {marcadas} clique(s)."
                    : $"Seta posta em {marcadas} clique(s).") + " Ctrl+Z no Corel desfaz um clique por vez.";
        }

        /// <summary>Põe a seta (ou o giro livre) nas peças selecionadas no Corel.</summary>
        private void btnSelecionadas_Click(object sender, RoutedEventArgs e)
        {
            if (!LerOpcoes(out var angulo, out var folga, out var passo)) return;
            ResultadoNomeacao resultado;
            try
            {
                // Free mode ignores the angle, tolerance and step that LerOpcoes returned as
                // zeros.
                resultado = GiroLivre
                    ? _nomeacao.ColocarGiroLivreNaSelecao(chkTodasAsNumeracoes.IsChecked == true)
                    : _nomeacao.ColocarSentidoNaSelecao(angulo, chkTodasAsNumeracoes.IsChecked == true,
                        chkPodeInverter.IsChecked == true, folga, passo);
            }
            catch (Exception ex)
            {
                Mensagem.Erro(this, "Não foi possível pôr a seta nas peças selecionadas.", ex);
                return;
            }
            lblSituacao.Text = (resultado.Ok ? "✓ " : "⚠ ") + resultado.Mensagem;
            // The notification appears only on success; a failed result shows its message in the
            // status line alone.
            if (resultado.Ok) Mensagem.Notificar(this, GiroLivre ? "Giro livre aplicado." : "Sentido aplicado.");
        }

        /// <summary>Trava ou libera a tela durante o trabalho.</summary>
        private void HabilitarTela(bool habilitar)
        {
            btnClicar.IsEnabled = habilitar;
            btnSelecionadas.IsEnabled = habilitar;
            btnLerDaSelecao.IsEnabled = habilitar;
            btnFechar.IsEnabled = habilitar;
            rbSentido.IsEnabled = habilitar;
            rbLivre.IsEnabled = habilitar;
            // Re-enabling goes through AtualizarModo, so the angle and tolerance areas come back
            // only in direction mode.
            if (!habilitar) areaAngulo.IsEnabled = false;
            else AtualizarModo();
        }

        /// <summary>Mostra o estado e força a tela a redesenhar.</summary>
        private void Situacao(string texto)
        {
            lblSituacao.Text = texto;
            // Invoking an empty action at Render priority waits until queued work down to render
            // priority has run, so the label repaints while the click loop keeps the UI thread
            // busy. Any failure is ignored because repainting is not essential.
            try { Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() => { })); }
            catch { /* render não crítico */ }
        }

        private void btnAjuda_Click(object sender, RoutedEventArgs e) => AjudaDeContexto.Abrir(this);

        private void btnFechar_Click(object sender, RoutedEventArgs e) => Close();
    }
}
