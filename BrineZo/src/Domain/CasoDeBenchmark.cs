using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BrineZo.Domain.Geometria;

namespace BrineZo.Domain
{
    /// <summary>
    /// Caso de benchmark extraído ou capturado para estudo de rotação.
    ///
    /// Contém apenas geometria, regra de rotação e configuração. Não contém objetos do Corel.
    /// Uma peça repetida aponta para o mesmo molde para preservar o gargalo geométrico.
    /// </summary>
    public class CasoDeBenchmark
    {
        /// <summary>
        /// Schema version for captured cases. The Versao property defaults to it, so every new case
        /// carries the current number.
        /// </summary>
        public const int VersaoAtual = 1;

        public const string TipoFaixa = "Faixa";

        public const string TipoChapas = "Chapas";

        /// <summary>
        /// Starts at VersaoAtual, so a new case is stamped with the current schema version.
        /// </summary>
        public int Versao { get; set; } = VersaoAtual;

        public string Tipo { get; set; }

        public string Nome { get; set; }

        public string Origem { get; set; }

        public string CapturadoEm { get; set; }

        public string Computador { get; set; }

        /// <summary>
        /// Starts at 1, so a captured case always counts at least one attempt.
        /// </summary>
        public int Tentativas { get; set; } = 1;

        public double LarguraMm { get; set; }

        public double ChapaLarguraMm { get; set; }

        public double ChapaAlturaMm { get; set; }

        public double? LimiteDoPcpMm { get; set; }

        public string Estrategia { get; set; }

        public ConfiguracaoDeNesting Config { get; set; }

        public List<MoldeDoCaso> Moldes { get; set; } = new List<MoldeDoCaso>();

        public List<CopiaDoCaso> Copias { get; set; } = new List<CopiaDoCaso>();

        /// <summary>
        /// Returns zero when Copias is null, so a case read without copies still reports a count.
        /// </summary>
        public int QuantidadeDePecas => Copias?.Count ?? 0;

        /// <summary>
        /// Monta um caso a partir de peças vindas do CorelDRAW.
        ///
        /// Peças que compartilham o mesmo anel de contorno viram um só molde. Por isso a deduplicação
        /// é por referência ao anel, e não por forma.
        /// </summary>
        public static CasoDeBenchmark Capturar(
            string tipo,
            string nome,
            string origem,
            IReadOnlyList<PecaParaEncaixe> pecas,
            ConfiguracaoDeNesting config,
            Func<PecaParaEncaixe, string> grupoDe = null)
        {
            // Config is cloned so later edits to the caller's configuration leave the captured
            // case untouched. A null config becomes a default one.
            var caso = new CasoDeBenchmark
            {
                Tipo = tipo,
                Nome = nome,
                Origem = origem,
                CapturadoEm = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                Computador = Environment.MachineName,
                Config = (config ?? new ConfiguracaoDeNesting()).Clonar(),
            };

            // Keyed by ring reference, because AnelPoligonal does not override equality. Two
            // separate rings with identical points still become two molds.
            var indicesPorAnel = new Dictionary<AnelPoligonal, int>();

            // A null piece list yields a case with no molds and no copies.
            foreach (var peca in pecas ?? new PecaParaEncaixe[0])
            {
                if (!indicesPorAnel.TryGetValue(peca.Contorno, out int indice))
                {
                    // A mold's index is its position in Moldes, and CopiaDoCaso.Molde relies on
                    // that.
                    indice = caso.Moldes.Count;
                    indicesPorAnel[peca.Contorno] = indice;
                    caso.Moldes.Add(new MoldeDoCaso
                    {
                        Contorno = Pontos(peca.Contorno),
                        Furos = (peca.Furos ?? new AnelPoligonal[0]).Select(Pontos).ToList(),
                        Regra = peca.Regra,
                    });
                }

                // Adds one copy per input piece, in input order, even when the mold is shared.
                // Pieces A, A, B give molds [A, B] and copies with Molde 0, 0, 1.
                caso.Copias.Add(new CopiaDoCaso
                {
                    Molde = indice,
                    Nome = peca.NomeParaLog,
                    Grupo = grupoDe?.Invoke(peca),
                });
            }

            return caso;
        }

        /// <summary>
        /// Reconstrói as peças para rodar uma estratégia no caso. Cada molde vira um anel único e
        /// todas as cópias apontam para o mesmo.
        /// </summary>
        public List<PecaParaEncaixe> CriarPecas()
        {
            // Each mold's ring is built once, so all its copies share the same instance. This
            // restores the reference grouping that Capturar deduplicated on.
            var contornos = Moldes.Select(m => Anel(m.Contorno)).ToList();
            // Null hole lists become empty lists.
            var furos = Moldes.Select(m => (IReadOnlyList<AnelPoligonal>)(m.Furos ?? new List<List<double[]>>()).Select(Anel).ToList()).ToList();

            // The shape references are null because a case holds only geometry. A Molde index
            // outside Moldes throws.
            return Copias.Select(c => new PecaParaEncaixe(
                null,
                null,
                contornos[c.Molde],
                furos[c.Molde],
                c.Nome) { Regra = Moldes[c.Molde].Regra }).ToList();
        }

        /// <summary>
        /// Each point is stored as a two-element [x, y] array.
        /// </summary>
        private static List<double[]> Pontos(AnelPoligonal anel) => anel.Pontos.Select(q => new[] { q.X, q.Y }).ToList();

        /// <summary>
        /// Each array needs at least two values. Any extra values are ignored.
        /// </summary>
        private static AnelPoligonal Anel(List<double[]> pontos) => new AnelPoligonal(pontos.Select(q => new Ponto2D(q[0], q[1])));
    }

    /// <summary>
    /// Geometry and rotation rule shared by every copy whose Molde index points here.
    /// </summary>
    public class MoldeDoCaso
    {
        public List<double[]> Contorno { get; set; }

        public List<List<double[]>> Furos { get; set; } = new List<List<double[]>>();

        public RegraDeRotacao Regra { get; set; }
    }

    public class CopiaDoCaso
    {
        /// <summary>
        /// Index into CasoDeBenchmark.Moldes.
        /// </summary>
        public int Molde { get; set; }

        public string Nome { get; set; }

        public string Grupo { get; set; }
    }
}
