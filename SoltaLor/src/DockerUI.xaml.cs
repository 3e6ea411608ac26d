using System;
using System.Windows;
using System.Windows.Controls;
using Corel.Interop.VGCore;
using SoltaLor.Helpers;
using SoltaLor.Services;
using SoltaLor.Styles;
using QuanoLia;

namespace SoltaLor
{
    public partial class DockerUI : UserControl
    {
        /// <summary>
        /// Set only by the DockerUI constructor. ConfigView and CadastrosView resolve their view
        /// models from it, so it stays null until a DockerUI gets a valid application. Being
        /// static, each new DockerUI replaces it.
        /// </summary>
        public static Microsoft.Extensions.DependencyInjection.ServiceProvider ServiceProvider { get; private set; }
        private Corel.Interop.VGCore.Application corelApp;
        private StylesController stylesController;
        private const string Modulo = "Orcamento";

        // Indica que a aba "Licença" foi aberta automaticamente pelo bloqueio (licença
        // bloqueada ao abrir o Studio), para poder voltar sozinha ao liberar. Se o cliente
        // trocou de aba manualmente, respeitamos a escolha dele.
        private bool _licencaAbertaPorBloqueio;

        /// <summary>
        /// The host passes the application as object. If it is not a VGCore Application, the panel
        /// stays empty, with no services, theme or first page.
        /// </summary>
        public DockerUI(object app)
        {
            try
            {
                InitializeComponent();
                corelApp = app as Corel.Interop.VGCore.Application;

                if (corelApp == null)
                {
                    DialogManager.ShowError("Erro ao inicializar o DockerUI: não recebi uma instância válida do CorelDRAW.", "IS Studio");
                    // Returning here leaves ServiceProvider and stylesController null;
                    // UserControl_Loaded checks for that.
                    return;
                }

                // Built before any navigation, because the pages opened from here resolve their
                // view models through ServiceProvider.
                ServiceProvider = DependencyInjectionConfig.ConfigureServices(corelApp);
                stylesController = new StylesController(Resources, corelApp);
                stylesController.LoadThemeFromPreference();

                // Licença: confere sem travar a interface.
                GerenciadorDeLicenca.RenovarEmSegundoPlanoSeNecessario(Modulo);

                // Reage à licença mudando (ativação, renovação ou revogação) em tempo real.
                GerenciadorDeLicenca.LicencaMudou += AoMudarLicenca;

                // The handler is subscribed before this check, so a licence change that arrives
                // after it is still handled.
                if (GerenciadorDeLicenca.Liberado(Modulo))
                {
                    // Licenciado: abre o Studio normalmente na aba Principal.
                    ContainerAbas.Navigate(new Uri("Views/PrincipalView.xaml", UriKind.Relative), corelApp);
                }
                else
                {
                    // Sem licença liberada: vai direto para a tela de ativação/compra como
                    // aba inicial. O Dispatcher adia isso até a interface terminar de carregar.
                    Dispatcher.BeginInvoke(new Action(MostrarAbaLicenca));
                }
            }
            catch (Exception ex)
            {
                DialogManager.ShowError($"Erro ao inicializar o DockerUI: {ex.Message}", "IS Studio");
            }
        }

        /// <summary>
        /// Pages are chosen by header text, so these strings must match the TabItem headers in
        /// DockerUI.xaml exactly. The e.Source check ignores selection events that did not come
        /// from a TabControl.
        /// </summary>
        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                Uri targetUri = null;

