using System;
using System.Collections.Generic;
using System.Linq;

namespace BridaRix.Domain.Consumo
{
    /// <summary>Quantidade de um TAMANHO que o supridor pediu repor (par esquerdo/direito).</summary>
    public class QuantidadeDeReposicao
    {
        public int Numeracao { get; set; }
        public int Direito { get; set; }
        public int Esquerdo { get; set; }
    }

    /// <summary>Um tamanho da grade do mapa com seus pares.</summary>
    public class ItemDaGrade
    {
        public int Numeracao { get; set; }
        public int Pares { get; set; }
    }

    /// <summary>Uma linha de material do mapa.</summary>
    public class ItemDoMapa
    {
        public string Codigo { get; set; }
        public string Material { get; set; }
        public string Faca { get; set; }
        public string CodigoOriginal { get; set; }
        public string MaterialOriginal { get; set; }
        /// <summary>Quantidades por tamanho a repor (linhas de mapa de reposição).</summary>
        public List<QuantidadeDeReposicao> Reposicao { get; set; }
        public string MapaDeOrigem { get; set; }
        public List<string> PerdasDaCarona { get; set; }
        /// <summary>
        /// An empty list counts the same as null: the line is a carona only when it carries at
        /// least one loss.
        /// </summary>
        public bool EhDeCarona() { return PerdasDaCarona != null && PerdasDaCarona.Count > 0; }
        /// <summary>Prefixo das linhas de uma carona do mapa de origem.</summary>
        public static string PrefixoDaCarona(string mapaDeOrigem) { return "[REP " + mapaDeOrigem + "] "; }
        /// <summary>
        /// Peças por par na faca (2x1=2, 4x1=4) — leitura de <c>&lt;n&gt;x1</c> no nome.
        /// NULL quando a faca fica fora do padrão: aí nada se infere (vale o tipo de peça).
        /// </summary>
        public int? PecasPorPar { get; set; }
        public string TipoDePeca { get; set; }
        public double ConsumoPcp { get; set; }
        public double? ConsumoPcpOriginal { get; set; }
        public string Unidade { get; set; }
        /// <summary>Indicação do mapa; sem ela, deduz-se pela unidade e pela faca.</summary>
        public bool? Corte { get; set; }
        public bool? ConsumoEstimado { get; set; }

        /// <summary>True quando esta linha entra no enfesto de corte (metragem no encaixe).</summary>
        public bool EhDeCorte()
        {
            // An explicit Corte, true or false, overrides the automatic rule.
            return Corte.HasValue ? Corte.Value : CorteAutomatico(Faca, Unidade);
        }

        /// <summary>Faca + unidade de corte: o critério de "É DE CORTE?" quando o mapa não informou.</summary>
        public static bool CorteAutomatico(string faca, string unidade)
        {
            // Both conditions are needed: a faca with a unit such as UN or PR, and an ML line with
            // no faca, are both left out.
            return !string.IsNullOrWhiteSpace(faca) && UnidadesDeConsumo.EhDeCorte(unidade);
        }

        /// <summary>PCP em ML desta linha (<c>ConsumoPcp</c> na unidade do mapa).</summary>
        public double PcpEmMl(double larguraMm)
        {
            // M² is divided by the width in metres: 3 m² at 1500 mm gives 2 ML. Without a positive
            // width the result is 0.
            return !UnidadesDeConsumo.EhMetroQuadrado(Unidade)
                ? ConsumoPcp
                : (larguraMm > 0 ? ConsumoPcp / (larguraMm / 1000.0) : 0);
        }
    }

    /// <summary>
    /// Total do PCP de <b>um material</b> somando <b>todas</b> as linhas em que ele aparece
    /// (uma por faca em que o tecido foi usado), agrupado por código (ou nome) e unidade.
    /// </summary>
    public class SubtotalDoMaterialPcp
    {
        public string Codigo { get; set; }
        public string Material { get; set; }
        public string Unidade { get; set; }
        public int Linhas { get; set; }
        public int Facas { get; set; }
        public double ConsumoPcp { get; set; }
        /// <summary>
        /// Calcular does not fill this, so difference, hint and colour stay neutral until it is
        /// set.
        /// </summary>
        public System.Nullable<double> ConsumoEncaixe { get; set; }

        /// <summary>True quando o material tem ao menos uma linha de corte.</summary>
        public bool EhDeCorte { get { return Facas > 0; } }

