using System;
using System.Windows;
using System.Windows.Controls;

namespace NorbeTra
{
  public partial class SobreView : UserControl
  {
    /// <summary>
    /// If InitializeComponent fails, the tab stays empty but the add-in keeps loading.
    /// </summary>
    public SobreView()
    {
      try
      {
        InitializeComponent();
      }
      catch (Exception ex)
      {
        MessageBox.Show("Erro ao inicializar a aba Sobre:\n" + ex.Message, "IS Caixas",
                        MessageBoxButton.OK, MessageBoxImage.Error);
      }
    }
  }

  public class SobreViewModel
  {
    public SobreViewModel()
    {
    }
  }
}
