using System;
using System.IO;
using NorbeTra.Application.Caixas;
using NorbeTra.Domain.Caixas;
using QuanoLia;
using Xunit;

namespace NorbeTra.Tests
{
    // A pasta de dados (ApplicationData\IS Studio\Caixas) sob um HOME temporário: o mono lê HOME
    // uma vez só, mas XDG_CONFIG_HOME a cada chamada, então os dois apontam pra ele.
    public class ConfiguracaoDeCaixaTests : IDisposable
    {
        private readonly string _casa = Path.Combine(Path.GetTempPath(), "norbetra-" + Guid.NewGuid().ToString("N"));
        private readonly string _homeAntes = Environment.GetEnvironmentVariable("HOME");
        private readonly string _xdgAntes = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

        public ConfiguracaoDeCaixaTests()
        {
            Environment.SetEnvironmentVariable("HOME", _casa);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_casa, ".config"));
            // A pasta das licenças também fica no HOME temporário (e não em CommonApplicationData).
            ConfiguracaoLicenciamento.PastaDados = Path.Combine(_casa, "licenca");
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("HOME", _homeAntes);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _xdgAntes);
            if (Directory.Exists(_casa)) Directory.Delete(_casa, true);
        }

        private string Arquivo => Path.Combine(_casa, ".config", "IS Studio", "Caixas", "configuracoes_caixas.json");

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
            Assert.Equal(new double?[] { 4.5, 9, 0.2, 8, null }, new[] { lida.EspessuraPadraoMm, lida.LarguraDoDenteManualMm, lida.FolgaEncaixeMm, lida.EspacamentoEntrePainelsMm, lida.AlturaDaAbaDaTampaMm });
        }

        [Fact]
        public void ArquivoEstragadoOuNull_VoltaAosPadroes()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Arquivo));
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
