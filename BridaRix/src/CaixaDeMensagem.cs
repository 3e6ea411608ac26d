/*
 * Two helpers for dialogs and context help. CaixaDeMensagem forwards MessageBox-style arguments to
 * Mensagem.Show. AjudaDeContexto maps a window's class name to a manual section. Ligar subscribes
 * F1 on windows that have a section and, when the manual is available and the window is not
 * excluded, defers PorBotao to the Loaded event. PorBotao searches the logical tree for the close
 * button and inserts a "?" beside it. Both F1 and the "?" go through Abrir, which opens the manual
 * at that window's section.
 */
using System.Linq;
using System.Windows;

namespace BridaRix
{
    // Fachada sobre Mensagem.Show com a mesma assinatura de MessageBox.Show.
    internal static class CaixaDeMensagem
    {
        /// <summary>
        /// Defaults match MessageBox.Show: an OK button and no icon.
        /// </summary>
        public static MessageBoxResult Show(
            Window dono,
            string texto,
            string titulo,
            MessageBoxButton botoes = MessageBoxButton.OK,
            MessageBoxImage icone = MessageBoxImage.None)
        {
            return Mensagem.Show(dono, texto, titulo, botoes, icone);
        }
    }

    // Abre a seção do manual ligada à janela, pelo F1 ou por um botão "?".
    internal static class AjudaDeContexto
    {
        /// <summary>
        /// Keys are exact, case-sensitive class names as returned by GetType().Name, without
        /// namespace, and several windows can share one section. A window whose class is absent
        /// gets neither F1 nor the button.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> Secoes =
            new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal)
            {
                // Projetos e agrupamentos
                ["FrmProjetos"]                     = "projetos",
                ["FrmFichaDoProjeto"]               = "projetos",
                ["FrmEscolherProjeto"]              = "projetos",
                ["FrmLixeiraDeProjetos"]            = "projetos",
                ["FrmNomear"]                       = "nomear",
                // Peça
                ["FrmMarcasNumeracao"]              = "marcacoes",
                ["FrmMarcasPersonalizadas"]         = "tipos-de-marca",
                ["FrmOffsets"]                      = "costuras",
                ["FrmAjudaOffsets"]                 = "costuras",
                ["FrmElementos"]                    = "furos-e-pinos",
                ["FrmRebuild"]                      = "rebuild",
                ["FrmSentido"]                      = "sentido",
                ["FrmExportacao"]                   = "exportar",
                ["FrmFiltroExportacao"]             = "filtro-exportacao",
                // Mapa de corte
                ["FrmMapasDeCorte"]                 = "producao",
                ["FrmMigracaoParaProducao"]         = "producao",
                ["FrmImportarMapas"]                = "importar-mapas",
                ["FrmMapaDeCorte"]                  = "mapa-de-corte",
                ["FrmConferenciaDeConsumo"]         = "conferencia",
                ["FrmEncaixeDoMapa"]                = "encaixe",
                ["FrmHistoricoDeEncaixes"]          = "historico-encaixes",
                ["FrmMapaDeReposicao"]              = "reposicao",
                ["FrmGradePersonalizada"]           = "grade-personalizada",
                ["FrmNovoEncaixeAgrupado"]          = "encaixe-agrupado",
                ["FrmMateriais"]                    = "materiais",
                ["FrmEconomiaDeChapa"]              = "economia",
                // Configurações e dados
                ["FrmConfiguracoesElementos"]       = "configuracoes",
                ["FrmConfiguracoesMarcacao"]        = "configuracoes",
                ["FrmConfiguracoesNomeacao"]        = "configuracoes",
                ["FrmConfiguracoesProjetos"]        = "configuracoes",
                ["FrmGerenciaDeDados"]              = "dados-e-backup",
            };

