/*
 * Drives a WPF window for managing the add-in's data. It surveys the storage locations, makes and
 * lists zip backups, keeps an automatic backup schedule, restores or imports from a backup, cleans
 * old trash and diagnostic files, and wipes chosen data groups after a mandatory backup. Every
 * long task goes through Executar, which sets _ocupado, locks the tabs, shows progress and gives a
 * cancellation token to work run on Task.Run against GerenciaDeDadosService; a call made while one
 * is running does nothing. The window holds the preferences in _preferencias, the surveyed
 * locations in _locais and the loaded backup in _conteudo. When it saves, it reloads the
 * preferences from storage and overwrites only the fields it edits.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using BridaRix.Application.Interfaces;
using BridaRix.Domain.Dados;
using Microsoft.Win32;

namespace BridaRix
{
    public partial class FrmGerenciaDeDados : Window
    {
        /// <summary>
        /// Fixed Brazilian Portuguese culture for every number and date shown or typed, so parsing
        /// does not depend on the PC's regional settings.
        /// </summary>
        private static readonly CultureInfo PtBr = new CultureInfo("pt-BR");

        /// <summary>
        /// Created once in the constructor and used for all survey, backup, restore, cleanup and
        /// wipe calls.
        /// </summary>
        private readonly GerenciaDeDadosService _servico;

        /// <summary>
        /// In-memory copy of the preferences, loaded in Iniciar and replaced whenever they are
        /// saved or reloaded. Most handlers read it without a null check, so they assume Iniciar
        /// has already run.
        /// </summary>
        private PreferenciasDeDados _preferencias;
        /// <summary>
        /// Backup last read by CarregarBackup; null when none is loaded or reading failed, which
        /// disables the restore controls.
        /// </summary>
        private ConteudoDoBackup _conteudo;
        /// <summary>
        /// Exists only while Executar is running an action; the Cancel button and Window_Closing
        /// cancel it through the null-conditional call.
        /// </summary>
        private CancellationTokenSource _cancelamento;
        /// <summary>
        /// Set for the whole duration of Executar. It blocks a second operation and makes the
        /// scheduler and day-field handlers skip their refresh.
        /// </summary>
        private bool _ocupado;
        /// <summary>
        /// True while MostrarAgenda writes the schedule into the controls, so the change events
        /// those writes raise do not save a half-loaded schedule.
        /// </summary>
        private bool _carregandoAgenda;
        /// <summary>
        /// Starts as an empty list so size sums and lookups made before the first survey give zero
        /// or null instead of failing.
        /// </summary>
        private List<LocalDeDados> _locais = new List<LocalDeDados>();

        public FrmGerenciaDeDados(IDiretorioDeTrabalhoService diretorio)
        {
            // The controls are created here. Handlers that WPF fires during creation check their
            // controls for null for that reason.
            InitializeComponent();
            TelveLin.LimitadorDeJanela.PrenderNaAreaDoCorel(this);

            if (diretorio == null) throw new ArgumentNullException(nameof(diretorio));

            // The project service gets the same working-directory service, so both work on the
            // same folders.
            _servico = new GerenciaDeDadosService(diretorio, new ProjetosService(diretorio));

            // Loading work is deferred to the Loaded event so the window is shown before the
            // possibly slow survey of the working folder starts.
            Loaded += async (s, e) => await Iniciar();
            // Um backup automático que termina com a janela aberta atualiza os números na hora.
            AgendadorDeBackup.Concluido += AoConcluirAgendado;
            // The scheduler's event is static. Removing the handler when the window closes lets
            // the closed window be released and stops refreshes of dead controls.
            Closed += (s, e) => AgendadorDeBackup.Concluido -= AoConcluirAgendado;
        }

        // ---------------------------------------------------------------- carga

        private async Task Iniciar()
        {
            // The order matters: preferences first, because every Mostrar/Listar call below reads
            // them.
            _preferencias = GerenciaDeDadosService.ObterPreferencias();
            txtPastaDeBackups.Text = _preferencias.PastaDeBackups;
            txtDiasLixeira.Text = _preferencias.DiasDaLixeira.ToString(PtBr);
            txtDiasDiagnostico.Text = _preferencias.DiasDoDiagnostico.ToString(PtBr);
            MostrarUltimoBackup();
            ListarBackups();
            // Called with null sender and args only to sync the enabled state of the backup
            // checkboxes with their initial values.
            OpcoesDeBackup_Changed(null, null);
            MostrarAgenda();

            // Awaited in sequence: both go through Executar, and starting the second while the
            // first runs would make it a no-op.
            await AtualizarPainel();
            await AnalisarLimpeza();
        }

        private async Task AtualizarPainel()
        {
            // Not cancellable, because the survey runs to completion. The token is still forwarded
            // to the service.
            await Executar("Levantando os dados (a pasta de trabalho pode estar na rede)...", false, async token =>
            {
                // The survey runs off the UI thread; the list assignment and the control updates
                // after the await run back on the UI thread.
                _locais = await Task.Run(() => _servico.Levantar(token));

                dgLocais.ItemsSource = _locais;
                // Also refreshes the backup estimate and the wipe-tab sizes, since both depend on
                // the new _locais.
                MostrarTamanhosNoBackup();
                txtRodape.Text = "Painel atualizado.";
            });
        }

        private void MostrarUltimoBackup()
        {
            // UltimoBackupEm is stored in the fixed invariant format yyyy-MM-dd HH:mm:ss. A null,
            // empty or malformed value is treated as no backup from this PC.
            bool tem = DateTime.TryParseExact(
                _preferencias.UltimoBackupEm ?? "", "yyyy-MM-dd HH:mm:ss",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime data);

            if (!tem)
            {
                txtUltimoBackup.Text = "Nenhum backup feito por este PC ainda. " +
                                       "Faça um na aba \"Fazer backup\" - de preferência guardado fora deste " +
                                       "computador.";
                PintarAviso(true);
                return;
            }

            // Counts whole 24-hour periods, not calendar days: a backup made at 23:00 and viewed
            // at 08:00 the next morning is 0.375 days old, which floors to 0, so it shows "hoje".
            int diasAtras = (int)Math.Floor((DateTime.Now - data).TotalDays);
            // Example: 3.6 days elapsed floors to 3, giving "há 3 dias". From 7 days on, the text
            // gets a second line and the box turns to its warning colours.
            string quando = diasAtras == 0 ? "hoje" : diasAtras == 1 ? "ontem" : $"há {diasAtras} dias";
            txtUltimoBackup.Text = $"Último backup feito neste PC: {quando} ({data:dd/MM/yyyy HH:mm}) - " +
                                   $"{_preferencias.UltimoBackupArquivo}" +
                                   (diasAtras >= 7 ? "\nFaz mais de uma semana - considere fazer um novo." : "");
            PintarAviso(diasAtras >= 7);
        }

        /// <summary>
        /// Paints the last-backup box in an amber shade when aviso is true and a green shade
        /// otherwise, for both background and border.
        /// </summary>
        private void PintarAviso(bool aviso)
        {
            bdUltimoBackup.Background = new SolidColorBrush(aviso
                ? Color.FromRgb(0xFF, 0xF8, 0xE1)
                : Color.FromRgb(0xE8, 0xF5, 0xE9));
            bdUltimoBackup.BorderBrush = new SolidColorBrush(aviso
                ? Color.FromRgb(0xFF, 0xE0, 0x82)
                : Color.FromRgb(0xA5, 0xD6, 0xA7));
        }

        // ---------------------------------------------------------------- painel

        private async void btnAtualizarPainel_Click(object sender, RoutedEventArgs e)
        {
            // Same sequence as the end of Iniciar: survey first, then the cleanup analysis, each
            // in its own Executar.
            await AtualizarPainel();
            await AnalisarLimpeza();
        }

        private void btnAbrirLocal_Click(object sender, RoutedEventArgs e) => AbrirLocalSelecionado();

        private void dgLocais_MouseDoubleClick(object sender, MouseButtonEventArgs e) => AbrirLocalSelecionado();

        /// <summary>
        /// Shared by the button and the double-click. Does nothing when no row is selected, and
        /// reports a missing folder instead of opening Explorer on it.
        /// </summary>
        private void AbrirLocalSelecionado()
        {
            if (!(dgLocais.SelectedItem is LocalDeDados local)) return;

            if (!local.Existe)
            {
                Mensagem.Show(this, "Esta pasta não existe (ainda) neste PC:\n" + local.Caminho,
                    "BridaRix", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            AbrirNoExplorer(local.Caminho, false);
        }

        // ---------------------------------------------------------------- backup

        private void OpcoesDeBackup_Changed(object sender, RoutedEventArgs e)
        {
            // Durante o construtor os controles ainda não existem.
            if (chkBkDados == null || chkBkCompletos == null) return;

            // "Completos" inclui os dados: a caixa dos dados fica marcada e travada.
            bool completos = chkBkCompletos.IsChecked == true;
            // Full projects include the data files, so the data box is forced on and locked while
            // the full box is checked. Unchecking full unlocks it but leaves it checked.
            chkBkDados.IsEnabled = !completos;
            if (completos) chkBkDados.IsChecked = true;

            // The production pair follows the same rule. It has its own null guard because those
            // controls may not exist yet when the first pair's events fire.
            if (chkBkProducao != null && chkBkProducaoCompleta != null)
            {
                bool prodCompleta = chkBkProducaoCompleta.IsChecked == true;
                chkBkProducao.IsEnabled = !prodCompleta;
                if (prodCompleta) chkBkProducao.IsChecked = true;
            }

            // Recomputed on every toggle so the estimate always matches the current checkboxes.
            MostrarEstimativa();
        }

        private void MostrarTamanhosNoBackup()
        {
            // Sums the surveyed bytes of every location in a group; zero when the group was not
            // surveyed.
            long bytes(GrupoDeDados g) => _locais.Where(l => l.Grupo == g).Sum(l => l.Bytes);

            // The configuration line adds the modelling and assembly groups together, since one
            // checkbox covers both.
            runTamConfig.Text = "  (" + LocalDeDados.Tamanho(bytes(GrupoDeDados.ConfiguracoesModelagem) +
                                                             bytes(GrupoDeDados.ConfiguracoesMontagens)) + ")";
            runTamCadastros.Text = "  (" + LocalDeDados.Tamanho(bytes(GrupoDeDados.Cadastros)) + ")";

            var projetos = _locais.FirstOrDefault(l => l.Grupo == GrupoDeDados.Projetos);
            // The data-only size uses BytesDosDados and counts zero when it is null. A missing
            // Projetos entry or a folder that does not exist shows as "fora do ar", and the
            // full-size line stays empty.
            runTamDados.Text = projetos != null && projetos.Existe
                ? $"  ({LocalDeDados.Tamanho(projetos.BytesDosDados ?? 0)}, {projetos.Itens ?? 0} projeto(s))"
                : "  (pasta de trabalho fora do ar)";
            runTamCompletos.Text = projetos != null && projetos.Existe
                ? $"  ({LocalDeDados.Tamanho(projetos.Bytes)}, {projetos.Arquivos:N0} arquivos)"
                : "";

            var producao = _locais.FirstOrDefault(l => l.Grupo == GrupoDeDados.Producao);
            runTamProducao.Text = producao != null && producao.Existe
                ? "  (" + LocalDeDados.Tamanho(producao.BytesDosDados ?? 0) + ")"
                : "  (pasta Producao não encontrada)";
            runTamProducaoCompleta.Text = producao != null && producao.Existe
                ? $"  ({LocalDeDados.Tamanho(producao.Bytes)}, {producao.Arquivos:N0} arquivos)"
                : "";

            MostrarEstimativa();
            MostrarTamanhosNoZerar();
        }

        /// <summary>
        /// Same sum as the local function in MostrarTamanhosNoBackup, used by the estimate.
        /// </summary>
        private long Bytes(GrupoDeDados grupo) => _locais.Where(l => l.Grupo == grupo).Sum(l => l.Bytes);

        private void MostrarEstimativa()
        {
            // Skips the update during construction and before the first survey, when no sizes are
            // known yet.
            if (txtEstimativa == null || _locais.Count == 0) return;

            var opcoes = OpcoesDaTela();
            long bytes = 0;

            if (opcoes.Configuracoes)
                bytes += Bytes(GrupoDeDados.ConfiguracoesModelagem) +
                         Bytes(GrupoDeDados.ConfiguracoesMontagens);
            if (opcoes.Cadastros)
                bytes += Bytes(GrupoDeDados.Cadastros);

            var projetos = _locais.FirstOrDefault(l => l.Grupo == GrupoDeDados.Projetos);
            // Full and data-only are not added together. With a 2 GB project folder holding 50 MB
            // of data and both boxes checked, 2 GB is counted, not 2.05 GB.
            if (projetos != null)
                bytes += opcoes.ProjetosCompletos
                    ? projetos.Bytes
                    : opcoes.DadosDosProjetos
                        ? (projetos.BytesDosDados ?? 0)
                        : 0;

            var producao = _locais.FirstOrDefault(l => l.Grupo == GrupoDeDados.Producao);
            // Production uses the same full-over-data choice as projects.
            if (producao != null)
                bytes += opcoes.ProducaoCompleta
                    ? producao.Bytes
                    : opcoes.DadosDaProducao
                        ? (producao.BytesDosDados ?? 0)
                        : 0;

            // The figure is uncompressed; when nothing is checked, the hint replaces it.
            txtEstimativa.Text = opcoes.Algum
                ? "Cerca de " + LocalDeDados.Tamanho(bytes) + " antes de compactar."
                : "Marque pelo menos uma opção.";
        }

        /// <summary>
        /// Reads the backup tab's checkboxes as they are, so a data box locked on by its full box
        /// is reported as checked too. Tipo tags the archive as a manual backup.
        /// </summary>
        private OpcoesDeBackup OpcoesDaTela() => new OpcoesDeBackup
        {
            Configuracoes = chkBkConfiguracoes.IsChecked == true,
            Cadastros = chkBkCadastros.IsChecked == true,
            DadosDosProjetos = chkBkDados.IsChecked == true,
            ProjetosCompletos = chkBkCompletos.IsChecked == true,
            DadosDaProducao = chkBkProducao.IsChecked == true,
            ProducaoCompleta = chkBkProducaoCompleta.IsChecked == true,
            Tipo = "Backup"
        };

        private async void btnFazerBackup_Click(object sender, RoutedEventArgs e)
        {
            // Options and target path are taken on the UI thread before Executar, because the work
            // on Task.Run must not touch controls.
            var opcoes = OpcoesDaTela();
            if (!opcoes.Algum)
            {
                Mensagem.Show(this, "Marque o que deve entrar no backup.", "BridaRix",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            string pasta = _preferencias.PastaDeBackups;
            // The file name comes from NomeSugerido in the configured backup folder and goes
            // through CaminhoLivre before use.
            string arquivo = GerenciaDeDadosService.CaminhoLivre(
                Path.Combine(pasta, GerenciaDeDadosService.NomeSugerido("Backup")));

            await Executar("Fazendo o backup...", true, async token =>
            {
                // Progress<T> is created here on the UI thread, so messages the service reports
                // from the worker thread are posted back to the status bar.
                var progresso = new Progress<string>(t => txtRodape.Text = t);
                var resultado = await Task.Run(() => _servico.CriarBackup(opcoes, arquivo, progresso, token));

                // A cancelled run returns normally with Cancelado set, rather than throwing.
                // Reaching this branch shows "nothing was written" instead of the summary.
                if (resultado.Cancelado)
                {
                    txtRodape.Text = "Backup cancelado - nada foi gravado.";
                    return;
                }

                // Preferences are reloaded before the banner is refreshed, so it shows whatever
                // last-backup date and file storage now hold.
                _preferencias = GerenciaDeDadosService.ObterPreferencias();
                MostrarUltimoBackup();
                ListarBackups();
                txtRodape.Text = $"Backup gravado: {Path.GetFileName(resultado.Arquivo)} " +
                                 $"({LocalDeDados.Tamanho(resultado.BytesDoZip)}).";

                var aviso = new StringBuilder();
                aviso.AppendLine("Backup gravado:");
                aviso.AppendLine(resultado.Arquivo);
                aviso.AppendLine();
                aviso.AppendLine($"{resultado.Arquivos:N0} arquivo(s), {LocalDeDados.Tamanho(resultado.Bytes)} → " +
                                 $"{LocalDeDados.Tamanho(resultado.BytesDoZip)} compactado.");
                // Skipped files are listed up to 12. With 15 skipped, 12 names are shown plus "...
                // e mais 3".
                if (resultado.Ignorados.Count > 0)
                {
                    aviso.AppendLine();
                    aviso.AppendLine($"{resultado.Ignorados.Count} arquivo(s) ficaram de fora " +
                                     "(em uso ou sem permissão):");
                    foreach (string i in resultado.Ignorados.Take(12)) aviso.AppendLine("  " + i);
                    if (resultado.Ignorados.Count > 12)
                        aviso.AppendLine($"  ... e mais {resultado.Ignorados.Count - 12} " +
                                         "(lista completa no LEIA-ME.txt do backup)");
                }

                // The icon becomes a warning whenever any file was left out, even though the
                // backup itself was written.
                Mensagem.Show(this, aviso.ToString(), "BridaRix", MessageBoxButton.OK,
                    resultado.Ignorados.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
            });
        }

        private void btnEscolherPastaDeBackups_Click(object sender, RoutedEventArgs e)
        {
            // A null result means the user cancelled, and the current folder stays.
            string pasta = EscolherPasta(_preferencias.PastaDeBackups, "Pasta onde os backups serão gravados");
            if (pasta == null) return;

            _preferencias.PastaDeBackups = pasta;
            // Saved at once, then the list is reloaded from the new folder.
            SalvarPreferencias();
            txtPastaDeBackups.Text = pasta;
            ListarBackups();
        }

        private void btnAbrirPastaDeBackups_Click(object sender, RoutedEventArgs e)
        {
            // Creates the folder first so Explorer has something to open; a failure to create it
            // is ignored and Explorer is still started.
            try { Directory.CreateDirectory(_preferencias.PastaDeBackups); } catch { }
            AbrirNoExplorer(_preferencias.PastaDeBackups, false);
        }

        /// <summary>
        /// Turns each file from the service into display strings: full path for loading, name,
        /// local write time as dd/MM/yyyy HH:mm, and a formatted size.
        /// </summary>
        private void ListarBackups()
        {
            lstBackups.ItemsSource = GerenciaDeDadosService.ListarBackups(_preferencias.PastaDeBackups)
                .Select(f => new ItemDeBackup
                {
                    Caminho = f.FullName,
                    Nome = f.Name,
                    Data = f.LastWriteTime.ToString("dd/MM/yyyy HH:mm", PtBr),
                    Tamanho = LocalDeDados.Tamanho(f.Length)
                })
                .ToList();
        }

        private async void lstBackups_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Ignored when the double-click lands outside an item.
            if (!(lstBackups.SelectedItem is ItemDeBackup item)) return;

            // Switches to the tab at index 2 before loading, so the loaded backup's details are
            // visible when reading finishes.
            abas.SelectedIndex = 2;
            await CarregarBackup(item.Caminho);
        }

        // ---------------------------------------------------------------- agendamento

        private CheckBox[] CaixasDosDias => new[] { chkDia0, chkDia1, chkDia2, chkDia3, chkDia4, chkDia5, chkDia6 };

        /// <summary>
        /// A missing schedule in the preferences is shown as a default AgendaDeBackup.
        /// </summary>
        private void MostrarAgenda()
        {
            var agenda = _preferencias?.Agenda ?? new AgendaDeBackup();

            _carregandoAgenda = true;
            try
            {
                chkAgendaAtiva.IsChecked = agenda.Ativo;
                var dias = agenda.DiasDaSemana ?? new List<int>();
                // Each of the seven boxes is checked when its index 0 to 6 is in DiasDaSemana; a
                // null list leaves all unchecked.
                for (int dd = 0; dd < 7; dd++) CaixasDosDias[dd].IsChecked = dias.Contains(dd);
                txtHoraAgenda.Text = agenda.Hora;
                txtManterAgenda.Text = agenda.ManterUltimos.ToString(PtBr);
            }
            finally { _carregandoAgenda = false; }

            // Inputs other than the on/off box are disabled while the schedule is off.
            pnlAgenda.IsEnabled = agenda.Ativo;
            txtAgendaConteudo.Text = "Leva: " + agenda.DescreverConteudo() + ".  Pasta: a mesma dos backups (acima).";
            MostrarStatusDaAgenda(agenda);
        }

        /// <summary>
        /// Builds the status text: off, or on with the next run time, the retention rule, a note
        /// when a run is overdue, and the last automatic result in red when it failed.
        /// </summary>
        private void MostrarStatusDaAgenda(AgendaDeBackup agenda)
        {
            var sb = new StringBuilder();
            if (!agenda.Ativo)
            {
                sb.Append("Desligado - backup só quando alguém clicar em \"Fazer backup agora\".");
            }
            else
            {
                // A null next run means no day is checked or the time is invalid, and the text
                // asks for both instead of a date.
                DateTime? proximo = agenda.ProximoHorario(DateTime.Now);
                sb.Append("Ligado: " + agenda.Descrever() +
                          (proximo.HasValue ? " · próximo: " + proximo.Value.ToString("ddd dd/MM 'às' HH:mm", PtBr)
                                            : " · escolha pelo menos um dia e um horário válido") +
                          (agenda.ManterUltimos > 0 ? $" · mantém os {agenda.ManterUltimos} mais recentes" : " · guarda todos") + ".");
                // An overdue schedule says a backup is under way when the scheduler is running,
                // and otherwise that it will run shortly.
                if (agenda.Vencida(DateTime.Now))
                    sb.Append(AgendadorDeBackup.Executando
                        ? "\nFazendo o backup automático agora..."
                        : "\nHorário já passou - será feito em instantes.");
                sb.Append("\nSó roda com o CorelDRAW aberto neste PC; horário perdido é feito ao abrir o Corel.");
            }

            if (!string.IsNullOrEmpty(agenda.UltimoResultado))
                sb.Append("\nÚltimo automático: " + agenda.UltimoResultado);

            txtAgendaStatus.Text = sb.ToString();
            txtAgendaStatus.Foreground = agenda.UltimaFalhou ? Brushes.Firebrick : Brushes.DimGray;
        }

        // Qualquer mexida salva na hora (sem clicar em nada).
        private void Agenda_Changed(object sender, RoutedEventArgs e) => SalvarAgenda();
        /// <summary>
        /// Text boxes save on losing focus rather than on every keystroke, so a half-typed time is
        /// not rejected.
        /// </summary>
        private void Agenda_LostFocus(object sender, RoutedEventArgs e) => SalvarAgenda();

        /// <summary>
        /// Saves the schedule from the controls. usarOpcoesDaTela forces the backup content to be
        /// copied from the backup tab's checkboxes.
        /// </summary>
        private void SalvarAgenda(bool usarOpcoesDaTela = false)
        {
            // Skipped while MostrarAgenda is writing the controls, and during construction before
            // the on/off box exists.
            if (_carregandoAgenda || chkAgendaAtiva == null) return;

            PreferenciasDeDados preferencias;
            try
            {
                // Reads fresh preferences instead of _preferencias, so fields stored by others,
                // such as the scheduler's last result, are kept and not overwritten with a stale
                // copy.
                preferencias = GerenciaDeDadosService.ObterPreferencias();
            }
            catch (Exception erro) { txtRodape.Text = "Não foi possível ler as preferências: " + erro.Message; return; }

            AgendaDeBackup antes = preferencias.Agenda ?? new AgendaDeBackup();
            // The before-state is frozen as text here, because agenda below starts from antes and
            // the comparison must use the values from before the edits.
            string descricaoAntes = antes.Ativo + "|" + antes.Descrever();

            // A throwaway schedule reuses HoraDoDia to validate the typed time. An invalid time
            // puts the saved one back in the box and stops without saving.
            TimeSpan? hora = new AgendaDeBackup { Hora = (txtHoraAgenda.Text ?? "").Trim() }.HoraDoDia();
            if (hora == null)
            {
                txtRodape.Text = "Horário inválido - use HH:mm (ex.: 12:00).";
                txtHoraAgenda.Text = antes.Hora;
                return;
            }
            // Retention must be a whole number of zero or more, where 0 keeps all backups.
            // Anything else restores the saved number and stops.
            if (!int.TryParse((txtManterAgenda.Text ?? "").Trim(), NumberStyles.Integer, PtBr, out int manter) || manter < 0)
            {
                txtRodape.Text = "\"Manter os últimos\": informe um número (0 = guardar todos).";
                txtManterAgenda.Text = antes.ManterUltimos.ToString(PtBr);
                return;
            }

            // Ligado agora e antes não estava: o instantâneo do que vai no backup automático nasce da
            // tela de Backup.
            bool ligouAgora = (chkAgendaAtiva.IsChecked == true) && !antes.Ativo;

            var agenda = antes;
            agenda.Ativo = chkAgendaAtiva.IsChecked == true;
            agenda.DiasDaSemana = Enumerable.Range(0, 7).Where(d => CaixasDosDias[d].IsChecked == true).ToList();
            // The time is stored normalized: a parsed 9 hours becomes "09:00".
            agenda.Hora = hora.Value.ToString(@"hh\:mm", CultureInfo.InvariantCulture);
            agenda.ManterUltimos = manter;

            // The content is copied from the backup tab when the button forces it, or on the first
            // activation ever, while AtivadaEm is still empty. Later re-activations keep the
            // content saved before.
            if (usarOpcoesDaTela || (ligouAgora && string.IsNullOrEmpty(agenda.AtivadaEm)))
            {
                var opcoes = OpcoesDaTela();
                agenda.Configuracoes = opcoes.Configuracoes;
                agenda.Cadastros = opcoes.Cadastros;
                agenda.DadosDosProjetos = opcoes.DadosDosProjetos;
                agenda.DadosDaProducao = opcoes.DadosDaProducao;
                agenda.ProducaoCompleta = opcoes.ProducaoCompleta;
                agenda.ProjetosCompletos = opcoes.ProjetosCompletos;
            }

            // Any change to on/off or to the described schedule stamps AtivadaEm with the current
            // time, so turning it on always sets it.
            if (descricaoAntes != agenda.Ativo + "|" + agenda.Descrever())
                agenda.AtivadaEm = AgendaDeBackup.Texto(DateTime.Now);

            // The schedule is saved even when it is on with no day or no content; the status bar
            // only warns about it.
            if (agenda.Ativo && agenda.DiasDaSemana.Count == 0)
                txtRodape.Text = "Backup automático ligado, mas sem nenhum dia marcado - marque os dias.";
            else if (agenda.Ativo && !agenda.Opcoes().Algum)
                txtRodape.Text = "Backup automático sem nada para levar - marque as opções acima e clique em " +
                                 "\"Usar as opções marcadas acima\".";
            else
                txtRodape.Text = agenda.Ativo ? "Backup automático: " + agenda.Descrever() + "."
                                              : "Backup automático desligado.";

            try
            {
                // Only the Agenda is replaced on the fresh preferences; _preferencias is updated
                // only once writing succeeds.
                preferencias.Agenda = agenda;
                GerenciaDeDadosService.SalvarPreferencias(preferencias);
                _preferencias = preferencias;
            }
            catch (Exception erro) { txtRodape.Text = "Não foi possível gravar a agenda: " + erro.Message; return; }

            // Redrawn from the saved state. _carregandoAgenda stops the resulting checkbox events
            // from calling SalvarAgenda again.
            MostrarAgenda();
        }

        private void btnAgendaUsarOpcoes_Click(object sender, RoutedEventArgs e)
        {
            // Refuses to copy an empty selection into the schedule.
            if (!OpcoesDaTela().Algum)
            {
                Mensagem.Show(this, "Marque o que deve entrar no backup.", "BridaRix",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            SalvarAgenda(true);
            // Read after the save. When saving failed, this shows the previous content held in
            // _preferencias.
            txtRodape.Text = "O backup automático agora leva: " + (_preferencias?.Agenda?.DescreverConteudo() ?? "-") + ".";
        }

        private async void btnAgendaExecutarAgora_Click(object sender, RoutedEventArgs e)
        {
            // Runs inside Executar so manual operations are blocked meanwhile. The token is not
            // used, since ExecutarAgora takes none.
            await Executar("Fazendo o backup automático (pode levar alguns minutos)...", false, async token =>
            {
                string resultado = await AgendadorDeBackup.ExecutarAgora();
                // Refreshed directly. The Concluido event that also fires would be skipped,
                // because _ocupado is still set here.
                AtualizarDepoisDoAgendado();
                txtRodape.Text = "Backup automático: " + resultado;
            });
        }

        private void AoConcluirAgendado(object sender, EventArgs e)
        {
            // Marshals onto the window's dispatcher, because the handler updates controls.
            Dispatcher.BeginInvoke((Action)(() =>
            {
                if (_ocupado) return;   // outra operação mexe nos dados - atualiza quando ela terminar
                AtualizarDepoisDoAgendado();
            }));
        }

        /// <summary>
        /// Refreshes the banner, the backup list and the schedule from storage. Any error is
        /// ignored, so a background run can never raise an error dialog here.
        /// </summary>
        private void AtualizarDepoisDoAgendado()
        {
            try
            {
                _preferencias = GerenciaDeDadosService.ObterPreferencias();
                MostrarUltimoBackup();
                ListarBackups();
                MostrarAgenda();
            }
            catch { }
        }

        // ---------------------------------------------------------------- restauração

        private async void btnEscolherBackup_Click(object sender, RoutedEventArgs e)
        {
            // A cancelled file dialog returns null and nothing is loaded.
            string arquivo = EscolherZip("Escolha o backup a restaurar");
            if (arquivo != null) await CarregarBackup(arquivo);
        }

        private async Task CarregarBackup(string arquivo)
        {
            await Executar("Lendo o backup...", false, async token =>
            {
                try
                {
                    // Reading the zip runs off the UI thread. A failure is handled here so the UI
                    // can show the reason in the details box instead of Executar's generic dialog.
                    _conteudo = await Task.Run(() => _servico.LerBackup(arquivo));
                }
                catch (Exception erro)
                {
                    // Clearing _conteudo before AtualizarOpcoesDeRestauracao disables every
                    // restore option and the Restore button.
                    _conteudo = null;
                    txtBackupEscolhido.Text = arquivo;
                    txtConteudoDoBackup.Text = "Não foi possível ler este arquivo: " + erro.Message;
                    AtualizarOpcoesDeRestauracao();
                    return;
                }

                // Builds a summary of type, date, author, PC, file counts and origin folder. The
                // full and data-only flags say what kind of project and production copy it holds.
                var m = _conteudo.Manifesto;
                txtBackupEscolhido.Text = arquivo;
                txtConteudoDoBackup.Text =
                    $"{TipoLegivel(m.Tipo)} de {DataLegivel(m.CriadoEm)}, feito por {m.Usuario} no PC {m.Computador}.\n" +
                    $"Configurações: {_conteudo.ArquivosDeConfiguracao} arquivo(s) · cadastros: {_conteudo.ArquivosDeCadastro} · " +
                    $"projetos: {_conteudo.Projetos.Count} ({_conteudo.ArquivosDeProjetos:N0} arquivos" +
                    (m.ProjetosCompletos ? ", completos)" : m.DadosDosProjetos ? ", só dados)" : ")") +
                    $" · produção: {_conteudo.ArquivosDaProducao:N0} arquivo(s)" +
                    (m.ProducaoCompleta ? " (completa)" : m.DadosDaProducao ? " (sem os arquivos de corte)" : "") + "\n" +
                    $"Pasta de trabalho de origem: {m.PastaDeTrabalho ?? "-"}" +
                    ((m.Ignorados != null && m.Ignorados.Count > 0)
                        ? $"\nAtenção: {m.Ignorados.Count} arquivo(s) ficaram de fora deste backup (estavam em uso)."
                        : "");

                // Marca no início o que o backup realmente contém.
                chkRsConfiguracoes.IsChecked = _conteudo.ArquivosDeConfiguracao > 0;
                // The working-folder path option starts checked only when the backup carries that
                // path.
                chkRsCaminho.IsChecked = _conteudo.TemCaminhoDaPastaDeTrabalho;
                chkRsCadastros.IsChecked = _conteudo.ArquivosDeCadastro > 0;
                chkRsProducao.IsChecked = _conteudo.ArquivosDaProducao > 0;
                chkRsProjetos.IsChecked = _conteudo.Projetos.Count > 0;
                // Every project starts checked; unchecking some restores only the rest.
                lstProjetosDoBackup.ItemsSource = _conteudo.Projetos
                    .Select(p => new ProjetoMarcavel { Nome = p, Marcado = true })
                    .ToList();

                AtualizarOpcoesDeRestauracao();
            });
        }

        private void OpcoesDeRestauracao_Changed(object sender, RoutedEventArgs e) => AtualizarOpcoesDeRestauracao();

        /// <summary>
        /// Enables each restore option only when the loaded backup has that kind of content. Called
        /// after every load and after every checkbox change.
        /// </summary>
        private void AtualizarOpcoesDeRestauracao()
        {
            // Guards against the Checked events WPF raises while InitializeComponent is still
            // creating the controls.
            if (chkRsConfiguracoes == null) return;

            bool temBackup = _conteudo != null;
            chkRsConfiguracoes.IsEnabled = temBackup && _conteudo.ArquivosDeConfiguracao > 0;
            // The path option depends on configuration being enabled and checked, since the path
            // travels with the configuration.
            chkRsCaminho.IsEnabled = chkRsConfiguracoes.IsEnabled && chkRsConfiguracoes.IsChecked == true
                                     && _conteudo.TemCaminhoDaPastaDeTrabalho;
            chkRsCadastros.IsEnabled = temBackup && _conteudo.ArquivosDeCadastro > 0;
            chkRsProducao.IsEnabled = temBackup && _conteudo.ArquivosDaProducao > 0;
            chkRsProjetos.IsEnabled = temBackup && _conteudo.Projetos.Count > 0;
            // The project list is usable only while the projects box is enabled and checked.
            lstProjetosDoBackup.IsEnabled = chkRsProjetos.IsEnabled && chkRsProjetos.IsChecked == true;
            btnRestaurar.IsEnabled = temBackup;
        }

        private void btnMarcarTodos_Click(object sender, RoutedEventArgs e) => MarcarProjetos(true);
        private void btnMarcarNenhum_Click(object sender, RoutedEventArgs e) => MarcarProjetos(false);

        private void MarcarProjetos(bool marcado)
        {
            // Does nothing until a backup with a project list has been loaded.
            if (!(lstProjetosDoBackup.ItemsSource is List<ProjetoMarcavel> itens)) return;
            foreach (var item in itens) item.Marcado = marcado;
            // ProjetoMarcavel raises no change notification, so the list is refreshed to redraw
            // the new check states.
            lstProjetosDoBackup.Items.Refresh();
        }

        private async void btnRestaurar_Click(object sender, RoutedEventArgs e)
        {
            if (_conteudo == null) return;

            // An option counts only when its box is both enabled and checked, so a checked box the
            // backup cannot fill is ignored.
            var opcoes = new OpcoesDeRestauracao
            {
                Configuracoes = chkRsConfiguracoes.IsEnabled && chkRsConfiguracoes.IsChecked == true,
                IncluirCaminhoDaPastaDeTrabalho = chkRsCaminho.IsEnabled && chkRsCaminho.IsChecked == true,
                Cadastros = chkRsCadastros.IsEnabled && chkRsCadastros.IsChecked == true,
                Producao = chkRsProducao.IsEnabled && chkRsProducao.IsChecked == true,
                Projetos = chkRsProjetos.IsEnabled && chkRsProjetos.IsChecked == true,
                Sobrescrever = rbSubstituir.IsChecked == true
            };

            if (opcoes.Projetos)
            {
                var escolhidos = ((lstProjetosDoBackup.ItemsSource as List<ProjetoMarcavel>) ?? new List<ProjetoMarcavel>())
                    .Where(p => p.Marcado).Select(p => p.Nome).ToList();
                // With 5 projects in the backup and 3 marked, SomenteProjetos gets those 3. With
                // all 5 marked it stays null, which restores every project and shows 5 in the
                // summary.
                if (escolhidos.Count == 0) opcoes.Projetos = false;                     // desmarcou tudo
                else if (escolhidos.Count < _conteudo.Projetos.Count)
                    opcoes.SomenteProjetos = escolhidos;                                // só alguns
            }

            // Stops when every option ended up off, including after the project list was fully
            // unchecked.
            if (!opcoes.Configuracoes && !opcoes.Cadastros && !opcoes.Projetos && !opcoes.Producao)
            {
                Mensagem.Show(this, "Marque o que deve ser restaurado.", "BridaRix",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var resumo = new StringBuilder();
            resumo.AppendLine("Restaurar do backup de " + DataLegivel(_conteudo.Manifesto.CriadoEm) + ":");
            if (opcoes.Configuracoes)
                resumo.AppendLine("  • configurações do add-in neste PC" +
                                  (opcoes.IncluirCaminhoDaPastaDeTrabalho ? " (com o caminho da pasta de trabalho)" : ""));
            if (opcoes.Cadastros)
                resumo.AppendLine("  • cadastros compartilhados (_IS) - vale para TODOS os usuários");
            if (opcoes.Producao)
                resumo.AppendLine($"  • produção ({_conteudo.ArquivosDaProducao:N0} arquivo(s): " +
                                  $"mapas de corte, encaixes, relatórios...) - vale para TODOS os usuários");
            if (opcoes.Projetos)
                resumo.AppendLine($"  • {opcoes.SomenteProjetos?.Count ?? _conteudo.Projetos.Count} projeto(s) - " +
                                  "valem para TODOS os usuários");
            resumo.AppendLine();
            resumo.AppendLine(opcoes.Sobrescrever
                ? "Os arquivos atuais serão SUBSTITUÍDOS pelos do backup. Antes, uma cópia deles vai para a " +
                  "pasta dos backups (IS-Studio-AntesDeRestaurar_...zip)."
                : "Só os arquivos que estão faltando serão recriados - nada atual é alterado.");
            resumo.AppendLine();
            resumo.AppendLine("Continuar?");

            // Nothing is written until the user confirms the summary, which says whether current
            // files are replaced or only missing files are recreated.
            if (Mensagem.Show(this, resumo.ToString(), "Restaurar backup", MessageBoxButton.OKCancel,
                    MessageBoxImage.Warning) != MessageBoxResult.OK) return;

            await Restaurar(_conteudo.Arquivo, opcoes, "Restauração");
        }

        /// <summary>
        /// Shared by restore and configuration import. titulo names the operation in the messages.
        /// </summary>
        private async Task Restaurar(string arquivo, OpcoesDeRestauracao opcoes, string titulo)
        {
            await Executar("Restaurando...", true, async token =>
            {
                var progresso = new Progress<string>(t => txtRodape.Text = t);
                // A cópia de segurança vai para a pasta de backups.
                string pastaDaCopia = _preferencias.PastaDeBackups;
                var resultado = await Task.Run(() =>
                    _servico.Restaurar(arquivo, opcoes, pastaDaCopia, progresso, token));

                var sb = new StringBuilder();
                // A cancelled restore may have written some files already, and the message says
                // so.
                sb.AppendLine(resultado.Cancelado
                    ? $"{titulo} CANCELADA no meio - parte dos arquivos já foi gravada."
                    : $"{titulo} concluída.");
                sb.AppendLine();
                sb.AppendLine($"{resultado.Gravados:N0} arquivo(s) gravado(s)" +
                              (resultado.Mantidos > 0 ? $", {resultado.Mantidos:N0} mantido(s) (já existiam)." : "."));
                if (resultado.CopiaDeSeguranca != null)
                {
                    sb.AppendLine();
                    sb.AppendLine("Cópia de segurança do que foi substituído (para desfazer, restaure este arquivo):");
                    sb.AppendLine(resultado.CopiaDeSeguranca);
                }
                foreach (string aviso in resultado.Avisos)
                {
                    sb.AppendLine();
                    sb.AppendLine(aviso);
                }
                // Files that failed are listed up to 10, without a count of the rest.
                if (resultado.Falhas.Count > 0)
                {
                    sb.AppendLine();
                    sb.AppendLine($"{resultado.Falhas.Count} arquivo(s) não puderam ser gravados (em uso?):");
                    foreach (string f in resultado.Falhas.Take(10)) sb.AppendLine("  " + f);
                }

                // A note to restart CorelDRAW is added whenever configuration was part of the
                // restore.
                if (opcoes.Configuracoes)
                {
                    sb.AppendLine();
                    sb.AppendLine("Feche e abra o CorelDRAW para todas as configurações valerem.");
                }

                txtRodape.Text = $"{titulo}: {resultado.Gravados:N0} arquivo(s) gravado(s).";
                Mensagem.Show(this, sb.ToString(), "BridaRix", MessageBoxButton.OK,
                    resultado.Falhas.Count > 0 || resultado.Cancelado ? MessageBoxImage.Warning : MessageBoxImage.Information);
                // Reloads the backup list, which may now include the safety copy of replaced
                // files.
                ListarBackups();
            });

            // Run after Executar has returned, because a nested Executar would do nothing while
            // _ocupado is still set.
            await AtualizarPainel();
        }

        private async void btnExportarConfiguracoes_Click(object sender, RoutedEventArgs e)
        {
            // The default name includes the machine name, passed through Limpar so it is valid in
            // a file name; the dialog opens in the backup folder.
            var dialogo = new SaveFileDialog
            {
                Title = "Exportar as configurações do add-in",
                Filter = "Arquivo zip (*.zip)|*.zip",
                FileName = GerenciaDeDadosService.NomeSugerido("Configuracoes_" + Limpar(Environment.MachineName)),
                InitialDirectory = PastaQueExiste(_preferencias.PastaDeBackups)
            };
            if (!MostrarDialogo(() => dialogo.ShowDialog(this) == true)) return;

            await Executar("Exportando as configurações...", true, async token =>
            {
                // Only configuration is included. Tipo "Configuracoes" is what TipoLegivel later
                // shows as a configuration export.
                var opcoes = new OpcoesDeBackup { Configuracoes = true, Tipo = "Configuracoes" };
                var resultado = await Task.Run(() => _servico.CriarBackup(
                    opcoes, dialogo.FileName, null, token));

                // No progress reporter is passed; cancellation still works through the token.
                if (resultado.Cancelado) { txtRodape.Text = "Exportação cancelada."; return; }

                txtExportarResumo.Text = $"Exportado: {resultado.Arquivo} ({resultado.Arquivos} arquivo(s)).";
                txtRodape.Text = "Configurações exportadas.";
                // Opens Explorer with the new zip selected.
                AbrirNoExplorer(resultado.Arquivo, true);
            });
        }

        private async void btnImportarConfiguracoes_Click(object sender, RoutedEventArgs e)
        {
            string arquivo = EscolherZip("Escolha o arquivo de configurações exportado no outro PC");
            if (arquivo == null) return;

            ConteudoDoBackup conteudo;
            // Read before Executar, so the checks and the confirmation can stop early. A read
            // error gets its own dialog.
            try { conteudo = await Task.Run(() => _servico.LerBackup(arquivo)); }
            catch (Exception erro)
            {
                Mensagem.Erro(this, "Não foi possível ler o arquivo.", erro, null, "BridaRix");
                return;
            }

            if (conteudo.ArquivosDeConfiguracao == 0)
            {
                Mensagem.Show(this, "Este arquivo não tem configurações do add-in.", "BridaRix",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The working-folder path is taken only when the user asks for it and the file carries
            // one.
            bool levarCaminho = chkImportarCaminho.IsChecked == true && conteudo.TemCaminhoDaPastaDeTrabalho;
            string perguntado = $"Importar {conteudo.ArquivosDeConfiguracao} arquivo(s) de configuração do PC " +
                                $"{conteudo.Manifesto.Computador} ({DataLegivel(conteudo.Manifesto.CriadoEm)})?\n\n" +
                                (levarCaminho
                                    ? "Este PC passará a usar a pasta de trabalho:\n" +
                                      (conteudo.Manifesto.PastaDeTrabalho ?? "(a do arquivo)") + "\n\n"
                                    : "O caminho da pasta de trabalho deste PC não muda.\n\n") +
                                "As configurações atuais deste PC são guardadas antes num .zip na pasta dos backups.";
            if (Mensagem.Show(this, perguntado, "Importar configurações", MessageBoxButton.OKCancel,
                    MessageBoxImage.Question) != MessageBoxResult.OK) return;

            // An import is a configuration-only restore with overwrite on, so the current
            // configuration goes into a safety copy first.
            await Restaurar(arquivo, new OpcoesDeRestauracao
            {
                Configuracoes = true,
                IncluirCaminhoDaPastaDeTrabalho = levarCaminho,
                Sobrescrever = true
            }, "Importação");
        }

        // ---------------------------------------------------------------- limpeza

        private async Task AnalisarLimpeza()
        {
            // The day limits are read from the boxes on the UI thread before the analysis starts,
            // since the worker must not touch controls.
            LerDiasDaTela();
            int diasLixeira = _preferencias.DiasDaLixeira;
            int diasDiagnostico = _preferencias.DiasDoDiagnostico;

            await Executar("Procurando o que pode ser limpo...", false, async token =>
            {
                var resumo = await Task.Run(() => _servico.AnalisarLimpeza(diasLixeira, diasDiagnostico));

                // Names up to four trash projects and adds "; ..." when more exist.
                txtResumoLixeira.Text = resumo.ItensDaLixeira == 0
                    ? $"Nenhum projeto na lixeira há mais de {diasLixeira} dias."
                    : $"{resumo.ItensDaLixeira} projeto(s), {LocalDeDados.Tamanho(resumo.BytesDaLixeira)}: " +
                      string.Join("; ", resumo.NomesDaLixeira.Take(4)) +
                      (resumo.NomesDaLixeira.Count > 4 ? "; ..." : "");
                // Each clean button is enabled only when its category has something to remove.
                btnLimparLixeira.IsEnabled = resumo.ItensDaLixeira > 0;

                txtResumoDiagnostico.Text = resumo.ArquivosDeDiagnostico == 0
                    ? $"Nenhum registro com mais de {diasDiagnostico} dias."
                    : $"{resumo.ArquivosDeDiagnostico} arquivo(s), {LocalDeDados.Tamanho(resumo.BytesDeDiagnostico)}.";
                btnLimparDiagnostico.IsEnabled = resumo.ArquivosDeDiagnostico > 0;

                txtResumoTemporarios.Text = resumo.Temporarios == 0
                    ? "Nenhum arquivo temporário esquecido."
                    : $"{resumo.Temporarios} arquivo(s), {LocalDeDados.Tamanho(resumo.BytesTemporarios)} " +
                      "(sobras de gravações interrompidas).";
                btnLimparTemporarios.IsEnabled = resumo.Temporarios > 0;
                txtRodape.Text = "";
            });
        }

        private async void DiasDaLimpeza_LostFocus(object sender, RoutedEventArgs e)
        {
            // Ignored while an operation runs or before the preferences have loaded.
            if (_ocupado || _preferencias == null) return;

            int lixeiraAntes = _preferencias.DiasDaLixeira;
            int diagnosticoAntes = _preferencias.DiasDoDiagnostico;
            LerDiasDaTela();
            // Saves and reanalyses only when an effective value changed, so leaving the box
            // without edits does nothing.
            if (lixeiraAntes == _preferencias.DiasDaLixeira && diagnosticoAntes == _preferencias.DiasDoDiagnostico) return;

            SalvarPreferencias();
            await AnalisarLimpeza();
        }

        /// <summary>
        /// Invalid or sub-1 input keeps the previous value, and values are capped at 3650. Typing 0
        /// keeps the old number, 5000 becomes 3650. The boxes are then rewritten with the effective
        /// values.
        /// </summary>
        private void LerDiasDaTela()
        {
            if (int.TryParse(txtDiasLixeira.Text, NumberStyles.Integer, PtBr, out int dias) && dias >= 1)
                _preferencias.DiasDaLixeira = Math.Min(dias, 3650);
            if (int.TryParse(txtDiasDiagnostico.Text, NumberStyles.Integer, PtBr, out dias) && dias >= 1)
                _preferencias.DiasDoDiagnostico = Math.Min(dias, 3650);
            txtDiasLixeira.Text = _preferencias.DiasDaLixeira.ToString(PtBr);
            txtDiasDiagnostico.Text = _preferencias.DiasDoDiagnostico.ToString(PtBr);
        }

        private async void btnLimparLixeira_Click(object sender, RoutedEventArgs e)
        {
            LerDiasDaTela();
            int dias = _preferencias.DiasDaLixeira;

            // Deletion from the trash is permanent and affects all users, so the user must type
            // the word. Trimmed and case-insensitive: " apagar " passes.
            string digitado = FrmEntradaDeTexto.Mostrar(this, "Apagar da lixeira",
                $"Os projetos excluídos há mais de {dias} dias serão apagados DO DISCO, para todos os " +
                "usuários. Não tem volta.\n\nDigite APAGAR para confirmar:", "");
            if (!string.Equals((digitado ?? "").Trim(), "APAGAR", StringComparison.OrdinalIgnoreCase)) return;

            await Executar("Apagando da lixeira...", false, async token =>
            {
                var falhas = new List<string>();
                // The service fills falhas, which is read here on the UI thread once the task is
                // done.
                int apagados = await Task.Run(() => _servico.LimparLixeira(dias, falhas));

                txtRodape.Text = $"{apagados} projeto(s) apagado(s) da lixeira.";
                if (falhas.Count > 0)
                    Mensagem.Show(this, "Não foi possível apagar:\n" + string.Join("\n", falhas.Take(10)),
                        "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
            });

            // Reanalysed after Executar returns, so the buttons and totals reflect what is left.
            await AnalisarLimpeza();
        }

        private async void btnLimparDiagnostico_Click(object sender, RoutedEventArgs e)
        {
            LerDiasDaTela();
            int dias = _preferencias.DiasDoDiagnostico;

            // Runs without Executar, so no progress bar is shown and the tabs stay enabled.
            int apagados = await Task.Run(() => _servico.LimparDiagnosticos(dias));
            txtRodape.Text = $"{apagados} registro(s) de diagnóstico apagado(s).";
            await AnalisarLimpeza();
        }

        private async void btnLimparTemporarios_Click(object sender, RoutedEventArgs e)
        {
            int apagados = await Task.Run(() => _servico.LimparTemporarios());
            txtRodape.Text = $"{apagados} arquivo(s) temporário(s) apagado(s).";
            await AnalisarLimpeza();
        }

        // ---------------------------------------------------------------- zerar

        private void MostrarTamanhosNoZerar()
        {
            if (runZrConfigModelagem == null) return;
            runZrConfigModelagem.Text = TamanhoDoGrupo(GrupoDeDados.ConfiguracoesModelagem);
            runZrConfigMontagens.Text = TamanhoDoGrupo(GrupoDeDados.ConfiguracoesMontagens);
            runZrDiagnostico.Text = TamanhoDoGrupo(GrupoDeDados.Diagnostico);
            runZrCadastros.Text = TamanhoDoGrupo(GrupoDeDados.Cadastros);
            runZrProjetos.Text = TamanhoDoGrupo(GrupoDeDados.Projetos);
            runZrLixeira.Text = TamanhoDoGrupo(GrupoDeDados.Lixeira);
            runZrProducao.Text = TamanhoDoGrupo(GrupoDeDados.Producao);
        }

        /// <summary>
        /// Empty text means the group was not surveyed.
        /// </summary>
        private string TamanhoDoGrupo(GrupoDeDados grupo)
        {
            var local = _locais.FirstOrDefault(l => l.Grupo == grupo);
            if (local == null) return "";
            if (!local.Existe) return "  (" + local.SituacaoTexto + ")";
            return $"  ({local.Arquivos:N0} arquivo(s), {LocalDeDados.Tamanho(local.Bytes)})";
        }

        private void OpcoesDeZerar_Changed(object sender, RoutedEventArgs e)
        {
            if (chkZrManterCaminho == null) return;
            // Keeping the working-folder path only makes sense when the modelling configuration is
            // being wiped.
            chkZrManterCaminho.IsEnabled = chkZrConfigModelagem.IsChecked == true;
            // Any change invalidates the last preview, so the text turns into a prompt to run it
            // again.
            txtPrevisaoZerar.Text = "Opções mudaram - clique em \"Ver o que será apagado\" para conferir.";
            txtPrevisaoZerar.Foreground = Brushes.Black;
        }

        /// <summary>
        /// Keeping the path is reported only when modelling configuration is also checked, whatever
        /// the state of its box.
        /// </summary>
        private OpcoesParaZerar OpcoesDeZerarDaTela() => new OpcoesParaZerar
        {
            ConfiguracoesModelagem = chkZrConfigModelagem.IsChecked == true,
            ManterCaminhoDaPastaDeTrabalho = chkZrConfigModelagem.IsChecked == true && chkZrManterCaminho.IsChecked == true,
            ConfiguracoesMontagens = chkZrConfigMontagens.IsChecked == true,
            ConfiguracoesOutrosAddins = chkZrConfigOutros.IsChecked == true,
            Diagnostico = chkZrDiagnostico.IsChecked == true,
            Cadastros = chkZrCadastros.IsChecked == true,
            Projetos = chkZrProjetos.IsChecked == true,
            Lixeira = chkZrLixeira.IsChecked == true,
            Producao = chkZrProducao.IsChecked == true
        };

        private async void btnZrAnalisar_Click(object sender, RoutedEventArgs e) => await PreverZerar();

        /// <summary>
        /// Returns null when Executar refused to run because another operation was busy, or when
        /// the preview threw or was cancelled, since the assignment never happened then.
        /// </summary>
        private async Task<PrevisaoDeZerar> PreverZerar()
        {
            var opcoes = OpcoesDeZerarDaTela();
            PrevisaoDeZerar previsao = null;

            await Executar("Conferindo o que será apagado (a pasta de trabalho pode estar na rede)...", true,
                async token =>
                {
                    previsao = await Task.Run(() => _servico.PreverZerar(opcoes, token));
                    txtPrevisaoZerar.Text = DescreverPrevisao(previsao);
                    // The preview turns red when anything blocks the wipe.
                    txtPrevisaoZerar.Foreground = previsao.Bloqueios.Count > 0 ? Brushes.Firebrick : Brushes.Black;
                    txtRodape.Text = "";
                });

            return previsao;
        }

        /// <summary>
        /// Lists blockers first, then the total and each target, marking shared ones as affecting
        /// every PC. "Nada para apagar" appears only with no targets and no blockers. It ends with
        /// the folder of the mandatory backup.
        /// </summary>
        private static string DescreverPrevisao(PrevisaoDeZerar p)
        {
            var sb = new StringBuilder();
            foreach (string bloqueio in p.Bloqueios) sb.AppendLine("✖ " + bloqueio);
            if (p.Bloqueios.Count > 0) sb.AppendLine();

            if (p.Alvos.Count > 0)
            {
                sb.AppendLine($"Será apagado: {p.Arquivos:N0} arquivo(s), {LocalDeDados.Tamanho(p.Bytes)}");
                foreach (var a in p.Alvos)
                    sb.AppendLine($"  • {a.Nome}: {a.Arquivos:N0} arquivo(s), {LocalDeDados.Tamanho(a.Bytes)}" +
                                  (a.Compartilhado ? "  [todos os PCs]" : ""));
            }
            else if (p.Bloqueios.Count == 0)
            {
                sb.AppendLine("Nada para apagar.");
            }

            foreach (string aviso in p.Avisos) sb.AppendLine("⚠ " + aviso);

            sb.AppendLine();
            sb.Append("Backup obrigatório antes, em: " + (p.PastaDeBackups ?? "-"));
            return sb.ToString();
        }

        private async void btnZerar_Click(object sender, RoutedEventArgs e)
        {
            // Checked first, so a wipe never starts while the scheduler is writing a backup.
            if (AgendadorDeBackup.Executando)
            {
                Mensagem.Show(this, "Um backup automático está sendo feito agora. Espere ele terminar e tente de novo.",
                    "Zerar sistema", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // A fresh preview is taken right before wiping, so the checks use the current state of
            // the disk and not an older preview.
            PrevisaoDeZerar previsao = await PreverZerar();
            if (previsao == null) return;

            // Blockers stop the wipe with their full text; an empty preview stops it as already
            // wiped.
            if (previsao.Bloqueios.Count > 0)
            {
                Mensagem.Show(this, "Não é possível zerar agora:\n\n" +
                                     string.Join("\n\n", previsao.Bloqueios),
                    "Zerar sistema", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!previsao.PodeZerar)
            {
                Mensagem.Show(this, "Não há nada para apagar com as opções marcadas - o sistema já está zerado.",
                    "Zerar sistema", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            string resumo = DescreverPrevisao(previsao) +
                            "\n\nContinuar?";
            if (Mensagem.Show(this, resumo, "Zerar sistema", MessageBoxButton.OKCancel,
                    MessageBoxImage.Exclamation) != MessageBoxResult.OK) return;

            // Second confirmation, with the word typed, trimmed and case-insensitive. It warns
            // when shared targets affect the other PCs.
            string digitado = FrmEntradaDeTexto.Mostrar(this, "Zerar sistema",
                $"{previsao.Arquivos:N0} arquivo(s) serão apagados" +
                (previsao.Alvos.Any(a => a.Compartilhado) ? ", inclusive para os outros PCs" : "") +
                ".\nO backup é feito antes, mas a operação não pode ser interrompida depois que ele terminar." +
                "\n\nDigite ZERAR para confirmar:", "");
            if (!string.Equals((digitado ?? "").Trim(), "ZERAR", StringComparison.OrdinalIgnoreCase))
            {
                txtRodape.Text = "Zerar sistema: não confirmado - nada foi apagado.";
                return;
            }

            // The options are read again from the checkboxes for the actual run.
            var opcoes = OpcoesDeZerarDaTela();
            ResultadoDeZerar resultado = null;

            await Executar("Fazendo o backup obrigatório antes de apagar...", true, async token =>
            {
                var progresso = new Progress<string>(t => txtRodape.Text = t);
                // The service does the mandatory backup before deleting, and reports its progress
                // to the status bar.
                resultado = await Task.Run(() => _servico.Zerar(opcoes, progresso, token));
            });

            // Null means Executar did not complete the run: busy, cancelled or failed. Executar
            // has already shown the reason.
            if (resultado == null) return;
            MostrarResultadoDeZerar(resultado);

            // As preferências foram apagadas e recriadas.
            _preferencias = GerenciaDeDadosService.ObterPreferencias();
            // Every display that depends on preferences is redrawn, then the survey and cleanup
            // analysis run again on the new state.
            txtPastaDeBackups.Text = _preferencias.PastaDeBackups;
            MostrarUltimoBackup();
            ListarBackups();
            MostrarAgenda();
            await AtualizarPainel();
            await AnalisarLimpeza();
        }

        private void MostrarResultadoDeZerar(ResultadoDeZerar r)
        {
            // When nothing was deleted, the reason is shown, plus the path of any backup already
            // made.
            if (r.NadaApagado)
            {
                txtRodape.Text = "Zerar sistema: nada foi apagado.";
                txtPrevisaoZerar.Text = "Nada foi apagado.\n\n" + r.MotivoDeNaoApagar;
                txtPrevisaoZerar.Foreground = Brushes.Firebrick;
                Mensagem.Show(this, "Nada foi apagado.\n\n" + r.MotivoDeNaoApagar +
                    (r.Backup != null ? "\n\nO backup feito fica na pasta dos backups:\n" + r.Backup : ""),
                    "Zerar sistema", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var sb = new StringBuilder();
            sb.AppendLine(r.Falhas.Count == 0 ? "Sistema zerado." : "Sistema zerado, com pendências.");
            sb.AppendLine();
            sb.AppendLine($"{r.Apagados:N0} arquivo(s) apagado(s) ({LocalDeDados.Tamanho(r.BytesApagados)}), " +
                          $"{r.PastasRemovidas:N0} pasta(s) vazia(s) removida(s).");
            sb.AppendLine();
            sb.AppendLine("Backup de tudo o que foi apagado (para desfazer, restaure este arquivo na aba Restaurar):");
            sb.AppendLine(r.Backup);
            // Files created by others during the wipe were kept and are not in the backup, and the
            // report says so.
            if (r.CriadosDurante > 0)
            {
                sb.AppendLine();
                sb.AppendLine($"{r.CriadosDurante:N0} arquivo(s) foram criados durante a operação " +
                              "(outro PC gravando?) e ficaram - não estão no backup.");
            }
            if (r.Falhas.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine($"{r.Falhas.Count:N0} arquivo(s) não puderam ser apagados (em uso?) - feche o que " +
                              "estiver aberto e zere de novo:");
                foreach (string f in r.Falhas.Take(10)) sb.AppendLine("  " + f);
                // Shows the first 10 failures. With 14, it adds "... e mais 4".
                if (r.Falhas.Count > 10)
                    sb.AppendLine($"  ... e mais {r.Falhas.Count - 10} (lista completa no registro de diagnóstico)");
            }
            sb.AppendLine();
            sb.AppendLine("Feche e abra o CorelDRAW agora: até lá, as telas abertas ainda guardam as " +
                          "configurações antigas na memória e podem regravá-las.");

            txtRodape.Text = $"Sistema zerado: {r.Apagados:N0} arquivo(s) apagado(s).";
            txtPrevisaoZerar.Text = sb.ToString();
            txtPrevisaoZerar.Foreground = r.Falhas.Count > 0 ? Brushes.Firebrick : Brushes.DarkGreen;
            Mensagem.Show(this, sb.ToString(), "Zerar sistema", MessageBoxButton.OK,
                r.Falhas.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }

        // ---------------------------------------------------------------- núcleo

        /// <summary>
        /// Roda a ação com as abas travadas e a barra de progresso visível. Se podeCancelar, mostra o
        /// botão Cancelar, que aciona o CancellationToken passado à ação.
        /// </summary>
        private async Task Executar(string texto, bool podeCancelar, Func<CancellationToken, Task> acao)
        {
            // Re-entry guard: a second call while one runs returns at once without running its
            // action or showing anything.
            if (_ocupado) return;

            _ocupado = true;
            _cancelamento = new CancellationTokenSource();
            // Locking the whole tab control stops other operations from starting from the UI while
            // this one runs.
            abas.IsEnabled = false;
            barraProgresso.Visibility = Visibility.Visible;
            btnCancelar.Visibility = podeCancelar ? Visibility.Visible : Visibility.Collapsed;
            btnCancelar.IsEnabled = true;
            txtRodape.Text = texto;
            // The busy cursor is used only for operations that cannot be cancelled.
            Mouse.OverrideCursor = podeCancelar ? null : Cursors.AppStarting;

            try
            {
                // OperationCanceledException from the token shows "Cancelado."; any other
                // exception becomes a warning dialog with its message and does not reach the
                // caller.
                await acao(_cancelamento.Token);
            }
            catch (OperationCanceledException)
            {
                txtRodape.Text = "Cancelado.";
            }
            catch (Exception erro)
            {
                txtRodape.Text = "";
                Mensagem.Show(this, erro.Message, "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                // Always runs, so the UI unlocks and _ocupado clears even after an error.
                Mouse.OverrideCursor = null;
                barraProgresso.Visibility = Visibility.Collapsed;
                btnCancelar.Visibility = Visibility.Collapsed;
                abas.IsEnabled = true;
                _cancelamento = null;
                _ocupado = false;
            }
        }

        private void btnCancelar_Click(object sender, RoutedEventArgs e)
        {
            _cancelamento?.Cancel();
            // Disabled after the first click, which makes repeated clicks impossible.
            btnCancelar.IsEnabled = false;
            txtRodape.Text = "Cancelando...";
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closing is never blocked when idle. When busy, the user may keep the window open, or
            // cancel the token and let it close.
            if (!_ocupado) return;
            if (Mensagem.Show(this, "Há uma operação em andamento. Cancelar e fechar?", "BridaRix",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                e.Cancel = true;
                return;
            }
            _cancelamento?.Cancel();
        }

        /// <summary>
        /// Reloads the stored preferences and copies only the backup folder and the two day limits
        /// onto them, so a schedule saved separately is kept. Failures show in the status bar.
        /// </summary>
        private void SalvarPreferencias()
        {
            try
            {
                var p = GerenciaDeDadosService.ObterPreferencias();
                p.PastaDeBackups = _preferencias.PastaDeBackups;
                p.DiasDaLixeira = _preferencias.DiasDaLixeira;
                p.DiasDoDiagnostico = _preferencias.DiasDoDiagnostico;
                GerenciaDeDadosService.SalvarPreferencias(p);
                _preferencias = p;
            }
            catch (Exception erro) { txtRodape.Text = "Não foi possível gravar a preferência: " + erro.Message; }
        }

        /// <summary>
        /// Returns the chosen zip path, or null when cancelled. Opens in the backup folder, created
        /// if needed.
        /// </summary>
        private string EscolherZip(string titulo)
        {
            var dialogo = new OpenFileDialog
            {
                Title = titulo,
                Filter = "Backup do IS Studio (*.zip)|*.zip",
                InitialDirectory = PastaQueExiste(_preferencias.PastaDeBackups)
            };
            if (!MostrarDialogo(() => dialogo.ShowDialog(this) == true)) return null;
            return dialogo.FileName;
        }

        /// <summary>
        /// Runs a modal dialog with Topmost off so the dialog can appear above this window. Both
        /// are restored in finally, even when the dialog throws.
        /// </summary>
        private bool MostrarDialogo(Func<bool> mostrar)
        {
            // Janela Topmost ficaria por cima do diálogo.
            var topo = Topmost;
            try { Topmost = false; return mostrar(); }
            finally { Topmost = topo; Activate(); }
        }

        /// <summary>
        /// Returns the chosen folder, or null when cancelled. Starts at inicial only when it
        /// exists.
        /// </summary>
        private string EscolherPasta(string inicial, string descricao)
        {
            string escolhida = null;
            MostrarDialogo(() =>
            {
                using (var pasta = new System.Windows.Forms.FolderBrowserDialog())
                {
                    pasta.Description = descricao;
                    pasta.ShowNewFolderButton = true;
                    if (!string.IsNullOrWhiteSpace(inicial) && Directory.Exists(inicial)) pasta.SelectedPath = inicial;
                    // The WinForms dialog needs an IWin32Window owner; the wrapper passes this WPF
                    // window's handle so the dialog stays attached to it.
                    var janela = new JanelaWin32(new WindowInteropHelper(this).Handle);
                    if (pasta.ShowDialog(janela) == System.Windows.Forms.DialogResult.OK)
                        escolhida = pasta.SelectedPath;
                }
                return escolhida != null;
            });
            return escolhida;
        }

        /// <summary>
        /// Creates the folder when a path is given and returns it. A blank path or a failure
        /// returns the user's Documents folder instead, so file dialogs always get a usable start
        /// folder.
        /// </summary>
        private static string PastaQueExiste(string pasta)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(pasta))
                {
                    Directory.CreateDirectory(pasta);
                    return pasta;
                }
            }
            catch { }
            return Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        }

        /// <summary>
        /// With selecionarArquivo, Explorer opens the parent folder with the file highlighted via
        /// /select; otherwise it opens the path itself. The path is quoted for spaces, and start
        /// failures are ignored.
        /// </summary>
        private static void AbrirNoExplorer(string caminho, bool selecionarArquivo)
        {
            try
            {
                if (selecionarArquivo) Process.Start("explorer.exe", "/select,\"" + caminho + "\"");
                else Process.Start("explorer.exe", "\"" + caminho + "\"");
            }
            catch { }
        }

        /// <summary>
        /// Unknown or null types, including "Backup" itself, fall to the generic label.
        /// </summary>
        private static string TipoLegivel(string tipo)
        {
            switch (tipo)
            {
                case "Configuracoes": return "Exportação de configurações";
                case "AntesDeRestaurar": return "Cópia de segurança (antes de restaurar)";
                case "AntesDeZerar": return "Backup antes de zerar o sistema";
                case "Automatico": return "Backup automático";
                default: return "Backup";
            }
        }

        /// <summary>
        /// Turns a manifest date stored as yyyy-MM-dd HH:mm:ss into dd/MM/yyyy HH:mm. Any other
        /// text is returned unchanged, and null becomes "-".
        /// </summary>
        private static string DataLegivel(string data)
        {
            return DateTime.TryParseExact(data ?? "", "yyyy-MM-dd HH:mm:ss",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d)
                ? d.ToString("dd/MM/yyyy HH:mm", PtBr)
                : data ?? "-";
        }

        /// <summary>Deixa o nome do computador seguro como pedaço de nome de arquivo.</summary>
        private static string Limpar(string texto)
        {
            // Each invalid character becomes '-', and null gives an empty string.
            char[] invalidos = Path.GetInvalidFileNameChars();
            return new string((texto ?? "").Select(c => invalidos.Contains(c) ? '-' : c).ToArray());
        }

        /// <summary>
        /// Envolve o HWND desta janela para servir de dona da caixa nativa de escolher pasta.
        /// </summary>
        private sealed class JanelaWin32 : System.Windows.Forms.IWin32Window
        {
            public JanelaWin32(IntPtr handle) { Handle = handle; }
            public IntPtr Handle { get; }
        }
        /// <summary>
        /// Row of the backup list; all values are preformatted strings, and Caminho is the path
        /// passed to CarregarBackup.
        /// </summary>
        public sealed class ItemDeBackup
        {
            public string Caminho { get; set; }
            public string Nome { get; set; }
            public string Data { get; set; }
            public string Tamanho { get; set; }
        }

        /// <summary>Um projeto do backup, para marcar individualmente na restauração.</summary>
        public sealed class ProjetoMarcavel
        {
            public string Nome { get; set; }
            /// <summary>
            /// A plain property without change notification; MarcarProjetos refreshes the list
            /// after setting it in code.
            /// </summary>
            public bool Marcado { get; set; }
        }
    }
}
