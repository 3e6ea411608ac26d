/*
 * Builds the queue of pending cutting files from the JSON maps in the pending-maps folder and
 * carries out the operator's actions on one file: start, cancel start, switch machine, record the
 * cut (baixa), undo it, and discard a whole nesting. The instance methods that change a map follow
 * the same path: they read it with LerMapa, which also returns the file's last-write stamp, check
 * that the map and the file are still in the expected state, move the cutting file and its QR
 * label between production folders where needed, change the map in memory, and save it through
 * Regravar. Regravar refuses the save if the stamp has changed. AcharNoPc finds files on this PC
 * and Mover moves them, and both record problems as warnings in a ResultadoDaBaixa instead of
 * throwing. Traduzir keeps each recorded path in the form its writer used.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using BridaRix.Application.Interfaces;
using BridaRix.Domain.Consumo;
using BridaRix.Domain.Projetos;

namespace BridaRix.Application
{
    /// <summary>
    /// Junta, de todos os mapas da pasta "pendentes", o que cada máquina tem que cortar (os arquivos
    /// de corte de cada mapa) e move o arquivo para "cortados" quando o operador dá baixa.
    ///
    /// Todo acesso ao mapa passa por LerMapa e toda gravação por GravacaoSeguraDeArquivo.
    /// </summary>
    public class FilaDeCorteService
    {
        /// <summary>
        /// Machine names that Montar's filter is compared against, ignoring case, using the value
        /// MaquinasDeCorte.Do gives for each file.
        /// </summary>
        public const string MaquinaLaser = "Laser";
        public const string MaquinaMesa = "Mesa";

        /// <summary>
        /// Reads the map files, returning each map with its last-write stamp, and marks a map as
        /// cut. It is built over the same working directory as this service.
        /// </summary>
        private readonly MapasDeCorteService _mapas;
        private readonly IDiretorioDeTrabalhoService _diretorio;

        public FilaDeCorteService(IDiretorioDeTrabalhoService diretorio)
        {
            _diretorio = diretorio ?? throw new ArgumentNullException("diretorio");
            _mapas = new MapasDeCorteService(null, diretorio);
        }

        /// <summary>
        /// Resolves the production folders from the working directory each time it is called. Every
        /// caller treats a null result as an unreachable company folder.
        /// </summary>
        public PastasDaProducao Producao()
        {
            return PastasDaProducao.Do(_diretorio);
        }

        /// <summary>
        /// Os arquivos de corte ainda não resolvidos dos mapas pendentes, com o contexto do mapa
        /// (modelo, talão, pares, data de corte), ordenados pela geração e pelo mapa.
        /// avisos recebe os mapas que não puderam ser lidos.
        /// </summary>
        /// <param name="maquina">"Laser", "Mesa" ou null para todas.</param>
        public List<ItemDaFilaDeCorte> Montar(string maquina, out List<string> avisos)
        {
            // Warnings start empty, so the caller always gets a list even when the queue is empty
            // or the folder is missing.
            avisos = new List<string>();
            PastasDaProducao producao = Producao();
            if (producao == null)
                throw new InvalidOperationException("A pasta da empresa não está acessível (caminho não configurado, rede fora do ar, ou o PC sem acesso ao compartilhamento).");

            List<ItemDaFilaDeCorte> itens = new List<ItemDaFilaDeCorte>();
            // A missing pending folder is not an error here: it simply gives an empty queue. An
            // unreachable company folder, by contrast, throws above.
            if (!Directory.Exists(producao.CaminhoMapasPendentes)) return itens;

            /* configuração dos tempos lida uma vez só para estimar o tempo de cada arquivo */
            ConfiguracaoDosTemposDeCorte tempos = new TemposDeCorteService(_diretorio).ObterOuPadrao(out _);
            // Only top-level files named "Mapa-*.json" are read. Subfolders and other JSON files
            // are never queued.
            foreach (string arquivo in Directory.EnumerateFiles(producao.CaminhoMapasPendentes, "Mapa-*.json", SearchOption.TopDirectoryOnly))
            {
                DateTime modificadoEm;
                MapaEncontrado encontrado = _mapas.LerMapa(arquivo, out modificadoEm);
                // An unreadable map does not stop the queue. It becomes a warning with the file
                // name and the reader's error, and the loop goes on to the next map.
                if (encontrado.Mapa == null)
                {
                    avisos.Add(Path.GetFileName(arquivo) + ": " + encontrado.Erro);
                    continue;
                }
                MapaDeCorte mapa = encontrado.Mapa;
                // Maps that the production configuration does not count are left out silently,
                // with no warning.
                if (!producao.Configuracao.Conta(mapa.Mapa)) continue;
                if (!string.IsNullOrWhiteSpace(mapa.CortadoEm)) continue; // já marcado como cortado
                List<ArquivoDeCorteGerado> arquivos = mapa.Resultado?.ArquivosDeCorte;
                if (arquivos == null || arquivos.Count == 0) continue;
                List<ResultadoGravadoDoMaterial> materiais = mapa.Resultado?.Materiais;
                // Both counts are taken once per map over all its files, resolved ones included.
                // Every queue item from the same map therefore shows the same progress, for
                // example 2 of 5.
                int doMapa = arquivos.Count;
                int cortadosNoMapa = arquivos.Count(OpcoesDeCorte.Resolvido);
                // Only files for which OpcoesDeCorte.Resolvido is false enter the queue. The
                // machine filter runs next, so a null maquina keeps every machine.
                foreach (ArquivoDeCorteGerado disponivel in arquivos.Where(a => !OpcoesDeCorte.Resolvido(a)))
                {
                    string maq = MaquinasDeCorte.Do(disponivel);
                    if (maquina != null && !string.Equals(maquina, maq, StringComparison.OrdinalIgnoreCase)) continue;
                    // The material is matched by code, trimmed and ignoring case, and the first
                    // match wins. With no match, Material stays null and Camadas falls back to 1.
                    ResultadoGravadoDoMaterial resultado = materiais?.FirstOrDefault(m => string.Equals((m.Codigo ?? "").Trim(), (disponivel.Codigo ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
                    string noPc = AcharNoPc(producao, disponivel.Caminho);
                    itens.Add(new ItemDaFilaDeCorte
                    {
                        ArquivoDoMapa = arquivo,
                        Mapa = mapa.Mapa,
                        Talao = mapa.Talao,
                        Modelo = mapa.Modelo,
                        Pares = mapa.TotalDePares(),
                        Reposicao = MapaDeReposicao.Eh(mapa), PecasDeReposicao = MapaDeReposicao.Eh(mapa) ? mapa.TotalDePecasDeReposicao() : 0,
                        DataCorte = mapa.DataCorte,
                        Codigo = disponivel.Codigo,
                        Material = resultado?.Material,
                        Camadas = disponivel.Complementar ? 1 : (disponivel.Retalho != null ? Math.Max(1, disponivel.RetalhoCamadas)
                            : Math.Max(1, resultado?.Camadas ?? 1)),
                        Complementar = disponivel.Complementar, Retalho = disponivel.Retalho, Formato = disponivel.Formato,
                        Maquina = maq,
                        NomeDoArquivo = Path.GetFileName(disponivel.Caminho ?? ""), CaminhoNoPc = noPc,
                        GeradoEm = disponivel.GeradoEm, ArquivosDoMapa = doMapa, CortadosDoMapa = cortadosNoMapa,
                        MapaLido = mapa,
                        DoEstoque = disponivel.Complementar || disponivel.Retalho != null ? null : DescreverDoEstoque(mapa, disponivel.Codigo),
                        SegundosEstimados = TemposDeCorteService.SegundosDoArquivo(tempos, disponivel, noPc),
                        IniciadoEm = disponivel.IniciadoEm
                    });
                }
            }
            // Items with no GeradoEm sort as empty text and come first. Files generated together
            // are then grouped by map.
            return itens.OrderBy(i => i.GeradoEm ?? "").ThenBy(i => i.Mapa).ToList();
        }

        /// <summary>
        /// De que sobras do estoque o material de código `codigo` sai neste mapa; null quando de nenhuma.
        /// </summary>
        private static string DescreverDoEstoque(MapaDeCorte mapa, string codigo)
        {
            // Stock leftovers that apply to the given material code come from two lists. One is
            // the leftovers recorded in the map's result. The other, only for a custom-grid map
            // that has a Guid, is the leftovers that grid would reserve.
            List<SobraUsada> as_do_mapa = new List<SobraUsada>();
            if (GradePersonalizada.Eh(mapa) && !string.IsNullOrWhiteSpace(mapa.Guid))
                as_do_mapa = GradePersonalizada.SobrasParaReservar(mapa);
            List<SobraUsada> sobras = (mapa.Resultado?.SobrasUsadas ?? new List<SobraUsada>()).Concat(as_do_mapa)
                .Where(u => string.Equals((u.Codigo ?? "").Trim(), (codigo ?? "").Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
            // Null means the material does not come from stock. The description text itself comes
            // from EstoqueDeSobras.Descrever.
            return sobras.Count == 0 ? null : EstoqueDeSobras.Descrever(sobras);
        }

        /// <summary>
        /// O item da fila que corresponde ao texto lido do QR Code: casa pelo nome do arquivo exato ou,
        /// senão, pelo final do texto lido (só letras e números), escolhendo o nome mais longo quando
        /// mais de um item casar.
        /// </summary>
        public static ItemDaFilaDeCorte AcharPeloQr(IEnumerable<ItemDaFilaDeCorte> fila, string lido)
        {
            // The surrounding quotes are removed because a scanner can send the path quoted. Blank
            // or null input matches nothing.
            string texto = (lido ?? "").Trim().Trim('"');
            if (texto.Length == 0) return null;
            string nome;
            // Path.GetFileName can throw ArgumentException on characters that are invalid in a
            // path, so the text is split on both slash kinds and the last piece is used instead.
            try { nome = Path.GetFileName(texto); }
            catch (ArgumentException) { nome = texto.Split('\\', '/').Last(); }

            List<ItemDaFilaDeCorte> comNome = (fila ?? Enumerable.Empty<ItemDaFilaDeCorte>()).Where(i => !string.IsNullOrEmpty(i.NomeDoArquivo)).ToList();
            // Only items that have a file name take part. An exact, case-insensitive match on the
            // file name beats any suffix match.
            ItemDaFilaDeCorte exato = comNome.FirstOrDefault(i => string.Equals(i.NomeDoArquivo, nome, StringComparison.OrdinalIgnoreCase));
            if (exato != null) return exato;

            // o texto lido termina com o nome do arquivo da fila (comparando só letras e números)
            string lidoLimpo = SoLetrasENumeros(texto);
            // The suffix match tolerates a garbled path. For example, "C:Cortes Laser
            // MAPA-12_A.dxf" cleans to "CCortesLaserMAPA12Adxf", which ends with "MAPA12Adxf" from
            // "MAPA-12_A.dxf". If "12_A.dxf" also matches, the longer name wins. Names whose
            // cleaned form has 4 characters or fewer, such as "a.dxf", are never matched this way.
            return comNome.Where(i => SoLetrasENumeros(i.NomeDoArquivo).Length > 4 && lidoLimpo.EndsWith(SoLetrasENumeros(i.NomeDoArquivo), StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(i => i.NomeDoArquivo.Length).FirstOrDefault();
        }

        /// <summary>Só as letras e os números ASCII do texto.</summary>
        private static string SoLetrasENumeros(string texto)
        {
            // Characters 128 and above are dropped even when they are letters, so accented letters
            // never take part in the comparison.
            return new string((texto ?? "").Where(c => c < 128 && char.IsLetterOrDigit(c)).ToArray());
        }

        /// <summary>
        /// Registra a baixa de corte de `nomeDoArquivo`, move o arquivo e o QR para "cortados"
        /// e, quando todos os arquivos do mapa estão resolvidos, marca o mapa como cortado.
        /// </summary>
        public ResultadoDaBaixa Baixar(string arquivoDoMapa, string nomeDoArquivo, double? segundosEstimados = null)
        {
            // Unlike Montar, the baixa needs the production folders even before reading, because
            // it moves files.
            PastasDaProducao producao = Producao() ?? throw new InvalidOperationException("A pasta da empresa não está acessível.");

            DateTime modificadoEm;
            MapaEncontrado encontrado = _mapas.LerMapa(arquivoDoMapa, out modificadoEm);
            // A map that cannot be read is reported in one of two ways. If the file still exists
            // it is a read error. If it is gone from pending, another terminal most likely moved
            // it.
            if (encontrado.Mapa == null)
                throw new InvalidOperationException(File.Exists(arquivoDoMapa) ? "Não foi possível ler o mapa: " + encontrado.Erro
                    : "O mapa não está mais nos pendentes (alguém já marcou como cortado ou reabriu). Atualize a lista.");

            MapaDeCorte mapa = encontrado.Mapa;
            if (!string.IsNullOrWhiteSpace(mapa.CortadoEm))
                throw new InvalidOperationException("O mapa " + mapa.Mapa + " já está marcado como cortado.");

            // The file is looked up by file name only, ignoring case, so a stale queue whose map
            // was re-nested gets a clear error instead of recording the wrong file.
            ArquivoDeCorteGerado disponivel = (mapa.Resultado?.ArquivosDeCorte ?? new List<ArquivoDeCorteGerado>())
                .FirstOrDefault(x => string.Equals(Path.GetFileName(x.Caminho ?? ""), nomeDoArquivo, StringComparison.OrdinalIgnoreCase));
            if (disponivel == null)
                throw new InvalidOperationException("O arquivo " + nomeDoArquivo + " não é mais do mapa " + mapa.Mapa + " (o encaixe foi refeito?). Atualize a lista.");
            if (!string.IsNullOrWhiteSpace(disponivel.CortadoEm))
                throw new InvalidOperationException(nomeDoArquivo + " já teve baixa (" + disponivel.CortadoEm + ").");
            // This message, unlike the one in ArquivoPendente, also includes when the file was
            // discarded.
            if (OpcoesDeCorte.Descartado(disponivel))
                throw new InvalidOperationException(nomeDoArquivo + " foi descartado em " + disponivel.DescartadoEm + ": a outra opção de corte do material " + disponivel.Codigo + " já foi cortada.");

            ResultadoDaBaixa resultado = new ResultadoDaBaixa { Mapa = mapa.Mapa, NomeDoArquivo = nomeDoArquivo };
            DateTime agora = DateTime.Now;
            // A single timestamp feeds the dated destination folder, the CortadoEm stamp and the
            // discard stamp of the other option, so all three agree.
            string destino = producao.CaminhoCortesCortadosEm(agora);
            string subpasta = PastasDaProducao.SubpastaDo(disponivel);

            string noPc = AcharNoPc(producao, disponivel.Caminho);
            // The new path is stored even when the move fails, because Mover then returns the
            // recorded path, possibly translated. A file not found only adds a warning, and the
            // baixa still goes ahead.
            disponivel.Caminho = Mover(producao, disponivel.Caminho, noPc, Path.Combine(destino, subpasta), resultado);

            // The QR path is either the recorded one or, when none is recorded, the label expected
            // next to the local file. If the recorded one cannot be found, the file next to the
            // local cutting file is tried before giving up on the QR.
            string qrGravado = disponivel.QrCode ?? (noPc != null ? EtiquetaQr.CaminhoAoLado(noPc) : null);
            string qrNoPc = AcharNoPc(producao, qrGravado) ?? (noPc != null && File.Exists(EtiquetaQr.CaminhoAoLado(noPc)) ? EtiquetaQr.CaminhoAoLado(noPc) : null);
            if (qrNoPc != null)
                disponivel.QrCode = Mover(producao, disponivel.QrCode ?? qrNoPc, qrNoPc, Path.Combine(destino, subpasta), resultado);

            // The invariant culture with a fixed pattern keeps the stamp the same on every
            // terminal, whatever its regional settings.
            disponivel.CortadoEm = agora.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            disponivel.CortadoNo = Environment.MachineName;
            if (segundosEstimados.HasValue) disponivel.SegundosEstimados = Math.Round(segundosEstimados.Value);

            // The real duration is computed only after CortadoEm has been stamped.
            resultado.SegundosReais = TempoRealDeCorte.Segundos(disponivel);
            // Stock remnants are consumed only for this one file, not for the whole map.
            resultado.Avisos.AddRange(EstoqueDeRetalhosService.UsarDosArquivos(producao, mapa, new[] { disponivel }));

            /* a outra opção de corte daquele material não precisa mais ser cortada */
            List<ArquivoDeCorteGerado> arquivosDoMapa = mapa.Resultado.ArquivosDeCorte;
            // Cutting one option of a material discards the other option. The discarded files are
            // moved to the same dated folder, each into its own subfolder.
            List<ArquivoDeCorteGerado> descartados = OpcoesDeCorte.DescartarOutraOpcao(arquivosDoMapa, disponivel, agora);
            foreach (ArquivoDeCorteGerado outro in descartados)
                MoverArquivoEQr(producao, outro, Path.Combine(destino, PastasDaProducao.SubpastaDo(outro)), resultado);
            if (descartados.Count > 0)
                resultado.Avisos.Add("Material " + disponivel.Codigo + ": " + (disponivel.Alternativa ? "cortada a opção completa no rolo" : "cortada a opção das placas + rolo")
                    + " - a outra opção saiu da fila (" + string.Join(", ", descartados.Select(x => Path.GetFileName(x.Caminho ?? ""))) + ").");

            // The counts are taken after the discards, so a discarded option already counts as
            // resolved. For example, 4 files, with this one cut and its alternative discarded, can
            // complete the map.
            resultado.ArquivosDoMapa = arquivosDoMapa.Count;
            resultado.CortadosDoMapa = arquivosDoMapa.Count(OpcoesDeCorte.Resolvido);

            // The baixa is saved before MarcarComoCortado, which receives only the map's path, so
            // that it works on the map that contains this baixa.
            Regravar(mapa, arquivoDoMapa, modificadoEm);

            if (resultado.CortadosDoMapa >= resultado.ArquivosDoMapa)
            {
                /* todos os arquivos do mapa já tiveram baixa: marca o mapa como cortado */
                try
                {
                    MudancaDeSituacaoDoMapa situacao = _mapas.MarcarComoCortado(null, arquivoDoMapa);
                    resultado.MapaCompleto = true;
                    resultado.Avisos.AddRange(situacao.Avisos);
                }
                catch (Exception erro)
                {
                    // A failure here does not undo the baixa, which is already saved. Only the
                    // first line of the error message is kept, and the operator is told to mark
                    // the map by hand.
                    resultado.Avisos.Add("Todos os arquivos tiveram baixa, mas o mapa não pôde ser marcado como cortado: " + erro.Message.Split('\n')[0] + " - marque na Central de Mapas.");
                }
            }
            return resultado;
        }

        /// <summary>
        /// Marca o arquivo como iniciado por este PC. false quando ele já estava marcado.
        /// </summary>
        public bool IniciarCorte(string arquivoDoMapa, string nomeDoArquivo, out string iniciadoEm)
        {
            MapaDeCorte mapa;
            // ArquivoPendente throws if the map was cut or cannot be read, or if the file is gone,
            // cut or discarded, so only a pending file can be started.
            ArquivoDeCorteGerado arquivo = ArquivoPendente(arquivoDoMapa, nomeDoArquivo, out mapa, out DateTime modificadoEm);
            // Only a start text that TempoRealDeCorte.Data can read as a date blocks a new start.
            // Unreadable text is overwritten. When it is blocked, the existing start is returned
            // and nothing is saved.
            if (TempoRealDeCorte.Data(arquivo.IniciadoEm).HasValue) { iniciadoEm = arquivo.IniciadoEm; return false; }

            arquivo.IniciadoEm = iniciadoEm = TempoRealDeCorte.Texto(DateTime.Now);
            arquivo.IniciadoNo = Environment.MachineName;
            Regravar(mapa, arquivoDoMapa, modificadoEm);
            return true;
        }

        /// <summary>Tira a marca de início do arquivo.</summary>
        public void CancelarInicio(string arquivoDoMapa, string nomeDoArquivo)
        {
            MapaDeCorte mapa;
            ArquivoDeCorteGerado arquivo = ArquivoPendente(arquivoDoMapa, nomeDoArquivo, out mapa, out DateTime modificadoEm);
            // When there is no start mark, the method returns without saving, so it cannot cause a
            // write conflict with another terminal.
            if (arquivo.IniciadoEm == null && arquivo.IniciadoNo == null) return;
            arquivo.IniciadoEm = null;
            arquivo.IniciadoNo = null;
            Regravar(mapa, arquivoDoMapa, modificadoEm);
        }

        /// <summary>
        /// Move o arquivo (e o QR) para a pasta de pendentes da outra máquina. Devolve os avisos
        /// (arquivo não encontrado).
        /// </summary>
        public List<string> TrocarMaquina(string arquivoDoMapa, string nomeDoArquivo, string maquina)
        {
            // An unknown machine name is rejected before the map is read.
            string destino = MaquinasDeCorte.Normalizar(maquina) ?? throw new ArgumentException("Máquina desconhecida: " + maquina + ".", "maquina");
            PastasDaProducao producao = Producao() ?? throw new InvalidOperationException("A pasta da empresa não está acessível.");
            MapaDeCorte mapa;
            ArquivoDeCorteGerado arquivo = ArquivoPendente(arquivoDoMapa, nomeDoArquivo, out mapa, out DateTime modificadoEm);

            ResultadoDaBaixa resultado = new ResultadoDaBaixa();
            // The method returns early only when both the machine derived from the file and the
            // stored Maquina already equal the target. A file whose Maquina is unset is therefore
            // still moved, and the field is filled in.
            if (MaquinasDeCorte.Do(arquivo) == destino && arquivo.Maquina == destino) return resultado.Avisos;
            MoverParaMaquina(producao, arquivo, destino, resultado);
            Regravar(mapa, arquivoDoMapa, modificadoEm);
            return resultado.Avisos;
        }

        /// <summary>
        /// Apaga o arquivo de corte anterior (e o QR dele) quando foi substituído por outro caminho.
        /// Arquivo que já teve baixa não é apagado.
        /// Devolve o aviso para mostrar em caso de falha, ou null quando tudo certo / nada para apagar.
        /// </summary>
        public static string ApagarArquivoSubstituido(ArquivoDeCorteGerado antigo, string caminhoNovo)
        {
            // Nothing is deleted when there is no old file or path, or when the old file has
            // already been cut.
            if (antigo == null || string.IsNullOrWhiteSpace(antigo.Caminho) || !string.IsNullOrWhiteSpace(antigo.CortadoEm)) return null;
            try
            {
                // Identical full paths mean the file was replaced by itself. Deleting it here
                // would remove the new file.
                if (string.Equals(Path.GetFullPath(antigo.Caminho), Path.GetFullPath(caminhoNovo ?? ""), StringComparison.OrdinalIgnoreCase)) return null;
                if (File.Exists(antigo.Caminho)) File.Delete(antigo.Caminho);   // o QR Code do arquivo sai junto
                // Without a recorded QR path, the label expected next to the old file is deleted.
                string qrCode = antigo.QrCode ?? EtiquetaQr.CaminhoAoLado(antigo.Caminho);
                if (!string.IsNullOrWhiteSpace(qrCode) && File.Exists(qrCode)) File.Delete(qrCode);
                return null;
            }
            catch (Exception erro) { return Path.GetFileName(antigo.Caminho) + ": o arquivo anterior (da outra máquina) não pôde ser apagado (" + erro.Message + ") - apague à mão para não cortar duas vezes."; }
        }

        internal static void MoverParaMaquina(PastasDaProducao producao, ArquivoDeCorteGerado arquivo, string maquina, ResultadoDaBaixa resultado)
        {
            // The machine is changed in the map even when the file cannot be found. The warning
            // then gives the folder the file must be moved to by hand.
            arquivo.Maquina = maquina;
            string pendentes = producao.CaminhoCortesPendentesDaMaquina(maquina);
            string noPc = AcharNoPc(producao, arquivo.Caminho);
            if (noPc == null)
            {
                resultado.Avisos.Add(Path.GetFileName(arquivo.Caminho ?? "") + ": não encontrado neste PC - a máquina foi trocada no mapa, mas o arquivo precisa ir para a pasta a cortar da máquina " + maquina + " (" + pendentes + ").");
                return;
            }
            arquivo.Caminho = Mover(producao, arquivo.Caminho, noPc, pendentes, resultado);
            // The QR is looked up first at its recorded path, and otherwise next to the file's
            // local path from before the move.
            string qrNoPc = AcharNoPc(producao, arquivo.QrCode) ?? (noPc != null && File.Exists(EtiquetaQr.CaminhoAoLado(noPc)) ? EtiquetaQr.CaminhoAoLado(noPc) : null);
            if (qrNoPc != null)
                arquivo.QrCode = Mover(producao, arquivo.QrCode ?? qrNoPc, qrNoPc, pendentes, resultado);
        }

        /// <summary>
        /// This is the shared check for the start, cancel-start and machine-switch actions. It
        /// returns the pending file from the map read from disk, along with that map and its stamp
        /// for Regravar. It throws, with a message for the operator, whenever the action can no
        /// longer apply.
        /// </summary>
        private ArquivoDeCorteGerado ArquivoPendente(string arquivoDoMapa, string nomeDoArquivo, out MapaDeCorte mapa, out DateTime modificadoEm)
        {
            MapaEncontrado encontrado = _mapas.LerMapa(arquivoDoMapa, out modificadoEm);
            if (encontrado.Mapa == null)
                throw new InvalidOperationException(File.Exists(arquivoDoMapa) ? "Não foi possível ler o mapa: " + encontrado.Erro
                    : "O mapa não está mais nos pendentes (alguém já marcou como cortado ou reabriu). Atualize a lista.");

            mapa = encontrado.Mapa;
            if (!string.IsNullOrWhiteSpace(mapa.CortadoEm))
                throw new InvalidOperationException("O mapa " + mapa.Mapa + " já está marcado como cortado.");

            ArquivoDeCorteGerado arquivo = (mapa.Resultado?.ArquivosDeCorte ?? new List<ArquivoDeCorteGerado>())
                .FirstOrDefault(x => string.Equals(Path.GetFileName(x.Caminho ?? ""), nomeDoArquivo, StringComparison.OrdinalIgnoreCase));
            if (arquivo == null)
                throw new InvalidOperationException("O arquivo " + nomeDoArquivo + " não é mais do mapa " + mapa.Mapa + " (o encaixe foi refeito?). Atualize a lista.");
            if (!string.IsNullOrWhiteSpace(arquivo.CortadoEm))
                throw new InvalidOperationException(nomeDoArquivo + " já teve baixa (" + arquivo.CortadoEm + ").");
            if (OpcoesDeCorte.Descartado(arquivo))
                throw new InvalidOperationException(nomeDoArquivo + " foi descartado: a outra opção de corte do material " + arquivo.Codigo + " já foi cortada.");
            return arquivo;
        }

        /// <summary>
        /// Desfaz a baixa: move o arquivo e o QR de volta para a pasta "pendentes" da máquina e
        /// limpa o CortadoEm. Se o mapa já foi marcado como cortado, ele tem que ser reaberto na
        /// Central primeiro.
        /// </summary>
        public void DesfazerBaixa(string arquivoDoMapa, string nomeDoArquivo)
        {
            PastasDaProducao producao = Producao() ?? throw new InvalidOperationException("A pasta da empresa não está acessível.");

            DateTime modificadoEm;
            MapaEncontrado encontrado = _mapas.LerMapa(arquivoDoMapa, out modificadoEm);
            // An unreadable map is reported as a map already marked as cut.
            if (encontrado.Mapa == null)
                throw new InvalidOperationException("O mapa já foi marcado como cortado - para desfazer, use \"Reabrir\" na Central de Mapas.");

            MapaDeCorte mapa = encontrado.Mapa;
            if (!string.IsNullOrWhiteSpace(mapa.CortadoEm))
                throw new InvalidOperationException("O mapa já foi marcado como cortado - para desfazer, use \"Reabrir\" na Central de Mapas.");

            ArquivoDeCorteGerado arquivo = (mapa.Resultado?.ArquivosDeCorte ?? new List<ArquivoDeCorteGerado>())
                .FirstOrDefault(x => string.Equals(Path.GetFileName(x.Caminho ?? ""), nomeDoArquivo, StringComparison.OrdinalIgnoreCase));
            // The method returns quietly when the file is gone or has no baixa, so two terminals
            // undoing the same file do not both fail.
            if (arquivo == null || string.IsNullOrWhiteSpace(arquivo.CortadoEm)) return; // já era (alguém desfez ao mesmo tempo)

            // The file goes back to its own machine's pending folder, not to the one it was cut
            // from.
            string pendentes = producao.CaminhoCortesPendentesDo(arquivo);
            ResultadoDaBaixa resultado = new ResultadoDaBaixa();
            string noPc = AcharNoPc(producao, arquivo.Caminho);
            arquivo.Caminho = Mover(producao, arquivo.Caminho, noPc, pendentes, resultado);
            // Only the recorded QR path is searched here. There is no fallback to a label next to
            // the file.
            string qrNoPc = AcharNoPc(producao, arquivo.QrCode);
            if (qrNoPc != null)
                arquivo.QrCode = Mover(producao, arquivo.QrCode, qrNoPc, pendentes, resultado);

            arquivo.CortadoEm = null;
            arquivo.CortadoNo = null;
            resultado.Avisos.AddRange(EstoqueDeRetalhosService.DevolverDosArquivos(producao, mapa, new[] { arquivo }));

            /* a outra opção daquele material, descartada pela baixa, volta para a fila */
            List<ArquivoDeCorteGerado> revertidos = OpcoesDeCorte.ReverterDescarte(mapa.Resultado.ArquivosDeCorte, arquivo.Codigo);
            foreach (ArquivoDeCorteGerado reaberto in revertidos)
                MoverArquivoEQr(producao, reaberto, producao.CaminhoCortesPendentesDo(reaberto), resultado);

            Regravar(mapa, arquivoDoMapa, modificadoEm);
            // The save has already happened, so the undo stays recorded. The warnings, such as
            // files that could not be moved back, reach the caller as a single exception.
            if (resultado.Avisos.Count > 0)
                throw new InvalidOperationException(string.Join("\n", resultado.Avisos));
        }

        /// <summary>
        /// Move o arquivo de corte (quando encontrado neste PC) e o QR Code dele para `destino`.
        /// </summary>
        private static void MoverArquivoEQr(PastasDaProducao producao, ArquivoDeCorteGerado x, string destino, ResultadoDaBaixa resultado)
        {
            string noPc = AcharNoPc(producao, x.Caminho);
            // A cutting file not found on this PC keeps its recorded path, and no warning is
            // added. The QR label is still tried.
            if (noPc != null) x.Caminho = Mover(producao, x.Caminho, noPc, destino, resultado);
            string qrGravado = x.QrCode ?? (noPc != null ? EtiquetaQr.CaminhoAoLado(noPc) : null);
            string qrNoPc = AcharNoPc(producao, qrGravado);
            if (qrNoPc != null)
                x.QrCode = Mover(producao, x.QrCode ?? qrNoPc, qrNoPc, destino, resultado);
        }

        /// <summary>
        /// Onde o arquivo está neste PC: o caminho gravado, senão o mesmo nome nas pastas do Laser e
        /// da Mesa, senão em qualquer subpasta de "cortados". null quando não achou.
        /// </summary>
        private static string AcharNoPc(PastasDaProducao producao, string gravado)
        {
            if (string.IsNullOrWhiteSpace(gravado)) return null;
            // File.Exists is tried first, and any exception from the recorded path is ignored so
            // the name-based searches below still run.
            try { if (File.Exists(gravado)) return gravado; }
            catch { }

            string nome;
            try { nome = Path.GetFileName(gravado); }
            catch { return null; }

            // The same file name is searched in the Laser folder and then the Mesa folder. This
            // finds a file recorded with another PC's drive or a folder that has since been moved.
            foreach (string pasta in new[] { producao.CaminhoCortesLaser, producao.CaminhoCortesMesa })
            {
                try
                {
                    string achado = Path.Combine(pasta, nome);
                    if (File.Exists(achado)) return achado;
                }
                catch { }
            }

            try
            {
                // As a last resort, every subfolder of the cut-files folder is searched, and the
                // first file with the same name is returned.
                if (Directory.Exists(producao.CaminhoCortesCortados))
                    return Directory.EnumerateFiles(producao.CaminhoCortesCortados, nome, SearchOption.AllDirectories).FirstOrDefault();
            }
            catch { }
            return null;
        }

        private static string Mover(PastasDaProducao producao, string gravado, string local, string pastaDestino, ResultadoDaBaixa resultado)
        {
            // When there is no local file, the recorded path is returned unchanged, with a warning
            // saying the baixa went ahead anyway.
            if (local == null)
            {
                resultado.Avisos.Add(Path.GetFileName(gravado ?? "") + ": não encontrado na pasta de cortes - a baixa foi registrada mesmo assim.");
                return gravado;
            }

            string destino = Path.Combine(pastaDestino, Path.GetFileName(local));
            // A file already in the destination is not moved. It only has its path translated.
            if (!string.Equals(Path.GetFullPath(local), Path.GetFullPath(destino), StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    Directory.CreateDirectory(pastaDestino);
                    // An existing file of the same name is never overwritten. The file stays where
                    // it was and its recorded path is kept in the recorded form.
                    if (File.Exists(destino))
                    {
                        resultado.Avisos.Add(Path.GetFileName(local) + ": já existe um arquivo com esse nome em " + pastaDestino + " - ficou onde estava.");
                        return Traduzir(producao, gravado, local, local);
                    }
                    File.Move(local, destino);
                    // Only a move that succeeds is counted.
                    resultado.ArquivosMovidos++;
                }
                catch (Exception erro)
                {
                    resultado.Avisos.Add(Path.GetFileName(local) + ": não foi possível mover (" + erro.Message.Split('\n')[0] + ") - ficou onde estava.");
                    return Traduzir(producao, gravado, local, local);
                }
            }
            return Traduzir(producao, gravado, local, destino);
        }

        /*
         * Mantém no caminho gravado o começo que é de quem gravou e troca só a parte relativa à
         * pasta acima da raiz da produção pela nova localização.
         */
        private static string Traduzir(PastasDaProducao producao, string gravado, string local, string destino)
        {
            // Without a recorded path, or when the recorded path is the local one, the local
            // result is used as is.
            if (string.IsNullOrWhiteSpace(gravado) || string.Equals(gravado, local, StringComparison.OrdinalIgnoreCase)) return destino;
            // The base is the folder above the production root. Both paths are cut relative to
            // that base, so the production folder name stays part of the relative part.
            string raiz = Path.GetDirectoryName(producao.Raiz.TrimEnd(new[] { '\\', '/' }));
            string haOLocal = Relativo(local, raiz), aOGravado = Relativo(destino, raiz);
            if (haOLocal == null || aOGravado == null || !gravado.EndsWith(haOLocal, StringComparison.OrdinalIgnoreCase)) return destino;
            // For example, suppose Raiz is "C:\Dados\Empresa" and the file was recorded as
            // "X:\Empresa\Cortes\Laser\a.dxf", found locally as
            // "C:\Dados\Empresa\Cortes\Laser\a.dxf", and moved to
            // "C:\Dados\Empresa\Cortes\Cortados\m\a.dxf". The local relative part
            // "Empresa\Cortes\Laser\a.dxf" ends the recorded path, so the result is "X:\" followed
            // by "Empresa\Cortes\Cortados\m\a.dxf".
            return gravado.Substring(0, gravado.Length - haOLocal.Length) + aOGravado;
        }

        private static string Relativo(string caminho, string raiz)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(raiz)) return null;
                string caminhoCompleto = Path.GetFullPath(caminho), raizCompleta = Path.GetFullPath(raiz).TrimEnd('\\', '/');
                string prefixo = raizCompleta + Path.DirectorySeparatorChar;
                // A path outside the base, or one that cannot be resolved, gives null, and
                // Traduzir then keeps the local destination.
                return caminhoCompleto.StartsWith(prefixo, StringComparison.OrdinalIgnoreCase) ? caminhoCompleto.Substring(prefixo.Length) : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// O que o descarte de um encaixe fez: arquivos movidos para "Descartados", peças devolvidas
        /// ao estoque de sobras e perdas de carona devolvidas a pendentes.
        /// </summary>
        public class ResultadoDoDescarte
        {
            public List<string> Avisos { get; } = new List<string>();
            public int ArquivosMovidos { get; set; }
            public int PecasDevolvidasAoEstoque { get; set; }
            public int PerdasDeVoltaAPendentes { get; set; }
            public string Pasta { get; set; }
        }

        /// <summary>
        /// The instance version reads the map from disk, refuses a map already marked as cut, makes
        /// the changes through the static version, and saves with the stamp check.
        /// </summary>
        public ResultadoDoDescarte DescartarEncaixe(string arquivoDoMapa, string quem)
        {
            PastasDaProducao producao = Producao() ?? throw new InvalidOperationException("A pasta da empresa não está acessível.");
            DateTime modificadoEm;
            MapaEncontrado encontrado = _mapas.LerMapa(arquivoDoMapa, out modificadoEm);
            if (encontrado.Mapa == null)
                throw new InvalidOperationException("Não foi possível ler o mapa: " + encontrado.Erro);
            if (!string.IsNullOrWhiteSpace(encontrado.Mapa.CortadoEm))
                throw new InvalidOperationException("O mapa " + encontrado.Mapa.Mapa + " já foi cortado - reabra-o antes de descartar o encaixe.");
            ResultadoDoDescarte resultado = DescartarEncaixe(producao, encontrado.Mapa, quem);
            Regravar(encontrado.Mapa, arquivoDoMapa, modificadoEm);
            return resultado;
        }

        /// <summary>
        /// This overload changes the map only in memory, and the caller must save it. It refuses if
        /// any file of the nesting already has a baixa, before it touches anything.
        /// </summary>
        public static ResultadoDoDescarte DescartarEncaixe(PastasDaProducao producao, MapaDeCorte mapa, string quem)
        {
            if (producao == null)
                throw new InvalidOperationException("A pasta da empresa não está acessível.");
            ResultadoDoDescarte resultado = new ResultadoDoDescarte();
            ResultadoGravadoDoMapa r = mapa?.Resultado;
            // A map with no result has nothing to discard, and the result comes back empty.
            if (r == null) return resultado; // o mapa ainda não foi para o corte

            List<ArquivoDeCorteGerado> arquivos = r.ArquivosDeCorte ?? new List<ArquivoDeCorteGerado>();
            List<ArquivoDeCorteGerado> jaCortados = arquivos.Where(a => !string.IsNullOrWhiteSpace(a.CortadoEm)).ToList();
            if (jaCortados.Count > 0)
                throw new InvalidOperationException(string.Format("{0} arquivo(s) deste encaixe já tiveram baixa na máquina (", jaCortados.Count)
                    + string.Join(", ", jaCortados.Select(a => Path.GetFileName(a.Caminho ?? ""))) + ") - desfaça a baixa no terminal antes de descartar.");

            /* os arquivos vão para "Descartados\aaaa-MM", ao lado da pasta de cortados */
            string raiz = Path.GetDirectoryName((producao.CaminhoCortesCortados ?? "").TrimEnd('\\', '/'));
            // For example, with the cut-files folder at "D:\Prod\Cortes\Cortados\", the trailing
            // slash is removed first, so the parent is "D:\Prod\Cortes" and the files go to
            // "D:\Prod\Cortes\Descartados\yyyy-MM". If there is no parent, the production root is
            // used instead.
            string destino = Path.Combine(string.IsNullOrEmpty(raiz) ? producao.Raiz : raiz, "Descartados", DateTime.Now.ToString("yyyy-MM", CultureInfo.InvariantCulture));
            ResultadoDaBaixa resultadoMover = new ResultadoDaBaixa();
            if (arquivos.Count > 0)
            {
                Directory.CreateDirectory(destino);
                foreach (ArquivoDeCorteGerado x in arquivos)
                {
                    string anterior = x.Caminho;
                    MoverArquivoEQr(producao, x, destino, resultadoMover);
                    // A file counts as moved when its recorded path changed, which Mover does only
                    // after a move succeeds.
                    if (!string.Equals(anterior, x.Caminho, StringComparison.OrdinalIgnoreCase)) resultado.ArquivosMovidos++;
                }
                resultado.Pasta = destino;
            }
            resultado.Avisos.AddRange(resultadoMover.Avisos);

            try
            {
                // A failure to return stock reservations becomes a warning, and the discard goes
                // on.
                resultado.PecasDevolvidasAoEstoque = new EstoqueDeSobrasService(producao).Alterar(e => e.Devolver(mapa.Guid, mapa.Mapa, quem, true));
            }
            catch (Exception erro) { resultado.Avisos.Add("Reservas do estoque de sobras não devolvidas: " + erro.Message.Split('\n')[0]); }

            /* as perdas das caronas voltam a pendentes e as caronas saem do mapa */
            List<ItemDoMapa> caronas = (mapa.Itens ?? new List<ItemDoMapa>()).Where(i => i.EhDeCarona()).ToList();
            if (caronas.Count > 0)
            {
                try
                {
                    List<string> liberadas = caronas.SelectMany(i => i.PerdasDaCarona).ToList();
                    new PerdasDePecasService(producao).LiberarCarona(liberadas);
                    resultado.PerdasDeVoltaAPendentes = liberadas.Count;
                    // Carpool items are removed from the map only after their losses have been
                    // released. If the release throws, the items stay in the map.
                    foreach (ItemDoMapa i in caronas) mapa.Itens.Remove(i);
                }
                catch (Exception erro) { resultado.Avisos.Add("Perdas da carona não voltaram a pendentes: " + erro.Message.Split('\n')[0]); }
            }

            // Clearing the result removes the nesting from the map, so the map no longer has
            // cutting files.
            mapa.Resultado = null;
            return resultado;
        }

        private void Regravar(MapaDeCorte mapa, string arquivoDoMapa, DateTime modificadoEm)
        {
            // Another terminal may have saved the map since it was read; writing over it would
            // lose that change, so the save is refused, as MapasDeCorteService.SalvarMapa does.
            if (File.GetLastWriteTimeUtc(arquivoDoMapa) != modificadoEm)
            {
                MapaDeCorte outro = _mapas.LerMapa(arquivoDoMapa, out DateTime carimboDoOutro).Mapa;
                throw new ConflitoDeGravacaoException(outro?.AlteradoPor, outro?.AlteradoEm);
            }
            // The stamps are set only after the conflict check passes, so a refused save leaves
            // them unchanged.
            mapa.AlteradoEm = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            mapa.AlteradoPor = Environment.UserName + " (terminal " + Environment.MachineName + ")";
            // The serializer's length limit is raised to the maximum so a large map is not
            // rejected. The JavaScriptSerializer default limit would throw for long JSON.
            GravacaoSeguraDeArquivo.GravarTexto(arquivoDoMapa, new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(mapa));
        }
    }
}
