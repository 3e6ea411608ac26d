using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using BridaRix.Application;
using BridaRix.Application.Interfaces;
using BridaRix.Domain.Consumo;
using BridaRix.Domain.Projetos;

namespace BridaRix
{
    /// <summary>
    /// Lê, grava, marca como cortados e reabre os mapas de corte gravados na Produção e
    /// nas pastas antigas dos projetos.
    /// </summary>
    public class MapasDeCorteService : IMapasDeCorteService
    {
        /// <summary>
        /// O padrão de arquivo de mapa que a aplicação enxerga. Todos começam por "Mapa-".
        /// </summary>
        private const string PadraoDeArquivo = "Mapa-*.json";

        private const string SubpastaAntigaDeMapas = "Mapas de Producao";

        private readonly IProjetosService _projetos;
        private readonly IDiretorioDeTrabalhoService _diretorio;
        private PastasDaProducao _producaoDosCaminhos;
        private bool _producaoDosCaminhosLida;

        public MapasDeCorteService(IProjetosService projetos, IDiretorioDeTrabalhoService diretorio = null)
        {
            _projetos = projetos;
            _diretorio = diretorio;
        }

        private PastasDaProducao Producao()
        {
            return PastasDaProducao.Do(_diretorio) ??
                throw new InvalidOperationException("Diretório de trabalho não configurado ou fora do ar - a pasta Producao não está acessível.");
        }

        /// <summary>
        /// Todos os mapas da Produção, de qualquer modelo, mais os antigos das pastas de
        /// projeto que ainda não estão na Produção.
        /// </summary>
        public IList<MapaEncontrado> ListarMapasDaProducao()
        {
            var todos = new List<MapaEncontrado>();

            var producao = PastasDaProducao.Do(_diretorio);
            // If Produção is not reachable, listing still works and shows only the legacy maps.
            // Writes use Producao() and throw instead.
            if (producao != null)
            {
                foreach (string arquivo in producao.ArquivosDeMapa(PadraoDeArquivo))
                {
                    DateTime carimbo;
                    todos.Add(LerMapa(arquivo, out carimbo));
                }
            }

            // O mapa pode estar na pasta antiga do projeto e também na Produção - ele é o mesmo.
            var naProducao = GuidsDe(todos);

            // A failure in the project list gives an empty set, so the Produção maps are still
            // shown.
            foreach (var projeto in ProjetosSemErro())
            {
                var antigos = MapasAntigosDoProjeto(projeto.Pasta, projeto.Modelo)
                              .Where(m => !JaNaProducao(m, naProducao));
                todos.AddRange(antigos);
            }

            return Ordenar(todos);
        }

        /// <summary>
        /// Os mapas de um projeto: os da Produção com o modelo dele e os que ainda moram
        /// na pasta do projeto.
        /// </summary>
        public IList<MapaEncontrado> ListarMapas(string pastaDoProjeto)
        {
            string modelo = ModeloDoProjeto(pastaDoProjeto);
            var mapas = new List<MapaEncontrado>();

            var producao = PastasDaProducao.Do(_diretorio);
            if (producao != null)
                foreach (string arquivo in producao.ArquivosDeMapa(PadraoDeArquivo))
                {
                    DateTime carimbo;
                    MapaEncontrado encontrado = LerMapa(arquivo, out carimbo);
                    // A map without a model, or a project without one, never matches. Such
                    // Produção maps are left out of a project's list.
                    if (MesmoModelo(encontrado.Mapa?.Modelo, modelo)) mapas.Add(encontrado);
                }

            var naProducao = GuidsDe(mapas);

            mapas.AddRange(MapasAntigosDoProjeto(pastaDoProjeto, modelo)
                .Where(m => !JaNaProducao(m, naProducao)));

            return Ordenar(mapas);
        }

