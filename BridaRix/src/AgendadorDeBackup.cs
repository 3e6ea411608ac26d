using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using BridaRix.Domain.Dados;

namespace BridaRix
{
    /// <summary>
    /// Backup automático (aba Config → Dados e backup). Alguns minutos depois
    /// de abrir o Corel, e depois a cada minuto, verifica se a agenda está
    /// vencida; se estiver, cria em background um .zip com o que foi marcado
    /// na agenda, na pasta dos backups, e apaga os automáticos antigos.
    ///
    /// Se algo der errado, não tenta de novo por 30 minutos e mostra UM aviso
    /// por horário da agenda. Nunca mostra aviso quando o backup foi disparado
    /// manualmente.
    /// </summary>
    public sealed class AgendadorDeBackup
    {
        private static readonly TimeSpan Ciclo = TimeSpan.FromMinutes(1);
        private static readonly TimeSpan EsperaAoAbrir = TimeSpan.FromMinutes(2);
        private static readonly TimeSpan EsperaAposFalha = TimeSpan.FromMinutes(30);

        /// <summary>
        /// Disparado após cada execução - a aba Config atualiza o resumo
        /// "última execução" por aqui.
        /// </summary>
        public static event EventHandler Concluido;

        private static AgendadorDeBackup _atual;

        private readonly DateTime _iniciadoEm = DateTime.Now;
        private readonly DispatcherTimer _timer;
        private readonly CancellationTokenSource _cancelamento = new CancellationTokenSource();
        private bool _executando;
        private DateTime _naoTentarAntes = DateTime.MinValue;
        private DateTime? _horarioJaAvisado;

        private AgendadorDeBackup()
        {
            _timer = new DispatcherTimer { Interval = Ciclo };
            _timer.Tick += delegate { Verificar(); };
            // ao encerrar: para o timer e cancela o backup em andamento
            Dispatcher.CurrentDispatcher.ShutdownStarted += delegate
            {
                try { _timer.Stop(); _cancelamento.Cancel(); } catch { }
            };
        }

        public static void Iniciar()
        {
            if (_atual != null) return;
            try
            {
                _atual = new AgendadorDeBackup();
                _atual._timer.Start();
            }
            catch
            {
                _atual = null;
            }
        }

        public static bool Executando { get { return _atual != null && _atual._executando; } }

        /// <summary>
        /// Roda o backup agora, sem esperar o horário marcado e sem aviso de falha.
        /// Retorna o resultado para o chamador mostrar.
        /// </summary>
        public static Task<string> ExecutarAgora()
        {
            // A manual run also starts the scheduler when it has not been started yet, so that the
            // busy flag and the shared cancellation apply.
            Iniciar();
            if (_atual == null) return Task.FromResult("Agendador indisponível.");
            if (_atual._executando) return Task.FromResult("Já há um backup automático em andamento.");
            return _atual.Executar(true);
        }

        private void Verificar()
        {
            try
            {
                if (_executando) return;
                var agora = DateTime.Now;
                // The first run waits two minutes after startup so the backup does not compete
                // with CorelDRAW while it is still opening.
                if (agora - _iniciadoEm < EsperaAoAbrir) return;
                // After a failure this holds retries back for 30 minutes, whether the failed run
                // was scheduled or manual.
                if (agora < _naoTentarAntes) return;

                var prefs = GerenciaDeDadosService.ObterPreferencias();
                var agenda = prefs.Agenda;
                if (agenda == null || !agenda.Vencida(agora)) return;

#pragma warning disable 4014 // fire-and-forget: roda em background até terminar
                // The task is not awaited; the flag set at the start of the run is what stops the
                // next one-minute tick from starting a second backup.
                Executar(false);
#pragma warning restore 4014
            }
            catch
            {
                // silencioso: a agenda é só um recurso extra, não pode incomodar
            }
        }

