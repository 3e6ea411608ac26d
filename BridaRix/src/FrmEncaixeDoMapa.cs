using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TelveLin;
using BrineZo.Domain;
using BrineZo.Domain.Geometria;
using BridaRix.Application;
using BridaRix.Domain.Consumo;
using BridaRix.Domain.Projetos;

namespace BridaRix
{
    /// <summary>Tela do módulo 4 para um mapa de consumo: lê o mapa (planilha Consumo), junta o DXF/RUL do modelo (via
    /// projeto, ou escolhendo o arquivo), monta a sequência de encaixe a partir do mapa e — com “Encaixe por material” —
    /// uma grade de estudo por deslocamento nas medidas de cada material, com busca de término por material (compasso na
    /// raiz). Quantidades e reposições vêm do mapa; a tabela (uma linha por camada) sai no documento de corte, em qualquer
    /// um dos dois caminhos. Mostra aproveitamento por material (folhas) e por faca (usos por camada).</summary>
    public partial class FrmEncaixeDoMapa : Window
    {
        /// <summary>Nomes (NomePeca do desenho) das peças que o documento traz: peça do modelo, com tipo de peça igual ao de
        /// alguma faca do mapa que cai na geração (com reposição: as numerações repostas; sem reposição: as numerações da
        /// grade que têm pares). Peça numerada por um agrupamento de numerações (ex.: PP/M pais) é incluída só se algum
        /// número da faca a atender.</summary>
        private List<string> NomesDasPecasNecessarias(ISet<string> codigos)
        {
            var agrupamento = Agrupamento;
            var gradeados = _mapa.Grade?.Where(g => g.Pares > 0).Select(g => g.Numeracao).ToList() ?? new List<int>();
            var numerosPorTipo = new Dictionary<string, HashSet<int>>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in _mapa.ItensDeCorte().Where(i => codigos.Contains(i.Codigo ?? "")
                                                                 && !string.IsNullOrWhiteSpace(i.TipoDePeca)))
            {
                // Numbers are gathered per piece type across every cutting item of the selected
                // codes, so two dies with the same type share one set of sizes.
                if (!numerosPorTipo.TryGetValue(item.TipoDePeca, out var numeros))
                    numerosPorTipo[item.TipoDePeca] = numeros = new HashSet<int>();
                // Only replacement sizes with at least one left or right piece count; without any
                // replacement list the item takes every grid size that has pairs.
                if (item.Reposicao != null && item.Reposicao.Count > 0)
                    numeros.UnionWith(item.Reposicao.Where(r => r.Direito + r.Esquerdo > 0).Select(r => r.Numeracao));
                else
                    numeros.UnionWith(gradeados);   // sem reposição: as numerações da grade
            }

            // TipoPeca is checked with ContainsKey before the indexer, so a piece with a null type
            // is dropped before the lookup can throw.
            return _pecas.Where(p =>
                    string.Equals(p.Modelo ?? "", _modelo ?? "", StringComparison.OrdinalIgnoreCase)
                    && numerosPorTipo.ContainsKey(p.TipoPeca ?? "")
                    && numerosPorTipo[p.TipoPeca].Any(n => agrupamento.Atende(p.Numeracao, n, p.AgrupamentoDaNumeracao))
                    && !string.IsNullOrEmpty(p.NomePeca))
                .Select(p => p.NomePeca).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>Agrupamento de numeração do mapa + declarações do projeto.</summary>
        private AgrupamentoDeNumeracao Agrupamento =>
            AgrupamentoDeNumeracao.DoMapa(_mapa, _projeto?.Projeto);

        // ===== miniatura do resultado: o jeito de conferir o encaixe antes do documento =====

        private void dgResultado_SelectionChanged(object sender, SelectionChangedEventArgs e)
            => MostrarMiniatura(dgResultado.SelectedItem as LinhaDoResultado);

        private void btnFecharMiniatura_Click(object sender, RoutedEventArgs e) => painelMiniatura.Visibility = Visibility.Collapsed;

