/*
 * Builds the WPF element that shows a piece's thumbnail: a white rounded border holding either a
 * hint text or a canvas of vector paths, with an "E" or "D" side letter and a tooltip. Criar fits
 * the thumbnail's box into the requested size and maps every trace point through one projection
 * lambda. It draws contour elements last, with a thicker stroke and a faint fill. EhContorno
 * decides which elements count as contour, and Tinta turns a packed RGB integer into a frozen
 * brush, replacing colors too light to see.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using BridaRix.Application;

namespace BridaRix
{
    /// <summary>
    /// Desenho vetorial da miniatura de uma peça, com a cor de cada elemento; o contorno
    /// aparece sutil, com preenchimento translúcido. O espelhado faz o desenho do lado esquerdo.
    /// </summary>
    public static class DesenhoDaMiniatura
    {
        public static FrameworkElement Criar(MiniaturaDePeca m, bool espelhada, double largura, double altura)
        {
            var borda = new Border
            {
                Width = largura, Height = altura,
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(221, 220, 214)), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6)
            };
            // Caixa is read as x0, y0, x1, y1. With no model, no box, or fewer than four values,
            // the border holds only a hint whose font is a ninth of the height but never below 9.
            if (m == null || m.Caixa == null || m.Caixa.Length < 4)
            {
                borda.Child = new TextBlock
                {
                    Text = "sem miniatura\n(gere os arquivos de corte do modelo)",
                    FontSize = Math.Max(9, altura / 9), Foreground = Brushes.Gray,
                    TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4)
                };
                return borda;
            }

            const double pad = 6;
            // The usable area removes the padding on both sides plus 2 for the 1-pixel border
            // edges. For example, a width of 120 gives avX = 120 - 12 - 2 = 106.
            double avX = largura - 2 * pad - 2, avY = altura - 2 * pad - 2;
            double bx0 = m.Caixa[0], by0 = m.Caixa[1], bx1 = m.Caixa[2], by1 = m.Caixa[3];
            // One uniform scale, taken from the tighter direction, keeps proportions, and the 1e-6
            // floor avoids dividing by zero for a flat box. A 200×100 box in a 106×66 area gives
            // min(0.53, 0.66) = 0.53.
            double escala = Math.Min(avX / Math.Max(1e-6, bx1 - bx0), avY / Math.Max(1e-6, by1 - by0));
            // Centers the scaled box in the leftover space. In the example above, the height used
            // is 53, so originY = 6 + (66 - 53) / 2 = 12.5.
            double originX = pad + (avX - (bx1 - bx0) * escala) / 2.0;
            double originY = pad + (avY - (by1 - by0) * escala) / 2.0;
            // Y invertido: o desenho cresce para cima.
            Func<double, double, Point> tela = (x, y) => new Point(
                originX + (espelhada ? bx1 - x : x - bx0) * escala,
                originY + (by1 - y) * escala);

            // The canvas is 2 smaller so it fits inside the border's 1-pixel edges, and clipping
            // hides anything drawn past them.
            var quadro = new Canvas { Width = largura - 2, Height = altura - 2, ClipToBounds = true };
            // Non-contour elements sort first (key 0), so contours are added last and paint on
            // top. OrderBy is stable, so the order inside each group is kept.
            foreach (MiniaturaDoElemento el in m.Elementos.OrderBy(e => EhContorno(e) ? 1 : 0))
            {
                var g = new StreamGeometry();
                using (StreamGeometryContext ctx = g.Open())
                {
                    // Each trace's P is a flat x,y list, and F is passed as the figure's closed
                    // flag.
                    foreach (MiniaturaDoTraco tr in el.T)
                    {
                        // Fewer than two points cannot form a line, so the trace is skipped. An
                        // odd trailing value is ignored by the loop bound.
                        if (tr.P == null || tr.P.Length < 4) continue;
                        ctx.BeginFigure(tela(tr.P[0], tr.P[1]), false, tr.F);
                        var pts = new List<Point>(tr.P.Length / 2);
                        for (int i = 2; i + 1 < tr.P.Length; i += 2)
                            pts.Add(tela(tr.P[i], tr.P[i + 1]));
                        ctx.PolyLineTo(pts, true, true);
                    }
                }
                g.Freeze();
                quadro.Children.Add(new System.Windows.Shapes.Path
                {
                    Data = g, Stroke = Tinta(el.C), StrokeThickness = EhContorno(el) ? 1.6 : 1.0,
                    StrokeLineJoin = PenLineJoin.Round,
                    Fill = EhContorno(el) ? new SolidColorBrush(Color.FromArgb(18, 0, 0, 0)) : null
                });
            }

            var grade = new Grid();
            grade.Children.Add(quadro);
            // The letter shares the Grid cell with the canvas and overlays it: top-left for the
            // mirrored drawing, top-right otherwise.
            grade.Children.Add(new TextBlock
            {
                Text = espelhada ? "E" : "D", FontSize = Math.Max(10, altura / 8),
                FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromRgb(184, 110, 0)),
                Margin = new Thickness(5, 2, 5, 2),
                HorizontalAlignment = espelhada ? HorizontalAlignment.Left : HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top
            });
            borda.Child = grade;
            borda.ToolTip = $"{m.Tipo} {m.Numeracao} ({m.Nome})" + (espelhada ? " - espelhada (esquerdo)" : " - como desenhada (direito)");
            return borda;
        }

        private static bool EhContorno(MiniaturaDoElemento e)
        {
            // A null name counts as empty, and the match ignores surrounding spaces and case, so "
            // contorno " qualifies.
            return string.Equals((e.E ?? "").Trim(), "Contorno", StringComparison.OrdinalIgnoreCase);
        }

        private static Brush Tinta(int rgb)
        {
            byte r = (byte)((rgb >> 16) & 255), g = (byte)((rgb >> 8) & 255), b = (byte)(rgb & 255);
            // This is perceived brightness with 0-255 weights, and anything above 200 becomes grey
            // 128. For example, yellow 0xFFFF00 gives 76.2 + 149.7 = 225.9, so it is greyed.
            if (0.299 * r + 0.587 * g + 0.114 * b > 200) { r = g = b = 128; }  // camada em branco some na tela; força uma cor legível
            var c = new SolidColorBrush(Color.FromRgb(r, g, b)); c.Freeze(); return c;
        }
    }
}
