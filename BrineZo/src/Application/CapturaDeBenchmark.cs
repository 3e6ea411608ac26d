using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

using BrineZo.Domain;

namespace BrineZo.Application
{
    /// <summary>
    /// Grava casos reais de encaixe em JSON, para uma bateria de benchmark medi-los depois.
    ///
    /// A captura fica ligada enquanto a pasta existir; sem ela nada é gravado. Uma falha na
    /// gravação volta como texto e nunca impede o encaixe.
    /// </summary>
    public static class CapturaDeBenchmark
    {
        /// <summary>Onde ficam os casos no computador de quem liga a captura.</summary>
        public static string Pasta => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "IS Studio", "Benchmark");

        /// <summary>
        /// Se a captura está ligada, isto é, se a pasta existe.
        /// </summary>
        public static bool Ativa
        {
            get
            {
                // An unreadable path counts as capture turned off rather than throwing into the
                // nesting.
                try { return Directory.Exists(Pasta); }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Grava o caso na pasta de benchmarks, para a bateria de testes medi-lo depois.
        /// Devolve nulo se gravou e o motivo se não — a pasta pode simplesmente não estar
        /// disponível, e isso nunca pode impedir o encaixe de sair.
        /// </summary>
        public static string? Gravar(CasoDeBenchmark caso)
        {
            // Empty cases are refused with a reason instead of writing a file.
            if (caso == null || caso.QuantidadeDePecas == 0) return "caso vazio";
            try
            {
                // Tipo, momento e nome: a ordem por nome agrupa os casos por tipo e por hora.
                string nome = $"{caso.Tipo}_{DateTime.Now:yyyyMMdd-HHmmss-fff}_{Limpar(caso.Nome)}";
                // The name is cut to 150 characters so the full path stays within path-length
                // limits. The type and timestamp prefix survive the cut.
                if (nome.Length > 150) nome = nome.Substring(0, 150);
                string arquivo = Path.Combine(Pasta, nome + ".json");

                string texto = Serializador().Serialize(caso);

                // Escreve num .tmp e renomeia no fim: quem lê a pasta nunca pega um caso pela metade.
                string temporario = arquivo + ".tmp";
                // UTF-8 is written without a BOM.
                File.WriteAllText(temporario, texto, new UTF8Encoding(false));
                // File.Move fails when the target exists in this framework, so an existing file
                // with the same name is deleted first.
                if (File.Exists(arquivo)) File.Delete(arquivo);
                File.Move(temporario, arquivo);
                return null;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException
                                              || e is ArgumentException || e is InvalidOperationException)
            {
                return e.Message;
            }
        }

        /// <summary>Lê um caso já salvo, para a bateria de testes rodar o que foi gravado de verdade.</summary>
        public static CasoDeBenchmark Ler(string arquivo)
        {
            string texto = File.ReadAllText(arquivo, Encoding.UTF8);
            var caso = Serializador().Deserialize<CasoDeBenchmark>(texto);
            if (caso == null) throw new InvalidDataException("Arquivo vazio.");
            // Only versions up to 1 are readable. A newer file is refused rather than read
            // partially.
            if (caso.Versao > 1)
                throw new InvalidDataException($"Caso da versão {caso.Versao} - atualize o benchmark.");
            return caso;
        }

        public static List<string> ListarCasos(string? pasta)
        {
            if (string.IsNullOrWhiteSpace(pasta) || !Directory.Exists(pasta)) return new List<string>();
            // Sorting by name groups the files by type and then by time, because of the name
            // prefix.
            return Directory.GetFiles(pasta, "*.json").OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
        }

        // -------------------- serialização --------------------

        // Sem limite prático de tamanho, para casos grandes.
        private static JavaScriptSerializer Serializador() => new JavaScriptSerializer
        {
            MaxJsonLength = int.MaxValue,
            RecursionLimit = 256
        };

        private static string Limpar(string texto)
        {
            var invalidos = new HashSet<char>(Path.GetInvalidFileNameChars()) { ' ', '·' };
            // A null name becomes "caso". Spaces and '·' count as invalid, as do path characters.
            string limpo = new string((texto ?? "caso").Select(c => invalidos.Contains(c) ? '-' : c).ToArray());
            // Junta traços seguidos e tira os das pontas.
            while (limpo.Contains("--")) limpo = limpo.Replace("--", "-");
            return limpo.Trim('-');
        }
    }
}
