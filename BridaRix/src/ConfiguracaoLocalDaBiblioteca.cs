/*
 * Stores, per computer, the path of a shared working directory in a local JSON file under the
 * assets folder, and manages the shared _IS\config.json inside that directory. ObterCaminho reads
 * the local file, and every other method finds the working directory through it; ExigirCaminho
 * turns a missing path into an exception. InicializarEstrutura creates the folders, a default
 * config.json and a structure version file, and VerificarSituacao reports Pronto once both
 * config.json and Projetos exist. Reading the shared config returns its last-write time, and
 * saving compares that time before writing through GravacaoSeguraDeArquivo, which writes a sibling
 * temporary file and swaps it in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Web.Script.Serialization;
using BridaRix.Domain.Projetos;
using BridaRix.Application;
using BridaRix.Application.Interfaces;
namespace BridaRix
{
    public class DiretorioDeTrabalhoService: IDiretorioDeTrabalhoService
    {

        // Nome do arquivo de configuração LOCAL (preferência deste computador)
        private const string NomeArquivoLocal = "configuracoes_projetos_local.json";

        // Caminho do arquivo local usado para salvar a preferência de biblioteca do usuário
        private static string CaminhoArquivoLocal
        {
            // Recomputed on every access, so it follows the current value of
            // Constants.ResolvedAssetsPath.
            get
            {
                // Sempre dentro da pasta raiz dos assets do aplicativo/plugin
                return Path.Combine(Constants.ResolvedAssetsPath, NomeArquivoLocal);
            }
        }

        /// <summary>
        /// A missing file, an unreadable file, bad JSON and a blank path all yield null, so callers
        /// see each of these as "not configured".
        /// </summary>
        public string ObterCaminho()
        {
            try
            {
                if (!File.Exists(CaminhoArquivoLocal))
                    return null;

                var json = File.ReadAllText(CaminhoArquivoLocal, Encoding.UTF8);
                var serializer = new JavaScriptSerializer();
                var config = serializer.Deserialize<ConfiguracaoLocalDeProjetosModel>(json);

                var caminho = config?.CaminhoDoDiretorioDeTrabalho;
                return string.IsNullOrWhiteSpace(caminho) ? null : caminho;
            }
            catch (Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// No existence check is made; null or blank input is saved as null, which ObterCaminho
        /// then reports as not configured. Write errors propagate, unlike in ObterCaminho.
        /// </summary>
        public void DefinirCaminho(string caminho)
        {
            var caminhoNormalizado = NormalizarCaminho(caminho);

            var config = new ConfiguracaoLocalDeProjetosModel
            {
                CaminhoDoDiretorioDeTrabalho = caminhoNormalizado
            };


            var json = new JavaScriptSerializer().Serialize(config);
            File.WriteAllText(CaminhoArquivoLocal, json, Encoding.UTF8);
        }
        /// <summary>
        /// Trims whitespace and trailing separators unless the path is only its root: "C:\Dados\ "
        /// becomes "C:\Dados", but "C:\" (length 3, root length 3) stays "C:\" instead of turning
        /// into the drive-relative "C:".
        /// </summary>
        private static string NormalizarCaminho(string caminho)
        {
            if (string.IsNullOrWhiteSpace(caminho)) return null;

            var c = caminho.Trim();
            var raiz = Path.GetPathRoot(c);
            if (c.Length > (raiz?.Length ?? 0))
                c = c.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return c;
        }

        /// <summary>
        /// States are checked in order: no configured path, then an unreachable folder, then
        /// missing structure.
        /// </summary>
        public SituacaoDoDiretorioDeTrabalho VerificarSituacao()
        {
            var caminho = ObterCaminho();
            if (caminho == null) return SituacaoDoDiretorioDeTrabalho.NaoConfigurado;

            try
            {
                if (!Directory.Exists(caminho))
                    return SituacaoDoDiretorioDeTrabalho.Inacessivel;

                var temConfig = File.Exists(CaminhoDoArquivoDeConfiguracao(caminho));
                var temProjetos = Directory.Exists(Path.Combine(caminho, "Projetos"));
                // Ready only when both _IS\config.json and the Projetos folder exist; a reachable
                // folder missing either is NaoInicializado.
                return (temConfig && temProjetos) ? SituacaoDoDiretorioDeTrabalho.Pronto : SituacaoDoDiretorioDeTrabalho.NaoInicializado;
            }
            catch (Exception)
            {
                // Exceptions such as access denial while probing are reported as Inacessivel
                // rather than thrown.
                return SituacaoDoDiretorioDeTrabalho.Inacessivel;
            }
        }

        public string ObterPastaDeProjetos()
        {
            var caminho = ObterCaminho();
            return caminho == null ? null : Path.Combine(caminho, "Projetos");
        }

        /// <summary>
        /// Safe to rerun: folders are created only if absent, and an existing config.json or
        /// version file is left untouched. It throws InvalidOperationException when no path is
        /// configured, and it never creates the root folder itself.
        /// </summary>
        public void InicializarEstrutura()
        {
            var caminho = ExigirCaminho();
            if (!Directory.Exists(caminho))
                throw new DirectoryNotFoundException("O diretório de trabalho não está acessível:\n" + caminho);

            var pastaDeControle = Path.Combine(caminho, "_IS");
            Directory.CreateDirectory(pastaDeControle);
            Directory.CreateDirectory(Path.Combine(caminho, "Projetos"));

            // config.json só é criado se não existir
            var arquivoDeConfig = CaminhoDoArquivoDeConfiguracao(caminho);
            if (!File.Exists(arquivoDeConfig))
            {
                var novaConfig = new ConfiguracaoCompartilhadaDeProjetosModel();
                CarimbarAutor(novaConfig);
                GravacaoSeguraDeArquivo.GravarTexto(arquivoDeConfig, new JavaScriptSerializer().Serialize(novaConfig));
            }

            // Falls back to a PastasDaProducao built from the root with a null second argument
            // when DoCaminho yields null.
            var pastas = PastasDaProducao.DoCaminho(caminho) ?? new PastasDaProducao(caminho, null);
            pastas.GarantirEstrutura();

            // versão da estrutura (em caso de migração futura)
            var versaoEstrutura = Path.Combine(pastaDeControle, "versao-estrutura.txt");
            // Stores the structure version "2" only on first initialization.
            if (!File.Exists(versaoEstrutura))
                GravacaoSeguraDeArquivo.GravarTexto(versaoEstrutura, 2.ToString());
        }

        /// <summary>
        /// Any read or parse failure, including a file holding JSON null, is rethrown as
        /// InvalidOperationException carrying the path and the inner message.
        /// </summary>
        public ConfiguracaoCompartilhadaDeProjetosModel ObterConfiguracaoCompartilhada(out DateTime carimbo)
        {
            var arquivoDeConfig = CaminhoDoArquivoDeConfiguracao(ExigirCaminho());
            if (!File.Exists(arquivoDeConfig))
                throw new InvalidOperationException(
                    "O diretório de trabalho ainda não foi inicializado (falta _IS\\config.json).");

            // The timestamp is taken before reading. If another write lands between the two, the
            // later save reports a conflict instead of overwriting.
            carimbo = File.GetLastWriteTimeUtc(arquivoDeConfig);
            try
            {
                var json = File.ReadAllText(arquivoDeConfig, Encoding.UTF8);
                var config = new JavaScriptSerializer().Deserialize<ConfiguracaoCompartilhadaDeProjetosModel>(json);
                if (config == null) throw new InvalidDataException("arquivo vazio");
                Normalizar(config);
                return config;
            }
            catch (Exception erro)
            {
                throw new InvalidOperationException(
                    "Não foi possível ler a configuração compartilhada:\n" + arquivoDeConfig + "\n\n" + erro.Message, erro);
            }
        }

        /// <summary>
        /// Returns the file's new last-write time, which the caller passes back as carimboDaLeitura
        /// on its next save. When forcar is true, the check is skipped. If the file no longer
        /// exists, there is no conflict.
        /// </summary>
        public DateTime SalvarConfiguracaoCompartilhada(ConfiguracaoCompartilhadaDeProjetosModel config, DateTime carimboDaLeitura, bool forcar)
        {
            if (config == null) throw new ArgumentNullException("config");
            var arquivoDeConfig = CaminhoDoArquivoDeConfiguracao(ExigirCaminho());

            // trava otimista: se outra pessoa alterou o config.json depois da leitura deste formulário, não sobrescreve em silêncio
            if (!forcar && File.Exists(arquivoDeConfig) && File.GetLastWriteTimeUtc(arquivoDeConfig) != carimboDaLeitura)
            {
                // The author and time of the competing change are read best-effort, only to fill
                // the exception.
                string autor = null;
                string em = null;
                try
                {
                    var atual = new JavaScriptSerializer().Deserialize<ConfiguracaoCompartilhadaDeProjetosModel>(
                        File.ReadAllText(arquivoDeConfig, Encoding.UTF8));
                    autor = atual?.AlteradoPor;
                    em = atual?.AlteradoEm;
                }
                catch { /* conflito já é o suficiente; não importa se não deu pra ler os dados de quem mexeu */ }

                throw new ConflitoDeGravacaoException(autor, em);
            }

            // Normalizar, the version and the author stamp all modify the caller's object in
            // place, so after saving it matches what was written.
            Normalizar(config);
            config.VersaoConfig = 1;
            CarimbarAutor(config);

            GravacaoSeguraDeArquivo.GravarTexto(arquivoDeConfig, new JavaScriptSerializer().Serialize(config));
            return File.GetLastWriteTimeUtc(arquivoDeConfig);
        }

        private string ExigirCaminho()
        {
            var caminho = ObterCaminho();
            if (caminho == null)
                throw new InvalidOperationException("Nenhum diretório de trabalho configurado neste computador.");
            return caminho;
        }

        private static string CaminhoDoArquivoDeConfiguracao(string raiz)
        {
            return Path.Combine(raiz, "_IS", "config.json");
        }

        /// <summary>
        /// Stamps the OS user name and the local time as text, for example "2024-01-31 14:05:00".
        /// </summary>
        private static void CarimbarAutor(ConfiguracaoCompartilhadaDeProjetosModel config)
        {
            config.AlteradoPor = Environment.UserName;
            config.AlteradoEm = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        }

        /// <summary>
        /// Order matters: Subpastas is cleaned before the four designations are resolved against
        /// it. A designation such as "cortes" with Subpastas ["Cortes"] becomes "Cortes", and one
        /// that matches nothing becomes null.
        /// </summary>
        private static void Normalizar(ConfiguracaoCompartilhadaDeProjetosModel config)
        {
            config.Subpastas = Limpar(config.Subpastas);
            config.Status = Limpar(config.Status);
            if (config.Status.Count == 0) config.Status = ConfiguracaoCompartilhadaDeProjetosModel.StatusPadrao();

            // a designação precisa apontar para uma subpasta de verdade: sempre relê a partir da verdade atual
            config.SubpastaDeModelagem = ResolverDesignada(config.SubpastaDeModelagem, config.Subpastas);
            config.SubpastaDeCortes = ResolverDesignada(config.SubpastaDeCortes, config.Subpastas);
            config.SubpastaDeMapas = ResolverDesignada(config.SubpastaDeMapas, config.Subpastas);
            config.SubpastaDeRelatorios = ResolverDesignada(config.SubpastaDeRelatorios, config.Subpastas);

            // Regra do desenho principal: aceita só marcadores reconhecidos; caso contrário, cai no padrão.
            string ignorado;
            // If ValidarRegra rejects the rule, the default is applied, and the result is then
            // trimmed.
            if (!DesenhoPrincipal.ValidarRegra(config.RegraDoDesenhoPrincipal, out ignorado))
                config.RegraDoDesenhoPrincipal = "{Modelo}_EscalaPreparada";
            config.RegraDoDesenhoPrincipal = config.RegraDoDesenhoPrincipal.Trim();

            if (config.Producao == null) config.Producao = new ConfiguracaoDaProducao();
            config.Producao.Normalizar();

            // Limiares: nunca guarda valor inválido.
            var padraoLimiares = new ConfiguracaoCompartilhadaDeProjetosModel();
            if (config.LarguraPadraoDoMaterialMm <= 0) config.LarguraPadraoDoMaterialMm = padraoLimiares.LarguraPadraoDoMaterialMm;
            if (config.LimiteDePlacaMm <= 0) config.LimiteDePlacaMm = padraoLimiares.LimiteDePlacaMm;
            if (config.ToleranciaDeConsumoPercentual < 0) config.ToleranciaDeConsumoPercentual = padraoLimiares.ToleranciaDeConsumoPercentual;
            if (config.AncoragemMm < 0 || double.IsNaN(config.AncoragemMm)) config.AncoragemMm = padraoLimiares.AncoragemMm;
        }

        // compara o nome da pasta sem diferenciar maiúsculas
        private static string ResolverDesignada(string designada, List<string> subpastas)
        {
            if (string.IsNullOrWhiteSpace(designada)) return null;
            // Returns the list's own entry, keeping its casing, or null when nothing matches.
            return subpastas.FirstOrDefault(s => string.Equals(s, designada.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        private static List<string> Limpar(List<string> lista)
        {
            if (lista == null) return new List<string>();
            // Drops blank entries, trims the rest and removes case-insensitive duplicates, keeping
            // the first: [" A", "a", "", "B"] becomes ["A", "B"].
            return lista.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
    }

    // Gravação segura: escreve o conteúdo num arquivo temporário irmão e depois o move ou troca
    // pelo arquivo de destino; se a troca falhar, copia o temporário por cima do destino.
    internal static class GravacaoSeguraDeArquivo
    {
        /// <summary>
        /// Shared files are written without a byte order mark.
        /// </summary>
        private static readonly System.Text.Encoding Utf8SemBom = new System.Text.UTF8Encoding(false);

        /// <summary>
        /// Throws ArgumentException when the path has no directory part. The dot-prefixed,
        /// GUID-named temporary file keeps concurrent writers from colliding.
        /// </summary>
        public static void GravarTexto(string caminho, string conteudo)
        {
            var pasta = Path.GetDirectoryName(caminho);
            if (string.IsNullOrEmpty(pasta)) throw new ArgumentException("Caminho de arquivo inválido: " + caminho, "caminho");
            Directory.CreateDirectory(pasta);

            // arquivo temporário na mesma pasta garante atomicidade de File.Move/Replace (rename no mesmo sistema de arquivos)
            var temp = Path.Combine(pasta, "." + Path.GetFileName(caminho) + "." + Guid.NewGuid().ToString("N") + ".tmp");
            File.WriteAllText(temp, conteudo ?? string.Empty, Utf8SemBom);

            try
            {
                // File.Move fails when the destination exists, hence this check. If a file appears
                // in between, Move throws and the finally block removes the temporary file.
                if (!File.Exists(caminho))
                {
                    File.Move(temp, caminho);
                    return;
                }

                try
                {
                    // With a null backup path, the destination's contents are swapped for the
                    // temporary file's.
                    File.Replace(temp, caminho, null);
                }
                catch (IOException)
                {
                    // compartilhamentos de rede podem recusar Replace;
                    // cópia best-effort + exclusão do temporário mantém o arquivo antigo vivo se falhar
                    File.Copy(temp, caminho, true);
                    File.Delete(temp);
                }
                catch (PlatformNotSupportedException)
                {
                    File.Copy(temp, caminho, true);
                    // The same copy fallback is used when Replace is unsupported. Unlike Replace,
                    // this copy is not atomic.
                    File.Delete(temp);
                }
            }
            finally
            {
                // nunca deixa temporário órfão para trás
                try { if (File.Exists(temp)) File.Delete(temp); } catch { }
            }
        }
    }
}
