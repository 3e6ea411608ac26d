using System;
using System.Collections.Generic;
using System.Linq;

namespace BridaRix.Domain.Consumo
{
    /// <summary>
    /// Grade personalizada: mapa derivado de um mapa do PCP para cortar uma numeração ou uma
    /// quantidade que o PCP não planejou.
    ///
    /// A peça, o par, a faca e o consumo saem do mapa do PCP. So o CONSUMO rateia pela fracao
    /// das pecas; a reposicao e uma contagem de pecas por numeração.
    ///
    /// "direito"/"esquerdo" sao rotulos do modelo de 2 lados.
    /// </summary>
    public static class GradePersonalizada
    {
        public const string Sufixo = "-GP";
        public const string Observacao = "Grade personalizada";

        public static bool Eh(MapaDeCorte mapa)
        {
            // A map counts as a custom grid only through its GradePersonalizada details, not
            // through its number or suffix.
            return mapa?.GradePersonalizada != null;
        }

        /// <summary>
        /// Por que este mapa não pode servir de base - ou null, se pode. So o mapa do PCP
        /// serve de base: grade personalizada de grade personalizada empilharia rateios de
        /// consumo.
        /// </summary>
        public static string MotivoParaNaoSerBase(MapaDeCorte mapa)
        {
            if (mapa == null) return "Nenhum mapa escolhido.";
            if (Eh(mapa)) return "Este mapa já é uma grade personalizada - use o mapa do PCP como base.";
            if (mapa.Reposicao) return "Mapa de reposição não tem grade - use o mapa do PCP como base.";
            if (mapa.Agrupado) return "Encaixe agrupado não tem grade - use um dos mapas do PCP como base.";
            if (mapa.Conferencia) return "Mapa de conferência não serve de base - use o mapa do PCP.";
            // A base with no pairs would leave no PCP reference, so every fraction would be zero.
            if (mapa.TotalDePares() <= 0) return "O mapa não tem pares na grade.";
            if (!mapa.ItensDeCorte().Any(i => !string.IsNullOrWhiteSpace(i.Faca))) return "O mapa não tem facas de corte.";
            return null;
        }

        /// <summary>
        /// Peças que o mapa do PCP cortou, por numeração, na soma das duas mãos de cada par.
        /// É a referência contra a qual o consumo é rateado.
        /// </summary>
        public static List<QuantidadeDeReposicao> PecasDoPcp(ItemDoMapa item, IEnumerable<ItemDaGrade> grade)
        {
            // A negative or missing pieces-per-pair count is treated as 0, so every size then
            // yields zero pieces.
            int porPar = Math.Max(0, item?.PecasPorPar ?? 0);
            return (grade ?? Enumerable.Empty<ItemDaGrade>()).Where(g => g != null && g.Pares > 0)
                .GroupBy(g => g.Numeracao).OrderBy(g => g.Key)
                .Select(g =>
                {
                    // Pieces are counted for the whole size before splitting, so an odd total
                    // gives the right side the extra piece. Example: 3 pairs x 3 pieces per pair =
                    // 9, giving right 5 and left 4.
                    int pecas = g.Sum(x => x.Pares) * porPar;     // antes do split: a direita leva o resto
                    return new QuantidadeDeReposicao { Numeracao = g.Key, Direito = pecas - pecas / 2, Esquerdo = pecas / 2 };
                }).ToList();
        }

