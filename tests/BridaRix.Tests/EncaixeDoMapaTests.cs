/*
 * Tests the nesting of a cutting map without any WPF. EncaixeDoMapaService places each material's
 * pieces within that material's width and reports the pieces that do not fit.
 * HistoricoDeEncaixesService keeps successive results per map in a temporary production folder and
 * mirrors them to a CSV. ReaproveitamentoDeEncaixe offers a stored nesting to a matching map.
 * EncaixeNoCorelService reads a selection from a Corel document and moves it in a single undoable
 * step. The Mapa and Resultado helpers build the shared fixtures, and each test instance gets its
 * own folder, which Dispose deletes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BridaRix.Application;
using BridaRix.Application.Interfaces;
using BridaRix.Domain.Consumo;
using BrineZo.Domain;
using BrineZo.Domain.Geometria;
using Corel.Interop.VGCore;
using Xunit;

namespace BridaRix.Tests
{
    // O encaixe de um mapa de corte: o serviço de encaixe, o histórico, o
    // reaproveitamento e a ponte com o Corel, sem WPF.
    [Collection(PastaDeDadosTemporaria.Colecao)]
    public class EncaixeDoMapaTests : IDisposable
    {
        /// <summary>
        /// xUnit creates one instance per test, so each test has its own folder and records from
        /// one test never reach another; the collection attribute keeps tests that share the
        /// temporary data folder from running in parallel.
        /// </summary>
        readonly string _pasta = PastaDeDadosTemporaria.NovaPasta("encaixe");

        public void Dispose() => PastaDeDadosTemporaria.Apagar(_pasta);

        /// <summary>
        /// Builds an axis-aligned rectangle as a four-point ring that starts at (x, y), goes to (x
        /// + largura, y) and then through the two upper corners. It is also used for holes.
        /// </summary>
        static AnelPoligonal Retangulo(double x, double y, double largura, double altura) => new AnelPoligonal(new[]
            { new Ponto2D(x, y), new Ponto2D(x + largura, y), new Ponto2D(x + largura, y + altura), new Ponto2D(x, y + altura) });

        /// <summary>
        /// Builds three pairs of size 38 with two items: CV01 with two pieces per pair and FO02
        /// with one. Each call gets a new Guid, so maps with the same number and model are still
        /// separate records.
        /// </summary>
        static MapaDeCorte Mapa(string numero, string modelo = "AJ1") => new MapaDeCorte
        {
            Guid = Guid.NewGuid().ToString(), Mapa = numero, Talao = "T" + numero, Modelo = modelo,
            Grade = new List<ItemDaGrade> { new ItemDaGrade { Numeracao = 38, Pares = 3 } },
            Itens = new List<ItemDoMapa>
            {
                new ItemDoMapa { Codigo = "CV01", Material = "Couro", Faca = "F1", TipoDePeca = "Gaspea", PecasPorPar = 2, Unidade = "ML", ConsumoPcp = 0.3 },
                new ItemDoMapa { Codigo = "FO02", Material = "Forro", Faca = "F2", TipoDePeca = "Forro", PecasPorPar = 1, Unidade = "ML", ConsumoPcp = 0.2 },
            }
        };

        [Fact]
        public void Calcular_EncaixaCadaMaterialSemSobreporEAvisaAPecaMaiorQueOMaterial()
        {
            // Gáspea 100 x 50 mm com um furo, num couro de 300 mm; forro de 200 x 150 mm num material de 100 mm.
            var gaspea = new PecaParaEncaixe(null, null, Retangulo(0, 0, 100, 50), new[] { Retangulo(40, 20, 20, 10) }, "Gaspea38");
            var forro = new PecaParaEncaixe(null, null, Retangulo(0, 0, 200, 150), new AnelPoligonal[0], "Forro38");
            // MaterialDe gives CV01 a width of 300 mm and every other code 100 mm, which is
            // narrower than the 200 × 150 mm lining in either orientation. A single attempt keeps
            // the run short.
            var pedido = new EncaixeDoMapaService.Pedido
            {
                Mapa = Mapa("700"), Modelo = "AJ1",
                Pecas = new List<PecaDoDesenho>
                {
                    new PecaDoDesenho { Modelo = "AJ1", TipoPeca = "Gaspea", Numeracao = 38, NomePeca = "Gaspea38", Simetria = "Simetrica" },
                    new PecaDoDesenho { Modelo = "AJ1", TipoPeca = "Forro", Numeracao = 38, NomePeca = "Forro38", Simetria = "Unica" },
                },
                Mestres = new Dictionary<string, PecaParaEncaixe>(StringComparer.OrdinalIgnoreCase) { ["Gaspea38"] = gaspea, ["Forro38"] = forro },
                MaterialDe = i => new MaterialDeCorte { Codigo = i.Codigo, LarguraMm = i.Codigo == "CV01" ? 300 : 100, EspacamentoMm = 2 },
                PorMaterial = true, Tentativas = 1, ToleranciaPercentual = 3, LimiteDePlacaMm = 3000,
            };

            var r = new EncaixeDoMapaService().Calcular(pedido, null, CancellationToken.None);

            var couro = r.Materiais.Single(m => m.Codigo == "CV01");
            // 3 pairs × 2 pieces per pair = 6 upper pieces, and all of them must be placed.
            Assert.Equal(6, couro.PecasNecessarias);
            Assert.Equal(6, couro.Encaixe.Resultado.Posicionadas.Count);
            Assert.Empty(couro.Encaixe.Resultado.NaoEncaixadas);
            Assert.True(couro.MlCalculado > 0.1 && couro.MlCalculado < 0.3, "ML " + couro.MlCalculado);
            // The calculated ML is the used length plus one anchorage at each end, in metres. For
            // example, 180 mm used with a 10 mm anchorage gives 0.18 + 0.02 = 0.2.
            Assert.Equal(couro.Encaixe.ComprimentoUsadoMm / 1000 + 2 * couro.AncoragemMm / 1000, couro.MlCalculado.Value, 3);
            // Takes the bounding box [minX, minY, maxX, maxY] of each placed piece, rotating first
            // and then shifting, which is the same order a placement is applied in.
            var caixas = couro.Encaixe.Resultado.Posicionadas
                .Select(p => p.Peca.Contorno.Rotacionar(p.AnguloGraus).Deslocar(p.DeltaX, p.DeltaY).Pontos)
                .Select(pts => new[] { pts.Min(p => p.X), pts.Min(p => p.Y), pts.Max(p => p.X), pts.Max(p => p.Y) }).ToList();
            Assert.All(caixas, c => Assert.True(c[0] >= -0.01 && c[2] <= 300.01, "fora da largura"));
            // Two boxes overlap only if they share more than 0.01 mm both across and along, so
            // each pair must be apart in at least one axis.
            for (var i = 0; i < caixas.Count; i++)
                for (var j = i + 1; j < caixas.Count; j++)
                    Assert.True(Math.Min(caixas[i][2], caixas[j][2]) - Math.Max(caixas[i][0], caixas[j][0]) <= 0.01
                             || Math.Min(caixas[i][3], caixas[j][3]) - Math.Max(caixas[i][1], caixas[j][1]) <= 0.01, "peças sobrepostas");
            // The upper is Simetrica, so at least one placed copy is the same master mirrored.
            Assert.Contains(couro.Origens.Values, o => o.Espelhada && ReferenceEquals(o.Mestre, gaspea));

            var largo = r.Materiais.Single(m => m.Codigo == "FO02");
            // The lining needs 3 pairs × 1 = 3 pieces and none of them fit, so the material is
            // incomplete and its message gives the count.
            Assert.Equal(3, largo.Encaixe.Resultado.NaoEncaixadas.Count);
            Assert.Equal(SituacaoDoEncaixe.Incompleto, largo.Situacao);
            Assert.Contains("3 peça(s) não couberam", largo.Mensagem);
        }

        /// <summary>
        /// Builds a stored result with one CV01 material; only the ML and the width change between
        /// calls.
        /// </summary>
        static ResultadoGravadoDoMapa Resultado(double ml, double largura = 1380) => new ResultadoGravadoDoMapa
        {
            CalculadoEm = "2026-03-04 09:00:00", CalculadoPor = "Ana", ToleranciaPercentual = 3,
            Materiais = { new ResultadoGravadoDoMaterial { Codigo = "CV01", Material = "Couro", LarguraMm = largura, MlCalculado = ml, MlPcp = 0.3, Camadas = 1 } }
        };

        [Fact]
        public void Historico_GravaListaComparaEMarcaOAtivoNoCsv()
        {
            // Records two results for the same map: the first with a layout and parameters, the
            // second marked Reaproveitado without them.
            var historico = new HistoricoDeEncaixesService(new PastasDaProducao(_pasta));
            var mapa = Mapa("701");
            var layout = new LayoutDoEncaixe { Paginas = { new PaginaDoLayout { Codigo = "CV01" } } };
            var parametros = new ParametrosDoEncaixe { PorMaterial = true, Tentativas = 5, Materiais = { ParametrosDoMaterial.De(new MaterialDeCorte { Codigo = "CV01", LarguraMm = 1380 }) } };

            var primeiro = historico.Gravar(mapa, Resultado(0.28), layout, parametros, true);
            // A short pause makes the second record later than the first, because Listar returns
            // the newest first.
            Thread.Sleep(5);
            var segundo = historico.Gravar(mapa, Resultado(0.26), null, null, true, "Reaproveitado");

            var lista = historico.Listar(mapa);
            Assert.Equal(new[] { segundo.Id, primeiro.Id }, lista.Select(r => r.Id));
            Assert.True(lista[1].TemLayout && !lista[0].TemLayout);
            Assert.Equal(5, lista[1].Parametros.Tentativas);
            Assert.Equal(1380, lista[1].Parametros.Materiais[0].LarguraMm);
            Assert.NotNull(historico.LerLayout(mapa, primeiro.Id));
            // The second record is both the newer one and the one with the lower ML (0.26 against
            // 0.28).
            Assert.Equal(segundo.Id, HistoricoDeEncaixesService.Melhor(lista).Id);
            Assert.True(RegistroDeEncaixe.Comparaveis(Resultado(0.2), Resultado(0.3)));
            // Results on different widths (1380 against 1500 mm) are not comparable, while results
            // on the same width with different ML are.
            Assert.False(RegistroDeEncaixe.Comparaveis(Resultado(0.2), Resultado(0.2, 1500)));

            var csv = File.ReadAllLines(historico.CaminhoDoCsv);
            // The CSV holds a header plus one row per recorded result.
            Assert.Equal(3, csv.Length);
            Assert.StartsWith("Id;Data;Usuario;Origem;Mapa", csv[0]);
            // Column 22 marks the active record and column 13 holds the ML with four decimals and
            // a comma; only the newest record is active.
            var ativos = csv.Skip(1).Select(l => l.Split(';')).Where(c => c[22] == "Sim").ToList();
            Assert.Equal(segundo.Id, Assert.Single(ativos)[0]);
            Assert.Equal("0,2600", ativos[0][13]);
        }

        [Fact]
        public void Reaproveitamento_OfereceOEncaixeDeUmMapaIgualJaCalculado()
        {
            var producao = new PastasDaProducao(_pasta);
            var historico = new HistoricoDeEncaixesService(producao);
            var layout = Path.Combine(_pasta, "encaixe.json");
            File.WriteAllText(layout, "{\"Paginas\":[]}");
            var origem = Mapa("702");
            origem.Resultado = Resultado(0.25);
            origem.Resultado.ArquivoDoEncaixe = layout;
            // Removing the lining leaves only CV01, the one material in the parameters recorded
            // below; the other maps get the same cut.
            origem.Itens.RemoveAt(1);
            historico.Gravar(origem, origem.Resultado, null,
                new ParametrosDoEncaixe { Materiais = { new ParametrosDoMaterial { Codigo = "CV01", LarguraMm = 1380, EspacamentoMm = 2, RotacoesGraus = { 0, 180 } } } }, true);
            var novo = Mapa("703");
            novo.Itens.RemoveAt(1);
            var outroModelo = Mapa("704", "AJ2");
            outroModelo.Itens.RemoveAt(1);
            var todos = new List<MapaEncontrado>
            {
                new MapaEncontrado { Arquivo = "702.json", Mapa = origem }, new MapaEncontrado { Arquivo = "703.json", Mapa = novo },
                new MapaEncontrado { Arquivo = "704.json", Mapa = outroModelo },
            };
            var cadastro = new CadastroDeMateriais { Materiais = { new MaterialDeCorte { Codigo = "CV01", LarguraMm = 1380, EspacamentoMm = 2, AncoragemMm = 10 } } };

            // The candidates are 703 and 704, and all three maps can serve as a source. 704 is of
            // model AJ2, and only 703 gets an offer, which comes from 702.
            var ofertas = ReaproveitamentoDeEncaixe.Procurar(todos.Skip(1), todos, cadastro, historico);

            var oferta = Assert.Single(ofertas);
            Assert.Same(novo, oferta.Novo.Mapa);
            Assert.Same(origem, oferta.Origem.Mapa);
            // The offer carries the history record whose id is held in the origin's result.
            Assert.Equal(origem.Resultado.IdDoHistorico, oferta.RegistroDaOrigem.Id);
            // O espaçamento do cadastro mudou depois daquele encaixe: não serve mais.
            cadastro.Materiais[0].EspacamentoMm = 3;
            Assert.Empty(ReaproveitamentoDeEncaixe.Procurar(todos.Skip(1), todos, cadastro, historico));
        }

        [Fact]
        public void EncaixeNoCorel_ExtraiASelecaoEAplicaNumPassoQueUmDesfazerVolta()
        {
            var corel = new ApplicationClass();
            var doc = corel.CreateDocument();
            var contorno = doc.ActiveLayer.CreateRectangle(1, 2, 3, 0);   // 2 x 2 pol
            contorno.Name = "Contorno_gaspea";
            var range = corel.CreateShapeRange();
            range.Add(contorno);
            // The contour goes inside a named group, and the group is the selection that gets
            // extracted.
            var grupo = range.Group();
            grupo.Name = "gaspea";
            grupo.AddToSelection();
            var servico = new EncaixeNoCorelService(corel);

            var extracao = servico.ExtrairSelecao(0.05);

            var peca = Assert.Single(extracao.Pecas);
            // 2 in = 50.8 mm, so the square's area is 50.8² ≈ 2580.6 mm².
            Assert.Equal(50.8 * 50.8, peca.Contorno.AreaAbsoluta(), 0);
            var antes = grupo.LeftX;
            // A shift of 254 mm on X is 10 inches, so the group's left edge moves by 10 in the
            // document's units.
            var aplicacao = servico.Aplicar(new[] { new PosicionamentoDePeca(peca, 0, 254, 0) }, null);
            Assert.Equal(1, aplicacao.Aplicadas);
            Assert.Equal(antes + 10, grupo.LeftX, 3);
            // A single Undo brings the group back, which shows the whole placement went in as one
            // step. The shape is then looked up again by its name.
            doc.Undo();
            Assert.Equal(antes, doc.ActivePage.FindShapes("gaspea").Cast<Shape>().Single().LeftX, 3);
        }

        [Fact]
        public void CriarDocumentoDeCorte_SemLicencaERecusado()
        {
            var servico = new EncaixeNoCorelService(new ApplicationClass());
            // Creating the cutting document without a license throws the license exception.
            Assert.Throws<QuanoLia.LicencaNecessariaException>(() => servico.CriarDocumentoDeCorte(new List<PaginaDeCorte> { new PaginaDeCorte() }));
        }
    }
}
