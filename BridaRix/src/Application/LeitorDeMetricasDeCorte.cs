/*
 * Measures a cut file by its extension: DXF entities are turned into point paths handed to a
 * MedidorDeCorte, while HPGL pen commands are summed directly into cut length, travel and starts.
 * Ler is the entry point: it builds a key from file name, size and write time and looks it up in a
 * process-wide dictionary loaded once from a JSON file in local application data. Only on a miss
 * does it parse the file, store the result and rewrite the JSON. The dictionary is touched only
 * under Trava, while parsing runs outside it.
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
    /// <summary>
    /// Mede um arquivo de corte: o comprimento cortado, a distância em vazio entre os
    /// cortes e a quantidade de inícios de corte. Lê DXF e HPGL.
    /// </summary>
    public static class LeitorDeMetricasDeCorte
    {
        // HPGL: 40 unidades por milímetro.
        private const double UnidadesHpglPorMm = 40.0;

        /// <summary>
        /// Caps only what GravarCache writes to disk; the in-memory dictionary keeps growing for
        /// the life of the process.
        /// </summary>
        private const int MaximoDeEntradas = 2000;

        /// <summary>
        /// Null until the first Ler; CarregarCache fills it once, and every later read and write
        /// goes through it under Trava.
        /// </summary>
        private static Dictionary<string, MetricasDoArquivoDeCorte> _cache;
        private static readonly object Trava = new object();
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // Cache local da máquina (%LOCALAPPDATA%\IS Studio). Invalida sozinho quando o
        // arquivo muda (nome+tamanho+carimbo).
        private static string CaminhoDoCache
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "IS Studio", "cache-tempos-de-corte.json");
            }
        }

        /// <summary>
        /// Returns null when the path is malformed or missing, the extension is neither DXF nor
        /// HPGL, or reading fails; those nulls are not cached, so the next call tries again.
        /// </summary>
        public static MetricasDoArquivoDeCorte Ler(string caminho)
        {
            FileInfo info;
            try
            {
                info = new FileInfo(caminho);
                if (!info.Exists) return null;
            }
            catch (ArgumentException) { return null; } // caminho malformado — sem estimativa desse arquivo
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }

            // A change in size or write time yields a new key, so an edited file is parsed again
            // while its old entry stays; e.g. a 1234-byte "a.dxf" gives "A.DXF|1234|" followed by
            // its UTC ticks.
            string chave = info.Name.ToUpperInvariant() + "|" + info.Length.ToString(Inv) + "|"
                           + info.LastWriteTimeUtc.Ticks.ToString(Inv);

            lock (Trava)
            {
                CarregarCache();
                MetricasDoArquivoDeCorte emCache;
                if (_cache.TryGetValue(chave, out emCache)) return emCache;
            }

            // Parsing runs outside the lock so a slow file doesn't hold up other lookups; two
            // threads may parse the same file, and the later write to the key wins.
            MetricasDoArquivoDeCorte metricas;
            try
            {
                string extensao = info.Extension.ToLowerInvariant();
                if (extensao == ".dxf") metricas = LerDxf(info.FullName);
                else if (extensao == ".plt" || extensao == ".hpgl" || extensao == ".hpg") metricas = LerHpgl(info.FullName);
                else return null;
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }

            // Each new entry rewrites the whole JSON file.
            lock (Trava) { _cache[chave] = metricas; GravarCache(); }
            return metricas;
        }

        // Cache em disco: um JSON chave→métricas no LocalAppData da máquina. Qualquer falha
        // de cache é tratada como cache vazio.
        private static void CarregarCache()
        {
            // Loads from disk only once per process; after that the in-memory dictionary is what
            // is consulted.
            if (_cache != null) return;
            var cache = new Dictionary<string, MetricasDoArquivoDeCorte>(StringComparer.Ordinal);
            // Assigned before reading, so a missing or corrupt file still leaves an empty, usable
            // cache, and the read is not retried.
            _cache = cache;
            try
            {
                if (!File.Exists(CaminhoDoCache)) return;
                var leitor = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                var dados = leitor.Deserialize<Dictionary<string, MetricasDoArquivoDeCorte>>(
                    File.ReadAllText(CaminhoDoCache, Encoding.UTF8));
                if (dados != null)
                    foreach (var par in dados) cache[par.Key] = par.Value;
            }
            catch (Exception) { } // arquivo ruim: repara na próxima gravação
        }

        private static void GravarCache()
        {
            try
            {
                // Over the cap, writes only the last MaximoDeEntradas entries in the dictionary's
                // enumeration order; e.g. 2005 entries skip the first 5.
                var dados = _cache.Count > MaximoDeEntradas
                    ? _cache.Skip(_cache.Count - MaximoDeEntradas).ToDictionary(p => p.Key, p => p.Value)
                    : _cache;
                Directory.CreateDirectory(Path.GetDirectoryName(CaminhoDoCache));
                File.WriteAllText(CaminhoDoCache,
                    new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(dados),
                    new UTF8Encoding(false));
            }
            catch (Exception) { } // cache é ganho de tempo, não fonte de verdade
        }

        public static MetricasDoArquivoDeCorte LerDxf(string caminho)
        {
            var medidor = new MedidorDeCorte();

            // Varre pares (código de grupo, valor) do DXF mantendo só o estado da entidade corrente.
            bool emEntities = false;
            // Name of the entity being read; null outside ENTITIES and right after a SECTION name,
            // so those fields are ignored.
            string tipo = null;
            var xs = new List<double>();
            var ys = new List<double>();
            // Vertices of an old-style POLYLINE, collected across its VERTEX entities until
            // SEQEND.
            var pxs = new List<double>();
            var pys = new List<double>();
            bool fechado = false, polyAberta = false, polyFechada = false;
            double cx = 0, cy = 0, raio = 0, a0 = 0, a1 = 360, x2 = 0, y2 = 0;

            // Runs when the next group code 0 arrives, so each entity is measured only after all
            // of its fields have been read.
            void Encerrar()
            {
                switch (tipo)
                {
                    case "POLYLINE":
                        polyAberta = true;
                        polyFechada = fechado;
                        pxs.Clear(); pys.Clear();
                        break;
                    // Each VERTEX contributes only its first x/y pair.
                    case "VERTEX" when polyAberta && xs.Count > 0 && ys.Count > 0:
                        pxs.Add(xs[0]); pys.Add(ys[0]);
                        break;
                    case "SEQEND" when polyAberta:
                        medidor.Caminho(pxs, pys, polyFechada);
                        polyAberta = false;
                        break;
                    case "SPLINE":
                    // Every 10/20 pair collected for the entity forms one path.
                    case "LWPOLYLINE":
                        medidor.Caminho(xs, ys, fechado);
                        break;
                    case "LINE" when xs.Count > 0 && ys.Count > 0:
                        medidor.Caminho(new[] { xs[0], x2 }, new[] { ys[0], y2 }, false);
                        break;
                    case "CIRCLE":
                        Arco(medidor, cx, cy, raio, 0, 360);
                        break;
                    case "ARC":
                        Arco(medidor, cx, cy, raio, a0, a1);
                        break;
                }
            }

            using (var leitor = new StreamReader(caminho, Encoding.UTF8, true, 65536))
            {
                while (true)
                {
                    string s1 = leitor.ReadLine();
                    string s2 = leitor.ReadLine();
                    if (s1 == null || s2 == null) break;

                    int codigo;
                    // A pair whose first line is not an integer is skipped whole.
                    if (!int.TryParse(s1.Trim(), NumberStyles.Integer, Inv, out codigo)) continue;
                    string valor = s2.Trim();

                    if (codigo == 0)
                    {
                        // Flushes the previous entity before resetting; a0 = 0 and a1 = 360 make
                        // an ARC without angles a full circle, and raio = 0 makes Arco skip one
                        // without a radius.
                        if (emEntities) Encerrar();
                        tipo = valor;
                        xs.Clear(); ys.Clear();
                        fechado = false; a0 = 0; a1 = 360; raio = 0;
                        // ENDSEC comes after the flush above, so the section's last entity is
                        // still measured.
                        if (valor == "ENDSEC") { emEntities = false; tipo = null; }
                    }
                    else if (tipo == "SECTION" && codigo == 2)
                    {
                        emEntities = valor == "ENTITIES";
                        tipo = null;
                    }
                    else if (emEntities && tipo != null)
                    {
                        double num;
                        bool ehNum = double.TryParse(valor, NumberStyles.Float, Inv, out num);
                        switch (codigo)
                        {
                            case 10:
                                if (!ehNum) break;
                                // Circles and arcs keep a single center, while other entities
                                // accumulate every point in order.
                                if (tipo == "CIRCLE" || tipo == "ARC") cx = num; else xs.Add(num);
                                break;
                            case 20:
                                if (!ehNum) break;
                                if (tipo == "CIRCLE" || tipo == "ARC") cy = num; else ys.Add(num);
                                break;
                            case 11 when ehNum && tipo == "LINE": x2 = num; break;
                            case 21 when ehNum && tipo == "LINE": y2 = num; break;
                            case 40 when ehNum: raio = num; break;
                            case 50 when ehNum: a0 = num; break;
                            case 51 when ehNum: a1 = num; break;
                            case 70:
                                // o flag 70 de um VERTEX não diz se a polilinha é fechada.
                                if (ehNum && tipo != "VERTEX") fechado = (((int)num) & 1) == 1;
                                break;
                        }
                    }
                }
            }
            if (polyAberta) medidor.Caminho(pxs, pys, polyFechada); // POLYLINE sem SEQEND

            return medidor.Metricas;
        }

        /// <summary>O arco, percorrido em passos de no máximo 10 graus (no mínimo 8 passos).</summary>
        private static void Arco(MedidorDeCorte medidor, double cx, double cy, double r,
            double a0, double a1)
        {
            if (r <= 0) return;

            // Sweep is normalized into (0, 360]: a0 350 and a1 10 give -340, then 20; equal angles
            // give 360, a full circle.
            double varredura = a1 - a0;
            while (varredura <= 0) varredura += 360;
            // A 20-degree sweep gives 8 steps (9 points); a full circle gives 36 steps (37
            // points).
            int passos = Math.Max(8, (int)Math.Ceiling(varredura / 10.0));

            var arcoXs = new List<double>();
            var arcoYs = new List<double>();
            for (int i = 0; i <= passos; i++)
            {
                // Angles are in degrees, counterclockwise from a0.
                double rad = (a0 + varredura * i / passos) * Math.PI / 180.0;
                arcoXs.Add(cx + r * Math.Cos(rad));
                arcoYs.Add(cy + r * Math.Sin(rad));
            }
            medidor.Caminho(arcoXs, arcoYs, false);
        }

        public static MetricasDoArquivoDeCorte LerHpgl(string caminho)
        {
            var resultado = new MetricasDoArquivoDeCorte();
            double x = 0, y = 0;
            bool abaixada = false;

            // ';' encerra o comando; só PU, PD e PA são considerados, em coordenadas absolutas.
            string texto = File.ReadAllText(caminho, Encoding.ASCII);
            // Position and pen state carry across commands; the pen starts up at (0,0), so the
            // first move counts as travel from the origin.
            foreach (string bruto in texto.Split(';'))
            {
                string comando = bruto.Trim();
                if (comando.Length < 2) continue;

                string nome = comando.Substring(0, 2).ToUpperInvariant();
                if (nome != "PU" && nome != "PD" && nome != "PA") continue;

                // PA leaves the pen as it was and only moves.
                if (nome == "PU") { abaixada = false; }
                else if (nome == "PD")
                {
                    // Only an up-to-down change counts a start, so repeated PD counts once; a PD
                    // without coordinates still counts.
                    if (!abaixada) resultado.Inicios++;
                    abaixada = true;
                }

                List<double> pares = comando.Substring(2).Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s =>
                    {
                        double v;
                        // Unparseable tokens become NaN instead of being dropped, so the following
                        // x/y pairs stay aligned.
                        return double.TryParse(s, NumberStyles.Float, Inv, out v) ? v : double.NaN;
                    }).ToList();

                // A trailing unpaired value is ignored.
                for (int i = 0; i + 1 < pares.Count; i += 2)
                {
                    // A skipped pair leaves the position unchanged.
                    if (double.IsNaN(pares[i]) || double.IsNaN(pares[i + 1])) continue;

                    // Example: from (0,0) with the pen up, PD400,0 then PD400,300 add 10 mm and
                    // 7.5 mm of cut, 17.5 mm in all, with one start.
                    double xNovo = pares[i] / UnidadesHpglPorMm;
                    double yNovo = pares[i + 1] / UnidadesHpglPorMm;
                    double comprimento = Math.Sqrt((xNovo - x) * (xNovo - x) + (yNovo - y) * (yNovo - y));

                    if (abaixada) resultado.CorteMm += comprimento;
                    else resultado.DeslocamentoMm += comprimento;

                    x = xNovo;
                    y = yNovo;
                }
            }

            return resultado;
        }
    }
}
