/*
 * Keeps a per-map history of nesting results on disk. Each recording writes a JSON summary, plus a
 * JSON layout when there are layout pages, into a folder chosen per map, then appends one row per
 * material to a single semicolon-separated CSV shared by all maps. Listar reads the summaries back
 * newest first, Melhor picks the lowest-consumption complete record, and Limpar uses both to prune
 * old files. The CSV also carries an "Ativo" column that MarcarAtivoNoCsv rewrites across all rows
 * sharing the map's Guid, so after each call only the rows of the given id are marked.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using BridaRix.Domain.Consumo;

namespace BridaRix.Application
{
    public class HistoricoDeEncaixesService
    {
        /// <summary>
        /// How many of the newest records Limpar keeps no matter what, on top of the active and the
        /// best one.
        /// </summary>
        public const int ManterRecentes = 20;

        public const string NomeDaPasta = "Encaixes";
        public const string NomeDoCsv = "encaixes.csv";

        /// <summary>
        /// A record is the pair of files sharing the id prefix; only the summary file makes it
        /// visible to Listar.
        /// </summary>
        private const string SufixoResumo = ".resumo.json";
        private const string SufixoLayout = ".layout.json";

        private readonly PastasDaProducao _producao;

        public HistoricoDeEncaixesService(PastasDaProducao producao)
        {
            _producao = producao ?? throw new ArgumentNullException(nameof(producao));
        }

        /// <summary>
        /// MaxJsonLength is raised because layouts can be large, and the default limit would make
        /// Serialize and Deserialize throw on long content.
        /// </summary>
        private static JavaScriptSerializer Json()
        {
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        }

        /// <summary>
        /// One CSV in the "Sistema" folder holds the rows of every map, unlike the per-map folders.
        /// </summary>
        public string CaminhoDoCsv => Path.Combine(_producao.Caminho("Sistema"), NomeDoCsv);

        public string PastaDoMapa(MapaDeCorte mapa)
        {
            // A map with a Guid gets its own folder under that Guid; otherwise the folder comes
            // from the map number's file name, with "sem-numero" used when the map or its number
            // is null.
            var pasta = !string.IsNullOrWhiteSpace(mapa?.Guid)
                ? mapa.Guid
                : Path.GetFileNameWithoutExtension(MapaDeCorte.NomeDoArquivo(mapa?.Mapa ?? "sem-numero"));
            return Path.Combine(_producao.Caminho("Sistema"), NomeDaPasta, pasta);
        }

        public RegistroDeEncaixe Gravar(MapaDeCorte mapa, ResultadoGravadoDoMapa resultado, LayoutDoEncaixe layout, ParametrosDoEncaixe parametros, bool ativo, string origem = "Cálculo")
        {
            // When both arguments are null, the exception names resultado.
            if (mapa == null || resultado == null) throw new ArgumentNullException(resultado == null ? nameof(resultado) : nameof(mapa));

            var pasta = PastaDoMapa(mapa);
            Directory.CreateDirectory(pasta);

            var id = NovoId(pasta);
            // The id is also written into the caller's resultado object, so it carries the link to
            // this history entry.
            resultado.IdDoHistorico = id;

            var registro = new RegistroDeEncaixe
            {
                Id = id,
                MapaGuid = mapa.Guid,
                Mapa = mapa.Mapa,
                Talao = mapa.Talao,
                Modelo = mapa.Modelo ?? resultado.ModeloNoDesenho,
                Produto = mapa.Produto,
                GravadoEm = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                GravadoPor = Environment.UserName,
                Origem = origem,
                Parametros = parametros,
                Resultado = resultado,
                TemLayout = layout != null && layout.Paginas.Count > 0
            };

            // With a null layout or no pages, no layout file is written and LerLayout later
            // returns null for this id.
            if (registro.TemLayout)
            {
                File.WriteAllText(Path.Combine(pasta, id + SufixoLayout), Json().Serialize(layout), new UTF8Encoding(false));
            }

            // The summary is written after the layout, so by the time Listar can see a record, its
            // layout file already exists.
            GravacaoSeguraDeArquivo.GravarTexto(Path.Combine(pasta, id + SufixoResumo), Json().Serialize(registro));

            // The row is appended first and MarcarAtivoNoCsv runs afterwards, because marking
            // needs the new rows in the file to set them and clear the older ids of the same map.
            AcrescentarNoCsv(registro, ativo);

            if (ativo) MarcarAtivoNoCsv(mapa, id);

            return registro;
        }

        private static string NovoId(string pasta)
        {
            var id = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture);
            // Suffixes accumulate on the previous attempt: base, then base-2, then base-2-3, until
            // no summary with that id exists.
            for (var i = 2; File.Exists(Path.Combine(pasta, id + SufixoResumo)); i++)
                id = id + "-" + i;
            return id;
        }

        public List<RegistroDeEncaixe> Listar(MapaDeCorte mapa)
        {
            var resultado = new List<RegistroDeEncaixe>();
            var pasta = PastaDoMapa(mapa);
            if (!Directory.Exists(pasta)) return resultado;

            // Only summary files are enumerated; a layout file without its summary is never
            // listed.
            foreach (var arquivo in Directory.GetFiles(pasta, "*" + SufixoResumo))
            {
                try
                {
                    var registro = Json().Deserialize<RegistroDeEncaixe>(File.ReadAllText(arquivo, Encoding.UTF8));
                    // Records that deserialize without a Resultado are dropped as well as
                    // unreadable ones.
                    if (registro?.Resultado != null) resultado.Add(registro);
                }
                catch (Exception)
                {
                    /* Um registro danificado não esconde os demais. */
                }
            }

            // Ids begin with a fixed-width timestamp, so descending ordinal order means newest
            // first. Limpar relies on this order.
            return resultado.OrderByDescending(r => r.Id, StringComparer.Ordinal).ToList();
        }

        public LayoutDoEncaixe LerLayout(MapaDeCorte mapa, string id)
        {
            var arquivo = Path.Combine(PastaDoMapa(mapa), id + SufixoLayout);
            return File.Exists(arquivo) ? Json().Deserialize<LayoutDoEncaixe>(File.ReadAllText(arquivo, Encoding.UTF8)) : null;
        }

        /// <summary>
        /// O de menor consumo dentre os concluídos. Quando recebe o do desenho, só compara os que forem comparáveis a ele.
        /// </summary>
        public static RegistroDeEncaixe Melhor(IEnumerable<RegistroDeEncaixe> registros, ResultadoGravadoDoMapa referencia = null)
        {
            // Throws if registros is null. With no complete, comparable record it returns null.
            return registros.Where(r => r.Completo() && (referencia == null || RegistroDeEncaixe.Comparaveis(r.Resultado, referencia)))
                .OrderBy(r => r.ConsumoTotal())
                .FirstOrDefault();
        }

        public void MarcarAtivo(MapaDeCorte mapa, string id)
        {
            MarcarAtivoNoCsv(mapa, id);
        }

        /// <summary>Apaga os registros que não entram nos vinte mais recentes, exceto o ativo e o melhor — a pasta não cresce sem limite.</summary>
        public int Limpar(MapaDeCorte mapa, string idAtivo)
        {
            var registros = Listar(mapa);
            // With twenty or fewer records nothing is deleted and the result is 0.
            if (registros.Count <= ManterRecentes) return 0;

            // Takes the first twenty, which are the newest because of Listar's ordering.
            var manter = new HashSet<string>(registros.Take(ManterRecentes).Select(r => r.Id), StringComparer.Ordinal);
            if (!string.IsNullOrEmpty(idAtivo)) manter.Add(idAtivo);

            // The best is chosen over all records with no reference, so it is kept even when it is
            // older than the newest twenty.
            var melhor = Melhor(registros);
            if (melhor != null) manter.Add(melhor.Id);

            var apagados = 0;
            // Example: with 25 records, the active one among the newest and the best at position
            // 23, the 4 others are deleted.
            foreach (var registro in registros.Where(r => !manter.Contains(r.Id)))
            {
                // Only the JSON files are removed; the rows for that id remain in the CSV.
                if (ApagarArquivos(mapa, registro.Id)) apagados++;
            }
            return apagados;
        }

        public bool Excluir(MapaDeCorte mapa, string id)
        {
            return ApagarArquivos(mapa, id);
        }

        /// <summary>
        /// Returns true even when neither file existed, and false only when an exception occurs,
        /// which may leave the layout file behind if the summary was already deleted.
        /// </summary>
        private bool ApagarArquivos(MapaDeCorte mapa, string id)
        {
            try
            {
                var pasta = PastaDoMapa(mapa);
                foreach (var sufixo in new[] { SufixoResumo, SufixoLayout })
                {
                    var caminho = Path.Combine(pasta, id + sufixo);
                    if (File.Exists(caminho)) File.Delete(caminho);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Uma linha por material.
        /// </summary>
        private void AcrescentarNoCsv(RegistroDeEncaixe r, bool ativo)
        {
            var arquivo = CaminhoDoCsv;
            Directory.CreateDirectory(Path.GetDirectoryName(arquivo));

            var sb = new StringBuilder();
            // A new file starts with the header. An existing one has its header widened first if
            // it has fewer columns than Colunas.
            var criado = !File.Exists(arquivo);
            if (criado)
                sb.Append(string.Join(";", Colunas)).Append("\r\n");
            else
                AtualizarCabecalho(arquivo);

            var estrategia = r.Parametros?.Estrategia?.Descrever(null) ?? "";

            foreach (var m in r.Resultado.Materiais)
            {
                // The layer count comes from the parameters entry whose code matches ignoring
                // case, and falls back to the material's own value.
                var param = r.Parametros?.Materiais?.FirstOrDefault(p => string.Equals(p.Codigo, m.Codigo, StringComparison.OrdinalIgnoreCase));

                // The cell order must match Colunas, since MarcarAtivoNoCsv finds Ativo and
                // MapaGuid by position. Ratios are multiplied by 100, so 0.0312 becomes "3,12".
                var linha = new[]
                {
                    r.Id, Data(r.Resultado.CalculadoEm ?? r.GravadoEm), r.Resultado.CalculadoPor ?? r.GravadoPor, r.Origem,
                    r.Mapa, r.Talao, r.Modelo, r.Produto,
                    m.Codigo, m.Material, Num(m.LarguraMm, "0"), (param?.Camadas ?? m.Camadas).ToString(PtBr),
                    Num(m.MlPcp, "0.0000"), m.MlCalculado.HasValue ? Num(m.MlCalculado.Value, "0.0000") : "",
                    m.Diferenca.HasValue ? Num(m.Diferenca.Value * 100, "0.00") : "", m.Aproveitamento.HasValue ? Num(m.Aproveitamento.Value * 100, "0.00") : "",
                    m.ComprimentoMm.HasValue ? Num(m.ComprimentoMm.Value, "0") : "",
                    estrategia, r.Parametros?.DescreverOpcoes() ?? "", r.Parametros?.Agrupamento ?? r.Resultado.NumeracaoAgrupada ?? "",
                    Num(r.Resultado.Segundos, "0.0"), r.Resultado.Cancelado ? "Sim" : "", ativo ? "Sim" : "", r.MapaGuid,
                    // A partir daqui as colunas já existentes permanecem onde estavam.
                    m.Unidade ?? "",
                    UnidadesDeConsumo.EhMetroQuadrado(m.Unidade) && m.LarguraMm > 0
                        ? Num(UnidadesDeConsumo.MetrosQuadrados(m.MlPcp, m.LarguraMm), "0.0000") : "",
                    UnidadesDeConsumo.EhMetroQuadrado(m.Unidade) && m.LarguraMm > 0 && m.MlCalculado.HasValue
                        ? Num(UnidadesDeConsumo.MetrosQuadrados(m.MlCalculado.Value, m.LarguraMm), "0.0000") : "",
                    Num(m.AncoragemMm, "0.##")
                };
                // Each cell is sanitized, so a stray semicolon or line break cannot shift columns
                // or split a row.
                sb.Append(string.Join(";", linha.Select(Celula))).Append("\r\n");
            }

            // The BOM is written only when the file is created; appends use no BOM so none lands
            // mid-file.
            if (criado)
                File.WriteAllText(arquivo, sb.ToString(), new UTF8Encoding(true));
            else
                File.AppendAllText(arquivo, sb.ToString(), new UTF8Encoding(false));
        }

        /// <summary>
        /// Versões anteriores não sabiam das colunas novas; como cada linha sai com vinte e oito, o arquivo ficaria inconsistente.
        /// Só o cabeçalho é trocado — as linhas antigas continuam válidas, as novas é que excedem.
        /// </summary>
        private static void AtualizarCabecalho(string arquivo)
        {
            try
            {
                var linhas = File.ReadAllLines(arquivo, Encoding.UTF8);
                // Nothing is done when the file is empty or its header already has at least as
                // many columns as Colunas.
                if (linhas.Length == 0 || linhas[0].Split(';').Length >= Colunas.Length) return;

                linhas[0] = string.Join(";", Colunas);
                var temporario = arquivo + ".tmp";
                // The header is written to a temporary file that is then copied over the original
                // and deleted.
                File.WriteAllText(temporario, string.Join("\r\n", linhas) + "\r\n", new UTF8Encoding(true));
                File.Copy(temporario, arquivo, true);
                File.Delete(temporario);
            }
            catch (Exception)
            {
                /* Sem o cabeçalho novo o que foi gravado continua válido. */
            }
        }

        private void MarcarAtivoNoCsv(MapaDeCorte mapa, string id)
        {
            var arquivo = CaminhoDoCsv;
            // Without a CSV, or for a map with no Guid, no flags change, because rows are matched
            // by the MapaGuid column.
            if (!File.Exists(arquivo) || string.IsNullOrWhiteSpace(mapa?.Guid)) return;

            var linhas = File.ReadAllLines(arquivo, Encoding.UTF8).ToList();
            var trocou = false;

            // Starts at 1 to skip the header.
            for (var i = 1; i < linhas.Count; i++)
            {
                var colunas = linhas[i].Split(';');
                // Rows too short to have a Guid column are left alone.
                if (colunas.Length <= ColunaGuid || !string.Equals(colunas[ColunaGuid], mapa.Guid, StringComparison.OrdinalIgnoreCase)) continue;

                var ativo = string.Equals(colunas[ColunaId], id, StringComparison.Ordinal) ? "Sim" : "";
                // Rows that already hold the right value are skipped, so the file is rewritten
                // only when something changed.
                if (colunas[ColunaAtivo] == ativo) continue;

                colunas[ColunaAtivo] = ativo;
                linhas[i] = string.Join(";", colunas);
                trocou = true;
            }

            if (!trocou) return;

            var temporario = arquivo + ".tmp";
            File.WriteAllText(temporario, string.Join("\r\n", linhas) + "\r\n", new UTF8Encoding(true));
            File.Copy(temporario, arquivo, true);
            File.Delete(temporario);
        }

        /// <summary>
        /// pt-BR uses a comma as the decimal separator, so 1234.5 with "0.0" becomes "1234,5"; the
        /// formats used have no grouping separator.
        /// </summary>
        private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

        private static readonly string[] Colunas = {
            "Id", "Data", "Usuario", "Origem", "Mapa", "Talao", "Modelo", "Produto",
            "Codigo", "Material", "LarguraMm", "Camadas", "ConsumoPcpML", "ConsumoEncaixeML",
            "DiferencaPct", "AproveitamentoPct", "ComprimentoMm", "Estrategia", "Opcoes", "Agrupamento",
            "Segundos", "Parcial", "Ativo", "MapaGuid", "Unidade", "ConsumoPcpM2", "ConsumoEncaixeM2", "AncoragemMm"
        };

        /// <summary>
        /// These must match the positions of "Ativo", "MapaGuid" and "Id" in Colunas.
        /// </summary>
        private const int ColunaAtivo = 22;
        private const int ColunaGuid = 23;
        private const int ColunaId = 0;

        private static string Num(double valor, string formato)
        {
            return valor.ToString(formato, PtBr);
        }

        private static string Data(string valor)
        {
            // Timestamps in yyyy-MM-dd HH:mm:ss are rewritten as dd/MM/yyyy HH:mm:ss. Any other
            // text passes through unchanged, and null becomes empty.
            return DateTime.TryParseExact(valor, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var data)
                ? data.ToString("dd/MM/yyyy HH:mm:ss", PtBr) : valor ?? "";
        }

        private static string Celula(string texto)
        {
            // Cells are never quoted, so semicolons become commas, line breaks become spaces and
            // double quotes become single quotes.
            return (texto ?? "").Replace(";", ",").Replace("\r", " ").Replace("\n", " ").Replace("\"", "'");
        }
    }
}
