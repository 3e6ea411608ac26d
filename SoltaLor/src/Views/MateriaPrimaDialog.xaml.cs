/*
 * A frame control whose inner content is set by callers after construction.
 */
using System.Windows.Controls;

namespace SoltaLor.Views
{
    public partial class MateriaPrimaDialog : UserControl
    {
        public MateriaPrimaDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Replaces whatever the host showed before; it holds one child.
        /// </summary>
        public void SetContent(UserControl content)
        {
            DialogContent.Content = content;
        }
    }
}