        /// <summary>
        /// Linhas editaveis para uma grade: as facas da base x as numeracoes pedidas. `numerosExtras`
        /// so acrescenta numeracoes ao eixo. As quantidades do PCP vem zeradas quando a numeracao
        /// não esta na grade da base.
        /// </summary>
        public static List<LinhaDaGradePersonalizada> MontarLinhas(MapaDeCorte baseDoPcp, IEnumerable<int> numerosExtras = null)
        {
            var linhas = new List<LinhaDaGradePersonalizada>();
            if (baseDoPcp == null) return linhas;

            var grade = baseDoPcp.Grade ?? new List<ItemDaGrade>();
            // SortedSet removes duplicates and orders the size axis; extra sizes at or below zero
            // are ignored.
            var numeros = new SortedSet<int>(grade.Where(g => g.Pares > 0).Select(g => g.Numeracao));
            foreach (int n in numerosExtras ?? Enumerable.Empty<int>())
                if (n > 0) numeros.Add(n);

            foreach (var faca in FacasDaBase(baseDoPcp))
            {
                // ToDictionary relies on PecasDoPcp grouping by size, so each size key appears
                // only once.
                var pcpPorNumero = PecasDoPcp(faca, grade).ToDictionary(q => q.Numeracao);
                foreach (int numero in numeros)
                {
                    // Sizes added only through numerosExtras have no PCP entry, so pcp stays null
                    // and both reference and cut start at 0.
                    pcpPorNumero.TryGetValue(numero, out QuantidadeDeReposicao pcp);
                    linhas.Add(new LinhaDaGradePersonalizada
                    {
                        Faca = (faca.Faca ?? "").Trim(),
                        Codigo = (faca.Codigo ?? "").Trim(),
                        Material = faca.Material,
                        TipoDePeca = faca.TipoDePeca,
                        Numeracao = numero,
                        PcpDireito = pcp?.Direito ?? 0,
                        PcpEsquerdo = pcp?.Esquerdo ?? 0,
                        // O mapa nasce igual ao do PCP.
                        CortarDireito = pcp?.Direito ?? 0,
                        CortarEsquerdo = pcp?.Esquerdo ?? 0
                    });
                }
            }
            return linhas;
        }

        /// <summary>As facas de corte da base, sem repetir (faca, codigo).</summary>
        public static List<ItemDoMapa> FacasDaBase(MapaDeCorte baseDoPcp)
        {
            var vistos = new HashSet<string>(StringComparer.Ordinal);
            var facas = new List<ItemDoMapa>();
            foreach (var it in baseDoPcp?.ItensDeCorte() ?? Enumerable.Empty<ItemDoMapa>())
            {
                if (string.IsNullOrWhiteSpace(it.Faca)) continue;
                // Only the first item for each normalized (faca, codigo) pair is kept; later
                // duplicates add neither rows nor consumption.
                if (vistos.Add(Chave(it.Faca, it.Codigo))) facas.Add(it);
            }
            return facas;
        }

        /// <summary>
        /// Recalcula "preciso cortar": no desconto, corte = PCP - tenho (nunca negativo); nos
        /// outros modos o corte so não fica negativo. O estoque reservado não pode ultrapassar
        /// o tenho (clamp). Devolve a propria linha para encadear.
        /// </summary>
        public static LinhaDaGradePersonalizada Calcular(LinhaDaGradePersonalizada linha, ModoDaGradePersonalizada modo)
        {
            if (linha == null) return null;
            linha.TenhoDireito = Math.Max(0, linha.TenhoDireito);
            linha.TenhoEsquerdo = Math.Max(0, linha.TenhoEsquerdo);
            // The reserved amount is kept within 0..tenho so that more stock than is on hand is
            // never reserved.
            linha.DoEstoqueDireito = Math.Min(Math.Max(0, linha.DoEstoqueDireito), linha.TenhoDireito);
            linha.DoEstoqueEsquerdo = Math.Min(Math.Max(0, linha.DoEstoqueEsquerdo), linha.TenhoEsquerdo);
            // Sobra que cobre mais do que a base não vira "corte negativo" — vira excedente.
            if (modo == ModoDaGradePersonalizada.Descontar)
            {
                linha.CortarDireito = Math.Max(0, linha.PcpDireito - linha.TenhoDireito);
                linha.CortarEsquerdo = Math.Max(0, linha.PcpEsquerdo - linha.TenhoEsquerdo);
            }
            else
            {
                linha.CortarDireito = Math.Max(0, linha.CortarDireito);
                linha.CortarEsquerdo = Math.Max(0, linha.CortarEsquerdo);
            }
            return linha;
        }

        /// <summary>Peças que se tem a mais do que o PCP pede.</summary>
        public static int Excedente(LinhaDaGradePersonalizada linha)
        {
            return linha == null ? 0
                : Math.Max(0, linha.TenhoDireito - linha.PcpDireito)
                + Math.Max(0, linha.TenhoEsquerdo - linha.PcpEsquerdo);
        }

