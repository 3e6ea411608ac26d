/*
 * Shows one message dialog and records which answer closed it. The caller first calls Montar,
 * which fills the text, shows the "what to do" line, the details expander and the diagnostic
 * button only when they have content, then paints the icon and creates the buttons;
 * DefinirDonoNativo can also be called before the window is shown. Every way of closing the window
 * writes _resultado before Close runs: a button click, Escape, or the title-bar close, which keeps
 * the value set in CriarBotoes. The caller reads Resultado once the window has closed.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace BridaRix
{
    /// <summary>
    /// Janela das mensagens do app: aviso, confirmação e erro, com o que fazer, detalhes técnicos e o
    /// botão de diagnóstico. Centrada no dono quando há um, centrada na tela quando não há.
    /// </summary>
    public partial class FrmMensagem : Window
    {
        /// <summary>
        /// Answer read through Resultado; CriarBotoes starts it at the close answer, so closing
        /// from the title bar also returns something meaningful.
        /// </summary>
        private MessageBoxResult _resultado = MessageBoxResult.None;
        /// <summary>
        /// Answer used by Escape and by closing without a button: Cancel, No, or OK when OK is the
        /// only button.
        /// </summary>
        private MessageBoxResult _resultadoAoFechar = MessageBoxResult.None;
        /// <summary>
        /// Must be set before CriarBotoes runs, because Botao reads it while building each button;
        /// Montar sets it first.
        /// </summary>
        private MessageBoxResult _resultadoPadrao = MessageBoxResult.None;

        public FrmMensagem()
        {
            InitializeComponent();
            PreviewKeyDown += (s, e) =>
            {
                // Escape is caught in PreviewKeyDown so it is handled before any focused control
                // receives it.
                if (e.Key == Key.Escape) { e.Handled = true; _resultado = _resultadoAoFechar; Close(); }
            };
        }

        internal MessageBoxResult Resultado => _resultado;

        internal void Montar(string texto, string titulo, MessageBoxButton botoes, MessageBoxImage icone,
            string oQueFazer = null, string detalhes = null, bool oferecerDiagnostico = false,
            MessageBoxResult resultadoPadrao = MessageBoxResult.None)
        {
            _resultadoPadrao = resultadoPadrao;
            Title = string.IsNullOrWhiteSpace(titulo) ? "BridaRix" : titulo;
            txtTexto.Text = texto ?? "";

            if (!string.IsNullOrWhiteSpace(oQueFazer))
            {
                lblOQueFazer.Text = oQueFazer;
                lblOQueFazer.Visibility = Visibility.Visible;
            }

            if (!string.IsNullOrWhiteSpace(detalhes))
            {
                txtDetalhes.Text = detalhes;
                expDetalhes.Visibility = Visibility.Visible;
            }

            // Erro oferece o pacote de diagnóstico; pergunta e informação, só quando pedido.
            btnDiagnostico.Visibility = oferecerDiagnostico || icone == MessageBoxImage.Hand
                ? Visibility.Visible : Visibility.Collapsed;

            PintarIcone(icone);
            // Buttons come after the icon, and after _resultadoPadrao has been set.
            CriarBotoes(botoes);
        }

        private void PintarIcone(MessageBoxImage icone)
        {
            // Um glifo e um par de cores (texto e fundo) para cada tipo de mensagem.
            string glifo;
            string chaveTexto;
            string chaveFundo;
            // Hand, Exclamation and Question each get their own glyph and brushes. Every other
            // value, such as Information, falls to the default case.
            switch (icone)
            {
                case MessageBoxImage.Hand:
                    glifo = "\uEA39"; chaveTexto = "IsEstadoErroTexto"; chaveFundo = "IsEstadoErroFundo"; break;
                case MessageBoxImage.Exclamation:
                    glifo = "\uE7BA"; chaveTexto = "IsEstadoAvisoTexto"; chaveFundo = "IsEstadoAvisoFundo"; break;
                case MessageBoxImage.Question:
                    glifo = "\uE9CE"; chaveTexto = "IsAcento"; chaveFundo = "IsAcentoClaro"; break;
                case MessageBoxImage.None:
                    // With no icon, the circle is collapsed and the glyph and colors are left
                    // untouched.
                    circuloIcone.Visibility = Visibility.Collapsed; return;
                default:
                    glifo = "\uE946"; chaveTexto = "IsAcento"; chaveFundo = "IsAcentoClaro"; break;
            }

            txtIcone.Text = glifo;
            // When the theme has no such resource, the fallback is black text on a transparent
            // circle.
            txtIcone.Foreground = TryFindResource(chaveTexto) as Brush ?? Brushes.Black;
            circuloIcone.Background = TryFindResource(chaveFundo) as Brush ?? Brushes.Transparent;
        }

        private void CriarBotoes(MessageBoxButton botoes)
        {
            switch (botoes)
            {
                case MessageBoxButton.OKCancel:
                    Botao("OK", MessageBoxResult.OK, true, false);
                    Botao("Cancelar", MessageBoxResult.Cancel, false, true);
                    _resultadoAoFechar = MessageBoxResult.Cancel;
                    break;
                case MessageBoxButton.YesNo:
                    Botao("Sim", MessageBoxResult.Yes, true, false);
                    Botao("Não", MessageBoxResult.No, false, true);
                    _resultadoAoFechar = MessageBoxResult.No;
                    break;
                case MessageBoxButton.YesNoCancel:
                    Botao("Sim", MessageBoxResult.Yes, true, false);
                    Botao("Não", MessageBoxResult.No, false, false);
                    Botao("Cancelar", MessageBoxResult.Cancel, false, true);
                    _resultadoAoFechar = MessageBoxResult.Cancel;
                    break;
                default:
                    Botao("OK", MessageBoxResult.OK, true, true);
                    _resultadoAoFechar = MessageBoxResult.OK;
                    break;
            }
            // Repeats the close answer in _resultado, so a window closed without any choice still
            // reports it.
            _resultado = _resultadoAoFechar;
        }

        private void Botao(string texto, MessageBoxResult resultado, bool principal, bool cancelar)
        {
            // Quando quem chama indica a resposta padrão, só o botão dela fica como principal;
            // sem indicação, vale o primeiro botão.
            if (_resultadoPadrao != MessageBoxResult.None)
                principal = resultado == _resultadoPadrao;

            var botao = new System.Windows.Controls.Button
            {
                Content = texto,
                IsDefault = principal,
                Style = TryFindResource(principal ? "BotaoPrincipalDaMensagem" : "BotaoDaMensagem") as Style
            };
            botao.Click += (s, e) => { _resultado = resultado; Close(); };
            pnlBotoes.Children.Add(botao);
            // Focus is deferred to Loaded; if it were set earlier, the focus would be lost when
            // the window opens.
            if (principal) Loaded += (s, e) => botao.Focus();
        }

        private void btnDiagnostico_Click(object sender, RoutedEventArgs e)
        {
            // Any failure in the collection is swallowed, so the dialog stays open and usable.
            try { ColetaDeDiagnostico.Coletar(this, null); } catch (Exception) { }
        }

        internal void DefinirDonoNativo(IntPtr dono)
        {
            if (dono == IntPtr.Zero) { WindowStartupLocation = WindowStartupLocation.CenterScreen; return; }
            // Owner is set through the native handle, which covers owners that are not WPF
            // windows; a zero handle centers the window on the screen.
            new WindowInteropHelper(this).Owner = dono;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
    }
}