        // Janelas que atendem ao F1 mas não ganham o botão "?".
        private static readonly System.Collections.Generic.HashSet<string> SemBotao =
            new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal)
            {
                "FrmAjudaOffsets",
            };

        /// <summary>
        /// Fallback captions for finding the close button when no button has IsCancel; the content
        /// must be a plain string and is compared after trimming.
        /// </summary>
        private static readonly string[] TextosDeFechar = new[] { "Fechar", "Sair", "Cancelar" };

        // Qual parte do guia cobre esta janela; nulo quando não cobre nenhuma.
        public static string SecaoDe(Window janela)
        {
            // Uses the runtime type name, so FrmOffsets yields "costuras", while a null window or
            // a subclass with another name yields null.
            return janela != null && Secoes.TryGetValue(janela.GetType().Name, out var s) ? s : null;
        }

        public static void Abrir(Window janela)
        {
            // With a null or unmapped window the section is null, which is the same call AjudaView
            // makes for the manual without a section.
            LinksDeAjuda.AbrirManual(SecaoDe(janela), janela);
        }

        public static void Ligar(Window janela)
        {
            // Any exception is swallowed, so a failure to wire up help never stops the window from
            // opening.
            try
            {
                // Returns before subscribing anything, so unmapped windows get no handlers; a null
                // window also returns here because SecaoDe gives null.
                if (SecaoDe(janela) == null) return;

                janela.PreviewKeyDown += (s, e) =>
                {
                    // Only plain F1 opens help; Ctrl+F1, Shift+F1 and similar pass through. Using
                    // the tunneling preview event lets the window see F1 before the focused child
                    // does.
                    if (e.Key != System.Windows.Input.Key.F1
                        || System.Windows.Input.Keyboard.Modifiers != System.Windows.Input.ModifierKeys.None) return;
                    // Marking the key handled keeps it from reaching the focused control.
                    e.Handled = true;
                    Abrir(janela);
                };

                // F1 stays subscribed even when the button is skipped, so excluded windows still
                // answer F1, as do windows whose manual is unavailable.
                if (SemBotao.Contains(janela.GetType().Name) || !LinksDeAjuda.ManualDisponivel) return;

                // Deferred to Loaded because the close button must already be in the logical tree
                // for the search. If Loaded fires again, the name check in PorBotao prevents a
                // second "?".
                janela.Loaded += (s, e) => PorBotao(janela);
            }
            catch
            {
            }
        }

        // Põe um "?" à esquerda do botão de fechar, na mesma linha. Num
        // DockPanel entra encostado à esquerda; num StackPanel ou WrapPanel
        // entra como primeiro filho; numa Grid, o botão e o "?" passam a
        // dividir um StackPanel na mesma célula.
        private static void PorBotao(Window janela)
        {
            try
            {
                // Materialized once and used both for the duplicate check and for the close-button
                // search.
                var botoesDaJanela = Descendentes<System.Windows.Controls.Button>(janela).ToList();
                // A window with its own help button, or one already given a "?" by an earlier run,
                // is left as is.
                if (botoesDaJanela.Any(b => b.Name == "btnAjuda" || b.Name == "btnAjudaDoManual"))
                    return;
                var botoes = botoesDaJanela;

                // A button with IsCancel wins; otherwise the last button captioned Fechar, Sair or
                // Cancelar is used. Example: with no IsCancel, buttons "Sair" then "Fechar" give
                // "Fechar". Non-string content counts as empty and never matches.
                var fechar = botoes.FirstOrDefault(b => b.IsCancel)
                    ?? botoes.LastOrDefault(b => TextosDeFechar.Contains((b.Content as string ?? "").Trim()));
                // With no recognizable close button, no "?" is added.
                if (fechar == null) return;

                var ajuda = new System.Windows.Controls.Button
                {
                    Name = "btnAjudaDoManual",
                    Content = "?",
                    Width = 30,
                    FontWeight = FontWeights.SemiBold,
                    ToolTip = "Ajuda sobre esta tela no manual (F1)",
                    IsTabStop = true,
                };
                // Copies only an explicit height; an automatic (NaN) height lets the new button
                // size itself.
                if (!double.IsNaN(fechar.Height)) ajuda.Height = fechar.Height;
                ajuda.Click += (s, e) => Abrir(janela);

                // The first DockPanel child docks first, so index 0 with Dock.Left places the "?"
                // at the panel's left edge and leaves the last child, which may fill the remaining
                // space, unchanged.
                if (fechar.Parent is System.Windows.Controls.DockPanel painel)
                {
                    System.Windows.Controls.DockPanel.SetDock(ajuda, System.Windows.Controls.Dock.Left);
                    ajuda.Margin = new Thickness(0, 0, 8, 0);
                    painel.Children.Insert(0, ajuda);
                    return;
                }

                // Parents other than DockPanel, StackPanel, WrapPanel or Grid match no branch, and
                // the window gets no "?".
                if (fechar.Parent is System.Windows.Controls.StackPanel || fechar.Parent is System.Windows.Controls.WrapPanel)
                {
                    var dono = fechar.Parent as System.Windows.Controls.Panel;
                    ajuda.Margin = new Thickness(0, 0, 8, 0);
                    ajuda.VerticalAlignment = VerticalAlignment.Center;
                    dono.Children.Insert(0, ajuda);
                }
                else if (fechar.Parent is System.Windows.Controls.Grid grade)
                {
                    // O embrulho herda a posição e o alinhamento do botão.
                    int posicao = grade.Children.IndexOf(fechar);
                    // The wrapper takes over the button's alignment and margin so the pair sits
                    // where the button sat.
                    var embrulho = new System.Windows.Controls.StackPanel
                    {
                        Orientation = System.Windows.Controls.Orientation.Horizontal,
                        HorizontalAlignment = fechar.HorizontalAlignment,
                        VerticalAlignment = fechar.VerticalAlignment,
                        Margin = fechar.Margin,
                    };
                    // Copied before removal so the wrapper takes the same cell and spans.
                    System.Windows.Controls.Grid.SetRow(embrulho, System.Windows.Controls.Grid.GetRow(fechar));
                    System.Windows.Controls.Grid.SetColumn(embrulho, System.Windows.Controls.Grid.GetColumn(fechar));
                    System.Windows.Controls.Grid.SetRowSpan(embrulho, System.Windows.Controls.Grid.GetRowSpan(fechar));
                    System.Windows.Controls.Grid.SetColumnSpan(embrulho, System.Windows.Controls.Grid.GetColumnSpan(fechar));
                    // The button has to leave the Grid before being added to the wrapper, because
                    // an element can have only one logical parent and Add would throw otherwise.
                    grade.Children.RemoveAt(posicao);

                    // Margin and alignment now belong to the wrapper; resetting them keeps the
                    // margin from being applied twice.
                    fechar.Margin = new Thickness(0);
                    fechar.HorizontalAlignment = HorizontalAlignment.Stretch;
                    ajuda.Margin = new Thickness(0, 0, 8, 0);
                    embrulho.Children.Add(ajuda);
                    embrulho.Children.Add(fechar);
                    // Reinserted at the original index so the child order in the Grid, and with it
                    // the overlap order, stays the same.
                    grade.Children.Insert(posicao, embrulho);
                }
            }
            catch
            {
            }
        }

        // Todos os descendentes lógicos do tipo pedido.
        private static System.Collections.Generic.IEnumerable<T> Descendentes<T>(System.Windows.DependencyObject raiz) where T : System.Windows.DependencyObject
        {
            // A null root yields an empty sequence rather than throwing.
            if (raiz == null) yield break;
            foreach (var cont in System.Windows.LogicalTreeHelper.GetChildren(raiz))
            {
                // GetChildren can return plain objects such as string content, and those are
                // skipped.
                if (!(cont is System.Windows.DependencyObject dep)) continue;
                if (dep is T t) yield return t;
                // Depth-first in document order, and a match's own children are searched too, so
                // nested buttons are found; the LastOrDefault in PorBotao relies on this order.
                foreach (var n in Descendentes<T>(dep)) yield return n;
            }
        }
    }
}
