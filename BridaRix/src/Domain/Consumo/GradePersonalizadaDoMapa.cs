#nullable disable

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BridaRix.Domain.Projetos;

namespace BridaRix.Domain.Consumo
{
    /// <summary>
    /// Uma grade personalizada: o modelo do cliente pede que <b>saiam</b> pares a mais de um tamanho (para mais adiante virar um tênis
    /// só, desses que se montam com as metades de dois tamanhos), mas o PCP só fornece as peças de <b>metade de par</b>, de um tamanho.
    /// A grade vira "um número com um par só": os pares a mais (franco) são os do PCP dividido pela metade do par de cada peça (43 -> 42), e
    /// as peças desse número são as de cada mapa de faca repetidas o número certo de vezes - mesmos códigos do PCP, números pedidos no lugar
    /// dos que o PCP forneceu (e dobrando o que estiver agrupado), e o resto do mapa é acompanhar o PCP.
    /// </summary>
    public class GradePersonalizadaDoMapa
    {
        /// <summary>"Descontar" (o número pedido é um só, e o que faltar sai do estoque) ou "Informar" (cada número informado de cada peça conta: direito + esquerdo).</summary>
        public string Modo { get; set; }
        /// <summary>O mapa convencional de onde saiu o das peças de metade de par (guid e número), só para a tela dizer.</summary>
        public string MapaBase { get; set; }
        public string GuidDoMapaBase { get; set; }
        /// <summary>Franco de material do PCP no todo, para conferir o dimensionamento (pares que as facas rendem com os números pedidos).</summary>
        public int ParesDoPcp { get; set; }
        public string Motivo { get; set; }
        public string CriadoEm { get; set; }
        public string CriadoPor { get; set; }

        public ModoDaGradePersonalizada ModoEscolhido()
        {
            // Any value other than "Informar", including null, selects Descontar, and the
            // comparison ignores case.
            return string.Equals(Modo, "Informar", StringComparison.OrdinalIgnoreCase)
                ? ModoDaGradePersonalizada.Informar : ModoDaGradePersonalizada.Descontar;
        }

        public List<LinhaDaGradePersonalizada> Linhas { get; set; } = new List<LinhaDaGradePersonalizada>();
    }

    /// <summary>Uma linha da grade personalizada: uma faca do mapa, num numeral, com o que há de cada pé (estoque pelo PCP) e o que falta cortar.</summary>
    public class LinhaDaGradePersonalizada
    {
        public string Faca { get; set; }
        public string Codigo { get; set; }
        public string Material { get; set; }
        public string TipoDePeca { get; set; }

        /// <summary>O numeral do mapa de faca a <b>repetir</b> - o número que o PCP forneceu esticado no tamanho pedido.</summary>
        public int Numeracao { get; set; }

        /// <summary>O que o PCP manda fazer (o número pedido, × pares à mão, × agrupamento).</summary>
        public int PcpDireito { get; set; }
        public int PcpEsquerdo { get; set; }

        /// <summary>O que já existe em estoque.</summary>
        public int TenhoDireito { get; set; }
        public int TenhoEsquerdo { get; set; }

        /// <summary>Quanto do existente é do estoque (o resto dos tenho já está nas sobras destas mesmas facas, do outro tamanho): a baixa é deste tanto.</summary>
        public int DoEstoqueDireito { get; set; }
        public int DoEstoqueEsquerdo { get; set; }

        /// <summary>O que <b>falta</b>: pedido menos o existente (no modo "Informar" o tenho dele é o que ficar), zerado quando é negativo.</summary>
        public int CortarDireito { get; set; }
        public int CortarEsquerdo { get; set; }

        public LinhaDaGradePersonalizada Copiar()
        {
            // This is a shallow copy. The fields are strings and ints, so changing the copy does
            // not change the original.
            return (LinhaDaGradePersonalizada)MemberwiseClone();
        }
    }

