/*
 * Tests PDF output by reading it back with PdfPig. It covers the materials survey over several
 * maps, the cutting report of a nested map with its layout copies and knife drawings, and the QR
 * generator, whose modules are decoded again with ZXing. Each test writes into its own temporary
 * folder, which Dispose removes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BridaRix.Application;
using BridaRix.Domain.Consumo;
using UglyToad.PdfPig;
using Xunit;

namespace BridaRix.Tests
{
    // O escritor de PDF, o levantamento de materiais, o relatório de corte e o QR.
    public class PdfTests : IDisposable
    {
        readonly string _pasta = PastaDeDadosTemporaria.NovaPasta("pdf");

        public void Dispose() => PastaDeDadosTemporaria.Apagar(_pasta);

        /// <summary>
        /// Collects every word of every page, joined by spaces within a page and by newlines
        /// between pages, so assertions match tokens such as "2,500 ML".
        /// </summary>
        static string Texto(string caminho)
        {
            using (var pdf = PdfDocument.Open(caminho))
                return string.Join("\n", pdf.GetPages().Select(p => string.Join(" ", p.GetWords().Select(w => w.Text))));
        }

        /// <summary>
        /// Builds 12 pairs of size 38, with CV01 consuming 1.25 ML and FO02 0.75 M2 per map.
        /// </summary>
        static MapaDeCorte Mapa(string numero) => new MapaDeCorte
        {
            Mapa = numero, Talao = "T1", Modelo = "AJ1",
            Grade = new List<ItemDaGrade> { new ItemDaGrade { Numeracao = 38, Pares = 12 } },
            Itens = new List<ItemDoMapa>
            {
                new ItemDoMapa { Codigo = "CV01", Material = "Couro vaqueta", Faca = "F1", Unidade = "ML", ConsumoPcp = 1.25, PecasPorPar = 2, TipoDePeca = "Gaspea" },
                new ItemDoMapa { Codigo = "FO02", Material = "Forro", Faca = "F2", Unidade = "M2", ConsumoPcp = 0.75, PecasPorPar = 2 },
            }
        };

        [Fact]
        public void LevantamentoDeMateriais_EscreveOsMateriaisEOsTotais()
        {
            var mapas = new List<MapaDeCorte> { Mapa("810"), Mapa("811") };
            // Only CV01 is found in the register; the lookup returns null for any other code.
            var linhas = RelatorioDeMateriaisPdf.Levantar(mapas, (codigo, nome) => codigo == "CV01"
                ? Tuple.Create(new MaterialDeCorte { Codigo = codigo, LarguraMm = 1380 }, true) : null);
            var caminho = Path.Combine(_pasta, "levantamento.pdf");

            RelatorioDeMateriaisPdf.Gerar(mapas, linhas, "Ana", new DateTime(2026, 3, 4, 10, 0, 0), caminho);

            Assert.StartsWith("%PDF-1.4", File.ReadAllText(caminho));
            var texto = Texto(caminho);
            Assert.Contains("LEVANTAMENTO DE MATERIAIS", texto);
            Assert.Contains("CV01", texto);
            Assert.Contains("vaqueta", texto);
            Assert.Contains("FO02", texto);
            // 12 pairs in each of the two maps make 24.
            Assert.Contains("24", texto);          // pares dos dois mapas
            // 1.25 × 2 maps = 2.5 ML and 0.75 × 2 = 1.5 M2, each written with three decimals and a
            // comma.
            Assert.Contains("2,500 ML", texto);    // PCP de CV01 nos dois mapas
            Assert.Contains("1,500 M2", texto);
            Assert.Contains("810, 811", texto);
        }

        [Fact]
        public void RelatorioDeCorte_DesenhaAsPlacasEAsFacasDoMapaEncaixado()
        {
            var mapa = Mapa("812");
            mapa.Resultado = new ResultadoGravadoDoMapa
            {
                CalculadoEm = "2026-03-04 09:00:00", CalculadoPor = "Ana",
                Materiais = { new ResultadoGravadoDoMaterial { Codigo = "CV01", Material = "Couro vaqueta", LarguraMm = 1380, MlCalculado = 1.1834, MlPcp = 1.25, Pecas = 24, Encaixadas = 24 } },
                Facas = { new ResultadoGravadoDaFaca { Codigo = "CV01", Faca = "F1", TipoDePeca = "Gaspea", PecasNecessarias = 24, PecasCortadas = 24,
                    Detalhe = new DetalheDaFaca { Miniatura = new List<double[]> { new[] { 0d, 0 }, new[] { 100d, 0 }, new[] { 100d, 50 } } } } }
            };
            var quadrado = new List<double[]> { new[] { 0d, 0 }, new[] { 100d, 0 }, new[] { 100d, 50 }, new[] { 0d, 50 } };
            // Places two copies of the 100 × 50 mm contour, the second one rotated 90°.
            var layout = new LayoutDoEncaixe
            {
                Contornos = { ["Gaspea38"] = quadrado },
                Paginas = { new PaginaDoLayout { Codigo = "CV01", LarguraMm = 1380, ComprimentoMm = 1183, Copias = { new CopiaDoLayout { P = "Gaspea38", X = 10, Y = 10 }, new CopiaDoLayout { P = "Gaspea38", A = 90, X = 200, Y = 10 } } } }
            };
            var pedidoDaMiniatura = new List<string>();
            var caminho = Path.Combine(_pasta, RelatorioDeCorte.NomeDoArquivo(mapa));

            // The miniature callback records which knife it is asked for and returns null.
            RelatorioDeCortePdf.Gerar(mapa, "AJ1", "Ana", new DateTime(2026, 3, 4, 10, 0, 0), @"C:\Producao\Cortes", caminho, layout,
                f => { pedidoDaMiniatura.Add(f.Faca); return null; });

            Assert.Equal("Mapa-812-corte.pdf", Path.GetFileName(caminho));
            var texto = Texto(caminho);
            Assert.Contains("812", texto);
            Assert.Contains("CV01", texto);
            Assert.Contains("1,1834", texto);
            Assert.Contains("Gaspea", texto);
            // The callback is asked only once, for F1, the only knife in the result.
            Assert.Equal(new[] { "F1" }, pedidoDaMiniatura);
            // Uma figura fechada por cópia do layout e uma pela miniatura da faca.
            var conteudo = File.ReadAllText(caminho);
            // In PDF content "h" closes a path and "B" or "S" fills-and-strokes or strokes it. The
            // number of split pieces minus one is the number of closed figures: the two layout
            // copies plus the stored miniature.
            Assert.Equal(3, conteudo.Split(new[] { " h B\n", " h S\n" }, StringSplitOptions.None).Length - 1);
        }

        [Fact]
        public void CodigoQr_DecodificaDeVoltaNoTexto()
        {
            const string texto = "AJ1 · mapa 810 · CV01 · Mapa-810-CV01.dxf";
            var modulos = CodigoQr.Gerar(texto);

            var lado = modulos.GetLength(0);
            Assert.Equal(lado, modulos.GetLength(1));
            // A QR code's side is 17 + 4 × version modules, for example 21 for version 1.
            Assert.Equal(1, (lado - 17) % 4 == 0 ? 1 : 0);
            // Sem zona de silêncio: o canto de cima é o padrão de posição (preto).
            Assert.True(modulos[0, 0] && modulos[0, 6] && modulos[6, 0]);
            // The generator's array is indexed [row, column] while ZXing's BitMatrix is indexed
            // [x, y], hence the swap.
            var matriz = new ZXing.Common.BitMatrix(lado, lado);
            for (var y = 0; y < lado; y++)
                for (var x = 0; x < lado; x++)
                    if (modulos[y, x]) matriz[x, y] = true;
            var lido = new ZXing.QrCode.Internal.Decoder().decode(matriz, null);
            Assert.Equal(texto, lido.Text);
        }
    }
}
