/*
 * Edits the element configuration in a window kept within the Corel area. The constructor loads
 * the saved model into text boxes, four CMYK string fields and an ascending list of punch
 * diameters. The color buttons open Corel's native color dialog through the automation service and
 * store the chosen "c:m:y:k" string in the matching field, which also repaints the button. Adding
 * a diameter keeps the list sorted and free of duplicate strings, and removing one refuses to
 * empty it. Saving checks that all four diameters are positive and builds a new model from the
 * boxes, the CMYK fields and the list, then passes it to the service.
 */
using TelveLin;
using BridaRix.Application.Interfaces;
using BridaRix.Domain;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;


namespace BridaRix
{
    public partial class FrmConfiguracoesElementos : Window
    {
        /// <summary>
        /// Read by Obter at load and again at save, and written by Salvar with the edited model.
        /// </summary>
        private readonly IConfiguracoesDeElementosService _configuracoes;
        /// <summary>
        /// Used only by EscolherCor, to open the color dialog owned by this window's handle.
        /// </summary>
        private readonly ICorelAutomationService _corelAutomation;

        /// <summary>
        /// InitializeComponent must run first because it creates the named controls that
        /// CarregarConfiguracaoAtual fills, and the service field must be assigned before that call
        /// reads from it. A null configuracoes throws before any field is loaded.
        /// </summary>
        public FrmConfiguracoesElementos(Corel.Interop.VGCore.Application app, IConfiguracoesDeElementosService configuracoes)
        {
            InitializeComponent();
            LimitadorDeJanela.PrenderNaAreaDoCorel(this);
            _configuracoes = configuracoes ?? throw new ArgumentNullException(nameof(configuracoes));
            // O diálogo de cor nativo do Corel é aberto pela automação do mesmo Corel.
            _corelAutomation = new CorelAutomationService(app);

            CarregarConfiguracaoAtual();
        }

        /// <summary>Working copies of the CMYK colors ("c:m:y:k") picked by the user,
        /// persisted as they are when the configuration is saved.</summary>
        private string _pinoGabCorInternaCmyk;

        /// <summary>
        /// These have the same role as the field above, one per color button. They start with the
        /// loaded values and change only when a color is picked in the dialog.
        /// </summary>
        private string _pinoGabCorExternaCmyk;
        private string _pinoMolaCorInternaCmyk;
        private string _pinoMolaCorExternaCmyk;

