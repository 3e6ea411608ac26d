/*
 * Produces a small preview image of a file away from the UI thread, on a dedicated STA thread
 * started for each request. Obter first checks a cache keyed by path, write time and size. A
 * cloud-only file gets a notice without its content being opened. Other files try, in order, the
 * embedded thumbnail of a .cdr, a direct decode for image extensions and the Windows shell image
 * factory. The first image found, or a notice if there is none, is cached under a single lock.
 * Every image is frozen, so the UI thread can use it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace BridaRix
{
    /// <summary>
    /// Miniatura do arquivo de corte, para conferir pelo desenho e escolher o certo entre vários.
    ///
    /// O .cdr (versão X7 para cima) é um ZIP comum, e a preview é gravada logo ali dentro.
    /// Abrir o ZIP e entregar esses bytes ao decodificador do .NET dá a miniatura.
    /// Não envolve o Corel e é imediato.
    ///
    /// Como reserva, o mecanismo de miniaturas do próprio Windows
    /// (IShellItemImageFactory), que só funciona num thread em apartment STA,
    /// por isso tudo roda em um <see cref="Thread"/> dedicado e não no pool comum.
    /// </summary>
    public static class MiniaturaDeArquivo
    {
        /// <summary>
        /// When the cache grows past 120 keys, the oldest inserted keys are removed first; a cache
        /// hit does not move a key forward, so this is first-in-first-out.
        /// </summary>
        private const int MaximoNoCache = 120;
        // Arquivo que mora só na nuvem (OneDrive): não dá para abrir sem provocar download.
        // 0x40000 = RecallOnOpen, 0x400000 = RecallOnDataAccess.
        private const FileAttributes SoNaNuvem =
            FileAttributes.Offline | (FileAttributes)0x400000 | (FileAttributes)0x40000;

        /// <summary>
        /// Cache and OrdemDoCache always hold the same keys, and both are touched only under Trava.
        /// </summary>
        private static readonly Dictionary<string, Resultado> Cache = new Dictionary<string, Resultado>(StringComparer.OrdinalIgnoreCase);
        private static readonly Queue<string> OrdemDoCache = new Queue<string>();
        private static readonly object Trava = new object();
        private static readonly HashSet<string> Imagens = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff"
        };

        /// <summary>Imagem + mensagem para mostrar no lugar quando não houver.</summary>
        public class Resultado
        {
            public BitmapSource Imagem { get; set; }
            public string Aviso { get; set; }
        }

        /// <summary>
        /// Each call starts a new thread; repeated requests for the same key are served from the
        /// cache on that thread.
        /// </summary>
        public static Task<Resultado> ObterAsync(string caminho, int tamanhoPx)
        {
            return RodarEmSta(() => Obter(caminho, tamanhoPx));
        }

        private static Resultado Obter(string caminho, int tamanhoPx)
        {
            FileInfo arquivo;
            try
            {
                // An invalid path can make FileInfo throw; the catch turns the exception message
                // into the notice.
                arquivo = new FileInfo(caminho);
                if (!arquivo.Exists) return new Resultado { Aviso = "Arquivo não encontrado." };
            }
            catch (Exception ex)
            {
                return new Resultado { Aviso = ex.Message };
            }

            // Example key: the full path, then the write-time ticks, then 256; the same file at
            // 128 px is a separate entry, and saving the file changes the ticks, so it is looked
            // up again.
            string chave = arquivo.FullName + "|" + arquivo.LastWriteTimeUtc.Ticks + "|" + tamanhoPx;
            lock (Trava)
            {
                Resultado emCache;
                // A hit returns the same Resultado instance that was stored.
                if (Cache.TryGetValue(chave, out emCache)) return emCache;
            }

            Resultado resultado;
            // Checking only the attributes avoids opening the file, which for these attributes
            // would start a download.
            if ((arquivo.Attributes & SoNaNuvem) != 0)
            {
                resultado = new Resultado { Aviso = "Arquivo só na nuvem (OneDrive) - a miniatura aparece depois que ele for baixado." };
            }
            else
            {
                string extensao = arquivo.Extension;
                BitmapSource imagem = null;

                // A .cdr with no usable embedded thumbnail falls through; it is not in Imagens, so
                // it goes to the shell.
                if (string.Equals(extensao, ".cdr", StringComparison.OrdinalIgnoreCase))
                    imagem = MiniaturaDoCdr(arquivo.FullName, tamanhoPx);

                if (imagem == null && Imagens.Contains(extensao))
                    imagem = ImagemReduzida(arquivo.FullName, tamanhoPx);

                // The shell is the last attempt for every file type, including images that failed
                // to decode.
                if (imagem == null)
                    imagem = MiniaturaDoWindows(arquivo.FullName, tamanhoPx);

                resultado = imagem != null
                    ? new Resultado { Imagem = imagem }
                    : new Resultado { Aviso = "Sem miniatura para este arquivo." };
            }

            lock (Trava)
            {
                // The file is read outside the lock, so two threads can compute the same key; only
                // the first result is stored, which keeps the queue free of duplicates.
                if (!Cache.ContainsKey(chave))
                {
                    Cache[chave] = resultado;
                    OrdemDoCache.Enqueue(chave);
                    while (OrdemDoCache.Count > MaximoNoCache) Cache.Remove(OrdemDoCache.Dequeue());
                }
            }
            return resultado;
        }

        // Entrada "thumbnail" (PNG ou BMP) dentro do ZIP do .cdr: a maior delas.
        private static BitmapSource MiniaturaDoCdr(string caminho, int tamanhoPx)
        {
            try
            {
                using (var arquivo = new FileStream(caminho, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                {
                    // ZIP começa por "PK"; .cdr muito antigo (v5/v6) é RIFF, sem preview confiável.
                    if (arquivo.ReadByte() != (int)'P' || arquivo.ReadByte() != (int)'K') return null;
                    // Rewinds so the archive reads the stream from its start.
                    arquivo.Position = 0;

                    using (var zip = new ZipArchive(arquivo, ZipArchiveMode.Read))
                    {
                        // Chooses the largest PNG or BMP entry, by uncompressed size, whose path
                        // contains "thumbnail".
                        ZipArchiveEntry entrada = zip.Entries
                            .Where(e => e.FullName.IndexOf("thumbnail", StringComparison.OrdinalIgnoreCase) >= 0
                                && (e.FullName.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
                                    || e.FullName.EndsWith(".bmp", StringComparison.OrdinalIgnoreCase)))
                            .OrderByDescending(e => e.Length)
                            .FirstOrDefault();
                        if (entrada == null) return null;

                        using (Stream fluxo = entrada.Open())
                        using (var memoria = new MemoryStream())
                        {
                            // Copying into memory gives the decoder a stream it can seek, which
                            // the decompressed entry stream cannot do.
                            fluxo.CopyTo(memoria);
                            memoria.Position = 0;
                            return Decodificar(memoria, tamanhoPx);
                        }
                    }
                }
            }
            catch { return null; }
        }

        // PNG/JPG/BMP solto: passa direto pelo decodificador com DecodePixelWidth.
        private static BitmapSource ImagemReduzida(string caminho, int tamanhoPx)
        {
            try
            {
                using (var fluxo = new FileStream(caminho, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                    return Decodificar(fluxo, tamanhoPx);
            }
            catch { return null; }
        }

        /// <summary>
        /// Decodes the stream fully at EndInit and freezes the result, so the caller may dispose
        /// the stream right after and hand the image to another thread.
        /// </summary>
        private static BitmapSource Decodificar(Stream fluxo, int tamanhoPx)
        {
            var imagem = new BitmapImage();
            imagem.BeginInit();
            imagem.CacheOption = BitmapCacheOption.OnLoad;
            // Reduz já na decodificação.
            imagem.DecodePixelWidth = tamanhoPx;
            imagem.StreamSource = fluxo;
            imagem.EndInit();
            imagem.Freeze();
            return imagem;
        }

        // ===== Shell (IShellItemImageFactory) ======================================

        [StructLayout(LayoutKind.Sequential)]
        private struct Tamanho { public int Largura; public int Altura; }

        [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItemImageFactory
        {
            [PreserveSig]
            int GetImage(Tamanho size, int flags, out IntPtr phbm);
        }

        /// <summary>
        /// Together these flags give the value 1, which lets the shell return an image larger than
        /// the box requested.
        /// </summary>
        private const int SiigbfResizeToFit = 0x0;
        private const int SiigbfBiggerSizeOk = 0x1;

        /// <summary>
        /// With PreserveSig false, a failing HRESULT becomes an exception, which MiniaturaDoWindows
        /// catches and turns into null.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
        private static extern void SHCreateItemFromParsingName(
            [MarshalAs(UnmanagedType.LPWStr)] string caminho, IntPtr contexto,
            [MarshalAs(UnmanagedType.LPStruct)] Guid riid, [MarshalAs(UnmanagedType.Interface)] out IShellItemImageFactory item);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr objeto);

        private static BitmapSource MiniaturaDoWindows(string caminho, int tamanhoPx)
        {
            IShellItemImageFactory fabrica = null;
            IntPtr hbitmap = IntPtr.Zero;
            try
            {
                SHCreateItemFromParsingName(caminho, IntPtr.Zero, typeof(IShellItemImageFactory).GUID, out fabrica);
                // Asks for a square box of tamanhoPx on each side.
                int resultado = fabrica.GetImage(new Tamanho { Largura = tamanhoPx, Altura = tamanhoPx }, SiigbfResizeToFit | SiigbfBiggerSizeOk, out hbitmap);
                // A nonzero HRESULT or a null handle counts as no thumbnail.
                if (resultado != 0 || hbitmap == IntPtr.Zero) return null;

                BitmapSource imagem = Imaging.CreateBitmapSourceFromHBitmap(
                    hbitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                imagem.Freeze();
                return imagem;
            }
            catch { return null; }
            finally
            {
                // CreateBitmapSourceFromHBitmap copia o bitmap; o HBITMAP é nosso para liberar.
                if (hbitmap != IntPtr.Zero) DeleteObject(hbitmap);
                // Releases the COM object now, on the same STA thread that created it.
                if (fabrica != null) Marshal.ReleaseComObject(fabrica);
            }
        }

        // ===== Thread STA =========================================================

        private static Task<T> RodarEmSta<T>(Func<T> trabalho)
        {
            // Connects the dedicated thread to a Task: a result or an exception from the work
            // completes the task the caller awaits.
            var tarefa = new TaskCompletionSource<T>();
            var thread = new Thread(() =>
            {
                try { tarefa.SetResult(trabalho()); }
                catch (Exception ex) { tarefa.SetException(ex); }
            })
            { IsBackground = true, Name = "IS Miniatura" };
            // The apartment state must be set before Start, because the shell factory works only
            // on an STA thread; IsBackground keeps these threads from holding the process open.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return tarefa.Task;
        }
    }
}
