using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BridaRix.Domain.Consumo;
using SysIO = System.IO;
using Forms = System.Windows.Forms;

namespace BridaRix
{
    /// <summary>
    /// Encaixe do mapa - a área do nesting: uma página só para todos os materiais
    /// do mapa.
    /// </summary>
    public partial class FrmEncaixeDoMapa : Window
    {
        // ═══════════════════════════════════════════════════════════════════════
        //  Comparação da rodada antes × agora (Regime B)
        // ═══════════════════════════════════════════════════════════════════════

        private void FecharComparacao(bool cancelado)
        {
            if (_comparacao == null) return;

            // Material da rodada que acabou sem encaixe: "cancelado" ou "não calculado".
            foreach (var linha in _comparacao.Where(x => !x.Concluido))
            {
                linha.Novo = cancelado ? "cancelado" : "não calculado";
                // A material with a saved value keeps the saved layout; a material with none has
                // no verdict.
                linha.Veredito = linha.Anterior.HasValue ? "fica o gravado" : "";
            }

            // O veredito do Regime B: o novo entra só quando MELHORA; em empate,
            // empate é limite - fica o anterior gravado.
            var melhoraram = _comparacao.Count(l => l.Concluido && l.NovoMl.HasValue
                && l.Anterior.HasValue && l.NovoMl.Value < l.Anterior.Value - 0.00005);
            var economizado = _comparacao.Where(l => l.Concluido && l.NovoMl.HasValue
                && l.Anterior.HasValue && l.NovoMl.Value < l.Anterior.Value)
                .Sum(l => l.Anterior.Value - l.NovoMl.Value);

            // _novoFicouAtivo is set elsewhere and picks which closing sentence is shown.
            lblComparacao.Text = (cancelado ? "Cancelado - " : "Concluído - ")
                + (melhoraram == 0
                    ? "nenhum material melhorou; ficam os encaixes gravados."
                    : $"{melhoraram} de {_comparacao.Count} material(is) melhoraram"
                      + $" ({economizado.ToString("0.000", PtBr)} ML a menos)"
                      + (_novoFicouAtivo
                          ? "; a tabela abaixo já mostra o encaixe que ficou."
                          : "; o encaixe ativo continua o anterior (o novo foi para o histórico)."));
        }