        /// <summary>
        /// Aplica o que foi digitado a todas as linhas do mesmo material (codigo) na mesma
        /// numeração. No desconto, o reservado não passa do tenho.
        /// </summary>
        public static void AplicarAoMaterial(IEnumerable<LinhaDaGradePersonalizada> linhas,
            string codigo, int numeracao, int direito, int esquerdo, ModoDaGradePersonalizada modo)
        {
            foreach (var linha in (linhas ?? Enumerable.Empty<LinhaDaGradePersonalizada>())
                .Where(x => x.Numeracao == numeracao && MesmoCodigo(x.Codigo, codigo)))
            {
                if (modo == ModoDaGradePersonalizada.Descontar)
                {
                    linha.TenhoDireito = Math.Max(0, direito);
                    linha.TenhoEsquerdo = Math.Max(0, esquerdo);
                    // Only the upper bound is enforced here; Calcular below also floors the
                    // reserved amount at 0.
                    linha.DoEstoqueDireito = Math.Min(linha.DoEstoqueDireito, linha.TenhoDireito);
                    linha.DoEstoqueEsquerdo = Math.Min(linha.DoEstoqueEsquerdo, linha.TenhoEsquerdo);
                }
                else
                {
                    linha.CortarDireito = Math.Max(0, direito);
                    linha.CortarEsquerdo = Math.Max(0, esquerdo);
                }
                Calcular(linha, modo);
            }
        }

        /// <summary>
        /// Aplica UM lado (direito ou esquerdo) a todas as linhas do mesmo material na mesma
        /// numeração. Respeita os mesmos clamps do
        /// <see cref="AplicarAoMaterial(IEnumerable{LinhaDaGradePersonalizada}, string, int, int, int, ModoDaGradePersonalizada)"/>.
        /// </summary>
        public static void AplicarAoMaterial(IEnumerable<LinhaDaGradePersonalizada> linhas,
            string codigo, int numeracao, bool direito, int valor, ModoDaGradePersonalizada modo)
        {
            valor = Math.Max(0, valor);
            foreach (var linha in (linhas ?? Enumerable.Empty<LinhaDaGradePersonalizada>())
                .Where(x => x.Numeracao == numeracao && MesmoCodigo(x.Codigo, codigo)))
            {
                if (modo == ModoDaGradePersonalizada.Descontar)
                {
                    // Unlike the two-sided overload, this one leaves the reserved amount alone;
                    // Calcular clamps it down to the new "tenho".
                    if (direito) linha.TenhoDireito = valor; else linha.TenhoEsquerdo = valor;
                }
                else
                {
                    if (direito) linha.CortarDireito = valor; else linha.CortarEsquerdo = valor;
                }
                Calcular(linha, modo);
            }
        }

        /// <summary>
        /// O valor comum (tenho direito/esquerdo ou corte direito/esquerdo) das linhas de um
        /// material numa numeração. Null se nao bate.
        /// </summary>
        public static int? ValorComumDoMaterial(IEnumerable<LinhaDaGradePersonalizada> linhas,
            string codigo, int numeracao, bool direito, ModoDaGradePersonalizada modo)
        {
            var valores = (linhas ?? Enumerable.Empty<LinhaDaGradePersonalizada>())
                .Where(x => x.Numeracao == numeracao && MesmoCodigo(x.Codigo, codigo))
                .Select(l => modo == ModoDaGradePersonalizada.Descontar
                    ? (direito ? l.TenhoDireito : l.TenhoEsquerdo)
                    : (direito ? l.CortarDireito : l.CortarEsquerdo))
                .Distinct().ToList();
            // Returns null both when the lines disagree and when no line matches the material and
            // size.
            return valores.Count == 1 ? (int?)valores[0] : null;
        }

        public static void Recalcular(IEnumerable<LinhaDaGradePersonalizada> linhas, ModoDaGradePersonalizada modo)
        {
            foreach (var l in linhas ?? Enumerable.Empty<LinhaDaGradePersonalizada>()) Calcular(l, modo);
        }

