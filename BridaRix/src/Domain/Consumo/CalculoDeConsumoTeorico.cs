/*
 * For each cutting item of a cut map, computes the net area of the drawing pieces that item must
 * cut and compares it with the PCP consumption. Calcular walks mapa.ItensDeCorte() and gets
 * per-size piece counts from the item's Reposicao, or else from the map's grade times the knife's
 * pieces per pair. It resolves each size to a measured piece through
 * AgrupamentoDeNumeracao.Resolver and sums count × area. From that total it derives the minimum ML
 * and the implied yield, which set each row's situation and message. PorQueNaoAchou, Faixa, Num
 * and Primeira only build message text.
 */
using System.Collections.Generic;
using System.Linq;
using BridaRix.Domain.Projetos;

namespace BridaRix.Domain.Consumo
{
    /// <summary>
    /// Calcular matches pieces to an item by TipoPeca, ignoring case, and resolves sizes only among
    /// pieces whose AreaMm2 is above zero; PorQueNaoAchou reads Erro when none of the matching
    /// pieces has area.
    /// </summary>
    public class PecaDoDesenho
    {
        public string TipoPeca { get; set; }
        public string Modelo { get; set; }
        public int Numeracao { get; set; }
        public double AreaMm2 { get; set; }
        public int? Agrupamento { get; set; }
        public AgrupamentoDaPeca AgrupamentoDaNumeracao { get; set; }
        public string NomePeca { get; set; }
        public string Simetria { get; set; }
        public string Erro { get; set; }
    }

    /// <summary>
    /// Calcular creates one row per cut item; MlMinimo and AproveitamentoImplicito stay null on
    /// rows that were not evaluated, or when the width or the PCP value is zero.
    /// </summary>
    public class LinhaDeConsumoTeorico
    {
        public ItemDoMapa Item { get; set; }
        public int QuantidadeDePecas { get; set; }
        public double AreaLiquidaM2 { get; set; }
        public double? MlMinimo { get; set; }
        public double? AproveitamentoImplicito { get; set; }
        public int? AgrupamentoNoDesenho { get; set; }
        public SituacaoDoConsumo Situacao { get; set; }
        public string Mensagem { get; set; }
        /// <summary>
        /// Sizes with no resolved piece; when this count equals the number of requested sizes, the
        /// row is not evaluated.
        /// </summary>
        public List<int> NumeracoesFaltando { get; set; } = new List<int>();
        /// <summary>
        /// Entries such as "37→36" when the grouping resolved a requested size to a piece of
        /// another size.
        /// </summary>
        public List<string> NumeracoesPeloGrupo { get; set; } = new List<string>();
    }

