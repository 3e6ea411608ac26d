/*
 * Packs the top-level files of the plugin's data folder into a timestamped .zip and writes them
 * back from such a zip. CriarBackup and RestaurarBackup both check their input first, report each
 * outcome through the injected notifier, and return null or false instead of throwing. Both rely
 * on CriarZipDaPasta to build the archive. Restore first saves the current files to a zip in the
 * system temp folder before overwriting anything.
 */
using SoltaLor.Helpers;
using SoltaLor.Services.Interfaces;
using System;
using System.IO;
using System.IO.Compression;

namespace SoltaLor.Services
{
    /// <summary>
    /// Cria e restaura backups da pasta de dados do plugin, num arquivo .zip.
    /// </summary>
    public class BackupService : IBackupService
    {
        private readonly INotificador _notificador;

        public BackupService(INotificador notificador)
        {
            // A null notifier is rejected here, so every later call can use it without a check.
            _notificador = notificador ?? throw new ArgumentNullException(nameof(notificador));
        }

        public string CriarBackup(string pastaDestino)
        {
            if (string.IsNullOrWhiteSpace(pastaDestino) || !Directory.Exists(pastaDestino))
            {
                _notificador.Aviso("Pasta de destino inválida.");
                return null;
            }

            string pastaOrigem = Constants.ResolvedAssetsPath;
            // Directory.GetFiles is not recursive, so a folder that holds only subfolders also
            // counts as empty and no zip is made.
            if (!Directory.Exists(pastaOrigem) || Directory.GetFiles(pastaOrigem).Length == 0)
            {
                _notificador.Aviso("Nenhum dado encontrado pra fazer backup ainda.");
                return null;
            }

            // The name carries the time down to the second. Two backups made in the same second
            // into the same folder get the same name, and the second one then fails in
            // CriarZipDaPasta and lands in the catch below.
            string nomeArquivo = $"Backup_SoltaLor_{DateTime.Now:yyyy-MM-dd_HHmmss}.zip";
            string caminhoDoZip = Path.Combine(pastaDestino, nomeArquivo);

            try
            {
                CriarZipDaPasta(pastaOrigem, caminhoDoZip);
                _notificador.Mensagem($"Backup criado com sucesso:\n{caminhoDoZip}", "Sucesso");
                return caminhoDoZip;
            }
            catch (Exception ex)
            {
                _notificador.Erro($"Erro ao criar backup:\n{ex.Message}");
                return null;
            }
        }

        public bool RestaurarBackup(string caminhoDoArquivoZip)
        {
            if (string.IsNullOrWhiteSpace(caminhoDoArquivoZip) || !File.Exists(caminhoDoArquivoZip))
            {
                _notificador.Aviso("Arquivo de backup inválido.");
                return false;
            }

            try
            {
                // Opening the archive and closing it at once only checks that the file reads as a
                // zip. A file in another format throws here and is reported as not a valid backup
                // before anything on disk changes.
                using (ZipArchive arquivo = ZipFile.OpenRead(caminhoDoArquivoZip))
                {
                }
            }
            catch (Exception ex)
            {
                _notificador.Erro($"O arquivo escolhido não é um backup válido:\n{ex.Message}");
                return false;
            }

            string pastaDestino = Constants.ResolvedAssetsPath;

            try
            {
                // Segurança: guarda o estado atual numa pasta temporária caso algo dê errado.
                if (Directory.Exists(pastaDestino) && Directory.GetFiles(pastaDestino).Length > 0)
                {
                    // The copy of the current files goes to a new folder under the temp path,
                    // named by the time to the second, and it is left there after the restore.
                    string pastaTempSeguranca = Path.Combine(Path.GetTempPath(), "SoltaLor_AntesDeRestaurar_" + DateTime.Now.ToString("yyyy-MM-dd_HHmmss"));
                    Directory.CreateDirectory(pastaTempSeguranca);
                    CriarZipDaPasta(pastaDestino, Path.Combine(pastaTempSeguranca, "estado_anterior.zip"));
                }

                if (!Directory.Exists(pastaDestino))
                {
                    Directory.CreateDirectory(pastaDestino);
                }

                using (ZipArchive arquivo = ZipFile.OpenRead(caminhoDoArquivoZip))
                {
                    foreach (ZipArchiveEntry entrada in arquivo.Entries)
                    {
                        if (string.IsNullOrEmpty(entrada.Name)) continue; // ignora entradas de pasta
                        // Name is only the last part of the entry path, so files kept in
                        // subfolders of the zip land directly in the data folder. Files in the
                        // folder that the zip lacks stay untouched.
                        string destinoFinal = Path.Combine(pastaDestino, entrada.Name);
                        entrada.ExtractToFile(destinoFinal, overwrite: true);
                    }
                }

                _notificador.Mensagem("Backup restaurado com sucesso!\n\nFeche e abra o CorelDRAW de novo pra os dados restaurados aparecerem no addon.", "Sucesso");
                return true;
            }
            catch (Exception ex)
            {
                _notificador.Erro($"Erro ao restaurar backup:\n{ex.Message}");
                return false;
            }
        }

        private static void CriarZipDaPasta(string pastaOrigem, string caminhoDoZip)
        {
            // Each top-level file becomes an entry named by its file name alone. Create mode needs
            // the zip path not to exist yet, so an existing file makes this call throw.
            using (ZipArchive arquivo = ZipFile.Open(caminhoDoZip, ZipArchiveMode.Create))
            {
                foreach (string caminhoDoArquivo in Directory.GetFiles(pastaOrigem))
                {
                    arquivo.CreateEntryFromFile(caminhoDoArquivo, Path.GetFileName(caminhoDoArquivo));
                }
            }
        }
    }
}