        /// <summary>
        /// Zera o "tenho" e o reservado de todas as linhas e recalcula o corte.
        /// </summary>
        public static void ZerarTenho(IEnumerable<LinhaDaGradePersonalizada> linhas, ModoDaGradePersonalizada modo)
        {
            foreach (var l in linhas ?? Enumerable.Empty<LinhaDaGradePersonalizada>())
            { l.TenhoDireito = l.TenhoEsquerdo = l.DoEstoqueDireito = l.DoEstoqueEsquerdo = 0; Calcular(l, modo); }
        }

        /// <summary>
        /// Puxa o tenho e o reservado do estoque, via chave (faca, codigo, numeracao), ate o que
        /// o PCP pede. Devolve o total de peças puxadas.
        /// </summary>
        public static int PuxarDoEstoque(IEnumerable<LinhaDaGradePersonalizada> linhas, IDictionary<string, int[]> disponivel)
        {
            if (linhas == null || disponivel == null) return 0;
            // Works on a copy of the balances, with negatives clamped to 0, so the caller's
            // dictionary is never changed; each line deducts from the shared balance in order, so
            // earlier lines for the same key are served first.
            var saldo = disponivel.ToDictionary(kv => kv.Key, kv => new[] { Math.Max(0, kv.Value[0]), Math.Max(0, kv.Value[1]) }, StringComparer.Ordinal);
            int puxadas = 0;
            foreach (var linha in linhas)
            {
                // Lines whose (faca, codigo, numeracao) key has no stock are left untouched,
                // keeping whatever "tenho" they already had.
                if (!saldo.TryGetValue(EstoqueDeSobras.Chave(linha.Faca, linha.Codigo, linha.Numeracao), out var s)) continue;
                int d = Math.Min(s[0], linha.PcpDireito), e = Math.Min(s[1], linha.PcpEsquerdo);
                // When the right side has spare pieces after covering its own need and the left
                // side is short, right pieces may fill the left need, but only when the stock
                // holds no left pieces at all. Example: stock [5,0], PCP 2/3 gives d=2, e=0, then
                // quer=min(3,3)=3, so e=3 and the right balance drops by 3 here and by d below,
                // ending at 0.
                if (e < linha.PcpEsquerdo && s[0] - d > 0)               // sobra direita vira esquerda (par torto)
                {
                    int quer = Math.Min(s[0] - d, linha.PcpEsquerdo - e);
                    // The crossover is taken from s[0] before d is deducted, so together the two
                    // deductions never go below zero, since quer is capped at s[0]-d.
                    if (s[1] == 0) { e += quer; s[0] -= quer; }          // par torto so quando a esquerda não tem o que guardar
                }
                s[0] -= d; s[1] -= e;
                linha.TenhoDireito = d; linha.TenhoEsquerdo = e;
                linha.DoEstoqueDireito = d; linha.DoEstoqueEsquerdo = e;
                // Always recomputes in Descontar mode, whatever mode the caller is in, so "cortar"
                // becomes PCP minus what was pulled.
                Calcular(linha, ModoDaGradePersonalizada.Descontar);
                puxadas += d + e;
            }
            return puxadas;
        }

        /// <summary>Consumo rateado para as peças desta grade, pela fração (cortar / pecas do PCP).</summary>
        public static double ConsumoRateado(double consumoPcp, int pecasACortar, int pecasDoPcp)
        {
            // Any non-positive input gives 0 rather than a negative value or a division by zero.
            // Example: 2.5 consumption, 30 of 120 pieces, gives 0.625.
            if (consumoPcp <= 0 || pecasACortar <= 0 || pecasDoPcp <= 0) return 0;
            return Math.Round(consumoPcp * pecasACortar / pecasDoPcp, 4);
        }

