/*
 * Code-behind for the About tab. Construction fills the version and footer texts from literal
 * values in code. The license link navigates to a PainelLicenca page through the hosting
 * NavigationService, and the site link opens through LinksDeAjuda. Errors during construction or
 * license navigation are reported with Mensagem.Erro.
 */
using QuanoLia;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace BridaRix
{
    public partial class SobreView : UserControl
    {
        public SobreView()
        {
            try
            {
                InitializeComponent();
                PreencherVersao();
            }
            catch (Exception ex)
            {
                Mensagem.Erro(null, "Não foi possível inicializar a aba Sobre.", ex, null, "BridaRix");
            }
        }

        private void PreencherVersao()
        {
            // The shown values change only when this code is edited; the 00 format pads the two
            // middle fields, so 5 would show as 05.
            txtVersao.Text = string.Format("Versão {0}  ·  {1:00}/{2:00}/{3}", "1.0.4", 16, 11, 2026);
            txtRodape.Text = string.Format("© {0} JalraRel. Todos os direitos reservados.", 2026);
        }

        private void LinkLicenca_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var nav = NavigationService.GetNavigationService(this);
                // Without a NavigationService, for example when the tab is not hosted in a
                // navigation container, the click does nothing.
                if (nav != null)
                    nav.Navigate(new PainelLicenca("Modelagem"));
            }
            catch (Exception ex)
            {
                Mensagem.Erro(null, "Não foi possível abrir a licença.", ex, null, "BridaRix");
            }
        }

        private void LinkSite_Click(object sender, RoutedEventArgs e)
        {
            LinksDeAjuda.Abrir("https://estudio-ferramentas.example", Window.GetWindow(this));
        }
    }
}
