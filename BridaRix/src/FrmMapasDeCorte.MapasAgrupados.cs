/*
 * Handles the buttons of the cutting-maps tab: opening the leftover stock, refreshing the panel,
 * writing a materials survey PDF, and building a grouped nesting that merges the knives of one
 * material from several maps. The grouped flow runs in order: filter the selection, let the user
 * choose material codes, leave out each material already grouped in a given map, drop codes left
 * in fewer than two maps, build and check the grouped map, save it, mark its origins, and reload
 * the list. Only after the grouped nesting is opened does it offer a batch nesting of what remains
 * in each origin map.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using BridaRix.Application;
using BridaRix.Application.Interfaces;
using BridaRix.Domain.Consumo;

namespace BridaRix
{
    /// <summary>
    /// A aba "Mapas de corte": estoque de sobras, painel, levantamento de materiais e
    /// o encaixe agrupado - vários mapas que usam o mesmo material em um encaixe só.
    /// </summary>
    public partial class FrmMapasDeCorte
    {
        // ==================================================================================
        // Estoque de sobras
        // ==================================================================================

        /// <summary>Abre a tela do estoque de sobras da produção.</summary>
        private void btnSobras_Click(object sender, RoutedEventArgs e)
        {
            // Producao() can come back null when the working directory cannot be reached, and the
            // stock screen is then never opened.
            PastasDaProducao producao = Producao();
            if (producao == null)
            {
                Mensagem.Show(this, "O diretório de trabalho não está acessível.",
                    "Estoque de sobras", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Passes the first selected entry that has a loaded map, or null when no selected
            // entry has one.
            var atual = Selecionados.FirstOrDefault(m => m.Mapa != null)?.Mapa;
            FrmEstoqueDeSobras.Abrir(this, producao, atual);
        }

        // ==================================================================================
        // Painel e levantamento de materiais
        // ==================================================================================

        private void btnPainel_Click(object sender, RoutedEventArgs e)
        {
            // Without an open project the list's items go to the panel, or null if ItemsSource is
            // not an IList of MapaEncontrado; with a project, null is passed.
            AtualizarPainel(_projeto == null ? lstMapas.ItemsSource as IList<MapaEncontrado> : null, true);
        }

        private void btnLevantamento_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // With nothing selected, the handler falls back to every map in the list, but only
                // after the user confirms.
                var escolhidos = Selecionados;
                if (escolhidos.Count == 0)
                {
                    // Entries whose map did not load are left out, so the count in the question
                    // covers only usable maps.
                    var todos = lstMapas.Items.OfType<MapaEncontrado>().Where(m => m.Mapa != null).ToList();
                    if (todos.Count == 0)
                    {
                        Mensagem.Show(this, "Nenhum mapa na lista.", "Levantamento de materiais",
                            MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }
                    if (Mensagem.Show(this, "Nenhum mapa selecionado. Fazer o levantamento dos "
                            + todos.Count + " mapa(s) que estão na lista agora?\n\n" +
                            "(Para escolher, selecione os mapas com Ctrl ou Shift e clique de novo.)",
                            "Levantamento de materiais", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    {
                        return;
                    }
                    escolhidos = todos;
                }

                var mapas = escolhidos.Select(m => m.Mapa).ToList();
                var cadastro = Materiais();
                // The lookup callback returns null for every code when there is no material
                // registry; otherwise it returns the registry entry, or a default one, together
                // with whether the code really exists.
                var linhas = RelatorioDeMateriaisPdf.Levantar(mapas, (codigo, nome) => cadastro == null ? null
                    : Tuple.Create(cadastro.ObterOuPadrao(codigo, nome, out bool existe), existe));
                if (linhas.Count == 0)
                {
                    Mensagem.Show(this, "Os mapas escolhidos não têm materiais de corte (facas em ML ou M2).",
                        "Levantamento de materiais", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // The production folders of _saidas are preferred, and the handler falls back to
                // deriving them from _diretorio; if both fail, the survey is computed but never
                // written.
                PastasDaProducao producao = _saidas?.Producao ?? PastasDaProducao.Do(_diretorio);
                if (producao == null)
                {
                    Mensagem.Show(this, "Configure o diretório de trabalho (Config → Configurar Projetos) para gravar o relatório.",
                        "Levantamento de materiais", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // One timestamp feeds both the file name and the report, so the two always agree.
                DateTime gerado = DateTime.Now;
                string arquivo = Path.Combine(producao.RelatoriosPdf, RelatorioDeMateriaisPdf.NomeDoArquivo(gerado));
                // The wait cursor is reset in finally, so a failure in Gerar still restores it
                // before the outer catch reports the error.
                Mouse.OverrideCursor = Cursors.Wait;
                try { RelatorioDeMateriaisPdf.Gerar(mapas, linhas, Environment.UserName, gerado, arquivo); }
                finally { Mouse.OverrideCursor = null; }

                // Lines flagged Pendente are counted for the notice; for example, 5 lines from 3
                // maps with 2 pending read "Levantamento gerado: 5 material(is) de 3 mapa(s) - 2 a
                // conferir no cadastro."
                int pendentes = linhas.Count(l => l.Pendente);
                Mensagem.Notificar(this, "Levantamento gerado: " + linhas.Count + " material(is) de " + mapas.Count + " mapa(s)"
                    + (pendentes > 0 ? " - " + pendentes + " a conferir no cadastro." : "."), 3200);
                // Starting the PDF path opens it with the associated program; if that throws, the
                // user is shown where the file was saved instead.
                try { System.Diagnostics.Process.Start(arquivo); }
                catch
                {
                    Mensagem.Show(this, "Relatório gravado em:\n" + arquivo, "Levantamento de materiais",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                // This catch covers the whole handler, including the survey, the folder lookup and
                // the PDF generation.
                Mensagem.Erro(this, "Não foi possível gerar o levantamento de materiais.", ex, null, "BridaRix");
            }
        }

        // ==================================================================================
        // O encaixe agrupado (vários mapas na mesma folha)
        // ==================================================================================

        private void btnEncaixeAgrupado_Click(object sender, RoutedEventArgs e)
        {
            if (!PodeEncaixarAgrupado()) { return; }

            // Grouped maps are removed from the selection here, so a grouped map can never become
            // an entry of another grouped map.
            var escolhidos = Selecionados.Where(m => !MapaAgrupado.Eh(m.Mapa)).ToList();
            if (escolhidos.Count < 2)
            {
                Mensagem.Show(this, "Selecione dois ou mais mapas na lista (Ctrl ou Shift + clique) - "
                    + "as facas do material escolhido, em todos eles, vão para um encaixe só." +
                    "\n\nMapas agrupados não entram em outro agrupado.",
                    "Encaixe agrupado", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Maps already marked as cut can only be left out; answering No cancels the whole
            // action rather than including them.
            var jaCortados = escolhidos.Where(m => m.Cortado).ToList();
            if (jaCortados.Count > 0)
            {
                var ok = Mensagem.Show(this,
                    jaCortados.Count + " mapa(s) já marcado(s) como cortado(s): "
                    + string.Join(", ", jaCortados.Select(m => m.Numero)) + ".\n\n" +
                    "Deixar esses mapas de fora do agrupado?",
                    "Encaixe agrupado", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (ok != MessageBoxResult.Yes) { return; }
                escolhidos = escolhidos.Where(m => !m.Cortado).ToList();
                if (escolhidos.Count < 2)
                {
                    Mensagem.Show(this, "Sobrou menos de dois mapas pendentes - não há o que agrupar.",
                        "Encaixe agrupado", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
            }

            // The dialog returns the chosen material codes; null or an empty list means the user
            // cancelled.
            var codigos = FrmNovoEncaixeAgrupado.Escolher(this, escolhidos.Select(m => m.Mapa).ToList());
            if (codigos == null || codigos.Count == 0) { return; }

            // Every selected map is checked against every chosen code, so 3 maps and 2 codes give
            // 6 checks; only pairs where that material is already in a grouped map for that map
            // are kept.
            var jaAgrupados = escolhidos
                .SelectMany(m => codigos.Select(c => new { Mapa = m, Codigo = c, Marca = MapaAgrupado.EmAgrupado(m.Mapa, c) }))
                .Where(x => x.Marca != null).ToList();
            if (jaAgrupados.Count > 0)
            {
                // At most 15 pairs are listed, and the rest are summarised, so 18 pairs end with
                // "... e mais 3".
                var lista = string.Join("\n", jaAgrupados.Take(15)
                    .Select(x => "  " + x.Mapa.Numero + " · " + x.Codigo + " → " + x.Marca.MapaAgrupado))
                    + (jaAgrupados.Count > 15 ? "\n  ... e mais " + (jaAgrupados.Count - 15) : "");
                var ok = Mensagem.Show(this,
                    "Estes materiais já estão em encaixe agrupado nestes mapas:\n\n" + lista +
                    "\n\nDeixar de fora? (Só o material naquele mapa. Para mudar, exclua o agrupado antigo: os mapas voltam a ter o material livre.)",
                    "Encaixe agrupado", MessageBoxButton.YesNo, MessageBoxImage.Question);
                // Yes leaves out only those map and code pairs; No cancels everything.
                if (ok != MessageBoxResult.Yes) { return; }
            }
            // Excluded codes are stored per list entry in case-insensitive sets, and these sets
            // are reused by Sobrando and by each Entrada.
            Dictionary<MapaEncontrado, HashSet<string>> deFora = jaAgrupados
                .GroupBy(x => x.Mapa)
                .ToDictionary(g => g.Key, g => new HashSet<string>(g.Select(x => x.Codigo), StringComparer.OrdinalIgnoreCase));

            // Os materiais que cada mapa leva ao agrupado: os escolhidos que ele tem, menos os que já
            // estão em outro agrupado nele.
            IEnumerable<string> Sobrando(MapaEncontrado mapa, Dictionary<MapaEncontrado, HashSet<string>> fora) =>
                codigos.Where(c => !(fora.TryGetValue(mapa, out var deForaDoMapa) && deForaDoMapa.Contains(c))
                                   && MapaAgrupado.FacasDoMaterial(mapa.Mapa, c).Count > 0);
            // Um material que sobra em menos de dois mapas não tem com quem agrupar.
            bool QueSobram(string codigo) => escolhidos.Count(m => Sobrando(m, deFora).Contains(codigo, StringComparer.OrdinalIgnoreCase)) < 2;

            // A code is kept only if at least two maps still carry it, meaning it is not excluded
            // for that map and the map has knives of that material. For example, code A left in
            // maps 1 and 2 stays, while code B left only in map 3 is dropped.
            var quaisSobram = codigos.Where(QueSobram).ToList();
            // Except compares case-insensitively and also returns distinct codes, so a code chosen
            // twice reaches Gerar once.
            codigos = codigos.Except(quaisSobram, StringComparer.OrdinalIgnoreCase).ToList();
            if (codigos.Count == 0)
            {
                Mensagem.Show(this, "Nenhum material sobrou em dois ou mais mapas - não há o que agrupar.",
                    "Encaixe agrupado", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (quaisSobram.Count > 0)
            {
                Mensagem.Show(this, "Ficam fora do agrupado (sobraram em um mapa só): " + string.Join(", ", quaisSobram) + ".",
                    "Encaixe agrupado", MessageBoxButton.OK, MessageBoxImage.Information);
            }

            MapaDeCorte agrupado;
            try
            {
                // Maps whose remaining material set is empty are dropped, so MapaAgrupado.Gerar
                // never receives an entry without materials.
                var entradas = escolhidos.Where(m => Sobrando(m, deFora).Any())
                    .Select(m =>
                    {
                        // The numbering grouping comes from the map and, when found, its project;
                        // without one, the entry uses size 1 and start 0.
                        var agrupamento = Domain.Projetos.AgrupamentoDeNumeracao.DoMapa(m.Mapa, ProjetoDo(m)?.Projeto);
                        return new MapaAgrupado.Entrada
                        {
                            Mapa = m.Mapa, Arquivo = m.Arquivo,
                            CodigosDeFora = deFora.TryGetValue(m, out var deForaDoMapa) ? deForaDoMapa : new HashSet<string>(StringComparer.OrdinalIgnoreCase),
                            AgrupamentoTamanho = agrupamento?.Tamanho ?? 1,
                            AgrupamentoInicio = agrupamento?.Inicio ?? 0
                        };
                    })
                    .ToList();
                // The numbers already in the list are passed along with the remaining codes and
                // today's date to get the suggested number of the new map.
                IEnumerable<string> existentes = (lstMapas.ItemsSource as IEnumerable<MapaEncontrado>
                    ?? Enumerable.Empty<MapaEncontrado>()).Select(m => m.Numero);
                string numero = MapaAgrupado.NumeroSugerido(codigos, DateTime.Today, existentes);
                agrupado = MapaAgrupado.Gerar(entradas, codigos, numero);
            }
            catch (Exception ex)
            {
                // Any failure while building the entries or the grouped map stops here, before
                // anything is saved or any origin is touched.
                Mensagem.Erro(this, "Não foi possível montar o encaixe agrupado.", ex, null,
                    "Encaixe agrupado");
                return;
            }

            // The drawings found by this check are handed to AbrirEncaixeAgrupado; if the check
            // fails, nothing is saved.
            if (!ConferirDesenhosDoAgrupado(agrupado, out var desenhos)) { return; }

            string caminho;
            // The path returned by the save is what the list reloads and what the grouped nesting
            // opens with.
            try { caminho = _mapas.SalvarMapa(null, agrupado, null, DateTime.MinValue, forcar: false); }
            catch (Exception ex)
            {
                Mensagem.Erro(this, "Não foi possível gravar o mapa agrupado.", ex, null,
                    "Encaixe agrupado");
                return;
            }
            // The origin maps are updated only after the grouped map is saved, and any warnings
            // are shown without undoing the creation.
            var avisos = AtualizarOrigens(agrupado, remover: false, cortado: null);
            if (avisos.Count > 0)
            {
                Mensagem.Show(this, "Encaixe agrupado criado, com avisos:\n\n" + string.Join("\n", avisos),
                    "Encaixe agrupado", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            Carregar(caminho, null);
            // The batch offer is passed as a callback, so it runs only from within the grouped
            // nesting screen.
            AbrirEncaixeAgrupado(agrupado, caminho, desenhos, () => OferecerLoteDoRestante(agrupado));
        }

        private void OferecerLoteDoRestante(MapaDeCorte agrupado)
        {
            // Nothing is offered when the grouped map has no result, was cancelled, or lists no
            // origins.
            if (agrupado?.Resultado == null || agrupado.Resultado.Cancelado || agrupado.Origens == null) { return; }
            // Origin numbers are compared case-insensitively, and a null number becomes an empty
            // string.
            var numeros = new HashSet<string>(agrupado.Origens.Select(o => o.Mapa ?? ""), StringComparer.OrdinalIgnoreCase);
            IEnumerable<MapaEncontrado> mapas = lstMapas.ItemsSource as IEnumerable<MapaEncontrado>
                ?? Enumerable.Empty<MapaEncontrado>();
            // Only loaded, not-yet-cut list entries whose number appears among the origins are
            // considered.
            var pendentes = mapas
                .Where(m => m.Mapa != null && !m.Cortado && numeros.Contains(m.Numero ?? "")).ToList();
            // Restante = o que não entrou no agrupado, em cada mapa de origem.
            var origens = pendentes.Where(m => m.Mapa.ItensDeCorte().Any(
                i => !string.IsNullOrWhiteSpace(i.TipoDePeca)
                     && MapaAgrupado.EmAgrupado(m.Mapa, i.Codigo) == null)).ToList();
            // An origin stays only if it still has a cutting item with a non-blank TipoDePeca
            // whose code is not in any grouped map; when none stays, the user is told the grouped
            // map took everything.
            if (origens.Count == 0)
            {
                Mensagem.Show(this, "O encaixe agrupado " + agrupado.Mapa
                    + " levou todos os materiais destes mapas - não sobrou nada para o lote.",
                    "Encaixe agrupado", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The remaining origin maps go to the batch nesting, whose message explains that
            // grouped materials are left out and that cancelling defers the work.
            EncaixarEmLote(origens, "O encaixe agrupado " + agrupado.Mapa + " está calculado. "
                + "Agora o lote encaixa, em cada mapa de origem, os materiais que NÃO foram agrupados "
                + "- os do agrupado ficam de fora sozinhos. (Cancelar = fazer depois pelo \"Encaixe em lote\".)");
        }
    }
}
