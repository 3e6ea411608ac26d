/*
 * Builds a modal dialog that lists the materials appearing in at least two of the given cutting
 * maps and returns the codes the user leaves checked. The constructor pairs every cut item with
 * its map and groups the items by material code. It turns each group into an option row and binds
 * the rows to the list. AtualizarContagem keeps the counter text and the Criar button in step with
 * the checked rows. Selecting a row shows its knives that have no linked piece. Escolher is the
 * only entry point: it returns the chosen codes, or null when the dialog is cancelled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BridaRix.Domain.Consumo;

namespace BridaRix
{
    /// <summary>
    /// Dentre os materiais presentes em dois ou mais dos mapas escolhidos, o usuário marca quais vão para o encaixe agrupado
    /// (todas as facas de cada um, em todos esses mapas).
    /// </summary>
    public partial class FrmNovoEncaixeAgrupado : Window
    {
        /// <summary>
        /// Formats the summed PCP consumption with a comma decimal separator, for example 1.5
        /// becomes "1,500".
        /// </summary>
        private static readonly CultureInfo PtBr = new CultureInfo("pt-BR");

        private readonly IList<MapaDeCorte> _mapas;

        /// <summary>
        /// One row per grouped material code; rows are plain objects with no change notification.
        /// </summary>
        public class OpcaoDeMaterial
        {
            public string Codigo { get; set; }
            public string Titulo { get; set; }
            public string Detalhe { get; set; }
            /// <summary>
            /// Number of distinct maps containing the code, not the number of knives; rows below 2
            /// are discarded.
            /// </summary>
            public int Mapas { get; set; }
            /// <summary>
            /// Starts true, so every row begins checked and Criar is enabled whenever any row
            /// exists.
            /// </summary>
            public bool Marcado { get; set; } = true;
            /// <summary>
            /// Entries look like "[map] knife" for items whose TipoDePeca is blank.
            /// </summary>
            public List<string> SemVinculo { get; set; } = new List<string>();
        }

        /// <summary>Os códigos que o usuário marcou - null se cancelou.</summary>
        public List<string> CodigosEscolhidos { get; private set; }

        /// <summary>
        /// Private, so the dialog is built only through Escolher.
        /// </summary>
        private FrmNovoEncaixeAgrupado(IList<MapaDeCorte> mapas)
        {
            InitializeComponent();
            _mapas = mapas;
            txtMensagem.Text = string.Format("{0} mapa(s) selecionado(s): {1}.\n", mapas.Count, string.Join(", ", mapas.Select(m => m.Mapa)))
                               + "Marque os materiais: as facas de cada um, em todos esses mapas, vão para o encaixe agrupado (um encaixe por material, num mapa agrupado só).";

            // Items with blank codes are dropped, and grouping uses the trimmed code ignoring
            // case, so "ab1 " and "AB1" fall into one group keyed by the first spelling met.
            // Example: a code with 3 knives spread over maps A and B, out of 4 selected, gets
            // Mapas = 2 and the detail "2 de 4 mapa(s) · 3 faca(s) · PCP …". The title takes the
            // Material of the first item. Units are normalized and de-duplicated, with null shown
            // as empty. Rows are sorted by most maps, then by code.
            var opcoes = mapas.SelectMany(m => m.ItensDeCorte().Select(i => new { Mapa = m, Item = i }))
                .Where(x => !string.IsNullOrWhiteSpace(x.Item.Codigo))
                .GroupBy(x => x.Item.Codigo.Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(g => new OpcaoDeMaterial
                {
                    Codigo = g.Key,
                    Mapas = g.Select(x => x.Mapa).Distinct().Count(),
                    Titulo = g.Key + "  " + g.First().Item.Material,
                    Detalhe = string.Format("{0} de {1} mapa(s)  ·  {2} faca(s)  ·  PCP {3} {4}",
                        g.Select(x => x.Mapa).Distinct().Count(), mapas.Count, g.Count(),
                        g.Sum(x => x.Item.ConsumoPcp).ToString("0.000", PtBr),
                        string.Join("/", g.Select(x => UnidadesDeConsumo.Normalizar(x.Item.Unidade) ?? "").Distinct().ToList())),
                    SemVinculo = g.Where(x => string.IsNullOrWhiteSpace(x.Item.TipoDePeca)).Select(x => "[" + x.Mapa.Mapa + "] " + x.Item.Faca).ToList()
                })
                .Where(o => o.Mapas >= 2)
                .OrderByDescending(o => o.Mapas).ThenBy(o => o.Codigo)
                .ToList();

            lstMateriais.ItemsSource = opcoes;
            if (opcoes.Count > 0)
            {
                // Selecting the first row fires SelectionChanged, so its unlinked-knife warning
                // shows at once.
                lstMateriais.SelectedIndex = 0;
            }
            else
            {
                txtMensagem.Text += "\n\nNenhum material aparece em dois ou mais destes mapas - não há o que agrupar.";
                // With no rows, the following AtualizarContagem also disables Criar, since zero
                // rows are checked.
                btnMarcarTodos.IsEnabled = false; btnDesmarcarTodos.IsEnabled = false;
            }
            AtualizarContagem();
        }

        /// <summary>Escolha feita. null = cancelou ou entendeu que não há nada para agrupar.</summary>
        public static List<string> Escolher(Window dono, IList<MapaDeCorte> mapas)
        {
            var janela = new FrmNovoEncaixeAgrupado(mapas) { Owner = dono };
            AjudaDeContexto.Ligar(janela);
            // Only btnCriar_Click sets DialogResult to true, and it sets CodigosEscolhidos first.
            return janela.ShowDialog() == true ? janela.CodigosEscolhidos : null;
        }

        /// <summary>
        /// Reads the rows back from ItemsSource, so these are the same objects the checkboxes edit.
        /// </summary>
        private IEnumerable<OpcaoDeMaterial> Opcoes => lstMateriais.ItemsSource as IEnumerable<OpcaoDeMaterial> ?? Enumerable.Empty<OpcaoDeMaterial>();

        private void AtualizarContagem()
        {
            int total = Opcoes.Count(), marcados = Opcoes.Count(o => o.Marcado);
            txtContagem.Text = total == 0 ? "" : string.Format("{0} de {1} material(is) marcado(s)", marcados, total);
            btnCriar.IsEnabled = marcados > 0;
        }

        private void MarcarTodos(bool marcar)
        {
            foreach (var o in Opcoes)
            {
                o.Marcado = marcar;
            }
            // The rows raise no change events, so the list must be redrawn to show the new check
            // state.
            lstMateriais.Items.Refresh();
            AtualizarContagem();
        }

        private void btnMarcarTodos_Click(object sender, RoutedEventArgs e) { MarcarTodos(true); }
        private void btnDesmarcarTodos_Click(object sender, RoutedEventArgs e) { MarcarTodos(false); }
        private void chkMaterial_Click(object sender, RoutedEventArgs e) { AtualizarContagem(); }

        /// <summary>O item selecionado na lista (não o marcado) mostra as facas do material que estão sem peça vinculada.</summary>
        private void lstMateriais_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var opcao = lstMateriais.SelectedItem as OpcaoDeMaterial;
            if (opcao == null || opcao.SemVinculo.Count == 0)
            {
                txtAvisos.Visibility = Visibility.Collapsed;
                return;
            }
            txtAvisos.Visibility = Visibility.Visible;
            // Shows at most 8 entries; for example, 11 unlinked knives give 8 lines plus "... e
            // mais 3".
            txtAvisos.Text = string.Format("⚠ {0} faca(s) sem peça do desenho vinculada - não entram no encaixe. ", opcao.SemVinculo.Count)
                             + "Vincule na Conferência de consumo de cada mapa:\n  " + string.Join("\n  ", opcao.SemVinculo.Take(8))
                             + (opcao.SemVinculo.Count > 8 ? string.Format("\n  ... e mais {0}", opcao.SemVinculo.Count - 8) : "");
        }

        private void btnCriar_Click(object sender, RoutedEventArgs e)
        {
            var marcados = Opcoes.Where(o => o.Marcado).Select(o => o.Codigo).ToList();
            // Guards a direct click even though Criar is disabled when nothing is checked.
            if (marcados.Count == 0)
            {
                return;
            }

            CodigosEscolhidos = marcados;
            // Setting DialogResult closes the modal window and makes ShowDialog return true.
            DialogResult = true;
        }

        private void btnCancelar_Click(object sender, RoutedEventArgs e) { DialogResult = false; }
    }
}