        /// <summary>Resumo do que a grade faz: peças e consumo, sem mexer no resto.</summary>
        public static ResumoDaGradePersonalizada Resumir(MapaDeCorte baseDoPcp, IEnumerable<LinhaDaGradePersonalizada> linhas)
        {
            var lista = (linhas ?? Enumerable.Empty<LinhaDaGradePersonalizada>()).ToList();
            var resumo = new ResumoDaGradePersonalizada
            {
                PecasDoPcp = lista.Sum(l => l.PcpDireito + l.PcpEsquerdo),
                PecasTenho = lista.Sum(l => l.TenhoDireito + l.TenhoEsquerdo),
                PecasDoEstoque = lista.Sum(l => l.DoEstoqueDireito + l.DoEstoqueEsquerdo),
                PecasACortar = lista.Sum(l => l.CortarDireito + l.CortarEsquerdo),
                Excedente = lista.Sum(Excedente),
                ParesDoPcp = baseDoPcp?.TotalDePares() ?? 0
            };

            foreach (var faca in FacasDaBase(baseDoPcp))
            {
                // Rows are matched to the die through the normalized key, the same one FacasDaBase
                // uses for deduplication.
                var itens = lista.Where(l => Chave(l.Faca, l.Codigo) == Chave(faca.Faca, faca.Codigo)).ToList();
                int pcp = itens.Sum(l => l.PcpDireito + l.PcpEsquerdo);
                int cortar = itens.Sum(l => l.CortarDireito + l.CortarEsquerdo);
                resumo.Facas.Add(new ResumoDaFacaNaGrade
                {
                    Faca = faca.Faca,
                    Codigo = faca.Codigo,
                    Material = faca.Material,
                    Unidade = faca.Unidade,
                    PecasDoPcp = pcp,
                    PecasACortar = cortar,
                    ConsumoPcpInteiro = faca.ConsumoPcp,
                    ConsumoPcpRateado = ConsumoRateado(faca.ConsumoPcp, cortar, pcp)
                });
            }

            // Fração média por faca. Os pares equivalentes sao os pares do PCP escalados pela
            // fração média — orientação, não um número exato.
            var fracoes = resumo.Facas.Where(f => f.PecasDoPcp > 0)
                .Select(f => (double)f.PecasACortar / f.PecasDoPcp).ToList();
            // A plain average over dies, not weighted by piece count, so a small die counts as
            // much as a large one.
            resumo.FracaoMedia = fracoes.Count > 0 ? fracoes.Average() : 0;
            // Example: 200 PCP pairs at an average fraction of 0.4125 gives 82.5, which rounds
            // away from zero to 83.
            resumo.ParesEquivalentes = (int)Math.Round(resumo.ParesDoPcp * resumo.FracaoMedia,
                MidpointRounding.AwayFromZero);
            return resumo;
        }

