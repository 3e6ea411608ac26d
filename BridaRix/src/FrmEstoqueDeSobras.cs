using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BridaRix.Application;
using BridaRix.Domain.Consumo;

namespace BridaRix
{
    /// <summary>
    /// O estoque de sobras da produção: as peças guardadas por faca, material e numeração. Aberta
    /// com um mapa, mostra primeiro só os materiais dele.
    /// </summary>
    public class FrmEstoqueDeSobras : Window
    {
        private readonly PastasDaProducao _producao;
        private readonly HashSet<string> _codigosDoMapa;
        private readonly CheckBox _soDoMapa;
        private readonly DataGrid _grade = new DataGrid { IsReadOnly = true, AutoGenerateColumns = false, Margin = new Thickness(8) };
        private readonly TextBlock _rodape = new TextBlock { Margin = new Thickness(8) };

        public static void Abrir(Window dona, PastasDaProducao producao, MapaDeCorte mapa)
        {
            new FrmEstoqueDeSobras(producao, mapa) { Owner = dona }.ShowDialog();
        }

        private FrmEstoqueDeSobras(PastasDaProducao producao, MapaDeCorte mapa)
        {
            _producao = producao ?? throw new ArgumentNullException(nameof(producao));
            _codigosDoMapa = new HashSet<string>((mapa?.ItensDeCorte() ?? Enumerable.Empty<ItemDoMapa>())
                .Select(i => (i.Codigo ?? "").Trim()).Where(c => c.Length > 0), StringComparer.OrdinalIgnoreCase);
            Title = "Estoque de sobras";
            Width = 820;
            Height = 520;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;

            foreach (var coluna in new[]
            {
                Tuple.Create("Faca", "Faca"), Tuple.Create("Código", "Codigo"), Tuple.Create("Material", "Material"),
                Tuple.Create("Peça", "TipoDePeca"), Tuple.Create("Nº", "Numeracao"), Tuple.Create("Direito", "Direito"),
                Tuple.Create("Esquerdo", "Esquerdo"), Tuple.Create("Local", "Local"), Tuple.Create("Atualizado em", "AtualizadoEm")
            })
                _grade.Columns.Add(new DataGridTextColumn { Header = coluna.Item1, Binding = new System.Windows.Data.Binding(coluna.Item2) });

            _soDoMapa = new CheckBox
            {
                Content = "Só os materiais do mapa " + mapa?.Mapa,
                IsChecked = _codigosDoMapa.Count > 0,
                Visibility = _codigosDoMapa.Count > 0 ? Visibility.Visible : Visibility.Collapsed,
                Margin = new Thickness(8, 8, 8, 0)
            };
            _soDoMapa.Checked += (s, e) => Carregar();
            _soDoMapa.Unchecked += (s, e) => Carregar();

            var fechar = new Button { Content = "Fechar", Padding = new Thickness(10, 4, 10, 4), IsCancel = true, Margin = new Thickness(8) };
            var rodape = new DockPanel();
            DockPanel.SetDock(fechar, Dock.Right);
            rodape.Children.Add(fechar);
            rodape.Children.Add(_rodape);

            var raiz = new DockPanel();
            DockPanel.SetDock(_soDoMapa, Dock.Top);
            DockPanel.SetDock(rodape, Dock.Bottom);
            raiz.Children.Add(_soDoMapa);
            raiz.Children.Add(rodape);
            raiz.Children.Add(_grade);
            Content = raiz;
            Loaded += (s, e) => Carregar();
        }

        private void Carregar()
        {
            try
            {
                var estoque = new EstoqueDeSobrasService(_producao).Ler();
                var filtrar = _soDoMapa.IsChecked == true && _codigosDoMapa.Count > 0;
                var linhas = estoque.Sobras
                    .Where(s => !filtrar || _codigosDoMapa.Contains((s.Codigo ?? "").Trim()))
                    .OrderBy(s => s.Codigo, StringComparer.OrdinalIgnoreCase).ThenBy(s => s.Faca, StringComparer.OrdinalIgnoreCase).ThenBy(s => s.Numeracao)
                    .ToList();
                _grade.ItemsSource = linhas;
                _rodape.Text = linhas.Count + " sobra(s), " + linhas.Sum(l => l.Direito + l.Esquerdo) + " peça(s) no estoque"
                    + (estoque.Usos.Count > 0 ? " · " + estoque.Usos.Sum(u => u.Direito + u.Esquerdo) + " peça(s) reservadas em encaixes" : "") + ".";
            }
            catch (Exception ex)
            {
                Mensagem.Erro(this, "Não foi possível ler o estoque de sobras.", ex);
            }
        }
    }
}
