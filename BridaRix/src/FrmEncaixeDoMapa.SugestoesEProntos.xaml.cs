/*
 * Reuses work from similar maps in the map nesting window. For materials that still lack a good
 * nest, it looks up strategies that worked on similar maps. It also looks up saved nests from
 * similar maps that can be copied here without calculating. Each lookup copies the window's fields
 * into locals, runs the search on a worker thread with Task.Run, then fills a list and shows or
 * collapses its panel. Copying a ready nest merges it with the saved result, records it in the
 * history, writes the map and reruns both lookups. The batch path reuses that copy and unchecks
 * the materials it covered, and the scrap-plate editor decides which materials get a scrap spread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using BridaRix.Application;
using BridaRix.Application.Interfaces;
using static BridaRix.Application.ReaproveitamentoDeEncaixe;
using BridaRix.Domain.Consumo;
using BridaRix.Domain.Projetos;
using Microsoft.Win32;
using WS = System.Windows;

namespace BridaRix
{
    /// <summary>Tela que roda o encaixe do mapa - escolhe quais materiais calcular -, mostra o layout e grava os arquivos de corte.</summary>
    public partial class FrmEncaixeDoMapa
    {
        /// <summary>Cópia da página marcada como alternativa, sem retalho.</summary>
        private static PaginaDoLayout ComoAlternativa(PaginaDoLayout pg) => new PaginaDoLayout
        {
            Codigo = pg.Codigo, Material = pg.Material, LarguraMm = pg.LarguraMm, ComprimentoMm = pg.ComprimentoMm, Camadas = pg.Camadas,
            Complementar = pg.Complementar, Retalho = null, MedidasDoRetalho = null, Dobra = pg.Dobra, Alternativa = true,
            Copias = pg.Copias ?? new List<CopiaDoLayout>()
        };

        /// <summary>Procura as estratégias com que mapas parecidos deram certo nos materiais ainda sem encaixe bom.</summary>
        private async void ProcurarSugestoesDeEstrategia()
        {
            // Grouped maps, batch runs, maps without a production output, and conference or
            // replacement maps are skipped, and the panel keeps whatever it showed.
            if (_agrupado != null || _lote != null || _saidas?.Producao == null || MapaDeConferencia.Eh(_mapa) || MapaDeReposicao.Eh(_mapa)) return;
            // The situation is compared by its string name, because the saved material result
            // holds it as text.
            var acima = SituacaoDoEncaixe.AcimaDoPcp.ToString();
            var gravados = _mapa.Resultado?.Materiais ?? new List<ResultadoGravadoDoMaterial>();
            // Only ungrouped materials are considered, and codes are trimmed and matched
            // case-insensitively, so "T01 " matches a saved "t01".
            var codigos = (lstMateriais.ItemsSource as IEnumerable<OpcaoDeMaterial> ?? Enumerable.Empty<OpcaoDeMaterial>())
                .Where(o => o.EmAgrupado == null).Select(o => (o.Codigo ?? "").Trim())
                .Where(c => { var m = gravados.FirstOrDefault(x => string.Equals((x.Codigo ?? "").Trim(), c, StringComparison.OrdinalIgnoreCase));
                    // Material sem ml calculado ou acima do PCP: entra na busca.
                    return m == null || m.MlCalculado == null || m.Situacao == acima; }).ToList();
            // With no candidate material the panel is hidden, so no suggestions from an earlier
            // run stay on screen.
            if (codigos.Count == 0) { pnlSugestoes.Visibility = Visibility.Collapsed; return; }
            List<SugestaoDeEstrategia> sugestoes;
            // The map and output folder are copied to locals before Task.Run, so the worker uses
            // the values from the moment of the call. A failure is only logged, and the list stays
            // as it was.
            try { var mapa = _mapa; var producao = _saidas.Producao; sugestoes = await Task.Run(() => SugestoesDeEstrategia.Procurar(mapa, producao, codigos)); }
            catch (Exception ex) { Registro.Erro("procurar estratégias de mapas parecidos", ex); return; }
            // The await can finish after the window closed, and in that case the results are
            // dropped (only when it is neither loaded nor visible).
            if (!IsLoaded && !IsVisible) return;
            Registro.Linha($"estratégias de mapas parecidos: {sugestoes.Count} para {codigos.Count} material(is)");
            lstSugestoes.ItemsSource = sugestoes.Select(s => new LinhaDeSugestao { Sugestao = s, Texto = s.Descrever() }).ToList();
            pnlSugestoes.Visibility = sugestoes.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void btnUsarSugestao_Click(object sender, RoutedEventArgs e)
        {
            // The clicked button's DataContext is the suggestion row it sits in.
            var linha = (sender as FrameworkElement)?.DataContext as LinhaDeSugestao;
            var s = linha?.Sugestao;
            if (s == null) return;
            // The map receives the result of Clonar rather than the suggestion's own object, then
            // the strategy fields are refilled from it.
            if (s.Estrategia != null) { _mapa.Estrategia = s.Estrategia.Clonar(); PreencherEstrategia(); }
            // A zero or negative attempt count keeps the current selection.
            if (s.Tentativas > 0) SelecionarTentativas(s.Tentativas);
            rbQuantidadeExata.IsChecked = s.QuantidadeExata;
            rbPecasAMais.IsChecked = !s.QuantidadeExata;
            // Per-material mode is switched on, and only the suggested material stays checked, so
            // the next calculation touches just that one. Its layers are replaced only when the
            // suggestion gives a positive count.
            chkPorMaterial.IsChecked = true;
            foreach (var o in lstMateriais.ItemsSource as IEnumerable<OpcaoDeMaterial> ?? Enumerable.Empty<OpcaoDeMaterial>())
            {
                var marcado = string.Equals((o.Codigo ?? "").Trim(), s.Codigo, StringComparison.OrdinalIgnoreCase);
                o.Marcado = marcado;
                if (marcado && s.Camadas > 0) o.Camadas = s.Camadas;
            }
            // The options were changed in place, so the list must re-read them to show the new
            // checks and layers.
            lstMateriais.Items.Refresh();
            txtRodape.Text = $"Estratégia do mapa {s.Mapa} aplicada ao material {s.Codigo} (só ele marcado). Clique em \"Calcular encaixe\" - os outros materiais do encaixe gravado continuam como estão.";
        }

        /// <summary>Procura os encaixes gravados de mapas parecidos que servem para estes materiais e mostra. Não calcula nada.</summary>
        private async void ProcurarEncaixesProntos()
        {
            // These are the same guards as the strategy lookup, plus custom-grade maps.
            if (_agrupado != null || _lote != null || _saidas?.Producao == null || MapaDeConferencia.Eh(_mapa) || MapaDeReposicao.Eh(_mapa) || GradePersonalizada.Eh(_mapa)) return;
            var busca = ++_buscaDeProntos;
            var codigos = (lstMateriais.ItemsSource as IEnumerable<OpcaoDeMaterial> ?? Enumerable.Empty<OpcaoDeMaterial>())
                .Where(o => o.EmAgrupado == null).Select(o => (o.Codigo ?? "").Trim()).Where(c => c.Length > 0).ToList();
            if (codigos.Count == 0) { pnlProntos.Visibility = Visibility.Collapsed; return; }
            List<EncaixePronto> prontos;
            try { prontos = await BuscarProntosAsync(codigos); }
            catch (Exception ex) { Registro.Erro("procurar encaixes prontos", ex); return; }
            // If calls 3 and 4 overlap and 3 finishes last, _buscaDeProntos is already 4, so the
            // older result is discarded.
            if (busca != _buscaDeProntos || (!IsLoaded && !IsVisible)) return;
            Registro.Linha($"encaixes prontos para o mapa {_mapa.Mapa}: {prontos.Count}");
            lstProntos.ItemsSource = prontos.Select(p => new LinhaDeEncaixePronto { Pronto = p, Texto = p.Descrever() }).ToList();
            pnlProntos.Visibility = prontos.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private Task<List<EncaixePronto>> BuscarProntosAsync(List<string> codigos)
        {
            // Fields and the history are read on the UI thread into locals. Only the material
            // lookup and the search itself run on the worker.
            var mapa = _mapa; var pastas = _saidas.Producao; var historico = Historico(); var materiais = _materiais; var ancoragem = _ancoragemMm;
            return Task.Run(() => ReaproveitamentoDeEncaixe.ProcurarProntos(mapa, pastas, materiais.Obter(out _), historico, ancoragem, codigos, 5));
        }

        /// <summary>Com "Calcular de todos os mapas" rodando: antes de calcular cada mapa, vê se já existe um encaixe pronto que sirva - se servir, usa o dele em vez do novo. Devolve quantos materiais acabaram aproveitados.</summary>
        private async Task<int> AproveitarProntosNoLote()
        {
            // This works only inside a batch run. Outside one, or for the excluded map kinds, it
            // reports 0 materials reused.
            if (_lote == null || _agrupado != null || _saidas?.Producao == null || MapaDeConferencia.Eh(_mapa) || MapaDeReposicao.Eh(_mapa) || GradePersonalizada.Eh(_mapa)) return 0;
            var opcoes = (lstMateriais.ItemsSource as IEnumerable<OpcaoDeMaterial> ?? Enumerable.Empty<OpcaoDeMaterial>()).ToList();
            var aproveitados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Um encaixe pronto pode cobrir mais de um material: a cada rodada procura de novo com os que ainda não foram aproveitados, até os materiais marcados acabarem ou não surgir mais nada.
            for (var rodada = 0; rodada < 6; rodada++)
            {
                // Each round rebuilds the list from checked, ungrouped codes not yet covered. The
                // loop stops after 6 rounds at most.
                var codigos = opcoes.Where(o => o.Marcado && o.EmAgrupado == null).Select(o => (o.Codigo ?? "").Trim()).Where(c => c.Length > 0 && !aproveitados.Contains(c)).ToList();
                if (codigos.Count == 0) break;
                txtProgresso.Text = "Procurando encaixes prontos (mesmo modelo, grade e peças)...";
                List<EncaixePronto> prontos;
                try { prontos = await BuscarProntosAsync(codigos); }
                catch (Exception ex) { Registro.Erro("procurar encaixes prontos (lote)", ex); break; }
                // Only the best-ranked ready nest of each round is used. The next round searches
                // again for what remains.
                var primeiro = prontos.FirstOrDefault();
                if (primeiro == null) break;
                // The covered codes are taken before copying, from the first entry of each
                // material's list.
                var cobertos = primeiro.Materiais.Values.Select(v => (v[0].Codigo ?? "").Trim()).ToList();
                // The copy is called with gerar false, so no cutting files are made per map. A
                // failed copy ends the search, and the rest stays checked for calculation.
                if (!AproveitarEncaixePronto(primeiro, false)) break;
                foreach (var c in cobertos) aproveitados.Add(c);
                _avisosDoLote.Add($"encaixe pronto do mapa {primeiro.Origem.Numero} aproveitado, sem calcular: {string.Join(", ", cobertos)}");
            }
            txtProgresso.Text = "";
            if (aproveitados.Count > 0)
            {
                // Covered materials are unchecked, so they are no longer marked for calculation in
                // this map.
                foreach (var o in opcoes.Where(o => aproveitados.Contains((o.Codigo ?? "").Trim()))) o.Marcado = false;
                lstMateriais.Items.Refresh();
            }
            // For example, round 1 covers A and B, round 2 covers C, and round 3 finds nothing, so
            // this returns 3.
            return aproveitados.Count;
        }

        /// <summary>"Aproveitar o encaixe pronto" de uma linha: copia o encaixe para este mapa e grava o mapa - sem o "Calcular encaixe".</summary>
        private void btnAproveitarPronto_Click(object sender, RoutedEventArgs e)
        {
            var linha = (sender as FrameworkElement)?.DataContext as LinhaDeEncaixePronto;
            if (linha?.Pronto == null) return;
            // A non-null cancellation source means a calculation is running, and copying now would
            // race with its result.
            if (_cancelamento != null) { txtRodape.Text = "Espere o cálculo terminar (ou cancele) para aproveitar um encaixe pronto."; return; }
            AproveitarEncaixePronto(linha.Pronto);
        }

        /// <summary>Copia um encaixe pronto para este mapa e grava o mapa. False se não concluiu.</summary>
        private bool AproveitarEncaixePronto(EncaixePronto pronto, bool gerar = true)
        {
            var numero = pronto.Origem.Numero;
            ResultadoGravadoDoMapa resultado;
            LayoutDoEncaixe layout;
            // If copying throws, nothing in the window has changed yet. In a batch the failure
            // becomes a warning that the material is calculated instead, and otherwise a message
            // box is shown.
            try { resultado = ReaproveitamentoDeEncaixe.CopiarPronto(pronto, _mapa, out layout); }
            catch (Exception ex)
            {
                Registro.Erro("aproveitar o encaixe pronto do mapa " + numero, ex);
                if (_lote != null) _avisosDoLote.Add($"encaixe pronto do mapa {numero} não aproveitado ({ex.Message}) - calculado");
                else Mensagem.Show(this, "Não foi possível aproveitar o encaixe do mapa " + numero + ":\n" + ex.Message, "Encaixe pronto", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return false;
            }
            var hist = Historico(); var mapaAtual = _mapa.Resultado;
            // Before the saved result is replaced, it is written to the history as active when it
            // has no history id yet, so the history also holds the previous nest.
            if (hist != null && mapaAtual != null && string.IsNullOrEmpty(mapaAtual.IdDoHistorico))
                try { hist.Gravar(_mapa, mapaAtual, LayoutDoArquivo(mapaAtual.ArquivoDoEncaixe), null, ativo: true, origem: "Anterior ao histórico"); } catch (Exception ex) { Registro.Erro("guardar o encaixe anterior no histórico", ex); }
            _layout = layout;
            _resultado = null;           // não há resultado do algoritmo (só o que foi copiado)
            // Generated pages belong to the old layout and are cleared.
            _paginasGeradas = null;
            // A null merge result means no other materials were kept, and the footer text depends
            // on it.
            var mesclados = MesclarComOAnterior(mapaAtual, resultado);   // mantém os outros materiais do encaixe gravado
            // With stock active, it marks stock as consulted and reserves leftovers for the copied
            // result.
            if (_estoqueAtivo) { _estoqueConsultado = true; ReservarSobras(resultado); }
            // The layout file is written before the history entry, so the result recorded there
            // already names its file.
            resultado.ArquivoDoEncaixe = GravarLayout(_layout);
            if (hist != null)
            {
                try
                {
                    // The source record's parameters are used when present. Otherwise per-material
                    // parameters are built from the current strategy and the copied result.
                    var parametros = pronto.RegistroDaOrigem?.Parametros ?? new ParametrosDoEncaixe { PorMaterial = true, Estrategia = _mapa.Estrategia, ToleranciaPercentual = resultado.ToleranciaPercentual, ModeloNoDesenho = resultado.ModeloNoDesenho, Agrupamento = resultado.NumeracaoAgrupada };
                    hist.Gravar(_mapa, resultado, _layout, parametros, ativo: true, origem: "Reaproveitado do mapa " + numero);
                    // Limpar runs after Gravar, with the id the new entry just received.
                    hist.Limpar(_mapa, resultado.IdDoHistorico);
                }
                catch (Exception ex) { Registro.Erro("guardar o encaixe no histórico", ex); }
            }
            // Knife-to-piece links are copied from the source map, and their count goes into the
            // footer.
            var vinculos = ReaproveitamentoDeEncaixe.CopiarVinculos(pronto.Origem.Mapa, _mapa);
            _mapa.Resultado = resultado;
            MostrarResultadoGravado();                      // a grade mostra o encaixe copiado
            var gravado = false;
            // A missing delegate or a thrown exception leaves gravado false. The footer warns only
            // when a delegate existed and did not write.
            try { gravado = _gravarMapa != null && _gravarMapa(); } catch (Exception ex) { Registro.Erro("gravar o mapa", ex); }
            var cobertos = pronto.Materiais.Values.Select(v => v[0].Codigo).ToList();
            RegistrarEvento("EncaixeCalculado", $"Mapa {_mapa.Mapa} - encaixe pronto aproveitado do mapa {numero} ({string.Join(", ", cobertos)}), sem calcular");
            btnGerarArquivos.IsEnabled = SaidasDisponiveis && LayoutDisponivel;
            btnRelatorio.IsEnabled = SaidasDisponiveis;
            txtRodape.Text = $"Encaixe do mapa {numero} aproveitado ({string.Join(", ", cobertos)}) - sem calcular." + (mesclados != null ? " Os outros materiais do encaixe gravado continuam." : "") + (vinculos > 0 ? $" {vinculos} vínculo(s) faca → peça copiados." : "") + (gravado || _gravarMapa == null ? "" : " ⚠ O mapa NÃO foi gravado (conflito ou erro ao salvar).") + " Gere os arquivos de corte (passo 3).";
            // Files are generated only when the caller allows it and the option is checked. The
            // batch path passes false.
            if (gerar && chkGerarAoTerminar.IsChecked.GetValueOrDefault())
                GerarTudoAoTerminar();
            // Both lookups run again so the panels match the map's new saved result.
            ProcurarEncaixesProntos();
            ProcurarSugestoesDeEstrategia();
            return true;
        }

        private void btnRetalhos_Click(object sender, RoutedEventArgs e)
        {
            // Each material's width comes from the material registry, with 0 when the code is
            // unknown.
            var opcoes = FrmPlacasDeRetalho.MateriaisDo(_mapa, codigo => _materiais.ObterOuPadrao(codigo, null, out _)?.LarguraMm ?? 0);
            if (opcoes.Count == 0) return;
            // Camadas vêm do cadastro de materiais.
            foreach (var o in opcoes) try { o.Camadas = Math.Max(1, _materiais.ObterOuPadrao(o.Codigo, null, out _)?.Camadas ?? 1); } catch (Exception ex) { Registro.Erro($"camadas do material {o.Codigo}", ex); }
            var camadas = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Each code gets the map's scrap layer count, with the registry value as default.
            foreach (var o in opcoes) camadas[o.Codigo] = _mapa.CamadasDosRetalhos(o.Codigo, o.Camadas);
            var placas = FrmPlacasDeRetalho.Editar(this, opcoes, _mapa.Retalhos, _mapa.Mapa, camadas);
            // A null return means the editor was cancelled, and nothing changes.
            if (placas == null) return;
            // An empty plate list is stored as null.
            _mapa.Retalhos = placas.Count > 0 ? placas : null;
            // Enfesta só os materiais que têm alguma placa em uso.
            var enfestos = camadas.Where(kv => placas.Any(p => p.Usar && string.Equals((p.Codigo ?? "").Trim(), kv.Key.Trim(), StringComparison.OrdinalIgnoreCase))).Select(kv => new EnfestoDosRetalhos { Codigo = kv.Key.Trim(), Camadas = Math.Max(1, kv.Value) }).ToList();
            // For example, with layers {A: 2, B: 0} and a used plate only for A, one spread A with
            // 2 layers results. If B were used, it would get Math.Max(1, 0) = 1.
            _mapa.EnfestoDosRetalhos = enfestos.Count > 0 ? enfestos : null;
            // Spread scraps already recorded are reset, since the plates changed.
            _mapa.RetalhosEnfestados = null;
            TentarGravarMapa();
            MostrarRetalhos();
            // The footer hint appears only when a saved nest exists that the new plates do not yet
            // reflect.
            if (_mapa.Resultado != null) txtRodape.Text = "Placas de retalho alteradas - calcule o encaixe de novo para usá-las.";
        }
    }
}