        /// <summary>Mesmo <c>(ConsumoEncaixe − ConsumoPcp) / ConsumoPcp</c> de <c>ConsumoDoEncaixe</c>, na unidade do PCP.</summary>
        public System.Nullable<double> DiferencaDoEncaixe { get { return ConsumoDoEncaixe.Diferenca(ConsumoEncaixe, ConsumoPcp); } }
        public string DicaDoEncaixe { get { return ConsumoDoEncaixe.Dica(ConsumoEncaixe, ConsumoPcp); } }
        public string CorDoEncaixe { get { return ConsumoDoEncaixe.Cor(ConsumoEncaixe, ConsumoPcp); } }

        /// <summary>
        /// Um subtotal por material (código normalizado ou, sem código, o nome do tecido)
        /// e unidade. <c>Facas</c> conta as linhas de corte desse material. Os materiais
        /// de corte vêm primeiro, depois ordenados pelo nome.
        /// </summary>
        public static List<SubtotalDoMaterialPcp> Calcular(IEnumerable<ItemDoMapa> itens)
        {
            // Lines with neither code nor material are dropped. The unit is part of the key, so
            // the same fabric in ML and M2 gives two subtotals. Codigo and Material take the first
            // non-empty trimmed value in the group. OrderByDescending puts true first, so cutting
            // materials lead.
            return (itens ?? Enumerable.Empty<ItemDoMapa>())
                .Where(i => i != null && (!string.IsNullOrWhiteSpace(i.Codigo) || !string.IsNullOrWhiteSpace(i.Material)))
                .GroupBy(i => new { Chave = Chave(i), Unidade = UnidadesDeConsumo.Normalizar(i.Unidade) ?? "" })
                .Select(g => new SubtotalDoMaterialPcp
                {
                    Codigo = g.Select(i => i.Codigo?.Trim()).FirstOrDefault(c => !string.IsNullOrEmpty(c)),
                    Material = g.Select(i => i.Material?.Trim()).FirstOrDefault(m => !string.IsNullOrEmpty(m)),
                    Unidade = g.Key.Unidade.Length == 0 ? null : g.Key.Unidade,
                    Linhas = g.Count(),
                    Facas = g.Count(i => i.EhDeCorte()),
                    // Soma da PCP de TODAS as linhas do material.
                    ConsumoPcp = Math.Round(g.Sum(i => i.ConsumoPcp), 4),
                })
                .OrderByDescending(s => s.EhDeCorte)
                .ThenBy(s => s.Material ?? s.Codigo ?? "", StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// The C:/M: prefix keeps a code from matching a material name with the same text;
        /// uppercasing makes the key case-insensitive, e.g. code " ab1 " gives "C:AB1".
        /// </summary>
        private static string Chave(ItemDoMapa item)
        {
            var codigo = (item.Codigo ?? "").Trim();
            return (codigo.Length > 0 ? "C:" + codigo : "M:" + (item.Material ?? "").Trim()).ToUpperInvariant();
        }
    }

    /// <summary>
    /// O ENCAIXE de uma linha: o consumo conseguido no encaixe gravado contra o
    /// PCP — <c>(encaixe − pcp) / pcp</c>. Positivo = o encaixe precisou de MAIS que o
    /// orçado; negativo = o encaixe pediu MENOS que o PCP.
    /// </summary>
    public static class ConsumoDoEncaixe
    {
        /// <summary>
        /// O consumo do encaixe (ML) convertido pra unidade do PCP: ML é direto,
        /// M² multiplica pela largura (mm → m²). <c>null</c> quando a unidade não é
        /// nenhuma das duas.
        /// </summary>
        public static System.Nullable<double> NaUnidade(System.Nullable<double> ml, double larguraMm, string unidade)
        {
            if (!ml.HasValue)
            {
                return null;
            }
            var un = UnidadesDeConsumo.Normalizar(unidade);
            // A blank unit is read as ML.
            if (un == null || un == "ML")
            {
                return Math.Round(ml.Value, 4);
            }
            // E.g. 2 ML at 1500 mm gives 3 m².
            if (un == "M2" && larguraMm > 0)
            {
                return Math.Round(ml.Value * larguraMm / 1000.0, 4);
            }
            // Any other unit, or M2 without a positive width, gives null instead of a converted
            // figure.
            return null;
        }

        /// <summary>
        /// O que o ENCAIXE gravado consumiu para um material (todas as linhas
        /// daquele material), na unidade pedida (<c>ML</c> ou <c>M2</c>) — casa por
        /// código ou, sem código, pelo nome. <c>null</c> quando não há medição.
        /// </summary>
        public static System.Nullable<double> DoMaterial(
            ResultadoGravadoDoMapa resultado,
            string codigo,
            string material,
            string unidade)
        {
            var materiais = resultado?.Materiais;
            if (materiais == null || materiais.Count == 0)
            {
                return null;
            }
            var linhas = materiais
                .Where(m => MesmoMaterial(m.Codigo, m.Material, codigo, material))
                .ToList();
            // Lines that do not convert are skipped, so a sum is returned as long as at least one
            // line converts.
            var pecas = linhas
                .Select(m => NaUnidade(m.MlCalculado, m.LarguraMm, unidade))
                .Where(v => v.HasValue)
                .ToList();
            // Soma todas as linhas do material.
            return pecas.Count == 0 ? null : (double?)Math.Round(pecas.Sum(v => v.Value), 4);
        }

        /// <summary>
        /// O que o encaixe gravado consumiu de UMA faca de uma linha do mapa (faca +
        /// tecido), na unidade pedida. <c>null</c> quando a faca não tem registro.
        /// </summary>
        public static System.Nullable<double> DaFaca(
            ResultadoGravadoDoMapa resultado,
            string codigo,
            string material,
            string faca,
            string unidade)
        {
            var facas = resultado?.Facas;
            if (facas == null || facas.Count == 0 || string.IsNullOrWhiteSpace(faca))
            {
                return null;
            }
            // A record without a code matches by faca alone; the first match wins.
            var registro = facas.FirstOrDefault(f => Igual(f.Faca, faca)
                && (Igual(f.Codigo, codigo) || string.IsNullOrWhiteSpace(f.Codigo)));
            if (registro == null)
            {
                return null;
            }
            var resultadoMaterial = resultado.Materiais?.FirstOrDefault(m => MesmoMaterial(m.Codigo, m.Material, codigo, material));
            // Without a matching material the width is 0, so an M2 request returns null.
            var larguraMm = resultadoMaterial?.LarguraMm ?? 0;
            return NaUnidade(registro.MlCalculado, larguraMm, unidade);
        }

        /// <summary>
        /// <c>(encaixe − pcp) / pcp</c> — <c>null</c> sem encaixe ou sem PCP pra
        /// comparar (sem divisão por zero). Positivo: o encaixe precisou de MAIS que o
        /// orçado; negativo: o encaixe pediu MENOS que o PCP.
        /// </summary>
        public static System.Nullable<double> Diferenca(System.Nullable<double> encaixe, double pcp)
        {
            // !(pcp > 0) rejects NaN as well as zero and negatives. E.g. encaixe 1.1 against pcp
            // 1.0 gives 0.1.
            return !encaixe.HasValue || !(pcp > 0) ? null : (double?)((encaixe.Value - pcp) / pcp);
        }

        /// <summary>
        /// A dica em português ao lado do encaixe — "Encaixe x% ACIMA do PCP" quando o
        /// encaixe precisou de mais e "Encaixe x% ABAIXO" quando pediu a menos.
        /// </summary>
        public static string Dica(System.Nullable<double> encaixe, double pcp)
        {
            var diferenca = Diferenca(encaixe, pcp);
            // Tested before the difference so a missing encaixe gets its own message; reaching the
            // next test means the PCP is not positive.
            if (!encaixe.HasValue)
            {
                return "Sem encaixe calculado para esta linha (Conferir Consumo → Encaixe).";
            }
            if (!diferenca.HasValue)
            {
                return "Consumo conseguido no encaixe gravado.";
            }
            // pt-BR uses a decimal comma: 0.1 prints as "10,0%".
            var pt = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
            var percentual = Math.Abs(diferenca.Value).ToString("0.0%", pt);
            return diferenca.Value > 0
                ? "Encaixe " + percentual + " ACIMA do PCP (" + (encaixe.Value - pcp).ToString("0.0000", pt) + " a mais)"
                : "Encaixe " + percentual + " ABAIXO do PCP (economia de " + (pcp - encaixe.Value).ToString("0.0000", pt) + ")";
        }

        /// <summary>A cor do texto: vermelho quando o encaixe foi ACIMA do PCP,
        /// verde quando foi abaixo, neutro quando não há comparação.</summary>
        public static string Cor(System.Nullable<double> encaixe, double pcp)
        {
            var diferenca = Diferenca(encaixe, pcp);
            return diferenca == null ? "#606060" : (diferenca.Value > 0 ? "#C62828" : "#2E7D32");
        }

        /// <summary>
        /// Codes decide only when both sides have one; otherwise the names are compared.
        /// </summary>
        private static bool MesmoMaterial(string codigoA, string materialA, string codigoB, string materialB)
        {
            return !string.IsNullOrWhiteSpace(codigoA) && !string.IsNullOrWhiteSpace(codigoB)
                ? Igual(codigoA, codigoB)
                : Igual(materialA, materialB);
        }

        private static bool Igual(string a, string b)
        {
            // A blank first argument never matches, even against another blank; both sides are
            // trimmed and case is ignored.
            return !string.IsNullOrWhiteSpace(a) && string.Equals(a.Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
