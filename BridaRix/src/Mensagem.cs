using System;
using System.Windows;
using System.Windows.Controls;

namespace BridaRix
{
    /// <summary>Janela de mensagens PRÓPRIA do add-in - substitui o MsgBox/MessageBox do Windows.
    /// Janela modal filha do Corel (ou da janela dona), com o que aconteceu, o que fazer e o detalhe técnico.</summary>
    internal static class Mensagem
    {
        private const string TituloPadrao = "BridaRix";

        /// <summary>Mensagem comum - recado, confirmação, escolha de Sim/Não.</summary>
        public static MessageBoxResult Show(Window dono, string texto, string titulo = TituloPadrao,
            MessageBoxButton botoes = MessageBoxButton.OK, MessageBoxImage icone = MessageBoxImage.None)
        {
            return Mostrar(dono, texto, titulo, botoes, icone, null, null, false);
        }

        /// <summary>Mesma coisa, para quem não tem a janela no código: pai = janela principal do Corel.</summary>
        public static MessageBoxResult Show(string texto, string titulo = TituloPadrao,
            MessageBoxButton botoes = MessageBoxButton.OK, MessageBoxImage icone = MessageBoxImage.None)
        {
            return Mostrar(null, texto, titulo, botoes, icone, null, null, false);
        }

        /// <summary>Com resultado padrão.</summary>
        public static MessageBoxResult Show(Window dono, string texto, string titulo, MessageBoxButton botoes, MessageBoxImage icone, MessageBoxResult resultadoPadrao)
        {
            return Mostrar(dono, texto, titulo, botoes, icone, null, null, false, resultadoPadrao);
        }

        public static MessageBoxResult Show(string texto, string titulo, MessageBoxButton botoes, MessageBoxImage icone, MessageBoxResult resultadoPadrao)
        {
            return Mostrar(null, texto, titulo, botoes, icone, null, null, false, resultadoPadrao);
        }

        /// <summary>Erro do add-in - o que aconteceu, o que fazer e o detalhe técnico - com o botão de gerar o diagnóstico para o suporte.</summary>
        public static void Erro(Window dono, string oQueAconteceu, Exception ex = null, string oQueFazer = null, string titulo = TituloPadrao)
        {
            string detalhes = ex == null ? null : ex.GetType().Name + ": " + ex.Message;
            if (string.IsNullOrWhiteSpace(oQueFazer))
            {
                oQueFazer = "Tente de novo. Se continuar, clique em \"Gerar diagnóstico\" e envie o arquivo ao suporte.";
            }
            Mostrar(dono, oQueAconteceu, titulo, MessageBoxButton.OK, MessageBoxImage.Exclamation, oQueFazer, detalhes, true);
        }

