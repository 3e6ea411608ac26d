using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using BridaRix.Application.Interfaces;
using BridaRix.Domain.Consumo;
using BridaRix.Domain.Projetos;

namespace BridaRix.Application
{
    /// <summary>
    /// O JSON dos tempos de corte: no diretório de trabalho, em _IS/tempos-de-corte.json.
    /// </summary>
    public class TemposDeCorteService
    {
        public const string NomeDoArquivo = "tempos-de-corte.json";

        private readonly IDiretorioDeTrabalhoService _diretorio;

        public TemposDeCorteService(IDiretorioDeTrabalhoService diretorio)
        {
            _diretorio = diretorio ?? throw new ArgumentNullException(nameof(diretorio));
        }

        private string CaminhoDoArquivo()
        {
            // Any state other than Pronto is rejected here, so every public member that builds the
            // path can throw InvalidOperationException.
            if (_diretorio.VerificarSituacao() != SituacaoDoDiretorioDeTrabalho.Pronto)
                throw new InvalidOperationException(
                    "O diretório de trabalho não está pronto neste computador.\nConfigure em: aba Config → Configurar Projetos.");
            return Path.Combine(_diretorio.ObterCaminho(), "_IS", NomeDoArquivo);
        }

        /// <summary>
        /// Se o arquivo de configuração existe. Sem diretório pronto ou sem acesso, responde false.
        /// </summary>
        public bool Configurado()
        {
            try { return File.Exists(CaminhoDoArquivo()); }
            catch (InvalidOperationException) { return false; } // sem diretório pronto: sem configuração aqui
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        /// <summary>
        /// A configuração vigente, com o carimbo da leitura (devolva no Salvar). Arquivo
        /// ausente = Padrao() em memória, sem gravar.
        /// </summary>
        public ConfiguracaoDosTemposDeCorte Obter(out DateTime carimbo)
        {
            carimbo = DateTime.MinValue;
            string caminho = CaminhoDoArquivo();

            // A missing file is not an error: the defaults are returned and carimbo stays
            // MinValue, so a later Salvar is not treated as a conflict unless the file has
            // appeared in the meantime.
            if (!File.Exists(caminho))
                return ConfiguracaoDosTemposDeCorte.Padrao();

            // The timestamp is taken before the read, so a write that lands during the read still
            // shows up as a conflict on Salvar.
            carimbo = File.GetLastWriteTimeUtc(caminho);

            try
            {
                var leitor = new JavaScriptSerializer();
                var config = leitor.Deserialize<ConfiguracaoDosTemposDeCorte>(
                    File.ReadAllText(caminho, Encoding.UTF8)) ?? ConfiguracaoDosTemposDeCorte.Padrao();
                config.Normalizar();
                return config;
            }
            catch (Exception erro)
            {
                // Every parse error is wrapped as InvalidOperationException, which is the only
                // exception type that ObterOuPadrao catches.
                throw new InvalidOperationException(
                    "Não foi possível ler as velocidades de corte:\n" + caminho + "\n\n" + erro.Message, erro);
            }
        }

        /// <summary>
        /// Como Obter, mas uma falha de leitura ou de diretório vira o padrão, com o
        /// motivo devolvido em problema.
        /// </summary>
        public ConfiguracaoDosTemposDeCorte ObterOuPadrao(out string problema)
        {
            problema = null;
            // IO or permission errors from File.Exists or GetLastWriteTimeUtc are not caught here
            // and still propagate.
            try { return Obter(out _); }
            catch (InvalidOperationException erro)
            {
                problema = erro.Message;
                return ConfiguracaoDosTemposDeCorte.Padrao();
            }
        }

        /// <summary>
        /// Grava com detecção de conflito: se o arquivo mudou desde a leitura, lança
        /// ConflitoDeGravacaoException com quem alterou e quando. Com forcar = true, grava
        /// por cima mesmo.
        /// </summary>
        public DateTime Salvar(ConfiguracaoDosTemposDeCorte config, DateTime carimboDaLeitura, bool forcar)
        {
            if (config == null) throw new ArgumentNullException(nameof(config));

            string caminho = CaminhoDoArquivo();

            // The comparison is exact to the tick, so any rewrite after the read counts as a
            // conflict, even one with identical content.
            if (!forcar && File.Exists(caminho) && File.GetLastWriteTimeUtc(caminho) != carimboDaLeitura)
            {
                string alteradoPor = null, alteradoEm = null;
                try
                {
                    var atual = new JavaScriptSerializer().Deserialize<ConfiguracaoDosTemposDeCorte>(
                        File.ReadAllText(caminho, Encoding.UTF8));
                    alteradoPor = atual?.AlteradoPor;
                    alteradoEm = atual?.AlteradoEm;
                }
                catch (Exception) { }
                throw new ConflitoDeGravacaoException(alteradoPor, alteradoEm);
            }

            // Normalizar and the author stamp change the caller's object, not a copy.
            config.Normalizar();
            config.AlteradoPor = Environment.UserName;
            config.AlteradoEm = Projeto.Agora();

            GravacaoSeguraDeArquivo.GravarTexto(caminho, new JavaScriptSerializer().Serialize(config));
            // Return this timestamp to the caller so the next Salvar compares against its own
            // write.
            return File.GetLastWriteTimeUtc(caminho);
        }

        /// <summary>
        /// "Mesa" quando MaquinasDeCorte diz Mesa; qualquer outra coisa é "Laser".
        /// </summary>
        public static string MaquinaDo(ArquivoDeCorteGerado arquivo)
        {
            // Any value other than exactly "Mesa", including null or different casing, is costed
            // as Laser.
            return MaquinasDeCorte.Do(arquivo) == "Mesa"
                ? "Mesa"
                : "Laser";
        }

        /// <summary>
        /// Os segundos estimados de um arquivo: pelas métricas carimbadas quando existem,
        /// senão pelo arquivo no PC. Devolve null se não há métricas.
        /// </summary>
        public static double? SegundosDoArquivo(ConfiguracaoDosTemposDeCorte config,
            ArquivoDeCorteGerado arquivo, string caminhoNoPc)
        {
            if (config == null || arquivo == null) return null;

            MetricasDoArquivoDeCorte m = MetricasDo(arquivo, caminhoNoPc);
            if (m == null) return null;

            string maquina = MaquinaDo(arquivo);
            // O código entra na chave da exceção.
            return EstimativaDeCorte.Segundos(m, config.Da(maquina), config.ExcecaoDo(maquina, arquivo.Codigo));
        }

        /// <summary>As métricas de um corte: as carimbadas no arquivo; a leitura do caminho como alternativa.</summary>
        public static MetricasDoArquivoDeCorte MetricasDo(ArquivoDeCorteGerado arquivo, string caminhoNoPc)
        {
            // Stamped metrics take priority; missing displacement or start counts become 0 instead
            // of making the whole estimate null.
            if (arquivo != null && arquivo.CorteMm.HasValue)
                return new MetricasDoArquivoDeCorte
                {
                    CorteMm = arquivo.CorteMm.Value,
                    DeslocamentoMm = arquivo.DeslocamentoMm ?? 0,
                    Inicios = arquivo.Inicios ?? 0
                };

            return !string.IsNullOrEmpty(caminhoNoPc) ? LeitorDeMetricasDeCorte.Ler(caminhoNoPc) : null;
        }

        /// <summary>
        /// A estimativa de um mapa inteiro: soma só os arquivos que ainda faltam cortar.
        /// Por arquivo, usa as métricas carimbadas e, sem elas, o arquivo achado no PC.
        /// SemEstimativa conta os arquivos para os quais não houve métricas.
        /// </summary>
        public static EstimativaDoMapa Estimar(ConfiguracaoDosTemposDeCorte config,
            MapaDeCorte mapa, PastasDaProducao producao)
        {
            var resultado = new EstimativaDoMapa();
            var arquivos = mapa?.Resultado?.ArquivosDeCorte;
            if (config == null || arquivos == null) return resultado;

            foreach (var a in arquivos)
            {
                // Files that already have a CortadoEm are skipped completely and do not count in
                // Arquivos or SemEstimativa.
                if (!string.IsNullOrWhiteSpace(a.CortadoEm)) continue;

                resultado.Arquivos++;
                // The PC is only searched when no metrics are stamped, which avoids disk access
                // for files that do not need it.
                string local = a.CorteMm.HasValue ? null : AcharNoPc(producao, a.Caminho);
                double? segundos = SegundosDoArquivo(config, a, local);
                if (segundos == null) { resultado.SemEstimativa++; continue; }

                resultado.Segundos += segundos.Value;
                if (MaquinaDo(a) == "Mesa")
                    resultado.SegundosMesa += segundos.Value;
                else
                    resultado.SegundosLaser += segundos.Value;
            }

            return resultado;
        }

        /// <summary>
        /// Acha o arquivo de corte neste PC: tenta o caminho gravado e, por fim, o nome do
        /// arquivo dentro da pasta de cortes de Laser e da de Mesa.
        /// </summary>
        public static string AcharNoPc(PastasDaProducao producao, string gravado)
        {
            if (string.IsNullOrWhiteSpace(gravado)) return null;

            // A path that does not exist falls through to the search by name; only a malformed
            // path stops the search.
            try { if (File.Exists(gravado)) return gravado; }
            catch (ArgumentException) { return null; } // caminho malformado gravado no JSON

            if (producao == null) return null;

            string nome;
            try { nome = Path.GetFileName(gravado); }
            catch (ArgumentException) { return null; }

            // Laser is tried before Mesa, so if the same name exists in both folders the Laser
            // copy is used.
            foreach (string pasta in new[] { producao.CaminhoCortesLaser, producao.CaminhoCortesMesa })
            {
                try
                {
                    string candidato = Path.Combine(pasta, nome);
                    if (File.Exists(candidato)) return candidato;
                }
                catch (ArgumentException) { }
            }
            return null;
        }
    }

    /// <summary>O total de corte de um mapa.</summary>
    public class EstimativaDoMapa
    {
        public double Segundos { get; set; }
        public double SegundosLaser { get; set; }
        public double SegundosMesa { get; set; }
        /// <summary>Arquivos que faltam cortar no mapa (os já cortados não entram em nada).</summary>
        public int Arquivos { get; set; }
        /// <summary>Os dos Arquivos para os quais não houve métricas.</summary>
        public int SemEstimativa { get; set; }
        /// <summary>
        /// A map whose files all estimate to 0 seconds has no value and shows "-" even though it
        /// has files.
        /// </summary>
        public bool TemValor { get { return Segundos > 0; } }

        /// <summary>O total formatado, com "(+N sem estimativa)" quando só parte entrou; "sem estimativa" quando nenhum entrou; "-" sem arquivos.</summary>
        public string Texto
        {
            get
            {
                if (!TemValor)
                    return Arquivos > 0 && SemEstimativa == Arquivos ? "sem estimativa" : "-";
                return EstimativaDeCorte.Formatar(Segundos)
                       + (SemEstimativa > 0 ? string.Format(" (+{0} sem estimativa)", SemEstimativa) : "");
            }
        }
    }
}
