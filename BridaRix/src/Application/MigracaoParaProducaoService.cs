using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using BridaRix.Application.Interfaces;
using BridaRix.Domain.Consumo;
using BridaRix.Domain.Projetos;

namespace BridaRix.Application
{
    /// <summary>
    /// Traz o que já foi gerado nos projetos antigos para a nova Produção.
    /// Copia - nunca move -, confere o que já está lá antes de copiar (mapa tem
    /// de virar único, e dois projetos podem ter um mapa com o mesmo número),
    /// e só então renomeia a pasta antiga com o sufixo _migrado.
    /// 
    /// Os mapas são conferidos pelo número E pelo Guid: se já existe um mapa 5 na
    /// Produção mas com outro Guid, ele não é "o mesmo". Por isso o mapa copiado
    /// recebe um novo número (o número com o modelo de origem) e os caminhos dentro
    /// dele são ajustados, para apontar para os arquivos que foram copiados.
    /// </summary>
    public class MigracaoParaProducaoService
    {
        public const string SufixoMigrado = "_migrado";
        public const string TipoMapa = "Mapa";
        public const string TipoCorte = "Arquivo de corte";
        public const string TipoRelatorio = "Relatório";

        private readonly IProjetosService _projetos;
        private readonly IDiretorioDeTrabalhoService _diretorio;

        public MigracaoParaProducaoService(IProjetosService projetos, IDiretorioDeTrabalhoService diretorio)
        {
            _projetos = projetos ?? throw new ArgumentNullException(nameof(projetos));
            _diretorio = diretorio ?? throw new ArgumentNullException(nameof(diretorio));
        }

        private string Raiz()
        {
            var raiz = _diretorio.ObterCaminho();
            if (string.IsNullOrWhiteSpace(raiz) || !Directory.Exists(raiz))
                throw new InvalidOperationException("Diretório de trabalho não configurado ou fora do ar.");
            return raiz;
        }

        // ---------------------------------------------------------------- 💾 versão

        /// <summary>
        /// O arquivo _IS\versao-estrutura.txt guarda a versão da estrutura da pasta
        /// que está lá.
        /// </summary>
        public static string ArquivoDeVersao(string raiz) => Path.Combine(raiz, "_IS", "versao-estrutura.txt");