    public static class CalculoDeConsumoTeorico
    {
        /// <summary>
        /// Área líquida de cada faca (peças do desenho × pares do modelo) confrontada com os metros de corte do PCP.
        /// </summary>
        public static List<LinhaDeConsumoTeorico> Calcular(
            MapaDeCorte mapa,
            IList<PecaDoDesenho> pecas,
            double larguraMm,
            AgrupamentoDeNumeracao agrupamento = null)
        {
            // Sem agrupamento informado, cada numeração é medida pela própria peça.
            agrupamento = agrupamento ?? AgrupamentoDeNumeracao.Individual;

            // When mapa is null, the caller gets this empty list.
            List<LinhaDeConsumoTeorico> linhas = new List<LinhaDeConsumoTeorico>();

            if (mapa == null)
            {
                return linhas;
            }

            // Dropping grade sizes with zero or negative pairs keeps them from being requested and
            // then reported as missing.
            List<ItemDaGrade> gradeEfetiva = (mapa.Grade ?? new List<ItemDaGrade>()).Where(g => g.Pares > 0).ToList();

            // For example, 1400 mm becomes 1.4 m; a width of zero or less later leaves MlMinimo
            // and the implied yield unset.
            double larguraMetros = larguraMm / 1000.0;

            foreach (ItemDoMapa item in mapa.ItensDeCorte())
            {
                LinhaDeConsumoTeorico linha = new LinhaDeConsumoTeorico { Item = item };
                // The row is added before any check, so an item that is skipped later still
                // produces a row.
                linhas.Add(linha);

                // Peças por numeração: as da reposição (direito + esquerdo) quando o mapa a traz; senão pares da grade × peças por par da faca.
                int pecasPorPar = item.PecasPorPar ?? 0;

                // On the replacement path, each side is clamped at zero before summing: Direito 3
                // and Esquerdo -1 passes the filter with a sum of 2 but counts 3 pieces. On the
                // grade path, 10 pairs × 2 pieces per pair gives 20; a null PecasPorPar gives 0
                // pieces but still lists the size.
                List<KeyValuePair<int, int>> pedidos = item.Reposicao != null && item.Reposicao.Count > 0
                    ? item.Reposicao
                        .Where(r => r.Direito + r.Esquerdo > 0)
                        .Select(r => new KeyValuePair<int, int>(r.Numeracao, System.Math.Max(0, r.Direito) + System.Math.Max(0, r.Esquerdo)))
                        .ToList()
                    : gradeEfetiva.Select(g => new KeyValuePair<int, int>(g.Numeracao, g.Pares * pecasPorPar)).ToList();

                // The quantity is filled before the unit and piece checks, so rows that are not
                // evaluated still report it.
                linha.QuantidadeDePecas = pedidos.Sum(n => n.Value);

                if (!UnidadesDeConsumo.EhDeCorte(UnidadesDeConsumo.Normalizar(item.Unidade)))
                {
                    linha.Situacao = SituacaoDoConsumo.NaoAvaliado;
                    linha.Mensagem = "Unidade " + item.Unidade + ": não é de corte (só ML e M2).";
                    continue;
                }

                // Without a chosen piece type, the row cannot match any drawing piece.
                if (string.IsNullOrWhiteSpace(item.TipoDePeca))
                {
                    linha.Situacao = SituacaoDoConsumo.NaoAvaliado;
                    linha.Mensagem = "Escolha a peça do desenho correspondente a esta faca.";
                    continue;
                }

                // Uma peça pode ter várias caras sob o mesmo modelo; cada numeração pedida resolve pela faixa e, se precisar, pelo grupo.
                List<PecaDoDesenho> dessaPeca = (pecas ?? new List<PecaDoDesenho>())
                    .Where(p => string.Equals(p.TipoPeca, item.TipoDePeca, System.StringComparison.OrdinalIgnoreCase))
                    .ToList();

                double areaLiquidaMm2 = 0;

                foreach (KeyValuePair<int, int> pedido in pedidos)
                {
                    // Only pieces with area reach Resolver, so a size whose contour exists but was
                    // not measured counts as missing.
                    PecaDoDesenho resolvida = agrupamento.Resolver(
                        dessaPeca.Where(p => p.AreaMm2 > 0),
                        p => p.Numeracao,
                        pedido.Key,
                        p => p.AgrupamentoDaNumeracao);

                    if (resolvida == null)
                    {
                        linha.NumeracoesFaltando.Add(pedido.Key);
                        continue;
                    }

                    if (resolvida.Numeracao != pedido.Key)
                    {
                        linha.NumeracoesPeloGrupo.Add(string.Format("{0}→{1}", pedido.Key, resolvida.Numeracao));
                    }

                    // For example, 20 pieces × 15,000 mm² adds 300,000 mm², which is 0.3 m² after
                    // the division below.
                    areaLiquidaMm2 += pedido.Value * resolvida.AreaMm2;
                }

                linha.AreaLiquidaM2 = areaLiquidaMm2 / 1000000.0;
                // Takes the first non-null Agrupamento among all pieces of this type, including
                // those with no area.
                linha.AgrupamentoNoDesenho = dessaPeca.Select(p => p.Agrupamento).FirstOrDefault(a => a.HasValue);

                // Sem contorno nenhum dos números pedidos não há cálculo; aí o que interessa é onde o desenho NÃO responde:
                if (linha.NumeracoesFaltando.Count == pedidos.Count)
                {
                    // This branch is also taken when pedidos is empty, because 0 equals 0; in that
                    // case Faixa shows the requested sizes as "-".
                    linha.Situacao = SituacaoDoConsumo.NaoAvaliado;
                    linha.Mensagem = PorQueNaoAchou(item, dessaPeca, pecas, pedidos.Select(n => n.Key).ToList(), agrupamento);
                    continue;
                }

                // Teto geométrico: com a largura cheia da linha, ML mínimo = área das peças / largura do rolo.
                linha.MlMinimo = larguraMetros > 0 ? linha.AreaLiquidaM2 / larguraMetros : (double?)null;

                // Ficha da peça é referência de amarro, então só vale quando o mapa não trouxe reposição.
                if (linha.AgrupamentoNoDesenho.HasValue && item.Reposicao != null)
                {
                    // Clearing the value here means the per-pair mismatch note further down only
                    // appears for items without Reposicao.
                    linha.AgrupamentoNoDesenho = null;
                }

                double pcpMl = item.PcpEmMl(larguraMm);

                if (pcpMl > 0 && larguraMetros > 0)
                {
                    // The implied yield is net area divided by (PCP ML × width): 0.3 m² / (0.5 ML
                    // × 1.4 m) ≈ 0.43; a value above 1 means the PCP is smaller than the pieces
                    // themselves.
                    linha.AproveitamentoImplicito = linha.AreaLiquidaM2 / (pcpMl * larguraMetros);
                }

                List<string> observacoes = new List<string>();

                if (linha.NumeracoesFaltando.Count > 0)
                {
                    // The "nor in their group" wording appears when the grouping is active or any
                    // piece carries its own size grouping.
                    observacoes.Add("sem contorno nos números " + string.Join(", ", linha.NumeracoesFaltando)
                        + (agrupamento.Agrupado || dessaPeca.Any(p => p.AgrupamentoDaNumeracao != null) ? " nem no grupo deles" : "") + " (área subestimada)");
                }

                // The comparison is on nullable values, so a ficha value set against a null
                // PecasPorPar also counts as a mismatch.
                if (linha.AgrupamentoNoDesenho != null && linha.AgrupamentoNoDesenho != item.PecasPorPar)
                {
                    observacoes.Add(string.Format("faca {0}X1, mas a ficha da peça diz {1} por par", item.PecasPorPar, linha.AgrupamentoNoDesenho));
                }

                // A null yield compares as false, so rows without a PCP figure never become
                // Impossivel; the message wording follows the unit, m² or ML.
                if (linha.AproveitamentoImplicito > 1.0)
                {
                    linha.Situacao = SituacaoDoConsumo.Impossivel;
                    linha.Mensagem = "PCP " + Num(item.ConsumoPcp) + (UnidadesDeConsumo.EhMetroQuadrado(item.Unidade) ? " m² é menor que o mínimo possível (" + Num(linha.AreaLiquidaM2) + " m², só a área das peças)." : " ML é menor que o mínimo possível (" + Num(linha.MlMinimo ?? 0) + " ML).");

                    if (observacoes.Count > 0)
                    {
                        linha.Mensagem += " Atenção: " + string.Join("; ", observacoes) + ".";
                    }
                }
                else if (observacoes.Count > 0)
                {
                    linha.Situacao = SituacaoDoConsumo.Atencao;
                    linha.Mensagem = Primeira(string.Join("; ", observacoes)) + ".";
                }
                else
                {
                    linha.Situacao = SituacaoDoConsumo.Ok;
                    // Without Reposicao, the message reports the implied yield using the P0
                    // format. With Reposicao, it lists each size, showing "D + E" only when
                    // Esquerdo is positive and otherwise just the Direito count.
                    linha.Mensagem = item.Reposicao == null
                        ? (linha.AproveitamentoImplicito.HasValue
                            ? string.Format("O PCP pressupõe {0:P0} de aproveitamento.", linha.AproveitamentoImplicito.Value)
                            : "Sem consumo do PCP para comparar.")
                        : "Reposição: " + string.Join(", ", item.Reposicao.Where(r => r.Direito + r.Esquerdo > 0).Select(r => string.Format("nº {0} {1}", r.Numeracao, r.Esquerdo > 0 ? string.Format("{0} D + {1} E", r.Direito, r.Esquerdo) : string.Format("{0} peça(s)", r.Direito)))) + ".";

                    if (linha.NumeracoesPeloGrupo.Count > 0)
                    {
                        linha.Mensagem += " Numeração agrupada: " + string.Join(", ", linha.NumeracoesPeloGrupo) + ".";
                    }
                }
            }

            return linhas;
        }