        /// <summary>Monta o mapa grade personalizada a partir da base e das linhas editadas.</summary>
        public static MapaDeCorte Gerar(MapaDeCorte baseDoPcp, IEnumerable<LinhaDaGradePersonalizada> linhas,
            ModoDaGradePersonalizada modo, string numero, string motivo, string quem)
        {
            // Validates the base again, so Gerar cannot be called on a map that is itself a custom
            // grid or that lacks pairs or dies.
            string motivoNao = MotivoParaNaoSerBase(baseDoPcp);
            if (motivoNao != null) throw new InvalidOperationException(motivoNao);
            if (string.IsNullOrWhiteSpace(numero)) throw new InvalidOperationException("Informe o número do novo mapa.");

            // The rows are copied before recalculation, so the caller's editable rows are not
            // changed by the clamps.
            var editadas = (linhas ?? Enumerable.Empty<LinhaDaGradePersonalizada>())
                .Where(l => l != null).Select(l => Calcular(l.Copiar(), modo)).ToList();

            // Checked before any item is built, so a map is never produced with an empty order.
            if (editadas.Sum(l => l.CortarDireito + l.CortarEsquerdo) <= 0)
                throw new InvalidOperationException("Nenhuma peça a cortar - todas as quantidades ficaram zeradas.");

            var itens = new List<ItemDoMapa>();
            foreach (var faca in FacasDaBase(baseDoPcp))
            {
                var linhasDaFaca = editadas.Where(l => Chave(l.Faca, l.Codigo) == Chave(faca.Faca, faca.Codigo)).ToList();
                int cortar = linhasDaFaca.Sum(l => l.CortarDireito + l.CortarEsquerdo);
                if (cortar <= 0) continue;                          // sem peca, o item some da ordem
                int pcp = linhasDaFaca.Sum(l => l.PcpDireito + l.PcpEsquerdo);

                itens.Add(new ItemDoMapa
                {
                    Codigo = faca.Codigo,
                    Material = faca.Material,
                    Faca = faca.Faca,
                    PecasPorPar = faca.PecasPorPar,
                    TipoDePeca = faca.TipoDePeca,
                    Unidade = faca.Unidade,
                    Corte = faca.Corte,
                    ConsumoEstimado = faca.ConsumoEstimado,
                    ConsumoPcpOriginal = faca.ConsumoPcp,
                    ConsumoPcp = ConsumoRateado(faca.ConsumoPcp, cortar, pcp),
                    Reposicao = linhasDaFaca
                        .Where(l => l.CortarDireito + l.CortarEsquerdo > 0)
                        .OrderBy(l => l.Numeracao).GroupBy(l => l.Numeracao)
                        .Select(g => new QuantidadeDeReposicao
                        {
                            Numeracao = g.Key,
                            Direito = g.Sum(l => l.CortarDireito),
                            Esquerdo = g.Sum(l => l.CortarEsquerdo)
                        }).ToList()
                });
            }

            // The grid keeps only the sizes that are actually cut, each with zero pairs, because
            // the quantities are carried in each item's Reposicao.
            var numeracoes = itens.SelectMany(i => i.Reposicao).Select(r => r.Numeracao).Distinct().OrderBy(n => n).ToList();

            string observacao = string.IsNullOrWhiteSpace(motivo)
                ? Observacao
                : Observacao + " · " + motivo.Trim();
            observacao += " · base: mapa " + baseDoPcp.Mapa;

            return new MapaDeCorte
            {
                Mapa = numero.Trim(),
                Talao = baseDoPcp.Talao,
                Setor = baseDoPcp.Setor,
                Produto = baseDoPcp.Produto,
                Marca = baseDoPcp.Marca,
                DataCorte = DateTime.Today.ToString("yyyy-MM-dd"),
                Observacoes = observacao,
                Modelo = baseDoPcp.Modelo,
                MapaBase = baseDoPcp.Mapa,
                // O agrupamento da numeração e herdado da base.
                AgrupamentoDaNumeracao = baseDoPcp.AgrupamentoDaNumeracao,
                InicioDoAgrupamento = baseDoPcp.InicioDoAgrupamento
                    ?? BridaRix.Domain.Projetos.AgrupamentoDeNumeracao.InicioDaGrade(baseDoPcp),
                GruposDoPcp = baseDoPcp.GruposDoPcp,
                Estrategia = baseDoPcp.Estrategia,        // herdada da base
                Grade = numeracoes.Select(n => new ItemDaGrade { Numeracao = n, Pares = 0 }).ToList(),
                Itens = itens,
                GradePersonalizada = new GradePersonalizadaDoMapa
                {
                    Modo = modo.ToString(),
                    MapaBase = baseDoPcp.Mapa,
                    GuidDoMapaBase = baseDoPcp.Guid,
                    ParesDoPcp = baseDoPcp.TotalDePares(),
                    Motivo = string.IsNullOrWhiteSpace(motivo) ? null : motivo.Trim(),
                    CriadoPor = quem,
                    CriadoEm = EstoqueDeSobras.Agora(),
                    // Linha toda zerada (nao referencia o PCP nem corta) vira ruido na auditoria.
                    Linhas = editadas.Where(l => l.PcpDireito + l.PcpEsquerdo + l.TenhoDireito
                        + l.TenhoEsquerdo + l.CortarDireito + l.CortarEsquerdo > 0).ToList()
                }
            };
        }