        /// <summary>Desenha a placa da linha selecionada (início do material à esquerda): contorno de cada peça, cada faca na
        /// sua cor, e a legenda com placa × comprimento, peças, aproveitamento, camadas, corte complementar e ancoragem. Sem
        /// encaixe na memória, desenha a partir do layout gravado.</summary>
        private void MostrarMiniatura(LinhaDoResultado linha)
        {
            try
            {
                var r = linha?.Encaixe;
                // An empty placement list is handled the same as no result, so a plate reopened
                // from a saved map is drawn from its layout instead of showing as blank.
                if (r?.Resultado == null || r.Resultado.Posicionadas.Count == 0)
                {
                    // sem folha na memória (reabrindo o mapa): a geometria gravada no layout
                    if (linha != null && linha.Gravada) MostrarMiniaturaDoLayout(linha);
                    else painelMiniatura.Visibility = Visibility.Collapsed;
                    return;
                }

                // The live result width is preferred; the row width is the fallback, and both
                // dimensions are at least 1 so the rectangle and line width never come out as
                // zero.
                double largura = r.LarguraMm > 0 ? r.LarguraMm : Math.Max(1, linha.LarguraMm);
                double comprimento = Math.Max(1, r.ComprimentoUsadoMm);
                var corDaFaca = new Dictionary<string, System.Windows.Media.Brush>(StringComparer.OrdinalIgnoreCase);
                System.Windows.Media.Brush CorDe(PecaParaEncaixe peca)
                {
                    // A piece with no known origin, or an origin with no die, falls under the
                    // empty die name and gets a colour of its own.
                    string faca = linha.Origens != null && linha.Origens.TryGetValue(peca, out var o) ? o.Item?.Faca ?? "" : "";
                    if (!corDaFaca.TryGetValue(faca, out var cor))
                    {
                        // Colours are handed out in the order the dies first appear and wrap
                        // around the palette, so with more dies than colours two dies share a
                        // colour.
                        cor = new SolidColorBrush(CoresDasFacas[corDaFaca.Count % CoresDasFacas.Length]);
                        cor.Freeze();
                        corDaFaca[faca] = cor;
                    }
                    return cor;
                }

                // Line width scales with the plate so strokes look about the same size at any
                // zoom: a 3500 mm plate gives 5 mm lines.
                double espessura = Math.Max(comprimento, largura) / 700d;
                var lapis = new System.Windows.Media.Pen(new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x33, 0x33, 0x33)), espessura);
                var borda = new System.Windows.Media.Pen(System.Windows.Media.Brushes.Gray, espessura * 1.5);
                // Pens, brushes and geometry are frozen so the finished DrawingImage is immutable
                // and cheaper for WPF to render.
                lapis.Freeze(); borda.Freeze();

