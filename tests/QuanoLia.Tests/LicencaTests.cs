/*
 * Exercises licence evaluation and the server calls, with the data folder moved to a fresh temp
 * folder for each test. Covered cases: no file; malformed or unverified files; a last-seen time in
 * the future; the exception for a missing module; activation and trial refused by a local server;
 * a stopped or redirecting server; renew and transfer without a licence; and fingerprint
 * normalisation. ConfiguracaoLicenciamento is static, so each test sets the URL it needs before
 * calling.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using ServidorDeLicencas;
using Xunit;

namespace QuanoLia.Tests
{
    // Licence folder and server address point at a temporary folder and at the refusing stand-in on
    // 127.0.0.1. The settings are static, so every test of the part lives in this one class.
    public class LicencaTests : IDisposable
    {
        /// <summary>
        /// Unique per instance; xUnit builds a new instance per test, so tests never share licence
        /// files.
        /// </summary>
        private readonly string _pasta = Path.Combine(Path.GetTempPath(), "quanolia-" + Guid.NewGuid().ToString("N"));

        public LicencaTests()
        {
            Directory.CreateDirectory(_pasta);
            ConfiguracaoLicenciamento.PastaDados = _pasta;
        }

        public void Dispose()
        {
            // Recursively deletes everything the test wrote.
            Directory.Delete(_pasta, true);
        }

        private static int PortaLivre()
        {
            var ouvinte = new TcpListener(IPAddress.Loopback, 0);
            ouvinte.Start();
            int porta = ((IPEndPoint)ouvinte.LocalEndpoint).Port;
            ouvinte.Stop();
            return porta;
        }

        [Fact]
        public void Avaliar_SemArquivo_SemLicenca()
        {
            AvaliacaoDeLicenca avaliacao = GerenciadorDeLicenca.Avaliar("Caixas");
            Assert.Equal(SituacaoLicenca.SemLicenca, avaliacao.Situacao);
            Assert.False(avaliacao.Liberada);
            Assert.Null(avaliacao.Conteudo);
        }

        [Fact]
        public void Avaliar_ArquivoMalformadoOuSemAssinaturaValida_Invalida()
        {
            string conteudo = Convert.ToBase64String(Encoding.UTF8.GetBytes(
                "{\"pc\":\"" + ImpressaoDigitalDoPc.Hash + "\",\"emitidaEm\":\"2026-01-01T00:00:00Z\",\"concessaoAte\":\"2099-01-01T00:00:00Z\",\"modulos\":[\"Caixas\"]}"));
            string semAssinaturaValida = "{\"conteudo\":\"" + conteudo + "\",\"assinatura\":\"" + Convert.ToBase64String(new byte[64]) + "\"}";
            // Three inputs are tried: text that is not JSON, content with no signature field, and
            // content whose signature does not verify. Each must evaluate as Invalida, not
            // SemLicenca.
            foreach (string texto in new[] { "isto não é json", "{\"conteudo\":\"" + conteudo + "\"}", semAssinaturaValida })
            {
                File.WriteAllText(ConfiguracaoLicenciamento.ArquivoLicenca, texto);
                AvaliacaoDeLicenca avaliacao = GerenciadorDeLicenca.Avaliar("Caixas");
                Assert.Equal(SituacaoLicenca.Invalida, avaliacao.Situacao);
                Assert.False(avaliacao.Liberada);
            }
            // LerVerificado returns null rather than throwing when the signature does not verify.
            Assert.Null(ArquivoDeLicenca.LerVerificado(semAssinaturaValida));
        }

        [Fact]
        public void Avaliar_RelogioAntesDaUltimaHoraVista_RelogioAtrasado()
        {
            File.WriteAllText(ConfiguracaoLicenciamento.ArquivoLicenca, "{}");
            string futuro = DateTime.UtcNow.AddDays(2).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
            File.WriteAllText(ConfiguracaoLicenciamento.ArquivoEstado, "{\"ultimaHoraVista\":\"" + futuro + "\"}");
            // The licence holds only {} and the state file's last-seen time is two days ahead, so
            // the result is RelogioAtrasado and the stored future time is kept.
            Assert.Equal(SituacaoLicenca.RelogioAtrasado, GerenciadorDeLicenca.Avaliar("Caixas").Situacao);
            Assert.Contains(futuro, File.ReadAllText(ConfiguracaoLicenciamento.ArquivoEstado));

            // An hour-old last-seen time is no clock turned back: it is moved up to now.
            string passado = DateTime.UtcNow.AddHours(-2).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
            File.WriteAllText(ConfiguracaoLicenciamento.ArquivoEstado, "{\"ultimaHoraVista\":\"" + passado + "\"}");
            // With a last-seen time two hours back the clock check passes, and the empty licence
            // is then reported as Invalida.
            Assert.Equal(SituacaoLicenca.Invalida, GerenciadorDeLicenca.Avaliar("Caixas").Situacao);
            Assert.DoesNotContain(passado, File.ReadAllText(ConfiguracaoLicenciamento.ArquivoEstado));
        }

        [Fact]
        public void Exigir_SemLicenca_LancaLicencaNecessaria()
        {
            Assert.False(GerenciadorDeLicenca.Liberado("Modelagem"));
            // Liberado answers false and Exigir throws for the same missing licence; the exception
            // carries the module name and a message mentioning it.
            var erro = Assert.Throws<LicencaNecessariaException>(() => GerenciadorDeLicenca.Exigir("Modelagem"));
            Assert.Equal("Modelagem", erro.Modulo);
            Assert.Contains("IS Modelagem", erro.Message);
            Assert.Contains("Nenhuma licença neste computador", erro.Message);
        }

        [Fact]
        public async Task AtivarETeste_PelaPonte_ServidorRecusa_NadaMuda()
        {
            using (var servidor = new ServidorQueRecusa(PortaLivre()))
            {
                // Every call below goes to this server and is counted in Pedidos.
                ConfiguracaoLicenciamento.UrlServidor = servidor.Endereco;
                int avisos = 0;
                EventHandler contar = (s, e) => avisos++;
                // Counts LicencaMudou raises, which refusals must not cause. The handler is
                // removed in finally so the static event keeps nothing from this test.
                GerenciadorDeLicenca.LicencaMudou += contar;
                try
                {
                    RespostaDoServidor ativacao = await GerenciadorDeLicenca.AtivarAsync("ISST-7K2M-9QXA-4F8D");
                    Assert.False(ativacao.Sucesso);
                    Assert.False(ativacao.SemConexao);
                    Assert.Equal("ChaveInvalida", ativacao.Codigo);

                    RespostaDoServidor teste = await GerenciadorDeLicenca.IniciarTesteAsync();
                    Assert.False(teste.Sucesso);
                    Assert.Equal("TesteEncerrado", teste.Codigo);

                    // The trial-days query yields null on refusal, and publishing the panel
                    // reports PcNaoAtivado.
                    Assert.Null(await GerenciadorDeLicenca.ObterDiasTesteDoServidorAsync());
                    Assert.Equal("PcNaoAtivado", (await ClienteServidorDeLicencas.PublicarPainelAsync("{}")).Codigo);
                }
                finally
                {
                    GerenciadorDeLicenca.LicencaMudou -= contar;
                }
                Assert.Equal(4, servidor.Pedidos);
                Assert.Equal(0, avisos);
                // A refusal writes no licence file, so the evaluation stays SemLicenca.
                Assert.False(File.Exists(ConfiguracaoLicenciamento.ArquivoLicenca));
                Assert.Equal(SituacaoLicenca.SemLicenca, GerenciadorDeLicenca.Avaliar("Caixas").Situacao);
            }
        }

        [Fact]
        public async Task Ativar_ServidorParado_SemConexao()
        {
            var servidor = new ServidorQueRecusa(PortaLivre());
            // The server is disposed before use, so its address points at a closed port and
            // activation reports SemConexao.
            servidor.Dispose();
            ConfiguracaoLicenciamento.UrlServidor = servidor.Endereco;
            RespostaDoServidor resposta = await GerenciadorDeLicenca.AtivarAsync("ISST-7K2M-9QXA-4F8D");
            Assert.True(resposta.SemConexao);
            Assert.False(resposta.Sucesso);
            Assert.False(File.Exists(ConfiguracaoLicenciamento.ArquivoLicenca));
        }

        [Fact]
        public async Task Ativar_Redirecionado_SemConexao()
        {
            int porta = PortaLivre();
            using (var ouvinte = new HttpListener())
            {
                ouvinte.Prefixes.Add("http://127.0.0.1:" + porta + "/");
                ouvinte.Start();
                Task atender = Task.Run(() =>
                {
                    HttpListenerContext contexto = ouvinte.GetContext();
                    contexto.Response.StatusCode = 302;
                    contexto.Response.RedirectLocation = "http://127.0.0.1:1/portal";
                    contexto.Response.Close();
                });
                ConfiguracaoLicenciamento.UrlServidor = "http://127.0.0.1:" + porta + "/";
                // The 302 is reported as SemConexao, with its target quoted in Mensagem.
                RespostaDoServidor resposta = await GerenciadorDeLicenca.AtivarAsync("ISST-7K2M-9QXA-4F8D");
                Assert.True(resposta.SemConexao);
                Assert.Contains("127.0.0.1:1/portal", resposta.Mensagem);
            }
        }

        [Fact]
        public async Task RenovarETransferir_SemLicenca_NaoChamamOServidor()
        {
            using (var servidor = new ServidorQueRecusa(PortaLivre()))
            {
                ConfiguracaoLicenciamento.UrlServidor = servidor.Endereco;
                // Without a licence, both calls return SemLicenca before any request is sent, so
                // Pedidos stays 0.
                Assert.Equal("SemLicenca", (await GerenciadorDeLicenca.RenovarAsync()).Codigo);
                Assert.Equal("SemLicenca", (await GerenciadorDeLicenca.TransferirAsync()).Codigo);
                Assert.Equal(0, servidor.Pedidos);
            }
        }

        [Fact]
        public void ImpressaoDigital_IgnoraEspacosECaixa()
        {
            // These inputs differ only in surrounding spaces and letter case, so the hash matches;
            // swapping the two values changes it, so order matters.
            string hash = ImpressaoDigitalDoPc.Calcular(" 5E1B-AA0C ", " 1a2b3c4d ");
            Assert.Equal(hash, ImpressaoDigitalDoPc.Calcular("5e1b-aa0c", "1A2B3C4D"));
            Assert.NotEqual(hash, ImpressaoDigitalDoPc.Calcular("1A2B3C4D", "5e1b-aa0c"));
            using (SHA256 sha = SHA256.Create())
            {
                // Expected value: the SHA-256 of a fixed prefix and the two trimmed values joined
                // with '|', the first lowercased and the second uppercased, written as lowercase
                // hex without dashes.
                string esperado = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("JalraRel|5e1b-aa0c|1A2B3C4D")))
                    .Replace("-", string.Empty).ToLowerInvariant();
                Assert.Equal(esperado, hash);
            }
        }
    }
}