        private async Task<string> Executar(bool manual)
        {
            // This line runs synchronously before the first await, so the flag is already set when
            // the fire-and-forget call returns to the timer tick.
            _executando = true;
            var inicio = DateTime.Now;
            try
            {
                var prefs = GerenciaDeDadosService.ObterPreferencias();
                var agenda = prefs.Agenda ?? new AgendaDeBackup();
                var opcoes = agenda.Opcoes();
                // An empty selection is treated as a failure, so it falls into the 30-minute wait
                // and, for a scheduled run, the warning.
                if (!opcoes.Algum) throw new InvalidOperationException("A agenda não tem nada marcado para entrar no backup.");

                var pasta = prefs.PastaDeBackups;
                // The suggested name is passed through the free-path lookup so an existing file in
                // the backup folder is never overwritten.
                var arquivo = GerenciaDeDadosService.CaminhoLivre(Path.Combine(pasta, GerenciaDeDadosService.NomeSugerido("Automatico")));

                var diretorio = new DiretorioDeTrabalhoService();
                var servico = new GerenciaDeDadosService(diretorio, new ProjetosService(diretorio));

                // The zip is written on a pool thread; the shutdown token lets closing the
                // application stop it midway.
                var resultado = await Task.Run(() => servico.CriarBackup(opcoes, arquivo, null, _cancelamento.Token));

                if (resultado.Cancelado)
                {
                    // o CorelDRAW fechou no meio: não é uma falha de verdade e a agenda não é
                    // marcada, então tenta de novo na próxima abertura, sem aviso
                    var aviso = "Backup automático interrompido (CorelDRAW fechando) - será refeito na próxima abertura.";
                    // No completion time is passed, so the last-run date stays unchanged and the
                    // schedule remains due.
                    Registrar(aviso, false, null);
                    return aviso;
                }

                // manter mais de N: o recém-criado já existe (acabou de ser gravado)
                // e entra na contagem, por isso fica "manter N" no total, inclusive
                // quando vários são feitos no mesmo dia
                var apagados = await Task.Run(() => GerenciaDeDadosService.LimparAutomaticosAntigos(pasta, agenda.ManterUltimos));

                var resumo = "OK - " + Path.GetFileName(resultado.Arquivo) + " (" + LocalDeDados.Tamanho(resultado.BytesDoZip) +
                             ", " + string.Format("{0:N0} arquivo(s), {1:N0} s)", resultado.Arquivos, (DateTime.Now - inicio).TotalSeconds) +
                             (resultado.Ignorados.Count > 0 ? string.Format(" · {0} arquivo(s) em uso ficaram de fora", resultado.Ignorados.Count) : "") +
                             (apagados > 0 ? string.Format(" · {0} automático(s) antigo(s) apagado(s)", apagados) : "");

                // Only a successful run records the completion time, which is what takes the
                // schedule out of the due state.
                Registrar(resumo, false, DateTime.Now);
                // Clearing the warned slot means the next failure, even in the same scheduled
                // slot, warns again.
                _horarioJaAvisado = null;
                return resumo;
            }
            catch (Exception ex)
            {
                // Only the first line of the exception text goes into the stored summary; the full
                // text is kept for the warning dialog.
                var aviso = "Falhou: " + ex.Message.Split('\n')[0];
                Registrar(aviso, true, null);
                _naoTentarAntes = DateTime.Now + EsperaAposFalha;
                if (!manual) AvisarFalha(ex);
                return aviso;
            }
            finally
            {
                _executando = false;
                // Raised after every outcome, including cancellation and failure; a faulty
                // subscriber cannot break the scheduler.
                try { var handler = Concluido; if (handler != null) handler(null, EventArgs.Empty); } catch { }
            }
        }

        private static void Registrar(string resultado, bool falhou, DateTime? concluidoEm)
        {
            try
            {
                var prefs = GerenciaDeDadosService.ObterPreferencias();
                if (prefs.Agenda == null) prefs.Agenda = new AgendaDeBackup();
                // The stored text always starts with the current local time, e.g. "05/03/2024
                // 14:30 - OK - ...", whatever the result.
                prefs.Agenda.UltimoResultado = string.Format("{0:dd/MM/yyyy HH:mm} - {1}", DateTime.Now, resultado);
                prefs.Agenda.UltimaFalhou = falhou;
                if (concluidoEm.HasValue) prefs.Agenda.UltimaExecucaoEm = AgendaDeBackup.Texto(concluidoEm.Value);
                GerenciaDeDadosService.SalvarPreferencias(prefs);
            }
            catch
            {
                // registrar o resultado não pode incomodar
            }
        }

        private void AvisarFalha(Exception ex)
        {
            try
            {
                var horario = GerenciaDeDadosService.ObterPreferencias().Agenda?.UltimoHorario(DateTime.Now);
                // At most one warning appears per scheduled slot: repeated 30-minute retries in
                // the same slot stay silent. With no slot known, the warning is always shown.
                if (horario.HasValue && _horarioJaAvisado == horario) return;
                _horarioJaAvisado = horario;

                Mensagem.Show(
                    "O backup automático do IS Studio não pôde ser feito:\n\n" + ex.Message + "\n\n" +
                    "O add-in tenta de novo a cada 30 minutos. Confira a pasta dos backups e a pasta de trabalho em: " +
                    "aba Config → Dados e backup.",
                    "BridaRix - Backup automático", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch
            {
                // o aviso é extra - nunca atrapalhar o Corel por causa dele
            }
        }
    }
}
