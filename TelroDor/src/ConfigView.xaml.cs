/*
 * Settings tab whose one action opens the nesting configuration dialog. The constructor creates
 * the configuration service only when DockerUI.CorelApp is non-null at that moment. The button
 * handler checks both the app and the service again, so a tab built without a CorelDRAW connection
 * keeps refusing to open the dialog even if the connection appears later.
 */
using BrineZo.Domain;
using TelroDor.Application.Nesting;
using System;
using System.Windows;
using System.Windows.Controls;
using Window = System.Windows.Window;
using Corel.Interop.VGCore;

namespace TelroDor
{
    public partial class ConfigView : UserControl
    {
        private readonly IConfiguracaoDeNestingService _configuracaoDeNestingService;

        public ConfigView()
        {
            try
            {
                InitializeComponent();

                Corel.Interop.VGCore.Application app = DockerUI.CorelApp;
                if (app != null)
                {
                    _configuracaoDeNestingService = new ConfiguracaoDeNestingService();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erro ao inicializar a aba Config:\n" + ex.Message, "IS Montagens", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void btnConfigurarNesting_Click(object sender, RoutedEventArgs e)
        {
            Corel.Interop.VGCore.Application app = DockerUI.CorelApp;
            if (app == null || _configuracaoDeNestingService == null)
            {
                MessageBox.Show("Não foi possível conectar ao CorelDRAW.", "IS Montagens", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            FrmConfiguracoesNesting frm = new FrmConfiguracoesNesting(_configuracaoDeNestingService);
            // The dialog is modal and owned by the window that contains this control, so it stays
            // above that window and blocks it until closed.
            frm.Owner = Window.GetWindow(this);
            frm.ShowDialog();
        }
    }
}
