/*
 * Checks that a captured nesting case survives a full round trip through the benchmark folder
 * under a temporary home: capture, write, list, read back, rebuild the parts, and reject a file
 * with another version. Writing needs the folder to exist, so the test creates it between a
 * refused write and an accepted one.
 */
using System;
using System.IO;
using System.Linq;
using BrineZo.Application;
using BrineZo.Domain;
using IS.Testes;
using Xunit;

namespace BrineZo.Tests
{
    public class CapturaDeBenchmarkTests
    {
        [Fact]
        public void GravaELeUmCasoNaPastaDeBenchmark()
        {
            using (var casa = new CasaTemporaria("brinezo-home"))
            {
                Assert.StartsWith(casa.Caminho, CapturaDeBenchmark.Pasta);
                // Capture stays inactive until the folder exists; it turns true once the folder is
                // created below.
                Assert.False(CapturaDeBenchmark.Ativa);

                var molde = NestingTests.Peca("a", 30, 20);
                var outra = NestingTests.Peca("b", 10, 10);
                outra.Regra = new RegraDeRotacao { Modo = ModoDeRotacao.Livre };
                // The second part reuses the first part's outline and holes under another name, so
                // the saved case holds two moldes for three parts, and the rebuilt parts share one
                // outline instance.
                var caso = CasoDeBenchmark.Capturar(CasoDeBenchmark.TipoFaixa, "caso · 1", "teste",
                    new[] { molde, new PecaParaEncaixe(null, null, molde.Contorno, molde.Furos, "a2"), outra }, null);

                // An empty case is refused with a message, while a successful write returns null.
                Assert.Equal("caso vazio", CapturaDeBenchmark.Gravar(new CasoDeBenchmark()));
                Directory.CreateDirectory(CapturaDeBenchmark.Pasta);
                Assert.True(CapturaDeBenchmark.Ativa);
                Assert.Null(CapturaDeBenchmark.Gravar(caso));

                var arquivos = CapturaDeBenchmark.ListarCasos(CapturaDeBenchmark.Pasta);
                Assert.Single(arquivos);
                // "caso · 1" becomes the file suffix "_caso-1.json".
                Assert.EndsWith("_caso-1.json", arquivos[0]);
                var lido = CapturaDeBenchmark.Ler(arquivos[0]);
                Assert.Equal(2, lido.Moldes.Count);
                var pecas = lido.CriarPecas();
                Assert.Equal(new[] { "a", "a2", "b" }, pecas.Select(p => p.NomeParaLog));
                Assert.Same(pecas[0].Contorno, pecas[1].Contorno);
                Assert.Equal(ModoDeRotacao.Livre, pecas[2].Regra.Modo);
                // 30 x 20 mm gives 600 mm², checked to six decimals.
                Assert.Equal(600, pecas[0].AreaMilimetrosQuadrados, 6);

                File.WriteAllText(arquivos[0], "{\"Versao\":2}");
                // A file holding only Versao 2 makes Ler throw instead of returning a case.
                Assert.Throws<InvalidDataException>(() => CapturaDeBenchmark.Ler(arquivos[0]));
            }
        }
    }
}
