using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace BridaRix
{
    /// <summary>
    /// Mantém os <see cref="ComboBox"/> em ordem alfabética pelo texto mostrado.
    ///
    /// O que já tem ordem de propósito fica na frente — «Todos», «Nenhum», «(em branco)» e o que começa
    /// de «&lt;» ou «[» — e os números são comparados pelo valor (L2 antes de L10), não letra a letra.
    ///
    /// Como se liga:
    ///  • <b>Sozinha</b>: todo combo ganha a ordem no momento em que entra na árvore. Os que não têm
    ///    lista ligada (itens escritos no XAML) não são mexidos.
    ///  • <b>Já ordenado</b>: <see cref="Fixar"/> devolve a lista exatamente como a tela a preparou e
    ///    desliga a ordem desse combo.
    /// </summary>
    public static class OrdemAlfabeticaDosCombos
    {
        /// <summary>
        /// Marca um combo cuja lista já vem ordenada de propósito: a ordem alfabética não é aplicada a ele.
        /// O desligamento vale <b>por instância</b>, não para a classe inteira.
        /// </summary>
        public static readonly DependencyProperty OrdemFixaProperty =
            DependencyProperty.RegisterAttached(
                "OrdemFixa", typeof(bool), typeof(OrdemAlfabeticaDosCombos),
                new PropertyMetadata(false));

        public static bool GetOrdemFixa(DependencyObject d) => (bool)d.GetValue(OrdemFixaProperty);
        public static void SetOrdemFixa(DependencyObject d, bool valor) => d.SetValue(OrdemFixaProperty, valor);

        private static bool _registrado;

        private static readonly DependencyPropertyDescriptor FonteDescritor =
            DependencyPropertyDescriptor.FromProperty(ItemsControl.ItemsSourceProperty, typeof(ComboBox));

        private static readonly DependencyProperty LigadaProperty =
            DependencyProperty.RegisterAttached(
                "Ligada", typeof(bool), typeof(OrdemAlfabeticaDosCombos),
                new PropertyMetadata(false));

        public static void Registrar()
        {
            // Registers the class handlers only once; a second registration would run every
            // handler twice per combo.
            if (_registrado) return;
            _registrado = true;

            EventManager.RegisterClassHandler(
                typeof(ComboBox), FrameworkElement.LoadedEvent, new RoutedEventHandler(AoCarregar));
            EventManager.RegisterClassHandler(
                typeof(ComboBox), FrameworkElement.UnloadedEvent, new RoutedEventHandler(AoDescarregar));
        }

        public static void Fixar(ComboBox combo)
        {
            if (combo == null) return;

            SetOrdemFixa(combo, true);

            // Se a ordem já tinha sido aplicada, ela é desfeita: a lista volta a ficar exatamente como veio.
            if (combo.ItemsSource != null &&
                CollectionViewSource.GetDefaultView(combo.ItemsSource) is ListCollectionView visao &&
                visao.CustomSort is ComparadorDeTexto)
                visao.CustomSort = null;
        }

        private static void AoCarregar(object sender, RoutedEventArgs e)
        {
            if (!(sender is ComboBox combo) || GetOrdemFixa(combo)) return;

            // The attached flag keeps one ItemsSource listener per combo even when it loads
            // several times, as happens when moving between tabs.
            if (!(bool)combo.GetValue(LigadaProperty))
            {
                combo.SetValue(LigadaProperty, true);
                FonteDescritor?.AddValueChanged(combo, AoMudarFonte);
            }

            Ordenar(combo);
        }

        private static void AoDescarregar(object sender, RoutedEventArgs e)
        {
            if (!(sender is ComboBox combo) || !(bool)combo.GetValue(LigadaProperty)) return;
            combo.SetValue(LigadaProperty, false);
            // The listener is removed on unload because the property descriptor holds the combo
            // strongly and would keep it alive.
            FonteDescritor?.RemoveValueChanged(combo, AoMudarFonte);
        }

        private static void AoMudarFonte(object sender, EventArgs e)
        {
            if (sender is ComboBox combo && !GetOrdemFixa(combo)) Ordenar(combo);
        }

        private static void Ordenar(ComboBox combo)
        {
            try
            {
                if (combo.ItemsSource == null) return;

                var visao = CollectionViewSource.GetDefaultView(combo.ItemsSource) as ListCollectionView;
                // The default view is shared by every control bound to the same collection, so a
                // sort already present is not replaced; views that are not list views cannot take
                // a custom sort.
                if (visao == null || visao.CustomSort is ComparadorDeTexto) return;
                // Setting a sort while a new or edited item is pending throws, so such a view is
                // left as is.
                if (visao.IsAddingNew || visao.IsEditingItem) return;

                // A troca da ordem pode mexer na seleção: ela é devolvida ao item que estava escolhido.
                object selecionado = combo.SelectedItem;
                visao.CustomSort = new ComparadorDeTexto(combo.DisplayMemberPath);
                if (selecionado != null && !Equals(combo.SelectedItem, selecionado))
                    combo.SelectedItem = selecionado;
            }
            catch
            {
                // Ordenar combos nunca pode derrubar a tela que os exibe.
            }
        }

        /// <summary>
        /// Compara pelo texto mostrado. As opções do filtro («Todos», «Todas», «Nenhum», «(em branco)» e
        /// o que começa de símbolo) vão para o topo; o resto segue em ordem alfabética, com os números
        /// comparados pelo valor.
        /// </summary>
        private sealed class ComparadorDeTexto : IComparer
        {
            private static readonly CompareInfo Comparacao = new CultureInfo("pt-BR").CompareInfo;
            private static readonly Regex Partes = new Regex(@"\d+|\D+", RegexOptions.Compiled);
            private readonly string _caminho;

            public ComparadorDeTexto(string caminho)
            {
                _caminho = string.IsNullOrWhiteSpace(caminho) ? null : caminho.Trim();
            }

            public int Compare(object x, object y)
            {
                string a = Texto(x);
                string b = Texto(y);

                int topoA = NoTopo(a);
                int topoB = NoTopo(b);
                // Top entries (0) always come before the rest (1); among themselves they use the
                // same text order.
                if (topoA != topoB) return topoA.CompareTo(topoB);

                // Anda pedaço por pedaço: número contra número, o resto sem diferenciar maiúsculas nem acentos.
                MatchCollection pedacosA = Partes.Matches(a);
                MatchCollection pedacosB = Partes.Matches(b);
                for (int i = 0; i < pedacosA.Count && i < pedacosB.Count; i++)
                {
                    string pa = pedacosA[i].Value;
                    string pb = pedacosB[i].Value;
                    int cmp;

                    if (char.IsDigit(pa[0]) && char.IsDigit(pb[0]))
                    {
                        string va = pa.TrimStart('0');
                        string vb = pb.TrimStart('0');
                        // Leading zeros are dropped and the shorter number is smaller, so values
                        // of any length compare correctly without parsing: "007" equals "7", and
                        // "10" comes after "9".
                        cmp = va.Length != vb.Length ? va.Length.CompareTo(vb.Length)
                                                     : string.CompareOrdinal(va, vb);
                    }
                    else
                    {
                        // Case and accents are ignored, so "Área" and "area" compare equal.
                        cmp = Comparacao.Compare(pa, pb, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace);
                    }

                    if (cmp != 0) return cmp;
                }

                // When every shared piece is equal, the text with fewer pieces comes first, so
                // "L2" comes before "L2a".
                return pedacosA.Count.CompareTo(pedacosB.Count);
            }

            private static int NoTopo(string t)
            {
                // Empty text, including a null item, goes to the top.
                if (t.Length == 0) return 0;
                switch (t[0])
                {
                    case '(':
                    case '—':
                    case '<':
                    case '[':
                    case '*':
                        return 0;
                }

                switch (t.Split(' ')[0].ToLowerInvariant())
                {
                    case "todos":
                    case "todas":
                    case "nenhum":
                    case "nenhuma":
                        return 0;
                    default:
                        return 1;
                }
            }

            private string Texto(object item)
            {
                if (item == null) return "";

                // Um ComboBoxItem simples traz o texto em Content, não em um objeto do modelo:
                // precisa cair aqui antes de o caminho ser resolvido.
                if (item is ComboBoxItem itemDeCombo)
                    return Convert.ToString(itemDeCombo.Content, CultureInfo.CurrentCulture) ?? "";

                object valor = item;
                if (_caminho != null)
                {
                    // DisplayMemberPath may be dotted; each step reads a public property, and a
                    // missing one or a null value yields empty text.
                    foreach (string parte in _caminho.Split('.'))
                    {
                        if (valor == null) break;
                        PropertyInfo p = valor.GetType().GetProperty(parte, BindingFlags.Public | BindingFlags.Instance);
                        valor = p?.GetValue(valor, null);
                    }
                }

                return (Convert.ToString(valor, CultureInfo.CurrentCulture) ?? "").Trim();
            }
        }
    }
}
