using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using BridaRix.Application.Interfaces;
using BridaRix.Domain.Consumo;
using BridaRix.Domain.Projetos;

namespace BridaRix.Application
{
    /// <summary>
    /// Quem escreve o arquivo e quem o recolhe têm que olhar para a pasta do mesmo jeito
    /// </summary>
    public class PastasDaProducao
    {
        public const string SubpastaLaser = "Laser";
        public const string SubpastaMesa = "Mesa";

        private readonly string _diretorioDeTrabalho;

        public ConfiguracaoDaProducao Configuracao { get; }

        public PastasDaProducao(string diretorioDeTrabalho, ConfiguracaoDaProducao configuracao = null)
        {
            // An empty path is rejected up front, so Raiz and every derived path always have a
            // base.
            if (string.IsNullOrWhiteSpace(diretorioDeTrabalho)) throw new ArgumentException("Diretório de trabalho não configurado.");
            _diretorioDeTrabalho = diretorioDeTrabalho;
            // The configuration is copied before normalizing, so the caller's instance is never
            // changed.
            Configuracao = (configuracao ?? new ConfiguracaoDaProducao()).Copia();
            Configuracao.Normalizar();
        }

        /// <summary>A do trabalho que está aberto, já com a configuração gravada nele.</summary>
        public static PastasDaProducao Do(IDiretorioDeTrabalhoService diretorio)
        {
            // Any failure, including a null service, becomes a null result instead of an
            // exception, so callers must check for null.
            try { return DoCaminho(diretorio?.ObterCaminho()); }
            catch (Exception) { return null; }
        }

