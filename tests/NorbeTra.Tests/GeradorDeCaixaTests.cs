/*
 * Checks the finger-joint box generator in four parts: the tooth width and count helpers; the
 * default 100 x 60 x 40 body, with its external size and panel outlines; inputs rejected with
 * ArgumentException; and three lid variants. The lids are a loose lid, a hinged lid with
 * alternating pin holes, and a lid with integrated hinge discs. Every test builds its body through
 * Corpo, so the default dimensions and configuration live in one place.
 */
using System;
using System.Linq;
using NorbeTra.Application.Caixas;
using NorbeTra.Domain.Caixas;
using Xunit;

namespace NorbeTra.Tests
{
    // O gerador é o que CaixaView roda depois da conferência da licença.
    public class GeradorDeCaixaTests
    {
        static readonly GeradorDeCaixaSimplesService Gerador = new GeradorDeCaixaSimplesService();

        static ResultadoGeracaoDeCorpo Corpo(ConfiguracaoDeCaixa config = null) =>
            Gerador.GerarCorpo(new DimensoesInternasDaCaixa(100, 60, 40), config ?? new ConfiguracaoDeCaixa());

        static PainelDaCaixa Painel(ResultadoGeracaoDeCorpo r, string nome) => r.Paineis.Single(p => p.Nome == nome);

        [Fact]
        public void LarguraEQuantidadeDeDentes()
        {
            // Thickness 3 gives 7.5 mm and thickness 1 gives 3 mm; the ratio to thickness differs,
            // so both points are pinned.
            Assert.Equal(7.5, GeradorDeCaixaSimplesService.CalcularLarguraDeDentePadrao(3));
            Assert.Equal(3, GeradorDeCaixaSimplesService.CalcularLarguraDeDentePadrao(1));
            Assert.Equal(15, GeradorDeCaixaSimplesService.CalcularQuantidadeDeDentes(106, 7.5)); // 14,13 -> 14 -> ímpar 15
            Assert.Equal(7, GeradorDeCaixaSimplesService.CalcularQuantidadeDeDentes(52.5, 7.5));
            // A zero length still yields one tooth.
            Assert.Equal(1, GeradorDeCaixaSimplesService.CalcularQuantidadeDeDentes(0, 7.5));
        }

        [Fact]
        public void CorpoPadrao_MedidasExternasEContornos()
        {
            var r = Corpo();
            // Length and width add 2 × 3 mm of wall, but height adds only one 3 mm thickness: 106,
            // 66, 43.
            Assert.Equal(new[] { 106.0, 66, 43 }, new[] { r.ComprimentoExternoMm, r.LarguraExternaMm, r.AlturaExternaMm });
            Assert.Equal(new[] { "Fundo", "Frente", "Trás", "Lateral Esquerda", "Lateral Direita" }, r.Paineis.Select(p => p.Nome));
            foreach (var p in r.Paineis)
            {
                Assert.Equal(p.Contorno.First(), p.Contorno.Last()); // fecha em (0,0)
                Assert.Empty(p.Furos);
            }
            // Frente: arestas verticais fêmeas (recortadas pra dentro), base macho projetando 3mm pra baixo.
            var frente = Painel(r, "Frente");
            Assert.Equal(0, frente.Contorno.Min(p => p.X));
            Assert.Equal(106, frente.Contorno.Max(p => p.X));
            Assert.Equal(-3, frente.Contorno.Min(p => p.Y));
            // 15 segmentos na base: 8 dentes (índices pares), cada um com a largura do segmento menos a folga.
            var pontasDosDentes = frente.Contorno.Where(p => p.Y == -3).Select(p => p.X).ToList();
            Assert.Equal(16, pontasDosDentes.Count);
            // Each segment is 106 / 15 ≈ 7.067 mm, and a tooth tip measures 0.1 mm less.
            Assert.Equal(106.0 / 15 - 0.1, pontasDosDentes[1] - pontasDosDentes[0], 6);
            // Laterais: dentes macho dos dois lados saem 3mm da largura nominal.
            var lateral = Painel(r, "Lateral Esquerda");
            // The nominal width of 60 plus 3 mm of tooth on each side gives −3 to 63.
            Assert.Equal(new[] { -3.0, 63 }, new[] { lateral.Contorno.Min(p => p.X), lateral.Contorno.Max(p => p.X) });
            // Fundo: encaixes fêmea, nada sai do retângulo externo.
            var fundo = Painel(r, "Fundo");
            Assert.Equal(new[] { 0.0, 106, 0, 66 }, new[] { fundo.Contorno.Min(p => p.X), fundo.Contorno.Max(p => p.X), fundo.Contorno.Min(p => p.Y), fundo.Contorno.Max(p => p.Y) });
        }

