/*
 * Loads the equipment screen's XAML markup when constructed.
 */
using System;
using System.Windows.Controls;
using SoltaLor.ViewModels;
using SoltaLor.Helpers;

namespace SoltaLor.Views
{
    public partial class EquipamentoView : UserControl
    {
        public EquipamentoView()
        {
            // A loading failure is caught and shown in an error dialog, so the constructor does
            // not throw.
            try { InitializeComponent(); }
            catch (Exception ex) { DialogManager.ShowError("Erro ao inicializar a tela de Equipamentos:\n" + ex.Message, "IS Studio"); }
        }
    }
}