    /// <summary>A visão da grade personalizada para o PCP aceitar ou editar e para o consumo abater do material: <b>pares</b> de verdade de cada faca.</summary>
    public class ResumoDaGradePersonalizada
    {
        /// <summary>O que o PCP fez (os pares inteiros do mapa convencional que serviu de base).</summary>
        public int PecasDoPcp { get; set; }
        /// <summary>O que já existia em estoque, todo ele, do direito e do esquerdo (tenho).</summary>
        public int PecasTenho { get; set; }
        /// <summary>Quanto do existente é do estoque (o resto do tenho é sobra das mesmas facas, no outro tamanho) - a baixa some só o que falta do que é do estoque.</summary>
        public int PecasDoEstoque { get; set; }
        /// <summary>O que falta: peças a cortar (o PCP menos o que já existe, nas unidades de consumo).</summary>
        public int PecasACortar { get; set; }
        /// <summary>Sobra de corte: o que o encaixe vai fazer além do pedido. No modo "Descontar" é PCP + tenho - cortar; no modo "Informar" é cortar - PCP - tenho (as peças informadas são as que contam, e o franco de material é do PCP).</summary>
        public int Excedente { get; set; }
        public int ParesDoPcp { get; set; }
        /// <summary>A fração de um par que <b>cada pé</b> pesa (o PCP, que pôs esses números para resultar nela): a soma das frações de um mapa inteiro dá um par.</summary>
        public double FracaoMedia { get; set; }
        /// <summary>Quantos <b>pares equivalentes</b> o corte todo representa: o que o encaixe faz (as peças da grade × a fração de cada pé × 2) mais o que já existe (tenho × fração, já é em pares) - o número que alimenta o consumo e o estoque no Relatório de Projetos.</summary>
        public int ParesEquivalentes { get; set; }

        public List<ResumoDaFacaNaGrade> Facas { get; } = new List<ResumoDaFacaNaGrade>();
    }

    /// <summary>As peças de uma faca na grade personalizada (em pares inteiros).</summary>
    public class ResumoDaFacaNaGrade
    {
        public string Faca { get; set; }
        public string Codigo { get; set; }
        public string Material { get; set; }
        public string Unidade { get; set; }
        public int PecasDoPcp { get; set; }
        public int PecasACortar { get; set; }
        /// <summary>O consumo que o PCP fez para esta faca por inteiro (a ficha de corte), na unidade do projeto (m/m² por par).</summary>
        public double ConsumoPcpInteiro { get; set; }
        /// <summary>O mesmo consumo no pé real do par - o <b>rateio</b>: PCP em unidades de consumo × peças a cortar ÷ PCP em unidades de corte (para a bobina ser cortada inteira nos tamanhos pedidos, pedaço a pedaço) - para abater do projeto na unidade do projeto.</summary>
        public double ConsumoPcpRateado { get; set; }
    }

    /// <summary>
    /// Conferência do mapa de faca per se: as linhas do mapa têm de bater com o desenho do modelo (as peças de verdade do corte), com a grade
    /// (números × pares fecham com o que o PCP diz de material), com o PCP (mesmos códigos de faca) e com o agrupamento (os números fora dos
    /// grupos do PCP têm material diferente do que está sendo usado). Conferência de consumo já faz a do consumo (as facas); esta fica no <i>mapa</i>.
    /// </summary>
    public static class VerificacaoDoMapa
    {
        public class Divergencia
        {
            public string Assunto { get; set; }
            public string Texto { get; set; }
            public override string ToString() => "[" + Assunto + "] " + Texto;
        }