        public static int? LerVersaoDaEstrutura(string raiz)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(raiz)) return null;
                var arquivo = ArquivoDeVersao(raiz);
                if (!File.Exists(arquivo)) return null;
                // An unreadable or non-numeric file counts as no version, the same as a missing
                // file.
                return int.TryParse(File.ReadAllText(arquivo, Encoding.UTF8).Trim(), out var v) ? v : (int?)null;
            }
            catch (Exception) { return null; }
        }

        public static void GravarVersaoDaEstrutura(string raiz, int versao)
        {
            // nunca baixa a versão já gravada
            var atual = LerVersaoDaEstrutura(raiz);
            // Equal or higher stored versions are kept; this write can only raise the number.
            if (atual.HasValue && atual.Value >= versao) return;

            var arquivo = ArquivoDeVersao(raiz);
            Directory.CreateDirectory(Path.GetDirectoryName(arquivo));
            GravacaoSeguraDeArquivo.GravarTexto(arquivo, versao.ToString());
        }

        // ---------------------------------------------------------------- 🔍 plano

        /// <summary>True se há dados antigos nos projetos a copiar: sem pasta antiga não tem o que migrar.</summary>
        public bool HaPastasAntigas()
        {
            try
            {
                var config = Config();
                foreach (var projeto in Projetos())
                {
                    foreach (var subpasta in new[] { config.SubpastaDeMapas, config.SubpastaDeCortes, config.SubpastaDeRelatorios })
                    {
                        if (string.IsNullOrWhiteSpace(subpasta)) continue;
                        var pasta = Path.Combine(projeto.Pasta, subpasta);
                        // Only folders that hold at least one file, at any depth, count as old
                        // data.
                        if (Directory.Exists(pasta) && Directory.EnumerateFiles(pasta, "*", SearchOption.AllDirectories).Any())
                            return true;
                    }
                }
            }
            catch (Exception) { /* sem configuração ou sem projetos: nada a migrar */ }
            return false;
        }

        /// <summary>Não copia nada: só lista o que existe, onde já está na Produção e o que falta.</summary>
        public PlanoDaMigracao Planejar()
        {
            var raiz = Raiz();
            // Without a known structure at the root, a default one is built there so the plan can
            // still list destinations.
            var producao = PastasDaProducao.DoCaminho(raiz) ?? new PastasDaProducao(raiz, null);
            var config = Config();

            var plano = new PlanoDaMigracao { RaizDaProducao = producao.Raiz };

            // o que já mora na Produção, para não copiar de novo: mapas pelo Guid e pelo
            // número (dois mapas com número igual e Guids diferentes não são o mesmo)
            var mapasDaProducaoPorGuid = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var mapasDaProducaoPorArquivo = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Only Mapa-*.json files count as maps in Production; a duplicate Guid keeps the last
            // file found.
            foreach (var arquivo in producao.ArquivosDeMapa("Mapa-*.json"))
            {
                mapasDaProducaoPorArquivo[Path.GetFileName(arquivo)] = arquivo;
                var mapa = LerMapa(arquivo);
                if (!string.IsNullOrWhiteSpace(mapa?.Guid))
                    mapasDaProducaoPorGuid[mapa.Guid] = arquivo;
            }

            var destinosDoPlano = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var nomesDeMapasDoPlano = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var projeto in Projetos())
            {
                var modelo = projeto.Modelo;

                var pastaDeMapas = Subpasta(projeto.Pasta, config.SubpastaDeMapas);
                if (pastaDeMapas != null)
                {
                    var pasta = NovaPasta(plano, modelo, pastaDeMapas, TipoMapa);
                    foreach (var origem in Directory.EnumerateFiles(pastaDeMapas, "*", SearchOption.AllDirectories))
                    {
                        var item = NovoItem(plano, pasta, projeto, TipoMapa, origem);
                        var nomeNovo = Path.GetFileName(origem);

                        // o que não é arquivo de mapa vai como está para a área de sistema
                        if (!nomeNovo.StartsWith("Mapa-", StringComparison.OrdinalIgnoreCase)
                            || !nomeNovo.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                        {
                            item.Tipo = "Outro arquivo";
                            item.Destino = Path.Combine(producao.Caminho("Sistema"), "Migrado", modelo, nomeNovo);
                            ClassificarArquivo(item, destinosDoPlano, modelo);
                            continue;
                        }

                        var mapa = LerMapa(origem);
                        // Unreadable maps get no destination and stay in error, which also blocks
                        // renaming their old folder.
                        if (mapa == null)
                        {
                            item.Situacao = "Erro";
                            item.Detalhe = "Mapa ilegível - não será copiado. Abra o arquivo para conferir.";
                            continue;
                        }

                        item.Numero = mapa.Mapa;

                        // mapas sem CortadoEm caem na área de pendentes
                        var pasta2 = string.IsNullOrWhiteSpace(mapa.CortadoEm)
                            ? producao.CaminhoMapasPendentes
                            : producao.CaminhoMapasCortadosEm(DataDe(mapa.CortadoEm));
                        item.Destino = Path.Combine(pasta2, nomeNovo);

                        // The Guid check comes before the name check, so a map already copied on
                        // an earlier run is recognised even if it was renumbered then.
                        if (!string.IsNullOrWhiteSpace(mapa.Guid) && mapasDaProducaoPorGuid.TryGetValue(mapa.Guid, out var jaTem))
                        {
                            item.Situacao = "Já na Produção";
                            item.Destino = jaTem;
                            item.Detalhe = "Este mapa já está na Produção.";
                            continue;
                        }

                        // A map whose Guid is not in Production but whose file name is taken, or
                        // which another project in this plan already claimed, is a different map
                        // with the same number and needs a new number.
                        if (mapasDaProducaoPorArquivo.ContainsKey(nomeNovo) || nomesDeMapasDoPlano.Contains(nomeNovo))
                        {
                            var jaExiste = mapasDaProducaoPorArquivo.TryGetValue(nomeNovo, out var caminho)
                                ? "já existe um mapa \"" + mapa.Mapa + "\" na Produção (modelo " + (LerMapa(caminho)?.Modelo ?? "?") + ")"
                                : "outro projeto também tem um mapa \"" + mapa.Mapa + "\"";

                            // procura um número livre: o número do mapa com o modelo de origem
                            // (e um contador), que não esteja nem na Produção nem em outro mapa
                            // que está chegando. O número pode ser trocado depois, no mapa.
                            string novoNumero = null;
                            for (int n = 1; n < 50 && novoNumero == null; n++)
                            {
                                var candidato = mapa.Mapa + " (" + modelo + (n > 1 ? " " + n : "") + ")";
                                var nome2 = MapaDeCorte.NomeDoArquivo(candidato);
                                // The candidate keeps the directory chosen for the original
                                // number, so a renumbered map stays in the same pending or
                                // cut-date folder. With map "5" from model "Saia" the first try is
                                // "5 (Saia)", then "5 (Saia 2)", up to "5 (Saia 49)".
                                var destino2 = Path.Combine(Path.GetDirectoryName(item.Destino), nome2);
                                // The check must cover both the files already in Production and
                                // the destinations reserved earlier in this plan, otherwise two
                                // incoming projects could pick the same free number.
                                if (!mapasDaProducaoPorArquivo.ContainsKey(Path.GetFileName(destino2)) && !nomesDeMapasDoPlano.Contains(Path.GetFileName(destino2)))
                                {
                                    novoNumero = candidato;
                                    item.Destino = destino2;
                                }
                            }

                            if (novoNumero == null)
                            {
                                item.Situacao = "Conflito";
                                item.Detalhe = jaExiste + " - não achei um número livre. Mude o número de um deles e rode a migração de novo.";
                                continue;
                            }

                            destinosDoPlano.Add(item.Destino);
                            nomesDeMapasDoPlano.Add(Path.GetFileName(item.Destino));
                            item.NumeroNovo = novoNumero;
                            item.Renomeado = true;
                            item.Situacao = "A copiar";
                            item.Detalhe = jaExiste + ": vai como \"" + novoNumero + "\" (dá para mudar o número depois, no mapa).";
                            continue;
                        }

                        destinosDoPlano.Add(item.Destino);
                        nomesDeMapasDoPlano.Add(Path.GetFileName(item.Destino));
                        item.Situacao = "A copiar";
                        item.Detalhe = "Vai para a Produção com o modelo " + (string.IsNullOrWhiteSpace(mapa.Modelo) ? modelo : mapa.Modelo)
                                     + (mapa.Resultado?.ArquivosDeCorte?.Count > 0 ? ". Com arquivos de corte gerados: entra como Liberado para corte." : ".");
                    }
                }

                var pastaDeCortes = Subpasta(projeto.Pasta, config.SubpastaDeCortes);
                if (pastaDeCortes != null)
                {
                    var pasta = NovaPasta(plano, modelo, pastaDeCortes, TipoCorte);
                    foreach (var origem in Directory.EnumerateFiles(pastaDeCortes, "*", SearchOption.AllDirectories))
                    {
                        var item = NovoItem(plano, pasta, projeto, TipoCorte, origem);
                        item.Destino = Path.Combine(DestinoDoCorte(producao, origem), Path.GetFileName(origem));
                        ClassificarArquivo(item, destinosDoPlano, modelo);
                    }
                }

                var pastaDeRelatorios = Subpasta(projeto.Pasta, config.SubpastaDeRelatorios);
                if (pastaDeRelatorios != null)
                {
                    var pasta = NovaPasta(plano, modelo, pastaDeRelatorios, TipoRelatorio);
                    foreach (var origem in Directory.EnumerateFiles(pastaDeRelatorios, "*", SearchOption.AllDirectories))
                    {
                        var item = NovoItem(plano, pasta, projeto, TipoRelatorio, origem);
                        item.Destino = Path.Combine(DestinoDoRelatorio(producao, origem), Path.GetFileName(origem));
                        ClassificarArquivo(item, destinosDoPlano, modelo);
                    }
                }
            }

            return plano;
        }

        private static string DestinoDoCorte(PastasDaProducao producao, string arquivo)
        {
            var nome = Path.GetFileName(arquivo);
            var ext = Path.GetExtension(arquivo).ToLowerInvariant();

            if (ext == ".plt") return producao.CaminhoCortesMesa;
            if (ext == ".dxf") return producao.CaminhoCortesLaser;
            if (ext == ".png" && nome.EndsWith("_QR.png", StringComparison.OrdinalIgnoreCase))
            {
                // o QR Code acompanha o arquivo de corte a que pertence
                var basePlt = Path.Combine(Path.GetDirectoryName(arquivo), nome.Substring(0, nome.Length - "_QR.png".Length));
                // A QR image belongs to the cutting table when the name without "_QR.png" ends in
                // ".plt" or a matching ".plt" exists beside it; otherwise it goes to the laser
                // folder.
                var mesa = basePlt.EndsWith(".plt", StringComparison.OrdinalIgnoreCase) || File.Exists(basePlt + ".plt");
                return mesa ? producao.CaminhoCortesMesa : producao.CaminhoCortesLaser;
            }

            // Any other extension goes to the system area.
            return producao.Caminho("Sistema");
        }

        private static string DestinoDoRelatorio(PastasDaProducao producao, string arquivo)
        {
            var ext = Path.GetExtension(arquivo).ToLowerInvariant();
            // Anything that is not a Word or Excel extension ends up in the PDF reports folder.
            return producao.Caminho(ext == ".doc" || ext == ".docx" || ext == ".rtf" ? "RelatoriosWord"
                : ext == ".xls" || ext == ".xlsx" || ext == ".xlsm" || ext == ".csv" ? "RelatoriosExcel"
                : "RelatoriosPdf");
        }

        /// <summary>Não deixa dois arquivos com o mesmo nome na Produção: se o destino já existe e é diferente, acrescenta o modelo de origem. Se já tem o mesmo conteúdo é só "já na Produção".</summary>
        private static void ClassificarArquivo(ItemDaMigracao item, HashSet<string> destinosDoPlano, string modelo)
        {
            var original = item.Destino;
            // Try 0 keeps the original name; try 1 appends the model, for example "a.plt" becomes
            // "a_Saia.plt"; try 2 onwards adds a counter, "a_Saia_2.plt", up to "a_Saia_49.plt".
            for (int tentativa = 0; tentativa < 50; tentativa++)
            {
                var destino = tentativa == 0 ? original
                    : Path.Combine(Path.GetDirectoryName(original),
                        Path.GetFileNameWithoutExtension(original) + "_" + LimparNome(modelo) + (tentativa > 1 ? "_" + tentativa : "") + Path.GetExtension(original));
                item.Destino = destino;

                // An existing file with different content makes this name unusable and the next
                // name is tried; one with the same content ends the search as already in
                // Production.
                if (File.Exists(destino))
                {
                    if (MesmoConteudo(item.Origem, destino)) { item.Situacao = "Já na Produção"; item.Detalhe = "Já existe na Produção, com o mesmo conteúdo."; return; }
                    continue;
                }
                // Add returns false when another item in this plan already reserved the name,
                // which also moves on to the next name.
                if (destinosDoPlano.Add(destino))
                {
                    item.Situacao = "A copiar";
                    item.Renomeado = tentativa > 0;
                    item.Detalhe = tentativa == 0 ? "Vai para " + destino : "Já existe outro \"" + Path.GetFileName(original) + "\" na Produção: vai como \"" + Path.GetFileName(destino) + "\".";
                    return;
                }
            }
            // On failure Destino goes back to the first name so the screen shows where the file
            // would have gone.
            item.Destino = original;
            item.Situacao = "Conflito";
            item.Detalhe = "Não achei um nome livre na Produção para este arquivo.";
        }

        private static string LimparNome(string nome)
        {
            var invalidos = Path.GetInvalidFileNameChars();
            return new string((nome ?? "").Select(c => invalidos.Contains(c) ? '-' : c).ToArray()).Trim();
        }

        private static bool MesmoConteudo(string a, string b)
        {
            try
            {
                var ia = new FileInfo(a); var ib = new FileInfo(b);
                if (ia.Length != ib.Length) return false;
                // Files over 50 MB with equal length are treated as equal without reading them; a
                // read error counts as different, which then leads to a renamed copy.
                if (ia.Length > 50 * 1024 * 1024) return true; // muito grande para comparar: pelo tamanho já é forte o bastante
                return File.ReadAllBytes(a).SequenceEqual(File.ReadAllBytes(b));
            }
            catch (Exception) { return false; }
        }

        // ---------------------------------------------------------------- ✅ cópia

        public void Copiar(PlanoDaMigracao plano, Action<string> progresso = null)
        {
            if (plano == null) throw new ArgumentNullException(nameof(plano));
            var raiz = Raiz();

            var mapeamentoDeCaminhos = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var feitos = 0;
            var total = plano.Itens.Count(i => i.Situacao == "A copiar");

            // arquivos (corte, relatórios, sistema) primeiro, para os caminhos já estarem mapeados
            // quando o mapa for ajustado.
            foreach (var item in plano.Itens.Where(i => i.Tipo != TipoMapa))
            {
                // Files already in Production are not copied, but their path is still recorded so
                // the maps pointing at them get the Production path.
                if (item.Situacao == "Já na Produção")
                {
                    // Keys go through Completo so that relative or differently written paths
                    // inside a map still match the same file.
                    mapeamentoDeCaminhos[Completo(item.Origem)] = item.Destino;
                    continue;
                }
                if (item.Situacao != "A copiar") continue;

                if (progresso != null) progresso("Copiando " + (++feitos) + " de " + total + ": " + item.Arquivo);
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(item.Destino));
                    File.Copy(item.Origem, item.Destino, overwrite: false);
                    File.SetLastWriteTimeUtc(item.Destino, File.GetLastWriteTimeUtc(item.Origem));
                    mapeamentoDeCaminhos[Completo(item.Origem)] = item.Destino;
                    item.Situacao = "Copiado";
                    item.Detalhe = "Copiado para " + item.Destino;
                }
                catch (Exception ex)
                {
                    item.Situacao = "Erro";
                    item.Detalhe = "Não foi possível copiar: " + ex.Message.Split('\n')[0];
                }
            }

            // Only maps planned as "A copiar" are written; "Já na Produção", "Conflito" and "Erro"
            // maps are left alone, and their old folder then keeps pending items and is not
            // renamed.
            foreach (var item in plano.Itens.Where(i => i.Tipo == TipoMapa && i.Situacao == "A copiar"))
            {
                if (progresso != null) progresso("Copiando " + (++feitos) + " de " + total + ": " + item.Arquivo);
                try
                {
                    var mapa = LerMapa(item.Origem);
                    if (mapa == null) throw new InvalidDataException("mapa ilegível");

                    // o Guid é o que identifica o mapa: se o arquivo nunca teve um, ganha
                    // um agora e ele é reescrito na pasta de origem com este Guid (assim a
                    // migração reconhece o mesmo mapa de novo)
                    if (string.IsNullOrWhiteSpace(mapa.Guid))
                    {
                        mapa.Guid = Guid.NewGuid().ToString();
                        // The source map is rewritten before the copy so that a later run finds
                        // the same Guid in both places and reports it as already in Production
                        // instead of copying it again.
                        GravacaoSeguraDeArquivo.GravarTexto(item.Origem, new JavaScriptSerializer().Serialize(mapa));
                    }
                    if (string.IsNullOrWhiteSpace(mapa.Modelo)) mapa.Modelo = item.Modelo;
                    // Mapa-X é único na Produção: o mapa entra com o número livre escolhido no plano
                    // quando o número que tem no projeto de origem já está lá. Os caminhos que
                    // apontavam para os arquivos copiados são ajustados junto, antes de gravar.
                    if (!string.IsNullOrWhiteSpace(item.NumeroNovo)) mapa.Mapa = item.NumeroNovo;
                    var trocados = TrocarCaminhos(mapa, mapeamentoDeCaminhos);

                    Directory.CreateDirectory(Path.GetDirectoryName(item.Destino));
                    // The map is written with GravarTexto rather than File.Copy, so this explicit
                    // check keeps the copy-only rule: an existing map in Production is never
                    // overwritten.
                    if (File.Exists(item.Destino)) throw new IOException("já existe " + item.Destino);
                    GravacaoSeguraDeArquivo.GravarTexto(item.Destino, new JavaScriptSerializer().Serialize(mapa));

                    item.Situacao = "Copiado";
                    item.Detalhe = "Copiado com o modelo " + mapa.Modelo + (trocados > 0 ? $" · {trocados} caminho(s) de arquivo atualizado(s)" : "") + ".";

                    // registra no histórico do projeto de origem que o mapa foi copiado
                    TentarRegistrar(item.PastaDoProjeto, mapa, item.Destino);
                }
                catch (Exception ex)
                {
                    item.Situacao = "Erro";
                    item.Detalhe = "Não foi possível copiar: " + ex.Message.Split('\n')[0];
                }
            }

            // a versão é gravada no fim: se a máquina cai no meio da cópia, a próxima abertura
            // migra de novo. A estrutura de pastas da Produção é garantida antes.
            try { (PastasDaProducao.DoCaminho(raiz) ?? new PastasDaProducao(raiz, null)).GarantirEstrutura(); } catch { }
            // Writing the version last means an interrupted run leaves the old version, and the
            // migration is offered again on the next start.
            GravarVersaoDaEstrutura(raiz, 2);
        }

        /// <summary>Aponta os caminhos dentro do mapa para onde os arquivos foram copiados. Devolve quantos caminhos trocou (0 é normal em um mapa sem arquivo gerado).</summary>
        private static int TrocarCaminhos(MapaDeCorte mapa, Dictionary<string, string> novos)
        {
            var gravado = mapa.Resultado;
            if (gravado == null) return 0;

            int trocados = 0;
            Func<string, string> traduzir = caminho =>
            {
                if (string.IsNullOrWhiteSpace(caminho)) return caminho;
                // Paths not in the map stay as they were, so a map can still point into the old
                // project folder when that file was not copied.
                if (!novos.TryGetValue(Completo(caminho), out var novo)) return caminho;
                trocados++;
                return novo;
            };

            if (gravado.ArquivosDeCorte != null)
                foreach (var arquivo in gravado.ArquivosDeCorte)
                {
                    arquivo.Caminho = traduzir(arquivo.Caminho);
                    arquivo.QrCode = traduzir(arquivo.QrCode);
                }

            gravado.Relatorio = traduzir(gravado.Relatorio);
            gravado.DocumentoDeCorte = traduzir(gravado.DocumentoDeCorte);
            gravado.ArquivoDoEncaixe = traduzir(gravado.ArquivoDoEncaixe);

            return trocados;
        }

        private void TentarRegistrar(string pastaDoProjeto, MapaDeCorte mapa, string destino)
        {
            try
            {
                _projetos.RegistrarEvento(pastaDoProjeto, new EventoDoProjeto
                {
                    Tipo = "MapaMigradoParaProducao",
                    Detalhe = "Mapa " + mapa.Mapa + " copiado para a Produção",
                    Para = destino
                });
            }
            catch { /* o mapa já foi copiado; o histórico do projeto não pode travar a cópia */ }
        }

        // ---------------------------------------------------------------- 🗂️ pastas antigas

        /// <summary>
        /// Renomeia, com _migrado, as subpastas de Mapas/Cortes/Relatórios que ficaram
        /// só com arquivos já conferidos ou copiados agora. Não toca no que está em
        /// conflito ou com erro.
        /// </summary>
        public List<string> RenomearPastasAntigas(PlanoDaMigracao plano)
        {
            var renomeadas = new List<string>();

            foreach (var pasta in plano.Pastas)
            {
                var rotulo = pasta.Modelo + "\\" + Path.GetFileName(pasta.Pasta);

                // A folder with any item not copied or not already in Production stays in place,
                // so nothing still needed is hidden from its project.
                if (!pasta.PodeRenomear)
                {
                    renomeadas.Add("✗ " + rotulo + ": " + pasta.Pendencias + " arquivo(s) ainda não copiado(s) ou com conflito - ficou como está.");
                    continue;
                }

                try
                {
                    // Trailing separators are removed so the suffix joins the folder name itself
                    // and not an empty segment. If "_migrado" exists, "_migrado2" to "_migrado99"
                    // are tried; after that Move fails and the error is reported.
                    var destino = pasta.Pasta.TrimEnd('\\', '/') + SufixoMigrado;
                    for (int n = 2; Directory.Exists(destino) && n < 100; n++)
                        destino = pasta.Pasta.TrimEnd('\\', '/') + SufixoMigrado + n;

                    Directory.Move(pasta.Pasta, destino);
                    renomeadas.Add("✔ " + rotulo + " → " + Path.GetFileName(destino));
                }
                catch (Exception ex)
                {
                    renomeadas.Add("✗ " + rotulo + ": não foi possível renomear (" + ex.Message.Split('\n')[0] + ") - algum arquivo aberto?");
                }
            }

            return renomeadas;
        }

        // ---------------------------------------------------------------- auxiliares

        private ConfiguracaoCompartilhadaDeProjetosModel Config()
            => _diretorio.ObterConfiguracaoCompartilhada(out _) ?? new ConfiguracaoCompartilhadaDeProjetosModel();

        /// <summary>
        /// The list is materialised once so folder checks run a single time per call.
        /// </summary>
        private IEnumerable<ProjetoEncontrado> Projetos()
            => _projetos.ListarProjetos()
                .Where(p => !string.IsNullOrWhiteSpace(p.Pasta) && Directory.Exists(p.Pasta))
                .ToList();

        private static string Subpasta(string pastaDoProjeto, string subpasta)
        {
            if (string.IsNullOrWhiteSpace(subpasta)) return null;
            var pasta = Path.Combine(pastaDoProjeto, subpasta);
            return Directory.Exists(pasta) && Directory.EnumerateFiles(pasta, "*", SearchOption.AllDirectories).Any() ? pasta : null;
        }

        private static PastaAntigaDaMigracao NovaPasta(PlanoDaMigracao plano, string modelo, string pasta, string tipo)
        {
            var item = new PastaAntigaDaMigracao { Modelo = modelo, Pasta = pasta, Tipo = tipo };
            plano.Pastas.Add(item);
            return item;
        }

        private static ItemDaMigracao NovoItem(PlanoDaMigracao plano, PastaAntigaDaMigracao pasta, ProjetoEncontrado projeto, string tipo, string arquivo)
        {
            var item = new ItemDaMigracao
            {
                Modelo = projeto.Modelo,
                PastaDoProjeto = projeto.Pasta,
                Tipo = tipo,
                Origem = arquivo,
                RaizDaProducao = plano.RaizDaProducao
            };
            plano.Itens.Add(item);
            pasta.Itens.Add(item);
            return item;
        }

        private static MapaDeCorte LerMapa(string arquivo)
        {
            try { return new JavaScriptSerializer().Deserialize<MapaDeCorte>(File.ReadAllText(arquivo, Encoding.UTF8)); }
            catch (Exception) { return null; }
        }

        private static DateTime DataDe(string data)
            => DateTime.TryParseExact(data, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var resultado) ? resultado : DateTime.Now;

        private static string Completo(string caminho)
        {
            // An invalid path is used as written, so it can still match the same unnormalised key.
            try { return Path.GetFullPath(caminho); }
            catch (Exception) { return caminho; }
        }
    }

    /// <summary>O que a tela precisa, amarrado aqui para ela não saber de caminho nenhum.</summary>
    public class PlanoDaMigracao
    {
        public string RaizDaProducao { get; set; }
        public List<PastaAntigaDaMigracao> Pastas { get; } = new List<PastaAntigaDaMigracao>();
        public List<ItemDaMigracao> Itens { get; } = new List<ItemDaMigracao>();
        public int Contar(string situacao) => Itens.Count(i => i.Situacao == situacao);
    }

    public class PastaAntigaDaMigracao
    {
        public string Modelo { get; set; }
        public string Pasta { get; set; }
        public string Tipo { get; set; }
        public List<ItemDaMigracao> Itens { get; } = new List<ItemDaMigracao>();

        /// <summary>Quantos itens ainda não podem ir embora: nem copiados, nem já lá.</summary>
        public int Pendencias => Itens.Count(i => i.Situacao != "Copiado" && i.Situacao != "Já na Produção");

        public bool PodeRenomear => Pendencias == 0;
    }

    public class ItemDaMigracao
    {
        public string Modelo { get; set; }
        public string PastaDoProjeto { get; set; }
        public string Tipo { get; set; }
        /// <summary>Número do mapa no projeto de origem. Só mapa. Vazio em arquivo sem número.</summary>
        public string Numero { get; set; }
        /// <summary>Número que o mapa vai receber na Produção quando o do projeto já está em uso lá. Vazio quando o mapa mantém o número.</summary>
        public string NumeroNovo { get; set; }
        public bool Renomeado { get; set; }
        public string Origem { get; set; }
        public string Destino { get; set; }
        public string Situacao { get; set; }
        public string Detalhe { get; set; }
        public string RaizDaProducao { get; set; }

        public string Arquivo => Path.GetFileName(Origem ?? "");

        /// <summary>O destino como aparece na tela: curto, a partir da raiz da Produção.</summary>
        public string DestinoCurto
        {
            get
            {
                if (string.IsNullOrEmpty(Destino)) return "";
                var raiz = (RaizDaProducao ?? "").TrimEnd('\\', '/');
                if (raiz.Length > 0 && Destino.StartsWith(raiz, StringComparison.OrdinalIgnoreCase))
                    return "Producao" + Path.GetDirectoryName(Destino).Substring(raiz.Length);
                return Path.GetDirectoryName(Destino);
            }
        }
    }
}