        /// <summary>
        /// Narrows the cause in order. First, no contour of this type at all: it lists up to 12
        /// distinct type names, sorted. Next, contours exist but none was measured: it shows the
        /// first non-empty Erro. Otherwise, it shows the measured sizes against the requested ones.
        /// </summary>
        private static string PorQueNaoAchou(ItemDoMapa item, List<PecaDoDesenho> dessaPeca, IList<PecaDoDesenho> todas, List<int> pedidos, AgrupamentoDeNumeracao agrupamento)
        {
            string tipo = item.TipoDePeca;
            string pedido = Faixa(pedidos);

            if (dessaPeca.Count == 0)
            {
                List<string> contornos = (todas ?? new List<PecaDoDesenho>())
                    .Select(p => p.TipoPeca)
                    .Where(t => !string.IsNullOrWhiteSpace(t))
                    .Distinct(System.StringComparer.OrdinalIgnoreCase)
                    .OrderBy(t => t, System.StringComparer.CurrentCultureIgnoreCase)
                    .ToList();

                if (contornos.Count == 0)
                {
                    return "Nenhum contorno nomeado deste modelo no desenho (confira o \"Modelo no desenho\").";
                }

                return "Nenhum contorno \"" + tipo + "\" neste modelo. Tipos desenhados: "
                    + string.Join(", ", contornos.Take(12)) + (contornos.Count > 12 ? "..." : "") + ".";
            }

            // desenhados includes unmeasured contours so the message can show which sizes exist;
            // comArea holds only the ones Resolver could use.
            List<int> desenhados = dessaPeca.Select(p => p.Numeracao).Distinct().OrderBy(n => n).ToList();
            List<int> comArea = dessaPeca.Where(p => p.AreaMm2 > 0).Select(p => p.Numeracao).Distinct().OrderBy(n => n).ToList();

            if (comArea.Count == 0)
            {
                string erro = dessaPeca.Select(p => p.Erro).FirstOrDefault(e => !string.IsNullOrEmpty(e));
                return "Contornos \"" + tipo + "\" encontrados (nº " + Faixa(desenhados) + "), mas sem área medida" + (erro != null ? ": " + erro : " - contorno aberto ou vazio?") + ".";
            }

            return "\"" + tipo + "\" desenhado nos nº " + Faixa(comArea) + ", mas o mapa pede " + pedido
                + (agrupamento.Agrupado || dessaPeca.Any(p => p.AgrupamentoDaNumeracao != null) ? " (nem pelo agrupamento da numeração)" : " (sem agrupamento da numeração)") + ".";
        }

