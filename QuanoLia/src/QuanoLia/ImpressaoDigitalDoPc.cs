using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace QuanoLia
{
    /// <summary>
    /// A ficha de identificação deste computador: a impressão digital (<b>Hash</b>) e o nome do aparelho.
    /// </summary>
    /// <remarks>
    /// A impressão digital é um SHA-256 do <c>MachineGuid</c> do Windows e do número de série do volume do sistema;
    /// não revela o que foi usado para calculá-la.
    /// A leitura nunca falha (se algo estranho acontecer, o valor lido vira texto vazio).
    /// </remarks>
    public static class ImpressaoDigitalDoPc
    {
        /// <summary>
        /// A impressão digital guardada em memória depois da primeira leitura.
        /// </summary>
        private static string _hash;
        /// <summary>SHA-256 (64 caracteres hexadecimais em minúsculas) deste computador. Calculado uma vez e guardado em memória.</summary>
        public static string Hash
        {
            get
            {
                // There is no lock. Two first calls at the same time may both compute, but they
                // get the same value, so either write is fine.
                if (_hash == null)
                {
                    _hash = Calcular(LerMachineGuid(), LerSerieDoVolumeDoSistema());
                }
                return _hash;
            }
        }

        /// <summary>O nome do computador, como o Windows informa; <c>null</c> se não der para ler.</summary>
        public static string NomeDoPc
        {
            get
            {
                try
                {
                    return System.Environment.MachineName;
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// A conta da impressão digital a partir dos dois números lidos (a parte que não depende do Windows, para ser
        /// testada). O texto misturado é <c>JalraRel|&lt;machineGuid&gt;|&lt;serie&gt;</c>, com o guid em minúsculas e a
        /// série em maiúsculas, ambos sem espaços nas pontas.
        /// </summary>
        public static string Calcular(string machineGuid, string serieDoVolume)
        {
            // Trimming and fixing the case mean small formatting differences in the values read
            // still give the same fingerprint. Any change to this text or its order changes every
            // computer's hash and stops existing licences from matching.
            string texto = "JalraRel|" + (machineGuid ?? string.Empty).Trim().ToLowerInvariant()
                         + "|" + (serieDoVolume ?? string.Empty).Trim().ToUpperInvariant();

            // If both reads fail, the hash is of the fixed prefix with two empty parts. Every such
            // computer then gets the same fingerprint.
            using (SHA256 sha = SHA256.Create())
            {
                byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(texto));
                var saida = new StringBuilder(64);
                foreach (byte b in bytes)
                {
                    // "x2" gives two lowercase hex digits per byte, so 32 bytes always become 64
                    // characters. Example: the byte 0x0A becomes "0a".
                    saida.Append(b.ToString("x2"));
                }
                return saida.ToString();
            }
        }

        /// <summary>Lê o <c>MachineGuid</c> da visão de 64 bits do registro. Se nada der, vazio.</summary>
        private static string LerMachineGuid()
        {
            try
            {
                // The 64-bit view is asked for explicitly. A 32-bit host process would otherwise
                // be redirected to a different registry view and could read a different value.
                using (RegistryKey raiz = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey chave = raiz.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    return chave?.GetValue("MachineGuid") as string ?? string.Empty;
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>O número de série do volume do sistema, em 8 dígitos hexadecimais. Se não der, vazio.</summary>
        private static string LerSerieDoVolumeDoSistema()
        {
            try
            {
                string raiz = System.IO.Path.GetPathRoot(Environment.SystemDirectory);
                if (string.IsNullOrEmpty(raiz))
                {
                    // Used only if the root cannot be worked out from the system directory.
                    raiz = "C:\\";
                }

                uint serie;
                // Only the serial number is needed, so the name buffers are null with a size of 0.
                if (GetVolumeInformation(raiz, null, 0, out serie, out _, out _, null, 0))
                {
                    // "X8" pads to eight uppercase digits. Example: 0x1A2B becomes "00001A2B", so
                    // the text fed to Calcular keeps a fixed shape.
                    return serie.ToString("X8");
                }
            }
            catch (Exception)
            {
            }

            return string.Empty;
        }

        /// <summary>Lê as informações do volume, entre elas o número de série.</summary>
        [DllImport("kernel32.dll", EntryPoint = "GetVolumeInformation", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetVolumeInformation(
            string rootPathName,
            StringBuilder volumeNameBuffer,
            int volumeNameSize,
            out uint volumeSerialNumber,
            out uint maximumComponentLength,
            out uint fileSystemFlags,
            StringBuilder fileSystemNameBuffer,
            int nFileSystemNameSize);
    }
}
