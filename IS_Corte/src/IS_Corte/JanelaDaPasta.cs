/*
 * A WPF dialog, built entirely in code, lets the user pick the company's working folder by typing
 * a path, browsing with the WinForms folder picker, or clicking a button for a mapped network
 * drive. The drive list merges drives connected now, queried through the mpr.dll connection API,
 * with mappings saved under the user's Network registry key. "Testar" checks the path on a worker
 * thread and may swap a drive-letter path for its UNC equivalent when only the latter is
 * reachable. "Usar esta pasta" runs the same test and, on success, stores the trimmed text in
 * Caminho and closes with DialogResult true.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;

namespace IS_Corte
{
    /// <summary>
    /// Janela para o usuário escolher a pasta da empresa (diretório de trabalho do app):
    /// digitar o caminho, procurar numa janela com as pastas de rede do próprio computador
    /// (Z:, X:... - as mesmas que ele vê no Explorador) ou clicar numa delas.
    /// "Testar" verifica se existe a estrutura nova (Modelagem/Producao).
    /// </summary>
    public class JanelaDaPasta : Window
    {
        /// <summary>
        /// Set only after a successful test in the "Usar esta pasta" handler; it stays null when
        /// the dialog is cancelled.
        /// </summary>
        public string Caminho { get; private set; }

        /// <summary>
        /// The single source of the path: Procurar, the drive buttons and Testar all write here,
        /// and Testar and the "Usar" handler read it back.
        /// </summary>
        private readonly TextBox _txtCaminho = new TextBox();
        private readonly TextBlock _lblResultado = new TextBlock();
        /// <summary>
        /// Filled by PreencherUnidades with one button per drive, or with a single grey note when
        /// there are none.
        /// </summary>
        private readonly WrapPanel _unidades = new WrapPanel();

        public JanelaDaPasta(string atual)
        {
            Title = "IS Corte - pasta da empresa";
            Icon = Programa.Icone;
            Width = 760;
            // Width is fixed while height follows the content, so the optional administrator
            // warning grows the window instead of being clipped.
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
            FontSize = 16;

            StackPanel root = new StackPanel { Margin = new Thickness(24) };

            root.Children.Add(new TextBlock
            {
                Text = "Pasta da empresa (diretório de trabalho - a pasta que tem a Producao dentro)",
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap
            });
            root.Children.Add(new TextBlock
            {
                Text = "Na rede, use o caminho completo: \\\\SERVIDOR\\Compartilhamento\\Empresa Exemplo\n" +
                       "Unidade mapeada (ex.: Z:\\Empresa Exemplo) também serve - mas o caminho \\\\SERVIDOR\\... é mais garantido.",
                Foreground = System.Windows.Media.Brushes.DimGray,
                FontSize = 14,
                Margin = new Thickness(0, 4, 0, 10),
                TextWrapping = TextWrapping.Wrap
            });

            // The DockPanel fills with its last child, so the button docked right has to be added
            // before the text box for the box to take the remaining width.
            DockPanel linhaCaminho = new DockPanel();
            Button btnProcurar = new Button { Content = "Procurar…", Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(8, 0, 0, 0) };
            btnProcurar.Click += (s, e) => Procurar();
            DockPanel.SetDock(btnProcurar, Dock.Right);
            linhaCaminho.Children.Add(btnProcurar);
            // A null starting path shows as empty, so later Trim calls on Text never see null.
            _txtCaminho.Text = atual ?? "";
            _txtCaminho.Padding = new Thickness(6);
            linhaCaminho.Children.Add(_txtCaminho);
            root.Children.Add(linhaCaminho);

            root.Children.Add(new TextBlock
            {
                Text = "Unidades de rede deste PC (toque para usar):",
                FontSize = 14,
                Margin = new Thickness(0, 14, 0, 4)
            });
            root.Children.Add(_unidades);

            // aviso quando o app foi aberto como administrador: no Windows, "X: não existe" em execução elevada
            if (RodandoComoAdministrador())
            {
                root.Children.Add(new TextBlock
                {
                    Text = "⚠ O IS Corte está aberto como Administrador. Nesse modo o Windows esconde as unidades de rede mapeadas (Z:, X:...) - por isso elas não aparecem. Abra o IS Corte normalmente (sem \"Executar como administrador\", e não pelo Visual Studio aberto como administrador), ou use o caminho \\\\SERVIDOR\\... da lista acima.",
                    Foreground = System.Windows.Media.Brushes.DarkOrange,
                    FontSize = 14,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 8, 0, 0)
                });
            }
            // Runs after _unidades was already added to the panel, so the drive buttons appear
            // above the administrator warning even though they are filled later.
            PreencherUnidades();

            _lblResultado.Margin = new Thickness(0, 10, 0, 0);
            _lblResultado.TextWrapping = TextWrapping.Wrap;
            root.Children.Add(_lblResultado);

            StackPanel botoes = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0) };
            Button btnTestar = new Button { Content = "Testar", Padding = new Thickness(18, 6, 18, 6), Margin = new Thickness(0, 0, 8, 0) };
            // The bool from Testar is ignored here; the click only refreshes the result label.
            btnTestar.Click += async (s, e) => await Testar();
            // IsDefault makes Enter trigger this button, so pressing Enter in the text box also
            // tests and accepts.
            Button btnUsar = new Button { Content = "Usar esta pasta", Padding = new Thickness(18, 6, 18, 6), Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
            btnUsar.Click += async (s, e) =>
            {
                // On a failed test, or when the user answers No to the warning, the dialog stays
                // open and Caminho is untouched.
                if (!await Testar()) return;
                // Reads the text again after the test, because Testar may have replaced a
                // drive-letter path with its working UNC form; surrounding quotes are stripped the
                // same way Testar strips them.
                Caminho = _txtCaminho.Text.Trim().Trim('"');
                DialogResult = true;
            };
            // IsCancel makes Esc close the dialog without a result, leaving Caminho null.
            Button btnCancelar = new Button { Content = "Cancelar", Padding = new Thickness(18, 6, 18, 6), IsCancel = true };
            botoes.Children.Add(btnTestar);
            botoes.Children.Add(btnUsar);
            botoes.Children.Add(btnCancelar);
            root.Children.Add(botoes);

            Content = root;
            // Selecting all the text means the first keystroke replaces the current path instead
            // of appending to it.
            Loaded += (s, e) => { _txtCaminho.Focus(); _txtCaminho.SelectAll(); };
        }

        private void Procurar()
        {
            using (FolderBrowserDialog dlg = new FolderBrowserDialog())
            {
                dlg.Description = "Pasta da empresa (a que tem a pasta Producao dentro). Para a rede, abra \"Rede\" ou digite o caminho na tela anterior.";
                dlg.ShowNewFolderButton = false;
                try
                {
                    // The typed folder is preselected only if it exists; otherwise the picker
                    // opens at its own default location.
                    if (Directory.Exists(_txtCaminho.Text.Trim()))
                        dlg.SelectedPath = _txtCaminho.Text.Trim();
                }
                catch { }
                // Only OK overwrites the text box; cancelling the picker keeps whatever was typed.
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    _txtCaminho.Text = dlg.SelectedPath;
            }
        }

        private void PreencherUnidades()
        {
            _unidades.Children.Clear();
            var unidades = UnidadesDeRede();
            // No mapped drives also covers the case where both lookups failed and swallowed their
            // exceptions.
            if (unidades.Count == 0)
            {
                _unidades.Children.Add(new TextBlock
                {
                    Text = "(nenhuma unidade de rede mapeada para este usuário)",
                    Foreground = System.Windows.Media.Brushes.DimGray,
                    FontSize = 14
                });
                return;
            }
            foreach (KeyValuePair<string, string> par in unidades)
            {
                string letra = par.Key;          // "Z:"
                string unc = par.Value;          // "\\servidor\compartilhamento" ou null
                Button b = new Button
                {
                    Content = unc != null ? letra + "  →  " + unc : letra,
                    Padding = new Thickness(12, 6, 12, 6),
                    Margin = new Thickness(0, 0, 8, 6),
                    FontSize = 14,
                    ToolTip = "Usa o caminho de rede (\\\\SERVIDOR\\...), que funciona mesmo quando a letra não está conectada"
                };
                b.Click += (s, e) =>
                {
                    // Prefers the UNC path; without it the letter becomes a root such as "Z:\".
                    // The caret goes to the end so the user can type the company subfolder
                    // directly.
                    _txtCaminho.Text = unc ?? (letra + "\\");
                    _txtCaminho.Focus();
                    _txtCaminho.CaretIndex = _txtCaminho.Text.Length;
                    Resultado("Complete com a pasta da empresa dentro do compartilhamento, se for o caso, e toque em Testar.", true);
                };
                _unidades.Children.Add(b);
            }
        }

        /// <summary>Unidades de rede do usuário: letra -> caminho "\\servidor\share" (null se desconectada).
        /// Combina a API de conectividade (unidades conectadas) e o registro do usuário (todas as mapeadas).</summary>
        private static SortedDictionary<string, string> UnidadesDeRede()
        {
            // Sorted and case-insensitive keys make the buttons appear in letter order and merge
            // "z:" and "Z:" into one entry.
            SortedDictionary<string, string> encontradas = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // 1) unidades conectadas agora (cada uma com o caminho UNC)
            try
            {
                foreach (DriveInfo d in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Network))
                {
                    // DriveInfo names end with a backslash, e.g. "Z:\" becomes "Z:", matching the
                    // key format the registry pass builds.
                    string letra = d.Name.TrimEnd('\\');
                    encontradas[letra] = CaminhoDeRedeDaLetra(letra);
                }
            }
            catch { }
            // 2) unidades mapeadas (mesmo desconectadas) - guarda o caminho de rede salvo no registro
            try
            {
                using (Microsoft.Win32.RegistryKey chave = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Network"))
                {
                    if (chave != null)
                    {
                        foreach (string nome in chave.GetSubKeyNames())
                        {
                            using (Microsoft.Win32.RegistryKey c = chave.OpenSubKey(nome))
                            {
                                string caminho = c?.GetValue("RemotePath") as string;
                                // Registry subkeys are named by the bare letter, so "z" becomes
                                // "Z:"; the colon is trimmed first so a name that already has one
                                // doesn't end up with two.
                                string letra = nome.TrimEnd(':').ToUpperInvariant() + ":";
                                // A path already found for a connected drive wins; the registry
                                // only fills letters that are missing or whose lookup returned
                                // null.
                                if (!encontradas.ContainsKey(letra) || encontradas[letra] == null)
                                    encontradas[letra] = string.IsNullOrWhiteSpace(caminho) ? null : caminho;
                            }
                        }
                    }
                }
            }
            catch { }
            return encontradas;
        }

        /// <summary>Caminho UNC de uma letra: pela WinAPI (quando conectada) ou pelo registro (quando mapeada em modo lazy/desconectada).</summary>
        private static string CaminhoDeRedeDaLetra(string letra)
        {
            try
            {
                StringBuilder sb = new StringBuilder(512);
                // The length is passed in as the buffer size in characters and may be rewritten by
                // the call.
                int tam = sb.Capacity;
                // Success alone is not enough; an empty buffer falls through to the registry
                // lookup.
                if (WNetGetConnection(letra, sb, ref tam) == NO_ERROR && sb.Length > 0) return sb.ToString();
            }
            catch { }
            try
            {
                // The subkey is the bare letter, so "Z:" opens Network\Z; a missing key yields
                // null through the null-conditional.
                using (Microsoft.Win32.RegistryKey chave = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Network\" + letra.TrimEnd(':')))
                    return chave?.GetValue("RemotePath") as string;
            }
            catch { return null; }
        }

        /// <summary>Se o caminho usa uma letra de rede ("Z:\..."), tenta o mesmo caminho pelo UNC (\\servidor\share\...),
        /// que funciona mesmo sem a letra conectada neste processo. Retorna null se não houver correspondência.</summary>
        private static string TrocarLetraPorRede(string caminho)
        {
            // Only "X:"-style paths qualify; a UNC path such as "\\srv\x" fails the colon test at
            // index 1, as do relative paths.
            if (caminho == null || caminho.Length < 2 || caminho[1] != ':' || !char.IsLetter(caminho[0])) return null;
            string unc = CaminhoDeRedeDaLetra(char.ToUpperInvariant(caminho[0]) + ":");
            if (string.IsNullOrWhiteSpace(unc)) return null;
            // Path.Combine só aceita relativo sem "\" na frente
            string resto = caminho.Length > 2 ? caminho.Substring(2).TrimStart('\\', '/') : "";
            // Example: "z:\Empresa Exemplo" gives letter "Z:", then "\\servidor\share" plus
            // "Empresa Exemplo", which combine to "\\servidor\share\Empresa Exemplo"; a bare "Z:"
            // returns the UNC root itself.
            return resto.Length > 0 ? Path.Combine(unc, resto) : unc;
        }

        /// <summary>True se o processo está elevado (Administrador) - nesse caso o Windows não usa unidades de rede mapeadas.</summary>
        private static bool RodandoComoAdministrador()
        {
            try
            {
                // Any failure while reading the identity counts as not elevated, so the warning is
                // simply not shown.
                return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }

        /// <summary>Verifica se o caminho digitado existe e tem a estrutura da empresa. Se não achar a pasta,
        /// oferece achar pelo caminho de rede (UNC) da letra correspondente, que independe de a unidade estar
        /// conectada neste processo. Atualiza o resultado.</summary>
        private async Task<bool> Testar()
        {
            // Quotes are stripped after trimming spaces, so a pasted "\"Z:\Empresa\"" becomes
            // Z:\Empresa.
            string caminho = _txtCaminho.Text.Trim().Trim('"');
            if (caminho.Length == 0) { Resultado("Digite o caminho da pasta.", false); return false; }
            Resultado("Procurando…", true);
            // The whole window is disabled while the lookup runs so the path and buttons can't
            // change mid-test; the finally block re-enables it even if the worker throws.
            IsEnabled = false;
            string erro = null, aviso = null;
            string trocado = null;
            try
            {
                // The filesystem checks run off the UI thread, so a slow or unreachable network
                // path doesn't freeze the window; the lambda only sets locals, and the controls
                // are updated after the await.
                await Task.Run(() =>
                {
                    if (!Directory.Exists(caminho))
                    {
                        // unidade de rede (Z:, X:...) não visível neste processo? tenta o caminho UNC da própria letra
                        string alternativa = TrocarLetraPorRede(caminho);
                        if (alternativa != null && Directory.Exists(alternativa))
                        {
                            trocado = alternativa;
                            // From here on the rest of the check, including reading the
                            // configuration, uses the UNC form.
                            caminho = alternativa;
                        }
                    }
                    if (!Directory.Exists(caminho))
                    {
                        // The message depends on whether the final path is UNC: a letter path that
                        // failed both ways gets the advice about connected drives.
                        erro = caminho.StartsWith(@"\\")
                            ? "Não encontrei essa pasta na rede. Confira o nome do servidor e do compartilhamento, e se este PC tem acesso (abra o caminho no Explorador de Arquivos)."
                            : "Não encontrei essa pasta. Se for unidade de rede (Z:, X:...), confira se ela está conectada neste PC - ou use o caminho \\\\SERVIDOR\\....";
                        return;
                    }
                    var cfg = BridaRix.Application.PastasDaProducao.DoCaminho(caminho);
                    if (cfg == null) { erro = "Não foi possível ler a configuração da pasta."; return; }
                    // The folder counts as valid only if the pending-maps folder from the
                    // configuration exists; otherwise it is a warning the user can override, not
                    // an error.
                    if (!Directory.Exists(cfg.CaminhoMapasPendentes))
                        aviso = "A pasta existe, mas não achei a Produção (" + cfg.CaminhoMapasPendentes + "). É mesmo a pasta da empresa (a que tem Producao e _IS dentro)?";
                });
            }
            finally
            {
                IsEnabled = true;
            }
            // Updated before the error branches so the text box shows the path that was actually
            // checked.
            if (trocado != null) _txtCaminho.Text = trocado;   // o que fica gravado é o caminho que funciona
            if (erro != null) { Resultado("✗ " + erro, false); return false; }
            if (aviso != null)
            {
                Resultado("⚠ " + aviso, false);
                // Returns true only on Yes, which lets "Usar esta pasta" accept a folder without
                // the production structure.
                return MessageBox.Show(this, aviso + "\n\nUsar assim mesmo?", Title,
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
            }
            Resultado(trocado != null
                ? "✓ Pasta encontrada pelo caminho de rede da unidade (" + trocado + ") - é ele que fica gravado."
                : "✓ Pasta encontrada, com a Produção.", true);
            return true;
        }

        /// <summary>
        /// Green for progress or success, red for errors and warnings; "Procurando…" is shown
        /// green.
        /// </summary>
        private void Resultado(string texto, bool bom)
        {
            _lblResultado.Text = texto;
            _lblResultado.Foreground = bom ? System.Windows.Media.Brushes.ForestGreen : System.Windows.Media.Brushes.Firebrick;
        }

        // ---------- WinAPI: descobrir o caminho de rede de uma unidade já conectada (Z: -> \\servidor\compartilhamento) ----------
        private const int NO_ERROR = 0;

        /// <summary>
        /// CharSet.Unicode binds the wide-character version, so the StringBuilder buffer is filled
        /// as UTF-16.
        /// </summary>
        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetGetConnection(string localName, StringBuilder remoteName, ref int length);
    }
}
