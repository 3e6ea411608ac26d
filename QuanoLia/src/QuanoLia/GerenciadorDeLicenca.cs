using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace QuanoLia
{
    /// <summary>
    /// O elo entre o resto do add-in e todo o licenciamento.
    /// </summary>
    /// <remarks>
    /// Os outros projetos só conhecem esta classe. Eles perguntam <c>GerenciadorDeLicenca.Liberado("precon")</c>,
    /// a tela de Licença chama <see cref="AtivarAsync"/> e <see cref="IniciarTesteAsync"/>, e o resto fica por conta daqui:
    /// achar o arquivo, conferir a assinatura, medir o atraso do relógio, conversar com o servidor e lembrar do
    /// último bloqueio visto (tudo em <see cref="ConfiguracaoLicenciamento.ArquivoEstado"/>).
    /// Quando a licença muda, o evento <see cref="LicencaMudou"/> avisa quem estiver inscrito, para a tela se
    /// redesenhar.
    /// </remarks>
    public static class GerenciadorDeLicenca
    {
        /// <summary>
        /// A renovação em segundo plano em andamento, se houver. Acessada só sob <see cref="Trava"/>, para que duas
        /// renovações não rodem ao mesmo tempo.
        /// </summary>
        private static Task _renovacaoEmAndamento;

        /// <summary>
        /// Avisa quando a licença deste computador mudou (ativada, revalidada, encerrada). Quem desenha a tela se
        /// inscreve aqui para se redesenhar.
        /// <para>
        /// Pode ser disparado de qualquer thread (a renovação roda em segundo plano); quem consome cuida de voltar
        /// para a thread da interface.
        /// </para>
        /// </summary>
        public static event EventHandler LicencaMudou;

        /// <summary>Onde, na internet, baixar a versão mais nova, quando há uma; senão, <c>null</c>.</summary>
        public static string UrlDownload
        {
            // Read from the state file on every access, so this is null whenever no server reply
            // has stored a URL or the state file cannot be read.
            get { return LerEstado().UrlDownload; }
        }

        /// <summary>Diz se o computador tem licença para usar o módulo informado, só lendo o arquivo. Nunca falha: na dúvida, diz que não há licença e explica.</summary>
        public static AvaliacaoDeLicenca Avaliar(string modulo)
        {
            try
            {
                // Sem a chave pública, a verificação de assinatura falharia e todo mundo seria barrado.
                if (!ConfiguracaoLicenciamento.ChavePublicaPreenchida)
                {
                    return new AvaliacaoDeLicenca
                    {
                        Modulo = modulo,
                        Situacao = SituacaoLicenca.Invalida,
                        Mensagem = "Esta versão do add-in foi compilada sem a chave pública de licenças "
                                 + "(ConfiguracaoLicenciamento)."
                    };
                }

                // Captured once so that the clock check and the recorded last-seen time use the
                // same instant. UTC keeps time-zone or daylight-saving changes from looking like
                // the clock moved back.
                DateTime agora = DateTime.UtcNow;
                var estado = LerEstado();
                // The current time, the last time seen and the stored block all come from the
                // state file, so the evaluator can tell when the clock has gone back without
                // asking the server.
                AvaliacaoDeLicenca avaliacao = AvaliadorDeLicenca.Avaliar(
                    modulo,
                    LerArquivo(ConfiguracaoLicenciamento.ArquivoLicenca),
                    ImpressaoDigitalDoPc.Hash,
                    agora,
                    estado.UltimaHoraVista,
                    estado.Bloqueio,
                    ConfiguracaoLicenciamento.DataDaVersao,
                    "AkW/vaOWrhfF/d0RkYzVD7QG01GjxG74t70icTijHDo=",
                    "PDQntq+bvmHYM0/VhT/iJR7lVT3lcy8VqFs2474soos=");
                // The last server answer's newer version is shown by the panel whatever the situation.
                avaliacao.VersaoMaisNova = estado.VersaoMaisNova;

                // Guarda o "agora" mais novo visto, só quando avançou mais de uma hora, para não regravar a cada
                // consulta. Também não regrava se o relógio acabou de voltar.
                if (avaliacao.Situacao != SituacaoLicenca.RelogioAtrasado &&
                    (!estado.UltimaHoraVista.HasValue || (agora - estado.UltimaHoraVista.Value) > TimeSpan.FromHours(1)))
                {
                    // Example: last seen 10:00, now 10:40, so nothing is written; now 11:05, so
                    // 11:05 is saved. A time that jumps forward is also saved, and from then on an
                    // earlier clock counts as turned back.
                    estado.UltimaHoraVista = agora;
                    GravarEstado(estado);
                }

                return avaliacao;
            }
            catch (Exception erro)
            {
                return new AvaliacaoDeLicenca
                {
                    Modulo = modulo,
                    Situacao = SituacaoLicenca.Invalida,
                    Mensagem = "Não foi possível conferir a licença: " + erro.Message
                };
            }
        }

        /// <summary>Atalho: <see cref="Avaliar"/> e olhar se deu certo.</summary>
        public static bool Liberado(string modulo)
        {
            return Avaliar(modulo).Liberada;
        }

        /// <summary>Quem vai fazer uma operação importante chama isto antes: se a licença não liberar, lança <see cref="LicencaNecessariaException"/> (que diz o que fazer).</summary>
        public static void Exigir(string modulo)
        {
            AvaliacaoDeLicenca avaliacao = Avaliar(modulo);
            if (!avaliacao.Liberada)
            {
                throw new LicencaNecessariaException(modulo, avaliacao.Mensagem);
            }
        }

        /// <summary>Para o topo de um botão: se a licença não liberar, mostra o aviso e devolve false para quem chamou cancelar a operação. Não derruba nada se algo der errado ao checar.</summary>
        /// <returns>True se pode seguir.</returns>
        public static bool Conferir(string modulo)
        {
            try
            {
                AvaliacaoDeLicenca avaliacao = Avaliar(modulo);
                if (avaliacao.Liberada)
                {
                    return true;
                }

                System.Windows.MessageBox.Show(
                    LicencaNecessariaException.Texto(modulo, avaliacao.Mensagem),
                    Modulos.NomeDeExibicao(modulo),
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Exclamation);
                return false;
            }
            catch (Exception)
            {
                // Se deu algo errado conferindo, é melhor cancelar sem alarde do que seguir sem licença.
                return false;
            }
        }

        /// <summary>
        /// Ativa a chave informada. A licença devolvida pelo servidor só é gravada depois de conferida.
        /// </summary>
        public static async Task<RespostaDoServidor> AtivarAsync(string chave)
        {
            // ConfigureAwait(false) lets this be awaited from the UI thread without needing that
            // thread to continue, so Aplicar and the event may run on a pool thread.
            RespostaDoServidor resposta = await ClienteServidorDeLicencas.AtivarAsync(chave).ConfigureAwait(false);
            // False means a refusal from activation never deletes an existing licence. Only a
            // failed renewal may remove or block what is already on disk.
            Aplicar(resposta, false);
            return resposta;
        }

        /// <summary>Pede o teste gratuito para este computador, na mesma forma de resposta da <see cref="AtivarAsync"/>.</summary>
        public static async Task<RespostaDoServidor> IniciarTesteAsync()
        {
            RespostaDoServidor resposta = await ClienteServidorDeLicencas.IniciarTesteAsync().ConfigureAwait(false);
            Aplicar(resposta, false);
            return resposta;
        }

        /// <summary>
        /// Pergunta ao servidor quantos dias de teste restam para este computador.
        /// </summary>
        /// <returns>
        /// Os dias que faltam, ou <c>null</c> quando não foi possível perguntar (sem internet, servidor fora).
        /// </returns>
        public static Task<int?> ObterDiasTesteDoServidorAsync()
        {
            return ClienteServidorDeLicencas.ObterDiasTesteAsync();
        }

        /// <summary>
        /// Pede ao servidor uma licença nova: com a mesma chave, ou o teste de novo quando a licença atual é de teste
        /// ou não tem chave. Quem move a conta para outro computador usa a <see cref="TransferirAsync"/>.
        /// </summary>
        public static async Task<RespostaDoServidor> RenovarAsync()
        {
            ConteudoLicenca atual = ArquivoDeLicenca.LerVerificado(LerArquivo(ConfiguracaoLicenciamento.ArquivoLicenca));
            if (atual == null)
            {
                return new RespostaDoServidor
                {
                    Sucesso = false,
                    Codigo = "SemLicenca",
                    Mensagem = "Não há licença neste computador para renovar."
                };
            }

            // A trial licence, or one without a key, has no key for the server to renew, so asking
            // for the trial again is the only way to refresh it.
            RespostaDoServidor resposta = atual.EhTeste || string.IsNullOrEmpty(atual.Chave)
                ? await ClienteServidorDeLicencas.IniciarTesteAsync().ConfigureAwait(false)
                : await ClienteServidorDeLicencas.RenovarAsync(atual.Chave).ConfigureAwait(false);

            // True lets a refusal here delete or block the local licence, because the server is
            // answering about the licence this computer already holds.
            Aplicar(resposta, true);
            return resposta;
        }

        /// <summary>Avisa o servidor de que a chave vai sair deste computador e só apaga a licença local se ele aceitar.</summary>
        public static async Task<RespostaDoServidor> TransferirAsync()
        {
            ConteudoLicenca atual = ArquivoDeLicenca.LerVerificado(LerArquivo(ConfiguracaoLicenciamento.ArquivoLicenca));
            if (atual == null || string.IsNullOrEmpty(atual.Chave))
            {
                return new RespostaDoServidor
                {
                    Sucesso = false,
                    Codigo = "SemLicenca",
                    Mensagem = "Não há licença ativada neste computador."
                };
            }

            // The local file is deleted only after the server confirms. If the call fails or there
            // is no connection, the licence stays on this computer.
            RespostaDoServidor resposta = await ClienteServidorDeLicencas.DesativarAsync(atual.Chave).ConfigureAwait(false);

            if (resposta.Sucesso)
            {
                ApagarLicencaLocal();
                Avisar();
            }

            return resposta;
        }

        /// <summary>
        /// Se a licença precisar ser renovada, renova em segundo plano, sem fazer a pessoa esperar. Nunca derruba
        /// quem chamou, e só uma renovação roda por vez.
        /// </summary>
        public static void RenovarEmSegundoPlanoSeNecessario(string modulo)
        {
            try
            {
                AvaliacaoDeLicenca avaliacao = Avaliar(modulo);
                // A missing or unreadable licence gives nothing to renew from. The caller needs
                // ActivarAsync, not a background call.
                if (avaliacao.Conteudo == null || !avaliacao.PrecisaRenovar)
                {
                    return;
                }

                // Licença de outro computador ou inválida não é renovada por aqui.
                if (avaliacao.Situacao == SituacaoLicenca.OutroComputador || avaliacao.Situacao == SituacaoLicenca.Invalida)
                {
                    return;
                }

                // The check and the assignment must happen together under the lock. Otherwise two
                // callers could both see no running task and each start a renewal.
                lock (Trava)
                {
                    // A finished task, even one that failed, no longer blocks a new renewal.
                    if (_renovacaoEmAndamento != null && !_renovacaoEmAndamento.IsCompleted)
                    {
                        return;
                    }

                    _renovacaoEmAndamento = Task.Run(async () =>
                    {
                        // The exception is swallowed inside the task because nobody awaits it.
                        // Aplicar has already stored whatever outcome counts.
                        try { await RenovarAsync().ConfigureAwait(false); }
                        catch (Exception) { }
                    });
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>Guarda a resposta que acabou de chegar: sucesso grava a licença (depois de conferir a assinatura e que é para este PC); com <c>apagarSeRecusada</c>, chave inválida/revogada, PC não ativado e teste encerrado apagam a licença local, e suspensa/vencida guardam o motivo do bloqueio.</summary>
        private static void Aplicar(RespostaDoServidor resposta, bool apagarSeRecusada)
        {
            try
            {
                // With no connection there is no answer to act on. Deleting or blocking here would
                // punish someone for being offline.
                if (resposta == null || resposta.SemConexao)
                {
                    return;   // sem internet não mexe em licença nenhuma
                }

                var estado = LerEstado();

                // Success without a licence text falls through to the refusal handling below,
                // where no case matches, so nothing changes.
                if (resposta.Sucesso && !string.IsNullOrWhiteSpace(resposta.Licenca))
                {
                    // A licença veio pela internet: confere a assinatura antes de acreditar.
                    ConteudoLicenca licenca = ArquivoDeLicenca.LerVerificado(resposta.Licenca);
                    if (licenca == null)
                    {
                        return;
                    }

                    // The server could return a valid, signed licence that belongs to another
                    // fingerprint. Writing it would replace this computer's working licence with
                    // one that evaluates as OutroComputador.
                    if (licenca.Pc != ImpressaoDigitalDoPc.Hash)
                    {
                        // Licença assinada, mas de outro computador: não sobrescreve a deste.
                        return;
                    }

                    // The data folder may not exist yet on a first activation, and GravarTexto
                    // would fail without it.
                    Directory.CreateDirectory(ConfiguracaoLicenciamento.PastaDados);
                    GravarTexto(ConfiguracaoLicenciamento.ArquivoLicenca, resposta.Licenca);

                    // Licença nova: limpa o bloqueio e recomeça o último "agora" visto.
                    estado.Bloqueio = null;
                    // The later of issue time and now is stored. A licence issued ahead of this
                    // computer's clock then leaves the last-seen time at that issue time, not
                    // behind it.
                    estado.UltimaHoraVista = licenca.EmitidaEm > DateTime.UtcNow ? licenca.EmitidaEm : DateTime.UtcNow;
                    estado.VersaoMaisNova = resposta.VersaoMaisNova;
                    estado.UrlDownload = resposta.UrlDownload;
                    GravarEstado(estado);

                    Avisar();
                    return;
                }

                // Activation and trial requests reach this point on refusal and leave the current
                // licence and block untouched.
                if (!apagarSeRecusada)
                {
                    return;
                }

                switch (resposta.Codigo)
                {
                    case "ChaveInvalida":
                    case "LicencaRevogada":
                    case "PcNaoAtivado":
                    case "TesteEncerrado":
                        // These codes mean the licence can never work again. The file is removed,
                        // and the stale block is cleared because it referred to that licence.
                        ApagarLicencaLocal();
                        estado.Bloqueio = null;       // não há mais licença contra a qual checar
                        GravarEstado(estado);
                        Avisar();
                        break;

                    case "LicencaSuspensa":
                    case "LicencaVencida":
                        // Suspended or expired leaves the file in place so the server can lift the
                        // block later. The stored message is what the evaluation shows meanwhile.
                        estado.Bloqueio = resposta.Mensagem ?? "Licença bloqueada pelo servidor.";
                        GravarEstado(estado);
                        Avisar();
                        break;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>Apaga o arquivo de licença. Nunca derruba nada se não der.</summary>
        private static void ApagarLicencaLocal()
        {
            try
            {
                if (File.Exists(ConfiguracaoLicenciamento.ArquivoLicenca))
                {
                    File.Delete(ConfiguracaoLicenciamento.ArquivoLicenca);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>Avisa quem se inscreveu que a licença mudou. Nunca derruba a operação que causou a mudança.</summary>
        private static void Avisar()
        {
            try
            {
                LicencaMudou?.Invoke(null, EventArgs.Empty);
            }
            catch (Exception)
            {
                // Uma tela que não redesenhou não pode virar erro em quem mudou a licença.
            }
        }

        /// <summary>Lê um arquivo em UTF-8; <c>null</c> se não existir ou não der para ler.</summary>
        private static string LerArquivo(string caminho)
        {
            try
            {
                return File.Exists(caminho) ? File.ReadAllText(caminho, Encoding.UTF8) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Grava o texto num arquivo temporário e depois troca pelo definitivo, para nunca deixar um arquivo pela metade.</summary>
        private static void GravarTexto(string caminho, string texto)
        {
            // The same lock guards the background renewal. A write from the background and one
            // from the UI are therefore never interleaved on the same path.
            lock (Trava)
            {
                // The temporary file sits in the same folder, so the replace or move stays on one
                // volume.
                string temporario = caminho + ".tmp";
                File.WriteAllText(temporario, texto, new UTF8Encoding(false));
                if (File.Exists(caminho))
                {
                    // File.Replace swaps the existing file in one step. A reader sees either the
                    // old content or the new one, never a partial file.
                    File.Replace(temporario, caminho, null);
                    return;
                }
                // With no existing file there is nothing to replace. A Move puts the complete
                // temporary file in place under the final name.
                File.Move(temporario, caminho);
            }
        }

        // ===== ESTADO (o "agora" mais novo visto + o último bloqueio) ========================

        /// <summary>O que a checagem precisa guardar de uma abertura para a outra.</summary>
        private sealed class Estado
        {
            public DateTime? UltimaHoraVista;
            public string Bloqueio;
            public string VersaoMaisNova;
            public string UrlDownload;
        }

        /// <summary>Lê o estado gravado; se não houver ou não der para ler, devolve um estado vazio.</summary>
        private static Estado LerEstado()
        {
            // Created before the try, so any failure still returns a usable empty state with no
            // last-seen time and no block.
            var estado = new Estado();
            try
            {
                string texto = LerArquivo(ConfiguracaoLicenciamento.ArquivoEstado);
                if (string.IsNullOrWhiteSpace(texto))
                {
                    return estado;
                }

                // An empty state means no block and no clock reference. Deleting or corrupting the
                // state file therefore resets the clock check too.
                var dados = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(texto);
                estado.UltimaHoraVista = ArquivoDeLicenca.Instante(ArquivoDeLicenca.Texto(dados, "ultimaHoraVista"));
                estado.Bloqueio = ArquivoDeLicenca.Texto(dados, "bloqueio");
                estado.VersaoMaisNova = ArquivoDeLicenca.Texto(dados, "versaoMaisNova");
                estado.UrlDownload = ArquivoDeLicenca.Texto(dados, "urlDownload");
            }
            catch (Exception)
            {
                // Estado ilegível: começa do zero (sem "agora" mais novo, sem bloqueio, sem versão conhecida).
            }
            return estado;
        }

        /// <summary>Grava o estado de uma vez só. Nunca derruba nada.</summary>
        private static void GravarEstado(Estado estado)
        {
            try
            {
                Directory.CreateDirectory(ConfiguracaoLicenciamento.PastaDados);

                var dados = new Dictionary<string, object>
                {
                    // Hora universal (UTC) com o "Z" no fim.
                    { "ultimaHoraVista", estado.UltimaHoraVista?.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'") },
                    { "bloqueio", estado.Bloqueio },
                    { "versaoMaisNova", estado.VersaoMaisNova },
                    { "urlDownload", estado.UrlDownload }
                };

                // Keys written here must match the names LerEstado reads back. A renamed key
                // silently reads as null.
                GravarTexto(ConfiguracaoLicenciamento.ArquivoEstado, new JavaScriptSerializer().Serialize(dados));
            }
            catch (Exception)
            {
                // Não gravou: a próxima consulta tenta de novo.
            }
        }
        /// <summary>
        /// Shared by the renewal check and by every file write in this class.
        /// </summary>
        private static readonly object Trava = new object();
    }
}
