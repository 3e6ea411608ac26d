/*
 * Collects the settings for two offset seams from the window's text boxes and sliders and passes
 * them to IOffsetsService.DesenharOffset, together with two colors. Each color button asks the
 * service for a CMYK string and stores it in that seam's field. It then tints itself with the RGB
 * equivalent when the conversion succeeds. The colors live only in these fields, so a seam whose
 * color was never chosen is passed as null.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls; 
using System.Windows.Interop;
using BridaRix.Application.Interfaces; 

namespace BridaRix 
{
    public partial class FrmOffsets : Window
    {
        private readonly IOffsetsService _offsetsService;
        
        /// <summary>
        /// CMYK strings returned by EscolherCor, one per seam; each stays null until its button
        /// gets a non-null result.
        /// </summary>
        private string _corCostura1;
        private string _corCostura2;

        // Construtor Limpo (Recebe a interface via DI)
        public FrmOffsets(IOffsetsService offsetsService)
        {
            InitializeComponent();
            TelveLin.LimitadorDeJanela.PrenderNaAreaDoCorel(this);

            _offsetsService = offsetsService ?? throw new ArgumentNullException(nameof(offsetsService));
        }

        // ====================================================================
        // AÇÕES
        // ====================================================================

        private void btnOffset_Click(object sender, RoutedEventArgs e)
        {
            // The first seam's distance must parse and be greater than zero; otherwise the user is
            // warned and nothing is drawn.
            if (!LerNumero(txtDistancia.Text, out double distancia) || distancia <= 0)
            {
                Mensagem.Show(this, "Informe uma distância válida na Costura 1.", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The return value is ignored on purpose: LerNumero zeroes its output first, so a
            // missing or unreadable radius becomes 0, and negative radii are clamped to 0.
            LerNumero(textRaioFillet.Text, out double raioFillet);
            if (raioFillet < 0) raioFillet = 0;

            double reducao = trackReduce.Value;
            
            // Unlike the first seam, an unreadable second distance does not stop the command; it
            // simply becomes 0.
            if (!LerNumero(txtDistancia1.Text, out double distancia1)) distancia1 = 0;
            LerNumero(txtRaioFillet1.Text, out double raioFillet1);
            if (raioFillet1 < 0) raioFillet1 = 0;

            double reducao1 = trackReduce1.Value;

            // Chama o Service
            _offsetsService.DesenharOffset(distancia, raioFillet, reducao, distancia1, raioFillet1, reducao1, _corCostura1, _corCostura2);
        }

        private void btnCor_Click(object sender, RoutedEventArgs e)
        {
            // EnsureHandle creates the native window handle if it does not exist yet, so the color
            // dialog always gets an owner window.
            IntPtr hwnd = new WindowInteropHelper(this).EnsureHandle();
            string cmyk = _offsetsService.EscolherCor(hwnd.ToInt32());
            
            // A null result leaves the stored color and the button tint as they were.
            if (cmyk != null)
            {
                _corCostura1 = cmyk;
                AtualizarCorDoBotao(btnCor, cmyk);
            }
        }

        private void btnCor2_Click(object sender, RoutedEventArgs e)
        {
            IntPtr hwnd = new WindowInteropHelper(this).EnsureHandle();
            string cmyk = _offsetsService.EscolherCor(hwnd.ToInt32());
            
            if (cmyk != null)
            {
                _corCostura2 = cmyk;
                AtualizarCorDoBotao(btnCor2, cmyk);
            }
        }

        private void AtualizarCorDoBotao(System.Windows.Controls.Button botao, string cmyk)
        {
            // If the CMYK string cannot be converted, the button keeps its current background
            // while the string is still stored.
            if (OffsetsService.TentarConverterCmykParaRgb(cmyk, out byte r, out byte g, out byte b))
                botao.Background = new SolidColorBrush(Color.FromRgb(r, g, b));
        }

        // Auxiliar UI
        private bool LerNumero(string txt, out double valor)
        {
            valor = 0;
            if (string.IsNullOrEmpty(txt)) return false;
            // Commas become dots and parsing uses the invariant culture, so "2,5" and "2.5" both
            // give 2.5 whatever the system locale.
            var cleanText = txt.Replace(",", ".");
            return double.TryParse(cleanText, NumberStyles.Any, CultureInfo.InvariantCulture, out valor);
        }

        private void trackReduce_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The label can still be null if the slider fires during InitializeComponent. The
            // display truncates, so 7.8 shows as 7, while btnOffset_Click sends the unrounded
            // value.
            if (lblDisplayReduce != null)
                lblDisplayReduce.Text = ((int)trackReduce.Value).ToString();
        }

        private void trackReduce1_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (lblDisplayReduce1 != null)
                lblDisplayReduce1.Text = ((int)trackReduce1.Value).ToString();
        }

        private void btnSair_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void btnAjuda_Click(object sender, RoutedEventArgs e)
        {
            AjudaDeContexto.Abrir(this);
        }
    }
}
