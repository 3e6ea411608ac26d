/*
 * Loads the client screen's XAML markup when constructed.
 */
using System;
using System.Windows.Controls;
using SoltaLor.ViewModels;
using SoltaLor.Helpers;

namespace SoltaLor.Views
{
    public partial class ClienteView : UserControl
    {
        public ClienteView()
        {
            // A loading failure is caught and shown in an error dialog, so the constructor does
            // not throw.
            try { InitializeComponent(); }
            catch (Exception ex) { DialogManager.ShowError("Erro ao inicializar a tela de Clientes:\n" + ex.Message, "IS Studio"); }
        }
    }
}
