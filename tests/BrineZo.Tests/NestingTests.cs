/*
 * Exercises the nesting engine on plain rectangles and a few hand-built outlines, with no drawing
 * shapes involved. Retangulo and Peca build parts, Caixa turns a placement back into the
 * sheet-space bounding box that the assertions compare, and Coletor records progress reports. The
 * tests start with single-sheet placement (borders, spacing, the rotation rule, holes, exact fits)
 * and then test the no-fit polygon service directly. After that they cover strip nesting, the
 * timed search and the multi-sheet orchestrator. Each test checks counts, coordinates or report
 * text that follow from the chosen sizes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BrineZo.Application;
using BrineZo.Domain;
using BrineZo.Domain.Geometria;
using Xunit;

namespace BrineZo.Tests
{
    // Pure computation: parts built as the benchmark cases build them, with no Corel shapes.
    public class NestingTests
    {
        /// <summary>
        /// Corners run from (x, y) along the bottom edge, then up and back, so Retangulo(25, 25,
        /// 150, 150) spans 25..175 on both axes.
        /// </summary>
        internal static AnelPoligonal Retangulo(double x, double y, double largura, double altura) =>
            new AnelPoligonal(new[] { new Ponto2D(x, y), new Ponto2D(x + largura, y), new Ponto2D(x + largura, y + altura), new Ponto2D(x, y + altura) });

        /// <summary>
        /// Every part's outline sits at the origin, so for an unrotated part DeltaX and DeltaY are
        /// its lower-left corner; holes are given in the same origin-based coordinates.
        /// </summary>
        internal static PecaParaEncaixe Peca(string nome, double largura, double altura, params AnelPoligonal[] furos) =>
            new PecaParaEncaixe(null, null, Retangulo(0, 0, largura, altura), furos, nome);

        /// <summary>
        /// Rotates the outline by the placement's angle, then shifts it, and takes the axis-aligned
        /// box of the resulting points; the border, spacing and hole checks below all compare these
        /// boxes.
        /// </summary>
        static (double MinX, double MinY, double MaxX, double MaxY) Caixa(PosicionamentoDePeca p)
        {
            var pts = p.Peca.Contorno.Rotacionar(p.AnguloGraus).Deslocar(p.DeltaX, p.DeltaY).Pontos;
            return (pts.Min(q => q.X), pts.Min(q => q.Y), pts.Max(q => q.X), pts.Max(q => q.Y));
        }

        /// <summary>
        /// Progress sink for the orchestrator test; Report takes the list's lock, so reports
        /// arriving on more than one thread are added one at a time.
        /// </summary>
        sealed class Coletor<T> : IProgress<T>
        {
            public readonly List<T> Itens = new List<T>();
            public void Report(T valor) { lock (Itens) Itens.Add(valor); }
        }

        /// <summary>
        /// Three 100×50 parts and a 60×20 arrow fit on the 300×200 sheet, while the 400×10 part is
        /// longer than either sheet side in both orientations, so it is the only one left out.
        /// </summary>
        [Fact]
        public void ChapaUnicaRespeitaBordasEspacamentoERegraDeRotacao()
        {
            var seta = Peca("seta", 60, 20);
            seta.Regra = new RegraDeRotacao { Modo = ModoDeRotacao.SegueOSentido, AnguloDaSetaGraus = 0 };
            var pecas = new List<PecaParaEncaixe> { Peca("a", 100, 50), Peca("b", 100, 50), Peca("c", 100, 50), seta, Peca("grande", 400, 10) };
            var config = new ConfiguracaoDeNesting { EspacamentoMinimoMm = 5, SentidoDoMaterialGraus = 90 };

            var r = new OtimizadorDeNestingFfd(new ServicoDeNfp()).Encaixar(pecas, new RetanguloChapa(300, 200), config);

            Assert.Equal(new[] { "grande" }, r.NaoEncaixadas.Select(p => p.NomeParaLog));
            Assert.Equal(4, r.Posicionadas.Count);
            // The arrow points at 0° and the material runs at 90°, so the rule that it follows the
            // direction forces a 90° turn, checked to six decimal places.
            Assert.Equal(90, r.Posicionadas.Single(p => p.Peca == seta).AnguloGraus, 6);
            var caixas = r.Posicionadas.Select(Caixa).ToList();
            // Every box must stay inside 0..300 by 0..200, allowing 1e-6 for rounding.
            Assert.All(caixas, c => Assert.True(c.MinX >= -1e-6 && c.MinY >= -1e-6 && c.MaxX <= 300 + 1e-6 && c.MaxY <= 200 + 1e-6));
            for (int i = 0; i < caixas.Count; i++)
                for (int j = i + 1; j < caixas.Count; j++)
                {
                    // Axis-aligned boxes: the gap on one axis must be at least the spacing.
                    double folga = Math.Max(Math.Max(caixas[j].MinX - caixas[i].MaxX, caixas[i].MinX - caixas[j].MaxX),
                                            Math.Max(caixas[j].MinY - caixas[i].MaxY, caixas[i].MinY - caixas[j].MaxY));
                    // The required gap is the configured 5 mm, less 0.01 for floating-point error;
                    // touching or overlapping boxes give a folga of zero or less.
                    Assert.True(folga >= 5 - 0.01, $"folga {folga} entre {i} e {j}");
                }
        }

        /// <summary>
        /// A 200×200 frame with a 150×150 hole from (25, 25) leaves only 10 mm strips on the
        /// 210×210 sheet, so with cavities enabled the 50×50 part has room only inside the hole.
        /// </summary>
        [Fact]
        public void PecaPequenaEntraNoFuroERelatorioContaOFuro()
        {
            var moldura = Peca("moldura", 200, 200, Retangulo(25, 25, 150, 150));
            var servico = new ServicoDeNfp();
            var config = new ConfiguracaoDeNesting { EncaixarEmCavidades = true };

            var r = new OtimizadorDeNestingFfd(servico).Encaixar(new[] { moldura, Peca("miolo", 50, 50) }, new RetanguloChapa(210, 210), config);

            Assert.Equal(2, r.Posicionadas.Count);
            var miolo = Caixa(r.Posicionadas.Single(p => p.Peca.NomeParaLog == "miolo"));
            // The hole ring is wrapped as a part of its own and given the frame's angle and shift,
            // which yields the hole's box in sheet coordinates.
            var furo = Caixa(new PosicionamentoDePeca(new PecaParaEncaixe(null, null, moldura.Furos[0], new AnelPoligonal[0], "furo"),
                r.Posicionadas[0].AnguloGraus, r.Posicionadas[0].DeltaX, r.Posicionadas[0].DeltaY));
            Assert.True(miolo.MinX >= furo.MinX - 1e-6 && miolo.MaxX <= furo.MaxX + 1e-6 && miolo.MinY >= furo.MinY - 1e-6 && miolo.MaxY <= furo.MaxY + 1e-6);
            // The report comes from the NFP service's diagnostics, so it must be read from the
            // same service instance that was passed to the optimizer.
            string relatorio = servico.Diagnostico.GerarRelatorio();
            Assert.Contains("Furos disponibilizados: 1. Peças encaixadas em furos: 1.", relatorio);
            Assert.Contains("miolo: colocada a 0° dentro de um furo", relatorio);
        }

        /// <summary>
        /// Nine 100×100 squares exactly tile the 300×300 sheet, so any extra slack would push one
        /// out; the overlap check accepts shared edges by allowing an intersection width or height
        /// up to 1e-6.
        /// </summary>
        [Fact]
        public void PecasQueCabemExatasNaChapaENoFuroSaoColocadas()
        {
            var otimizador = new OtimizadorDeNestingFfd(new ServicoDeNfp());
            var r = otimizador.Encaixar(Enumerable.Range(1, 9).Select(i => Peca("q" + i, 100, 100)).ToList(), new RetanguloChapa(300, 300), new ConfiguracaoDeNesting());

            Assert.Equal(9, r.Posicionadas.Count);
            var caixas = r.Posicionadas.Select(Caixa).ToList();
            Assert.All(caixas, c => Assert.True(c.MinX >= -1e-6 && c.MinY >= -1e-6 && c.MaxX <= 300.01 && c.MaxY <= 300.01));
            for (int i = 0; i < caixas.Count; i++)
                for (int j = i + 1; j < caixas.Count; j++)
                    Assert.True(Math.Min(caixas[i].MaxX, caixas[j].MaxX) - Math.Max(caixas[i].MinX, caixas[j].MinX) <= 1e-6
                             || Math.Min(caixas[i].MaxY, caixas[j].MaxY) - Math.Max(caixas[i].MinY, caixas[j].MinY) <= 1e-6, $"{i} e {j} se sobrepõem");

            // The 150×150 part matches the hole exactly, leaving no slack in either direction.
            var moldura = Peca("moldura", 200, 200, Retangulo(25, 25, 150, 150));
            var noFuro = otimizador.Encaixar(new[] { moldura, Peca("miolo", 150, 150) }, new RetanguloChapa(210, 210), new ConfiguracaoDeNesting { EncaixarEmCavidades = true });
            Assert.Equal(2, noFuro.Posicionadas.Count);
            var m = noFuro.Posicionadas.Single(p => p.Peca == moldura);
            var furo = Caixa(new PosicionamentoDePeca(new PecaParaEncaixe(null, null, moldura.Furos[0], new AnelPoligonal[0], "furo"), m.AnguloGraus, m.DeltaX, m.DeltaY));
            var miolo = Caixa(noFuro.Posicionadas.Single(p => p.Peca.NomeParaLog == "miolo"));
            // Placed at the hole's lower-left corner: inside it, no overlap with the frame.
            Assert.Equal((Math.Round(furo.MinX, 4), Math.Round(furo.MinY, 4)), (Math.Round(miolo.MinX, 4), Math.Round(miolo.MinY, 4)));
        }

        /// <summary>
        /// With the 20×10 part referenced at its lower-left corner, it touches the 100×50 rectangle
        /// at (10, 20) whenever that corner lies from 10 − 20 = −10 to 110 and from 20 − 10 = 10 to
        /// 70, giving a 120×60 ring.
        /// </summary>
        [Fact]
        public void NfpDeDoisRetangulosConhecidos()
        {
            var servico = new ServicoDeNfp();
            // One ring: the inside that the sweep of the outline leaves is filled.
            var nfp = servico.CalcularNfp(Retangulo(10, 20, 100, 50), Retangulo(0, 0, 20, 10));
            var externo = Assert.Single(nfp.Aneis);
            Assert.Equal((-10.0, 10.0, 110.0, 70.0), (externo.Pontos.Min(p => p.X), externo.Pontos.Min(p => p.Y), externo.Pontos.Max(p => p.X), externo.Pontos.Max(p => p.Y)));
            Assert.Equal(120 * 60, externo.AreaAbsoluta(), 6);

            // A 5 mm spacing widens each side by 5, so the largest ring becomes 130×70 = 9100.
            var comEspaco = servico.CalcularNfp(Retangulo(10, 20, 100, 50), Retangulo(0, 0, 20, 10), 5);
            Assert.Equal(130 * 70, comEspaco.Aneis.Max(a => a.AreaAbsoluta()), 0);

            // 1200 × 900 and 1100 × 4000 share the sheet signature; the second sheet is not served from the cache.
            servico.CalcularAreaUtilNaChapa(new RetanguloChapa(1200, 900), Retangulo(0, 0, 20, 10));
            // On a 4000 mm tall sheet the 10 mm tall part's reference point can rise to 4000 − 10
            // = 3990.
            Assert.Equal(3990, Math.Round(servico.CalcularAreaUtilNaChapa(new RetanguloChapa(1100, 4000), Retangulo(0, 0, 20, 10)).Aneis.Max(a => a.Pontos.Max(p => p.Y))));
        }

        [Fact]
        public void PecaPequenaEntraNoBolsoDeUmaPecaEmC()
        {
            // 100 × 100 with a 60 × 60 pocket, opened by a 10 mm slot too narrow for the 20 mm square.
            var c = new AnelPoligonal(new[] { new Ponto2D(0, 0), new Ponto2D(100, 0), new Ponto2D(100, 100), new Ponto2D(55, 100), new Ponto2D(55, 80), new Ponto2D(80, 80),
                new Ponto2D(80, 20), new Ponto2D(20, 20), new Ponto2D(20, 80), new Ponto2D(45, 80), new Ponto2D(45, 100), new Ponto2D(0, 100) });
            var r = new OtimizadorDeNestingFfd(new ServicoDeNfp()).Encaixar(new[] { new PecaParaEncaixe(null, null, c, new AnelPoligonal[0], "C"), Peca("q", 20, 20) },
                new RetanguloChapa(100, 300), new ConfiguracaoDeNesting());

            var q = r.Posicionadas.Single(p => p.Peca.NomeParaLog == "q");
            // The pocket spans 20..80 on both axes, so (20, 20) is its lower-left corner.
            Assert.Equal((20.0, 20.0), (Math.Round(q.DeltaX, 4), Math.Round(q.DeltaY, 4)));

            // Both subtractions leave the pocket's 40 × 40 positions free, also where the minuend cuts across it.
            var servico = new ServicoDeNfp();
            var nfp = servico.CalcularNfp(c, Retangulo(0, 0, 20, 20));
            var chapa = new RegiaoNfp(new[] { Retangulo(40, 40, 160, 160) });
            // The 160×160 region from (40, 40) has area 25600; the NFP covers the 60×60 = 3600 of
            // it up to 100, less the 20×20 of pocket positions (40..60) inside it, so 25600 − 3200
            // = 22400.
            Assert.Equal((22400.0, 22400.0), (servico.SubtrairVarios(chapa, new[] { nfp }).Aneis.Sum(a => a.AreaComSinal()), servico.Subtrair(chapa, nfp).Aneis.Sum(a => a.AreaComSinal())));
        }

        /// <summary>
        /// Four 50×50 squares in a 110 mm strip sit two across, so 100 mm of length is used and
        /// utilization is 4 × 2500 = 10000 over 110 × 100; the 3 passed in is echoed back as
        /// TentativasDeOrdem.
        /// </summary>
        [Fact]
        public void FaixaMedeComprimentoEAproveitamentoEParaNoLimite()
        {
            var pecas = Enumerable.Range(1, 4).Select(i => Peca("q" + i, 50, 50)).ToList();
            var faixa = new EncaixeEmFaixa(new OtimizadorDeNestingFfd(new ServicoDeNfp()));

            var melhor = faixa.EncaixarMelhorDe(pecas, 110, new ConfiguracaoDeNesting(), 3);
            Assert.Empty(melhor.Resultado.NaoEncaixadas);
            Assert.Equal(100, melhor.ComprimentoUsadoMm, 6);
            Assert.Equal(10000.0 / (110 * 100), melhor.Aproveitamento, 6);
            Assert.Equal(3, melhor.TentativasDeOrdem);

            // A 40 mm limit is shorter than one 50 mm square, so the run stops at the limit and
            // its result is flagged as cancelled.
            var cortada = faixa.Encaixar(pecas, 110, new ConfiguracaoDeNesting(), limiteDeComprimentoMm: 40);
            Assert.True(cortada.InterrompidaNoLimite);
            Assert.True(cortada.Resultado.Cancelado);
        }

        /// <summary>
        /// The five parts all fit the 110 mm strip. The test checks that the search evaluated more
        /// than the two initial orders, that the best length never exceeds the best initial one,
        /// and that the best order holds every part.
        /// </summary>
        [Fact]
        public void BuscaOtimizadaTerminaNoPrazoEConfereAPartida()
        {
            var pecas = new[] { Peca("a", 60, 30), Peca("b", 40, 40), Peca("c", 30, 70), Peca("d", 50, 20), Peca("e", 20, 20) };
            var busca = new BuscaOtimizadaDeEncaixe();
            // No give-up count: only the deadline ends the operator phase.
            var opcoes = new OpcoesDaBuscaOtimizada { TempoMaximo = TimeSpan.FromSeconds(0.5), OrdensIniciais = 2, MaximoSemMelhora = 0 };

            var r = busca.Buscar(pecas, 110, new ConfiguracaoDeNesting(), opcoes);

            Assert.Empty(r.Melhor.Resultado.NaoEncaixadas);
            Assert.True(r.Avaliacoes > 2);
            var fase = r.Tempo - r.TempoDasOrdensIniciais;
            // Only the time after the initial orders is measured, and it must reach the 0.5 s
            // deadline; 10 s is only a loose upper bound.
            Assert.True(fase >= TimeSpan.FromSeconds(0.5) && fase < TimeSpan.FromSeconds(10), fase.ToString());
            Assert.True(r.Melhor.ComprimentoUsadoMm <= r.MelhorInicial + 1e-6);
            Assert.Equal(5, r.MelhorOrdem.Count);

            // A starting order with four of the five parts is rejected with ArgumentException.
            opcoes.OrdemDePartida = pecas.Take(4).ToList();
            Assert.Throws<ArgumentException>(() => busca.Buscar(pecas, 110, new ConfiguracaoDeNesting(), opcoes));
        }

        /// <summary>
        /// A 210×210 sheet holds four 100×100 squares, so five squares need two sheets (4 then 1),
        /// and the 300×300 part fits on none.
        /// </summary>
        [Fact]
        public void OrquestradorEnchePorChapaParaNoLimiteENoCancelamento()
        {
            var pecas = Enumerable.Range(1, 5).Select(i => Peca("q" + i, 100, 100)).Append(Peca("enorme", 300, 300)).ToList();
            var orquestrador = new OrquestradorDeMultiplasChapas(new OtimizadorDeNestingFfd(new ServicoDeNfp()));
            var chapa = new RetanguloChapa(210, 210);
            var progresso = new Coletor<ProgressoNesting>();

            var r = orquestrador.Encaixar(pecas, chapa, new ConfiguracaoDeNesting(), progresso);
            Assert.Equal(new[] { 4, 1 }, r.Chapas.Select(c => c.Resultado.Posicionadas.Count));
            Assert.Equal(new[] { "enorme" }, r.NaoEncaixadas.Select(p => p.NomeParaLog));
            // Placement progress must name both sheet numbers, 1 and 2.
            Assert.Equal(new[] { 1, 2 }, progresso.Itens.Where(p => p.Etapa == EtapaDoNesting.Colocada).Select(p => p.NumeroDaChapa).Distinct());

            // With a one-sheet limit, the fifth square and the oversized part are left out, which
            // makes 2.
            var limitado = orquestrador.Encaixar(pecas, chapa, new ConfiguracaoDeNesting(), limiteDeChapas: 1);
            Assert.Single(limitado.Chapas);
            Assert.Equal(2, limitado.NaoEncaixadas.Count);

            // A token cancelled before the call yields no sheets and leaves all six parts
            // unplaced.
            var cancelado = orquestrador.Encaixar(pecas, chapa, new ConfiguracaoDeNesting(), cancelamento: new CancellationToken(true));
            Assert.True(cancelado.Cancelado);
            Assert.Empty(cancelado.Chapas);
            Assert.Equal(6, cancelado.NaoEncaixadas.Count);
        }
    }
}
