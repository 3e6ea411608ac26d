using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace BridaRix.Application
{
    /// <summary>
    /// Diário de bordo do que acontece no add-in, em arquivo, para diagnóstico.
    ///
    /// Grava na pasta LocalAppData\JalraRel\Diagnostico um arquivo .log por execução de uma etapa,
    /// com a hora de cada passo, o tempo gasto, o uso de memória, os erros e o fim da etapa.
    /// Arquivos irmãos (.json e outros) podem ser gravados ao lado, com o mesmo nome.
    /// Os mais antigos são apagados sozinhos, para a pasta não crescer sem fim.
    /// </summary>
    public sealed class RegistroDeDiagnostico : IDisposable
    {
        /// <summary>Última linha do arquivo quando a etapa termina de verdade. Quem achar este arquivo sem ela, interrompido.</summary>
        public const string MarcaDeFim = "=== FIM";

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private static readonly object TravaGlobal = new object();
        private static readonly List<RegistroDeDiagnostico> Abertos = new List<RegistroDeDiagnostico>();
        private static bool _capturaInstalada;

        private readonly object _trava = new object();
        private readonly Stopwatch _relogio = Stopwatch.StartNew();
        private StreamWriter? _escritor;
        private bool _encerrado;

        /// <summary>Caminho do arquivo, ou null quando não foi possível abrir (aí o registro não faz nada).</summary>
        public string? Arquivo { get; }

        /// <summary>Pasta onde ficam os registros. Existe mesmo antes do primeiro arquivo.</summary>
        public static string Pasta => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalraRel", "Diagnostico");

        private RegistroDeDiagnostico(string arquivo)
        {
            Arquivo = arquivo;
            // FileShare.ReadWrite lets FoiInterrompido and external viewers read the file while it
            // is still open.
            var stream = new FileStream(arquivo, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            // cada linha vai para o disco na hora: se o programa cair, nada fica para trás no buffer.
            _escritor = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
        }

        /// <summary>
        /// Abre um arquivo novo na pasta e escreve o cabeçalho (o que deu início, com que programa, em que máquina).
        /// Nunca lança: se não der para abrir, devolve um registro "mudo" para não atrapalhar a etapa.
        /// </summary>
        public static RegistroDeDiagnostico Iniciar(string assunto, string detalhe)
        {
            // Any failure, whether creating the folder, clearing old files or opening the file,
            // falls through to the mute registry.
            try
            {
                Directory.CreateDirectory(Pasta);
                LimparAntigos();
                // The name only goes down to the second. Two runs with the same subject in the
                // same second get the same name, and because the file is opened with Append, both
                // write into it.
                var nome = $"{Limpar(assunto)}_{DateTime.Now:yyyyMMdd-HHmmss}.log";
                var registro = new RegistroDeDiagnostico(Path.Combine(Pasta, nome));
                lock (TravaGlobal)
                {
                    Abertos.Add(registro);
                    InstalarCapturaDeErros();
                }
                registro.Cabecalho(assunto, detalhe);
                return registro;
            }
            catch
            {
                // A registry with a null writer makes every write method return at once, so a
                // failure here never reaches the step.
                return new RegistroDeDiagnostico();
            }
        }

        private RegistroDeDiagnostico() { Arquivo = null; _escritor = null; }

        // ------------------------------------------------------------------ escrita

        private void Cabecalho(string assunto, string detalhe)
        {
            var versao = typeof(RegistroDeDiagnostico).Assembly;
            Linha($"=== INÍCIO: {assunto} - {detalhe}");
            Linha($"Add-in BridaRix {versao.GetName().Version} (compilado {Arquivos.DataDoArquivo(versao.Location)})");
            Linha($"Windows {Environment.OSVersion.VersionString} · {(Environment.Is64BitProcess ? "64" : "32")} bits · " +
                  $"{Environment.ProcessorCount} núcleos · .NET {Environment.Version} · usuário {Environment.UserName} · PC {Environment.MachineName}");
            try
            {
                using var processo = Process.GetCurrentProcess();
                // MainModule can throw, for example when access is denied. That error only drops
                // this line.
                Linha($"Processo {processo.ProcessName} (pid {processo.Id}) · {processo.MainModule?.FileVersionInfo?.FileVersion}");
            }
            catch { }
            Memoria("início");
        }

        /// <summary>Uma linha com o tempo desde o início e o momento em que aconteceu.</summary>
        public void Linha(string texto)
        {
            // This check runs without the lock as a fast exit. It is repeated under _trava because
            // Encerrar sets _escritor to null inside that same lock.
            if (_escritor == null) return;
            lock (_trava)
            {
                if (_escritor == null) return;
                try
                {
                    _escritor.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {_relogio.Elapsed.TotalSeconds,9:0.000}s T{Thread.CurrentThread.ManagedThreadId,-2} {texto}");
                }
                catch { }
            }
        }

        /// <summary>Separador de trecho, para o arquivo ser lido sem se perder.</summary>
        public void Secao(string titulo) => Linha($"----- {titulo} -----");

        /// <summary>Quanta memória o programa está usando neste momento, para ver o crescimento ao longo da execução e achar a queda de memória.</summary>
        public void Memoria(string rotulo) { if (_escritor != null) Linha($"[memória] {rotulo}: {FotoDoProcesso()}"); }

        public void Erro(string contexto, Exception? ex)
        {
            // A null exception writes nothing, which covers ExceptionObject values that are not
            // Exception.
            if (_escritor == null || ex == null) return;
            Linha($"[ERRO] {contexto}: {ex.GetType().Name} 0x{ex.HResult:X8}: {ex.Message}");
            // At most 40 lines of the stack trace are written. The '\r' left over from splitting
            // Windows line endings is trimmed.
            foreach (var linha in (ex.ToString() ?? "").Split('\n').Take(40))
                Linha("        " + linha.TrimEnd('\r'));
        }

        /// <summary>Encerra o arquivo. Fica marcado como FIM: é a prova de que a etapa terminou sozinha; quem ficar sem ela, interrompido.</summary>
        public void Encerrar(string motivo = "normal")
        {
            if (_escritor == null || _encerrado) return;
            // The flag is set first so that a second call or Dispose does nothing. _escritor stays
            // alive until the end, so the memory line and the FIM line below still get written.
            _encerrado = true;
            Memoria("fim");
            Linha($"=== FIM ({motivo})");
            // The registry is removed from Abertos before the writer is closed, so the crash
            // handler no longer writes to it.
            lock (TravaGlobal) { Abertos.Remove(this); }
            lock (_trava)
            {
                try { _escritor.Dispose(); } catch { }
                _escritor = null;
            }
        }

        public void Dispose() => Encerrar();

        // ------------------------------------------------------------------ memória

        /// <summary>Uma linha com a memória e os recursos do programa no Windows, para ver o crescimento ao longo da execução e achar a queda de memória.</summary>
        public static string FotoDoProcesso()
        {
            try
            {
                using var processo = Process.GetCurrentProcess();
                uint gdi = 0, user = 0;
                try
                {
                    // Flag 0 counts GDI objects and flag 1 counts USER objects. If the call fails,
                    // both stay 0 and the line is still written.
                    gdi = GetGuiResources(processo.Handle, 0);
                    user = GetGuiResources(processo.Handle, 1);
                }
                catch { }
                // The divisor 1048576 turns bytes into MB. For example, 157286400 bytes prints as
                // 150 MB. GetTotalMemory(false) does not force a collection, so taking this
                // snapshot does not change the heap.
                return string.Format(Inv, "privada {0:0} MB · working set {1:0} MB · .NET {2:0} MB · handles {3} · GDI {4} · USER {5} · threads {6}",
                    processo.PrivateMemorySize64 / 1048576.0, processo.WorkingSet64 / 1048576.0,
                    GC.GetTotalMemory(false) / 1048576.0, processo.HandleCount, gdi, user, processo.Threads.Count);
            }
            catch (Exception ex) { return "(não lida: " + ex.Message + ")"; }
        }

        [DllImport("user32.dll")]
        private static extern uint GetGuiResources(IntPtr hProcess, uint uiFlags);

        // ------------------------------------------------------------------ captura de erros que ninguém tratou

        /// <summary>
        /// Uma exceção que escapa sem tratamento costuma fechar o Corel no mesmo instante.
        /// A do AppDomain é registrada em TODOS os registros abertos: aberto,
        /// o arquivo recebe o erro que derrubou o programa, para nunca mais precisar adivinhar.
        /// </summary>
        private static void InstalarCapturaDeErros()
        {
            // The handler is added only once per process. Callers hold TravaGlobal, so two
            // registries opening at the same time cannot both add it.
            if (_capturaInstalada) return;
            _capturaInstalada = true;
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                List<RegistroDeDiagnostico> abertos;
                // The list is copied under the lock and written to outside it, so the global lock
                // is not held during disk writes.
                lock (TravaGlobal) { abertos = Abertos.ToList(); }
                foreach (var registro in abertos)
                    registro.Erro("EXCEÇÃO NÃO TRATADA (o Corel vai fechar)" + (e.IsTerminating ? "" : " - não fatal"), e.ExceptionObject as Exception);
            };
        }

        /// <summary>O arquivo com o mesmo nome, de outra extensão, na mesma pasta.</summary>
        public string? ArquivoIrmao(string sufixoComExtensao)
            => Arquivo == null ? null
                : Path.Combine(Path.GetDirectoryName(Arquivo)!, Path.GetFileNameWithoutExtension(Arquivo) + sufixoComExtensao);

        // ------------------------------------------------------------------ leitura

        /// <summary>Os registros da pasta, do mais novo para o mais antigo.</summary>
        public static List<FileInfo> Listar()
        {
            try
            {
                var pasta = new DirectoryInfo(Pasta);
                if (!pasta.Exists) return new List<FileInfo>();
                // Only .log and .json are listed. Sibling files with other extensions are never
                // counted or deleted.
                return pasta.GetFiles("*.*")
                    .Where(f => f.Extension == ".log" || f.Extension == ".json")
                    .OrderByDescending(f => f.LastWriteTimeUtc).ToList();
            }
            catch { return new List<FileInfo>(); }
        }

        /// <summary>
        /// O arquivo começou mas não terminou: o programa caiu ou fecharam o Corel.
        /// Olha o último trecho do arquivo; um registro ainda aberto aqui nunca é considerado interrompido.
        /// </summary>
        public static bool FoiInterrompido(string arquivo)
        {
            try
            {
                // A file whose registry is still open in this process is still being written, so
                // it returns false. Paths are compared ignoring case, as Windows paths are.
                lock (TravaGlobal) { if (Abertos.Any(a => string.Equals(a.Arquivo, arquivo, StringComparison.OrdinalIgnoreCase))) return false; }
                using var stream = new FileStream(arquivo, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                // Only the last 4096 bytes are read, because the end marker is always near the
                // tail. A 10000-byte file is read from offset 5904, and a file shorter than 4096
                // bytes is read from 0. The seek can land in the middle of a UTF-8 character, but
                // that only garbles the first character read, and MarcaDeFim is plain ASCII.
                var ir = Math.Max(0, stream.Length - 4096);
                stream.Seek(ir, SeekOrigin.Begin);
                using var leitor = new StreamReader(stream, Encoding.UTF8);
                return !leitor.ReadToEnd().Contains(MarcaDeFim);
            }
            catch { return false; }
        }

        // ------------------------------------------------------------------ apoio

        private const int MaximoDeArquivosGuardados = 40;

        private static void LimparAntigos()
        {
            try
            {
                // Listar orders from newest to oldest, so skipping 40 keeps the 40 newest .log and
                // .json files and deletes the rest. This runs before the new file exists, so up to
                // 41 can remain afterwards.
                foreach (var velho in Listar().Skip(MaximoDeArquivosGuardados).ToList())
                    try { velho.Delete(); } catch { }
            }
            catch { }
        }

        private static string Limpar(string texto)
        {
            var invalidos = Path.GetInvalidFileNameChars();
            // A null subject becomes "diagnostico". Spaces and characters invalid in file names
            // become '-', so "Exportar PDF" becomes "Exportar-PDF".
            return new string((texto ?? "diagnostico").Select(c => invalidos.Contains(c) || c == ' ' ? '-' : c).ToArray());
        }

        /// <summary>A data da última gravação de um arquivo, sempre no mesmo formato.</summary>
        private static class Arquivos
        {
            public static string DataDoArquivo(string? caminho)
            {
                // A null path turns into "", which throws and comes back as "?".
                try { return File.GetLastWriteTime(caminho ?? "").ToString("yyyy-MM-dd HH:mm", RegistroDeDiagnostico.Inv); }
                catch { return "?"; }
            }
        }
    }
}