        /// <summary>Aviso de canto, SEM BOTÃO: aparece embaixo à direita, some sozinho e fecha com um clique.
        /// Para mensagens de status que NÃO podem travar o trabalho. Nunca rouba o foco; fora da thread da interface, aviso comum.</summary>
        public static void Notificar(Window dono, string texto, int milissegundos = 3200)
        {
            try
            {
                if (!NaThreadDaInterface())
                {
                    // Off the UI thread a borderless window cannot be built, so the text goes
                    // through the regular message path, which itself falls back to the Windows
                    // MessageBox.
                    Show(dono, texto, TituloPadrao, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }
                System.Windows.Media.Brush fundo = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(31, 35, 40));
                System.Windows.Media.Brush verde = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(46, 125, 50));
                var corpo = new Border
                {
                    Background = fundo, CornerRadius = new CornerRadius(6), Padding = new Thickness(14, 10, 16, 10),
                    Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 12, ShadowDepth = 2, Opacity = 0.25 },
                    Margin = new Thickness(10),
                    Child = new StackPanel
                    {
                        Orientation = System.Windows.Controls.Orientation.Horizontal,
                        Children =
                        {
                            new Border
                            {
                                Width = 20, Height = 20, CornerRadius = new CornerRadius(10), Background = verde,
                                Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center,
                                Child = new TextBlock { Text = "\uE73E", FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"), FontSize = 11,
                                    Foreground = System.Windows.Media.Brushes.White, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
                            },
                            new TextBlock { Text = texto ?? "", Foreground = System.Windows.Media.Brushes.White, FontSize = 12.5, MaxWidth = 380, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center }
                        }
                    }
                };
                // ShowActivated false keeps the keyboard focus where the user was working; Topmost
                // false keeps it from covering other programs.
                var aviso = new Window
                {
                    WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = System.Windows.Media.Brushes.Transparent,
                    ShowInTaskbar = false, ShowActivated = false, Topmost = false, ResizeMode = ResizeMode.NoResize, SizeToContent = SizeToContent.WidthAndHeight,
                    WindowStartupLocation = WindowStartupLocation.Manual, Content = corpo
                };
                aviso.MouseLeftButtonUp += (s, e) => aviso.Close(); // clicou, fechou
                nint janelaCorel = NavegadorDeJanelas.JanelaPrincipalDoCorel();
                // A visible WPF owner wins; otherwise the Corel main window is set as the native
                // owner so the notice stays with it; with neither, it has no owner.
                if (dono != null && dono.IsVisible) { aviso.Owner = dono; }
                else if (janelaCorel != IntPtr.Zero) { new System.Windows.Interop.WindowInteropHelper(aviso).Owner = janelaCorel; }
                // Placement waits for Loaded because ActualWidth and ActualHeight are only known
                // after SizeToContent has measured the content.
                aviso.Loaded += (s, e) =>
                {
                    System.Windows.Rect area = System.Windows.SystemParameters.WorkArea;
                    // Only a normal-state owner is used as the area; when maximized or minimized
                    // the screen work area is used instead.
                    if (dono != null && dono.IsVisible && dono.WindowState == WindowState.Normal)
                    {
                        area = new System.Windows.Rect(dono.Left, dono.Top, dono.ActualWidth, dono.ActualHeight);
                    }
                    aviso.Left = area.Right - aviso.ActualWidth - 12;
                    // The 40 pixels lift the notice off the bottom edge; the right margin is 12.
                    aviso.Top = area.Bottom - aviso.ActualHeight - 40;
                };
                // Durations under 1200 ms are raised to 1200, so a zero or negative value still
                // shows the notice briefly.
                var relogio = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(Math.Max(1200, milissegundos)) };
                // Close may throw if the user already closed it by clicking; that is ignored.
                relogio.Tick += (s, e) => { relogio.Stop(); try { aviso.Close(); } catch (Exception) { } };
                // Stops the timer when closed by a click so it does not fire on a closed window.
                aviso.Closed += (s, e) => relogio.Stop();
                aviso.Show();
                relogio.Start();
            }
            catch (Exception)
            {
                // O aviso de canto NUNCA pode estragar o trabalho.
            }
        }

        /// <summary>
        /// Every Show and Erro overload lands here; the custom dialog is tried first, then the
        /// Windows MessageBox.
        /// </summary>
        private static MessageBoxResult Mostrar(Window dono, string texto, string titulo, MessageBoxButton botoes, MessageBoxImage icone,
                                               string oQueFazer, string detalhes, bool oferecerDiagnostico,
                                               MessageBoxResult resultadoPadrao = MessageBoxResult.None)
        {
            if (NaThreadDaInterface())
            {
                try
                {
                    var janela = new FrmMensagem();
                    janela.Montar(texto, titulo, botoes, icone, oQueFazer, detalhes, oferecerDiagnostico, resultadoPadrao);
                    // Com dono visível, a caixa se centraliza sobre ele; sem dono, fica sobre a janela do Corel.
                    if (dono != null && dono.IsVisible)
                    {
                        janela.Owner = dono;
                        janela.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    }
                    else
                    {
                        // Without a visible owner the dialog is attached to the Corel window
                        // handle, which may be zero if it was not found.
                        janela.DefinirDonoNativo(NavegadorDeJanelas.JanelaPrincipalDoCorel());
                    }
                    // Returns the button the dialog recorded after it closes.
                    janela.ShowDialog();
                    return janela.Resultado;
                }
                catch (Exception) // a janela da Mensagem NUNCA pode impedir o aviso - cai no caminho do Windows
                {
                }
            }

            // Fora da thread da interface, ou se a janela própria falhou: a mensagem sai pelo MessageBox do Windows, com tudo em texto.
            string texto2 = texto ?? "";
            if (!string.IsNullOrWhiteSpace(oQueFazer)) texto2 = texto2 + "\n\n" + oQueFazer;
            if (!string.IsNullOrWhiteSpace(detalhes)) texto2 = texto2 + "\n\nDetalhes: " + detalhes;
            // A null owner, or one owned by another thread, uses the overload without owner; an owner is passed even if hidden.
            return dono == null || !dono.CheckAccess()
                ? MessageBox.Show(texto2, titulo, botoes, icone, resultadoPadrao)
                : MessageBox.Show(dono, texto2, titulo, botoes, icone, resultadoPadrao);
        }

        private static bool NaThreadDaInterface()
        {
            // Both checks are needed: an STA thread with no Dispatcher still cannot show WPF
            // windows.
            return System.Threading.Thread.CurrentThread.GetApartmentState() == System.Threading.ApartmentState.STA
                   && System.Windows.Threading.Dispatcher.FromThread(System.Threading.Thread.CurrentThread) != null;
        }
    }
}
