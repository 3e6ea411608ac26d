/*
 * Exercises the persisted box configuration under a temporary home: defaults when no file exists,
 * a saved configuration read back field by field, defaults again for a corrupt or null file, and
 * the Caixas module refused without a licence. xUnit builds a new instance per test, so each test
 * gets its own CasaTemporaria, disposed afterwards.
 */
using System;
using System.IO;
using NorbeTra.Application.Caixas;
using NorbeTra.Domain.Caixas;
using IS.Testes;
using QuanoLia;
using Xunit;

namespace NorbeTra.Tests
{
    // A pasta de dados (ApplicationData\IS Studio\Caixas) sob um HOME temporário.
    public class ConfiguracaoDeCaixaTests : IDisposable
    {
        /// <summary>
        /// The field initialiser runs before the constructor, so the licence folder can be placed
        /// under this path.
        /// </summary>
        private readonly CasaTemporaria _casa = new CasaTemporaria("norbetra");

        public ConfiguracaoDeCaixaTests()
        {
            // A pasta das licenças também fica no HOME temporário (e não em CommonApplicationData).
            ConfiguracaoLicenciamento.PastaDados = Path.Combine(_casa.Caminho, "licenca");
        }

        public void Dispose() => _casa.Dispose();

        /// <summary>
        /// The expected location under the temporary XDG_CONFIG_HOME.
        /// </summary>
        private string Arquivo => Path.Combine(_casa.Caminho, ".config", "IS Studio", "Caixas", "configuracoes_caixas.json");

        [Fact]
        public void SalvaELeDeVolta()
        {
            Assert.Equal(3.0, new ConfiguracaoDeCaixaPersistidaService().Obter().EspessuraPadraoMm); // sem arquivo: padrões

            new ConfiguracaoDeCaixaPersistidaService().Salvar(new ConfiguracaoDeCaixa
            {
                EspessuraPadraoMm = 4.5, LarguraDoDenteManualMm = 9, FolgaEncaixeMm = 0.2, EspacamentoEntrePainelsMm = 8
            });

            Assert.True(File.Exists(Arquivo));
            var lida = new ConfiguracaoDeCaixaPersistidaService().Obter();
            // AlturaDaAbaDaTampaMm was never set and comes back null, so an unset optional field
            // survives the round trip.
            Assert.Equal(new double?[] { 4.5, 9, 0.2, 8, null }, new[] { lida.EspessuraPadraoMm, lida.LarguraDoDenteManualMm, lida.FolgaEncaixeMm, lida.EspacamentoEntrePainelsMm, lida.AlturaDaAbaDaTampaMm });
        }

        [Fact]
        public void ArquivoEstragadoOuNull_VoltaAosPadroes()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Arquivo));
            // Both unparseable text and a literal JSON null must fall back to the default
            // thickness of 3.
            foreach (string conteudo in new[] { "{ isto não é json", "null" })
            {
                File.WriteAllText(Arquivo, conteudo);
                Assert.Equal(3.0, new ConfiguracaoDeCaixaPersistidaService().Obter().EspessuraPadraoMm);
            }
        }

        [Fact]
        public void SemLicenca_OModuloCaixasFicaBloqueado()
        {
            // O DockerUI só abre a aba Caixa com Liberado("Caixas"); o servidor substituto sempre recusa.
            Assert.False(GerenciadorDeLicenca.Liberado("Caixas"));
        }
    }
}
