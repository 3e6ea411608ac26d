using System;
using System.IO;

namespace TelveLin
{
    /// <summary>
    /// Pasta de dados gravável da suíte (ApplicationData\IS Studio), com uma subpasta por add-in
    /// (Caixas, Montagens, Modelagem, ...). Os arquivos que as versões antigas guardavam em Assets,
    /// ao lado da DLL, são copiados para a subpasta do add-in na primeira vez.
    /// </summary>
    public static class PastaDeDadosDoAddon
    {
        /// <summary>Marca gravada na pasta do add-in depois da cópia dos Assets antigos.</summary>
        public const string ArquivoDeMigracao = "_migracao.txt";

        public static string Raiz =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IS Studio");

        /// <summary>Raiz\nome, sem tocar no disco.</summary>
        public static string Caminho(string nome) => Path.Combine(Raiz, nome);

        /// <summary>
        /// Cria Raiz\nome e copia para ela os arquivos da pasta antiga que ainda não estão lá, sem
        /// nunca sobrescrever. A marca guarda de onde e de quando a pasta antiga foi copiada, assim a
        /// cópia só se repete quando a pasta antiga muda (nova versão com arquivos novos).
        /// </summary>
        public static string Preparar(string nome, string pastaAntiga)
        {
            string pasta = Caminho(nome);
            Directory.CreateDirectory(pasta);

            if (string.IsNullOrEmpty(pastaAntiga) || !Directory.Exists(pastaAntiga)) return pasta;

            string marca = Path.Combine(pasta, ArquivoDeMigracao);
            string origem = Path.GetFullPath(pastaAntiga) + "|" + Directory.GetLastWriteTimeUtc(pastaAntiga).Ticks;
            if (File.Exists(marca) && File.ReadAllText(marca).Trim() == origem) return pasta;

            CopiarOQueFalta(pastaAntiga, pasta);
            File.WriteAllText(marca, origem);
            return pasta;
        }

        private static void CopiarOQueFalta(string de, string para)
        {
            Directory.CreateDirectory(para);
            foreach (string arquivo in Directory.GetFiles(de))
            {
                string destino = Path.Combine(para, Path.GetFileName(arquivo));
                if (!File.Exists(destino)) File.Copy(arquivo, destino, false);
            }
            foreach (string subpasta in Directory.GetDirectories(de))
                CopiarOQueFalta(subpasta, Path.Combine(para, Path.GetFileName(subpasta)));
        }
    }
}
