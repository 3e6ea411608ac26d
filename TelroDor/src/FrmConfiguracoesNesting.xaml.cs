/*
 * Modal editor for the nesting settings. It reads one ConfiguracaoDeNesting from the injected
 * service into text boxes, a list of allowed rotations, check boxes and a material-direction
 * combo, then lets the user edit them. On save it validates every field, builds a new object and
 * hands it to the service. Numbers are shown and parsed with the invariant culture, and commas are
 * accepted as decimal points. The rotation list is kept sorted and non-empty; when free rotation
 * is checked, the list is disabled and the step box is enabled instead. Nothing is persisted until
 * Salvar is clicked.
 */
using TelveLin;
using BrineZo.Domain;
using TelroDor.Application.Nesting;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Serialization;

namespace TelroDor
{
    public partial class FrmConfiguracoesNesting : Window
    {
        private readonly IConfiguracaoDeNestingService _configuracoes;

        public FrmConfiguracoesNesting(IConfiguracaoDeNestingService configuracoes)
        {
            InitializeComponent();
            LimitadorDeJanela.PrenderNaAreaDoCorel(this);
            _configuracoes = configuracoes ?? throw new ArgumentNullException(nameof(configuracoes));
            CarregarConfiguracaoAtual();
        }

        private void CarregarConfiguracaoAtual()
        {
            // Loaded only once here, from the constructor.
            ConfiguracaoDeNesting c = _configuracoes.Obter();

            txtChapaLargura.Text = c.ChapaLarguraPadraoMm.ToString(CultureInfo.InvariantCulture);
            txtChapaAltura.Text = c.ChapaAlturaPadraoMm.ToString(CultureInfo.InvariantCulture);
            txtEspacamentoMinimo.Text = c.EspacamentoMinimoMm.ToString(CultureInfo.InvariantCulture);

            lstRotacoes.Items.Clear();
            // A null or empty rotation list is shown as a single 0, so the list always starts
            // non-empty, matching the rule kept by the remove button.
            List<double> rotacoes = (c.RotacoesPermitidasGraus != null && c.RotacoesPermitidasGraus.Count > 0)
                ? c.RotacoesPermitidasGraus
                : new List<double> { 0.0 };
            foreach (double r in rotacoes.OrderBy(a => a))
            {
                lstRotacoes.Items.Add(r.ToString(CultureInfo.InvariantCulture));
            }

            chkRotacaoLivre.IsChecked = c.RotacaoLivre;
            txtPassoRotacaoLivre.Text = c.PassoRotacaoLivreGraus.ToString(CultureInfo.InvariantCulture);
            chkEncaixarEmCavidades.IsChecked = c.EncaixarEmCavidades;
            txtToleranciaSimplificacao.Text = c.ToleranciaSimplificacaoMm.ToString(CultureInfo.InvariantCulture);
            // Index 1 stands for 0° and index 0 for 90°, mirroring btnSalvar_Click. Any angle
            // within 1° of a multiple of 180 picks index 1: 0, 180 and -180 leave a remainder of 0
            // and select index 1, while 90 leaves 90 and selects index 0, as does any other value.
            cmbSentidoDoMaterial.SelectedIndex = Math.Abs(c.SentidoDoMaterialGraus % 180.0) < 1.0 ? 1 : 0;
            // Runs after the check box is set, so the enabled state matches the loaded value
            // rather than the XAML default.
            AtualizarEstadoDosControlesDeRotacao();
        }

        private void chkRotacaoLivre_CheckedChanged(object sender, RoutedEventArgs e)
        {
            AtualizarEstadoDosControlesDeRotacao();
        }

        private void AtualizarEstadoDosControlesDeRotacao()
        {
            // IsChecked is bool?, so a null (indeterminate) state counts as unchecked.
            bool utilizarRotacaoLivre = chkRotacaoLivre.IsChecked == true;

            lblPassoRotacaoLivre.IsEnabled = utilizarRotacaoLivre;
            txtPassoRotacaoLivre.IsEnabled = utilizarRotacaoLivre;
            lstRotacoes.IsEnabled = !utilizarRotacaoLivre;
            txtNovoAngulo.IsEnabled = !utilizarRotacaoLivre;
        }

        /// <summary>
        /// Returns false for null or empty text. Commas become dots before an invariant parse, so
        /// "12,5" and "12.5" both give 12.5.
        /// </summary>
        private bool LerNumero(string txt, out double valor)
        {
            valor = 0.0;
            if (string.IsNullOrEmpty(txt))
            {
                return false;
            }

            string norm = txt.Replace(",", ".");
            return double.TryParse(norm, NumberStyles.Any, CultureInfo.InvariantCulture, out valor);
        }

