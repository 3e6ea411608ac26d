/*
 * Builds one .zip for the user to send with the recent diagnostic logs, the current cutting map as
 * JSON, matching Windows Application log errors and a LEIA-ME summary. Coletar filters the logs by
 * age and count, asks where to save, and then writes the entries in order. While copying, it
 * collects the interrupted logs, and that list feeds both the LEIA-ME and the final message.
 * EventosDoWindows supplies the event text and does not throw. Limpar turns any text into a usable
 * name, and UltimaSessaoInterrompida uses it to find a map's stopped session.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows;
using BridaRix.Application;
using BridaRix.Domain.Consumo;
using Microsoft.Win32;

namespace BridaRix
{
    /// <summary>
    /// Coleta o diagnóstico dos últimos dias em um único arquivo (.zip) para o usuário enviar.
    ///
    /// O arquivo .zip traz:
    ///   - os registros em texto (<see cref="RegistroDeDiagnostico"/>);
    ///   - o mapa de corte corrente em JSON;
    ///   - os erros do Windows (log Aplicativo) dos últimos dias, quando há algum do CorelDRAW.
    ///
    /// O log de registro do Windows em si (Application Events.evtx) não é empacotado: é um arquivo
    /// binário que só o visualizador do Windows lê. Em .txt, os eventos caem junto.
    /// </summary>
    public static class ColetaDeDiagnostico
    {
        /// <summary>
        /// Age window in days, shared by the log filter, the Windows event scan and the texts shown
        /// to the user; with 3, a log last written 80 hours ago is left out.
        /// </summary>
        private const int DiasRecentes = 3;
        /// <summary>
        /// Take keeps the first 16 files in the order Listar returns them, after the age filter.
        /// </summary>
        private const int MaximoDeArquivos = 16;

        public static void Coletar(Window owner, MapaDeCorte mapa)
        {
            List<FileInfo> registros = RegistroDeDiagnostico.Listar()
                .Where(f => f.LastWriteTime > DateTime.Now.AddDays(-DiasRecentes))
                .Take(MaximoDeArquivos)
                .ToList();

            // Coletar stops only when there are no recent logs and also no map; a map alone is
            // enough to build the zip.
            if (registros.Count == 0 && mapa == null)
            {
                CaixaDeMensagem.Show(owner,
                    "Não há registros de diagnóstico dos últimos dias.\n\nPasta: " + RegistroDeDiagnostico.Pasta,
                    "BridaRix", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Without a map the name uses "geral"; Limpar swaps spaces and invalid characters, so
            // a map "12 A" gives Diagnostico_IS_12-A_ followed by the yyyyMMdd-HHmm stamp.
            string mapaNumero = mapa?.Mapa ?? "geral";
            var salvar = new SaveFileDialog
            {
                Title = "Salvar diagnóstico para enviar",
                Filter = "Arquivo zip (*.zip)|*.zip",
                FileName = Limpar("Diagnostico_IS_" + mapaNumero + "_" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".zip"),
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
            };
            // ShowDialog returns bool?, so only an explicit true goes on; cancelling returns with
            // no message.
            if ((owner != null ? salvar.ShowDialog(owner) : salvar.ShowDialog()) != true) return;

            try
            {
                // Filled during the copy loop and read afterwards by the LEIA-ME and the summary,
                // so those steps must stay after the loop.
                List<string> interrompidos = new List<string>();

                using (var fluxo = new FileStream(salvar.FileName, FileMode.Create, FileAccess.Write))
                using (var zip = new ZipArchive(fluxo, ZipArchiveMode.Create))
                {
                    foreach (FileInfo arquivo in registros)
                    {
                        // Only .log files get the interruption check; other files in the list are
                        // copied without it.
                        if (arquivo.Extension == ".log" && RegistroDeDiagnostico.FoiInterrompido(arquivo.FullName))
                            interrompidos.Add(arquivo.Name);

                        ZipArchiveEntry entrada = zip.CreateEntry("registros/" + arquivo.Name, CompressionLevel.Optimal);
                        // ReadWrite: o registro pode ainda estar aberto por um encaixe em curso.
                        using (Stream origem = new FileStream(arquivo.FullName, FileMode.Open, FileAccess.Read,
                            FileShare.Read | FileShare.Write | FileShare.Delete))
                        using (Stream destino = entrada.Open())
                        {
                            origem.CopyTo(destino);
                        }
                    }

                    if (mapa != null)
                    {
                        ZipArchiveEntry dadosDoMapa = zip.CreateEntry(Limpar("mapa_" + mapa.Mapa + ".json"));
                        // Writes UTF-8 with no BOM; MaxJsonLength is raised to int.MaxValue so a
                        // large map is not rejected by the serializer's default limit.
                        using (var escritor = new StreamWriter(dadosDoMapa.Open(), new UTF8Encoding(false)))
                            escritor.Write(new System.Web.Script.Serialization.JavaScriptSerializer
                            {
                                MaxJsonLength = int.MaxValue
                            }.Serialize(mapa));
                    }

                    // Written even when nothing matches, because EventosDoWindows returns the
                    // events, a no-errors line or the read error.
                    ZipArchiveEntry eventos = zip.CreateEntry("eventos_do_windows.txt");
                    using (var escritor = new StreamWriter(eventos.Open(), new UTF8Encoding(false)))
                        escritor.Write(EventosDoWindows());

                    var leiame = new StringBuilder();
                    leiame.AppendLine("Diagnóstico BridaRix - " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                        + " - " + Environment.UserName + " @ " + Environment.MachineName);
                    leiame.AppendLine("Mapa: " + (mapa?.Mapa ?? "-") + "  talão " + (mapa?.Talao ?? "-"));
                    leiame.AppendLine("Processo agora: " + RegistroDeDiagnostico.FotoDoProcesso());
                    leiame.AppendLine();
                    leiame.AppendLine(registros.Count + " arquivo(s) dos últimos " + DiasRecentes + " dias (pasta "
                        + RegistroDeDiagnostico.Pasta + "):");
                    // One line per packaged file; sizes use integer division, so 1500 bytes shows
                    // as 1 KB and under 1024 bytes as 0 KB, and PadLeft(6) keeps the column
                    // aligned.
                    foreach (FileInfo arquivo in registros)
                        leiame.AppendLine("  " + arquivo.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss")
                            + "  " + (arquivo.Length / 1024).ToString().PadLeft(6) + " KB  " + arquivo.Name
                            + (interrompidos.Contains(arquivo.Name) ? "   <-- INTERROMPIDO (sem a linha de fim: o Corel pode ter fechado aqui)" : ""));
                    ZipArchiveEntry leiameEntrada = zip.CreateEntry("LEIA-ME.txt");
                    using (var escritor = new StreamWriter(leiameEntrada.Open(), new UTF8Encoding(false)))
                        escritor.Write(leiame.ToString());
                }

                // Built after the using block, so the zip is already closed and complete before
                // the user is told it is ready.
                string resumo = "Diagnóstico salvo:\n" + salvar.FileName + "\n\n"
                    + registros.Count + " registro(s)" + (interrompidos.Count > 0 ? ", " + interrompidos.Count + " interrompido(s) (provável crash)." : ".")
                    + "\n\nEnvie este arquivo para análise.";
                CaixaDeMensagem.Show(owner, resumo, "BridaRix", MessageBoxButton.OK, MessageBoxImage.Information);
                // /select opens Explorer with the saved file highlighted; a failure here is
                // ignored because the zip is already saved.
                try { Process.Start("explorer.exe", "/select,\"" + salvar.FileName + "\""); }
                catch { }
            }
            catch (Exception ex)
            {
                // A failure while creating or writing the zip is shown as a warning and does not
                // reach the caller.
                CaixaDeMensagem.Show(owner, "Não foi possível montar o diagnóstico:\n" + ex.Message,
                    "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Erros do Windows (log Aplicativo) dos últimos dias que dizem respeito ao CorelDRAW,
        /// quando houver — é o que aponta o próprio processo que morreu. Não falha nunca.
        /// </summary>
        private static string EventosDoWindows()
        {
            HashSet<string> fontes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "Application Error", "Application Hang", "Windows Error Reporting", ".NET Runtime"
            };

            var relatorio = new StringBuilder();
            int achados = 0;
            try
            {
                // ate holds the oldest accepted time, which is now minus DiasRecentes days.
                DateTime ate = DateTime.Now.AddDays(-DiasRecentes);
                using (var log = new EventLog("Application"))
                {
                    // Walks from the last entry backward and stops after 40 matches, so the report
                    // stays bounded.
                    for (int i = log.Entries.Count - 1; i >= 0 && achados < 40; i--)
                    {
                        EventLogEntry entrada;
                        try { entrada = log.Entries[i]; }
                        catch { continue; }

                        // The first entry older than the window ends the walk, on the basis that
                        // lower indexes are older still.
                        if (entrada.TimeGenerated < ate) break;
                        if (!fontes.Contains(entrada.Source)) continue;

                        string texto = entrada.Message ?? "";
                        // Keeps only messages mentioning "Corel" or "BridaRix",
                        // case-insensitively; other programs' events from the same sources are
                        // dropped.
                        bool somosNos = texto.IndexOf("Corel", StringComparison.OrdinalIgnoreCase) >= 0
                            || texto.IndexOf("BridaRix", StringComparison.OrdinalIgnoreCase) >= 0;
                        if (!somosNos) continue;

                        achados++;
                        relatorio.AppendLine("===== " + entrada.TimeGenerated.ToString("yyyy-MM-dd HH:mm:ss")
                            + " · " + entrada.Source + " · id " + (entrada.InstanceId & 0xFFFF).ToString()
                            + " · " + entrada.EntryType);
                        // A message over 6000 characters is cut to its first 6000 and marked with
                        // " ...".
                        relatorio.AppendLine(texto.Length > 6000 ? texto.Substring(0, 6000) + " ..." : texto);
                        relatorio.AppendLine();
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure to open or read the log is written into the report, so the zip is
                // still produced.
                relatorio.AppendLine("Não foi possível ler o log de eventos do Windows: " + ex.Message);
            }

            // With no matches, the header line goes on top; after a read error, both that line and
            // the error appear.
            if (achados == 0)
                relatorio.Insert(0, "Nenhum erro do CorelDRAW no log Aplicativo dos últimos "
                    + DiasRecentes + " dias.\r\n");
            return relatorio.ToString();
        }

        /// <summary>Log do último encaixe do mapa, quando parou no meio (provável crash do Corel).</summary>
        public static FileInfo UltimaSessaoInterrompida(MapaDeCorte mapa)
        {
            if (mapa == null) return null;

            // Limpar is applied as for the zip names, so a map "12 A" gives the prefix
            // Encaixe_12-A_, compared case-insensitively.
            string prefixo = Limpar("Encaixe_" + mapa.Mapa + "_");
            // Takes the first .log with that prefix in the order Listar returns them; any other
            // match is not looked at.
            FileInfo mencionado = RegistroDeDiagnostico.Listar()
                .FirstOrDefault(f => f.Extension == ".log"
                    && f.Name.StartsWith(prefixo, StringComparison.OrdinalIgnoreCase));
            if (mencionado == null || !RegistroDeDiagnostico.FoiInterrompido(mencionado.FullName)) return null;

            return mencionado;
        }

        private static string Limpar(string texto)
        {
            // Every invalid file-name character and every space becomes '-', keeping the length
            // the same, so "a b/c" becomes "a-b-c".
            char[] invalidos = Path.GetInvalidFileNameChars();
            return new string(texto.Select(c => invalidos.Contains(c) || c == ' ' ? '-' : c).ToArray());
        }
    }
}
