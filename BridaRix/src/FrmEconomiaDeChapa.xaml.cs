/*
 * Reads a sheet-saving summary from the given system folder through EconomiaDeChapaService and
 * fills the window's labels for the current month and the running total. It then draws one row per
 * month, each with a bar scaled against the month with the most m². Carregar runs once, from the
 * constructor, after the XAML controls exist. The save button renders the root panel, at its
 * current on-screen size, into a PNG file.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BridaRix.Domain.Consumo;

namespace BridaRix
{
    /// <summary>
    /// Tela "Economia de chapa": soma quanto de chapa o medidor economizou frente ao
    /// consumo que o PCP lançava, mostrando o acumulado e o detalhamento por mês.
    /// </summary>
    public partial class FrmEconomiaDeChapa : Window
    {
        /// <summary>
        /// A fixed pt-BR culture keeps number and month text the same on any machine; "N1" gives
        /// one decimal with pt-BR separators, so 1234.5 becomes "1.234,5".
        /// </summary>
        private static readonly CultureInfo PtBr = new CultureInfo("pt-BR");
        /// <summary>
        /// Bar width in DIPs for the month with the largest m²; every other month's bar is
        /// proportional to it.
        /// </summary>
        private const double LarguraMaximaDaBarra = 230.0;

        public FrmEconomiaDeChapa(string pastaDoSistema)
        {
            InitializeComponent();
            // Must come after InitializeComponent, because Carregar writes to the named controls.
            Carregar(pastaDoSistema);
        }

        private void Carregar(string pastaDoSistema)
        {
            ResumoDeEconomia r;
            try
            {
                r = new EconomiaDeChapaService().Resumo(pastaDoSistema, null, null);
            }
            catch (Exception)
            {
                // On any read failure only this label changes; the month label and month list keep
                // whatever the XAML defines.
                lblTotal.Text = "Não foi possível ler o registro de economia.";
                return;
            }

            // The month key is built as "yyyy-MM" and compared as plain text with Mes, so the
            // summary's months must use the same format. If no entry matches, doMes is null and
            // the no-production text is shown.
            var mesAtual = DateTime.Now.ToString("yyyy-MM", CultureInfo.InvariantCulture);
            var doMes = r.Meses.FirstOrDefault(m => m.Mes == mesAtual);

            lblMesAtualTitulo.Text = "Este mês (" + FormatarMes(mesAtual) + ")";
            // A month with zero m² is treated the same as a missing month.
            if (doMes != null && doMes.M2 > 0)
            {
                lblMesAtual.Text = Frase(doMes);
            }
            else
            {
                lblMesAtual.Text = "Sem produção registrada neste mês.";
            }

            // The total is shown only when at least one map was counted; otherwise an explanatory
            // message appears.
            if (r.Mapas > 0)
            {
                lblTotal.Text = "Total acumulado: " + Frase(r.EconomiaMl, r.M2, r.FracaoEconomia, r.Mapas);
            }
            else
            {
                lblTotal.Text = "Ainda não há produção registrada. A economia aparece aqui "
                    + "quando a produção gera os arquivos de corte de um mapa.";
            }

            stkMeses.Children.Clear();
            // With no months, maxM2 stays 0, because Max on an empty list would throw.
            double maxM2 = r.Meses.Count > 0 ? r.Meses.Max(m => m.M2) : 0;
            foreach (var m in r.Meses)
                stkMeses.Children.Add(LinhaDoMes(m, maxM2));
        }

        private UIElement LinhaDoMes(ResumoMensal mes, double maxM2)
        {
            var linha = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            linha.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
            linha.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(240) });
            linha.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var rotulo = new TextBlock
            {
                Text = FormatarMes(mes.Mes),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(rotulo, 0);
            linha.Children.Add(rotulo);

            // Example: with maxM2 = 40 and a month of 10 m², the bar is 230 × 0.25 = 57.5. A very
            // small month is raised to at least 2 so it stays visible, and zero m² gives no bar.
            double largura = maxM2 > 0 && mes.M2 > 0
                ? Math.Max(2, LarguraMaximaDaBarra * (mes.M2 / maxM2))
                : 0;
            var barra = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0x5A, 0xA7, 0x3C)),
                Height = 18,
                Width = largura,
                CornerRadius = new CornerRadius(2),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(barra, 1);
            linha.Children.Add(barra);

            var numeros = new TextBlock
            {
                Text = mes.M2.ToString("N1", PtBr) + " m²  ·  " + mes.Mapas.ToString(PtBr) + " mapa(s)",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 0, 0),
            };
            Grid.SetColumn(numeros, 2);
            linha.Children.Add(numeros);

            return linha;
        }

        private static string Frase(ResumoMensal m)
            => Frase(m.EconomiaMl, m.M2, m.FracaoEconomia, m.Mapas);

        /// <summary>
        /// fracao is a fraction and is multiplied by 100 for display, so 0.125 shows as "12,5%".
        /// </summary>
        private static string Frase(double economiaMl, double m2, double fracao, int mapas)
            => m2.ToString("N1", PtBr) + " m²  ·  "
             + economiaMl.ToString("N1", PtBr) + " metros lineares  ·  "
             + (fracao * 100.0).ToString("N1", PtBr) + "% a menos que o PCP  ·  "
             + mapas.ToString(PtBr) + " mapa(s)";

        private void btnSalvarImagem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // ActualWidth and ActualHeight are 0 until layout has run, which the check below
                // catches. Ceiling rounds up so the bitmap does not cut off a partial pixel.
                int larguraPx = (int)Math.Ceiling(raiz.ActualWidth);
                int alturaPx = (int)Math.Ceiling(raiz.ActualHeight);
                if (larguraPx <= 0 || alturaPx <= 0)
                {
                    Mensagem.Show(this,
                        "A janela ainda não terminou de desenhar. Tente de novo.",
                        "Economia de chapa", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var dialogo = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "Salvar o painel como imagem",
                    FileName = "economia-de-chapa-" + DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".png",
                    Filter = "Imagem PNG (*.png)|*.png",
                    DefaultExt = ".png",
                };
                if (dialogo.ShowDialog(this) != true)
                    return;

                // Renderiza o painel a 96 DPI.
                var imagem = new RenderTargetBitmap(larguraPx, alturaPx, 96, 96, PixelFormats.Pbgra32);
                // At 96 DPI one pixel equals one DIP, so a bitmap of ActualWidth × ActualHeight
                // pixels holds the whole panel.
                imagem.Render(raiz);

                var codificador = new PngBitmapEncoder();
                codificador.Frames.Add(BitmapFrame.Create(imagem));
                // File.Create replaces any existing file that has the chosen name.
                using (var arquivo = File.Create(dialogo.FileName))
                    codificador.Save(arquivo);

                Mensagem.Show(this,
                    "Imagem salva em:\n" + dialogo.FileName,
                    "Economia de chapa", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Failures in the dialog, the rendering or the file write all end up here.
                Mensagem.Erro(this, "Não foi possível salvar a imagem.", ex, null, "Economia de chapa");
            }
        }

        private static string FormatarMes(string anoMes)
        {
            // "-01" is appended to make the key a full date. A key that does not parse is returned
            // unchanged.
            if (DateTime.TryParseExact(anoMes + "-01", "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var d))
                return d.ToString("MMM/yyyy", PtBr);
            return anoMes;
        }
    }
}
