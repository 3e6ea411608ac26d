using Corel.Interop.VGCore;
using QuanoLia;
using System;
using System.Windows;
using System.Windows.Controls;

namespace NorbeTra
{
    public partial class DockerUI : UserControl
    {
        /// <summary>
        /// Module key passed to every GerenciadorDeLicenca call. Renewal, status and the licence
        /// panel all refer to this one module.
        /// </summary>
        private const string Modulo = "Caixas";
        /// <summary>
        /// True only while the licence tab is showing because a protected tab or startup was
        /// blocked.
        /// </summary>
        private bool _licencaAbertaPorBloqueio = false;
        private Corel.Interop.VGCore.Application corelApp;

        public DockerUI(object app)
        {
            try
            {
                InitializeComponent();

                corelApp = app as Corel.Interop.VGCore.Application;
                if (corelApp == null)
                {
                    MessageBox.Show(
                        "Erro ao inicializar o IS Caixas: não recebi uma instância válida do CorelDRAW.",
                        "IS Caixas",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    // Returning here leaves the frame empty, skips the LicencaMudou subscription
                    // and leaves CorelApp unset.
                    return;
                }

                // This static property is only assigned when a valid application was received.
                // Each new docker overwrites it.
                CorelApp = corelApp;

                // Renova a licença em segundo plano se necessário
                GerenciadorDeLicenca.RenovarEmSegundoPlanoSeNecessario(Modulo);

                // Atualiza a aba quando a licença muda
                GerenciadorDeLicenca.LicencaMudou += AoMudarLicenca;

                if (GerenciadorDeLicenca.Liberado(Modulo))
                {
                    ContainerAbas.Navigate(new Uri("CaixaView.xaml", UriKind.Relative), corelApp);
                }
                else
                {
                    // Mostra a tela de licença automaticamente.
                    Dispatcher.BeginInvoke(new Action(MostrarAbaLicenca));
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Erro ao inicializar o IS Caixas:\n" + ex.Message,
                    "IS Caixas",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // Garante que só reagimos aos eventos do TabControl (não de outros controles internos).
                if (e.Source is TabControl tabControl)
                {
                    if (tabControl.SelectedItem is TabItem tab)
                    {
                        // Sempre permite abrir a aba Licença.
                        if (tab == AbaLicenca)
                        {
                            // A new PainelLicenca is built on every visit, so it never reuses
                            // state from an earlier visit.
                            ContainerAbas.Navigate(new PainelLicenca(Modulo));
                            return;
                        }

                        // O usuário trocou de aba manualmente: não bloqueamos mais.
                        _licencaAbertaPorBloqueio = false;

                        // Proteção: sem licença, as abas Caixa e Config são bloqueadas
                        string nomeAba = tab.Header.ToString();
                        // Protection and page mapping both match on header text, so renaming a
                        // header in the XAML silently changes which tabs are locked and which page
                        // they load.
                        bool abaProtegida = nomeAba == "Caixa" || nomeAba == "Config";

                        if (abaProtegida && !GerenciadorDeLicenca.Liberado(Modulo))
                        {
                            // Mostra a tela de licença automaticamente.
                            Dispatcher.BeginInvoke(new Action(MostrarAbaLicenca));
                            // The switch to the licence tab is deferred through the Dispatcher
                            // rather than changing the selection inside this same SelectionChanged
                            // handler.
                            return;
                        }

                        // Determina a view baseada no header da aba
                        Uri? uri = null;
                        if (tab.Header.ToString() == "Caixa")
                        {
                            uri = new Uri("CaixaView.xaml", UriKind.Relative);
                        }
                        else if (tab.Header.ToString() == "Sobre")
                        {
                            uri = new Uri("SobreView.xaml", UriKind.Relative);
                        }
                        else if (tab.Header.ToString() == "Ajuda")
                        {
                            uri = new Uri("AjudaView.xaml", UriKind.Relative);
                        }
                        else if (tab.Header.ToString() == "Config")
                        {
                            uri = new Uri("ConfigView.xaml", UriKind.Relative);
                        }

                        if (uri != null)
                        {
                            ContainerAbas.Source = uri;
                            // corelApp goes along as navigation extra data, so the loaded page can
                            // receive the application instance.
                            ContainerAbas.Navigate(ContainerAbas.Source, corelApp);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Erro ao trocar de aba:\n" + ex.Message,
                    "IS Caixas",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void MostrarAbaLicenca()
        {
            try
            {
                // Mostra a aba Licença de forma controlada.
                // A troca programática do TabControl dispara SelectionChanged automaticamente.
                _licencaAbertaPorBloqueio = true;

                // Setting SelectedItem to the tab already selected raises no SelectionChanged, so
                // the panel has to be loaded directly here.
                if (Abas.SelectedItem == AbaLicenca)
                {
                    ContainerAbas.Navigate(new PainelLicenca(Modulo));
                }
                else
                {
                    // This raises SelectionChanged, which loads PainelLicenca. The flag stays true
                    // because the licence branch returns before it is reset.
                    Abas.SelectedItem = AbaLicenca;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Erro ao abrir a aba Licença:\n" + ex.Message,
                    "IS Caixas",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void AoMudarLicenca(object? sender, EventArgs e)
        {
            try
            {
                // The handler only queues the work on this control's Dispatcher. Selection changes
                // and licence checks then run there.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // Se o usuário abriu a aba Licença automaticamente para ativar/renovar,
                        // assim que a licença for liberada voltamos automaticamente para a primeira aba.
                        if (_licencaAbertaPorBloqueio && Abas.SelectedItem == AbaLicenca && GerenciadorDeLicenca.Liberado(Modulo))
                        {
                            _licencaAbertaPorBloqueio = false;
                            // Clear the flag before changing the index. The selection change
                            // re-enters TabControl_SelectionChanged, and index 0 is the "Caixa"
                            // tab, which now passes the licence check and loads CaixaView.
                            Abas.SelectedIndex = 0;
                        }
                    }
                    catch (Exception)
                    {
                        // Segurança extra: não deve impedir o docker de fechar.
                    }
                }));
            }
            catch (Exception)
            {
                // Segurança extra: não deve impedir o docker de fechar.
            }
        }

        /// <summary>
        /// Static and shared by every DockerUI instance. It stays null if no valid application was
        /// ever received.
        /// </summary>
        public static Corel.Interop.VGCore.Application CorelApp { get; private set; }
    }
}
