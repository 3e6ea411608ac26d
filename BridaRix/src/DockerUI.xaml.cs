using System;
using System.Windows;
using System.Windows.Controls;
using Corel.Interop.VGCore;
using QuanoLia;

namespace BridaRix
{
    /// <summary>
    /// Interaction logic for DockerUI.xaml
    /// </summary>
    public partial class DockerUI : UserControl
    {
        private const string Modulo = "Modelagem";
        public static Corel.Interop.VGCore.Application CorelApp { get => CorelApplicationProvider.Instance; private set => CorelApplicationProvider.Instance = value; }
        private Corel.Interop.VGCore.Application corelApp;

        public DockerUI(object app)
        {
            // Registered before InitializeComponent, so it applies to the controls the XAML
            // creates.
            BridaRix.OrdemAlfabeticaDosCombos.Registrar();
            try
            {
                InitializeComponent();

                corelApp = app as Corel.Interop.VGCore.Application;
                if (corelApp == null)
                {
                    Mensagem.Show("Erro ao inicializar o BridaRix: não recebi uma instância válida do CorelDRAW.", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Exposed statically so that other views can reach the application without
                // receiving it.
                CorelApp = corelApp;
                MonitorDeArquivosEmUso.Iniciar(corelApp);
                AgendadorDeBackup.Iniciar();

                // licenca: checa em segundo plano (cadência) e, se a licenca mudar
                // depois, reavalia o acesso sem reabrir o docker
                QuanoLia.GerenciadorDeLicenca.RenovarEmSegundoPlanoSeNecessario(Modulo);
                // LicencaMudou can fire after the check has run in the background. AoMudarLicenca
                // re-evaluates access without reopening the docker.
                QuanoLia.GerenciadorDeLicenca.LicencaMudou += AoMudarLicenca;

                if (QuanoLia.GerenciadorDeLicenca.Liberado(Modulo))
                    ContainerAbas.Navigate(new Uri("ModelagemView.xaml", UriKind.Relative), corelApp);
                else
                    MostrarAbaLicenca();
            }
            catch (Exception ex)
            {
                Mensagem.Erro(null, "Não foi possível inicializar o BridaRix.", ex, null, "BridaRix");
            }
        }

        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                Uri navTo = null;
                // SelectionChanged is a routed event. Only events raised by the TabControl itself
                // are handled.
                TabControl tabc = e.Source as TabControl;
                if (tabc != null)
                {
                    TabItem selectedTab = tabc.SelectedItem as TabItem;

                    if (selectedTab != null)
                    {
                        // acesso manual a aba Licenca (adiciona / renova senha)
                        if (selectedTab == AbaLicenca)
                        {
                            // The licence tab is always reachable, even without a licence, so the
                            // user can enter or renew the password.
                            ContainerAbas.Navigate(new QuanoLia.PainelLicenca(Modulo));
                            return;
                        }

                        // foi escolhida outra aba: o eventual aviso automático
                        // de bloqueio (_licencaAbertaPorBloqueio) deixa de valer
                        _licencaAbertaPorBloqueio = false;

                        // sem licenca as abas Modelagem e Config voltam para a aba Licenca
                        string nome = selectedTab.Header.ToString();
                        if ((nome == Modulo || nome == "Config") && !QuanoLia.GerenciadorDeLicenca.Liberado(Modulo))
                        {
                            // Deferred because changing the selection inside the handler of the
                            // same event is not applied reliably. MostrarAbaLicenca runs after it.
                            Dispatcher.BeginInvoke(new Action(MostrarAbaLicenca));
                            return;
                        }

                        if (selectedTab.Header.ToString() == Modulo)
                        {
                            navTo = new Uri("ModelagemView.xaml", UriKind.Relative);
                        }
                        else if (selectedTab.Header.ToString() == "Sobre")
                        {
                            navTo = new Uri("SobreView.xaml", UriKind.Relative);
                        }
                        else if (selectedTab.Header.ToString() == "Ajuda")
                        {
                            navTo = new Uri("AjudaView.xaml", UriKind.Relative);
                        }
                        else if (selectedTab.Header.ToString() == "Config")
                        {
                            navTo = new Uri("ConfigView.xaml", UriKind.Relative);
                        }


                        if (navTo != null)
                        {
                            ContainerAbas.Source = navTo;
                            ContainerAbas.Navigate(ContainerAbas.Source, corelApp);
                        }

                    }

                }
            }
            catch (Exception ex)
            {
                Mensagem.Erro(null, "Não foi possível trocar de aba.", ex, null, "BridaRix");
            }
        }

        // --- licenca ---------------------------------------------------------------

        /// <summary>
        /// Se a aba Licenca foi aberta automaticamente (por bloqueio),
        /// quando a licenca passa a ficar valida vai para a aba da ferramenta. Se a aba
        /// estava aberta de proposito, deixa intacta. Sem licenca nao ha ferramenta
        /// a abrir, entao sempre volta para a Modelagem.
        /// </summary>
        private bool _licencaAbertaPorBloqueio = false;
        private void AoMudarLicenca(object sender, EventArgs e)
        {
            try
            {
                // The event can arrive from the background check. Access to the controls goes
                // through the Dispatcher.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        if (_licencaAbertaPorBloqueio && Abas.SelectedItem == AbaLicenca && QuanoLia.GerenciadorDeLicenca.Liberado(Modulo))
                        {
                            _licencaAbertaPorBloqueio = false;
                            // Index 0 is the Modelagem tab, the first one in the XAML.
                            Abas.SelectedIndex = 0;       // volta para a Modelagem
                        }
                    }
                    catch (Exception) { }
                }));
            }
            catch (Exception) { }
        }

        /// <summary>Abre (ou re-renderiza) a aba Licenca no quadro de conteudo.</summary>
        private void MostrarAbaLicenca()
        {
            try
            {
                // Set before changing the tab. The SelectionChanged handler returns early for the
                // licence tab, so this value is kept.
                _licencaAbertaPorBloqueio = true;
                if (Abas.SelectedItem == AbaLicenca)
                {
                    // When the licence tab is already selected, SelectionChanged does not fire, so
                    // the panel is recreated directly.
                    ContainerAbas.Navigate(new QuanoLia.PainelLicenca(Modulo));
                }
                else
                {
                    Abas.SelectedItem = AbaLicenca;       // dispara SelectionChanged -> navega no Frame
                }
            }
            catch (Exception ex)
            {
                Mensagem.Erro(null, "Não foi possível abrir a aba Licença.", ex, null, "BridaRix");
            }
        }
    }
}
