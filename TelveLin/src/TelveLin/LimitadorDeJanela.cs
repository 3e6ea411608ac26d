using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace TelveLin
{
    /// <summary>
    /// Mantém as janelas dos add-ins dentro da janela principal do Corel (Win32). Quando a janela do
    /// Corel não é encontrada, a janela fica como está.
    /// </summary>
    public static class LimitadorDeJanela
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int Left, Top, Right, Bottom; }

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool EnableWindow(IntPtr hWnd, [MarshalAs(UnmanagedType.Bool)] bool enable);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool IsWindow(IntPtr hWnd);

        /// <summary>A janela principal do processo (o Corel hospeda os add-ins), ou zero.</summary>
        private static IntPtr JanelaDoCorel()
        {
            try
            {
                IntPtr h = Process.GetCurrentProcess().MainWindowHandle;
                return h != IntPtr.Zero && IsWindow(h) ? h : IntPtr.Zero;
            }
            catch { return IntPtr.Zero; }
        }

        /// <summary>Prende a janela na área da janela do Corel: ao abrir e sempre que ela é movida ou redimensionada.</summary>
        public static void PrenderNaAreaDoCorel(Window janela)
        {
            if (janela == null) return;
            janela.SourceInitialized += (s, e) => Ajustar(janela);
            janela.LocationChanged += (s, e) => Ajustar(janela);
            janela.SizeChanged += (s, e) => Ajustar(janela);
        }

        /// <summary>
        /// O WPF desabilita as outras janelas do processo enquanto uma janela modal está aberta; a
        /// janela do Corel é habilitada de novo para que o usuário continue a usá-la.
        /// </summary>
        public static void PermitirInteracaoDuranteModal(Window janela)
        {
            if (janela == null) return;
            janela.ContentRendered += (s, e) =>
            {
                IntPtr corel = JanelaDoCorel();
                if (corel != IntPtr.Zero && corel != new WindowInteropHelper(janela).Handle)
                    EnableWindow(corel, true);
            };
        }

        private static bool _ajustando;

        private static void Ajustar(Window janela)
        {
            if (_ajustando) return;
            IntPtr corel = JanelaDoCorel();
            if (corel == IntPtr.Zero || corel == new WindowInteropHelper(janela).Handle) return;
            if (!GetWindowRect(corel, out RECT r)) return;

            // A área do Corel vem em pixels; as posições da janela WPF, em unidades independentes.
            var fonte = PresentationSource.FromVisual(janela);
            Point de = new Point(r.Left, r.Top), ate = new Point(r.Right, r.Bottom);
            if (fonte?.CompositionTarget != null)
            {
                de = fonte.CompositionTarget.TransformFromDevice.Transform(de);
                ate = fonte.CompositionTarget.TransformFromDevice.Transform(ate);
            }

            double largura = double.IsNaN(janela.ActualWidth) || janela.ActualWidth <= 0 ? janela.Width : janela.ActualWidth;
            double altura = double.IsNaN(janela.ActualHeight) || janela.ActualHeight <= 0 ? janela.Height : janela.ActualHeight;
            if (double.IsNaN(largura) || double.IsNaN(altura)) return;

            double esquerda = Math.Max(de.X, Math.Min(janela.Left, ate.X - largura));
            double topo = Math.Max(de.Y, Math.Min(janela.Top, ate.Y - altura));
            if (double.IsNaN(janela.Left) || double.IsNaN(janela.Top)) return;
            if (Math.Abs(esquerda - janela.Left) < 0.5 && Math.Abs(topo - janela.Top) < 0.5) return;

            _ajustando = true;
            try
            {
                janela.Left = esquerda;
                janela.Top = topo;
            }
            finally { _ajustando = false; }
        }
    }
}
