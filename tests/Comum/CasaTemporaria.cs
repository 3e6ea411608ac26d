using System;
using System.IO;

namespace IS.Testes
{
    /// <summary>
    /// Um HOME temporário para os testes: as pastas de dados (ApplicationData, LocalApplicationData)
    /// ficam dentro dele. O mono lê HOME uma vez só, ao iniciar, mas XDG_CONFIG_HOME e XDG_DATA_HOME
    /// a cada chamada, então os três apontam para ele. Dispose devolve os valores de antes e apaga a pasta.
    /// </summary>
    public sealed class CasaTemporaria : IDisposable
    {
        private static readonly string[] Variaveis = { "HOME", "XDG_CONFIG_HOME", "XDG_DATA_HOME" };
        private readonly string[] _antes = Array.ConvertAll(Variaveis, Environment.GetEnvironmentVariable);

        public string Caminho { get; }

        public CasaTemporaria(string prefixo)
        {
            Caminho = Path.Combine(Path.GetTempPath(), prefixo + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Caminho);
            Environment.SetEnvironmentVariable("HOME", Caminho);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Caminho, ".config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Caminho, ".local", "share"));
        }

        public void Dispose()
        {
            for (int i = 0; i < Variaveis.Length; i++) Environment.SetEnvironmentVariable(Variaveis[i], _antes[i]);
            try { Directory.Delete(Caminho, true); } catch (IOException) { }
        }
    }
}
