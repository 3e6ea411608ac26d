/*
 * Builds the Help tab. On creation it enables, disables or hides its buttons according to what
 * LinksDeAjuda reports as available. Each click handler passes a link to LinksDeAjuda along with
 * the window that hosts the tab. Errors during construction are reported through Mensagem.Erro
 * instead of propagating, and a failure while collecting diagnostics is shown as a warning box.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace BridaRix
{
    // Aba Ajuda da janela principal: manual, vídeos, suporte, diagnóstico.
    // Os links saem vazios enquanto ninguém preenche LinksDeAjuda, e o botão
    // some sozinho — ninguém ganha botão que leva a tela errada.
    public partial class AjudaView : UserControl
    {
        public AjudaView()
        {
            try
            {
                InitializeComponent();
                // Must run after InitializeComponent because it reads the named controls; if
                // either call throws, the catch reports it.
                AjustarDisponibilidade();
            }
            catch (Exception ex)
            {
                Mensagem.Erro(null, "Não foi possível inicializar a aba Ajuda.", ex, null, "BridaRix");
            }
        }

        private void AjustarDisponibilidade()
        {
            btnManual.IsEnabled = LinksDeAjuda.ManualDisponivel;
            btnVideos.IsEnabled = LinksDeAjuda.Existe(LinksDeAjuda.Videos);

            // The notice label is only ever made visible here. For example, manual present and
            // videos absent gives "Vídeos tutoriais em breve."
            if (!btnManual.IsEnabled || !btnVideos.IsEnabled)
            {
                lblEmBreve.Visibility = Visibility.Visible;
                lblEmBreve.Text = !btnManual.IsEnabled && !btnVideos.IsEnabled
                    ? "Manual e vídeos tutoriais em breve."
                    : (!btnManual.IsEnabled ? "Manual em breve." : "Vídeos tutoriais em breve.");
            }

            // Support is collapsed rather than disabled, so without a support link it takes no
            // room.
            btnSuporte.Visibility = LinksDeAjuda.Existe(LinksDeAjuda.Suporte)
                ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Resolved on each access, so handlers get the window hosting the tab at click time;
        /// GetWindow gives null when the control is not inside a window.
        /// </summary>
        private Window Dono => Window.GetWindow(this);

        private void btnManual_Click(object sender, RoutedEventArgs e)
        {
            LinksDeAjuda.AbrirManual(null, Dono);
        }

        private void btnVideos_Click(object sender, RoutedEventArgs e)
        {
            LinksDeAjuda.Abrir(LinksDeAjuda.Videos, Dono);
        }

        private void btnSuporte_Click(object sender, RoutedEventArgs e)
        {
            LinksDeAjuda.Abrir(LinksDeAjuda.Suporte, Dono);
        }

        private void LinkPagina_Click(object sender, RoutedEventArgs e)
        {
            // A fixed address rather than a LinksDeAjuda field, so AjustarDisponibilidade never
            // checks or hides it.
            LinksDeAjuda.Abrir("https://estudio-ferramentas.example/automacoes/modelagem", Dono);
        }

        private void btnDiagnostico_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ColetaDeDiagnostico.Coletar(Dono, null);
            }
            catch (Exception ex)
            {
                CaixaDeMensagem.Show(Dono, "Não foi possível gerar o diagnóstico:\n" + ex.Message,
                    "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
