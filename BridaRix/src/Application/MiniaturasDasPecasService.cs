using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using BrineZo.Domain.Geometria;
using BridaRix.Domain.Consumo;

namespace BridaRix.Application
{
    /// <summary>
    /// Guarda em <c>Miniaturas/(modelo).json</c> da Produção uma miniatura de cada peça lida do
    /// arquivo de corte (<see cref="Gravar"/>) e a devolve por modelo, tipo e numeração.
    /// </summary>
    public class MiniaturasDasPecasService
    {
        /// <summary>
        /// Quanto a simplificação de cada traço pode afastar a polilinha do traço original, em milímetros.
        /// </summary>
        public const double ToleranciaMm = 0.15;

        private readonly PastasDaProducao _producao;
        private readonly Dictionary<string, MiniaturasDoModelo> _cache =
            new Dictionary<string, MiniaturasDoModelo>(StringComparer.OrdinalIgnoreCase);

        public MiniaturasDasPecasService(PastasDaProducao producao)
        {
            _producao = producao ?? throw new InvalidOperationException("A pasta da Produção não está acessível.");
        }

        private string Pasta => Path.Combine(_producao.DoSistema, "Miniaturas");

        /// <summary>O .json do modelo — limpando cada caractere do nome que o Windows rejeita em caminho.</summary>
        public string CaminhoDo(string modelo)
        {
            var limpo = new string((modelo ?? "sem-modelo").Trim().Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
            return Path.Combine(Pasta, (limpo.Length > 0 ? limpo : "sem-modelo") + ".json");
        }

        /// <summary>
        /// Acrescenta (ou substitui, pelo nome da peça) no .json de cada modelo a miniatura das peças
        /// que a leitura do arquivo de corte reconheceu, e ordena de novo por tipo e numeração.
        /// Devolve quantas miniaturas foram gravadas.
        ///
        /// O arquivo fica travado para os outros enquanto é lido e regravado; se estiver ocupado,
        /// tenta de novo algumas vezes.
        /// </summary>
        public int Gravar(IDictionary<string, GeometriaDaPeca> geometrias, IEnumerable<PecaDoDesenho> pecas)
        {
            // Duplicate piece names, compared case-insensitively, keep only the first; pieces with
            // null or empty names are dropped.
            var pecasPorNome = (pecas ?? Enumerable.Empty<PecaDoDesenho>())
                .Where(p => !string.IsNullOrEmpty(p.NomePeca))
                .GroupBy(p => p.NomePeca, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            var minis = new List<MiniaturaDePeca>();
            foreach (var kv in geometrias ?? new Dictionary<string, GeometriaDaPeca>())
            {
                // A geometry whose name has no matching piece is skipped, so the returned count
                // can be smaller than geometrias.Count.
                if (kv.Value == null || !pecasPorNome.TryGetValue(kv.Key, out var peca)) continue;
                var minif = De(kv.Value, peca);
                if (minif != null) minis.Add(minif);
            }

            Directory.CreateDirectory(Pasta);
            // Pieces with a null model fall into the "" group, which CaminhoDo maps to
            // sem-modelo.json.
            foreach (var grupo in minis.GroupBy(m => m.Modelo ?? "", StringComparer.OrdinalIgnoreCase))
            {
                var caminho = CaminhoDo(grupo.Key);
                // There is no upper bound in the loop itself; the exception filter ends it, since
                // once tentativa reaches 20 the IOException is no longer caught and propagates to
                // the caller.
                for (var tentativa = 0; ; tentativa++)
                {
                    try
                    {
                        // FileShare.None makes another writer's open fail with IOException, which
                        // the catch below turns into a retry after 250 ms, so a busy file waits up
                        // to about 20 × 250 ms = 5 s.
                        using (var fs = new FileStream(caminho, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                        {
                            // Lendo e reescrevendo no mesmo handle: lê-se e grava-se
                            // enquanto nenhum outro processo olha o mesmo arquivo.
                            string atual;
                            // leaveOpen is true so disposing the reader does not close fs; the
                            // same locked handle is then truncated and rewritten below.
                            using (var sr = new StreamReader(fs, Encoding.UTF8, true, 4096, true)) atual = sr.ReadToEnd();

                            var m = Desserializar(atual);
                            m.Modelo = grupo.Key;
                            foreach (var mini in grupo)
                            {
                                // A piece with the same name (case ignored) replaces the stored
                                // one, so regravar a model never duplicates pieces.
                                m.Pecas.RemoveAll(p => string.Equals(p.Nome, mini.Nome, StringComparison.OrdinalIgnoreCase));
                                m.Pecas.Add(mini);
                            }
                            // A ordem: tipo e numeração.
                            m.Pecas = m.Pecas.OrderBy(p => p.Tipo).ThenBy(p => p.Numeracao).ToList();

                            var bytes = new UTF8Encoding(false).GetBytes(Serializador().Serialize(m));
                            // Rewind and truncate before writing: without SetLength(0), a shorter
                            // JSON than the old one would leave stale bytes after it and corrupt
                            // the file.
                            fs.Position = 0;
                            fs.SetLength(0);
                            fs.Write(bytes, 0, bytes.Length);
                            // The cache is refreshed only after a successful write, so Ler in this
                            // instance sees the merged list without rereading the file.
                            _cache[grupo.Key] = m;
                        }
                        break;
                    }
                    catch (IOException) when (tentativa < 20) { Thread.Sleep(250); }
                }
            }
            return minis.Count;
        }

        /// <summary>A geometria lida do arquivo -> a miniatura (elementos com os pontos já simplificados).</summary>
        public static MiniaturaDePeca De(GeometriaDaPeca g, PecaDoDesenho peca)
        {
            var mini = new MiniaturaDePeca
            {
                Nome = g.Nome ?? peca.NomePeca,
                Modelo = peca.Modelo,
                Tipo = peca.TipoPeca,
                Numeracao = peca.Numeracao,
                Simetria = peca.Simetria,
                AtualizadaEm = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            };
            // The box uses the simplified but unrounded points; each edge is rounded to 0.1 mm
            // afterwards, as the stored pairs are.
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            foreach (var el in g.Elementos ?? new List<ElementoDeCorte>())
            {
                var elx = new MiniaturaDoElemento { E = el.Elemento, C = el.Rgb };
                foreach (var t in el.Tracos ?? new List<TracoDeCorte>())
                {
                    var pontos = Simplificar(t.Pontos ?? new List<Ponto2D>(), ToleranciaMm);
                    // A stroke that simplifies to fewer than two points cannot be drawn and is
                    // left out; an element with no strokes left is not added.
                    if (pontos.Count < 2) continue;
                    var pares = new double[pontos.Count * 2];
                    for (var i = 0; i < pontos.Count; i++)
                    {
                        // Coordinates are stored rounded to 0.1 mm, e.g. 12.34 becomes 12.3, which
                        // is coarser than ToleranciaMm.
                        pares[2 * i] = Math.Round(pontos[i].X, 1); pares[2 * i + 1] = Math.Round(pontos[i].Y, 1);
                        minX = Math.Min(minX, pontos[i].X); minY = Math.Min(minY, pontos[i].Y);
                        maxX = Math.Max(maxX, pontos[i].X); maxY = Math.Max(maxY, pontos[i].Y);
                    }
                    elx.T.Add(new MiniaturaDoTraco { F = t.Fechado, P = pares });
                }
                if (elx.T.Count > 0) mini.Elementos.Add(elx);
            }
            if (mini.Elementos.Count == 0) return null;          // sem traço: nada a mostrar
            mini.Caixa = new[] { Math.Round(minX, 1), Math.Round(minY, 1), Math.Round(maxX, 1), Math.Round(maxY, 1) };
            return mini;
        }

        /// <summary>
        /// Ramer–Douglas–Peucker: cada ponto descartado fica a no máximo <paramref name="tol"/>
        /// da polilinha que sobra.
        /// </summary>
        private static List<Ponto2D> Simplificar(List<Ponto2D> pts, double tol)
        {
            if (pts.Count <= 2) return pts.ToList();
            var manter = new bool[pts.Count];
            // The endpoints are always kept, so a closed stroke keeps its start point repeated at
            // the end.
            manter[0] = manter[pts.Count - 1] = true;
            // An explicit stack instead of recursion keeps long strokes from overflowing the call
            // stack.
            var pilha = new Stack<int[]>();
            pilha.Push(new[] { 0, pts.Count - 1 });
            while (pilha.Count > 0)
            {
                var ij = pilha.Pop();
                int i = ij[0], j = ij[1];
                // Starting maiorD at tol means a point is kept only when it lies strictly farther
                // than tol from the chord; when none does, the span collapses to its endpoints.
                int maiorK = -1; var maiorD = tol;
                for (var k = i + 1; k < j; k++)
                {
                    var d = Distancia(pts[k], pts[i], pts[j]);
                    if (d > maiorD) { maiorD = d; maiorK = k; }
                }
                if (maiorK >= 0) { manter[maiorK] = true; pilha.Push(new[] { i, maiorK }); pilha.Push(new[] { maiorK, j }); }
            }
            var o = new List<Ponto2D>();
            for (var i = 0; i < pts.Count; i++) if (manter[i]) o.Add(pts[i]);
            return o;
        }

        // Distância do ponto à reta que passa por a e b (ou ao ponto a, quando a e b coincidem).
        private static double Distancia(Ponto2D p, Ponto2D a, Ponto2D b)
        {
            var dx = b.X - a.X; var dy = b.Y - a.Y;
            var d2 = dx * dx + dy * dy;
            // When a and b coincide, as at the ends of a closed stroke, the line is undefined, so
            // the distance to a is used instead.
            if (d2 < 1e-12) return Math.Sqrt((p.X - a.X) * (p.X - a.X) + (p.Y - a.Y) * (p.Y - a.Y));
            // Cross-product form: |dy·px − dx·py + bx·ay − by·ax| / |ab|. For a=(0,0), b=(10,0),
            // p=(5,2) it gives 20/10 = 2.
            return Math.Abs(dy * p.X - dx * p.Y + b.X * a.Y - b.Y * a.X) / Math.Sqrt(d2);
        }

        public MiniaturasDoModelo Ler(string modelo)
        {
            // The cache key matches the one Gravar uses (grupo.Key), ignoring case, so a model
            // written here is found without going to disk.
            if (_cache.TryGetValue(modelo ?? "", out var m)) return m;
            m = new MiniaturasDoModelo { Modelo = modelo };
            try
            {
                var caminho = CaminhoDo(modelo);
                if (File.Exists(caminho))
                {
                    // Só leitura, e sem trava: a leitura não pode brigar com a gravação.
                    using (var fs = new FileStream(caminho, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var sr = new StreamReader(fs, Encoding.UTF8))
                        m = Desserializar(sr.ReadToEnd());
                }
            }
            catch
            {
            }
            // A null model is cached under "", the same key Gravar uses for pieces without a
            // model.
            _cache[modelo ?? ""] = m;
            return m;
        }

        /// <summary>
        /// A miniatura da peça daquele Tipo com a Numeração mais próxima (no empate, a de numeração menor).
        /// </summary>
        public MiniaturaDePeca Achar(string modelo, string tipo, int numeracao)
        {
            // Blank model or type returns null before the file is touched.
            if (string.IsNullOrWhiteSpace(modelo) || string.IsNullOrWhiteSpace(tipo)) return null;
            return Ler(modelo).Pecas
                .Where(p => string.Equals((p.Tipo ?? "").Trim(), tipo.Trim(), StringComparison.OrdinalIgnoreCase))
                .OrderBy(p => Math.Abs(p.Numeracao - numeracao))
                .ThenBy(p => p.Numeracao > numeracao ? 1 : 0)   // empate: a peça de BAIXO cobre
                .FirstOrDefault();
        }

        /// <summary>
        /// MaxJsonLength is raised because the default limit would reject the JSON of models with
        /// many outlines.
        /// </summary>
        private static JavaScriptSerializer Serializador() => new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        private static MiniaturasDoModelo Desserializar(string json)
        {
            // An empty or newly created file reads as an empty model, so the first Gravar for a
            // model starts from no pieces.
            if (string.IsNullOrWhiteSpace(json)) return new MiniaturasDoModelo();
            var m = Serializador().Deserialize<MiniaturasDoModelo>(json) ?? new MiniaturasDoModelo();
            if (m.Pecas == null) m.Pecas = new List<MiniaturaDePeca>();
            return m;
        }
    }

    /// <summary>Um traço do desenho: uma sequência de pontos, aberta ou fechada.</summary>
    public class TracoDeCorte
    {
        public List<Ponto2D> Pontos { get; set; } = new List<Ponto2D>();
        public bool Fechado { get; set; }
    }

    /// <summary>Um texto do corte: a origem e o corpo em milímetros.</summary>
    public class TextoDeCorte
    {
        public string Texto { get; set; }
        /// <summary>Ponto de inserção em milímetros.</summary>
        public Ponto2D Insercao { get; set; }
        /// <summary>Altura (corpo) do texto, em milímetros.</summary>
        public double AlturaMm { get; set; }
        public double AnguloGraus { get; set; }
    }

    /// <summary>Um elemento da peça: a forma, a cor e os traços.</summary>
    public class ElementoDeCorte
    {
        public string Elemento { get; set; }
        public string NomeDaForma { get; set; }
        public int Rgb { get; set; }
        public List<TracoDeCorte> Tracos { get; set; } = new List<TracoDeCorte>();
        /// <summary>O texto da forma, quando há.</summary>
        public TextoDeCorte Texto { get; set; }
    }

    /// <summary>Cada peça do molde: o nome, a caixa do contorno e os elementos.</summary>
    public class GeometriaDaPeca
    {
        public string Nome { get; set; }
        public double[] CaixaDoContorno { get; set; }
        public List<ElementoDeCorte> Elementos { get; set; } = new List<ElementoDeCorte>();
    }

    public class ResumoDoArquivoDeCorte
    {
        public string Caminho { get; set; }
        public int Copias { get; set; }
        public int CopiasSemGeometria { get; set; }
        public int Linhas { get; set; }
        public int Textos { get; set; }
        public int Pontos { get; set; }
        public Dictionary<int, int> Canetas { get; }
            = new Dictionary<int, int>();
        public List<string> Avisos { get; } = new List<string>();
        public MetricasDoArquivoDeCorte Metricas { get; set; }
    }
}
