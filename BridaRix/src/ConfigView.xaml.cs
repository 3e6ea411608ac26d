/*
 * Hosts the Config tab, whose buttons open configuration windows through
 * NavegadorDeJanelas.AbrirRaiz, each given a lambda that builds the window. The element and naming
 * services are created only if DockerUI.CorelApp is non-null when the control is constructed.
 * Otherwise they stay null, and the handlers that need them show a connection error instead of
 * opening a window. The working-directory service exists from field initialization, so the
 * projects, cutting-speed and data/backup windows open without any CorelDRAW check.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using BridaRix.Application.Interfaces;

namespace BridaRix
{
    public partial class ConfigView : UserControl
    {
        /// <summary>
        /// Field initializers run before the constructor body, so this service exists even if
        /// InitializeComponent or the app lookup below throws.
        /// </summary>
        private readonly IDiretorioDeTrabalhoService _diretorioDeTrabalhoService = new DiretorioDeTrabalhoService();
        private readonly IConfiguracoesDeElementosService _configuracoesDeElementosService;
        private readonly IConfiguracoesDeNomeacaoService _configuracoesDeNomeacaoService;

        public ConfigView()
        {
            try
            {
                InitializeComponent();
                var app = DockerUI.CorelApp;
                // If CorelDRAW is not available at construction, both services remain null for the
                // lifetime of this control; later clicks cannot recover them.
                if (app != null)
                {
                    _configuracoesDeElementosService = new ConfiguracoesDeElementosService();
                    _configuracoesDeNomeacaoService = new ConfiguracoesDeNomeacaoService();
                }
            }
            catch (Exception ex)
            {
                // The exception is reported, not rethrown, so the tab still loads, with whatever
                // state was set before the failure.
                Mensagem.Erro(null, "Não foi possível inicializar a aba Config.", ex, null, "BridaRix");
            }
        }

        private void btnConfigurarElementos_Click(object sender, RoutedEventArgs e)
        {
            var app = DockerUI.CorelApp;
            // The app is read again at click time, so a connection lost after construction is also
            // caught here.
            if (app == null || _configuracoesDeElementosService == null)
            {
                Mensagem.Show("Não foi possível conectar ao CorelDRAW.", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // The lambda defers window construction and captures the app value checked just above.
            NavegadorDeJanelas.AbrirRaiz(() => new FrmConfiguracoesElementos(app, _configuracoesDeElementosService), null, "Configurar Elementos");
        }

        private void btnConfigurarNomeacao_Click(object sender, RoutedEventArgs e)
        {
            // Only the service is checked, because the naming window is built without the app.
            if (_configuracoesDeNomeacaoService == null)
            {
                Mensagem.Show("Não foi possível conectar ao CorelDRAW.", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            NavegadorDeJanelas.AbrirRaiz(() => new FrmConfiguracoesNomeacao(_configuracoesDeNomeacaoService), null, "Configurar Nomeação");
        }

        private void btnConfigurarMarcacao_Click(object sender, RoutedEventArgs e)
        {
            var app = DockerUI.CorelApp;
            if (app == null || _configuracoesDeNomeacaoService == null)
            {
                Mensagem.Show("Não foi possível conectar ao CorelDRAW.", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            NavegadorDeJanelas.AbrirRaiz(() => new FrmConfiguracoesMarcacao(app, _configuracoesDeNomeacaoService), null, "Configurações Globais");
        }

        private void btnConfigurarProjetos_Click(object sender, RoutedEventArgs e)
        {
            NavegadorDeJanelas.AbrirRaiz(() => new FrmConfiguracoesProjetos(_diretorioDeTrabalhoService), null, "Configurar Projetos");
        }

        private void btnVelocidadesDeCorte_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                NavegadorDeJanelas.AbrirRaiz(() => new FrmVelocidadesDeCorte(_diretorioDeTrabalhoService), null, "Velocidades de Corte");
            }
            catch (Exception ex)
            {
                // GetWindow(this) gives the dialog the window that hosts this control as its
                // owner.
                CaixaDeMensagem.Show(
                    System.Windows.Window.GetWindow(this),
                    "Erro ao abrir Velocidades de Corte:\n" + ex.Message,
                    "BridaRix",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void btnDadosEBackup_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                NavegadorDeJanelas.AbrirRaiz(() => new FrmGerenciaDeDados(_diretorioDeTrabalhoService), null, "Dados e Backup");
            }
            catch (Exception ex)
            {
                CaixaDeMensagem.Show(
                    System.Windows.Window.GetWindow(this),
                    "Erro ao abrir Dados e Backup:\n" + ex.Message,
                    "BridaRix",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
    }
}