        public static PastasDaProducao DoCaminho(string diretorioDeTrabalho)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(diretorioDeTrabalho) || !Directory.Exists(diretorioDeTrabalho)) return null;
                return new PastasDaProducao(diretorioDeTrabalho, LerConfiguracao(diretorioDeTrabalho));
            }
            catch (Exception) { return null; }
        }

        private static ConfiguracaoDaProducao LerConfiguracao(string diretorioDeTrabalho)
        {
            try
            {
                // Configuration is read from _IS\config.json under the working directory. If the
                // file is missing or unreadable, the result is null and defaults are used.
                string arquivo = Path.Combine(diretorioDeTrabalho, "_IS", "config.json");
                if (!File.Exists(arquivo)) return null;
                var comp = new JavaScriptSerializer()
                    .Deserialize<ConfiguracaoCompartilhadaDeProjetosModel>(File.ReadAllText(arquivo, System.Text.Encoding.UTF8));
                return comp?.Producao;
            }
            catch (Exception) { return null; }
        }

        /// <summary>A pasta onde tudo isto mora - a da configuração, relativa ao trabalho ou, se vier uma pasta inteira, ela.</summary>
        public string Raiz => Path.Combine(_diretorioDeTrabalho, Configuracao.Raiz);

        public string Caminho(FuncaoDaProducao funcao) => Resolver(Raiz, funcao.Ler(Configuracao));
        /// <summary>
        /// An unknown key makes First throw InvalidOperationException.
        /// </summary>
        public string Caminho(string chave) => Caminho(ConfiguracaoDaProducao.Funcoes().First(f => f.Chave == chave));

        /// <summary>
        /// Se o caminho registrado não existe aqui, procura o mesmo trecho final sob a raiz ou o diretório de trabalho local.
        /// </summary>
        public string Relocalizar(string caminho)
        {
            // A path that exists is returned unchanged, as is one that can't be relocated, so this
            // never returns null for non-null input.
            if (string.IsNullOrWhiteSpace(caminho) || File.Exists(caminho) || Directory.Exists(caminho)) return caminho;
            // The root is tried before the working directory, so a match under the root wins.
            foreach (string baseLocal in new[] { Raiz, _diretorioDeTrabalho })
            {
                string candidato = TrocarBase(caminho, baseLocal);
                if (candidato != null && (File.Exists(candidato) || Directory.Exists(candidato))) return candidato;
            }
            return caminho;
        }

        /// <summary>
        /// Troca a parte inicial do caminho registrado, até a pasta com o nome da base, pela base local.
        /// </summary>
        public static string TrocarBase(string caminho, string baseLocal)
        {
            if (string.IsNullOrWhiteSpace(caminho) || string.IsNullOrWhiteSpace(baseLocal)) return null;
            string nomeBase = Path.GetFileName(baseLocal.TrimEnd('\\', '/'));
            if (string.IsNullOrEmpty(nomeBase)) return null;

            // Barras normalizadas, para comparar caminhos escritos com uma ou outra.
            string normalizado = caminho.Replace('/', '\\').Replace('\\', Path.DirectorySeparatorChar);
            // The base name must appear as a whole folder between separators. For base D:\Trab,
            // the path X:\a\Trab\Mapas\m.json gives D:\Trab\Mapas\m.json. Only the first
            // occurrence is used.
            int ponto = normalizado.IndexOf(Path.DirectorySeparatorChar + nomeBase + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
            if (ponto < 0) return null;

            // The + 2 skips the two separators around the folder name.
            string resto = normalizado.Substring(ponto + nomeBase.Length + 2);
            // A path that ends at the base folder itself gives null, so the base is never returned
            // as a match.
            return resto.Length == 0 ? null : Path.Combine(baseLocal, resto);
        }

        public static string Resolver(string raiz, string valor) =>
            Path.IsPathRooted(valor ?? "") ? valor : Path.Combine(raiz, valor ?? "");

        /// <summary>Os caminhos de todas as funções, por chave.</summary>
        public Dictionary<string, string> Caminhos()
        {
            // ToDictionary throws if two functions share a key.
            return ConfiguracaoDaProducao.Funcoes().ToDictionary(f => f.Chave, f => Caminho(f));
        }

        // ── Conveniências para o trabalho comum do plugin ───────────────────────
        public string CaminhoMapasPendentes => Caminho("MapasPendentes");
        public string CaminhoMapasCortados => Caminho("MapasCortados");
        public string CaminhoCortesLaser => Caminho("CortesLaser");
        public string CaminhoCortesMesa => Caminho("CortesMesa");
        public string CaminhoCortesCortados => Caminho("CortesCortados");

        /// <summary>
        /// O trecho da pasta de cortados que agrupa um mapa que terminou de cortar em tal data - nunca pela de hoje: o que chega do chão pode ser da semana passada
        /// </summary>
        public string Periodo(DateTime quando)
        {
            switch (Configuracao.CortadosPor)
            {
                // Anything other than "Ano" or "Nenhum", including null, groups by month, for
                // example 2024-03.
                case "Ano": return quando.ToString("yyyy");
                case "Nenhum": return null;
                default: return quando.ToString("yyyy-MM");
            }
        }

        /// <summary>Todo compilado por mapa, incluído o que já foi cortado e está guardado por período.</summary>
        public IEnumerable<string> ArquivosDeMapa(string padrao = "Mapa-*.json")
        {
            // The cut-maps folder may sit inside the pending folder or be the same folder, so each
            // file is kept once by its full path.
            var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var encontrados = new List<string>();
            if (Directory.Exists(CaminhoMapasPendentes))
                encontrados.AddRange(Directory.EnumerateFiles(CaminhoMapasPendentes, padrao, SearchOption.TopDirectoryOnly));
            if (Directory.Exists(CaminhoMapasCortados))
                encontrados.AddRange(Directory.EnumerateFiles(CaminhoMapasCortados, padrao, SearchOption.AllDirectories));
            return encontrados.Where(a => vistos.Add(Path.GetFullPath(a))).ToList();
        }

        /// <summary>As pastas já criadas e com o caminho final.</summary>
        public string MapasPendentes => Garantir(CaminhoMapasPendentes);
        public string MapasCortados => Garantir(CaminhoMapasCortados);
        public string CortesPendentesLaser => Garantir(CaminhoCortesLaser);
        public string CortesPendentesMesa => Garantir(CaminhoCortesMesa);
        public string CortesCortados => Garantir(CaminhoCortesCortados);
        public string RelatoriosPdf => Garantir(Caminho("RelatoriosPdf"));
        public string RelatoriosWord => Garantir(Caminho("RelatoriosWord"));
        public string RelatoriosExcel => Garantir(Caminho("RelatoriosExcel"));
        public string EntradaDoPcp => Garantir(Caminho("EntradaPcp"));
        public string DoSistema => Garantir(Caminho("Sistema"));

        /// <summary>A pasta de cortados com o período da data, quando a configuração agrupa por período.</summary>
        public string CaminhoMapasCortadosEm(DateTime quando) => ComPeriodo(CaminhoMapasCortados, quando);
        public string CaminhoCortesCortadosEm(DateTime quando) => ComPeriodo(CaminhoCortesCortados, quando);

        private string ComPeriodo(string pasta, DateTime quando)
        {
            string periodo = Periodo(quando);
            // A null period, from the setting "Nenhum", leaves the folder flat with no subfolder.
            return periodo == null ? pasta : Path.Combine(pasta, periodo);
        }

        /// <summary>Para onde vai o que é cortado naquela máquina.</summary>
        public string CortesPendentesDaMaquina(string maquina) => EhMesa(maquina) ? CortesPendentesMesa : CortesPendentesLaser;
        public string CaminhoCortesPendentesDaMaquina(string maquina) => EhMesa(maquina) ? CaminhoCortesMesa : CaminhoCortesLaser;

        /// <summary>A pasta de pendentes da máquina do arquivo de corte.</summary>
        public string CaminhoCortesPendentesDo(ArquivoDeCorteGerado arquivo) => CaminhoCortesPendentesDaMaquina(MaquinasDeCorte.Do(arquivo));

        /// <summary>A subpasta da máquina do arquivo de corte.</summary>
        public static string SubpastaDo(ArquivoDeCorteGerado arquivo) => EhMesa(MaquinasDeCorte.Do(arquivo)) ? SubpastaMesa : SubpastaLaser;

        /// <summary>Duas pastas, só, entre as máquinas: a mesa de corte é a única que tem a sua.</summary>
        private static bool EhMesa(string maquina) => MaquinasDeCorte.Normalizar(maquina) == SubpastaMesa;

        /// <summary>
        /// A pasta que reúne os cortes pendentes: a comum, se laser e mesa usam a mesma; a de cima, se as duas são irmãs; senão a do laser.
        /// </summary>
        public string CortesPendentes
        {
            get
            {
                // Trailing separators are removed so that GetDirectoryName returns the parent and
                // not the same folder.
                string laser = CaminhoCortesLaser.TrimEnd('\\', '/');
                string mesa = CaminhoCortesMesa.TrimEnd('\\', '/');
                if (ConfiguracaoDaProducao.MesmoCaminho(laser, mesa)) return Garantir(laser);

                string nivelDeCima = Path.GetDirectoryName(laser);
                // If there is no parent or the parents differ, this falls back to the laser
                // folder.
                return string.IsNullOrEmpty(nivelDeCima) || !ConfiguracaoDaProducao.MesmoCaminho(nivelDeCima, Path.GetDirectoryName(mesa))
                    ? Garantir(laser)
                    : Garantir(nivelDeCima);
            }
        }

        /// <summary>Tudo o que a configuração aponta, criado.</summary>
        public void GarantirEstrutura()
        {
            foreach (FuncaoDaProducao f in ConfiguracaoDaProducao.Funcoes())
            {
                try { Garantir(Caminho(f)); }
                catch (Exception) when (f.AceitaPastaExterna) { } // uma pasta externa pode não estar acessível nesta máquina
            }
        }

        private static string Garantir(string pasta) { Directory.CreateDirectory(pasta); return pasta; }
    }
}