        private static HashSet<string> GuidsDe(IEnumerable<MapaEncontrado> mapas)
        {
            // Blank Guids are dropped. Maps without a Guid are never treated as duplicates, so
            // such a legacy map is listed even when a copy is in Produção.
            return new HashSet<string>(mapas.Select(m => m.Mapa?.Guid).Where(g => !string.IsNullOrWhiteSpace(g)),
                                       StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Mapa antigo que já está na Produção é o mesmo mapa.</summary>
        private static bool JaNaProducao(MapaEncontrado antigo, HashSet<string> guids)
        {
            // Guids are matched case-insensitively, as set up in GuidsDe.
            return !string.IsNullOrWhiteSpace(antigo.Mapa?.Guid) && guids.Contains(antigo.Mapa.Guid);
        }

        private static List<MapaEncontrado> Ordenar(IEnumerable<MapaEncontrado> mapas)
        {
            // DataCorte is compared as a string, so the newest date comes first only if it is
            // stored in a sortable format. Maps without a date sort last.
            return mapas.OrderByDescending(m => m.Mapa?.DataCorte ?? "")
                        .ThenByDescending(m => m.Numero, StringComparer.CurrentCultureIgnoreCase)
                        .ToList();
        }

        /// <summary>
        /// Os mapas que ficavam na subpasta de mapas da pasta do projeto. Mapa sem modelo
        /// recebe o do projeto.
        /// </summary>
        private IEnumerable<MapaEncontrado> MapasAntigosDoProjeto(string pastaDoProjeto, string modelo)
        {
            var mapas = new List<MapaEncontrado>();

            if (string.IsNullOrWhiteSpace(pastaDoProjeto)) return mapas;

            string pasta = PastaAntigaDeMapas(pastaDoProjeto);
            if (pasta == null || !Directory.Exists(pasta)) return mapas;

            foreach (string arquivo in Directory.EnumerateFiles(pasta, PadraoDeArquivo))
            {
                DateTime carimbo;
                MapaEncontrado encontrado = LerMapa(arquivo, out carimbo);
                encontrado.PastaDoProjetoLegado = pastaDoProjeto;

                // This fills the model only in memory. The file is not rewritten until it is
                // saved.
                if (encontrado.Mapa != null && string.IsNullOrWhiteSpace(encontrado.Mapa.Modelo))
                    encontrado.Mapa.Modelo = modelo;

                mapas.Add(encontrado);
            }

            return mapas;
        }

        private string PastaAntigaDeMapas(string pastaDoProjeto)
        {
            try
            {
                string subpasta = SubpastaAntigaDeMapas;
                if (_diretorio != null)
                {
                    // If the shared configuration cannot be read, the fixed default subfolder is
                    // used rather than failing the listing.
                    var config = _diretorio.ObterConfiguracaoCompartilhada(out _);
                    if (!string.IsNullOrWhiteSpace(config?.SubpastaDeMapas))
                        subpasta = config.SubpastaDeMapas;
                }

                return Path.Combine(pastaDoProjeto, subpasta);
            }
            catch (Exception)
            {
                return Path.Combine(pastaDoProjeto, SubpastaAntigaDeMapas);
            }
        }

        private IEnumerable<ProjetoEncontrado> ProjetosSemErro()
        {
            try
            {
                return _projetos.ListarProjetos()
                                .Where(p => !string.IsNullOrWhiteSpace(p.Pasta))
                                .ToList();
            }
            catch (Exception)
            {
                return Enumerable.Empty<ProjetoEncontrado>();
            }
        }

        private string ModeloDoProjeto(string pastaDoProjeto)
        {
            if (string.IsNullOrWhiteSpace(pastaDoProjeto)) return null;

            try
            {
                // The folder name stands in for the model when the project file has none or cannot
                // be read.
                return _projetos.LerProjeto(pastaDoProjeto, out _)?.Modelo ?? Path.GetFileName(pastaDoProjeto);
            }
            catch (Exception)
            {
                return Path.GetFileName(pastaDoProjeto);
            }
        }

        /// <summary>Comparação default entre modelo de projeto e modelo de mapa.</summary>
        public static bool MesmoModelo(string a, string b)
        {
            // Blank on either side is never a match, even when both sides are blank.
            return !string.IsNullOrWhiteSpace(a) && !string.IsNullOrWhiteSpace(b) &&
                   string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Rebase dos caminhos gravados no mapa (relativos à máquina original) para as
        /// pastas físicas neste PC. A Produção é procurada uma vez só.
        /// </summary>
        private void RelocalizarCaminhos(MapaDeCorte mapa)
        {
            // The Produção lookup is cached for the life of the service, including a null result.
            // If Produção was unreachable on the first read, no later read in this instance
            // relocates paths.
            if (!_producaoDosCaminhosLida)
            {
                _producaoDosCaminhos = PastasDaProducao.Do(_diretorio);
                _producaoDosCaminhosLida = true;
            }

            PastasDaProducao producao = _producaoDosCaminhos;
            if (producao == null) return;

            var resultado = mapa.Resultado;
            if (resultado != null)
            {
                resultado.ArquivoDoEncaixe = producao.Relocalizar(resultado.ArquivoDoEncaixe);
                resultado.DocumentoDeCorte = producao.Relocalizar(resultado.DocumentoDeCorte);
                resultado.Relatorio = producao.Relocalizar(resultado.Relatorio);
                foreach (var corte in resultado.ArquivosDeCorte ?? new List<ArquivoDeCorteGerado>())
                {
                    corte.Caminho = producao.Relocalizar(corte.Caminho);
                    corte.QrCode = producao.Relocalizar(corte.QrCode);
                }
            }

            foreach (var origem in mapa.Origens ?? new List<OrigemDoAgrupado>())
            {
                origem.Arquivo = producao.Relocalizar(origem.Arquivo);
            }
        }

        /// <summary>
        /// Lê um mapa. O que a gente chama de mapa é o arquivo de corte - Mapa-*.json.
        /// </summary>
        public MapaEncontrado LerMapa(string arquivo, out DateTime carimbo)
        {
            carimbo = DateTime.MinValue;
            var encontrado = new MapaEncontrado { Arquivo = arquivo };

            try
            {
                carimbo = File.GetLastWriteTimeUtc(arquivo);

                // An empty or whitespace file deserializes to null, which lands here as "arquivo
                // vazio". Malformed JSON throws and is reported by the catch instead.
                var mapa = new JavaScriptSerializer().Deserialize<MapaDeCorte>(File.ReadAllText(arquivo, Encoding.UTF8));
                if (mapa == null)
                {
                    encontrado.Erro = "arquivo vazio";
                    return encontrado;
                }

                if (mapa.Grade == null) mapa.Grade = new List<ItemDaGrade>();
                if (mapa.Itens == null) mapa.Itens = new List<ItemDoMapa>();
                // Paths are rebased on every read, so a save writes back paths local to this PC.
                RelocalizarCaminhos(mapa);

                encontrado.Mapa = mapa;
            }
            catch (Exception ex)
            {
                // A read failure never throws. The caller gets a MapaEncontrado with Mapa null and
                // Erro set.
                encontrado.Erro = "não foi possível ler: " + ex.Message + DicaDeLeitura(arquivo, ex);
            }

            return encontrado;
        }

        private static string DicaDeLeitura(string arquivo, Exception ex)
        {
            // Hints are given only for I/O and access errors. Parse errors get no hint.
            if (!(ex is UnauthorizedAccessException) && !(ex is IOException)) return "";

            try
            {
                FileAttributes atributos = File.GetAttributes(arquivo);

                const FileAttributes recallOnDataAccess = (FileAttributes)0x400000; // RECALL_ON_DATA_ACCESS
                const FileAttributes recallOnOpen = (FileAttributes)0x40000; // RECALL_ON_OPEN

                // Any one of these attributes marks a file whose data is not on this disk yet,
                // which explains the I/O error.
                if ((atributos & (recallOnDataAccess | recallOnOpen | FileAttributes.Offline)) != 0)
                    return " → o arquivo está só na nuvem do OneDrive. Neste PC, abra o OneDrive (precisa estar conectado e sem pausa) e, na pasta Producao, clique com o botão direito → \"Sempre manter neste dispositivo\".";
            }
            catch { /* não conseguiu ler o atributo - fica com a mensagem da exceção */ }

            // Without the attributes, only access-denied gets the sync hint. Other IOExceptions
            // get no suffix.
            return ex is UnauthorizedAccessException
                ? " → confira se o OneDrive deste PC está conectado e sincronizado e se a pasta Producao está como \"Sempre manter neste dispositivo\"."
                : "";
        }

        /// <summary>
        /// Grava o mapa. Mapa novo vai para a Produção - Mapas Pendentes; mapa aberto é
        /// gravado no arquivo de onde veio.
        /// 
        /// O carimbo da leitura viaja junto do mapa e o arquivo só é sobrescrito se ninguém
        /// mais gravou depois disso, a menos que a gravação seja forçada.
        /// </summary>
        public string SalvarMapa(string pastaDoProjeto, MapaDeCorte mapa, string arquivoExistente, DateTime carimboDaLeitura, bool forcar)
        {
            if (mapa == null) throw new ArgumentNullException(nameof(mapa));
            if (string.IsNullOrWhiteSpace(mapa.Mapa)) throw new InvalidOperationException("Informe o número do mapa.");

            if (string.IsNullOrWhiteSpace(mapa.Modelo) && !string.IsNullOrWhiteSpace(pastaDoProjeto))
                mapa.Modelo = ModeloDoProjeto(pastaDoProjeto);

            // Both null and "" mean a new map. Whitespace alone is treated as an existing path.
            bool novo = string.IsNullOrEmpty(arquivoExistente);
            string arquivo = novo
                ? Path.Combine(Producao().MapasPendentes, MapaDeCorte.NomeDoArquivo(mapa.Mapa))
                : arquivoExistente;

            // Mapa novo com um número que já está na Produção não é gravado por cima.
            if (novo)
            {
                // The search goes by file name across all of Produção, not only Pendentes. Reusing
                // a number that is already cut is refused as well.
                string existente = ProcurarNaProducao(MapaDeCorte.NomeDoArquivo(mapa.Mapa));
                if (existente != null)
                {
                    // The model is read only for the message. If reading fails, the message simply
                    // leaves the model out.
                    string modelo = LerMapa(existente, out DateTime carimboDoExistente).Mapa?.Modelo;
                    throw new InvalidOperationException(
                        $"Já existe um mapa \"{mapa.Mapa}\" na Produção" +
                        (string.IsNullOrWhiteSpace(modelo) ? "" : " (modelo " + modelo + ")") +
                        ".\n" + existente);
                }
            }

            // O arquivo pode ter sido cortado, reaberto ou excluído em outra estação.
            if (!novo && !File.Exists(arquivo))
                throw new InvalidOperationException(
                    $"O arquivo do mapa \"{mapa.Mapa}\" não está mais onde foi aberto - ele foi marcado como " +
                    "cortado, reaberto ou excluído (talvez em outro computador).\n\n" +
                    "Feche e abra o mapa de novo pela lista.\n" + arquivo);

            // Proteção contra duas telas gravando por cima uma da outra.
            if (!novo && !forcar && File.Exists(arquivo) &&
                File.GetLastWriteTimeUtc(arquivo) != carimboDaLeitura)
            {
                // The other writer's AlteradoPor and AlteradoEm are read only so the conflict
                // message can report them. A file that cannot be parsed gives null values instead
                // of a second error.
                MapaDeCorte outro = LerMapa(arquivo, out DateTime carimboDoOutro).Mapa;
                throw new ConflitoDeGravacaoException(outro?.AlteradoPor, outro?.AlteradoEm);
            }

            // The file format version is fixed here on every save, whatever value was read.
            mapa.VersaoFicha = 1;

            // The Guid is kept once set. It is how a legacy copy in a project folder is recognised
            // as the same map.
            if (string.IsNullOrWhiteSpace(mapa.Guid))
            {
                Guid guid = Guid.NewGuid();
                mapa.Guid = guid.ToString();
            }

            // CriadoEm and CriadoPor are set only on the first save that finds CriadoEm empty.
            // AlteradoEm and AlteradoPor are refreshed on every save.
            if (string.IsNullOrWhiteSpace(mapa.CriadoEm))
            {
                mapa.CriadoEm = Projeto.Agora();
                mapa.CriadoPor = Environment.UserName;
            }
            mapa.AlteradoEm = Projeto.Agora();
            mapa.AlteradoPor = Environment.UserName;

            GravacaoSeguraDeArquivo.GravarTexto(arquivo, new JavaScriptSerializer().Serialize(mapa));

            string pastaParaLog = pastaDoProjeto;

            TentarRegistrar(pastaParaLog, new EventoDoProjeto
            {
                Tipo = novo ? "MapaRegistrado" : "MapaAlterado",
                Detalhe = $"Mapa {mapa.Mapa} · talão {mapa.Talao} · {mapa.DescreverQuantidade()} · {mapa.ItensDeCorte().Count()} faca(s)",
                Para = Path.GetFileName(arquivo)
            });

            return arquivo;
        }

        private string ProcurarNaProducao(string nomeDoArquivo)
        {
            PastasDaProducao producao = PastasDaProducao.Do(_diretorio);
            if (producao == null) return null;

            return producao.ArquivosDeMapa(nomeDoArquivo).FirstOrDefault();
        }

        public void ExcluirMapa(string pastaDoProjeto, string arquivo)
        {
            // The map is read only to get its number for the log. A file that cannot be parsed is
            // still deleted.
            MapaEncontrado encontrado = LerMapa(arquivo, out _);

            // File.Delete does not throw when the file is already gone, so the event is still
            // logged.
            File.Delete(arquivo);

            TentarRegistrar(pastaDoProjeto, new EventoDoProjeto
            {
                Tipo = "MapaExcluido",
                Detalhe = "Mapa " + encontrado.Numero,
                De = Path.GetFileName(arquivo)
            });
        }

        /// <summary>
        /// O mapa virou corte: sai de Pendentes e vai para Mapas Cortados do ano/mês, e os
        /// arquivos de corte saem das pastas da máquina (LASER/MESA) para Cortados.
        /// Os retalhos usados saem do estoque.
        /// </summary>
        public MudancaDeSituacaoDoMapa MarcarComoCortado(string pastaDoProjeto, string arquivo)
        {
            var producao = Producao();

            MapaEncontrado encontrado = LerMapa(arquivo, out _);
            if (encontrado.Mapa == null) throw new InvalidOperationException($"Mapa {encontrado.Numero}: {encontrado.Erro}");

            var mapa = encontrado.Mapa;
            if (!string.IsNullOrWhiteSpace(mapa.CortadoEm))
                throw new InvalidOperationException($"O mapa {mapa.Mapa} já está marcado como cortado ({mapa.CortadoEm}).");

            if (string.IsNullOrWhiteSpace(mapa.Modelo) && !string.IsNullOrWhiteSpace(pastaDoProjeto))
                mapa.Modelo = ModeloDoProjeto(pastaDoProjeto);

            DateTime agora = DateTime.Now;

            string destinoDoMapa = producao.CaminhoMapasCortadosEm(agora);
            string destino = Path.Combine(destinoDoMapa, Path.GetFileName(arquivo));
            // This check runs before any cut file is moved. A clash on the map's own name stops
            // the whole operation with nothing changed.
            ConferirDestinoLivre(arquivo, destino, mapa.Mapa, destinoDoMapa);

            var mudanca = new MudancaDeSituacaoDoMapa { Numero = mapa.Mapa };
            string cortados = producao.CaminhoCortesCortadosEm(agora);
            string laser = producao.CaminhoCortesLaser;
            string mesa = producao.CaminhoCortesMesa;

            // The machine tag comes from each cut file. Both Caminho and QrCode go through this
            // selector with the same tag.
            MoverArquivosDeCorte(mapa, (caminho, maquina) =>
            {
                string doLaser = Relativo(caminho, laser);
                string daMesa = Relativo(caminho, mesa);

                // Files outside the laser and mesa folders keep their recorded path and are not
                // counted as moved.
                if (doLaser == null && daMesa == null)
                    return caminho; // fora das pastas de corte: fica onde está

                // Vai para a Mesa o que está na pasta da mesa e foi cortado nela ou não está
                // na pasta do laser.
                bool pelaMesa = daMesa != null && (maquina == "Mesa" || doLaser == null);

                string maquinaFinal = pelaMesa ? "Mesa" : "Laser";
                return MoverPara(caminho, Path.Combine(cortados, maquinaFinal, (pelaMesa ? daMesa : doLaser)), mudanca);
            });

            mapa.CortadoEm = Projeto.Agora();
            mapa.CortadoPor = Environment.UserName;

            // Stock is taken after CortadoEm is set. Its warnings join the move warnings rather
            // than stopping the operation.
            mudanca.Avisos.AddRange(EstoqueDeRetalhosService.UsarDosArquivos(producao, mapa, mapa.Resultado?.ArquivosDeCorte));

            // Falha da carona não segura o mapa: vira aviso.
            if (mapa.ItensDeCorte().Any(i => i.EhDeCarona()))
            {
                try { new PerdasDePecasService(producao).ConcluirCarona(mapa); }
                catch (Exception ex) { mudanca.Avisos.Add("Perdas da carona não marcadas como repostas: " + ex.Message.Split('\n')[0]); }
            }

            // The map is regravado last, after the cut files have moved and the stock has changed.
            // If writing fails, those moves are not undone, and the source map still has CortadoEm
            // empty.
            mudanca.Arquivo = Regravar(mapa, arquivo, destino);

            TentarRegistrar(pastaDoProjeto, new EventoDoProjeto
            {
                Tipo = "MapaCortado",
                Detalhe = $"Mapa {mapa.Mapa} marcado como cortado · {mudanca.ArquivosMovidos} arquivo(s) de corte movido(s)",
                De = arquivo,
                Para = mudanca.Arquivo
            });

            return mudanca;
        }

        /// <summary>
        /// Troca a máquina dos arquivos de corte do mapa, um a um, pela FilaDeCorteService.
        /// O que não puder ser trocado vira aviso.
        /// </summary>
        public MudancaDeSituacaoDoMapa TrocarMaquina(string arquivo, IEnumerable<string> nomesDosArquivos, string maquina)
        {
            if (_diretorio == null)
                throw new InvalidOperationException("O diretório de trabalho da empresa não está configurado.");

            var fila = new FilaDeCorteService(_diretorio);
            var mudanca = new MudancaDeSituacaoDoMapa { Arquivo = arquivo };
            // Duplicate names are ignored, case-insensitively. A null list gives an empty result.
            foreach (string nome in (nomesDosArquivos ?? Enumerable.Empty<string>()).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    var avisos = fila.TrocarMaquina(arquivo, nome, maquina);
                    mudanca.Avisos.AddRange(avisos);
                    // A file counts as moved only when the exchange produced no warnings.
                    if (avisos.Count == 0) mudanca.ArquivosMovidos++;
                }
                catch (InvalidOperationException ex) { mudanca.Avisos.Add(nome + ": " + ex.Message.Split('\n')[0]); }
                catch (ConflitoDeGravacaoException ex) { mudanca.Avisos.Add(nome + ": " + ex.Message.Split('\n')[0]); }
            }

            return mudanca;
        }

        /// <summary>
        /// Tira o mapa de Mapas Cortados e traz de volta para Pendentes: a ficha deixa de
        /// ter CortadoEm, os arquivos de corte voltam para a pasta da máquina e os retalhos
        /// voltam para o estoque.
        /// </summary>
        public MudancaDeSituacaoDoMapa Reabrir(string pastaDoProjeto, string arquivo)
        {
            var producao = Producao();

            MapaEncontrado encontrado = LerMapa(arquivo, out _);
            if (encontrado.Mapa == null) throw new InvalidOperationException($"Mapa {encontrado.Numero}: {encontrado.Erro}");

            var mapa = encontrado.Mapa;
            if (string.IsNullOrWhiteSpace(mapa.CortadoEm))
                throw new InvalidOperationException($"O mapa {mapa.Mapa} não está marcado como cortado.");

            string destino = Path.Combine(producao.CaminhoMapasPendentes, Path.GetFileName(arquivo));
            ConferirDestinoLivre(arquivo, destino, mapa.Mapa, producao.CaminhoMapasPendentes);

            var mudanca = new MudancaDeSituacaoDoMapa { Numero = mapa.Mapa };
            string cortados = producao.CaminhoCortesCortados;
            MoverArquivosDeCorte(mapa, (caminho, maquina) =>
            {
                string daMaquina = Relativo(caminho, cortados);
                if (daMaquina == null)
                    return caminho;

                // O caminho em Cortados tem a pasta da máquina; o que vem depois dela é o
                // caminho dentro da pasta de corte dessa máquina.
                string[] partes = daMaquina.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
                int quemCortou = Array.FindIndex(partes, p =>
                    string.Equals(p, "Laser", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(p, "Mesa", StringComparison.OrdinalIgnoreCase));

                // The path is left alone when no "Laser" or "Mesa" segment exists, or when that
                // segment is the last one. In the last case there is no file path below the
                // machine folder to rebuild.
                if (quemCortou < 0 || quemCortou == partes.Length - 1) return caminho;

                string pastaDaMaquina = string.Equals(partes[quemCortou], "Mesa", StringComparison.OrdinalIgnoreCase)
                    ? producao.CaminhoCortesMesa
                    : producao.CaminhoCortesLaser;

                // Everything after the first machine segment is kept, so subfolders survive the
                // round trip. For example, "2024\05\Mesa\X\a.dxf" returns to
                // "<CortesMesa>\X\a.dxf". The year and month folders in front of it are dropped.
                return MoverPara(caminho, Path.Combine(pastaDaMaquina, Path.Combine(partes.Skip(quemCortou + 1).ToArray())), mudanca);
            });

            // The old date is kept only for the log text.
            string cortadoAntes = mapa.CortadoEm;
            mapa.CortadoEm = null;
            mapa.CortadoPor = null;
            // Stock is returned only after CortadoEm has been cleared on the map.
            mudanca.Avisos.AddRange(EstoqueDeRetalhosService.DevolverDosArquivos(producao, mapa, mapa.Resultado?.ArquivosDeCorte));
            if (mapa.ItensDeCorte().Any(i => i.EhDeCarona()))
            {
                try { new PerdasDePecasService(producao).ReabrirCarona(mapa); }
                catch (Exception ex) { mudanca.Avisos.Add("Perdas da carona não voltaram para a carona: " + ex.Message.Split('\n')[0]); }
            }

            // Reabriu: os arquivos de corte deixam de estar cortados ou descartados.
            foreach (var corte in mapa.Resultado?.ArquivosDeCorte ?? new List<ArquivoDeCorteGerado>())
            {
                corte.CortadoEm = null;
                corte.CortadoNo = null;
                corte.DescartadoEm = null;
            }

            mudanca.Arquivo = Regravar(mapa, arquivo, destino);

            TentarRegistrar(pastaDoProjeto, new EventoDoProjeto
            {
                Tipo = "MapaReaberto",
                Detalhe = $"Mapa {mapa.Mapa} reaberto (estava cortado desde {cortadoAntes}) · {mudanca.ArquivosMovidos} arquivo(s) de corte de volta em Pendentes",
                De = arquivo,
                Para = mudanca.Arquivo
            });

            return mudanca;
        }

        private static void ConferirDestinoLivre(string origem, string destino, string numero, string onde)
        {
            // A map already in the target folder is not a clash with itself.
            if (MesmoCaminho(origem, destino)) return;

            // Mapa com o mesmo número no destino: nada é movido.
            if (File.Exists(destino))
                throw new InvalidOperationException(
                    $"Já existe um mapa \"{numero}\" em {onde}:\n{destino}\n\nNada foi movido.");
        }

        /// <summary>Roda o trecho sobre cada arquivo de corte do mapa e regrava os caminhos.</summary>
        private static void MoverArquivosDeCorte(MapaDeCorte mapa, Func<string, string, string> mover)
        {
            var arquivos = mapa.Resultado?.ArquivosDeCorte;
            if (arquivos == null) return;

            foreach (var arquivo in arquivos)
            {
                string maquina = MaquinasDeCorte.Do(arquivo);

                if (!string.IsNullOrWhiteSpace(arquivo.Caminho)) arquivo.Caminho = mover(arquivo.Caminho, maquina);
                if (!string.IsNullOrWhiteSpace(arquivo.QrCode)) arquivo.QrCode = mover(arquivo.QrCode, maquina);
            }
        }

        private static string MoverPara(string caminho, string destino, MudancaDeSituacaoDoMapa mudanca)
        {
            string nome = Path.GetFileName(caminho);
            // Moving onto itself counts as nothing moved and raises no warning.
            if (MesmoCaminho(caminho, destino)) return caminho;

            // O mapa pode ter vindo de outra estação: o arquivo pode nem existir neste PC.
            // O caminho fica no mapa mesmo assim.
            if (!File.Exists(caminho))
            {
                mudanca.Avisos.Add(nome + ": não encontrado em " + Path.GetDirectoryName(caminho) + " (o caminho gravado no mapa não mudou).");
                return caminho;
            }

            // Nunca sobrescreve: outro mapa pode ter um arquivo com o mesmo nome.
            if (File.Exists(destino))
            {
                mudanca.Avisos.Add(nome + ": já existe um arquivo com esse nome em " + Path.GetDirectoryName(destino) + " - ficou onde estava.");
                return caminho;
            }

            try
            {
                // The destination folder tree, such as a new year or month, is created as needed.
                Directory.CreateDirectory(Path.GetDirectoryName(destino));
                File.Move(caminho, destino);
                mudanca.ArquivosMovidos++;
                return destino;
            }
            catch (Exception ex)
            {
                mudanca.Avisos.Add(nome + ": não foi possível mover (" + ex.Message.Split('\n')[0] + ") - ficou onde estava.");
                return caminho;
            }
        }

        private static string Relativo(string caminho, string raiz)
        {
            // Compara com o separador no fim da raiz: sem ele, uma pasta irmã cujo nome
            // começa igual seria tomada como de dentro da raiz.
            try
            {
                string cheio = Path.GetFullPath(caminho);
                string na = Path.GetFullPath(raiz).TrimEnd('\\', '/');
                string borda = na + Path.DirectorySeparatorChar;

                // Relativo returns null when the path is outside the root, when it equals the root
                // itself, or when either path cannot be resolved. For example, "C:\P\LASER\a.dxf"
                // under root "C:\P\LASER\" gives "a.dxf", while "C:\P\LASERX\a.dxf" gives null.
                return cheio.StartsWith(borda, StringComparison.OrdinalIgnoreCase) ? cheio.Substring(borda.Length) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static bool MesmoCaminho(string a, string b)
        {
            try
            {
                return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static string Regravar(MapaDeCorte mapa, string origem, string destino)
        {
            mapa.AlteradoEm = Projeto.Agora();
            mapa.AlteradoPor = Environment.UserName;

            Directory.CreateDirectory(Path.GetDirectoryName(destino));
            GravacaoSeguraDeArquivo.GravarTexto(destino, new JavaScriptSerializer().Serialize(mapa));

            // The source is deleted only after the write to the destination succeeds. If the write
            // throws, the map stays where it was. If origin and destination are the same file,
            // nothing is deleted.
            if (!MesmoCaminho(origem, destino)) File.Delete(origem);

            return destino;
        }

        private void TentarRegistrar(string pastaDoProjeto, EventoDoProjeto evento)
        {
            // Without a project folder, no event is written. A map saved from Produção alone
            // leaves no log entry.
            if (string.IsNullOrWhiteSpace(pastaDoProjeto)) return;

            try
            {
                _projetos.RegistrarEvento(pastaDoProjeto, evento);
            }
            catch
            {
                // a alteração do mapa vale mesmo se o log não puder ser escrito
            }
        }
    }
}
