using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BridaRix.Domain.Consumo
{
    /// <summary>
    /// Uma sobra guardada no estoque do cliente.
    /// Chave = faca + referência + numeração; guarda o lote que sobrou.
    /// </summary>
    public class SobraDePeca
    {
        public string Faca { get; set; }                  // modelo da faca — sem isto a mesma referência em outra faca viraria uma sobra só
        public string Codigo { get; set; }
        public string Material { get; set; }
        public string Modelo { get; set; }
        public string TipoDePeca { get; set; }
        public int Numeracao { get; set; }
        public int Direito { get; set; }
        public int Esquerdo { get; set; }
        public string AtualizadoEm { get; set; }
        /// <summary>Onde está guardada a sobra, ex.: "Armário de sobras nº 2, Gaveta 1". Opcional.</summary>
        public string Local { get; set; }

        public int Total { get { return Direito + Esquerdo; } }

        public string ChaveDaSobra()
        {
            return EstoqueDeSobras.Chave(Faca, Codigo, Numeracao);
        }
    }

    /// <summary>
    /// O que cada encaixe consumiu do estoque — o caminho da ida e da volta.
    /// </summary>
    public class SobraUsada
    { public string GuidDoMapa { get; set; }            // estável no regravar; o nº pode mudar enquanto o encaixe é refeito
        public string Mapa { get; set; }
        public string Faca { get; set; }
        public string Codigo { get; set; }
        public string Material { get; set; }               // capturado na ida — sai no movimento da volta sem o mapa por perto
        public string TipoDePeca { get; set; }
        public int Numeracao { get; set; }
        public int Direito { get; set; }
        public int Esquerdo { get; set; }
        public string Quando { get; set; }

        public string Chave() { return EstoqueDeSobras.Chave(Faca, Codigo, Numeracao); }
    }

    public class MovimentoDeSobra
    {
        public string Quando { get; set; }
        public string Tipo { get; set; }                  // "Reserva" | "Devolução"
        public string Faca { get; set; }
        public string Codigo { get; set; }
        public string Material { get; set; }
        public int Numeracao { get; set; }
        public int Direito { get; set; }
        public int Esquerdo { get; set; }
        public string Mapa { get; set; }
        public string Quem { get; set; }
        public string Observacao { get; set; }             // ex.: "encaixe recalculado" — em que ponto da edição o sistema devolveu e deu de novo
    }

    /// <summary>
    /// Estado do estoque de sobras que mora dentro do cliente.
    /// </summary>
    public class EstoqueDeSobras
    {
        public int VersaoFicha { get; set; } = 1;
        public List<SobraDePeca> Sobras { get; set; } = new List<SobraDePeca>();
        public List<SobraUsada> Usos { get; set; } = new List<SobraUsada>();
        public List<MovimentoDeSobra> Movimentos { get; set; } = new List<MovimentoDeSobra>();

        /// <summary>Movimentos guardados — o livro não cresce para sempre junto do cliente.</summary>
        public const int MovimentosMaximos = 2000;

        public static string Normalizar(string texto)
        {
            // Null or blank input gives "", so a missing die and a blank die produce the same key.
            if (string.IsNullOrWhiteSpace(texto)) return "";
            var resultado = new System.Text.StringBuilder();
            bool branco = false;
            string aparado = texto.Trim().ToUpperInvariant();
            foreach (char c in aparado)
            {
                // A run of whitespace collapses into one space, so "faca  a" and "FACA A" give the
                // same key.
                if (char.IsWhiteSpace(c)) { if (!branco) resultado.Append(' '); branco = true; }
                else { resultado.Append(c); branco = false; }
            }
            return resultado.ToString();
        }

        public static string Chave(string faca, string codigo, int numeracao)
        {
            // Die and code are normalized (case, spaces) and the size uses invariant culture. For
            // example " f1 ", "ab  c", 38 gives "F1|AB C|38".
            return Normalizar(faca) + "|" + Normalizar(codigo) + "|" + numeracao.ToString(CultureInfo.InvariantCulture);
        }

        public SobraDePeca Achar(string faca, string codigo, int numeracao)
        {
            string chave = Chave(faca, codigo, numeracao);
            return Sobras.FirstOrDefault(s => s.ChaveDaSobra() == chave);
        }

        /// <summary>
        /// Visão do armário pela mesma chave que os encaixes usam. O estado guardado pode trazer
        /// duplicata; a primeira ganha.
        /// </summary>
        public Dictionary<string, SobraDePeca> PorChave()
        {
            // Only leftovers with stock appear, and for duplicate keys the first one in the list
            // wins.
            return Sobras.Where(s => s.Total > 0).GroupBy(s => s.ChaveDaSobra()).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        }

        /// <summary>Soma lados à sobra (cria se não existir). Lados nunca ficam negativos.</summary>
        public SobraDePeca Somar(string faca, string codigo, string material, string modelo, string tipoDePeca,
                                 int numeracao, int direito, int esquerdo, string local = null)
        {
            SobraDePeca s = Achar(faca, codigo, numeracao);
            if (s == null)
            {
                // Stored with only the ends trimmed. Lookups go through Chave, so case and inner
                // spaces do not create a duplicate.
                s = new SobraDePeca { Faca = (faca ?? "").Trim(), Codigo = (codigo ?? "").Trim(), Numeracao = numeracao };
                Sobras.Add(s);
            }
            if (!string.IsNullOrWhiteSpace(material)) s.Material = material.Trim();
            if (!string.IsNullOrWhiteSpace(modelo)) s.Modelo = modelo.Trim();
            if (!string.IsNullOrWhiteSpace(tipoDePeca)) s.TipoDePeca = tipoDePeca.Trim();
            // Material, model and type follow the same rule: blank values keep what is stored.
            if (!string.IsNullOrWhiteSpace(local)) s.Local = local.Trim();   // só sobrescreve se vier algo — repregar um item não apaga o endereço
            // Subtracting more than exists floors at zero, and the surplus is lost rather than
            // kept as debt.
            s.Direito = Math.Max(0, s.Direito + direito);
            s.Esquerdo = Math.Max(0, s.Esquerdo + esquerdo);
            s.AtualizadoEm = Agora();
            // A leftover that hits zero leaves the list, but the returned object is still the one
            // just changed.
            Sobras.RemoveAll(x => x.Total <= 0);
            return s;
        }

        /// <summary>
        /// Registra (ou troca) o que o mapa usa do estoque. Devolve o que cada sobra forneceu.
        /// O que o mapa usava antes volta para o armário e só então o novo uso é reservado.
        /// </summary>
        public List<SobraUsada> ReservarParaMapa(string guidDoMapa, string numeroDoMapa, IEnumerable<SobraUsada> novas, string quem)
        {
            // Everything this map held goes back first with no log entry of its own, so re-saving
            // an unchanged fit does not count its pieces twice. The new request is then filled
            // from the restored stock.
            Devolver(guidDoMapa, numeroDoMapa, quem, registrar: false);
            var feitas = new List<SobraUsada>();
            foreach (SobraUsada u in novas ?? Enumerable.Empty<SobraUsada>())
            {
                SobraDePeca s = Achar(u.Faca, u.Codigo, u.Numeracao);
                if (s == null) continue;
                // Negative requests count as zero and the reservation is capped at what the
                // leftover holds. Asking 5 right from a leftover with 3 reserves 3, and the
                // shortfall is silently dropped.
                int d = Math.Min(Math.Max(0, u.Direito), s.Direito);
                int e = Math.Min(Math.Max(0, u.Esquerdo), s.Esquerdo);
                // When nothing was taken, no usage and no movement are recorded, so Usos never
                // holds a zero entry.
                if (d + e == 0) continue;
                s.Direito -= d; s.Esquerdo -= e;
                s.AtualizadoEm = Agora();
                var usada = new SobraUsada { GuidDoMapa = guidDoMapa, Mapa = numeroDoMapa, Faca = s.Faca, Codigo = s.Codigo, Material = s.Material, TipoDePeca = s.TipoDePeca, Numeracao = s.Numeracao, Direito = d, Esquerdo = e, Quando = Agora() };
                Usos.Add(usada);
                feitas.Add(usada);
                Registrar("Reserva", s, -d, -e, numeroDoMapa, quem, null);
            }
            // Leftovers emptied by this reservation are removed here, after the loop, so Achar
            // keeps finding the same objects while reserving.
            Sobras.RemoveAll(x => x.Total <= 0);
            return feitas;
        }

        /// <summary>
        /// Igualdade do mapa em dois tempos: Guid é o vínculo — o nº pode mudar quando o
        /// encaixe é refeito sob o mesmo Guid; mapa gravado sem Guid casa pelo nº só.
        /// </summary>
        private static bool DoMapa(SobraUsada u, string guid, string numero)
        {
            // If either side lacks a Guid, the match falls back to the normalized map number. Once
            // both have a Guid, the number is ignored, even if it changed.
            if (string.IsNullOrEmpty(guid) || string.IsNullOrEmpty(u.GuidDoMapa))
                return string.Equals(Normalizar(u.Mapa), Normalizar(numero), StringComparison.Ordinal);
            return string.Equals(u.GuidDoMapa, guid, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Devolve o que o mapa informado usava para o estoque.</summary>
        public int Devolver(string guidDoMapa, string numeroDoMapa, string quem, bool registrar = true)
        {
            var feitos = Usos.Where(u => DoMapa(u, guidDoMapa, numeroDoMapa)).ToList();
            int total = 0;
            foreach (SobraUsada u in feitos)
            {
                // Somar recreates the leftover if it was removed on reaching zero. It passes the
                // material and piece type saved at reservation time, and the model is not
                // overwritten.
                SobraDePeca s = Somar(u.Faca, u.Codigo, u.Material, null, u.TipoDePeca, u.Numeracao, u.Direito, u.Esquerdo);
                total += u.Direito + u.Esquerdo;
                // Returns made from ReservarParaMapa carry the note "encaixe recalculado", while a
                // direct return has no note.
                Registrar("Devolução", s, u.Direito, u.Esquerdo, u.Mapa, quem, registrar ? null : "encaixe recalculado");
                // Iterates over a copy made by ToList, so removing from Usos here is allowed.
                Usos.Remove(u);
            }
            return total;
        }

        /// <summary>Usos que o mapa informado registrou (mapa sem Guid casa pelo nº).</summary>
        public List<SobraUsada> UsosDoMapa(string guidDoMapa, string numeroDoMapa)
        {
            return Usos.Where(u => DoMapa(u, guidDoMapa, numeroDoMapa)).ToList();
        }

        public void Registrar(string tipo, SobraDePeca s, int direito, int esquerdo, string mapa, string quem, string observacao)
        {
            Movimentos.Add(new MovimentoDeSobra
            {
                Quando = Agora(), Tipo = tipo, Faca = s?.Faca, Codigo = s?.Codigo, Material = s?.Material,
                Numeracao = s?.Numeracao ?? 0, Direito = direito, Esquerdo = esquerdo,
                Mapa = mapa, Quem = quem, Observacao = observacao
            });
            // Keeps only the latest MovimentosMaximos entries by dropping the oldest from the
            // start of the list.
            if (Movimentos.Count > MovimentosMaximos) Movimentos.RemoveRange(0, Movimentos.Count - MovimentosMaximos);
        }

        /// <summary>
        /// O que daria pra abastecer nesse mapa: para cada peça de corte que está em falta (reposição) na faca de um item,
        /// quanto de sobra de mesma referência/numeração existe. Não aplica nada — quem decide é quem chama.
        /// </summary>
        public List<SugestaoDeSobra> Sugerir(MapaDeCorte mapa, ICollection<string> codigos)
        {
            var lista = new List<SugestaoDeSobra>();
            if (mapa == null) return lista;
            var estoque = new Dictionary<string, int[]>(StringComparer.Ordinal); // [direito, esquerdo]
            foreach (SobraDePeca s in Sobras) Acumular(estoque, s.ChaveDaSobra(), s.Direito, s.Esquerdo);
            // Pieces already reserved by this map count as available too, otherwise recomputing
            // the suggestion would hide the map's own leftovers.
            foreach (SobraUsada u in UsosDoMapa(mapa.Guid, mapa.Mapa)) Acumular(estoque, u.Chave(), u.Direito, u.Esquerdo); // o que já está preso a este mapa também pode ser conferido/usado
            if (estoque.Count == 0) return lista;
            var grade = (mapa.Grade ?? new List<ItemDaGrade>()).Where(g => g.Pares > 0).ToList();
            foreach (ItemDoMapa item in mapa.ItensDeCorte())
            {
                if (string.IsNullOrWhiteSpace(item.Faca)) continue;
                if (codigos != null && !codigos.Contains(item.Codigo ?? "")) continue;
                // Explicit replacement needs take priority. Without them, the need per size is
                // pairs × PecasPorPar, for example 4 pairs × 2 = 8 pieces, and a null PecasPorPar
                // gives 0 and skips the size.
                IEnumerable<(int numeracao, int precisa)> falta = item.Reposicao != null && item.Reposicao.Count > 0
                    ? item.Reposicao.Where(r => r.Direito + r.Esquerdo > 0).Select(r => (r.Numeracao, r.Direito + r.Esquerdo))
                    : grade.Select(g => (g.Numeracao, g.Pares * (item.PecasPorPar ?? 0)));
                foreach ((int numeracao, int precisa) in falta.Where(n => n.precisa > 0))
                {
                    // A size with no key, or with zero stock, gets no suggestion line.
                    if (!estoque.TryGetValue(Chave(item.Faca, item.Codigo, numeracao), out int[] sobra) || sobra[0] + sobra[1] == 0) continue;
                    // Right pieces are used first and left ones only cover the remainder. With
                    // stock 3D 5E and a need of 6, that gives 3D 3E.
                    int usarD = Math.Min(sobra[0], precisa);
                    int usarE = Math.Min(sobra[1], precisa - usarD);
                    lista.Add(new SugestaoDeSobra { Item = item, Numeracao = numeracao, Precisa = precisa, EstoqueDireito = sobra[0], EstoqueEsquerdo = sobra[1], UsarDireito = usarD, UsarEsquerdo = usarE, Usar = true });
                }
            }
            return lista;
        }

        private static void Acumular(Dictionary<string, int[]> d, string chave, int direito, int esquerdo)
        {
            if (!d.TryGetValue(chave, out int[] x)) d[chave] = x = new int[2];
            x[0] += Math.Max(0, direito); x[1] += Math.Max(0, esquerdo);
        }

        /// <summary>
        /// Local time as text in a fixed format, so ordering by string matches chronological order.
        /// </summary>
        public static string Agora() { return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture); }

        public static string Descrever(IEnumerable<SobraUsada> usos)
        {
            // Groups by normalized die and code but shows the die text of the first usage. Sizes
            // are listed in ascending order.
            return string.Join(" · ", (usos ?? Enumerable.Empty<SobraUsada>())
                .GroupBy(u => Normalizar(u.Faca) + "|" + Normalizar(u.Codigo))
                .Select(g => g.First().Faca + ": " + string.Join(", ", g.OrderBy(u => u.Numeracao)
                    .Select(u => string.Format("nº {0} {1}", u.Numeracao, Lados(u.Direito, u.Esquerdo))))));
        }

        /// <summary>"2D" / "1E" / "2D 1E".</summary>
        public static string Lados(int direito, int esquerdo)
        {
            var partes = new List<string>();
            if (direito > 0) partes.Add(direito + "D");
            if (esquerdo > 0) partes.Add(esquerdo + "E");
            // With no side above zero, the text is "0".
            return partes.Count == 0 ? "0" : string.Join(" ", partes);
        }
    }

    public class SugestaoDeSobra
    {
        public ItemDoMapa Item { get; set; }
        public int Numeracao { get; set; }
        public int Precisa { get; set; }
        public int EstoqueDireito { get; set; }
        public int EstoqueEsquerdo { get; set; }
        public bool Usar { get; set; }
        public int UsarDireito { get; set; }
        public int UsarEsquerdo { get; set; }
    }
}
