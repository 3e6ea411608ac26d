/*
 * Handles the state changes that can be made to cutting maps from this window: reopening cut maps,
 * moving pending cutting files to another machine, and deleting a map. Reopening and machine
 * changes each build a list of selected maps and a per-map delegate, then pass both to
 * MudarSituacao. MudarSituacao applies the change to each map on its own, collects the warnings,
 * reloads the list and reports a summary. Deletion reads the reserved leftover counts before
 * asking for confirmation, so the question can state them. It then deletes the map file, frees the
 * source maps of a grouped layout and returns the leftovers, in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using BridaRix.Application;
using BridaRix.Application.Interfaces;
using BridaRix.Domain.Consumo;

namespace BridaRix
{
    public partial class FrmMapasDeCorte
    {
        private static DateTime _ultimaPublicacao = DateTime.MinValue;
        private static readonly object _travaPublicacao = new object();

        /// <summary>
        /// Compares ignoring case and surrounding whitespace, with null treated as empty, so
        /// TextosIguais(null, "  ") is true and TextosIguais(" ab", "AB") is true.
        /// </summary>
        internal static bool TextosIguais(string a, string b)
        {
            return string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Volta os mapas selecionados de Cortados para Pendentes; os arquivos de corte voltam
        /// para Cortes\Pendentes. Encaixes agrupados reabrem primeiro e atualizam os mapas de origem.</summary>
        private void btnReabrir_Click(object sender, RoutedEventArgs e)
        {
            // The full selection is kept only to choose the message, telling "nothing selected"
            // apart from "nothing selected is cut".
            var marcados = Selecionados;
            var selecionados = marcados.Where(m => m.Cortado).ToList();
            if (selecionados.Count == 0)
            {
                Mensagem.Show(this, marcados.Count == 0
                    ? "Selecione na lista os mapas cortados que devem voltar para Pendentes (filtro \"Cortados\")."
                    : "Nenhum dos mapas selecionados está marcado como cortado.",
                    "BridaRix", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var msg = selecionados.Count == 1
                ? $"Reabrir o mapa {selecionados[0].Numero}?"
                : $"Reabrir {selecionados.Count} mapas?\n\n  " + string.Join(", ", selecionados.Select(m => m.Numero));
            msg += "\n\nO mapa volta para Producao\\Mapas\\Pendentes e os arquivos de corte voltam para Cortes\\Pendentes\\Laser|Mesa.";
            if (Mensagem.Show(this, msg, "Reabrir", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            // OrderBy is stable, so grouped layouts (key 0) move ahead of the others and keep
            // their relative order. They reopen and update their source maps before any source map
            // in the same selection is processed.
            selecionados = selecionados.OrderBy(m => MapaAgrupado.Eh(m.Mapa) ? 0 : 1).ToList();
            MudarSituacao(selecionados, m =>
            {
                // Warnings from updating the source maps are added to the change's own list, so
                // MudarSituacao reports them prefixed with this map's number.
                var mudanca = _mapas.Reabrir(ProjetoDo(m)?.Pasta, m.Arquivo);
                if (MapaAgrupado.Eh(m.Mapa))
                    mudanca.Avisos.AddRange(AtualizarOrigens(m.Mapa, remover: false, cortado: false));
                return mudanca;
            }, "reaberto(s)");
        }

        /// <summary>Passa os arquivos de corte ainda não cortados dos mapas pendentes selecionados para a
        /// máquina escolhida na janela.</summary>
        private void btnMaquinaDeCorte_Click(object sender, RoutedEventArgs e)
        {
            var marcados = Selecionados;
            // Skips maps with no loaded data, maps already cut and Legado maps, which the message
            // below describes as old maps still in the project.
            var pendentes = marcados.Where(m => m.Mapa != null && !m.Cortado && !m.Legado).ToList();
            // Produces one row per cutting file. Only files with no CortadoEm, not discarded and
            // with a path are kept. A map without Resultado contributes no rows.
            var linhas = pendentes
                .SelectMany(m => (m.Mapa.Resultado?.ArquivosDeCorte ?? new List<ArquivoDeCorteGerado>())
                    .Where(a => string.IsNullOrWhiteSpace(a.CortadoEm) && !OpcoesDeCorte.Descartado(a)
                                && !string.IsNullOrWhiteSpace(a.Caminho))
                    .Select(a => new JanelaDaMaquinaDeCorte.Linha(m.Numero, m.Arquivo, a)))
                .ToList();
            if (linhas.Count == 0)
            {
                Mensagem.Show(this, marcados.Count == 0
                    ? "Selecione na lista os mapas pendentes cujos arquivos de corte devem mudar de máquina."
                    : "Os mapas selecionados não têm arquivos de corte esperando corte (sem arquivos gerados, "
                      + "já cortados, ou mapa antigo ainda no projeto).",
                    "Máquina de corte", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var janela = new JanelaDaMaquinaDeCorte(linhas) { Owner = this };
            if (janela.ShowDialog() != true)
                return;

            // Groups the chosen rows case-insensitively by map file. For example, rows x and y of
            // map A and row z of map B give {A: [x, y], B: [z]}. The filter on the next line keeps
            // only maps present in this dictionary, so the porMapa[m.Arquivo] lookup always finds
            // its key.
            var porMapa = janela.Escolhidas.GroupBy(l => l.ArquivoDoMapa, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Select(l => l.Nome).ToList(), StringComparer.OrdinalIgnoreCase);
            MudarSituacao(pendentes.Where(m => porMapa.ContainsKey(m.Arquivo)).ToList(), m =>
                _mapas.TrocarMaquina(m.Arquivo, porMapa[m.Arquivo], janela.Maquina),
                "com arquivos passados para a máquina " + janela.Maquina);
        }

        /// <summary>
        /// Runs mudar on each map and counts successes and moved files, then reloads the list and
        /// shows one summary. The feito text completes the sentence "N mapa(s) ...".
        /// </summary>
        private void MudarSituacao(List<MapaEncontrado> mapas, Func<MapaEncontrado, MudancaDeSituacaoDoMapa> mudar,
                                   string feito)
        {
            int ok = 0, arquivos = 0;
            var avisos = new List<string>();
            string ultimo = null;
            // The wait cursor is cleared in finally. The per-map catch already absorbs change
            // failures, so this mainly guards the loop itself.
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            try
            {
                foreach (var m in mapas)
                {
                    // Each map fails independently. Its exception becomes a warning with only the
                    // first line of the message, and the loop moves on to the next map, so ok and
                    // arquivos count successes only.
                    try
                    {
                        var mudanca = mudar(m);
                        ok++;
                        arquivos += mudanca.ArquivosMovidos;
                        // Keeps the file of the last successful change for Carregar. It stays null
                        // when no change succeeded.
                        ultimo = mudanca.Arquivo;
                        avisos.AddRange(mudanca.Avisos.Select(a => m.Numero + ": " + a));
                    }
                    catch (Exception ex)
                    {
                        avisos.Add(m.Numero + ": " + ex.Message.Split('\n')[0] + " (não mudou)");
                    }
                }
            }
            finally { Mouse.OverrideCursor = null; }

            Carregar(ultimo);
            var msg = $"{ok} mapa(s) {feito}  ·  {arquivos} arquivo(s) de corte movido(s).";
            // At most 20 warnings are listed. For example, 25 warnings show the first 20 followed
            // by "... e mais 5".
            if (avisos.Count > 0)
                msg += "\n\nAvisos:\n  " + string.Join("\n  ", avisos.Take(20))
                       + (avisos.Count > 20 ? $"\n  ... e mais {avisos.Count - 20}" : "");
            // Any warning turns the summary into a modal message box; otherwise a notification is
            // shown without waiting for the user.
            if (avisos.Count > 0)
                Mensagem.Show(this, msg, "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
            else
                Mensagem.Notificar(this, msg, 3200);
        }

        /// <summary>Exclui o arquivo XML do mapa escolhido (na produção); a exclusão fica registrada no
        /// histórico do projeto do modelo. Sobras reservadas voltam ao estoque e, em encaixe agrupado,
        /// o material volta a ficar livre nos mapas de origem.</summary>
        private void btnExcluir_Click(object sender, RoutedEventArgs e)
        {
            // Only the single current map is deleted, unlike the multi-map handlers above.
            var mapa = Selecionado;
            if (mapa == null) return;
            var agrupado = MapaAgrupado.Eh(mapa.Mapa);

            // Antes da confirmação, diz o que vai voltar ao estoque; se não der para ler, segue sem esse dado.
            GradePersonalizadaService grade = null;
            int sobrasNaGrade = 0;
            // Only uncut custom grids have reservations to return. The count adds Direito and
            // Esquerdo over the reserved units, so units of (2, 1) and (0, 3) give 6. On a read
            // error the count stays 0, so the return step below is skipped.
            if (GradePersonalizada.Eh(mapa.Mapa) && !mapa.Cortado)
            {
                try
                {
                    grade = GradePersonalizadaService.Criar(_mapas, Producao());
                    sobrasNaGrade = grade.SobrasReservadas(mapa.Mapa).Sum(u => u.Direito + u.Esquerdo);
                }
                catch (Exception ex) { Registrar("excluir grade personalizada: ler o estoque de sobras", ex); }
            }

            EstoqueDeSobrasService servicoSobras = null;
            int sobrasNoEncaixe = 0;
            // Any uncut map with loaded data may have leftovers reserved by its layout. These are
            // looked up by the map's Guid and number and counted the same way as above.
            if (!mapa.Cortado && mapa.Mapa != null)
            {
                try
                {
                    var pasta = Producao();
                    if (pasta != null)
                    {
                        servicoSobras = new EstoqueDeSobrasService(pasta);
                        sobrasNoEncaixe = servicoSobras.Ler()
                            .UsosDoMapa(mapa.Mapa.Guid, mapa.Mapa.Mapa).Sum(u => u.Direito + u.Esquerdo);
                    }
                }
                catch (Exception ex) { Registrar("excluir mapa: ler o estoque de sobras", ex); }
            }

            // The question states only the consequences that apply. A cut custom grid gets an
            // explicit note that its leftovers are not returned.
            var pergunta = $"Excluir o mapa {mapa.Numero}?\n\n" +
                $"O arquivo do mapa é apagado (fica registrado no histórico do projeto do modelo)." +
                (agrupado ? $"\n\nEncaixe agrupado: o material volta a ficar livre nos mapas de origem " +
                            "(entra de novo no encaixe de cada um)." : "") +
                (sobrasNaGrade > 0 ? $"\n\nGrade personalizada: as {sobrasNaGrade} peça(s) reservadas no estoque de " +
                                     "sobras voltam ao estoque." : "") +
                (sobrasNoEncaixe > 0 ? $"\n\nEncaixe: as {sobrasNoEncaixe} peça(s) do estoque de sobras " +
                                       "reservadas para ele voltam ao estoque." : "") +
                (GradePersonalizada.Eh(mapa.Mapa) && mapa.Cortado
                    ? "\n\nGrade personalizada já cortada: as peças do estoque de sobras foram usadas e NÃO " +
                      "voltam ao estoque." : "");
            if (Mensagem.Show(this, pergunta, "BridaRix", MessageBoxButton.YesNo, MessageBoxImage.Warning)
                != MessageBoxResult.Yes)
                return;

            try
            {
                // The map file is deleted first. If that delete throws, the source maps are not
                // freed and leftover pieces are not returned.
                _mapas.ExcluirMapa(ProjetoDo(mapa)?.Pasta, mapa.Arquivo);
                if (agrupado)
                {
                    // remover: true frees the material in each source map. Its warnings are shown
                    // but do not stop the leftover returns that follow.
                    var avisos = AtualizarOrigens(mapa.Mapa, remover: true);
                    if (avisos.Count > 0)
                        Mensagem.Show(this, "Avisos ao liberar os mapas de origem:\n\n"
                            + string.Join("\n", avisos), "Encaixe agrupado",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                // Runs only when the earlier read found reservations and the service was built. A
                // failure here is caught locally because the map is already deleted; the outer
                // catch would wrongly report that deletion failed.
                if (sobrasNoEncaixe > 0 && servicoSobras != null)
                {
                    try
                    {
                        servicoSobras.Alterar(est =>
                            est.Devolver(mapa.Mapa.Guid, mapa.Mapa.Mapa, Environment.UserName, registrar: true));
                    }
                    catch (Exception ex)
                    {
                        Registrar("excluir mapa: devolver as sobras do encaixe", ex);
                        Mensagem.Erro(this,
                            $"O mapa {mapa.Numero} foi excluído, mas as {sobrasNoEncaixe} peça(s) reservadas pelo "
                            + "encaixe não voltaram ao estoque de sobras.", ex,
                            "Ajuste o estoque à mão em \"Estoque de sobras...\" (as reservas são do mapa "
                            + mapa.Numero + ").", "BridaRix");
                    }
                }
                // Same pattern for the custom grid's reservations, using the service created
                // during the read. Each return step is reported separately, so one failing does
                // not prevent the other.
                if (sobrasNaGrade > 0 && grade != null)
                {
                    try { grade.DevolverSobras(mapa.Mapa, Environment.UserName); }
                    catch (Exception ex)
                    {
                        Registrar("excluir grade personalizada: devolver as sobras", ex);
                        Mensagem.Erro(this,
                            $"O mapa {mapa.Numero} foi excluído, mas as {sobrasNaGrade} peça(s) reservadas não "
                            + "voltaram ao estoque de sobras.", ex,
                            "Ajuste o estoque à mão em \"Estoque de sobras...\" (as reservas são do mapa "
                            + mapa.Numero + ").", "BridaRix");
                    }
                }
                // Reloads without a file name to reselect, as MudarSituacao does when no change
                // succeeded.
                Carregar(null);
            }
            catch (Exception ex)
            {
                // Reached when ExcluirMapa throws, and also when updating the source maps throws.
                Mensagem.Erro(this, "Não foi possível excluir o mapa " + mapa.Numero + ".", ex,
                    "Confira se o arquivo do mapa não está aberto em outro programa ou computador e tente de novo.",
                    "BridaRix");
            }
        }
    }
}
