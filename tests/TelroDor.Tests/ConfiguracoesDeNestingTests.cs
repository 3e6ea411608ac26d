/*
 * Tests that the nesting configuration and predefined sheet-size services return defaults when no
 * file exists, save values as JSON under a temporary home and read them back, and return defaults
 * when the file is malformed or holds null. A new service object is created for every call, so
 * each read comes from a different instance than the one that saved. The constructor points the
 * licence data folder into the same temporary home, and the last test checks that the Montagens
 * module is not released.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BrineZo.Domain;
using IS.Testes;
using QuanoLia;
using TelroDor.Application.Nesting;
using Xunit;

namespace TelroDor.Tests
{
    // Os serviços de configuração da aba Montagem, com a pasta de dados (ApplicationData\IS Studio\Montagens)
    // sob um HOME temporário.
    public class ConfiguracoesDeNestingTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new class instance per test, so each test gets its own temporary home,
        /// removed in Dispose.
        /// </summary>
        private readonly CasaTemporaria _casa = new CasaTemporaria("telrodor");

        public ConfiguracoesDeNestingTests()
        {
            // A pasta das licenças também fica no HOME temporário (e não em CommonApplicationData).
            ConfiguracaoLicenciamento.PastaDados = Path.Combine(_casa.Caminho, "licenca");
        }

        public void Dispose() => _casa.Dispose();

        /// <summary>
        /// Returns a path in the folder the services use, creating the folder so a test can write a
        /// file there before any service has run.
        /// </summary>
        private string Arquivo(string nome)
        {
            // ".config" under HOME is where .NET resolves ApplicationData on Unix, so this matches
            // the services' folder.
            string pasta = Path.Combine(_casa.Caminho, ".config", "IS Studio", "Montagens");
            Directory.CreateDirectory(pasta);
            return Path.Combine(pasta, nome);
        }

        [Fact]
        public void ConfiguracaoDeNesting_PadroesSalvaELeDeVolta()
        {
            // With no file yet, Obter yields the defaults of a 1000 × 1000 mm sheet.
            var padrao = new ConfiguracaoDeNestingService().Obter();
            Assert.Equal(new[] { 1000.0, 1000 }, new[] { padrao.ChapaLarguraPadraoMm, padrao.ChapaAlturaPadraoMm });

            new ConfiguracaoDeNestingService().Salvar(new ConfiguracaoDeNesting
            {
                ChapaLarguraPadraoMm = 1220, ChapaAlturaPadraoMm = 2440, EspacamentoMinimoMm = 2.5,
                RotacoesPermitidasGraus = new List<double> { 0, 90 }, RotacaoLivre = true, SentidoDoMaterialGraus = 0
            });

            // Salvar must produce this exact file name, which the malformed-file tests below rely
            // on.
            Assert.True(File.Exists(Arquivo("configuracoes_nesting.json")));
            var lida = new ConfiguracaoDeNestingService().Obter();
            // An int literal mixed with a double makes the array double[], so values compare
            // element by element.
            Assert.Equal(new[] { 1220.0, 2440, 2.5, 0 }, new[] { lida.ChapaLarguraPadraoMm, lida.ChapaAlturaPadraoMm, lida.EspacamentoMinimoMm, lida.SentidoDoMaterialGraus });
            Assert.Equal(new[] { 0.0, 90 }, lida.RotacoesPermitidasGraus);
            Assert.True(lida.RotacaoLivre);
        }

        [Fact]
        public void ConfiguracaoDeNesting_ArquivoEstragadoOuNull_VoltaAosPadroes()
        {
            // Both a syntax error and a literal JSON null must fall back to defaults; null parses
            // without error, so it is a separate case.
            foreach (string conteudo in new[] { "{ isto não é json", "null" })
            {
                File.WriteAllText(Arquivo("configuracoes_nesting.json"), conteudo);
                Assert.Equal(1000.0, new ConfiguracaoDeNestingService().Obter().ChapaLarguraPadraoMm);
            }
        }

        [Fact]
        public void TamanhosDeChapa_PadroesSalvaELeDeVolta()
        {
            Assert.Equal(new[] { "Laser", "PVC Expandido" }, new TamanhoDeChapaPredefinidoService().Listar().Select(t => t.Nome));

            new TamanhoDeChapaPredefinidoService().Salvar(new List<TamanhoDeChapaPredefinido>
            {
                new TamanhoDeChapaPredefinido { Nome = "MDF 3mm", LarguraMm = 1830, AlturaMm = 2750 }
            });

            // Saving replaces the whole list: after one entry is saved, the two defaults are gone
            // and only it comes back.
            var lida = Assert.Single(new TamanhoDeChapaPredefinidoService().Listar());
            Assert.Equal(("MDF 3mm", 1830.0, 2750.0), (lida.Nome, lida.LarguraMm, lida.AlturaMm));
        }

        [Fact]
        public void TamanhosDeChapa_ArquivoEstragado_VoltaAosPadroes()
        {
            // A truncated JSON array gives the same two defaults, in the same order.
            File.WriteAllText(Arquivo("tamanhos_chapa_predefinidos.json"), "[ {");
            Assert.Equal(new[] { "Laser", "PVC Expandido" }, new TamanhoDeChapaPredefinidoService().Listar().Select(t => t.Nome));
        }

        [Fact]
        public void SemLicenca_OModuloMontagensFicaBloqueado()
        {
            // O DockerUI só abre a aba Montagem com Liberado("Montagens"); o servidor substituto sempre recusa.
            Assert.False(GerenciadorDeLicenca.Liberado("Montagens"));
        }
    }
}
