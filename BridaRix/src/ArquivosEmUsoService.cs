using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Text;
using BridaRix.Application.Interfaces;
using BridaRix.Domain.Projetos;

namespace BridaRix
{
    /// <summary>
    /// Sinal de presença do arquivo, em disco ao lado dele.
    ///
    /// Cada pessoa com o arquivo aberto deixa um arquivo irmão:
    /// <c>.ArquivoAtivo.pmi.NOMEDAMAQUINA.emuso</c>. Ele não tranca nada — é apenas aviso, e quem
    /// chega vendo ele sabe: "fulano está com este arquivo aberto desde cedo". Quem fecha remove o seu.
    /// O sinal é refeito de minuto em minuto enquanto o arquivo está aberto; um que ficou sem renovação há
    /// mais de cinco minutos é de quem caiu no meio do caminho: é ignorado e apagado.
    /// </summary>
    public class ArquivosEmUsoService : IArquivosEmUsoService
    {
        private const string Extensao = ".emuso";

        public static readonly TimeSpan IntervaloDeRenovacao = TimeSpan.FromMinutes(1);

        public static readonly TimeSpan ValidadeDoSinal = TimeSpan.FromMinutes(5);

        private readonly string _usuario = Environment.UserName;

        private readonly string _computador = Environment.MachineName;

        // Lembrança do "desde" de cada arquivo aberto: assim a renovação do sinal não faz o
        // horário voltar para o instante da renovação; ele é o de quando abri de fato.
        private readonly Dictionary<string, string> _desde =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public void MarcarEmUso(string arquivo)
        {
            string caminho = CaminhoDoMeuSinal(arquivo);

            string desde;
            // The time comes from the first mark in this session, so "desde" shows when the file
            // was opened, not the last renewal.
            if (!_desde.TryGetValue(arquivo, out desde))
            {
                desde = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                _desde[arquivo] = desde;
            }

            var marca = new MarcaDeUso { Usuario = _usuario, Computador = _computador, Desde = desde };
            byte[] conteudo = Utf8SemBom.GetBytes(new JavaScriptSerializer().Serialize(marca));

            // Checked before writing, because once the stream opens, the file always exists.
            bool era_novo = !File.Exists(caminho);

            // Não apaga e recria: reabre o mesmo arquivo e troca o conteúdo, deixando que outros
            // o leiam ou apaguem enquanto isso.
            using (var sre = new FileStream(caminho, FileMode.OpenOrCreate, FileAccess.Write,
                                            FileShare.ReadWrite | FileShare.Delete))
            {
                // The old content is cut first so that shorter JSON leaves no trailing bytes.
                sre.SetLength(0);
                sre.Write(conteudo, 0, conteudo.Length);
            }

            // Renova a mesma data mesmo quando o conteúdo é igual: é ela que avisa que o dono ainda está lá.
            File.SetLastWriteTimeUtc(caminho, DateTime.UtcNow);

            // Oculto, o sinal não aparece na pasta entre os modelos. O atributo vai só na criação.
            if (era_novo)
            {
                try { File.SetAttributes(caminho, File.GetAttributes(caminho) | FileAttributes.Hidden); }
                catch { /* sem o atributo, o sinal apenas fica visível */ }
            }
        }

        public void DesmarcarEmUso(string arquivo)
        {
            _desde.Remove(arquivo);

            string caminho = CaminhoDoMeuSinal(arquivo);
            if (File.Exists(caminho)) File.Delete(caminho);
        }

        public IList<MarcaDeUso> ObterOutrosUsuarios(string arquivo)
        {
            var lista = new List<MarcaDeUso>();

            try
            {
                string pasta = Path.GetDirectoryName(arquivo);
                if (string.IsNullOrEmpty(pasta) || !Directory.Exists(pasta)) return lista;

                string meu = CaminhoDoMeuSinal(arquivo);
                // Matches every user's and machine's sign for this file; the wildcard covers the
                // machine and user parts.
                string padrao = "." + Path.GetFileName(arquivo) + ".*.emuso";

                foreach (string sinal in Directory.EnumerateFiles(pasta, padrao))
                {
                    if (string.Equals(sinal, meu, StringComparison.OrdinalIgnoreCase)) continue;

                    // A sign not renewed within five minutes, five missed renewals, counts as
                    // abandoned and is deleted.
                    if (DateTime.UtcNow - File.GetLastWriteTimeUtc(sinal) > ValidadeDoSinal)
                    {
                        // Quem caiu no meio do caminho não voltou para remover o próprio sinal.
                        try { File.Delete(sinal); } catch { }
                        continue;
                    }

                    MarcaDeUso marca = null;
                    try
                    {
                        marca = new JavaScriptSerializer()
                            .Deserialize<MarcaDeUso>(File.ReadAllText(sinal, Encoding.UTF8));
                    }
                    catch { /* sinal ilegível: aparece com "?", sem nome */ }

                    // A sign that exists but cannot be read still counts as one user, shown as
                    // "?".
                    lista.Add(marca ?? new MarcaDeUso { Usuario = "?", Computador = "?", Desde = "?" });
                }
            }
            catch
            {
                // Consultar a lista de sinais é uma conveniência, nunca um impeditivo: se a
                // enumeração falha, vale a ausência de aviso.
            }

            return lista;
        }

        private string CaminhoDoMeuSinal(string arquivo)
        {
            string pasta = Path.GetDirectoryName(arquivo) ?? "";
            // The sign name holds the cleaned machine and user, e.g. ".Modelo.pmi.PC01.ana.emuso".
            string nome = "." + Path.GetFileName(arquivo) + "." + Limpo(_computador) + "." + Limpo(_usuario) + Extensao;
            return Path.Combine(pasta, nome);
        }

        private static string Limpo(string texto)
        {
            char[] invalidos = Path.GetInvalidFileNameChars();
            // Dots are replaced too, so a name cannot add extra dot-separated parts; a null
            // becomes "x".
            return new string((texto ?? "x").Select(c => invalidos.Contains(c) || c == '.' ? '-' : c).ToArray());
        }

        private static readonly Encoding Utf8SemBom = new UTF8Encoding(false);
    }
}