        [Fact]
        public void EntradasForaDaFaixa_ArgumentException()
        {
            Assert.Throws<ArgumentException>(() => Corpo(new ConfiguracaoDeCaixa { QuantidadeDeDentesCantoManual = 4 }));
            Assert.Throws<ArgumentException>(() => Corpo(new ConfiguracaoDeCaixa { EspessuraPadraoMm = 30 })); // largura 60 <= 2x30
            Assert.Throws<ArgumentException>(() => Corpo(new ConfiguracaoDeCaixa { QuantidadeDeDentesCantoManual = 401 })); // segmento < folga
            // A hinged lid and an integrated hinge cannot be combined.
            Assert.Throws<ArgumentException>(() => Corpo(new ConfiguracaoDeCaixa { ComTampaArticulada = true, ComDobradicaIntegrada = true }));
            var erro = Assert.Throws<ArgumentException>(() => Gerador.GerarTampa(Corpo(), new ConfiguracaoDeCaixa { QuantidadeDeDentesTampaCantoManual = 2 }));
            // Lid errors are raised with this prefix.
            Assert.StartsWith("Não foi possível gerar a tampa:", erro.Message);
            Assert.Throws<ArgumentException>(() => Gerador.GerarTampaComDobradicaIntegrada(Corpo(), new ConfiguracaoDeCaixa { DiametroDoDiscoDaDobradicaIntegradaMm = 60 }));
        }

        [Fact]
        public void TampaSolta_CaixaDeAbaBaixaPorFora()
        {
            var config = new ConfiguracaoDeCaixa();
            // Traced: inner 106.3 × 66.3 plus two 3 mm walls gives 112.3 × 72.3, and the 15 mm
            // flap plus a 3 mm top gives 18.
            var tampa = Gerador.GerarTampa(Corpo(config), config);
            // interno = externo do corpo + 0,3 de deslize; aba 5x3 = 15mm, + fundo.
            Assert.Equal(new[] { 112.3, 72.3, 18 }, new[] { tampa.ComprimentoExternoMm, tampa.LarguraExternaMm, tampa.AlturaExternaMm }.Select(v => Math.Round(v, 6)));
            Assert.Equal(new[] { "Tampa - Topo", "Tampa - Frente", "Tampa - Trás", "Tampa - Lateral Esquerda", "Tampa - Lateral Direita" }, tampa.Paineis.Select(p => p.Nome));
        }

        [Fact]
        public void TampaArticulada_NosIntercaladosComATras()
        {
            var config = new ConfiguracaoDeCaixa { ComTampaArticulada = true };
            var corpo = Corpo(config);
            var tampa = Gerador.GerarTampaArticulada(corpo, config);
            var painel = Assert.Single(tampa.Paineis);
            // The hinged lid is one flat panel with the body's outer footprint, 106 × 66.
            Assert.Equal(new[] { 106.0, 66 }, new[] { painel.LarguraNominalMm, painel.AlturaNominalMm });
            // 106 / 10 -> 11 nós: 6 na Trás (pares), 5 na tampa (ímpares), cada furo no centro do seu segmento.
            double[] CentrosDosFuros(PainelDaCaixa p) => p.Furos.Select(f => Math.Round(f.Average(q => q.X), 3)).OrderBy(x => x).ToArray();
            var daTras = CentrosDosFuros(Painel(corpo, "Trás"));
            var daTampa = CentrosDosFuros(painel);
            Assert.Equal(6, daTras.Length);
            Assert.Equal(5, daTampa.Length);
            // Segment centres are (i + 0.5) × 106 / 11, the first being 4.818 mm. Trás and the lid
            // together must cover all 11 with neither gap nor overlap.
            var todos = Enumerable.Range(0, 11).Select(i => Math.Round((i + 0.5) * 106 / 11, 3));
            Assert.Equal(todos, daTras.Concat(daTampa).OrderBy(x => x));
        }

        [Fact]
        public void TampaComDobradicaIntegrada_MesmaMedidaDoCorpoEDoisDiscos()
        {
            var config = new ConfiguracaoDeCaixa { ComDobradicaIntegrada = true };
            var corpo = Corpo(config);
            var tampa = Gerador.GerarTampaComDobradicaIntegrada(corpo, config);
            // Unlike the loose lid, this one keeps the body's 106 × 66 footprint; it has 7 panels,
            // two of them discs.
            Assert.Equal(new[] { 106.0, 66 }, new[] { tampa.ComprimentoExternoMm, tampa.LarguraExternaMm });
            Assert.Equal(7, tampa.Paineis.Count);
            Assert.Equal(2, tampa.Paineis.Count(p => p.Nome.StartsWith("Disco da Dobradiça")));
            // meia-lua de raio (10 + 0,3) / 2 descendo da aresta de cima das Laterais do corpo (40) e da tampa (15).
            Assert.Equal(40 - 5.15, Painel(corpo, "Lateral Direita").Contorno.Where(p => p.X > 0 && p.X < 60 && p.Y > 20).Min(p => p.Y), 6);
            Assert.Equal(15 - 5.15, Painel(tampa, "Tampa - Lateral Esquerda").Contorno.Where(p => p.X > 0 && p.X < 60 && p.Y > 7.5).Min(p => p.Y), 6);
        }
    }
}