        /// <summary>
        /// Compacta uma lista de números em faixas, por exemplo 36, 38, 40, 41, 42, 44 vira "36, 38, 40-42, 44". As faixas saem em ordem crescente.
        /// </summary>
        private static string Faixa(IEnumerable<int> numeros)
        {
            List<int> ordenados = (numeros ?? Enumerable.Empty<int>()).Distinct().OrderBy(n => n).ToList();

            if (ordenados.Count == 0)
            {
                // An empty or null input yields "-" rather than an empty string.
                return "-";
            }

            List<string> faixas = new List<string>();
            int inicio = ordenados[0];
            int fim = ordenados[0];

            // The loop runs up to Count so the last open range is flushed. For 40, 41, 42, 44: at
            // i=3 it emits "40-42" and restarts at 44, and at i=4 it emits "44".
            for (int i = 1; i <= ordenados.Count; i++)
            {
                if (i < ordenados.Count && ordenados[i] == fim + 1)
                {
                    fim = ordenados[i];
                    continue;
                }

                faixas.Add(inicio == fim ? inicio.ToString() : string.Format("{0}-{1}", inicio, fim));

                if (i < ordenados.Count)
                {
                    inicio = fim = ordenados[i];
                }
            }

            return string.Join(", ", faixas);
        }

        private static string Num(double v)
        {
            // Always four decimals with a comma separator, so 0.3 becomes "0,3000".
            return v.ToString("0.0000", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"));
        }

        private static string Primeira(string texto)
        {
            // Capitalizes only the first character; null or empty text is returned unchanged.
            return string.IsNullOrEmpty(texto) ? texto : char.ToUpper(texto[0]) + texto.Substring(1);
        }
    }
}