        private void btnAdicionarAngulo_Click(object sender, RoutedEventArgs e)
        {
            if (!LerNumero(txtNovoAngulo.Text, out double angulo))
            {
                MessageBox.Show("Informe um ângulo válido (em graus).", "IS Montagens", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The duplicate test compares invariant strings, so typing "90.0" or "90,0" formats to
            // "90" and matches an existing 90 entry.
            string formatado = angulo.ToString(CultureInfo.InvariantCulture);
            if (lstRotacoes.Items.Contains(formatado))
            {
                MessageBox.Show("Esse ângulo já está na lista.", "IS Montagens", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Rebuilding from parsed values keeps numeric order. Adding 45 to 0, 90 and 180 yields
            // 0, 45, 90, 180, whereas sorting the strings would put "180" before "45".
            List<double> existentes = lstRotacoes.Items.Cast<string>()
                .Select(s => double.Parse(s, CultureInfo.InvariantCulture))
                .Concat(new[] { angulo })
                .OrderBy(a => a)
                .ToList();

            lstRotacoes.Items.Clear();
            foreach (double r in existentes)
            {
                lstRotacoes.Items.Add(r.ToString(CultureInfo.InvariantCulture));
            }

            txtNovoAngulo.Text = string.Empty;
        }

        private void btnRemoverAngulo_Click(object sender, RoutedEventArgs e)
        {
            if (lstRotacoes.SelectedItem == null)
            {
                MessageBox.Show("Selecione um ângulo na lista antes de remover.", "IS Montagens", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // At least one angle must remain; 0 is how "no rotation" is expressed.
            if (lstRotacoes.Items.Count <= 1)
            {
                MessageBox.Show("A lista precisa ter pelo menos um ângulo (use 0 pra \"sem rotação\").", "IS Montagens", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            lstRotacoes.Items.Remove(lstRotacoes.SelectedItem);
        }

        private void btnSalvar_Click(object sender, RoutedEventArgs e)
        {
            // Checks run in order and stop at the first failure, so each click shows at most one
            // warning and saves nothing. Width and height must be strictly positive, while spacing
            // and tolerance may be zero.
            if (!LerNumero(txtChapaLargura.Text, out double largura) || largura <= 0 ||
                !LerNumero(txtChapaAltura.Text, out double altura) || altura <= 0)
            {
                MessageBox.Show("Informe dimensões de chapa válidas (maiores que zero).", "IS Montagens", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!LerNumero(txtEspacamentoMinimo.Text, out double espacamento) || espacamento < 0)
            {
                MessageBox.Show("Informe um espaçamento válido (zero ou maior).", "IS Montagens", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (lstRotacoes.Items.Count == 0)
            {
                MessageBox.Show("A lista de rotações permitidas não pode ficar vazia.", "IS Montagens", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            bool rotacaoLivre = chkRotacaoLivre.IsChecked == true;
            // The step is validated even when free rotation is unchecked, so an invalid step
            // blocks saving either way.
            if (!LerNumero(txtPassoRotacaoLivre.Text, out double passoRotacaoLivre) || passoRotacaoLivre <= 0)
            {
                MessageBox.Show("Informe um passo de rotação livre válido (maior que zero).", "IS Montagens", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!LerNumero(txtToleranciaSimplificacao.Text, out double tolerancia) || tolerancia < 0)
            {
                MessageBox.Show("Informe uma tolerância de simplificação válida (zero ou maior).", "IS Montagens", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Rotations are read back from the list's invariant strings in their displayed, sorted
            // order. The material direction is written as exactly 0 or 90, so any other loaded
            // value is replaced on save.
            ConfiguracaoDeNesting novaConfiguracao = new ConfiguracaoDeNesting
            {
                ChapaLarguraPadraoMm = largura,
                ChapaAlturaPadraoMm = altura,
                EspacamentoMinimoMm = espacamento,
                RotacoesPermitidasGraus = lstRotacoes.Items.Cast<string>()
                    .Select(s => double.Parse(s, CultureInfo.InvariantCulture))
                    .ToList(),
                RotacaoLivre = rotacaoLivre,
                PassoRotacaoLivreGraus = passoRotacaoLivre,
                EncaixarEmCavidades = chkEncaixarEmCavidades.IsChecked == true,
                ToleranciaSimplificacaoMm = tolerancia,
                SentidoDoMaterialGraus = cmbSentidoDoMaterial.SelectedIndex == 1 ? 0.0 : 90.0
            };

            try
            {
                // Exceptions from the service are shown to the user and the window stays open, so
                // the edits are kept for another attempt.
                _configuracoes.Salvar(novaConfiguracao);
                MessageBox.Show("Configurações salvas.", "IS Montagens", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erro ao salvar as configurações:\n" + ex.Message, "IS Montagens", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void btnFechar_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