        /// <summary>Fills the window fields with the saved configuration.</summary>
        private void CarregarConfiguracaoAtual()
        {
            ConfiguracoesDeElementosModel cfg = _configuracoes.Obter();
            // Diameters are written with the invariant culture so that LerNumero, which also
            // parses invariantly, reads them back; for example 3.5 shows as "3.5" whatever the
            // system locale is.
            txtPinoGabDiamInterno.Text = cfg.PinoGabaritacaoDiametroInternoMm.ToString(CultureInfo.InvariantCulture);
            txtPinoGabDiamExterno.Text = cfg.PinoGabaritacaoDiametroExternoMm.ToString(CultureInfo.InvariantCulture);
            _pinoGabCorInternaCmyk = cfg.PinoGabaritacaoCorInternaCmyk;
            _pinoGabCorExternaCmyk = cfg.PinoGabaritacaoCorExternaCmyk;
            // A button is repainted only if its stored CMYK string converts; otherwise it keeps
            // its XAML background.
            AtualizarCorDoBotao(btnPinoGabCorInterna, _pinoGabCorInternaCmyk);
            AtualizarCorDoBotao(btnPinoGabCorExterna, _pinoGabCorExternaCmyk);
            txtPinoMolaDiamInterno.Text = cfg.PinoMolaDiametroInternoMm.ToString(CultureInfo.InvariantCulture);
            txtPinoMolaDiamExterno.Text = cfg.PinoMolaDiametroExternoMm.ToString(CultureInfo.InvariantCulture);
            _pinoMolaCorInternaCmyk = cfg.PinoMolaCorInternaCmyk;
            _pinoMolaCorExternaCmyk = cfg.PinoMolaCorExternaCmyk;
            AtualizarCorDoBotao(btnPinoMolaCorInterna, _pinoMolaCorInternaCmyk);
            AtualizarCorDoBotao(btnPinoMolaCorExterna, _pinoMolaCorExternaCmyk);
            // The list holds strings and is rebuilt in ascending order. The add and save handlers
            // parse these strings back with the invariant culture, so this format must stay
            // invariant.
            lstVazadoresDiametros.Items.Clear();
            foreach (double d in cfg.VazadoresDiametrosMm.OrderBy(d => d))
            {
                lstVazadoresDiametros.Items.Add(d.ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>Paints the button with the RGB approximation of the CMYK string
        /// "c:m:y:k", so the user sees the configured color. If the conversion fails
        /// the button keeps its current color.</summary>
        private void AtualizarCorDoBotao(Button botao, string cmyk)
        {
            byte r, g, b;
            if (OffsetsService.TentarConverterCmykParaRgb(cmyk, out r, out g, out b))
            {
                botao.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
            }
        }

        /// <summary>Abre o diálogo de cor nativo do Corel com esta janela como dona,
        /// guarda a cor escolhida e atualiza o botão.</summary>
        private void EscolherCor(Button botao, Action<string> guardarEscolha)
        {
            try
            {
                var helper = new WindowInteropHelper(this);
                // EnsureHandle creates the Win32 handle if the window has none yet, so the dialog
                // gets an owner even before the window is shown.
                IntPtr hwnd = helper.EnsureHandle();
                string cmyk = _corelAutomation.EscolherCorViaDialogoNativo((int)hwnd);
                if (cmyk == null) return; // cancelado
                // The field is updated before the repaint, so if the conversion fails the new
                // color is still stored while the button keeps its old color.
                guardarEscolha(cmyk);
                AtualizarCorDoBotao(botao, cmyk);
            }
            catch (Exception ex)
            {
                // An exception raised before guardarEscolha leaves the stored color unchanged.
                Mensagem.Erro(null, "Não foi possível escolher a cor.", ex);
            }
        }

        private void btnPinoGabCorInterna_Click(object sender, RoutedEventArgs e)
        {
            // Each handler passes its own button and a lambda that writes the matching field, so
            // EscolherCor works for any of the four colors.
            EscolherCor(btnPinoGabCorInterna, cor => _pinoGabCorInternaCmyk = cor);
        }

        private void btnPinoGabCorExterna_Click(object sender, RoutedEventArgs e)
        {
            EscolherCor(btnPinoGabCorExterna, cor => _pinoGabCorExternaCmyk = cor);
        }

        private void btnPinoMolaCorInterna_Click(object sender, RoutedEventArgs e)
        {
            EscolherCor(btnPinoMolaCorInterna, cor => _pinoMolaCorInternaCmyk = cor);
        }

        private void btnPinoMolaCorExterna_Click(object sender, RoutedEventArgs e)
        {
            EscolherCor(btnPinoMolaCorExterna, cor => _pinoMolaCorExternaCmyk = cor);
        }

        private void btnAdicionarVazador_Click(object sender, RoutedEventArgs e)
        {
            double valor;
            // Both comma and point are accepted; zero, negative and unparsable input are rejected.
            // For example, "2,5" reads as 2.5.
            if (!LerNumero(txtNovoDiametroVazador.Text, out valor) || valor <= 0)
            {
                Mensagem.Show("Informe um diâmetro válido (maior que zero).", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The duplicate check compares invariant strings, so a typed "2.50" becomes "2.5" and
            // matches an existing "2.5".
            string txt = valor.ToString(CultureInfo.InvariantCulture);
            if (lstVazadoresDiametros.Items.Contains(txt))
            {
                Mensagem.Show("Esse diâmetro já está na lista.", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The current items are parsed, the new value is appended, and the whole set is sorted
            // and re-added so the list stays ascending. With 2 and 5 listed, adding 3 gives 2, 3,
            // 5.
            List<double> valores = lstVazadoresDiametros.Items.Cast<string>()
                .Select(s => double.Parse(s, CultureInfo.InvariantCulture))
                .Concat(new[] { valor })
                .OrderBy(d => d).ToList();

            lstVazadoresDiametros.Items.Clear();
            foreach (double d in valores)
            {
                lstVazadoresDiametros.Items.Add(d.ToString(CultureInfo.InvariantCulture));
            }
            txtNovoDiametroVazador.Text = string.Empty;
        }

        private void btnRemoverVazador_Click(object sender, RoutedEventArgs e)
        {
            if (lstVazadoresDiametros.SelectedItem == null)
            {
                Mensagem.Show("Selecione um diâmetro na lista antes de remover.", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // With a single item left, removal is refused, which matches the non-empty check in
            // btnSalvar_Click.
            if (lstVazadoresDiametros.Items.Count <= 1)
            {
                Mensagem.Show("A lista precisa ter pelo menos um diâmetro.", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            lstVazadoresDiametros.Items.Remove(lstVazadoresDiametros.SelectedItem);
        }

        /// <summary>Parses a number with the invariant culture, accepting either point
        /// or comma as the decimal separator.</summary>
        private bool LerNumero(string txt, out double valor)
        {
            valor = 0;
            if (string.IsNullOrEmpty(txt))
            {
                return false;
            }
            // Replacing commas lets "1,5" parse as 1.5. A text holding both separators, like
            // "1.234,5", becomes "1.234.5" and fails to parse.
            string normalizado = txt.Replace(",", ".");
            return double.TryParse(normalizado, NumberStyles.Any, CultureInfo.InvariantCulture, out valor);
        }
        /// <summary>
        /// Validation stops at the first failing group, so the user sees one warning per click.
        /// Nothing is saved until every diameter is positive and the list is non-empty.
        /// </summary>
        private void btnSalvar_Click(object sender, RoutedEventArgs e)
        {
            double gabInt, gabExt, molaInt, molaExt;
            if (!LerNumero(txtPinoGabDiamInterno.Text, out gabInt) || gabInt <= 0 ||
                !LerNumero(txtPinoGabDiamExterno.Text, out gabExt) || gabExt <= 0)
            {
                Mensagem.Show("Informe diâmetros válidos (maiores que zero) pro Pino de Gabaritação.", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!LerNumero(txtPinoMolaDiamInterno.Text, out molaInt) || molaInt <= 0 ||
                !LerNumero(txtPinoMolaDiamExterno.Text, out molaExt) || molaExt <= 0)
            {
                Mensagem.Show("Informe diâmetros válidos (maiores que zero) pro Pino-Mola.", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (lstVazadoresDiametros.Items.Count == 0)
            {
                Mensagem.Show("A lista de diâmetros dos Vazadores não pode ficar vazia.", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Values come from the parsed boxes and the working CMYK fields, so colors that were
            // picked but not saved are not persisted. PiqueAlturaMm is not edited in this window,
            // so it is copied from a fresh Obter call to keep the stored value.
            ConfiguracoesDeElementosModel cfg = new ConfiguracoesDeElementosModel
            {
                PinoGabaritacaoDiametroInternoMm = gabInt,
                PinoGabaritacaoDiametroExternoMm = gabExt,
                PinoGabaritacaoCorInternaCmyk = _pinoGabCorInternaCmyk,
                PinoGabaritacaoCorExternaCmyk = _pinoGabCorExternaCmyk,
                PinoMolaDiametroInternoMm = molaInt,
                PinoMolaDiametroExternoMm = molaExt,
                PinoMolaCorInternaCmyk = _pinoMolaCorInternaCmyk,
                PinoMolaCorExternaCmyk = _pinoMolaCorExternaCmyk,
                VazadoresDiametrosMm = lstVazadoresDiametros.Items.Cast<string>()
                    .Select(s => double.Parse(s, CultureInfo.InvariantCulture))
                    .ToList(),
                PiqueAlturaMm = _configuracoes.Obter().PiqueAlturaMm
            };

            try
            {
                // The success message appears only after Salvar returns; on an exception the error
                // is reported and the window stays open for another try.
                _configuracoes.Salvar(cfg);
                Mensagem.Show("Configurações salvas.", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                Mensagem.Erro(null, "Não foi possível salvar as configurações.", ex);
            }

        }
        private void btnFechar_Click(object sender, RoutedEventArgs e)
        {

            Close();
        }
    }
}
