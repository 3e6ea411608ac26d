/*
 * Generic dialog frame: a caller builds a view and passes it to SetContent, which shows it inside
 * the frame's content area.
 */
using System.Windows.Controls;

namespace SoltaLor.Views
{
    public partial class CadastroDialog : UserControl
    {
        public CadastroDialog()
        {
            InitializeComponent();
        }

        public void SetContent(UserControl content)
        {
            DialogContent.Content = content;
        }
    }
}
