namespace SoltaLor.Services.Interfaces
{
    /// <summary>
    /// Contract for packing the stored data into a ZIP file and unpacking it again.
    /// </summary>
    public interface IBackupService
    {
        /// <summary>
        /// Cria um arquivo ZIP de backup.
        /// </summary>
        /// <param name="pastaDestino">Pasta onde o ZIP será salvo.</param>
        /// <returns>O caminho completo do arquivo ZIP gerado.</returns>
        string CriarBackup(string pastaDestino);

        /// <summary>
        /// Restaura o backup a partir de um arquivo ZIP.
        /// </summary>
        /// <param name="caminhoDoArquivoZip">O caminho completo para o arquivo .zip.</param>
        /// <returns>True se a restauração foi bem-sucedida, false caso contrário.</returns>
        bool RestaurarBackup(string caminhoDoArquivoZip);
    }
}
