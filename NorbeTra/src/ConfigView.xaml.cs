/*
 * Shows the stored box configuration in text fields and saves edited values back through the
 * configuration service. The constructor builds the controls and then fills them from Obter. The
 * save handler parses each field with LerNumero or LerNumeroOpcional and checks its range. It
 * stops with a warning at the first invalid field, so nothing is saved unless all six pass.
 * Numbers are read and written in the invariant culture, and an optional value shown as an empty
 * box maps to null.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using NorbeTra.Application.Caixas;

namespace NorbeTra
{
    public partial class ConfigView : UserControl
    {
        /// <summary>
        /// Created together with the view and used for both loading and saving, so both go through
        /// the same service instance.
        /// </summary>
        private readonly IConfiguracaoDeCaixaPersistidaService _configuracaoService =
            new ConfiguracaoDeCaixaPersistidaService();

        public ConfigView()
        {
            // A failure while building the controls or loading the stored configuration is shown
            // in a dialog instead of escaping the constructor, and the view may then appear with
            // empty or partly filled fields.
            try
            {
                InitializeComponent();
                // Must run after InitializeComponent, because it writes to the named text boxes
                // that call creates.
                CarregarConfiguracaoNaTela();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Erro ao inicializar a aba Config:\n" + ex.Message,
                    "IS Caixas",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Accepts either a comma or a dot as the decimal separator: commas become dots and parsing
        /// uses the invariant culture, so "2,5" yields 2.5. Since every comma is replaced,
        /// "1,000.5" becomes "1.000.5" and is rejected. Null, empty or unparsable text returns
        /// false with valor 0.
        /// </summary>
        private static bool LerNumero(string txt, out double valor)
        {
            valor = 0;
            if (string.IsNullOrEmpty(txt))
                return false;

            string limpo = txt.Replace(",", ".");
            return double.TryParse(
                limpo,
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture,
                out valor);
        }

        /// <summary>
        /// Null, empty or whitespace-only text is a valid absent value and returns true with valor
        /// null. Any other text succeeds only when LerNumero does, so false means text was present
        /// but was not a number.
        /// </summary>
        private static bool LerNumeroOpcional(string txt, out double? valor)
        {
            valor = null;
            if (string.IsNullOrWhiteSpace(txt))
                return true;

            if (!LerNumero(txt, out double numero))
                return false;

            valor = numero;
            return true;
        }

        /// <summary>
        /// Writes at most four decimals with a dot and no trailing zeros, so 3.0 becomes "3" and
        /// 1.23456 becomes "1.2346", which LerNumero can read back.
        /// </summary>
        private static string FormatarNumero(double valor)
        {
            return valor.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
        }

        private void CarregarConfiguracaoNaTela()
        {
            var configuracao = _configuracaoService.Obter();
            txtEspessuraPadrao.Text = FormatarNumero(configuracao.EspessuraPadraoMm);
            // An unset optional width shows as an empty box, and LerNumeroOpcional reads that box
            // back as null on save.
            txtLarguraDente.Text = configuracao.LarguraDoDenteManualMm.HasValue
                ? FormatarNumero(configuracao.LarguraDoDenteManualMm.Value)
                : string.Empty;
            txtFolgaEncaixe.Text = FormatarNumero(configuracao.FolgaEncaixeMm);
            txtEspacamento.Text = FormatarNumero(configuracao.EspacamentoEntrePainelsMm);
            txtFolgaDeslizeTampa.Text = FormatarNumero(configuracao.FolgaDeslizeTampaMm);
            txtAlturaDaAba.Text = configuracao.AlturaDaAbaDaTampaMm.HasValue
                ? FormatarNumero(configuracao.AlturaDaAbaDaTampaMm.Value)
                : string.Empty;
        }

        private void btnSalvarConfig_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Thickness must be strictly positive. Fields are checked in screen order, and the
                // first failure returns before anything is saved.
                if (!LerNumero(txtEspessuraPadrao.Text, out double espessuraPadrao) || espessuraPadrao <= 0)
                {
                    MessageBox.Show(
                        "Informe uma espessura padrão válida (maior que zero).",
                        "IS Caixas",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // A blank box passes and is kept as null. A filled box must parse and be above
                // zero, so "0" is rejected.
                if (!LerNumeroOpcional(txtLarguraDente.Text, out double? larguraDenteManual) ||
                    (larguraDenteManual.HasValue && larguraDenteManual.Value <= 0))
                {
                    MessageBox.Show(
                        "A largura do dente, se informada, precisa ser maior que zero.",
                        "IS Caixas",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // The clearances and the spacing accept zero, unlike the thickness and the two
                // optional values.
                if (!LerNumero(txtFolgaEncaixe.Text, out double folgaEncaixe) || folgaEncaixe < 0)
                {
                    MessageBox.Show(
                        "Informe uma folga de encaixe válida (zero ou maior).",
                        "IS Caixas",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                if (!LerNumero(txtEspacamento.Text, out double espacamento) || espacamento < 0)
                {
                    MessageBox.Show(
                        "Informe um espaçamento entre painéis válido (zero ou maior).",
                        "IS Caixas",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                if (!LerNumero(txtFolgaDeslizeTampa.Text, out double folgaDeslizeTampa) || folgaDeslizeTampa < 0)
                {
                    MessageBox.Show(
                        "Informe uma folga de deslize da tampa válida (zero ou maior).",
                        "IS Caixas",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                if (!LerNumeroOpcional(txtAlturaDaAba.Text, out double? alturaDaAbaDaTampa) ||
                    (alturaDaAbaDaTampa.HasValue && alturaDaAbaDaTampa.Value <= 0))
                {
                    MessageBox.Show(
                        "A altura da aba da tampa, se informada, precisa ser maior que zero.",
                        "IS Caixas",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // Built only after every field has passed, so Salvar never receives a partly
                // validated configuration.
                var configuracao = new NorbeTra.Domain.Caixas.ConfiguracaoDeCaixa
                {
                    EspessuraPadraoMm = espessuraPadrao,
                    LarguraDoDenteManualMm = larguraDenteManual,
                    FolgaEncaixeMm = folgaEncaixe,
                    EspacamentoEntrePainelsMm = espacamento,
                    FolgaDeslizeTampaMm = folgaDeslizeTampa,
                    AlturaDaAbaDaTampaMm = alturaDaAbaDaTampa
                };

                _configuracaoService.Salvar(configuracao);
                // The confirmation appears only if Salvar returns without throwing; an exception
                // skips it and goes to the error dialog.
                txtResultadoConfig.Text = "Configuração salva.";
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Erro ao salvar a configuração:\n" + ex.Message,
                    "IS Caixas",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
    }
}
