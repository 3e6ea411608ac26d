/*
 * Opens a modal WPF window that lists the recorded piece losses, lets the user act on them in
 * batches, and can return one chosen pending loss to a caller-supplied callback once the window
 * closes. Abrir creates both services first and then builds the header, footer and grid. A local
 * closure, carregar, rereads the register and the leftover stock and rebuilds the rows, the
 * deadline box and the summary. It runs at start, when the filter changes, on "Atualizar" and
 * after each action that succeeds. Linha turns a PerdaDePeca into the flat properties the grid
 * columns bind to.
 */
using BridaRix.Application;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace BridaRix
{
    /// <summary>
    /// Janela para consultar e repor as peças que foram perdidas.
    ///
    /// Das perdas listadas o PCP consegue:
    ///   - repô-las pelo estoque de sobras, sem cortar;
    ///   - gerar a reposição de uma perda pendente;
    ///   - tirá-las da carona ou descartá-las;
    ///   - gravar o prazo da reposição.
    /// </summary>
    public static class FrmPerdasDePecas
    {
        /// <param name="gerarReposicao">Chamado, depois de a janela fechar, com a perda pendente marcada ao
        /// clicar em "Gerar reposição...". Sem ele o botão não aparece.</param>
        public static void Abrir(Window dono, Application.PastasDaProducao producao,
                                  Action<Application.PerdaDePeca> gerarReposicao)
        {
            // Both services are created before any UI exists, so if either constructor throws, the
            // user sees only a warning and no window is built.
            PerdasDePecasService servico;
            EstoqueDeSobrasService estoque;
            try
            {
                servico = new PerdasDePecasService(producao);
                estoque = new EstoqueDeSobrasService(producao);
            }
            catch (Exception ex)
            {
                MessageBox.Show(dono, "Não foi possível abrir o registro de perdas:\n" + ex.Message,
                                "Perdas e reposição", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            Window janela = Ui.Janela(dono, "Perdas de peças e reposição", false);
            janela.Width = 1180;
            janela.Height = 640;

            var conteudo = new DockPanel { Margin = new Thickness(14) };

            // Filtro.
            var cabecalho = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            // carregar's predicate compares these exact texts, so renaming one without changing it
            // there makes that choice fall into the default "Pendentes e na carona" branch.
            var cmbFiltro = new ComboBox
            {
                Width = 230,
                ItemsSource = new[] { "Pendentes e na carona", "Pendentes", "Na carona", "Repostas", "Descartadas", "Todas" },
                SelectedIndex = 0
            };
            var esquerda = new StackPanel { Orientation = Orientation.Horizontal };
            esquerda.Children.Add(new TextBlock { Text = "Mostrar:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
            esquerda.Children.Add(cmbFiltro);
            DockPanel.SetDock(esquerda, Dock.Left);
            cabecalho.Children.Add(esquerda);

            var direita = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            direita.Children.Add(new TextBlock { Text = "Prazo da reposição (dias corridos, todos os PCs):", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
            // carregar refills this box from the stored register, and only "Gravar prazo" reads it
            // back, so typing here changes nothing until that button is pressed.
            var txtPrazo = new TextBox { Width = 46, TextAlignment = TextAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center };
            direita.Children.Add(txtPrazo);
            DockPanel.SetDock(direita, Dock.Right);
            cabecalho.Children.Add(direita);
            DockPanel.SetDock(cabecalho, Dock.Top);
            conteudo.Children.Add(cabecalho);

            // Resumo e ações, de baixo - montadas antes para reservarem espaço à grade.
            var lblResumo = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
            var rodape = new WrapPanel { Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
            var rodapeCompleto = new StackPanel();
            rodapeCompleto.Children.Add(lblResumo);
            rodapeCompleto.Children.Add(rodape);
            DockPanel.SetDock(rodapeCompleto, Dock.Bottom);
            conteudo.Children.Add(rodapeCompleto);

            // Extended selection lets several rows be marked for the batch buttons; edits never
            // happen in the grid itself.
            var grade = new DataGrid
            {
                AutoGenerateColumns = false,
                IsReadOnly = true,
                SelectionMode = DataGridSelectionMode.Extended,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
                HorizontalGridLinesBrush = new SolidColorBrush(Color.FromRgb(224, 224, 224))
            };
            // The second argument of each column is a binding path and must name a Linha property.
            foreach (DataGridTextColumn coluna in new[]
            {
                Ui.Coluna("Situação", "Situacao", 90), Ui.Coluna("Prazo", "PrazoTexto", 120),
                Ui.Coluna("Mapa", "Mapa", 105), Ui.Coluna("Talão", "Talao", 80),
                Ui.Coluna("Modelo", "Modelo", 140), Ui.Coluna("Faca", "Faca", 230),
                Ui.Coluna("Material", "Material", 170), Ui.Coluna("Nº", "Numero", 40),
                Ui.Coluna("Peças", "Lados", 70), Ui.Coluna("Motivo", "Motivo", 150),
                Ui.Coluna("Registrada", "Registrada", 90), Ui.Coluna("Onde / reposta em", "Onde", 200)
            })
                grade.Columns.Add(coluna);
            // Only active losses (Pendente or Na carona) with a known Dias are tinted: Dias = -2
            // turns the row red, 0 turns it orange, and 3 or a null Dias leaves it white.
            grade.LoadingRow += (s, e) =>
            {
                var l = e.Row.Item as Linha;
                e.Row.Background = l == null || !l.Dias.HasValue
                                   || (l.Perda.Situacao != "Pendente" && l.Perda.Situacao != "Na carona")
                    ? Brushes.White
                    : l.Dias.Value < 0
                        ? new SolidColorBrush(Color.FromRgb(253, 226, 225))    // vencida
                        : l.Dias.Value == 0
                            ? new SolidColorBrush(Color.FromRgb(255, 240, 214))   // vence hoje
                            : Brushes.White;
            };
            conteudo.Children.Add(grade);

            // Estado da tela.
            int prazo = 3;
            // Holds the rows currently bound. "Repor pelo estoque" falls back to it when nothing
            // is marked, so that fallback follows the filter that is active.
            var linhas = new List<Linha>();
            // Every refresh goes through here. If the register can't be read, the grid keeps its
            // previous rows and only the summary shows the error.
            Action carregar = () =>
            {
                RegistroDePerdas reg;
                try
                {
                    reg = servico.Ler();
                }
                catch (Exception ex)
                {
                    lblResumo.Text = "Não foi possível ler as perdas: " + ex.Message;
                    return;
                }
                prazo = reg.PrazoEmDias;
                // Written with invariant culture so it round-trips with the invariant parse in
                // "Gravar prazo".
                txtPrazo.Text = prazo.ToString(System.Globalization.CultureInfo.InvariantCulture);

                DateTime hoje = DateTime.Today;
                // A null selection becomes an empty string, which matches no named filter and so
                // falls into the default branch.
                string filtro = cmbFiltro.SelectedItem as string ?? "";
                Func<PerdaDePeca, bool> passa = p =>
                    filtro == "Todas"
                    || (filtro == "Pendentes" ? p.Situacao == "Pendente"
                        : filtro == "Na carona" ? p.Situacao == "Na carona"
                        : filtro == "Repostas" ? p.Situacao == "Reposta"
                        : filtro == "Descartadas" ? p.Situacao == "Descartada"
                        : p.Situacao == "Pendente" || p.Situacao == "Na carona");   // Pendentes e na carona

                // Null entries in the register are skipped here and in the summary counts
                // below, which read reg.Perdas directly.
                linhas = reg.Perdas.Where(p => p != null && passa(p))
                            .Select(p =>
                            {
                                // Both values are computed from the deadline just read and today's
                                // date. A null Dias later sorts after every dated row and gets no
                                // tint.
                                int? dias = p.DiasParaOPrazo(prazo, hoje);
                                DateTime? quando = p.Prazo(prazo);
                                // Resolved losses show "—" even when a deadline could be computed.
                                // For active ones, Dias 0 gives " (HOJE)", -1 gives " (vencida
                                // 1d)" and 2 gives " (2d)" after the dd/MM date.
                                bool ativa = p.Situacao == "Pendente" || p.Situacao == "Na carona";
                                // In Onde, a Reposta whose RepostaNoMapa holds the literal
                                // "estoque de sobras" is shown as stock, with RepostaPeloEstoque
                                // in parentheses when present. Any other value is shown as a map
                                // name.
                                return new Linha
                                {
                                    Perda = p,
                                    Situacao = p.Situacao,
                                    Dias = dias,
                                    PrazoTexto = ativa && quando.HasValue
                                        ? quando.Value.ToString("dd/MM", System.Globalization.CultureInfo.InvariantCulture)
                                          + (dias == 0 ? " (HOJE)" : dias < 0 ? $" (vencida {-dias}d)" : $" ({dias}d)")
                                        : "—",
                                    Onde = p.Situacao == "Na carona" ? "carona no mapa " + p.CaronaNoMapa
                                        : p.Situacao == "Reposta"
                                            ? (p.RepostaNoMapa == "estoque de sobras"
                                                ? "estoque" + (string.IsNullOrWhiteSpace(p.RepostaPeloEstoque) ? "" : " (" + p.RepostaPeloEstoque + ")")
                                                : "mapa " + p.RepostaNoMapa)
                                            : ""
                                };
                            })
                            .OrderBy(l => l.Dias ?? int.MaxValue)   // mais próximas de vencer no topo
                            .ThenBy(l => l.Perda.Quando ?? "", StringComparer.Ordinal)
                            .ToList();
                // The rows were sorted just before: undated rows come last, and ties are broken by
                // the ordinal text of Quando.
                grade.ItemsSource = linhas;

                // The counts use the whole register, not the filtered rows, so changing the filter
                // leaves the totals unchanged.
                var ativas = reg.Perdas.Where(p => p != null && (p.Situacao == "Pendente" || p.Situacao == "Na carona")).ToList();
                // Comparing a null int? yields false, so losses with no computable deadline count
                // as neither overdue nor due today.
                int vencidas = ativas.Count(p => p.DiasParaOPrazo(prazo, hoje) < 0);
                int hojeV = ativas.Count(p => p.DiasParaOPrazo(prazo, hoje) == 0);
                int cobertas = 0;
                try
                {
                    // Coverage is counted only for Pendente losses, against a stock list read
                    // fresh; losses on a ride are left out.
                    cobertas = PerdasDePecasService.Coberturas(
                        ativas.Where(p => p.Situacao == "Pendente"),
                        estoque.Ler()).Sum(c => c.Total);       // pode ser reposta pelo estoque sem cortar
                }
                catch (Exception ex)
                {
                    lblResumo.Text = "Estoque de sobras não lido: " + ex.Message;
                }
                // The overdue, due-today and coverable parts are added only when their count is
                // above zero.
                lblResumo.Text = $"{ativas.Count(p => p.Situacao == "Pendente")} perda(s) pendente(s) · "
                               + $"{ativas.Count(p => p.Situacao == "Na carona")} na carona"
                               + (vencidas > 0 ? $" · {vencidas} VENCIDA(S)" : "")
                               + (hojeV > 0 ? $" · {hojeV} vence(m) hoje" : "")
                               + (cobertas > 0 ? $" · {cobertas} peça(s) podem ser repostas pelo estoque de sobras agora" : "")
                               + ". Vencida ou vencendo sem carona: gere a reposição (junta as pendentes do mesmo modelo num mapa só).";
            };

            // Changing the filter rereads both files instead of refiltering the rows in memory.
            cmbFiltro.SelectionChanged += (s, e) => carregar();

            // Marcadas na grade.
            Func<List<Linha>> marcadas = () => grade.SelectedItems.OfType<Linha>().ToList();

            // Only "Gerar reposição..." sets this; it is read after ShowDialog returns.
            PerdaDePeca escolhida = null;
            // The Windows user name tagged with " (add-in)" is passed as the author to
            // ReporDoEstoque and Descartar.
            string quem = Environment.UserName + " (add-in)";

            // Ações no rodapé.
            rodape.Children.Add(Ui.Botao("Repor pelo estoque", false, (o, a) =>
            {
                // As pendentes marcadas (ou, sem marcação, todas as pendentes listadas) que o estoque de
                // sobras cobre saem de lá, sem cortar nada.
                List<PerdaDePeca> escolhidas = marcadas().Where(l => l.Perda.Situacao == "Pendente").Select(l => l.Perda).ToList();
                // The fallback takes only the listed rows. Under the "Na carona" filter no
                // Pendente row is listed, so the coverage comes out empty and the "nenhuma das
                // peças" message is shown.
                if (escolhidas.Count == 0)
                    escolhidas = linhas.Where(l => l.Perda.Situacao == "Pendente").Select(l => l.Perda).ToList();
                try
                {
                    // The stock is read again at click time, so the coverage reflects the file as
                    // it is now, not as it was at the last refresh.
                    List<CoberturaPeloEstoque> cobertura = PerdasDePecasService.Coberturas(escolhidas, estoque.Ler());
                    if (cobertura.Count == 0)
                    {
                        lblResumo.Text = "O estoque de sobras não tem nenhuma das peças pendentes (mesma faca, material, número e lado).";
                        return;
                    }
                    // The confirmation lists at most 20 coverages: with 25, it shows 20 lines and
                    // then "... e mais 5".
                    if (MessageBox.Show(janela,
                            $"Repor {cobertura.Sum(c => c.Total)} peça(s) pelo estoque de sobras, sem cortar?\n\n"
                            + string.Join("\n", cobertura.Take(20).Select(c => "• " + c.Descrever() + "  (mapa " + c.Perda.Mapa + ")"))
                            + (cobertura.Count > 20 ? $"\n... e mais {cobertura.Count - 20}" : ""),
                            "Repor pelo estoque", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                        return;

                    // Each loss id is passed once. The success message reports feitas, the
                    // service's result, rather than the coverage previewed in the dialog.
                    List<CoberturaPeloEstoque> feitas = servico.ReporDoEstoque(estoque,
                        cobertura.Select(c => c.Perda.Id).Distinct(), quem);
                    // This must come before the message below, because carregar rewrites lblResumo
                    // and the success text is then put in front of that fresh summary.
                    carregar();
                    lblResumo.Text = $"✓ {feitas.Sum(c => c.Total)} peça(s) reposta(s) pelo estoque - separe-as: "
                                   + string.Join("; ", feitas.Take(8).Select(c => c.Descrever()))
                                   + ". " + lblResumo.Text;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(janela, "Não foi possível repor pelo estoque:\n" + ex.Message,
                                    "Repor pelo estoque", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }, false));
            // Without a callback the button is never created, so the window can't close with a
            // chosen loss.
            if (gerarReposicao != null)
                rodape.Children.Add(Ui.Botao("Gerar reposição...", false, (o, a) =>
                {
                    // Only the first marked Pendente row is used; other marked rows are ignored.
                    Linha escolhida1 = marcadas().FirstOrDefault(x => x.Perda.Situacao == "Pendente");
                    if (escolhida1 == null)
                    {
                        lblResumo.Text = "Marque uma perda PENDENTE: abre a conferência do mapa dela, e o \"Mapa de reposição\" junta as pendentes do mesmo modelo.";
                        return;
                    }
                    escolhida = escolhida1.Perda;
                    // It only records the choice and closes; the callback runs after the modal
                    // loop has ended.
                    janela.Close();
                }, false));
            rodape.Children.Add(Ui.Botao("Tirar da carona", false, (o, a) =>
            {
                // Marked rows in any other state are silently left out; the count in the dialog is
                // only the Na carona ones.
                List<Linha> marcados = marcadas().Where(l => l.Perda.Situacao == "Na carona").ToList();
                if (marcados.Count == 0)
                {
                    lblResumo.Text = "Marque perdas que estão na carona.";
                    return;
                }
                if (MessageBox.Show(janela, $"Tirar {marcados.Count} perda(s) da carona? Elas voltam a pendentes. "
                                        + "Recalcule o encaixe do mapa da carona para tirar as peças do arquivo de corte.",
                                    "Tirar da carona", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                try
                {
                    // As the dialog says, the freed losses go back to Pendente, and the refresh
                    // shows them in their new state.
                    servico.LiberarCarona(marcados.Select(l => l.Perda.Id));
                    carregar();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(janela, ex.Message, "Tirar da carona", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }, false));
            rodape.Children.Add(Ui.Botao("Descartar", false, (o, a) =>
            {
                // Both active states can be discarded; rows already Reposta or Descartada are
                // ignored.
                List<Linha> marcados = marcadas().Where(l => l.Perda.Situacao == "Pendente" || l.Perda.Situacao == "Na carona").ToList();
                if (marcados.Count == 0)
                {
                    lblResumo.Text = "Marque as perdas que não serão repostas.";
                    return;
                }
                if (MessageBox.Show(janela, $"Descartar {marcados.Count} perda(s)? Elas não serão repostas (ficam no histórico como descartadas).",
                                    "Descartar", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
                try
                {
                    servico.Descartar(marcados.Select(l => l.Perda.Id), quem);
                    carregar();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(janela, ex.Message, "Descartar", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }, false));
            rodape.Children.Add(Ui.Botao("Gravar prazo", false, (o, a) =>
            {
                // Accepts whole numbers from 0 to 60 inclusive: "7" passes, while "-1", "61" and
                // "3,5" show the range message and nothing is saved.
                if (!int.TryParse((txtPrazo.Text ?? "").Trim(), System.Globalization.NumberStyles.Integer,
                                  System.Globalization.CultureInfo.InvariantCulture, out int dias) || dias < 0 || dias > 60)
                {
                    lblResumo.Text = "Prazo: de 0 a 60 dias.";
                    return;
                }
                try
                {
                    // The header label says this deadline applies to every PC. The refresh reads
                    // it back, so the box shows what was actually stored.
                    servico.DefinirPrazo(dias);
                    carregar();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(janela, ex.Message, "Prazo", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }, false));
            rodape.Children.Add(Ui.Botao("Atualizar", false, (o, a) => carregar(), false));
            rodape.Children.Add(Ui.Botao("Fechar", false, (o, a) => janela.Close(), false));

            janela.Content = conteudo;
            // PreviewKeyDown sees Escape before the focused control handles it, so Escape closes
            // the window from anywhere in it.
            janela.PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.Escape) janela.Close();
            };
            // The first load must happen before ShowDialog, which blocks until the window closes.
            carregar();
            janela.ShowDialog();

            // Só depois da janela fechar.
            if (escolhida != null && gerarReposicao != null)
                gerarReposicao(escolhida);
        }

        /// <summary>Uma perda como linha da grade, com os campos separados para ordenar bem.</summary>
        public class Linha
        {
            /// <summary>
            /// Every computed property below dereferences Perda, so it must not be null; carregar
            /// only builds rows from non-null losses.
            /// </summary>
            public PerdaDePeca Perda { get; set; }
            public string Situacao { get; set; }
            /// <summary>
            /// Besides the Prazo text, this value drives the row tint and the sort order.
            /// </summary>
            public int? Dias { get; set; }
            public string PrazoTexto { get; set; }
            public string Mapa { get { return Perda.Mapa; } }
            public string Talao { get { return Perda.Talao; } }
            public string Modelo { get { return Perda.Modelo; } }
            public string Faca { get { return Perda.Faca; } }
            /// <summary>
            /// Codigo and Material are joined and trimmed, so a missing part leaves no stray space.
            /// </summary>
            public string Material { get { return (Perda.Codigo + " " + Perda.Material).Trim(); } }
            public int Numero { get { return Perda.Numeracao; } }
            /// <summary>
            /// The pieces column comes from the Direito and Esquerdo values as formatted by
            /// EstoqueDeSobras.Lados.
            /// </summary>
            public string Lados { get { return Domain.Consumo.EstoqueDeSobras.Lados(Perda.Direito, Perda.Esquerdo); } }
            public string Motivo { get { return Perda.Motivo; } }
            public string Registrada
            {
                get
                {
                    // Texts of 16 or more characters are read by position: characters 8–9 as the
                    // day, 5–6 as the month and 11–15 as the time, giving "dd/MM HH:mm". Shorter
                    // texts are shown unchanged.
                    return (Perda.Quando ?? "").Length >= 16
                        ? Perda.Quando.Substring(8, 2) + "/" + Perda.Quando.Substring(5, 2) + " " + Perda.Quando.Substring(11, 5)
                        : Perda.Quando;
                }
            }
            /// <summary>
            /// Unlike the properties above, this is set by carregar when the row is built instead
            /// of being derived from Perda.
            /// </summary>
            public string Onde { get; set; }
        }
    }
}