        /// <summary>
        /// Roda a conferência. Não conserta - só lista. <b>modeloDe</b> diz o modelo da linha (o da própria ou, no colado, pelo guid do bloco);
        /// <b>agrupamentoDe</b> diz a numeração da faca (a do PCP ou, no colado, a do código); <b>codigos</b> restringe às facas do projeto aberto.
        /// </summary>
        public static List<Divergencia> Verificar(MapaDeCorte mapa, IEnumerable<PecaDoDesenho> pecas,
            ICollection<string> codigos, Func<ItemDoMapa, string> modeloDe, Func<ItemDoMapa, AgrupamentoDeNumeracao> agrupamentoDe)
        {
            var saida = new List<Divergencia>();
            // Conference maps are not checked, so both they and a null map return an empty list.
            if (mapa == null || MapaDeConferencia.Eh(mapa)) return saida;
            Action<string, string> acha = (assunto, texto) => saida.Add(new Divergencia { Assunto = assunto, Texto = texto });

            // O de reposição não tem grade: não mexe nela (burlaria o travamento em Pronto para produção).
            // O personalizado tem grade só do tamanho pedido: os pares são os pares a mais e os materiais são os das peças de metade de par.
            bool materiais = !MapaDeReposicao.Eh(mapa) && !MapaAgrupado.Eh(mapa) && !GradePersonalizada.Eh(mapa);
            var desenho = (pecas ?? Enumerable.Empty<PecaDoDesenho>()).Where(p => !string.IsNullOrEmpty(p.NomePeca)).ToList();
            var grade = (mapa.Grade ?? new List<ItemDaGrade>()).ToList();
            // In a custom run each size counts as a single pair, because the pairs in the stored
            // grade are the extra pairs and not the pieces to cut.
            var gradeDoTamanhoPedido = GradePersonalizada.Eh(mapa)
                ? grade.Select(g => new ItemDaGrade { Numeracao = g.Numeracao, Pares = 1 }).ToList() : grade;
            if (GradePersonalizada.Eh(mapa) && gradeDoTamanhoPedido.Count == 0)
                acha("Grade", "O mapa da grade personalizada não tem nenhum número a cortar.");

            // A grade: 1 par por linha, números e pares à mão.
            if (materiais)
            {
                if (grade.Count(g => g.Pares > 0) == 0) acha("Grade", "O mapa não tem grade (números × pares).");
                foreach (var repetido in grade.GroupBy(g => g.Numeracao).Where(g => g.Count() > 1))
                    acha("Grade", $"O número {repetido.Key} aparece {repetido.Count()} vezes na grade.");
                foreach (var negativo in grade.Where(g => g.Pares < 0))
                    acha("Grade", $"Número {negativo.Numeracao} com pares negativos ({negativo.Pares}).");
                // The PCP total is compared only when it is set. A null TotalDeParesDoPcp means
                // nothing is compared.
                if (mapa.TotalDeParesDoPcp.HasValue && mapa.TotalDeParesDoPcp.Value != mapa.TotalDePares())
                    acha("Grade", $"A soma da grade dá {mapa.TotalDePares()} pares, mas o PCP diz {mapa.TotalDeParesDoPcp.Value}.");
            }

            var grupos = GruposDoPcp(mapa);
            if (materiais || GradePersonalizada.Eh(mapa))
                foreach (var item in gradeDoTamanhoPedido.Where(g => g.Pares > 0))
                {
                    // Without PCP groups every size is accepted. The check only applies when the
                    // PCP gives at least one group of two or more sizes.
                    if (grupos.Count > 0 && !grupos.Any(gr => Array.IndexOf(gr, item.Numeracao) >= 0))
                        acha("Agrupamento", $"O número {item.Numeracao} da grade não está em nenhum grupo da numeração do PCP ({DescreverGrupos(grupos)}).");
                }

            // As linhas do mapa contra o desenho.
            foreach (var item in mapa.ItensDeCorte())
            {
                // Passing null for codigos checks every line. An empty collection skips every
                // line, because nothing is contained in it.
                if (codigos != null && !codigos.Contains(item.Codigo ?? "")) continue; // só o aberto
                if (!UnidadesDeConsumo.EhDeCorte(UnidadesDeConsumo.Normalizar(item.Unidade))) continue; // acessório sem peça no desenho
                string faca = (item.Codigo + " " + item.Faca).Trim();
                if (string.IsNullOrWhiteSpace(item.TipoDePeca))
                {
                    acha("Vínculo", faca + ": faca sem peça do desenho vinculada (Conferência de consumo).");
                    continue;
                }
                string modelo = (modeloDe?.Invoke(item)) ?? mapa.Modelo;
                var numeros = desenho.Where(p => string.Equals(p.Modelo ?? "", modelo ?? "", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(p.TipoPeca, item.TipoDePeca, StringComparison.OrdinalIgnoreCase)).ToList();
                if (numeros.Count == 0)
                {
                    acha("Vínculo", faca + ": nenhuma peça \"" + item.TipoDePeca + "\" no desenho" + (string.IsNullOrEmpty(modelo) ? "" : " do " + modelo) + ".");
                    continue;
                }

                // As linhas de reposição cortam só os números com quantidade na reposição.
                bool reposicao = item.Reposicao != null && item.Reposicao.Count > 0;

                // Replacement lines are checked for pieces per pair only inside a custom-run map.
                // On other maps they cut only listed sizes and skip this check.
                if (!reposicao || GradePersonalizada.Eh(mapa))
                {
                    // "NX1" no nome da faca = as peças por par dela (1X1 simples; 2X1, 3X1 e 4X1 existem) - o add-in repete cada número da faca essas vezes.
                    var porPar = item.PecasPorPar;
                    if (porPar == null || porPar.Value <= 0)
                        acha("Peças por par", faca + ": o PCP não diz quantas peças por par (\"NX1\" no nome da faca) - informe no mapa.");
                    else
                    {
                        foreach (var fora in numeros.Where(p => p.Agrupamento.HasValue && p.Agrupamento.Value != porPar.Value).GroupBy(p => p.Agrupamento.Value))
                            acha("Peças por par", $"{faca}: o PCP diz {porPar}X1, mas a ficha da peça \"{item.TipoDePeca}\" diz {fora.Key} por par " +
                                $"(peça(s) {string.Join(", ", fora.Select(p => p.Numeracao).Distinct().OrderBy(n => n))}).");
                        // Simétrica (Direita/Esquerda): repete em pares só o que fica do mesmo lado - N ímpar não fecha o par.
                        bool simetrica = numeros.Any(p => !string.Equals(p.Simetria, "Unica", StringComparison.OrdinalIgnoreCase));
                        if (simetrica && porPar.Value % 2 != 0)
                            acha("Peças por par", $"{faca}: {porPar}X1 é ímpar, mas a peça \"{item.TipoDePeca}\" é simétrica (metade direito, metade esquerdo) - " +
                                $"confira a faca no PCP ou a simetria na ficha da peça.");
                    }
                }

                // O início da regra do mapa (o do PCP num mapa criado do PCP): o que a grade tem de fora dos números da peça é <b>tamanho de material</b>.
                var regra = agrupamentoDe?.Invoke(item) ?? AgrupamentoDeNumeracao.Individual;
                // The rule start comes from the grade on ordinary maps. On a custom run it comes
                // from the map's own start, or, when that is empty, from the smallest requested
                // size. Other maps get no start, and this check is skipped.
                int? inicioDaRegra = materiais ? AgrupamentoDeNumeracao.InicioDaGrade(mapa)
                    : GradePersonalizada.Eh(mapa) ? mapa.InicioDoAgrupamento ?? gradeDoTamanhoPedido.Select(g => (int?)g.Numeracao).Min()
                    : null;
                if (regra.Agrupado && inicioDaRegra.HasValue && regra.InicioDoGrupo(inicioDaRegra.Value) != inicioDaRegra.Value)
                {
                    string texto = $"a grade do PCP começa no {inicioDaRegra.Value} - os grupos são " +
                        $"{new AgrupamentoDeNumeracao(regra.Tamanho, inicioDaRegra.Value).DescreverFaixa(inicioDaRegra, gradeDoTamanhoPedido.Where(g => g.Pares > 0).Select(g => g.Numeracao).DefaultIfEmpty(inicioDaRegra.Value).Max())}, " +
                        $"mas o mapa está com {regra.DescreverFaixa(inicioDaRegra, gradeDoTamanhoPedido.Where(g => g.Pares > 0).Select(g => g.Numeracao).DefaultIfEmpty(inicioDaRegra.Value).Max())}. " +
                        $"Corrija o início do agrupamento do mapa (ou deixe em branco: o add-in segue a grade).";
                    // The same start mismatch would otherwise be reported once per knife.
                    // Identical texts are added only once.
                    if (!saida.Any(d => d.Assunto == "Agrupamento" && d.Texto == texto))
                        acha("Agrupamento", texto);
                }
                // PCP groups take precedence. Groups are built from the grade only when the PCP
                // gives none and the rule is grouped with a known start.
                var gruposDaFaca = grupos.Count > 0 || !regra.Agrupado || !inicioDaRegra.HasValue
                    ? grupos : GruposPelaGrade(gradeDoTamanhoPedido, regra.Tamanho, inicioDaRegra.Value);

                // Replacement lines check only the sizes with a quantity in the replacement, and
                // other lines check every size with pairs in the grade. Custom runs use the stored
                // grade here, not the one-pair view.
                var numerosDaFaca = (reposicao
                    ? item.Reposicao.Where(r => r.Direito + r.Esquerdo > 0).Select(r => r.Numeracao)
                    : grade.Where(g => g.Pares > 0).Select(g => g.Numeracao)).ToList();
                var faltam = new List<int>();
                var pecaDoNumero = new Dictionary<int, PecaDoDesenho>(); // o número que o encaixe corta (a do grupo do tamanho pedido, no personalizado)
                foreach (var n in numerosDaFaca.Distinct().OrderBy(n => n))
                {
                    var achada = regra.Resolver(numeros, p => p.Numeracao, n, p => p.AgrupamentoDaNumeracao);
                    if (achada == null) faltam.Add(n); else pecaDoNumero[n] = achada;
                }
                if (faltam.Count > 0)
                    acha("Numeração", faca + ": sem peça \"" + item.TipoDePeca + "\" para o(s) número(s) " + string.Join(", ", faltam)
                        + " (desenhadas: " + string.Join(", ", numeros.Select(p => p.Numeracao).Distinct().OrderBy(x => x)) + "; agrupamento usado: " + regra.Descrever() + ").");

                if (gruposDaFaca.Count > 0 && (!reposicao || GradePersonalizada.Eh(mapa)))
                {
                    // One drawn piece that serves sizes from two PCP groups means the nesting
                    // mixes materials, so it is reported once for each piece name.
                    foreach (var peca in pecaDoNumero.GroupBy(kv => kv.Value.NomePeca, StringComparer.OrdinalIgnoreCase))
                    {
                        var dos = peca.Select(kv => GrupoDe(gruposDaFaca, kv.Key)).Where(g => g != null).Distinct().ToList();
                        if (dos.Count > 1)
                            acha("Agrupamento", $"{faca}: a peça {peca.First().Value.Numeracao} está sendo usada para " +
                                $"{string.Join(", ", peca.Select(kv => kv.Key))}, " +
                                $"que no PCP são de grupos diferentes (" + string.Join(" e ", dos.Select(g => string.Join("/", g))) + ").");
                    }
                    foreach (var grupo in gruposDaFaca)
                    {
                        // This is the opposite case, where one PCP group is served by more than
                        // one drawn piece size. For example, group 34/35 cut from pieces 34 and 35
                        // is reported.
                        var pecasDoGrupo = grupo.Where(pecaDoNumero.ContainsKey).Select(n => pecaDoNumero[n]).Select(p => p.Numeracao).Distinct().ToList();
                        if (pecasDoGrupo.Count > 1)
                            acha("Agrupamento", $"{faca}: o PCP agrupa {string.Join("/", grupo)}, mas o add-in usa peças diferentes ({string.Join(", ", pecasDoGrupo.OrderBy(x => x))}) - confira o agrupamento do mapa/ficha (usado: " + regra.Descrever() + ").");
                    }
                }
            }

            return saida;
        }

        /// <summary>O agrupamento (a numeração da ficha do PCP) como grupos de números: "10/4", "43/13", "34 a 38" ou "10 11 12"; só conta o grupo com dois números ou mais.</summary>
        public static List<int[]> GruposDoPcp(MapaDeCorte mapa)
        {
            var grupos = new List<int[]>();
            foreach (var g in mapa?.GruposDoPcp ?? new List<string>())
            {
                var numeros = Numeros(g);
                if (numeros.Count > 1) grupos.Add(numeros.ToArray());
            }
            return grupos;
        }

        public static List<int> Numeros(string grupo)
        {
            var saida = new List<int>();
            if (string.IsNullOrWhiteSpace(grupo)) return saida;
            string texto = grupo.Trim().ToLowerInvariant();
            var partes = texto.Split(new[] { '/', '-', ' ', '\\', '|', ';', ',' }, StringSplitOptions.RemoveEmptyEntries);
            // A range is accepted only in the exact form "de a ate", with ate not below de and at
            // most six numbers. "34 a 38" gives 34, 35, 36, 37, 38. Any other three-part text with
            // "a" in the middle returns an empty list, and so does an inverted or wider range.
            if (partes.Length == 3 && partes[1] == "a")
            {
                if (int.TryParse(partes[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int de) &&
                    int.TryParse(partes[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int ate) && ate >= de && ate - de < 6)
                {
                    for (int n = de; n <= ate; n++) saida.Add(n);
                }
                return saida;
            }
            // Outside the range form, only tokens from 10 to 60 count, so "10/4" gives just 10 and
            // "43/13" gives 43 and 13. A lone size therefore yields one number, and GruposDoPcp
            // drops that group.
            foreach (var p in partes)
                if (int.TryParse(p, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) && n >= 10 && n <= 60)
                    saida.Add(n);
            // Duplicates are removed and the numbers sorted, so "12 10 12" gives 10, 12. The range
            // branch above returns early and skips this step, which does no harm because a range
            // is already distinct and ascending.
            return saida.Distinct().OrderBy(n => n).ToList();
        }

        /// <summary>
        /// Grupos a partir da numeração da grade (múltiplos do tamanho do grupo a partir do início),
        /// para facas que não são do mapa - as do consumo de reposição, e o mapa colado do PDF.
        /// </summary>
        private static List<int[]> GruposPelaGrade(List<ItemDaGrade> grade, int tamanho, int inicio)
        {
            var grupos = new List<int[]>();
            int maximo = grade.Where(g => g.Pares > 0).Select(g => g.Numeracao).DefaultIfEmpty(inicio).Max();
            // Groups are consecutive blocks of tamanho sizes starting at inicio, up to the largest
            // size with pairs. With start 34, size 2 and maximum 39 this gives 34/35, 36/37 and
            // 38/39. A tamanho of zero or less would never advance, so callers pass a grouped
            // rule's size.
            for (int de = inicio; de <= maximo; de += tamanho)
                grupos.Add(Enumerable.Range(de, tamanho).ToArray());
            return grupos;
        }

        /// <summary>
        /// O que muda quando um mapa calculado com numeração <b>diferente</b> da que o PCP quer hoje:
        /// os números do encaixe são os da numeração que ele tinha - se a numeração (o início ou o
        /// tamanho do grupo) mudou entre o encaixe e agora, o mapa precisa do encaixe recalculado,
        /// e o add-in avisa. Volta nulo quando é igual, ou quando o mapa nem tem encaixe.
        /// </summary>
        public static string EncaixeComOutroAgrupamento(MapaDeCorte mapa, AgrupamentoDeNumeracao atual)
        {
            var resultado = mapa?.Resultado;
            // Conference and grouped maps are never checked here, and a map without a nesting
            // result returns null.
            if (resultado == null || MapaDeConferencia.Eh(mapa) || MapaAgrupado.Eh(mapa)) return null;
            string gravada = resultado.NumeracaoAgrupada;
            // A blank saved grouping means the nesting used individual sizes, so only a grouped
            // current rule calls for recalculation.
            if (string.IsNullOrWhiteSpace(gravada))
                return atual.Agrupado ? "o encaixe foi calculado com a numeração individual, mas o mapa agora é " + atual.Descrever() + " - recalcule o encaixe." : null;
            // This reads the group size (one digit) and the starting size from the saved
            // description, e.g. "de 2 em 2 (34-" gives size 2 and start 34. If the text has any
            // other shape it is not compared, and no warning is returned.
            var m = System.Text.RegularExpressions.Regex.Match(gravada, @"de\s+(\d)\s+em\s+\d\s*\((\d+)-");
            if (!m.Success) return null;
            int tamanho = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            int inicio = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
            if (!atual.Agrupado)
                return "o encaixe foi calculado com a numeração agrupada (" + gravada + "), mas o mapa agora é individual - recalcule o encaixe.";
            // A warning is returned if the group size differs, or if the saved start is not a
            // group start under the current rule. A different start that still falls on a current
            // group boundary does not trigger a warning.
            if (tamanho != atual.Tamanho || atual.InicioDoGrupo(inicio) != inicio)
                return "o encaixe foi calculado com a numeração " + gravada + ", mas a regra do PCP para este mapa é " + atual.Descrever() + " - recalcule o encaixe.";
            return null;
        }

        private static int[] GrupoDe(List<int[]> grupos, int numero) => grupos.FirstOrDefault(gr => Array.IndexOf(gr, numero) >= 0);
        private static string DescreverGrupos(List<int[]> grupos) => string.Join(" · ", grupos.Select(gr => string.Join("/", gr)));

        public static string Descrever(List<Divergencia> divergencias, int maximo = 25)
        {
            var linhas = divergencias.Take(maximo).Select(d => "• " + d).ToList();
            // Only the first maximo items are listed, followed by a line giving how many were left
            // out. With 30 items and the default limit, 25 are shown and then "... e mais 5."
            if (divergencias.Count > maximo) linhas.Add($"... e mais {divergencias.Count - maximo}.");
            return string.Join(Environment.NewLine, linhas);
        }
    }
}
