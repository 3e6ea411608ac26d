/*
 * About tab that fills its header and footer text from InfoDaVersao when constructed. Errors from
 * InitializeComponent or from filling the text are caught and shown in a message box, so the tab
 * still opens with whatever was set before the failure.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using IS;

namespace TelroDor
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
                MessageBox.Show("Erro ao inicializar a aba Sobre:\n" + ex.Message, "IS Montagens", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void PreencherVersao()
        {
            // Versão e data vêm de IS.InfoDaVersao; dia e mês com dois dígitos, ex.: 16/11/2026.
            txtCabecalho.Text = string.Format("IS Montagens  ·  Versão {0}  ·  {1:00}/{2:00}/{3}",
                InfoDaVersao.Numero, InfoDaVersao.Dia, InfoDaVersao.Mes, InfoDaVersao.Ano);
            // The footer year comes from the version's year, not from the system clock.
            txtRodape.Text = string.Format("© {0} JalraRel. Todos os direitos reservados.", InfoDaVersao.Ano);
        }
    }

    /// <summary>
    /// Holds no state or behaviour; it has only an empty parameterless constructor.
    /// </summary>
    public class SobreViewModel
    {
        public SobreViewModel() { }
    }
}
