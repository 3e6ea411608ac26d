/*
 * Builds a small drawing in inches, runs the extraction service on a selection of it, and checks
 * that parts come back in millimetres with outline, holes and rotation rule. It then runs the
 * applier over two sheets and checks where the groups land and which reference rectangles remain.
 * Each test calls Desenho for a fresh document, so shapes from one test never reach the other. Pol
 * converts document inches into the millimetres the domain values use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrineZo.Application;
using BrineZo.Domain;
using Corel.Interop.VGCore;
using Xunit;

namespace BrineZo.Tests
{
    // Extraction from and applying to shapes of the Corel stand-in (document unit: inch).
    public class CorelTests
    {
        /// <summary>
        /// Millimetres per inch; every document coordinate is multiplied by it before it is
        /// compared with a domain value.
        /// </summary>
        const double Pol = 25.4;

        // "saia": a 4 x 4 in outline at (1, 0.5) whose top edge is a Bezier bulge up to y = 5.25 in,
        // with a 1 x 1 in hole. "gola": a 2 x 2 in rectangle at x = 6 in, with its Tag_ record and a
        // Sentido_ arrow pointing north. Plus a loose shape that is no part.
        static (Document doc, Shape saia, Shape gola, ShapeRange selecao) Desenho()
        {
            var app = new ApplicationClass();
            Document doc = app.CreateDocument();
            Layer camada = doc.ActiveLayer;

            Curve curva = doc.CreateCurve();
            SubPath externo = curva.CreateSubPath(1, 0.5);
            externo.AppendLineSegment(5, 0.5);
            externo.AppendLineSegment(5, 4.5);
            // Both control points sit at y = 5.5 and both ends at 4.5, so the cubic peaks at t =
            // 0.5: 4.5 × 0.25 + 5.5 × 0.75 = 5.25 in, the top the extraction test expects.
            externo.AppendCurveSegment2(1, 4.5, 5, 5.5, 1, 5.5);
            externo.Closed = true;
            // The second subpath of the same curve is the hole, 1 x 1 in, so its area is 25.4²
            // mm².
            SubPath furo = curva.CreateSubPath(2, 1.5);
            furo.AppendLineSegment(3, 1.5);
            furo.AppendLineSegment(3, 2.5);
            furo.AppendLineSegment(2, 2.5);
            furo.Closed = true;
            Shape contornoSaia = camada.CreateCurve(curva);
            contornoSaia.Name = "Contorno_saia";
            ShapeRange daSaia = app.CreateShapeRange();
            daSaia.Add(contornoSaia);
            // The group becomes GrupoOriginal and the Contorno_ shape inside it becomes
            // ContornoOriginal, as the extraction test checks.
            Shape saia = daSaia.Group();
            saia.Name = "saia";

            Shape contornoGola = camada.CreateRectangle(6, 2, 8, 0);
            contornoGola.Name = "Contorno_gola";
            // The rule is carried as JSON text: SegueOSentido, invertible, 10° tolerance, 5° step,
            // all read back by the extraction test.
            Shape tag = camada.CreateParagraphText(6.1, 1.9, 6.3, 1.7,
                "{\"VersaoFicha\":1,\"Rotacao\":{\"Modo\":\"SegueOSentido\",\"PodeInverter\":true,\"ToleranciaGraus\":10,\"PassoGraus\":5}}");
            tag.Name = "Tag_gola";
            Curve flecha = doc.CreateCurve();
            // The arrow runs from (6.5, 1) to (6.5, 1.5), straight up, which the extraction reads
            // as 90 degrees.
            flecha.CreateSubPath(6.5, 1).AppendLineSegment(6.5, 1.5);
            Shape sentido = camada.CreateCurve(flecha);
            sentido.Name = "Sentido_gola";
            ShapeRange daGola = app.CreateShapeRange();
            daGola.Add(contornoGola);
            daGola.Add(tag);
            daGola.Add(sentido);
            Shape gola = daGola.Group();
            gola.Name = "gola";

            // This shape yields no part; extraction reports it in Avisos, with a warning that
            // starts with its quoted name.
            Shape solta = camada.CreateRectangle(9, 1, 10, 0);
            solta.Name = "solta";

            ShapeRange selecao = app.CreateShapeRange();
            selecao.Add(saia);
            selecao.Add(gola);
            selecao.Add(solta);
            return (doc, saia, gola, selecao);
        }

        [Fact]
        public void ExtraiContornoFurosERegraEmMilimetros()
        {
            var (_, saia, gola, selecao) = Desenho();

            ResultadoExtracao r = new ExtracaoDePecaService().ExtrairPecas(selecao, 0.01);

            // Parts come back in selection order, and the loose shape is left out.
            Assert.Equal(new[] { "saia", "gola" }, r.Pecas.Select(p => p.NomeParaLog));
            Assert.Contains(r.Avisos, a => a.StartsWith("'solta'"));

            PecaParaEncaixe s = r.Pecas[0];
            Assert.Same(saia, s.GrupoOriginal);
            Assert.Equal("Contorno_saia", s.ContornoOriginal.Name);
            // The bottom edge lies exactly at 0.5 in = 12.7 mm. The bulge top is checked only to
            // two decimals because the flattened curve approaches 5.25 in = 133.35 mm.
            Assert.Equal(0.5 * Pol, s.Contorno.Pontos.Min(p => p.Y), 6);
            Assert.Equal(5.25 * Pol, s.Contorno.Pontos.Max(p => p.Y), 2);
            // Flattening the Bezier adds points beyond the corners, hence more than six. The
            // drawing curve itself keeps 8 nodes: 4 on the outline and 4 on the hole.
            Assert.True(s.PontosAchatadosContorno > 6);
            Assert.Equal(8, s.NosNaCurvaDoCorel);
            Assert.Single(s.Furos);
            Assert.Equal(Pol * Pol, s.Furos[0].AreaAbsoluta(), 6);
            Assert.Equal(4, s.PontosAchatadosFuros);
            // saia has no Tag_ shape, so its Regra stays null.
            Assert.Null(s.Regra);

            PecaParaEncaixe g = r.Pecas[1];
            Assert.Same(gola, g.GrupoOriginal);
            // The rectangle spans 6–8 in by 0–2 in, which is 152.4 to 203.2 mm in x and 0 to 50.8
            // mm in y.
            Assert.Equal((6 * Pol, 0.0, 8 * Pol, 2 * Pol), (g.Contorno.Pontos.Min(p => p.X), g.Contorno.Pontos.Min(p => p.Y), g.Contorno.Pontos.Max(p => p.X), g.Contorno.Pontos.Max(p => p.Y)));
            Assert.Empty(g.Furos);
            Assert.Equal(ModoDeRotacao.SegueOSentido, g.Regra.Modo);
            Assert.True(g.Regra.PodeInverter);
            Assert.Equal((10.0, 5.0), (g.Regra.ToleranciaGraus, g.Regra.PassoGraus));
            Assert.Equal(90, g.Regra.AnguloDaSetaGraus.Value, 6);
        }

        [Fact]
        public void AplicaPosicoesGiraEDesenhaUmaChapaDeReferenciaPorChapa()
        {
            var (doc, saia, gola, selecao) = Desenho();
            // This leftover reference rectangle has index 3. After applying, only indices 1 and 2
            // remain, so earlier references are removed.
            Shape antiga = doc.ActiveLayer.CreateRectangle(0, 1, 1, 0);
            antiga.Name = "Chapa_Nesting_Referencia_3";
            List<PecaParaEncaixe> pecas = new ExtracaoDePecaService().ExtrairPecas(selecao, 0.01).Pecas;
            var chapa1 = new RetanguloChapa(300, 200);
            var chapa2 = new RetanguloChapa(250, 150);
            // saia goes on the first sheet, rotated 90° and moved by (130, 10). gola stays
            // unrotated at (−120, 5) relative to the second sheet.
            var naSaia = new PosicionamentoDePeca(pecas[0], 90, 130, 10);
            var naGola = new PosicionamentoDePeca(pecas[1], 0, -120, 5);

            // The last argument is the gap between sheets in mm. gola's expected x therefore
            // shifts by 300 + 20 = 320.
            ResultadoAplicacao r = new AplicadorDeNestingCorel().AplicarMultiplasChapas(new[]
            {
                new ChapaParaAplicar(chapa1, new[] { naSaia }),
                new ChapaParaAplicar(chapa2, new[] { naGola }),
            }, 20);

            Assert.Empty(r.Erros);
            Assert.Equal(2, r.Aplicadas);
            // Where the nesting put each outline (the second sheet starts at 300 + 20 mm).
            AssertNaCaixa(saia, naSaia.Peca.Contorno.Rotacionar(90).Deslocar(130, 10));
            AssertNaCaixa(gola, naGola.Peca.Contorno.Deslocar(-120 + 320, 5));
            Assert.Equal(90, saia.RotationAngle, 6);

            var referencias = doc.ActiveLayer.Shapes.Cast<Shape>().Where(f => f.Name.StartsWith("Chapa_Nesting_Referencia")).ToList();
            Assert.Equal(new[] { "Chapa_Nesting_Referencia_1", "Chapa_Nesting_Referencia_2" }, referencias.Select(f => f.Name).OrderBy(n => n));
            Shape segunda = referencias.Single(f => f.Name.EndsWith("_2"));
            // Reference 2 spans 320 to 320 + 250 = 570 mm in x and 0 to 150 mm in y, the second
            // sheet's size, drawn with a 0.3 mm grey outline.
            Assert.Equal((320.0, 0.0, 570.0, 150.0), (Math.Round(segunda.LeftX * Pol, 6), Math.Round(segunda.BottomY * Pol, 6), Math.Round(segunda.RightX * Pol, 6), Math.Round(segunda.TopY * Pol, 6)));
            Assert.Equal(0.3, segunda.Outline.Width * Pol, 6);
            Assert.Equal((128, 128, 128), (segunda.Outline.Color.RGBRed, segunda.Outline.Color.RGBGreen, segunda.Outline.Color.RGBBlue));
        }

        /// <summary>
        /// Compares only the group's bounding box, converted to mm, with the expected ring's extent
        /// to two decimals; the shape's exact outline is not checked.
        /// </summary>
        static void AssertNaCaixa(Shape grupo, BrineZo.Domain.Geometria.AnelPoligonal esperado)
        {
            Assert.Equal(esperado.Pontos.Min(p => p.X), grupo.LeftX * Pol, 2);
            Assert.Equal(esperado.Pontos.Max(p => p.X), grupo.RightX * Pol, 2);
            Assert.Equal(esperado.Pontos.Min(p => p.Y), grupo.BottomY * Pol, 2);
            Assert.Equal(esperado.Pontos.Max(p => p.Y), grupo.TopY * Pol, 2);
        }
    }
}
