using System;
using System.Collections.Generic;
using System.Linq;
using BridaRix.Domain.Projetos;

namespace BridaRix.Domain.Consumo
{
    /// <summary>
    /// O rascunho de um mapa novo. Parte dos mapas de corte que já existem do
    /// mesmo projeto: Setor, Produto, Marca, números e materiais costumam se
    /// repetir de pedido para pedido. O que faltar sai da ficha do modelo.
    /// Nada aqui grava nada.
    /// </summary>
    public class SugestaoDeNovoMapa
    {
        /// <summary>O mapa de onde tudo veio — a base escolhida, ou null.</summary>
        public MapaDeCorte Base { get; set; }

        public string Setor { get; set; }
        public string Produto { get; set; }
        public string Marca { get; set; }
        public string Observacoes { get; set; }
        public DateTime DataCorte { get; set; }

        public List<int> Numeros { get; set; } = new List<int>();

        /// <summary>De onde vieram os números: "mapa 100052" ou "ficha do modelo".</summary>
        public string OrigemDosNumeros { get; set; }

        public List<ItemDoMapa> Itens { get; set; } = new List<ItemDoMapa>();

        public int? AgrupamentoDaNumeracao { get; set; }
        public int? InicioDoAgrupamento { get; set; }

        public bool TemCabecalho =>
            !string.IsNullOrWhiteSpace(Setor) ||
            !string.IsNullOrWhiteSpace(Produto) ||
            !string.IsNullOrWhiteSpace(Marca) ||
            !string.IsNullOrWhiteSpace(Observacoes);

        // -----------------------------------------------------------------------
        //  Quais mapas do projeto servem de base
        // -----------------------------------------------------------------------

        /// <summary>
        /// Mapas de corte de verdade, com itens: nem a conferência das
        /// montagens, nem a reposição de peças, nem um mapa agrupado, nem uma
        /// grade personalizada.
        /// </summary>
        public static List<MapaDeCorte> BasesPossiveis(IEnumerable<MapaDeCorte> mapasDoModelo)
        {
            // Null input yields an empty list. A map is excluded either by its flags or by a
            // "-CONF"/"-REP" suffix on its number, so a conference or replacement map whose flag
            // was never set is still left out by the suffix check.
            return (mapasDoModelo ?? Enumerable.Empty<MapaDeCorte>())
                .Where(m => m != null
                    && !m.Conferencia
                    && !MapaDeReposicao.Eh(m)
                    && !MapaAgrupado.Eh(m)
                    && !GradePersonalizada.Eh(m)
                    && !Termina(m.Mapa, "-CONF")
                    && !Termina(m.Mapa, "-REP")
                    && (m.Itens?.Count ?? 0) > 0)
                .ToList();
        }