                var grupo = new System.Windows.Media.DrawingGroup();
                using (var dc = grupo.Open())
                {
                    dc.DrawRectangle(new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF4, 0xF5, 0xF7)), borda,
                        new Rect(0, 0, comprimento, largura));
                    foreach (var p in r.Resultado.Posicionadas)
                    {
                        var c = p.Peca.Contorno.Rotacionar(p.AnguloGraus).Deslocar(p.DeltaX, p.DeltaY);
                        // A contour with fewer than three points cannot close an area and is
                        // skipped rather than drawn as a degenerate figure.
                        if (c.Pontos.Count < 3) continue;
                        var geometria = new StreamGeometry();
                        using (var g = geometria.Open())
                        {
                            // Contour X runs across the material width and Y along its length, so
                            // the point is swapped to put the start of the material at the left of
                            // the image, matching the rectangle drawn as length × width.
                            g.BeginFigure(new System.Windows.Point(c.Pontos[0].Y, c.Pontos[0].X), true, true);
                            for (int i = 1; i < c.Pontos.Count; i++)
                                g.LineTo(new System.Windows.Point(c.Pontos[i].Y, c.Pontos[i].X), true, false);
                        }
                        geometria.Freeze();
                        dc.DrawGeometry(CorDe(p.Peca), lapis, geometria);
                    }
                }
                grupo.Freeze();
                imgMiniatura.Source = new DrawingImage(grupo);
                lblTituloMiniatura.Text = linha.Titulo;
                var legenda = new StringBuilder();
                legenda.Append("Placa " + largura.ToString("0", PtBr) + " × " + comprimento.ToString("0", PtBr) + " mm · "
                               + r.Resultado.Posicionadas.Count.ToString("N0", PtBr) + " peça(s)");
                if (r.Aproveitamento > 0) legenda.Append(" · aproveitamento " + r.Aproveitamento.ToString("P1", PtBr));
                if (r.Resultado.NaoEncaixadas.Count > 0) legenda.Append($" · ⚠ {r.Resultado.NaoEncaixadas.Count} não couberam");
                if (linha.Camadas > 1) legenda.Append($"\nEnfesto: {linha.Camadas} placas iguais a esta.");
                // The pattern match reads the count only when the whole chain is non-null, and the
                // complementary cut line appears only when it placed at least one piece.
                if (linha.Complemento?.Resultado?.Posicionadas.Count is int qtdComp && qtdComp > 0)
                    legenda.Append("\n+ corte complementar (1 camada): " + qtdComp.ToString("N0", PtBr) + " peça(s), "
                                   + Math.Max(0, linha.Complemento.ComprimentoUsadoMm).ToString("0", PtBr) + " mm.");
                if (corDaFaca.Count > 1) legenda.Append($"\nCores = facas ({corDaFaca.Count}).");
                if (linha.AncoragemMm > 0)
                    legenda.Append("\n+ " + linha.AncoragemMm.ToString("0.#", PtBr) + " mm de ancoragem em cada ponta (no consumo, fora do desenho).");
                legenda.Append("\nInício do material à esquerda.");
                lblLegendaMiniatura.Text = legenda.ToString();
                painelMiniatura.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                painelMiniatura.Visibility = Visibility.Collapsed;
                // Logging is wrapped in its own try so a failure while recording the error cannot
                // escape a selection-change handler.
                try { Registro.Erro("miniatura do encaixe", ex); } catch { }
            }
        }

        /// <summary>Desenha a placa a partir da geometria gravada no layout (transformação de cada cópia: rotação por
        /// cosseno/seno, espelho negando L, translação X/Y) — para abrir um mapa já calculado e conferir a placa sem
        /// recalcular. Cópia sem contorno guardado é pulada.</summary>
        private void MostrarMiniaturaDoLayout(LinhaDoResultado linha)
        {
            lblTituloMiniatura.Text = linha.Titulo;
            var pagina = linha.Pagina;
            // Without a page the layout is missing; a page without copies or contours was saved
            // without thumbnail geometry, which is why the two messages differ.
            if (pagina == null || pagina.Copias.Count == 0 || linha.Contornos == null || linha.Contornos.Count == 0)
            {
                imgMiniatura.Source = null;
                lblLegendaMiniatura.Text = pagina == null
                    ? "Sem layout guardado para este material (encaixe por material não calculado, ou layout apagado)."
                    : "Este encaixe foi gravado antes da miniatura existir - calcule de novo para vê-la.";
                painelMiniatura.Visibility = Visibility.Visible;
                return;
            }

            double larg = Math.Max(1, pagina.LarguraMm), comp = Math.Max(1, pagina.ComprimentoMm);
            // tipos das facas do material, o maior primeiro (NE09 venceria NE0).
            var tipos = (linha.TiposDasFacas ?? new List<string>()).Where(t => !string.IsNullOrWhiteSpace(t))
                .OrderByDescending(t => t.Length).ToList();
            var corDoTipo = new Dictionary<string, System.Windows.Media.Brush>(StringComparer.OrdinalIgnoreCase);
            System.Windows.Media.Brush cinza = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xDD, 0xDF, 0xE3));
            cinza.Freeze();
            string CasarTipoDaFaca(string nome) =>
                tipos.FirstOrDefault(t => (nome ?? "").IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0) ?? "";
            System.Windows.Media.Brush CorDaFaca(string tipo)
            {
                // When a single die is highlighted, every other type is drawn in grey and takes no
                // palette colour, so only the highlighted die uses colours.
                if (linha.Destacar != null && !string.Equals(tipo, linha.Destacar, StringComparison.OrdinalIgnoreCase))
                    return cinza;
                string chave = tipo ?? "";
                if (!corDoTipo.TryGetValue(chave, out var cor))
                {
                    cor = new SolidColorBrush(CoresDasFacas[corDoTipo.Count % CoresDasFacas.Length]);
                    cor.Freeze();
                    corDoTipo[chave] = cor;
                }
                return cor;
            }
            double espessura = Math.Max(comp, larg) / 700d;
            var lapis = new System.Windows.Media.Pen(new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x33, 0x33, 0x33)), espessura);
            var borda = new System.Windows.Media.Pen(System.Windows.Media.Brushes.Gray, espessura * 1.5);
            lapis.Freeze(); borda.Freeze();

            int desenhadas = 0, daFaca = 0;
            var grupo = new System.Windows.Media.DrawingGroup();
            using (var dc = grupo.Open())
            {
                dc.DrawRectangle(new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF4, 0xF5, 0xF7)), borda, new Rect(0, 0, comp, larg));
                foreach (var copia in pagina.Copias.OrderBy(c => c.X))
                {
                    // A copy with no stored contour, or fewer than three points, is skipped and is
                    // not counted in the drawn total.
                    if (copia.P == null || !linha.Contornos.TryGetValue(copia.P, out var contorno) || contorno == null || contorno.Count < 3)
                        continue;   // sem contorno guardado - não desenha
                    double radianos = copia.A * Math.PI / 180d, cos = Math.Cos(radianos), sen = Math.Sin(radianos);
                    var geometria = new StreamGeometry();
                    using (var g = geometria.Open())
                    {
                        for (int i = 0; i < contorno.Count; i++)
                        {
                            // Mirroring negates only the first coordinate before rotating;
                            // rotating first and mirroring after would put a mirrored copy on the
                            // wrong side.
                            double l = copia.E ? -contorno[i][0] : contorno[i][0], c = contorno[i][1];
                            double ox = l * cos - c * sen + copia.X, oy = l * sen + c * cos + copia.Y;
                            // Same axis swap as the live drawing: the computed ox (across the
                            // width) becomes the image Y and oy becomes the image X, so saved and
                            // live plates come out in the same orientation.
                            if (i == 0) g.BeginFigure(new System.Windows.Point(oy, ox), true, true);
                            else g.LineTo(new System.Windows.Point(oy, ox), true, false);
                        }
                    }
                    geometria.Freeze();
                    string tipo = CasarTipoDaFaca(copia.P);
                    dc.DrawGeometry(CorDaFaca(tipo), lapis, geometria);
                    desenhadas++;
                    if (linha.Destacar != null && string.Equals(tipo, linha.Destacar, StringComparison.OrdinalIgnoreCase)) daFaca++;
                }
            }
            grupo.Freeze();
            imgMiniatura.Source = new DrawingImage(grupo);
            var legenda = new StringBuilder();
            legenda.Append("Placa " + larg.ToString("0", PtBr) + " × " + comp.ToString("0", PtBr) + " mm · " + desenhadas.ToString("N0", PtBr) + " peça(s)");
            if (linha.Destacar != null) legenda.Append("\nEm cor: as " + daFaca.ToString("N0", PtBr) + " peça(s) desta faca no encaixe conjunto do material (o encaixe por faca não fica gravado).");
            if (pagina.Camadas > 1) legenda.Append($"\nEnfesto: {pagina.Camadas} placas iguais a esta.");
            if (linha.PaginaComplementar != null && linha.PaginaComplementar.Copias.Count > 0)
                legenda.Append("\n+ corte complementar (1 camada): " + linha.PaginaComplementar.Copias.Count.ToString("N0", PtBr) + " peça(s), "
                               + linha.PaginaComplementar.ComprimentoMm.ToString("0", PtBr) + " mm.");
            if (linha.Destacar == null && corDoTipo.Count > 1) legenda.Append($"\nCores = facas ({corDoTipo.Count}).");
            if (linha.AncoragemMm > 0)
                legenda.Append("\n+ " + linha.AncoragemMm.ToString("0.#", PtBr) + " mm de ancoragem em cada ponta (no consumo, fora do desenho).");
            legenda.Append("\nEncaixe gravado · início do material à esquerda.");
            lblLegendaMiniatura.Text = legenda.ToString();
            painelMiniatura.Visibility = Visibility.Visible;
        }

        /// <summary>Monta a lista de resultado a partir do que ficou gravado no mapa, sem recalcular: uma linha por faca de
        /// cada material e uma por material, com a página (ou o retalho) e o complementar do layout gravado.</summary>
        private void MostrarResultadoGravado()
        {
            try
            {
                var res = _mapa.Resultado;
                if (res?.Materiais == null || res.Materiais.Count == 0) { dgResultado.ItemsSource = null; return; }
                var layout = _layout ?? LayoutDoArquivo(res.ArquivoDoEncaixe);
                var linhas = new List<LinhaDoResultado>();
                foreach (var rm in res.Materiais)
                {
                    // Material codes are compared trimmed and case-insensitive, because saved
                    // codes may differ from the map only in spaces or case.
                    bool mesmoMaterial(string codigo) => string.Equals((codigo ?? "").Trim(), (rm.Codigo ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
                    var facas = (res.Facas ?? new List<ResultadoGravadoDaFaca>()).Where(f => mesmoMaterial(f.Codigo)).ToList();
                    // A plain sheet page is preferred; a remnant page for the same material is
                    // used only when there is none.
                    var pagina = layout?.Paginas?.FirstOrDefault(pg => !pg.Complementar && pg.Retalho == null && mesmoMaterial(pg.Codigo))
                                 ?? layout?.Paginas?.FirstOrDefault(pg => pg.Retalho != null && mesmoMaterial(pg.Codigo));
                    var complementar = layout?.Paginas?.FirstOrDefault(pg => pg.Complementar && mesmoMaterial(pg.Codigo));
                    var tipos = facas.Select(f => f.TipoDePeca).Where(t => !string.IsNullOrWhiteSpace(t))
                                     .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    foreach (var rf in facas)
                        linhas.Add(LinhaDoResultado.DeFacaGravada(rf, rm, _mapa, pagina, complementar, layout?.Contornos, tipos));
                    linhas.Add(LinhaDoResultado.DeMaterialGravado(rm, _mapa, pagina, complementar, layout?.Contornos, tipos));
                }
                dgResultado.ItemsSource = linhas;
                var avisos = new StringBuilder();
                // Repeated warnings are shown once and the list is capped at 60 lines so the text
                // box stays readable.
                foreach (var a in (res.Avisos ?? new List<string>()).Distinct().Take(60)) avisos.AppendLine("• " + a);
                txtAvisos.Text = avisos.ToString().TrimEnd();
            }
            catch (Exception) { dgResultado.ItemsSource = null; }
        }

        /// <summary>Mostra o resultado de um encaixe calculado: uma linha por faca, uma por material e uma por retalho
        /// encaixado; libera o documento de corte quando há encaixe e o cálculo não foi cancelado.</summary>
        private void MostrarResultado(ResultadoDoEncaixeDoMapa resultado)
        {
            var linhas = new List<LinhaDoResultado>();
            foreach (var material in resultado.Materiais)
            {
                foreach (var rf in resultado.Facas.Where(f => string.Equals(f.Item.Codigo ?? "", material.Codigo ?? "", StringComparison.OrdinalIgnoreCase)))
                    linhas.Add(LinhaDoResultado.DeFaca(rf));
                linhas.Add(LinhaDoResultado.DeMaterial(material));
                foreach (var retalho in material.Retalhos ?? new List<EncaixeEmRetalho>())
                    linhas.Add(LinhaDoResultado.DeRetalho(material, retalho));
            }
            dgResultado.ItemsSource = linhas;

            var avisos = new StringBuilder();
            foreach (var a in resultado.Avisos.Distinct().Take(60)) avisos.AppendLine("• " + a);
            txtAvisos.Text = avisos.ToString().TrimEnd();
            // There is something to cut when any material has placed pieces on the main plate, a
            // nested remnant or a complementary cut.
            bool temEncaixe = resultado.Materiais.Any(m => (m.Encaixe != null && m.Encaixe.Resultado.Posicionadas.Count > 0)
                                                           || (m.Retalhos != null && m.Retalhos.Count > 0)
                                                           || (m.Complemento != null && m.Complemento.Resultado.Posicionadas.Count > 0));
            // The document stays off after a cancel because the counts are partial, and also off
            // while _agrupado is set.
            btnGerarDocumento.IsEnabled = temEncaixe && !resultado.Cancelado && _agrupado == null;
            txtProgresso.Text = (resultado.Cancelado ? "⚠ Cancelado - números parciais. " : "Concluído. ")
                                + "Tempo total: " + Duracao(resultado.Segundos) + ".";
            txtRodape.Text = temEncaixe && !resultado.Cancelado
                ? "Confira a tabela e gere o documento de corte (uma página por material)."
                : "Para gerar o documento de corte, calcule com \"Encaixe por material\" marcado (sem cancelar).";
        }
    }
}
