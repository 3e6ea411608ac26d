/*
 * Keeps a JSON record of lost pieces in the production system folder. Each loss moves through the
 * states Pendente, Na carona, Reposta and Descartada. Reads go through Ler, which opens the file
 * shared and retries on IO errors. Every change goes through Alterar, which holds the file
 * exclusively while it reads it, runs the caller's delegate and rewrites the whole record. Queries
 * pick pending losses by cutting map, by model and knife, or as candidates to ride along on
 * another map. ReporDoEstoque runs the leftover-stock service's own Alterar inside this one, so
 * the stock change happens while this file is locked.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using BridaRix.Domain.Consumo;

namespace BridaRix.Application
{
    public class PerdasDePecasService
    {
        public const string NomeDoArquivo = "perdas-de-pecas.json";
        public const string Pendente = "Pendente";
        public const string Reposta = "Reposta";
        public const string Descartada = "Descartada";
        public const string NaCarona = "Na carona";

        public const int PrazoPadraoEmDias = 3;
        public const string PeloEstoque = "estoque de sobras";

        public static readonly string[] Motivos = new[]
        {
            "Defeito no material",
            "Corte errado / incompleto",
            "Peça danificada no manuseio",
            "Peça extraviada",
            "Erro de modelagem",
            "Outro"
        };

        private readonly PastasDaProducao _producao;

        public PerdasDePecasService(PastasDaProducao producao)
        {
            // A null folder is reported as InvalidOperationException, not ArgumentNullException.
            _producao = producao ?? throw new InvalidOperationException("A pasta da Produção não está acessível.");
        }

        public string Caminho => Path.Combine(_producao.DoSistema, NomeDoArquivo);

        public RegistroDePerdas Ler()
        {
            string caminho = Caminho;
            // A missing file yields an empty record, and the file is not created here.
            if (!File.Exists(caminho)) return new RegistroDePerdas();

            // An IOException on attempts 0 through 9 is caught and followed by a 200 ms sleep. The
            // eleventh failure propagates, after about 2 s of waiting in all.
            for (int tentativa = 0; ; tentativa++)
            {
                try
                {
                    // The open fails with IOException while Alterar holds the file with
                    // FileShare.None, and that failure is what the retry loop waits out.
                    using (var leitura = new FileStream(caminho, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var reader = new StreamReader(leitura, Encoding.UTF8))
                        return Desserializar(reader.ReadToEnd());
                }
                catch (IOException) when (tentativa < 10) { System.Threading.Thread.Sleep(200); }
            }
        }

        public T Alterar<T>(Func<RegistroDePerdas, T> alteracao)
        {
            string caminho = Caminho;
            // Creating the folder first lets OpenOrCreate create the file on its first use.
            Directory.CreateDirectory(Path.GetDirectoryName(caminho));

            for (int tentativa = 0; ; tentativa++)
            {
                FileStream arquivo;
                try
                {
                    // FileShare.None locks out every other reader and writer. A busy file is
                    // retried 40 times at 250 ms, about 10 s, and the 41st failure propagates.
                    arquivo = new FileStream(caminho, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException) when (tentativa < 40) { System.Threading.Thread.Sleep(250); continue; }

                using (arquivo)
                {
                    string conteudo;
                    // leaveOpen is true so the same stream stays usable for the rewrite.
                    // detectEncoding handles a byte order mark if one is present.
                    using (var reader = new StreamReader(arquivo, Encoding.UTF8, true, 4096, true))
                        conteudo = reader.ReadToEnd();

                    var registro = Desserializar(conteudo);
                    // If the delegate throws, nothing has been truncated yet, so the file keeps
                    // its previous content.
                    T resultado = alteracao(registro);

                    byte[] bytes = new UTF8Encoding(false).GetBytes(Serializador().Serialize(registro));
                    // Truncating before writing ensures a shorter JSON leaves no tail of the old
                    // content behind.
                    arquivo.Position = 0; arquivo.SetLength(0);
                    arquivo.Write(bytes, 0, bytes.Length);
                    // Flush(true) pushes the bytes to disk before the lock is released by
                    // disposal.
                    arquivo.Flush(true);
                    return resultado;
                }
            }
        }

        public void Registrar(IEnumerable<PerdaDePeca> perdas)
        {
            // Null losses and losses with a zero total are dropped. If none remain, the file is
            // not opened at all.
            var novas = (perdas ?? Enumerable.Empty<PerdaDePeca>()).Where(p => p != null && p.Total > 0).ToList();
            if (novas.Count == 0) return;

            Alterar(r => { r.Perdas.AddRange(novas); return (object)null; });
        }

        public List<PerdaDePeca> PendentesDoMapa(MapaDeCorte mapa)
        {
            if (mapa == null) return new List<PerdaDePeca>();
            // Only Pendente counts here, so losses already reserved Na carona are left out.
            return Ler().Perdas.Where(p => p.Situacao == Pendente && DoMapa(p, mapa)).ToList();
        }

        /// <summary>
        /// When both sides carry a guid, only the guids are compared. Otherwise the trimmed map
        /// names are compared case-insensitive, so a loss without a guid on "M12 " matches a map
        /// named "m12".
        /// </summary>
        public static bool DoMapa(PerdaDePeca p, MapaDeCorte mapa)
        {
            if (!string.IsNullOrWhiteSpace(p.GuidDoMapa) && !string.IsNullOrWhiteSpace(mapa.Guid))
                return string.Equals(p.GuidDoMapa, mapa.Guid, StringComparison.OrdinalIgnoreCase);
            return string.Equals((p.Mapa ?? "").Trim(), (mapa.Mapa ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Orders by the Quando text in ordinal order, with a null Quando sorting as an empty
        /// string first.
        /// </summary>
        public List<PerdaDePeca> Pendentes()
            => Ler().Perdas.Where(p => p.Situacao == Pendente && p.Total > 0)
                           .OrderBy(p => p.Quando ?? "", StringComparer.Ordinal).ToList();

        /// <summary>
        /// Clamps the deadline to 0..60 days. For example, 90 becomes 60 and -5 becomes 0.
        /// </summary>
        public void DefinirPrazo(int dias)
            => Alterar(r => { r.PrazoEmDias = Math.Max(0, Math.Min(60, dias)); return (object)null; });

        /// <summary>
        /// Computes coverage without changing anything. Pending losses are taken in Quando order,
        /// and the amount already promised from each leftover is tracked so that later losses only
        /// get what is left. For example, a leftover with 5 right pieces and two losses of 3 and 4
        /// right give 3, then min(4, 5-3) = 2.
        /// </summary>
        public static List<CoberturaPeloEstoque> Coberturas(IEnumerable<PerdaDePeca> perdas, EstoqueDeSobras estoque)
        {
            var devolvidas = new List<CoberturaPeloEstoque>();
            if (estoque == null) return devolvidas;

            var usadoPorSobra = new Dictionary<string, int[]>(StringComparer.Ordinal);
            var pendentes = (perdas ?? Enumerable.Empty<PerdaDePeca>()).Where(x => x != null && x.Situacao == Pendente && x.Total > 0)
                                                                       .OrderBy(x => x.Quando ?? "", StringComparer.Ordinal);

            foreach (var perda in pendentes)
            {
                var sobra = estoque.Achar(perda.Faca, perda.Codigo, perda.Numeracao);
                if (sobra == null) continue;

                string chave = sobra.ChaveDaSobra();
                // Index 0 tracks right pieces and index 1 left pieces, keyed by the leftover's
                // ChaveDaSobra.
                if (!usadoPorSobra.TryGetValue(chave, out var usado)) usadoPorSobra[chave] = usado = new[] { 0, 0 };

                int direito = Math.Min(Math.Max(0, perda.Direito), Math.Max(0, sobra.Direito - usado[0]));
                int esquerdo = Math.Min(Math.Max(0, perda.Esquerdo), Math.Max(0, sobra.Esquerdo - usado[1]));
                // A loss that gets nothing from its leftover is left out of the result.
                if (direito + esquerdo <= 0) continue;

                usado[0] += direito; usado[1] += esquerdo;
                devolvidas.Add(new CoberturaPeloEstoque { Perda = perda, Direito = direito, Esquerdo = esquerdo, Local = sobra.Local });
            }
            return devolvidas;
        }

        /// <summary>
        /// Ids are matched case-insensitive. The loss file is locked first and the stock second,
        /// and the timestamp is taken once, before either lock.
        /// </summary>
        public List<CoberturaPeloEstoque> ReporDoEstoque(BridaRix.Application.EstoqueDeSobrasService estoque, IEnumerable<string> ids, string quem)
        {
            if (estoque == null) throw new ArgumentNullException(nameof(estoque));
            var conjunto = new HashSet<string>(ids ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            if (conjunto.Count == 0) return new List<CoberturaPeloEstoque>();

            string agora = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            return Alterar(r => estoque.Alterar(est =>
            {
                // Coberturas itself keeps only Pendente losses, so chosen ids in any other state
                // get no coverage.
                var escolhidas = r.Perdas.Where(p => conjunto.Contains(p.Id)).ToList();
                var coberturas = Coberturas(escolhidas, est);

                foreach (var cobertura in coberturas)
                {
                    var perda = cobertura.Perda;
                    var sobra = est.Achar(perda.Faca, perda.Codigo, perda.Numeracao);
                    if (sobra == null) continue;

                    // Stock counts are lowered by the covered amounts and clamped at zero. Each
                    // withdrawal is logged with negative quantities.
                    sobra.Direito = Math.Max(0, sobra.Direito - cobertura.Direito);
                    sobra.Esquerdo = Math.Max(0, sobra.Esquerdo - cobertura.Esquerdo);
                    sobra.AtualizadoEm = EstoqueDeSobras.Agora();
                    est.Registrar("Reposição de perda", sobra, -cobertura.Direito, -cobertura.Esquerdo,
                                  perda.Mapa, quem,
                                  "perda reposta pelo estoque" + (string.IsNullOrWhiteSpace(perda.Motivo) ? "" : " (" + perda.Motivo + ")"));

                    // A complete cover turns the loss itself into Reposta, marked as coming from
                    // the stock location.
                    if (cobertura.Completa)
                    {
                        perda.Situacao = Reposta;
                        perda.RepostaNoMapa = PeloEstoque;
                        perda.RepostaEm = agora;
                        perda.RepostaPeloEstoque = sobra.Local ?? "";
                    }
                    else
                    {
                        // A partial cover splits the loss. The original keeps the uncovered
                        // remainder as Pendente, and a copy holding the covered amount is added as
                        // Reposta. For example, 4 right with 2 covered leaves 2 pending plus a new
                        // record of 2 replaced.
                        perda.Direito -= cobertura.Direito;
                        perda.Esquerdo -= cobertura.Esquerdo;
                        r.Perdas.Add(new PerdaDePeca
                        {
                            GuidDoMapa = perda.GuidDoMapa, Mapa = perda.Mapa, Talao = perda.Talao,
                            Modelo = perda.Modelo, Faca = perda.Faca, Codigo = perda.Codigo,
                            Material = perda.Material, TipoDePeca = perda.TipoDePeca, Numeracao = perda.Numeracao,
                            Direito = cobertura.Direito, Esquerdo = cobertura.Esquerdo,
                            Motivo = perda.Motivo, Observacao = perda.Observacao,
                            Quando = perda.Quando, Quem = perda.Quem,
                            Situacao = Reposta, RepostaNoMapa = PeloEstoque, RepostaEm = agora,
                            RepostaPeloEstoque = sobra.Local ?? ""
                        });
                    }
                }
                // Leftovers emptied by these withdrawals are removed from the stock.
                est.Sobras.RemoveAll(x => x.Total <= 0);
                return coberturas;
            }));
        }

        /// <summary>
        /// Compares text trimmed and case-insensitive, with null treated as empty.
        /// </summary>
        private static bool Igual(string a, string b)
            => string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Uses the reserved map guid only when both the loss and the map have one. Otherwise it
        /// falls back to the reserved map name.
        /// </summary>
        private static bool DaCaronaDe(PerdaDePeca p, MapaDeCorte mapa)
        {
            if (string.IsNullOrWhiteSpace(p.CaronaGuid) || string.IsNullOrWhiteSpace(mapa?.Guid))
                return Igual(p.CaronaNoMapa, mapa?.Mapa);
            return Igual(p.CaronaGuid, mapa.Guid);
        }

        /// <summary>
        /// Offers pending losses from other maps of the same model whose knife and code also appear
        /// among this map's own cut items. Items that are themselves ride-alongs are excluded.
        /// </summary>
        public List<PerdaDePeca> ParaCarona(MapaDeCorte mapa)
        {
            if (mapa == null) return new List<PerdaDePeca>();

            var facas = mapa.ItensDeCorte().Where(i => !i.EhDeCarona() && !string.IsNullOrWhiteSpace(i.Faca)).ToList();
            return Pendentes().Where(p => !DoMapa(p, mapa) && Igual(p.Modelo, mapa.Modelo)
                                          && facas.Any(i => Igual(i.Faca, p.Faca) && Igual(i.Codigo, p.Codigo))).ToList();
        }

        /// <summary>
        /// Only Pendente losses are reserved, and each records the map's name and guid. Ids in any
        /// other state are ignored.
        /// </summary>
        public void ReservarCarona(MapaDeCorte mapa, IEnumerable<string> ids)
        {
            var conjunto = new HashSet<string>(ids ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            if (conjunto.Count == 0 || mapa == null) return;

            Alterar(r =>
            {
                foreach (var p in r.Perdas.Where(x => conjunto.Contains(x.Id) && x.Situacao == Pendente))
                {
                    p.Situacao = NaCarona;
                    p.CaronaNoMapa = mapa.Mapa;
                    p.CaronaGuid = mapa.Guid;
                }
                return (object)null;
            });
        }

        /// <summary>
        /// Undoes a reservation only for losses still Na carona, clearing both map references.
        /// </summary>
        public void LiberarCarona(IEnumerable<string> ids)
        {
            var conjunto = new HashSet<string>(ids ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            if (conjunto.Count == 0) return;

            Alterar(r =>
            {
                foreach (var p in r.Perdas.Where(x => conjunto.Contains(x.Id) && x.Situacao == NaCarona))
                {
                    p.Situacao = Pendente;
                    p.CaronaNoMapa = null;
                    p.CaronaGuid = null;
                }
                return (object)null;
            });
        }

        /// <summary>
        /// Every loss reserved for this map becomes Reposta under the map's name with a single
        /// timestamp. The return value is how many changed.
        /// </summary>
        public int ConcluirCarona(MapaDeCorte mapa)
        {
            if (mapa == null) return 0;
            string agora = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

            return Alterar(r =>
            {
                int total = 0;
                foreach (var p in r.Perdas.Where(x => x.Situacao == NaCarona && DaCaronaDe(x, mapa)))
                {
                    p.Situacao = Reposta;
                    p.RepostaNoMapa = mapa.Mapa;
                    p.RepostaEm = agora;
                    total++;
                }
                return total;
            });
        }

        /// <summary>
        /// Reopens only losses that were replaced through this map's ride-along. Both the carona
        /// match and RepostaNoMapa equal to the map name are required, so losses covered from stock
        /// stay replaced.
        /// </summary>
        public int ReabrirCarona(MapaDeCorte mapa)
        {
            if (mapa == null) return 0;
            return Alterar(r =>
            {
                int total = 0;
                foreach (var p in r.Perdas.Where(x => x.Situacao == Reposta && DaCaronaDe(x, mapa) && Igual(x.RepostaNoMapa, mapa.Mapa)))
                {
                    p.Situacao = NaCarona;
                    p.RepostaNoMapa = null;
                    p.RepostaEm = null;
                    total++;
                }
                return total;
            });
        }

        /// <summary>
        /// Pendente and Na carona losses can be discarded. RepostaEm records the discard time, and
        /// the note is appended after " · " when an observation already exists.
        /// </summary>
        public void Descartar(IEnumerable<string> ids, string quem)
        {
            var conjunto = new HashSet<string>(ids ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            if (conjunto.Count == 0) return;
            string agora = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

            Alterar(r =>
            {
                foreach (var p in r.Perdas.Where(x => conjunto.Contains(x.Id) && (x.Situacao == Pendente || x.Situacao == NaCarona)))
                {
                    p.Situacao = Descartada;
                    p.RepostaEm = agora;
                    p.Observacao = string.IsNullOrWhiteSpace(p.Observacao) ? "descartada por " + quem : p.Observacao + " · descartada por " + quem;
                }
                return (object)null;
            });
        }

        /// <summary>
        /// Combines the losses of this map with those from other maps of the same model that share
        /// one of its knife and code pairs.
        /// </summary>
        public List<PerdaDePeca> PendentesDoModelo(MapaDeCorte mapa)
        {
            if (mapa == null) return new List<PerdaDePeca>();

            var facas = mapa.ItensDeCorte().Where(i => !i.EhDeCarona() && !string.IsNullOrWhiteSpace(i.Faca)).ToList();
            return Pendentes().Where(p => DoMapa(p, mapa)
                                          || (Igual(p.Modelo, mapa.Modelo)
                                              && facas.Any(i => Igual(i.Faca, p.Faca) && Igual(i.Codigo, p.Codigo)))).ToList();
        }

        /// <summary>
        /// Only Pendente losses are marked, and reserved ones are left alone.
        /// </summary>
        public void MarcarRepostas(IEnumerable<string> ids, string mapaDeReposicao)
        {
            var conjunto = new HashSet<string>(ids ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            if (conjunto.Count == 0) return;

            string agora = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            Alterar(r =>
            {
                foreach (var p in r.Perdas.Where(x => conjunto.Contains(x.Id) && x.Situacao == Pendente))
                {
                    p.Situacao = Reposta;
                    p.RepostaNoMapa = mapaDeReposicao;
                    p.RepostaEm = agora;
                }
                return (object)null;
            });
        }

        /// <summary>
        /// MaxJsonLength is raised to int.MaxValue so a large record is not rejected by the
        /// serializer's default limit.
        /// </summary>
        private static JavaScriptSerializer Serializador() => new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        /// <summary>
        /// Empty text, a null result or a null list all become an empty record, and null entries
        /// are removed. A file whose text lacks the PrazoEmDias key gets the default of 3 days,
        /// while an explicit 0 is kept.
        /// </summary>
        private static RegistroDePerdas Desserializar(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return new RegistroDePerdas();
            var r = Serializador().Deserialize<RegistroDePerdas>(json) ?? new RegistroDePerdas();
            if (r.Perdas == null) r.Perdas = new List<PerdaDePeca>();
            r.Perdas.RemoveAll(p => p == null);
            if (!json.Contains("\"PrazoEmDias\"")) r.PrazoEmDias = PrazoPadraoEmDias;
            return r;
        }
    }
}
