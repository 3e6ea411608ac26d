/*
 * Runs the box generator and then the applier on the Corel object model. It checks that each
 * generated panel becomes one closed, unfilled curve on the Caixas layer, named after its panel
 * and placed beside the previous one with the configured spacing. It also checks that with no open
 * document nothing is drawn and a single error is reported.
 */
using System.Linq;
using Corel.Interop.VGCore;
using NorbeTra.Application.Caixas;
using NorbeTra.Domain.Caixas;
using Xunit;

namespace NorbeTra.Tests
{
    // O aplicador é o que CaixaView roda depois do gerador, aqui sobre o substituto do Corel.
    public class AplicadorDeCaixaCorelTests
    {
        [Fact]
        public void DesenhaUmaCurvaFechadaPorPainel_NaCamadaCaixas_SemSobreposicao()
        {
            var app = new ApplicationClass();
            Document doc = app.CreateDocument();
            var config = new ConfiguracaoDeCaixa { ComTampaArticulada = true };
            var gerador = new GeradorDeCaixaSimplesService();
            // The inner box is 100 x 60 x 40 mm with a hinged lid; the lid's panels are appended
            // after the body's, and the shapes are checked in that same order.
            var corpo = gerador.GerarCorpo(new DimensoesInternasDaCaixa(100, 60, 40), config);
            var paineis = corpo.Paineis.Concat(gerador.GerarTampaArticulada(corpo, config).Paineis).ToList();

            // The panels are wrapped in a result whose three numeric fields are zero; the checks
            // below use only the panels.
            var resultado = new AplicadorDeCaixaCorel().Aplicar(new ResultadoGeracaoDeCorpo(paineis, 0, 0, 0), app, config);

            Assert.Equal(paineis.Count, resultado.Aplicados);
            Assert.Empty(resultado.Erros);
            // Shapes lista de cima pra baixo (a última criada primeiro), como o Corel.
            var formas = doc.ActivePage.Layers.Find("Caixas").Shapes.Cast<Shape>().Reverse().ToList();
            // Spaces in panel names become underscores, e.g. "Lateral Esquerda" gives
            // "NorbeTra_Lateral_Esquerda".
            Assert.Equal(paineis.Select(p => "NorbeTra_" + p.Nome.Replace(" ", "_")), formas.Select(f => f.Name));
            for (int i = 0; i < paineis.Count; i++)
            {
                Shape forma = formas[i];
                Assert.Equal(cdrShapeType.cdrCurveShape, forma.Type);
                Assert.Equal(0.3, forma.Outline.Width, 6);
                Assert.Equal(cdrFillType.cdrNoFill, forma.Fill.Type);
                // contorno + um subcaminho por furo (Trás: 6 furos de pino; tampa: 5)
                Assert.Equal(1 + paineis[i].Furos.Count, forma.Curve.SubPaths.Count);
                Assert.All(forma.Curve.SubPaths.Cast<SubPath>(), s => Assert.True(s.Closed));
                // The drawn width must equal the outline's x extent, so panels are drawn unscaled.
                Assert.Equal(paineis[i].Contorno.Max(p => p.X) - paineis[i].Contorno.Min(p => p.X), forma.SizeWidth, 6);
                // lado a lado, com o espaçamento da configuração entre as bordas reais
                if (i > 0) Assert.Equal(formas[i - 1].LeftX + formas[i - 1].SizeWidth + config.EspacamentoEntrePainelsMm, forma.LeftX, 6);
            }
            // Trás carries 6 pin holes, so its curve has 7 subpaths.
            Assert.Equal(6, paineis.Single(p => p.Nome == "Trás").Furos.Count);
        }

        [Fact]
        public void SemDocumento_AvisaENaoDesenha()
        {
            var corpo = new GeradorDeCaixaSimplesService().GerarCorpo(new DimensoesInternasDaCaixa(100, 60, 40), new ConfiguracaoDeCaixa());

            // A new ApplicationClass has no document yet, which is the case under test.
            var resultado = new AplicadorDeCaixaCorel().Aplicar(corpo, new ApplicationClass(), new ConfiguracaoDeCaixa());

            Assert.Equal(0, resultado.Aplicados);
            Assert.Equal(new[] { "Nenhum documento aberto." }, resultado.Erros);
        }
    }
}
