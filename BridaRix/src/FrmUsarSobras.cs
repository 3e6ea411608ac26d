/*
 * Shows a modal dialog of leftover-stock suggestions, grouped by map item, with one row per size.
 * Each row has a checkbox and right and left counters capped at that side's stock. The button
 * handlers only set a captured answer and close the window. After ShowDialog returns, and only if
 * the answer is true, the checkbox and counter values are written back into each SugestaoDeSobra.
 * Any other outcome leaves the suggestions untouched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BridaRix.Domain.Consumo;

namespace BridaRix
{
    /// <summary>
    /// A pergunta de antes de encaixar o mapa: aproveitar as peças do estoque de sobras?
    /// Mostra, por faca, cada número com o estoque de cada lado e quantas usar; as
    /// marcadas saem do encaixe e ficam reservadas para o mapa.
    /// </summary>
    public static class FrmUsarSobras
    {
        /// <returns><c>true</c> = usar as sobras · <c>false</c> = não usar (mapa cheio) ·
        /// <c>null</c> = o operador cancelou.</returns>
        public static bool? Perguntar(Window dono, List<SugestaoDeSobra> sugestoes)
        {
            // The answer starts as null, so closing the window from its title bar, without
            // pressing a button, counts as cancel.
            bool? resposta = null;
            Window janela = Ui.Janela(dono, "Estoque de sobras - usar neste mapa?", grande: false);
            // The width is fixed and the height follows the content up to 640, so a long list
            // grows the window until the scroll viewer's own cap takes over.
            janela.Width = 760; janela.SizeToContent = SizeToContent.Height; janela.MaxHeight = 640;

            var painel = new DockPanel { Margin = new Thickness(16) };
            // The count in the summary is the number of distinct Faca values, not the number of
            // rows.
            var txtResumo = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10),
                Text = $"Há peças no estoque de sobras para {sugestoes.Select(s => s.Item.Faca).Distinct().Count()} faca(s) deste mapa "
                     + "(mesma faca, mesmo material e número). As marcadas saem do encaixe e ficam reservadas "
                     + "para este mapa - quem corta pega no estoque. Ajuste as quantidades se quiser."
            };
            DockPanel.SetDock(txtResumo, Dock.Top); painel.Children.Add(txtResumo);

            var linhas = new StackPanel();
            var contadores = new List<Tuple<SugestaoDeSobra, CheckBox, Contador, Contador>>();
            // Grouping depends on ItemDoMapa equality. Trim only strips spaces at the ends of the
            // header, so an empty code and material leave no trailing blanks, but the separator
            // stays.
            foreach (IGrouping<ItemDoMapa, SugestaoDeSobra> grupo in sugestoes.GroupBy(s => s.Item))
            {
                linhas.Children.Add(new TextBlock
                {
                    Text = (grupo.Key.Faca + "   ·   " + grupo.Key.Codigo + " " + grupo.Key.Material).Trim(),
                    FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 2)
                });
                foreach (SugestaoDeSobra s in grupo.OrderBy(x => x.Numeracao))
                {
                    var linha = new DockPanel { Margin = new Thickness(12, 2, 0, 2) };
                    // The checkbox starts from s.Usar and the counters from UsarDireito and
                    // UsarEsquerdo, so the dialog opens showing the suggested choice.
                    var ck = new CheckBox { IsChecked = s.Usar, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
                    var rotulo = new TextBlock
                    {
                        Text = string.Format("nº {0}  -  estoque {1} · o mapa pede {2}",
                            s.Numeracao, EstoqueDeSobras.Lados(s.EstoqueDireito, s.EstoqueEsquerdo), s.Precisa),
                        VerticalAlignment = VerticalAlignment.Center, MinWidth = 300
                    };
                    // Small counters; Maximo caps each counter at the stock for that side,
                    // so the operator cannot ask for more pieces than exist.
                    var contDir = new Contador("Direito", s.UsarDireito, grande: false)
                    {
                        Maximo = s.EstoqueDireito, Margin = new Thickness(10, 0, 10, 0)
                    };
                    var contEsq = new Contador("Esquerdo", s.UsarEsquerdo, grande: false) { Maximo = s.EstoqueEsquerdo };
                    // DockPanel order matters here: the checkbox docks left, the counters dock
                    // right, and the label, added last, fills the middle.
                    DockPanel.SetDock(ck, Dock.Left); linha.Children.Add(ck);
                    var direita = new StackPanel { Orientation = Orientation.Horizontal };
                    direita.Children.Add(contDir); direita.Children.Add(contEsq);
                    DockPanel.SetDock(direita, Dock.Right); linha.Children.Add(direita);
                    linha.Children.Add(rotulo);
                    linhas.Children.Add(linha);
                    // Each suggestion is kept with its controls so their values can be read back
                    // after the window closes.
                    contadores.Add(Tuple.Create(s, ck, contDir, contEsq));
                }
            }
            var scroll = new ScrollViewer { Content = linhas, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 440 };

            var botoes = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
            botoes.Children.Add(Ui.Botao("Cancelar", grande: false, (o, a) => { resposta = null; janela.Close(); }));
            botoes.Children.Add(Ui.Botao("Não usar o estoque", grande: false, (o, a) => { resposta = false; janela.Close(); }));
            // principal makes this button the default, so pressing Enter means "use the checked
            // ones".
            botoes.Children.Add(Ui.Botao("Usar as marcadas", grande: false, (o, a) => { resposta = true; janela.Close(); }, principal: true));
            // The buttons dock to the bottom before the scroll viewer is added, so the scroll
            // viewer, as the last child, fills the space between the summary and the buttons.
            DockPanel.SetDock(botoes, Dock.Bottom); painel.Children.Add(botoes);

            painel.Children.Add(scroll);
            janela.Content = painel;
            // ShowDialog blocks until a handler or the title bar closes the window, and only then
            // is resposta read.
            janela.ShowDialog();

            if (resposta == true)
            {
                // Marcado mas sem nenhuma peça de lado nenhum: não conta como usado.
                foreach (Tuple<SugestaoDeSobra, CheckBox, Contador, Contador> c in contadores)
                {
                    // Counter values are copied even for unchecked rows, but Usar becomes true
                    // only when the row is checked and the total is above zero. A checked row with
                    // 0 and 0 ends with Usar false.
                    int qtd = c.Item3.Valor + c.Item4.Valor;
                    c.Item1.Usar = c.Item2.IsChecked == true && qtd > 0;
                    c.Item1.UsarDireito = c.Item3.Valor;
                    c.Item1.UsarEsquerdo = c.Item4.Valor;
                }
            }
            return resposta;
        }
    }
}
