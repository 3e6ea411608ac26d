/*
 * Builds a grouped cutting map from the cut items of chosen material codes across several source
 * maps, then splits that map's measured linear meters back among those source maps. Gerar tags
 * each copied item with its source map number in MapaDeOrigem, and Ratear and PecasPorMapa group
 * by that value. Marcar stores the grouped map's number in a MaterialEmAgrupado record on each
 * source map. MarcarCortado and Desmarcar then find those records by that number. Material codes
 * are compared trimmed and case-insensitively.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BridaRix.Domain.Consumo
{
    public static class MapaAgrupado
    {
        /// <summary>
        /// First segment of every number NumeroSugerido builds.
        /// </summary>
        public const string Prefixo = "AGR";

        /// <summary>
        /// Model name that Gerar puts on every grouped map it builds.
        /// </summary>
        public const string ModeloDoAgrupado = "Agrupado";

        /// <summary>
        /// One source map given to Gerar, with the file it came from and the codes to leave out for
        /// that map only.
        /// </summary>
        public class Entrada
        {
            public MapaDeCorte Mapa { get; set; }

            public string Arquivo { get; set; }

            /// <summary>
            /// Requested codes are trimmed before this set is checked, and the set ignores case.
            /// </summary>
            public HashSet<string> CodigosDeFora { get; set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            public int AgrupamentoInicio { get; set; }

            /// <summary>
            /// Gerar copies this into the origin with a floor of 1, so zero or a negative value
            /// becomes 1.
            /// </summary>
            public int AgrupamentoTamanho { get; set; } = 1;
        }

        public static bool Eh(MapaDeCorte mapa)
        {
            return mapa != null && mapa.Agrupado;
        }

        /// <summary>
        /// Returns the map's cut items whose code matches, trimmed and ignoring case; a null map
        /// gives an empty list.
        /// </summary>
        public static List<ItemDoMapa> FacasDoMaterial(MapaDeCorte mapa, string codigo)
        {
            return (mapa?.ItensDeCorte() ?? Enumerable.Empty<ItemDoMapa>())
                .Where(i => string.Equals((i.Codigo ?? "").Trim(), (codigo ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        public static MapaDeCorte Gerar(IList<Entrada> entradas, string codigo, string numero)
        {
            return Gerar(entradas, new[] { codigo }, numero);
        }

        /// <summary>
        /// An entry with a null map, or with no matching items, adds no items and no origin. If
        /// nothing matches at all, a grouped map with no items or origins is still returned.
        /// </summary>
        public static MapaDeCorte Gerar(IList<Entrada> entradas, IList<string> codigos, string numero)
        {
            var itens = new List<ItemDoMapa>();
            var origens = new List<OrigemDoAgrupado>();
            var grade = new HashSet<int>();
            var materiais = new List<string>();

            // Drops blank codes and same-code-different-case duplicates, so one item is not
            // collected twice from the same map.
            var alvos = (codigos ?? new List<string>())
                .Select(c => (c ?? "").Trim())
                .Where(c => c.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            foreach (var entrada in entradas.Where(x => x?.Mapa != null))
            {
                var facas = alvos
                    .Where(c => entrada.CodigosDeFora == null || !entrada.CodigosDeFora.Contains(c))
                    .SelectMany(c => FacasDoMaterial(entrada.Mapa, c))
                    .ToList();
                if (facas.Count == 0) continue;

                // Distinct "code material" texts, compared exactly, used only for Observacoes.
                foreach (var faca in facas)
                {
                    var descricao = $"{(faca.Codigo ?? "").Trim()} {faca.Material}";
                    if (!materiais.Contains(descricao)) materiais.Add(descricao);
                }

                // Grid rows with positive pairs, used only for items that carry no replenishment
                // of their own.
                var reposicaoDoMapa = (entrada.Mapa.Grade ?? new List<ItemDaGrade>()).Where(g => g.Pares > 0).ToList();
                foreach (var faca in facas)
                {
                    // Copies the item's own replenishment; otherwise each size gets pairs times
                    // pieces per pair, with the odd piece going to the right side. Example: 3
                    // pairs × 3 pieces = 9, so Direito 5 and Esquerdo 4. A null PecasPorPar gives
                    // 0, and such rows are dropped.
                    var reposicao = faca.Reposicao != null && faca.Reposicao.Count > 0
                        ? faca.Reposicao.Select(r => new QuantidadeDeReposicao { Numeracao = r.Numeracao, Direito = r.Direito, Esquerdo = r.Esquerdo }).ToList()
                        : reposicaoDoMapa
                            .Select(g =>
                            {
                                var total = g.Pares * (faca.PecasPorPar ?? 0);
                                return new QuantidadeDeReposicao { Numeracao = g.Numeracao, Direito = total - (total / 2), Esquerdo = total / 2 };
                            })
                            .Where(r => r.Direito + r.Esquerdo > 0)
                            .ToList();

                    // Every size that appears in any replenishment enters the grouped grid once,
                    // later listed in ascending order with 0 pairs.
                    foreach (var r in reposicao) grade.Add(r.Numeracao);

                    // The source map number is prefixed in brackets to the knife name, and
                    // MapaDeOrigem keeps it as the key for apportioning.
                    itens.Add(new ItemDoMapa
                    {
                        Codigo = faca.Codigo,
                        Material = faca.Material,
                        Faca = $"[{entrada.Mapa.Mapa}] {faca.Faca}",
                        PecasPorPar = faca.PecasPorPar,
                        TipoDePeca = faca.TipoDePeca,
                        ConsumoPcp = faca.ConsumoPcp,
                        Unidade = faca.Unidade,
                        Corte = true,
                        Reposicao = reposicao,
                        MapaDeOrigem = entrada.Mapa.Mapa
                    });
                }

                // The origin keeps a unit only when all its items normalize to the same one, with
                // a null result counted as ""; it then stores the first item's raw unit, otherwise
                // null. Consumption is summed and rounded to 4 places.
                var unidades = facas.Select(f => UnidadesDeConsumo.Normalizar(f.Unidade) ?? "").Distinct().ToList();
                origens.Add(new OrigemDoAgrupado
                {
                    Mapa = entrada.Mapa.Mapa,
                    Talao = entrada.Mapa.Talao,
                    Arquivo = entrada.Arquivo,
                    Modelo = entrada.Mapa.Modelo,
                    Pares = entrada.Mapa.TotalDePares(),
                    ConsumoPcp = Math.Round(facas.Sum(f => f.ConsumoPcp), 4),
                    Unidade = unidades.Count == 1 ? facas[0].Unidade : null,
                    AgrupamentoTamanho = Math.Max(1, entrada.AgrupamentoTamanho),
                    AgrupamentoInicio = entrada.AgrupamentoInicio
                });
            }

            // Distinct non-blank models, ignoring case, joined into Produto.
            var modelos = origens.Select(o => o.Modelo).Where(m => !string.IsNullOrWhiteSpace(m)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Talao joins the distinct non-blank lot numbers, compared with case. Observacoes
            // names the single material, or gives the count and list, followed by the source map
            // numbers.
            return new MapaDeCorte
            {
                Agrupado = true,
                Origens = origens,
                Mapa = numero,
                Talao = string.Join(", ", origens.Select(o => o.Talao).Where(t => !string.IsNullOrWhiteSpace(t)).Distinct()),
                Setor = "ENCAIXE AGRUPADO",
                Produto = string.Join(", ", modelos),
                Modelo = ModeloDoAgrupado,
                DataCorte = DateTime.Today.ToString("yyyy-MM-dd"),
                Observacoes = (materiais.Count == 1 ? $"Encaixe agrupado do material {materiais[0]}" : $"Encaixe agrupado de {materiais.Count} materiais ({string.Join("; ", materiais)})") + " · mapas: " + string.Join(", ", origens.Select(o => o.Mapa)),
                Grade = grade.OrderBy(n => n).Select(n => new ItemDaGrade { Numeracao = n, Pares = 0 }).ToList(),
                Itens = itens
            };
        }

        /// <summary>
        /// One code is used as is. Otherwise the count plus "MAT" stands in, so three codes give
        /// "3MAT" and a null list gives "0MAT".
        /// </summary>
        public static string NumeroSugerido(IList<string> codigos, DateTime dia, IEnumerable<string> existentes)
        {
            return NumeroSugerido(codigos != null && codigos.Count == 1 ? codigos[0] : $"{(codigos != null ? codigos.Count : 0)}MAT", dia, existentes);
        }

        public static string NumeroSugerido(string codigo, DateTime dia, IEnumerable<string> existentes)
        {
            // Keeps only letters and digits, so " Tr-01 " becomes "Tr01" and the base is
            // "AGR-Tr01-" followed by the day as yyyy-MM-dd. Nothing left falls back to "MAT".
            var limpo = new string(((codigo ?? "").Trim()).Where(char.IsLetterOrDigit).ToArray());
            var baseNumero = $"{Prefixo}-{(limpo.Length > 0 ? limpo : "MAT")}-{dia:yyyy-MM-dd}";

            // Clashes are judged on the file name NomeDoArquivo derives, ignoring case, not on the
            // raw numbers. Null entries are skipped.
            var ocupados = new HashSet<string>((existentes ?? Enumerable.Empty<string>()).Where(x => x != null).Select(MapaDeCorte.NomeDoArquivo), StringComparer.OrdinalIgnoreCase);
            if (!ocupados.Contains(MapaDeCorte.NomeDoArquivo(baseNumero))) return baseNumero;

            // Tries -2, -3 and so on until a file name is free. The set is finite, so the loop
            // ends.
            for (var sufixo = 2; ; sufixo++)
            {
                var candidato = $"{baseNumero}-{sufixo}";
                if (!ocupados.Contains(MapaDeCorte.NomeDoArquivo(candidato))) return candidato;
            }
        }

        /// <summary>
        /// Returns the first non-blank trimmed code among the cut items, or null. The single-code
        /// overloads of Ratear and Marcar rely on it.
        /// </summary>
        public static string CodigoDoMaterial(MapaDeCorte agrupado)
        {
            if (agrupado == null) return null;
            return agrupado.ItensDeCorte().Select(i => (i.Codigo ?? "").Trim()).FirstOrDefault(c => c.Length > 0);
        }

        /// <summary>
        /// Distinct non-blank codes, ignoring case, in item order.
        /// </summary>
        public static List<string> CodigosDosMateriais(MapaDeCorte agrupado)
        {
            return (agrupado?.ItensDeCorte() ?? Enumerable.Empty<ItemDoMapa>())
                .Select(i => (i.Codigo ?? "").Trim())
                .Where(c => c.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Returns the source map's record for the code, or null when the map, its list or a match
        /// is missing.
        /// </summary>
        public static MaterialEmAgrupado EmAgrupado(MapaDeCorte mapa, string codigo)
        {
            return mapa?.MateriaisEmAgrupado?.FirstOrDefault(m => string.Equals((m.Codigo ?? "").Trim(), (codigo ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
        }

        public static List<RateioDoAgrupado> Ratear(MapaDeCorte agrupado, double larguraMm)
        {
            return Ratear(agrupado, CodigoDoMaterial(agrupado), larguraMm);
        }

        /// <summary>
        /// A positive width recorded in the grouped result overrides the argument. Shares come from
        /// each origin's PCP consumption in meters at that width. Example: origin A 6 ml and B 2 ml
        /// give 0.75 and 0.25, and a measured 10 ml becomes 7.5 and 2.5.
        /// </summary>
        public static List<RateioDoAgrupado> Ratear(MapaDeCorte agrupado, string codigo, double larguraMm)
        {
            var retorno = new List<RateioDoAgrupado>();
            if (agrupado == null) return retorno;

            var gravado = (codigo ?? "").Trim();
            var resumo = agrupado.Resultado?.Materiais?.FirstOrDefault(m => string.Equals((m.Codigo ?? "").Trim(), gravado, StringComparison.OrdinalIgnoreCase));
            if (resumo != null && resumo.LarguraMm > 0) larguraMm = resumo.LarguraMm;

            // Measured meters count only when a result exists and is not cancelled; otherwise
            // MlRateado stays null.
            var mlCalculado = agrupado.Resultado != null && !agrupado.Resultado.Cancelado ? resumo?.MlCalculado : null;
            var pecas = agrupado.ItensDeCorte().Where(i => string.Equals((i.Codigo ?? "").Trim(), gravado, StringComparison.OrdinalIgnoreCase)).ToList();
            // Items without MapaDeOrigem are grouped under the empty key.
            var origens = pecas.GroupBy(i => i.MapaDeOrigem ?? "").ToList();
            var mlPorOrigem = origens.ToDictionary(g => g.Key, g => g.Sum(i => i.PcpEmMl(larguraMm)));
            var totalMl = mlPorOrigem.Values.Sum();

            // Piece totals per origin, with negative sides counted as 0. They are used only when
            // the total PCP meters is zero.
            var reposicao = pecas.Where(i => i.Reposicao != null).GroupBy(i => i.MapaDeOrigem ?? "").ToDictionary(g => g.Key, g => g.Sum(i => i.Reposicao.Sum(r => Math.Max(0, r.Direito) + Math.Max(0, r.Esquerdo))));
            double totalPecas = reposicao.Values.Sum();

            foreach (var grupo in origens)
            {
                double participacao;
                // In the piece fallback, an origin with no replenishment items is not found and
                // gets share 0.
                if (totalMl > 0) participacao = mlPorOrigem[grupo.Key] / totalMl;
                else if (totalPecas > 0 && reposicao.TryGetValue(grupo.Key, out var mesmoMapa)) participacao = mesmoMapa / totalPecas;
                else participacao = 0;

                retorno.Add(new RateioDoAgrupado
                {
                    Mapa = grupo.Key,
                    MlPcp = Math.Round(mlPorOrigem[grupo.Key], 4),
                    Participacao = participacao,
                    MlRateado = mlCalculado.HasValue ? (double?)Math.Round(mlCalculado.Value * participacao, 4) : null
                });
            }

            return retorno;
        }

        // Marca no mapa de origem que o material é cortado no encaixe agrupado.
        public static bool Marcar(MapaDeCorte origem, MapaDeCorte agrupado, RateioDoAgrupado rateio, double larguraMm, DateTime quando)
        {
            return Marcar(origem, agrupado, CodigoDoMaterial(agrupado), rateio, larguraMm, quando);
        }

        /// <summary>
        /// Returns false for a null origin, a blank code, or a code already tied to another grouped
        /// map, so one code points to at most one grouped map per origin.
        /// </summary>
        public static bool Marcar(MapaDeCorte origem, MapaDeCorte agrupado, string codigo, RateioDoAgrupado rateio, double larguraMm, DateTime quando)
        {
            if (origem == null || string.IsNullOrWhiteSpace(codigo)) return false;
            codigo = codigo.Trim();

            var existente = EmAgrupado(origem, codigo);
            if (existente != null && !string.Equals(existente.MapaAgrupado, agrupado.Mapa, StringComparison.OrdinalIgnoreCase)) return false;

            // Only the first marking creates the record and removes the material from the origin's
            // result with a reason. Marking again for the same grouped map only refreshes width
            // and shares.
            if (existente == null)
            {
                if (origem.MateriaisEmAgrupado == null) origem.MateriaisEmAgrupado = new List<MaterialEmAgrupado>();
                // Material and unit come from the origin's first matching cut item, and stay null
                // when there is none.
                var faca = FacasDoMaterial(origem, codigo).FirstOrDefault();
                existente = new MaterialEmAgrupado
                {
                    Codigo = codigo,
                    Material = faca?.Material,
                    Unidade = faca?.Unidade,
                    MapaAgrupado = agrupado.Mapa,
                    MarcadoEm = quando.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                };
                origem.MateriaisEmAgrupado.Add(existente);
                origem.Resultado?.RetirarMaterial(codigo, $"agora é cortado no encaixe agrupado {agrupado.Mapa}");
            }

            var resumo = agrupado.Resultado?.Materiais?.FirstOrDefault(m => string.Equals((m.Codigo ?? "").Trim(), codigo, StringComparison.OrdinalIgnoreCase));
            // The grouped map's recorded width wins over the argument when it is positive.
            existente.LarguraMm = resumo != null && resumo.LarguraMm > 0 ? resumo.LarguraMm : larguraMm;

            // A null rateio keeps the earlier values. Without measured meters, Participacao and
            // RateadoEm are cleared, but MlPcp is still stored.
            if (rateio != null)
            {
                existente.MlPcp = rateio.MlPcp;
                existente.Participacao = rateio.MlRateado.HasValue ? (double?)rateio.Participacao : null;
                existente.MlRateado = rateio.MlRateado;
                existente.RateadoEm = rateio.MlRateado.HasValue ? quando.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : null;
            }

            return true;
        }

        /// <summary>
        /// Stamps every record tied to that grouped number, ignoring case. A null time clears both
        /// the time and the user.
        /// </summary>
        public static void MarcarCortado(MapaDeCorte origem, string numeroDoAgrupado, DateTime? quando, string usuario)
        {
            foreach (var m in (origem?.MateriaisEmAgrupado ?? new List<MaterialEmAgrupado>()).Where(x => string.Equals(x.MapaAgrupado, numeroDoAgrupado, StringComparison.OrdinalIgnoreCase)))
            {
                m.CortadoEm = quando.HasValue ? quando.Value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : null;
                m.CortadoPor = quando.HasValue ? usuario : null;
            }
        }

        public static List<MaterialEmAgrupado> CortadosEmAgrupado(MapaDeCorte mapa)
        {
            return (mapa?.MateriaisEmAgrupado ?? new List<MaterialEmAgrupado>())
                .Where(m => !string.IsNullOrEmpty(m.CortadoEm)).ToList();
        }

        /// <summary>
        /// Removes every record for the number and turns an emptied list into null. Returns whether
        /// anything was removed. The origin's result is not touched here.
        /// </summary>
        public static bool Desmarcar(MapaDeCorte origem, string numeroDoAgrupado)
        {
            if (origem?.MateriaisEmAgrupado == null) return false;
            var antes = origem.MateriaisEmAgrupado.Count;
            origem.MateriaisEmAgrupado.RemoveAll(m => string.Equals(m.MapaAgrupado, numeroDoAgrupado, StringComparison.OrdinalIgnoreCase));
            var mudou = origem.MateriaisEmAgrupado.Count != antes;
            if (origem.MateriaisEmAgrupado.Count == 0) origem.MateriaisEmAgrupado = null;
            return mudou;
        }

        /// <summary>
        /// Same piece count as Ratear's fallback, but over all items of every code, cut or not.
        /// </summary>
        public static Dictionary<string, int> PecasPorMapa(MapaDeCorte agrupado)
        {
            return (agrupado?.Itens ?? new List<ItemDoMapa>())
                .Where(i => i.Reposicao != null)
                .GroupBy(i => i.MapaDeOrigem ?? "")
                .ToDictionary(g => g.Key, g => g.Sum(i => i.Reposicao.Sum(r => Math.Max(0, r.Direito) + Math.Max(0, r.Esquerdo))));
        }
    }
}