        /// <summary>Rótulo do mapa no ComboBox: número, talão e data e o resumo físico.</summary>
        public static string Descrever(MapaDeCorte m)
        {
            // A null map is the combo option for drafting from the record sheet alone, so it needs
            // a label of its own.
            if (m == null) return "Só a ficha do modelo (sem materiais)";

            var partes = new List<string> { m.Mapa ?? "(sem número)" };
            if (!string.IsNullOrWhiteSpace(m.Talao)) partes.Add("talão " + m.Talao.Trim());
            // DataCorte is stored as "yyyy-MM-dd" text; any other format leaves the date out of
            // the label instead of failing.
            if (DateTime.TryParseExact(m.DataCorte, "yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out DateTime dt))
                partes.Add(dt.ToString("dd/MM/yyyy"));

            var facas = m.ItensDeCorte().ToList();
            // Materials are counted by code, or by name when there is no code, ignoring case. For
            // example, two dies on "C12" and one on "c12" count as one material.
            int materiais = facas.Select(i => (i.Codigo ?? i.Material ?? "").Trim())
                                 .Distinct(StringComparer.OrdinalIgnoreCase).Count();
            partes.Add($"{facas.Count} faca(s) em {materiais} material(is)");

            return string.Join("  ·  ", partes);
        }

        // -----------------------------------------------------------------------
        //  O rascunho
        // -----------------------------------------------------------------------

        /// <summary>
        /// Monta a sugestão. Prioridade de cada campo: a base escolhida →
        /// os outros mapas do mesmo projeto → a ficha do modelo.
        /// </summary>
        public static SugestaoDeNovoMapa Montar(ProjetoEncontrado projeto, MapaDeCorte baseDoMapa,
                                                IEnumerable<MapaDeCorte> outrosMapas, DateTime hoje)
        {
            Projeto p = projeto?.Projeto;
            // The chosen base comes first, so Primeiro takes its header fields before those of the
            // other maps. Excluding the base from the rest keeps it from appearing twice.
            var contexto = new List<MapaDeCorte>();
            if (baseDoMapa != null) contexto.Add(baseDoMapa);
            contexto.AddRange((outrosMapas ?? Enumerable.Empty<MapaDeCorte>()).Where(m => m != null && m != baseDoMapa));

            var s = new SugestaoDeNovoMapa
            {
                Base = baseDoMapa,
                Setor = Primeiro(contexto.Select(m => m.Setor)),
                Produto = Primeiro(contexto.Select(m => m.Produto)) ?? Texto(p?.Descricao) ?? Texto(projeto?.Modelo),
                Marca = Primeiro(contexto.Select(m => m.Marca)) ?? Texto(p?.Cliente),
                Observacoes = ObservacoesDaBase(baseDoMapa),
                DataCorte = hoje.Date,
            };

            // Numeração: a ficha do modelo vale mais que a grade da base.
            if (p?.NumeracaoInicial != null && p?.NumeracaoFinal != null
                && p.NumeracaoInicial <= p.NumeracaoFinal)
            {
                // The sheet's range is clipped to 14..47. For example, a sheet with 10 to 50 gives
                // 14 to 47, and a sheet with 48 to 50 gives no numbers, so the base grid is used
                // instead.
                for (int n = Math.Max(p.NumeracaoInicial.Value, 14); n <= Math.Min(p.NumeracaoFinal.Value, 47); n++)
                    s.Numeros.Add(n);
                s.OrigemDosNumeros = "ficha do modelo";
            }
            // This runs only when the sheet gave nothing, which covers a missing range, an
            // inverted range, or a range entirely outside 14..47.
            if (s.Numeros.Count == 0 && baseDoMapa?.Grade != null)
            {
                s.Numeros = baseDoMapa.Grade.Select(g => g.Numeracao)
                                            .Where(n => n >= 14 && n <= 47)
                                            .Distinct().OrderBy(n => n).ToList();
                // When the base grid has nothing inside 14..47, OrigemDosNumeros stays null, which
                // shows that no source supplied numbers.
                if (s.Numeros.Count > 0) s.OrigemDosNumeros = "mapa " + baseDoMapa.Mapa;
            }

            // Materiais: a base inteira, com o consumo zerado (o mapa novo ainda
            // não foi produzido).
            if (baseDoMapa != null)
            {
                // Grouping settings are copied only with a base. Without one they stay null and
                // Itens stays empty.
                s.AgrupamentoDaNumeracao = baseDoMapa.AgrupamentoDaNumeracao;
                s.InicioDoAgrupamento = baseDoMapa.InicioDoAgrupamento;
                s.Itens = (baseDoMapa.Itens ?? new List<ItemDoMapa>()).Select(ItemSemConsumo).ToList();
            }
            return s;
        }

        /// <summary>O item como sairia num mapa novo: sem consumo informado.</summary>
        public static ItemDoMapa ItemSemConsumo(ItemDoMapa i)
        {
            // A grouped item keeps its pre-grouping code and material in the *Original fields. The
            // new map goes back to those values so it does not inherit the grouped one.
            bool foiAgrupado = !string.IsNullOrWhiteSpace(i.CodigoOriginal) || !string.IsNullOrWhiteSpace(i.MaterialOriginal);
            return new ItemDoMapa
            {
                Codigo    = foiAgrupado ? i.CodigoOriginal  : i.Codigo,
                Material  = foiAgrupado ? i.MaterialOriginal : i.Material,
                Faca = i.Faca, PecasPorPar = i.PecasPorPar,
                TipoDePeca = i.TipoDePeca, Unidade = i.Unidade, Corte = i.Corte,
                ConsumoPcp = 0,
            };
        }

        /// <summary>
        /// Completa o tipo de peça, as peças por par e o corte das linhas
        /// coladas com o que a sugestão trouxe para a mesma faca e o mesmo
        /// material (pelo código, ou pelo nome quando a linha não tem código).
        /// Tipo e corte só preenchem campo vazio; as peças por par só trocam
        /// quando a linha está com o valor lido da própria faca. Devolve
        /// quantas linhas mudaram.
        /// </summary>
        public static int AproveitarDaSugestao(IList<ItemDoMapa> colados,
                                               IEnumerable<ItemDoMapa> sugeridos)
        {
            // Remembered items without a die are dropped, since matching always starts from the
            // die.
            var lembrados = (sugeridos ?? Enumerable.Empty<ItemDoMapa>())
                .Where(i => !string.IsNullOrWhiteSpace(i.Faca)).ToList();
            if (colados == null || lembrados.Count == 0) return 0;

            int preenchidos = 0;
            foreach (var c in colados)
            {
                if (string.IsNullOrWhiteSpace(c.Faca)) continue;
                // Matching is by the same die plus the same code, or by material name only when
                // the pasted line has no code. The first match wins.
                var lembrado = lembrados.FirstOrDefault(x =>
                    Igual(x.Faca, c.Faca)
                    && (!string.IsNullOrWhiteSpace(c.Codigo)
                        ? Igual(x.Codigo, c.Codigo)
                        : Igual(x.Material, c.Material)));
                if (lembrado == null) continue;

                bool mexeu = false;
                if (string.IsNullOrWhiteSpace(c.TipoDePeca) && !string.IsNullOrWhiteSpace(lembrado.TipoDePeca))
                { c.TipoDePeca = lembrado.TipoDePeca; mexeu = true; }
                // The value is replaced only when the old map's count differs from what the die
                // name implies, meaning it was entered by hand. It is then applied only if the
                // pasted line still holds the die-derived value, so a count the user already
                // edited is kept.
                if (lembrado.PecasPorPar.HasValue
                    && lembrado.PecasPorPar != LeituraDeFaca.PecasPorPar(lembrado.Faca))
                {
                    // O número informado no mapa antigo vale mais que o lido
                    // automaticamente do nome da faca.
                    if (c.PecasPorPar == LeituraDeFaca.PecasPorPar(c.Faca)) { c.PecasPorPar = lembrado.PecasPorPar; mexeu = true; }
                }
                // Cut is filled only when the line has none.
                if (!c.Corte.HasValue && lembrado.Corte.HasValue && !c.Corte.HasValue)
                { c.Corte = lembrado.Corte; mexeu = true; }

                // A line counts once even when several of its fields changed.
                if (mexeu) preenchidos++;
            }
            return preenchidos;
        }

        /// <summary>
        /// O rendimento do material, em unidades por par: procura, na base
        /// preferida e depois nas outras, o mesmo material com a mesma faca e a
        /// mesma unidade, com consumo informado (não estimado), e divide esse
        /// consumo pelo total de pares da base.
        /// </summary>
        public static EstimativaDeConsumo ConsumoPorPar(ItemDoMapa item, IEnumerable<MapaDeCorte> bases,
                                                         MapaDeCorte preferida = null)
        {
            if (item == null || bases == null) return null;
            // The preferred base is searched first. The others follow in the caller's order,
            // without repeating it.
            var ordem = new List<MapaDeCorte>();
            if (preferida != null) ordem.Add(preferida);
            ordem.AddRange(bases.Where(b => b != null && b != preferida));

            // Units are normalised on both sides so that spelling variants of the same unit match.
            string unidade = UnidadesDeConsumo.Normalizar(item.Unidade);
            foreach (var b in ordem)
            {
                int pares = b.TotalDePares();
                // Bases with no pairs are skipped, which keeps the division below safe.
                if (pares <= 0 || b.Itens == null) continue;
                // Only a consumption the old map actually recorded is used, never one that was
                // itself estimated, so estimates are not built from estimates.
                var fonte = b.Itens.FirstOrDefault(i =>
                    i.ConsumoPcp > 0
                    && i.ConsumoEstimado != true
                    && UnidadesDeConsumo.Normalizar(i.Unidade) == unidade
                    && Igual(i.Faca, item.Faca)
                    && MesmoMaterial(i, item));
                // For example, 12.5 consumed over 50 pairs gives 0.25 per pair.
                if (fonte != null)
                    return new EstimativaDeConsumo
                    {
                        PorPar = fonte.ConsumoPcp / pares,
                        Mapa = b.Mapa,
                        ConsumoDaBase = fonte.ConsumoPcp,
                        ParesDaBase = pares,
                    };
            }
            return null;
        }

        /// <summary>O consumo de um corte, pelo rendimento: par × pares, arredondado em 4 casas.</summary>
        public static double Estimar(EstimativaDeConsumo e, int pares)
            => e == null || pares <= 0 ? 0
             : Math.Round(e.PorPar * pares, 4, MidpointRounding.AwayFromZero);

        /// <summary>
        /// When one side lacks a code, comparing codes would match "" with "", so the names are
        /// compared instead.
        /// </summary>
        private static bool MesmoMaterial(ItemDoMapa a, ItemDoMapa b)
        {
            // Com código dos dois lados, vale o código; senão, o nome do material.
            return !string.IsNullOrWhiteSpace(a.Codigo) && !string.IsNullOrWhiteSpace(b.Codigo)
                ? Igual(a.Codigo, b.Codigo)
                : Igual(a.Material, b.Material);
        }

        /// <summary>As observações da base sem as notas que identificam o tipo do mapa.</summary>
        private static string ObservacoesDaBase(MapaDeCorte baseDoMapa)
        {
            // The notes marking a conference or replacement map are removed, so a draft copied
            // from such a map's text does not carry that label.
            string o = Texto(baseDoMapa?.Observacoes);
            if (o == null) return null;
            foreach (var frase in new[] { "Mapa de conferência das montagens (1 par por número)", "Mapa de reposição de peças" })
                o = o.Replace(frase, "");
            // Separators left behind by the removed phrase are trimmed. If nothing remains, the
            // result is null rather than an empty string.
            o = o.Trim(' ', '-', '·', ';', '|', '\r', '\n', '\t');
            return o.Length == 0 ? null : o;
        }

        private static string Primeiro(IEnumerable<string> textos)
            => textos.Select(Texto).FirstOrDefault(t => t != null);

        /// <summary>
        /// Blank text becomes null, so ?? chains and Primeiro can fall through to the next source.
        /// </summary>
        private static string Texto(string t) => string.IsNullOrWhiteSpace(t) ? null : t.Trim();
        private static bool Termina(string numero, string sufixo)
            => (numero ?? "").Trim().EndsWith(sufixo, StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Null and blank compare equal to each other. Case and surrounding spaces are ignored.
        /// </summary>
        private static bool Igual(string a, string b)
            => string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

        /// <summary>O rendimento de uma base: quanto ela consumiu por par.</summary>
        public class EstimativaDeConsumo
        {
            /// <summary>
            /// Consumption in the item's unit per pair, for example 0.25 from 12.5 over 50 pairs.
            /// Estimar multiplies it by the new map's pairs.
            /// </summary>
            public double PorPar { get; set; }
            /// <summary>De onde veio.</summary>
            public string Mapa { get; set; }
            public double ConsumoDaBase { get; set; }
            public int ParesDaBase { get; set; }
        }
    }
}
