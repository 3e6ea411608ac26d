using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BridaRix
{
    /// <summary>
    /// Etiqueta de 100 × 70 mm para colar no local do almoxarifado, com um código QR.
    /// </summary>
    public static class EtiquetaDeAlmoxarifado
    {
        // Tamanho da etiqueta: 100 mm de largura por 70 mm de altura.
        public const double LarguraMm = 100;
        public const double AlturaMm = 70;

        /// <summary>
        /// Converts millimetres to WPF device-independent units (1/96 inch): 100 mm -&gt; 377.95,
        /// 70 mm -&gt; 264.57, 3 mm -&gt; 11.34.
        /// </summary>
        private static double Dip(double mm) => mm / 25.4 * 96.0;

        /// <summary>Monta a etiqueta como um elemento WPF de tamanho fixo em milímetros.</summary>
        public static FrameworkElement Montar(DadosDaEtiqueta d)
        {
            // Fixed width and height in DIPs keep the label at 100 × 70 mm both on screen and when
            // printed; the 3 mm padding sits inside the 1.5 border.
            var raiz = new Border
            {
                Width = Dip(LarguraMm),
                Height = Dip(AlturaMm),
                Background = Brushes.White,
                BorderBrush = Brushes.Black,
                BorderThickness = new Thickness(1.5),
                Padding = new Thickness(Dip(3)),
            };

            var grid = new Grid();
            // Star column takes what the QR column leaves; the Auto column sizes to the QR panel
            // (24 mm wide plus the 2 mm left margin).
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // --- Coluna das informações:  [TIPO]  <LOCAL>  título  linhas  quantidades
            var info = new StackPanel();

            // Selo do tipo de local, logo acima do caminho.
            info.Children.Add(new Border
            {
                Background = Brushes.Black,
                Padding = new Thickness(6, 2, 6, 2),
                HorizontalAlignment = HorizontalAlignment.Left,
                Child = new TextBlock
                {
                    Text = d.Tipo ?? "",
                    Foreground = Brushes.White,
                    FontWeight = FontWeights.Bold,
                    FontSize = 11,
                },
            });

            // Empty or whitespace location shows "(sem local)" so the biggest line is never blank;
            // long values are cut with an ellipsis instead of wrapping.
            info.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(d.Local) ? "(sem local)" : d.Local,
                FontSize = 22,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 3, 0, 2),
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            // MaxHeight 34 allows roughly two wrapped lines at size 12; extra text is clipped, not
            // trimmed with an ellipsis.
            info.Children.Add(new TextBlock
            {
                Text = d.Titulo ?? "",
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                MaxHeight = 34,
            });
            // Null Linhas is treated as empty; each line is a single trimmed row, so the panel
            // height grows with the count and may overflow the fixed label height.
            foreach (var l in d.Linhas ?? new List<string>())
            {
                info.Children.Add(new TextBlock
                {
                    Text = l,
                    FontSize = 9.5,
                    Foreground = Brushes.DimGray,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                });
            }

            // --- Quantidades lado a lado (no máximo 12).
            var blocos = new WrapPanel { Margin = new Thickness(0, 3, 0, 0) };
            // Only the first 12 quantities are shown; the rest are silently dropped so the
            // WrapPanel stays inside the label.
            foreach (var q in (d.Quantidades ?? new List<string>()).Take(12))
            {
                blocos.Children.Add(new Border
                {
                    BorderBrush = Brushes.Black,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(3),
                    Padding = new Thickness(4, 0, 4, 0),
                    Margin = new Thickness(0, 0, 3, 3),
                    Child = new TextBlock
                    {
                        Text = q,
                        FontSize = 10.5,
                        FontWeight = FontWeights.SemiBold,
                    },
                });
            }
            info.Children.Add(blocos);

            grid.Children.Add(info);

            // --- Coluna do QR + data.
            var qrPainel = new StackPanel { Margin = new Thickness(Dip(2), 0, 0, 0), VerticalAlignment = VerticalAlignment.Top };
            // No QR is drawn for empty content; the date still appears in column 1.
            if (!string.IsNullOrWhiteSpace(d.Qr))
                qrPainel.Children.Add(Qr(d.Qr, lado: Dip(24)));
            if (d.Miniatura != null)
            {
                // A miniatura do desenho por baixo do QR.
                var mini = DesenhoDaMiniatura.Criar(d.Miniatura, false, Dip(24), Dip(18));
                mini.Margin = new Thickness(0, Dip(1.5), 0, 0);
                qrPainel.Children.Add(mini);
            }
            // Date is the moment the label is built, not a stored date, so reprints carry the
            // print day.
            qrPainel.Children.Add(new TextBlock
            {
                Text = DateTime.Now.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
                FontSize = 8.5,
                Foreground = Brushes.DimGray,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 2, 0, 0),
            });
            Grid.SetColumn(qrPainel, 1);
            grid.Children.Add(qrPainel);

            raiz.Child = grid;
            return raiz;
        }

        /// <summary>Cada módulo preto do QR vira um quadrado de uma única geometria,
        /// com dois módulos de margem branca em volta.</summary>
        private static FrameworkElement Qr(string conteudo, double lado)
        {
            bool[,] m;
            // Any failure from the QR generator yields an empty Border, so the label still builds
            // without a code.
            try { m = Application.CodigoQr.Gerar(conteudo); }
            catch { return new Border(); }

            int n = m.GetLength(0);
            // Two quiet modules on each side: a 21-module symbol becomes 25 cells, and on a 24 mm
            // side each cell is 24/25 ≈ 0.96 mm.
            int c = n + 4;
            double mod = lado / c;

            var todos = new GeometryGroup();
            for (int r = 0; r < n; r++)
            for (int co = 0; co < n; co++)
            {
                // Only dark modules get a rectangle; light ones show the white Canvas background.
                if (!m[r, co]) continue;
                todos.Children.Add(new RectangleGeometry(new Rect(
                    (co + 2) * mod,
                    (r + 2) * mod,
                    mod, mod)));
            }
            // Freezing lets WPF treat the geometry group as immutable, avoiding change tracking on
            // many rectangles.
            todos.Freeze();
            var caminhos = new Canvas { Width = lado, Height = lado, Background = Brushes.White };
            caminhos.Children.Add(new System.Windows.Shapes.Path
            {
                Data = todos,
                Fill = Brushes.Black,
            });
            return caminhos;
        }

        /// <summary>Abre a tela do impresso com as etiquetas e o botão Imprimir.</summary>
        public static void Mostrar(Window dono, IList<DadosDaEtiqueta> etiquetas, bool grande = false)
        {
            // Null or empty list opens no window at all.
            if (etiquetas == null || etiquetas.Count == 0) return;

            var janela = new Window
            {
                Title = $"Etiqueta(s) do almoxarifado - {etiquetas.Count}",
                Owner = dono,
                Icon = dono?.Icon,
                WindowStartupLocation = dono != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
                Width = grande ? 980 : 820,
                Height = grande ? 720 : 560,
                Background = new SolidColorBrush(Color.FromRgb(0xEE, 0xEE, 0xEA)),
                ShowInTaskbar = dono == null,
            };

            var raiz = new DockPanel { Margin = new Thickness(14) };

            // Na tela grande os botões crescem junto.
            double fonteBotao = grande ? 20 : 13;
            var barra = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 12, 0, 0),
            };
            var fechar = new Button { Content = "Fechar", FontSize = fonteBotao, Padding = grande ? new Thickness(22, 10, 22, 10) : new Thickness(16, 4, 16, 4), Margin = new Thickness(8, 0, 0, 0), IsCancel = true };
            var imprimir = new Button { Content = "🖨 Imprimir...", FontSize = fonteBotao, FontWeight = FontWeights.SemiBold, Padding = grande ? new Thickness(22, 10, 22, 10) : new Thickness(16, 4, 16, 4), Margin = new Thickness(8, 0, 0, 0), IsDefault = true };
            fechar.Click += (s, e) => janela.Close();
            // Printing reuses the same list, rebuilding each label, rather than printing the
            // preview elements.
            imprimir.Click += (s, e) => Imprimir(janela, etiquetas);
            barra.Children.Add(fechar);
            barra.Children.Add(imprimir);
            DockPanel.SetDock(barra, Dock.Bottom);
            raiz.Children.Add(barra);

            // As etiquetas lado a lado, rolando se forem muitas.
            var pilha = new WrapPanel();
            foreach (var d in etiquetas)
            {
                // A fresh element per label; the same element cannot be a child of two panels.
                var e = Montar(d);
                e.Margin = new Thickness(0, 0, 14, 14);
                pilha.Children.Add(e);
            }
            raiz.Children.Add(new ScrollViewer { Content = pilha, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

            janela.Content = raiz;
            janela.ShowDialog();
        }

        /// <summary>Manda as etiquetas para a impressora (tamanho fixo de 100 × 70 mm).</summary>
        public static void Imprimir(Window dono, IList<DadosDaEtiqueta> etiquetas)
        {
            try
            {
                var pd = new System.Windows.Controls.PrintDialog();
                // Cancel or close of the print dialog returns without printing anything.
                if (!pd.ShowDialog().GetValueOrDefault()) return;

                // Uma etiqueta por página na impressora.
                foreach (var d in etiquetas)
                {
                    var visual = Montar(d);
                    // O PrintVisual usa o tamanho preferido do elemento; força a área exata.
                    visual.Measure(new Size(visual.Width, visual.Height));
                    visual.Arrange(new Rect(0, 0, visual.Width, visual.Height));
                    visual.UpdateLayout();
                    // Each PrintVisual call is a separate print job, one label per page; the job
                    // name falls back to the title when Local is null.
                    pd.PrintVisual(visual, "Etiqueta do almoxarifado - " + (d.Local ?? d.Titulo));
                }
            }
            catch (Exception ex)
            {
                // Any print failure, including from the dialog, becomes a warning box; labels
                // already sent stay printed.
                MessageBox.Show(dono, "Não foi possível imprimir: " + ex.Message, "Etiqueta do almoxarifado",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // ------------------------------------------------------------------
        // Tipos de local sugeridos para o almoxarifado.
        public static readonly string[] TiposDeLocal = { "Caçamba", "Prateleira", "Caçamba e prateleira" };

        /// <summary>Junta tipo e identificação num valor único.
        /// "Caçamba" + "3" -> "Caçamba 3". Com só o tipo, fica só o tipo ("Prateleira").</summary>
        public static string Local(string tipo, string identificacao)
        {
            var t = (tipo ?? "").Trim();
            var i = (identificacao ?? "").Trim();
            // Final Trim drops the separator when either part is empty: "" + "3" gives "3".
            return (t + " " + i).Trim();
        }

        /// <summary>
        /// Os dois campos do local, pra pôr numa caixinha de diálogo. O tipo é um combo
        /// editável (sugere Caçamba/Prateleira, aceita texto livre); a identificação é a caixa
        /// onde você digita o número. Quem chama decide o título e o que faz com o resultado.
        /// </summary>
        public static StackPanel CamposDeLocal(bool grande, string atual,
            out ComboBox tipo, out TextBox identificacao)
        {
            double fonte = grande ? 20 : 13;

            var pilha = new StackPanel { Orientation = Orientation.Horizontal };
            pilha.Children.Add(new TextBlock
            {
                Text = "Local no almoxarifado:",
                FontSize = fonte,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0),
            });

            tipo = new ComboBox
            {
                ItemsSource = TiposDeLocal,
                IsEditable = true,
                FontSize = fonte,
                Width = grande ? 240 : 170,
            };
            identificacao = new TextBox
            {
                FontSize = fonte,
                Width = grande ? 140 : 90,
                Margin = new Thickness(6, 0, 0, 0),
                VerticalContentAlignment = VerticalAlignment.Center,
                ToolTip = "Número / código da caçamba ou prateleira (ex.: 3, B2)",
            };

            // Quebra o que já está gravado: pega o prefixo que casa com um tipo conhecido
            // (o mais longo primeiro) e o resto vira identificação. "Caçamba 3" -> tipo
            // "Caçamba", identificação "3". "Prateleira B2" -> "Prateleira" / "B2".
            // Valores que não casam com tipo algum caem inteiros no campo do tipo.
            var atualBruto = (atual ?? "").Trim();
            // Longest type first so "Caçamba e prateleira 5" matches the full type, not "Caçamba",
            // leaving "5" as identification.
            var tipoDetectado = TiposDeLocal
                .OrderByDescending(x => x.Length)
                .FirstOrDefault(x => atualBruto.StartsWith(x, StringComparison.OrdinalIgnoreCase));
            if (tipoDetectado != null)
            {
                tipo.Text = tipoDetectado;
                // Prefix match has no word boundary: "Caçamba3" also splits into "Caçamba" / "3".
                identificacao.Text = atualBruto.Substring(tipoDetectado.Length).Trim();
            }
            else if (atualBruto.Length > 0)
            {
                tipo.Text = atualBruto;
            }

            pilha.Children.Add(tipo);
            pilha.Children.Add(identificacao);
            return pilha;
        }
    }
}
