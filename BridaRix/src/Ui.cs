/*
 * Small factories for shared WPF pieces: a styled button in two sizes, a modal window, and a bound
 * text column. Each call returns a new control that the caller places.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BridaRix
{
    /// <summary>Os acabamentos comuns: o botão, a janela modal, a coluna da grade.</summary>
    internal static class Ui
    {
        public static Button Botao(string texto, bool grande, RoutedEventHandler clique, bool principal = false)
        {
            var b = new Button
            {
                Content = texto, Padding = grande ? new Thickness(22, 12, 22, 12) : new Thickness(14, 5, 14, 5),
                FontSize = grande ? 20 : 13, Margin = new Thickness(8, 0, 0, 0), MinWidth = grande ? 150 : 90
            };
            // The main button becomes IsDefault, so pressing Enter clicks it.
            if (principal) { b.FontWeight = FontWeights.SemiBold; b.IsDefault = true; }
            if (clique != null) b.Click += clique;
            return b;
        }

        public static Window Janela(Window dono, string titulo, bool grande)
        {
            return new Window
            {
                Title = titulo, Owner = dono, ShowInTaskbar = dono == null,
                WindowStartupLocation = dono != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
                FontSize = grande ? 18 : 13, Background = Brushes.White, Icon = dono?.Icon
            };
        }

        public static DataGridTextColumn Coluna(string titulo, string caminho, double largura = double.NaN)
        {
            return new DataGridTextColumn
            {
                Header = titulo, Binding = new System.Windows.Data.Binding(caminho),
                Width = double.IsNaN(largura) ? DataGridLength.Auto : new DataGridLength(largura)
            };
        }
    }
}
