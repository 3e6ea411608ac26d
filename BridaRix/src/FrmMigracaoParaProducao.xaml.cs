/*
 * Plans, shows and carries out the move of project files from old project folders into a
 * production area, using MigracaoParaProducaoService. When the window loads, Planejar builds a
 * plan on a worker thread, and Mostrar binds its items to the grid, writes a summary and enables
 * the buttons from the counts. The copy and rename handlers act on the stored plan and then build
 * a fresh one. Mudou tells the caller that files on disk were changed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using BridaRix.Application;

namespace BridaRix
{
    public partial class FrmMigracaoParaProducao : Window
    {
        private readonly MigracaoParaProducaoService _migracao;
        /// <summary>
        /// Last plan shown. It stays null until the first planning succeeds, so the button handlers
        /// return early before then.
        /// </summary>
        private PlanoDaMigracao? _plano;
        /// <summary>
        /// Set after a copy or a rename returns without throwing.
        /// </summary>
        public bool Mudou { get; private set; }

        public FrmMigracaoParaProducao(MigracaoParaProducaoService migracao)
        {
            InitializeComponent();
            TelveLin.LimitadorDeJanela.PrenderNaAreaDoCorel(this);
            _migracao = migracao ?? throw new ArgumentNullException(nameof(migracao));
            // Planning starts only once the window has loaded, so the footer text and the wait
            // cursor are visible during the scan.
            Loaded += (_, _) => Planejar();
        }

        /// <summary>
        /// The buttons are disabled first and only Mostrar enables them again, so they stay
        /// disabled if planning fails. A non-empty mensagem is placed in front of the summary.
        /// </summary>
        private async void Planejar(string? mensagem = null)
        {
            btnCopiar.IsEnabled = btnRenomear.IsEnabled = false;
            txtRodape.Text = "Procurando mapas, cortes e relatórios dentro dos projetos...";
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                PlanoDaMigracao? plano = null;
                // The scan runs on a thread-pool thread. After the await, the result is shown on
                // the UI thread.
                await System.Threading.Tasks.Task.Run(() => plano = _migracao.Planejar());
                Mostrar(plano!, mensagem);
            }
            catch (Exception ex)
            {
                txtRodape.Text = "";
                MessageBox.Show(this, "Não foi possível montar a migração:\n" + ex.Message, "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        private void Mostrar(PlanoDaMigracao plano, string? mensagem)
        {
            _plano = plano;
            dgItens.ItemsSource = null;
            // Rows are sorted by situation rank, so errors and conflicts come first, then by
            // model, type and file name, ignoring case.
            dgItens.ItemsSource = plano.Itens
                .OrderBy(i => OrdemDaSituacao(i.Situacao))
                .ThenBy(i => i.Modelo, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(i => i.Tipo)
                .ThenBy(i => i.Arquivo, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            int aCopiar = plano.Contar("A copiar");
            // A subset of aCopiar: items still to copy that will be given a different name in
            // production.
            int renomeados = plano.Itens.Count(i => i.Renomeado && i.Situacao == "A copiar");
            // Both situations count as already in production, before and after a copy.
            int jaExiste = plano.Contar("Já na Produção") + plano.Contar("Copiado");
            int ruins = plano.Contar("Conflito") + plano.Contar("Erro");
            int pastasParaRenomear = plano.Pastas.Count(p => p.PodeRenomear);

            btnCopiar.IsEnabled = aCopiar > 0;
            btnRenomear.IsEnabled = pastasParaRenomear > 0;

            // Example: 10 items in 3 folders, 6 to copy (2 renamed), 3 already there, 1 conflict
            // and 1 folder ready gives "10 arquivo(s) em 3 pasta(s) antiga(s) · 6 a copiar (2 com
            // outro nome) · 3 já na Produção · 1 com conflito/erro · 1 pasta(s)...". The optional
            // parts are left out when their count is zero.
            string resumo = plano.Itens.Count == 0
                ? "Nada para migrar: os projetos não têm mais mapas, cortes ou relatórios nas pastas antigas."
                : $"{plano.Itens.Count} arquivo(s) em {plano.Pastas.Count} pasta(s) antiga(s)  ·  {aCopiar} a copiar"
                  + (renomeados > 0 ? $" ({renomeados} com outro nome)" : "")
                  + $"  ·  {jaExiste} já na Produção"
                  + (ruins > 0 ? $"  ·  {ruins} com conflito/erro" : "")
                  + $"  ·  {pastasParaRenomear} pasta(s) pronta(s) para renomear";

            txtRodape.Text = string.IsNullOrEmpty(mensagem) ? resumo : $"{mensagem}   {resumo}";
        }

        /// <summary>
        /// Any unlisted situation, including "Já na Produção", gets rank 4 and is sorted last.
        /// </summary>
        private static int OrdemDaSituacao(string situacao) => situacao switch
        {
            "Erro" => 0,
            "Conflito" => 1,
            "A copiar" => 2,
            "Copiado" => 3,
            _ => 4,
        };

        private void dgItens_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            var item = dgItens.SelectedItem as ItemDaMigracao;
            // Shows source, destination and detail on three lines, or clears the text when no row
            // is selected.
            txtDetalhe.Text = item == null ? "" : $"De:   {item.Origem}\nPara: {item.Destino}\n{item.Detalhe}";
        }

        private async void btnCopiar_Click(object sender, RoutedEventArgs e)
        {
            if (_plano == null) return;
            int aCopiar = _plano.Contar("A copiar");
            int comOutroNome = _plano.Itens.Count(i => i.Renomeado && i.Situacao == "A copiar");

            var confirmacao = MessageBox.Show(this,
                $"Copiar {aCopiar} arquivo(s) para a Produção?\n\n" +
                "Os originais ficam onde estão. Os mapas copiados ganham o modelo (nome do projeto) e passam a apontar para os arquivos de corte e relatórios copiados; quem tem arquivos de corte entra como \"Liberado para corte\"." +
                (comOutroNome > 0 ? $"\n\n{comOutroNome} item(ns) vão com outro nome porque já existia um igual na Produção (linhas amarelas)." : "") +
                "\n\nDepois disto a estrutura do diretório passa para a versão 2: instale esta versão do add-in em todos os PCs (um add-in antigo continuaria gravando mapas dentro dos projetos).",
                "Migrar para Produção", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirmacao != MessageBoxResult.Yes) return;

            btnCopiar.IsEnabled = btnRenomear.IsEnabled = false;
            Mouse.OverrideCursor = Cursors.Wait;
            // Copied to a local so the background copy and the counts read afterwards use the same
            // plan object.
            var plano = _plano;
            try
            {
                // The progress callback runs on the worker thread. BeginInvoke queues the footer
                // update on the UI thread without making the copy wait.
                await System.Threading.Tasks.Task.Run(() => _migracao.Copiar(plano, texto => Dispatcher.BeginInvoke(new Action(() => txtRodape.Text = texto))));
                Mudou = true;

                int copiados = plano.Contar("Copiado");
                // Only errors whose detail starts with this prefix are reported as failed copies,
                // and at most 15 of them are listed.
                var naoCopiados = plano.Itens.Where(i => i.Situacao == "Erro" && i.Detalhe.StartsWith("Não foi possível copiar")).ToList();
                // The wait cursor is cleared before the dialog so it is not shown while the user
                // reads the result.
                Mouse.OverrideCursor = null;
                MessageBox.Show(this,
                    $"{copiados} arquivo(s) copiado(s) para a Produção." +
                    (naoCopiados.Count > 0 ? $"\n\n{naoCopiados.Count} não copiado(s):\n  " + string.Join("\n  ", naoCopiados.Take(15).Select(i => $"{i.Modelo} · {i.Arquivo}: {i.Detalhe}")) : "") +
                    "\n\nAgora confira na Central de Produção e no Explorer. Quando estiver tudo certo, volte aqui e use \"3. Renomear pastas antigas\".",
                    "Migrar para Produção", MessageBoxButton.OK, naoCopiados.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);

                // Builds a new plan so the grid matches the files now on disk.
                Planejar($"✔ {copiados} copiado(s).");
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                MessageBox.Show(this, "A cópia parou:\n" + ex.Message + "\n\nO que já foi copiado fica; rode de novo para continuar.", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                // Builds a new plan even after a failure, so items that were already copied show
                // as copied.
                Planejar();
            }
        }

        /// <summary>
        /// Unlike the copy, the rename runs on the UI thread.
        /// </summary>
        private void btnRenomear_Click(object sender, RoutedEventArgs e)
        {
            if (_plano == null) return;
            var pastas = _plano.Pastas.Where(p => p.PodeRenomear).ToList();
            var ficam = _plano.Pastas.Where(p => !p.PodeRenomear).ToList();
            // Lists at most 20 folders as model\folder name. For example, 25 folders gives 20
            // lines plus "... e mais 5".
            string lista = string.Join("\n  ", pastas.Take(20).Select(p => $"{p.Modelo}\\{Path.GetFileName(p.Pasta)}"));
            if (pastas.Count > 20) lista += $"\n  ... e mais {pastas.Count - 20}";

            var confirmacao = MessageBox.Show(this,
                $"Renomear {pastas.Count} pasta(s) antiga(s) para \"[nome]_migrado\"?\n\n  {lista}\n\n" +
                "Tudo que está nelas já está na Produção. Nada é apagado - se precisar, é só tirar o \"_migrado\" do nome." +
                (ficam.Count > 0 ? $"\n\n{ficam.Count} pasta(s) ainda com itens a copiar ou com conflito ficam como estão." : "") +
                "\n\nFeche nos outros PCs qualquer arquivo dessas pastas antes de continuar.",
                "Migrar para Produção", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirmacao != MessageBoxResult.Yes) return;

            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                var linhas = _migracao.RenomearPastasAntigas(_plano);
                Mudou = true;
                Mouse.OverrideCursor = null;
                // At most 30 result lines are shown. Any line starting with ✗ switches the icon to
                // a warning.
                MessageBox.Show(this, string.Join("\n", linhas.Take(30)) + (linhas.Count > 30 ? $"\n... e mais {linhas.Count - 30}" : ""),
                    "Migrar para Produção", MessageBoxButton.OK, linhas.Any(l => l.StartsWith("✗")) ? MessageBoxImage.Warning : MessageBoxImage.Information);
            }
            finally
            {
                // Restores the cursor even if the rename throws, in which case the re-plan below
                // is skipped.
                Mouse.OverrideCursor = null;
            }
            Planejar();
        }

        private void btnAbrirPasta_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string? raiz = _plano?.RaizDaProducao;
                // Does nothing when no plan is loaded or the production root does not exist.
                if (string.IsNullOrEmpty(raiz) || !Directory.Exists(raiz)) return;
                // The path is quoted so that a root containing spaces reaches Explorer as a single
                // argument.
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + raiz + "\"") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Não foi possível abrir o Explorer:\n" + ex.Message, "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