        private void btnFecharComparacao_Click(object sender, RoutedEventArgs e)
        {
            pnlComparacao.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Recalcula só o que está fora do PCP: marca na lista os materiais que o
        /// encaixe gravado deixou acima do PCP e orienta no rodapé a calcular de novo -
        /// os outros materiais do encaixe ficam parados.
        /// </summary>
        private void btnSoAcimaDoPcp_Click(object sender, RoutedEventArgs e)
        {
            var anterior = _mapa.Resultado;
            if (anterior?.Materiais == null || anterior.Materiais.Count == 0)
            {
                Mensagem.Show(this, "Este mapa ainda não tem encaixe gravado - calcule todos os"
                    + " materiais primeiro.", "BridaRix",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var acima = SituacaoDoEncaixe.AcimaDoPcp.ToString();
            // Codes are trimmed and compared ignoring case, so " ab1" and "AB1" count as the same
            // material.
            var codigos = new HashSet<string>(
                anterior.Materiais.Where(m => m.Situacao == acima)
                    .Select(m => (m.Codigo ?? "").Trim()), StringComparer.OrdinalIgnoreCase);
            foreach (var o in lstMateriais.ItemsSource as IEnumerable<OpcaoDeMaterial>
                ?? Enumerable.Empty<OpcaoDeMaterial>())
                o.Marcado = codigos.Contains((o.Codigo ?? "").Trim());
            // Refresh is needed because changing Marcado on the items does not update the list by
            // itself here.
            lstMateriais.Items.Refresh();
            txtRodape.Text = codigos.Count == 0
                ? "Nenhum material do encaixe gravado está acima do PCP."
                : $"Marcados {codigos.Count} material(is) acima do PCP: {string.Join(", ", codigos)}. "
                  + "Troque a estratégia/tentativas e calcule - "
                  + "os outros materiais do encaixe continuam como estão.";
        }

        /// <summary>
        /// Marca todos os materiais que não estão num encaixe agrupado.
        /// </summary>
        private void btnMarcarTodos_Click(object sender, RoutedEventArgs e)
        {
            foreach (var o in lstMateriais.ItemsSource as IEnumerable<OpcaoDeMaterial>
                ?? Enumerable.Empty<OpcaoDeMaterial>())
                o.Marcado = o.EmAgrupado == null;
            lstMateriais.Items.Refresh();
        }

        /// <summary>
        /// Mescla o recálculo com o encaixe gravado: cada material que a rodada calculou
        /// entra na tabela do encaixe gravado - no lugar do material antigo ou ao final
        /// dela -, salvo quando ficou pior que o gravado; aí fica o do encaixe gravado.
        /// Facas, arquivos de corte, sobras e páginas da montagem seguem a mesma escolha.
        /// Devolve o cabeçalho dos avisos da rodada recalculada (null se a mescla não se
        /// aplicou - sem encaixe gravado, recálculo cancelado ou todos os materiais
        /// refeitos).
        /// </summary>
        private string MesclarComOAnterior(ResultadoGravadoDoMapa anterior,
            ResultadoGravadoDoMapa novo)
        {
            // The merge applies only when a saved layout with materials exists and neither run was
            // cancelled; otherwise null tells the caller the new run stands on its own.
            if (anterior?.Materiais == null || anterior.Materiais.Count == 0
                || anterior.Cancelado || novo == null || novo.Cancelado) return null;
            var igual = StringComparer.OrdinalIgnoreCase;
            var refeitos = new HashSet<string>(novo.Materiais.Select(m => Aparar(m.Codigo)),
                igual);
            var antigos = anterior.Materiais.Select(m => Aparar(m.Codigo)).ToList();
            // When the run redid nothing, or redid every saved material, there is nothing to keep
            // from the saved layout, so the merge is skipped and null is returned.
            if (refeitos.Count == 0 || antigos.All(c => refeitos.Contains(c))) return null;
            var layoutAnterior = LayoutDoArquivo(anterior.ArquivoDoEncaixe);
            // Regime B: conta por material (só ML do encaixe).
            var piores = new HashSet<string>(igual);
            var comparacao = new List<string>();
            foreach (var m in novo.Materiais)
            {
                var gravado = anterior.Materiais.FirstOrDefault(a =>
                {
                    return igual.Equals(Aparar(a.Codigo), Aparar(m.Codigo));
                });
                // A material without a saved or a new ML value cannot be compared, so it is left
                // out of the comparison text and takes the new result.
                if (gravado?.MlCalculado == null || !m.MlCalculado.HasValue) continue;
                // Só se mantém o anterior quando o material tem página no encaixe gravado.
                var temNoGravado = layoutAnterior != null && layoutAnterior.Paginas.Any(p =>
                    igual.Equals(Aparar(p.Codigo), Aparar(m.Codigo)));
                // Material de tentativa forçada: o novo entra mesmo que seja pior.
                var forcado = _tentativaForcada != null
                    && _tentativaForcada.ContainsKey(Aparar(m.Codigo));
                // The 0.00005 ML tolerance means the new result is counted as worse only when it
                // exceeds the saved one by more than that; for example, saved 2.000 and new
                // 2.00004 still lets the new one in. The old one is kept only if it has a page in
                // the saved layout, so there is something to show, and the material was not a
                // forced attempt.
                if (m.MlCalculado.Value > gravado.MlCalculado.Value + 0.00005
                    && temNoGravado && !forcado)
                {
                    piores.Add(Aparar(m.Codigo));
                    comparacao.Add(m.Codigo + ": mantido o anterior ("
                        + gravado.MlCalculado.Value.ToString("0.000", PtBr) + "; o novo deu "
                        + m.MlCalculado.Value.ToString("0.000", PtBr) + ")");
                }
                else
                {
                    comparacao.Add(m.Codigo + ": "
                        + gravado.MlCalculado.Value.ToString("0.000", PtBr) + " → "
                        + m.MlCalculado.Value.ToString("0.000", PtBr)
                        + (m.Situacao == SituacaoDoEncaixe.AcimaDoPcp.ToString()
                            ? " (ainda acima do PCP)" : ""));
                }
            }
            // Ficam do encaixe gravado os materiais não refeitos (fora de um encaixe
            // agrupado) e os refeitos que pioraram.
            var doAnterior = new HashSet<string>(antigos.Where(c => (!refeitos.Contains(c)
                || piores.Contains(c)) && (refeitos.Contains(c)
                || MapaAgrupado.EmAgrupado(_mapa, c) == null)), igual);
            // This walks the saved list so the merged table keeps the saved material order; each
            // entry is either the saved row or the new row that replaces it in the same slot.
            var materiais = new List<ResultadoGravadoDoMaterial>();
            foreach (var m in anterior.Materiais)
            {
                var c = Aparar(m.Codigo);
                if (doAnterior.Contains(c)) materiais.Add(m);
                else
                {
                    var n = novo.Materiais.FirstOrDefault(x =>
                        igual.Equals(Aparar(x.Codigo), c));
                    // A saved material that is neither kept nor redone, which happens when it now
                    // belongs to a grouped layout, is dropped here.
                    if (n != null) materiais.Add(n);
                }
            }
            // Materials that exist only in the new run are appended after the saved ones.
            materiais.AddRange(novo.Materiais.Where(n => !antigos.Contains(Aparar(n.Codigo),
                igual)));
            novo.Materiais = materiais;
            // Knives, cut files and used leftovers all follow the same rule: an item comes from
            // the saved layout when its material is in doAnterior, and from the new run otherwise.
            // This keeps each material's items from a single source.
            novo.Facas = (anterior.Facas ?? new List<ResultadoGravadoDaFaca>())
                .Where(f => doAnterior.Contains(Aparar(f.Codigo)))
                .Concat((novo.Facas ?? new List<ResultadoGravadoDaFaca>())
                    .Where(f => !doAnterior.Contains(Aparar(f.Codigo)))).ToList();
            // Os arquivos de corte do encaixe gravado (Regime B) também entram na mescla.
            novo.ArquivosDeCorte = (anterior.ArquivosDeCorte
                ?? new List<ArquivoDeCorteGerado>())
                .Where(a => doAnterior.Contains(Aparar(a.Codigo)))
                .Concat((novo.ArquivosDeCorte ?? new List<ArquivoDeCorteGerado>())
                    .Where(a => !doAnterior.Contains(Aparar(a.Codigo)))).ToList();
            // As sobras usadas seguem o material de cada encaixe.
            var sobras = (anterior.SobrasUsadas ?? new List<SobraUsada>())
                .Where(s => doAnterior.Contains(Aparar(s.Codigo)))
                .Concat((novo.SobrasUsadas ?? new List<SobraUsada>())
                    .Where(s => !doAnterior.Contains(Aparar(s.Codigo)))).ToList();
            // An empty list is stored as null, so "no leftovers used" has one representation only.
            novo.SobrasUsadas = sobras.Count > 0 ? sobras : null;
            if (layoutAnterior != null)
            {
                // As páginas dos materiais que ficam do encaixe gravado vêm dele; as
                // demais, da montagem ativa.
                if (_layout == null) _layout = layoutAnterior;
                else
                {
                    var paginas = layoutAnterior.Paginas
                        .Where(p => doAnterior.Contains(Aparar(p.Codigo))).Concat(
                            _layout.Paginas.Where(p =>
                                !doAnterior.Contains(Aparar(p.Codigo)))).ToList();
                    // A ordem da lista de materiais do encaixe que ficou; o código que não
                    // está na lista vai para o final.
                    var ordem = new Dictionary<string, int>(igual);
                    for (var i = 0; i < materiais.Count; i++)
                        ordem[Aparar(materiais[i].Codigo)] = i;
                    // Pages are sorted by the merged material order. The sort is stable, so pages
                    // of one material keep their relative order, and pages whose code is not in
                    // the list go to the end with int.MaxValue.
                    _layout.Paginas = paginas.OrderBy(p =>
                    {
                        return ordem.TryGetValue(Aparar(p.Codigo), out var o) ? o : int.MaxValue;
                    }).ToList();
                    // Cada referência da montagem (contornos + ponto de encaixe):
                    // a do rolo ativo ganha; o do encaixe gravado entra onde falta.
                    foreach (var kv in layoutAnterior.Contornos ?? new Dictionary<string,
                        List<double[]>>())
                        if (!_layout.Contornos.ContainsKey(kv.Key))
                            _layout.Contornos[kv.Key] = kv.Value;
                    foreach (var kv in layoutAnterior.Referencias ?? new Dictionary<string,
                        double[]>())
                        if (!_layout.Referencias.ContainsKey(kv.Key))
                            _layout.Referencias[kv.Key] = kv.Value;
                }
            }
            // Kept means saved, not redone and still in doAnterior. Removed means saved, not
            // redone and dropped because it is in a grouped layout.
            var mantidos = antigos.Count(c => !refeitos.Contains(c) && doAnterior.Contains(c));
            var retirados = antigos.Where(c => !refeitos.Contains(c)
                && !doAnterior.Contains(c)).ToList();
            var cabecalho = $"Refeitos {refeitos.Count} material(is) - "
                + string.Join("; ", comparacao)
                + $". Mantidos {mantidos} do encaixe de {anterior.CalculadoEm}."
                + (retirados.Count > 0 ? " Retirados (no encaixe agrupado): "
                    + string.Join(", ", retirados) + "." : "");
            // A kept material that was nested for another size grid is flagged, since its saved
            // layout may not match the map's current grid.
            var aviso = anterior.MateriaisComOutraGrade(_mapa)
                .Where(c => doAnterior.Contains(c)).ToList();
            if (aviso.Count > 0)
                cabecalho += " ATENÇÃO: " + string.Join(", ", aviso)
                    + " foi(ram) mantido(s) de um encaixe com outra grade - calcule de"
                    + " novo antes de cortar.";
            // The header is placed first in the run's warnings so it comes before the warnings
            // produced by the new run.
            novo.Avisos.Insert(0, cabecalho);
            return cabecalho;
        }

        /// <summary>
        /// Guarda, para cada material do novo encaixe que usou retalhos, a opção
        /// completa no rolo do encaixe gravado: o próprio material gravado (quando foi
        /// encaixado inteiro no rolo) ou a alternativa que o encaixe gravado já tinha.
        /// As páginas dessa opção entram nas alternativas da montagem, com os contornos
        /// e referências que faltam.
        /// </summary>
        private void PreservarCompletosComoAlternativa(ResultadoGravadoDoMapa anterior,
            ResultadoGravadoDoMapa novo)
        {
            if (novo == null || novo.Cancelado || novo.Materiais == null) return;
            var igual = StringComparer.OrdinalIgnoreCase;
            var alternativas = new List<AlternativaDoMaterial>();
            var paginasDoRolo = new List<PaginaDoLayout>();
            LayoutDoEncaixe layoutDoAnterior = null;
            bool lidoDoAnterior = false;
            // Only materials that used leftovers need a full-roll option kept for them.
            foreach (var m in novo.Materiais.Where(x => x.PecasEmRetalhos > 0))
            {
                // Without a usable saved layout there is nothing to preserve for any material, so
                // the loop stops.
                if (anterior == null || anterior.Cancelado || anterior.Materiais == null) break;
                var codigo = ApararCodigo(m.Codigo);
                // The saved layout file is read at most once, and only if some material actually
                // needs it.
                if (!lidoDoAnterior)
                {
                    layoutDoAnterior = LayoutDoArquivo(anterior.ArquivoDoEncaixe);
                    lidoDoAnterior = true;
                }
                if (layoutDoAnterior == null) break;
                var anteriorNoRolo = anterior.Materiais.FirstOrDefault(a =>
                    igual.Equals(ApararCodigo(a.Codigo), codigo));
                AlternativaDoMaterial a;
                List<PaginaDoLayout> paginas;
                // The saved material serves as the full-roll option only if it used no leftovers
                // and has a length or folded plates. ReferenceEquals guards against the merge
                // having placed that same object in the new run.
                if (anteriorNoRolo != null && !ReferenceEquals(anteriorNoRolo, m)
                    && anteriorNoRolo.PecasEmRetalhos == 0
                    && (anteriorNoRolo.ComprimentoMm.HasValue
                        || anteriorNoRolo.PlacasEmDobra > 0))
                {
                    // O material do encaixe gravado, encaixado inteiro no rolo, vira a
                    // própria alternativa.
                    a = new AlternativaDoMaterial
                    {
                        Material = anteriorNoRolo,
                        Facas = (anterior.Facas ?? new List<ResultadoGravadoDaFaca>())
                            .Where(f => igual.Equals(ApararCodigo(f.Codigo), codigo)).ToList(),
                        CalculadoEm = anterior.CalculadoEm,
                    };
                    // Leftover pages are excluded so that only the whole-roll pages are stored as
                    // the alternative.
                    paginas = layoutDoAnterior.Paginas
                        .Where(pg => pg.Retalho == null
                            && igual.Equals(ApararCodigo(pg.Codigo), codigo))
                        .Select(ComoAlternativa).ToList();
                }
                else
                {
                    a = anterior.AlternativaDe(codigo);
                    paginas = (layoutDoAnterior.Alternativas ?? new List<PaginaDoLayout>())
                        .Where(pg => igual.Equals(ApararCodigo(pg.Codigo), codigo))
                        .Select(ComoAlternativa).ToList();
                }
                if (a == null) continue;
                if (paginas.Count == 0)
                {
                    novo.Avisos.Add("Material " + codigo + ": a opção completa no rolo"
                        + " (encaixe de " + a.CalculadoEm + ") não foi guardada - a"
                        + " montagem dela não foi encontrada.");
                    continue;
                }
                alternativas.Add(a);
                paginasDoRolo.AddRange(paginas);
                // No note is added when the saved row itself is what the merged run shows.
                if (!ReferenceEquals(anteriorNoRolo, m))
                    novo.Avisos.Add("Material " + codigo + ": guardada a opção COMPLETA NO ROLO"
                        + " (encaixe de " + a.CalculadoEm
                        + (a.Material.MlCalculado.HasValue
                            ? ", " + a.Material.MlCalculado.Value.ToString("0.000", PtBr) + " ML"
                            : "")
                        + ") - o relatório e os arquivos de corte trazem as duas opções;"
                        + " a mesa de corte corta uma.");
            }
            // Alternatives are rebuilt from this run only; earlier ones not found again are
            // dropped, and an empty result is stored as null.
            novo.Alternativas = alternativas.Count > 0 ? alternativas : null;
            if (_layout == null) return;
            _layout.Alternativas = paginasDoRolo.Count > 0 ? paginasDoRolo : null;
            if (layoutDoAnterior == null || paginasDoRolo.Count == 0) return;
            // Contours and references are copied only for pieces that are missing; entries already
            // in the active layout take priority.
            foreach (var p in paginasDoRolo.SelectMany(pg => pg.Copias)
                .Select(cp => cp.P).Distinct(igual))
            {
                if (p != null)
                {
                    if (!_layout.Contornos.ContainsKey(p) && layoutDoAnterior.Contornos != null
                        && layoutDoAnterior.Contornos.TryGetValue(p, out var pecasDoContorno))
                        _layout.Contornos[p] = pecasDoContorno;
                    if (!_layout.Referencias.ContainsKey(p) && layoutDoAnterior.Referencias != null
                        && layoutDoAnterior.Referencias.TryGetValue(p, out var referencia))
                        _layout.Referencias[p] = referencia;
                }
            }
        }
    }
}