                if (e.Source is TabControl tabControl && tabControl.SelectedItem is TabItem selectedItem)
                {
                    // A new PainelLicenca is built on every visit. Returning before the flag is
                    // cleared keeps the mark that MostrarAbaLicenca sets before it selects this
                    // tab.
                    if (selectedItem == AbaLicenca)
                    {
                        // Liberado ou não, a tela de licença mostra o estado atual.
                        ContainerAbas.Navigate(new QuanoLia.PainelLicenca(Modulo));
                        return;
                    }

                    // Any other tab the user picks clears the mark, so a later licence change no
                    // longer moves them.
                    _licencaAbertaPorBloqueio = false;

                    string header = selectedItem.Header.ToString();
                    // Only Principal and Config are locked; Ajuda and Sobre open without a
                    // licence. The switch is posted so it runs after this selection change has
                    // finished.
                    if ((header == "Principal" || header == "Config") && !GerenciadorDeLicenca.Liberado(Modulo))
                    {
                        Dispatcher.BeginInvoke(new Action(MostrarAbaLicenca));
                        return;
                    }

                    if (selectedItem.Header.ToString() == "Principal")
                    {
                        targetUri = new Uri("Views/PrincipalView.xaml", UriKind.Relative);
                    }
                    else if (selectedItem.Header.ToString() == "Ajuda")
                    {
                        targetUri = new Uri("Views/AjudaView.xaml", UriKind.Relative);
                    }
                    else if (selectedItem.Header.ToString() == "Sobre")
                    {
                        targetUri = new Uri("Views/SobreView.xaml", UriKind.Relative);
                    }
                    else if (selectedItem.Header.ToString() == "Config")
                    {
                        targetUri = new Uri("Views/ConfigView.xaml", UriKind.Relative);
                    }

                    if (targetUri != null)
                    {
                        // The application is passed as navigation state to the page being opened.
                        ContainerAbas.Source = targetUri;
                        ContainerAbas.Navigate(ContainerAbas.Source, corelApp);
                    }
                }
            }
            catch (Exception ex)
            {
                DialogManager.ShowError($"Erro ao trocar de aba:\n{ex.Message}", "IS Studio");
            }
        }

        /// <summary>
        /// Abre a aba Licença (tela de ativação/compra). Chamado automaticamente quando o
        /// bloqueio aparece — ex.: ao abrir o Studio com a licença bloqueada — para o
        /// cliente já cair em como ativar/liberar, em vez de só descobrir ao clicar em
        /// Principal. Marca para voltar sozinho à aba Principal quando liberar.
        /// </summary>
        private void MostrarAbaLicenca()
        {
            try
            {
                // Set before the tab is selected; the selection-change handler's Licença branch
                // returns without clearing it.
                _licencaAbertaPorBloqueio = true; // voltamos sozinho ao liberar
                if (Abas.SelectedItem == AbaLicenca)
                {
                    // A aba já está selecionada: a troca de aba não acontece, então navega aqui.
                    ContainerAbas.Navigate(new PainelLicenca(Modulo));
                }
                else
                {
                    Abas.SelectedItem = AbaLicenca;
                }
            }
            catch (Exception ex)
            {
                DialogManager.ShowError($"Erro ao abrir a aba Licença:\n{ex.Message}", "IS Studio");
            }
        }

        private void AoMudarLicenca(object sender, EventArgs e)
        {
            try
            {
                // Isto pode rodar de uma thread em segundo plano (o SDK) e mexe na interface:
                // vai para a thread da UI.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // Só devolve o cliente sozinho se foi a própria tela que o abriu no
                        // bloqueio. Se ele escolheu outra aba por conta, fica onde está.
                    if (_licencaAbertaPorBloqueio && Abas.SelectedItem == AbaLicenca && GerenciadorDeLicenca.Liberado(Modulo))
                        {
                            _licencaAbertaPorBloqueio = false;
                            // Index 0 is Principal only while it stays the first TabItem in the
                            // XAML.
                            Abas.SelectedIndex = 0; // volta para a aba Principal
                        }
                    }
                    catch (Exception) { }
                }));
            }
            catch (Exception) { }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Null when the constructor returned early or failed before the theme was set up.
                if (stylesController == null) return;
                // Loaded can fire more than once, for example when the panel is shown again, and
                // the theme is reloaded each time.
                stylesController.LoadThemeFromPreference();
                ContainerAbas.Foreground = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FEFE00")
                );
            }
            catch(Exception ex) 
            {
                DialogManager.ShowError($"Erro ao carregar o tema:\n{ex.Message}", "IS Studio");
            }
        }

    }
}