        /// <summary>
        /// Pares equivalentes de uma grade personalizada já salva: a fração média de peças (cortar /
        /// PCP, por faca) escalada pelos pares do PCP. 0 quando o mapa não é grade personalizada
        /// ou não há faca com peças do PCP.
        /// </summary>
        public static int ParesEquivalentes(MapaDeCorte mapaGp)
        {
            var det = mapaGp?.GradePersonalizada;
            // A map without saved rows or without PCP pairs gives 0 instead of dividing or scaling
            // by nothing.
            if (det?.Linhas == null || det.ParesDoPcp <= 0) return 0;
            // Grouping by the normalized die key makes this match Resumir, as long as the saved
            // rows cover the same dies.
            var fracoes = det.Linhas
                .GroupBy(l => Chave(l.Faca, l.Codigo))
                .Select(g => new { Pcp = g.Sum(l => l.PcpDireito + l.PcpEsquerdo),
                                   Cortar = g.Sum(l => l.CortarDireito + l.CortarEsquerdo) })
                .Where(f => f.Pcp > 0).Select(f => (double)f.Cortar / f.Pcp).ToList();
            return fracoes.Count == 0 ? 0
                : (int)Math.Round(det.ParesDoPcp * fracoes.Average(), MidpointRounding.AwayFromZero);
        }

        /// <summary>As sobras do estoque que a grade personalizada usa.</summary>
        public static List<SobraUsada> SobrasParaReservar(MapaDeCorte mapaGp)
        {
            var det = mapaGp?.GradePersonalizada;
            if (det?.Linhas == null) return new List<SobraUsada>();
            // GuidDoMapa comes from DonoDaReserva, which throws when the map has no Guid yet, so
            // the map must have an identifier before reservations are listed.
            return det.Linhas.Where(l => l.DoEstoqueDireito + l.DoEstoqueEsquerdo > 0)
                .Select(l => new SobraUsada
                {
                    GuidDoMapa = DonoDaReserva(mapaGp),
                    Mapa = mapaGp.Mapa,
                    Faca = l.Faca,
                    Codigo = l.Codigo,
                    Material = l.Material,
                    TipoDePeca = l.TipoDePeca,
                    Numeracao = l.Numeracao,
                    Direito = l.DoEstoqueDireito,
                    Esquerdo = l.DoEstoqueEsquerdo
                }).ToList();
        }

        /// <summary>
        /// Dono da reserva das sobras: o proprio mapa, nunca a base — senão gravar o PCP apagaria
        /// a reserva das grades que estão correndo em cima dele.
        /// </summary>
        public static string DonoDaReserva(MapaDeCorte mapaGp)
        {
            if (string.IsNullOrWhiteSpace(mapaGp?.Guid))
                throw new InvalidOperationException("O mapa da grade personalizada ainda não tem identificador (grave-o antes).");
            // The "#GP" suffix keeps this reservation owner distinct from the plain Guid.
            return mapaGp.Guid + "#GP";
        }

        /// <summary>Número sugerido: base + sufixo, sem colidir com os que já existem.</summary>
        public static string NumeroSugerido(string numeroDoMapaBase, IEnumerable<string> existentes)
        {
            string baseNome = (numeroDoMapaBase ?? "").Trim();
            // Se a base ja e uma grade personalizada, sugere a partir do numero dela, sem encadear sufixos.
            int marca = baseNome.IndexOf(Sufixo, StringComparison.OrdinalIgnoreCase);
            if (marca > 0) baseNome = baseNome.Substring(0, marca);
            if (baseNome.Length == 0) baseNome = "GRADE";

            // Existing names are compared after NomeDoArquivo and ignoring case, so two names that
            // map to the same file count as taken.
            var usados = new HashSet<string>((existentes ?? Enumerable.Empty<string>())
                .Where(e => e != null).Select(MapaDeCorte.NomeDoArquivo), StringComparer.OrdinalIgnoreCase);
            // This loop always ends, because a finite set cannot hold every numbered candidate.
            for (int i = 1;; i++)
            {
                string candidato = baseNome + Sufixo + i;
                if (!usados.Contains(MapaDeCorte.NomeDoArquivo(candidato))) return candidato;
            }
        }

        public static string Chave(string faca, string codigo)
        {
            // Both parts are normalized in the same way as the stock keys, so rows, dies and saved
            // lines group together.
            return EstoqueDeSobras.Normalizar(faca) + "|" + EstoqueDeSobras.Normalizar(codigo);
        }

        private static bool MesmoCodigo(string a, string b)
        {
            // Unlike Chave, this compares only the trimmed code and ignores case, so dies that
            // share a material code are edited together.
            return string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
