/*
 * Builds the list of piece copies to be nested for one cutting-map item, and formats the texts
 * that report on it. For each size entry, EntradasDaFaca picks the quantities and MontarCopias
 * finds the drawn piece through the numbering grouping. It then takes leftover stock first, side
 * by side, and sums right and left quantities per master piece. Those totals are split across the
 * spread layers and turned into normal and mirrored copies by AdicionarCopias, with Espelhar used
 * when needed. The origens and espelhadas dictionaries are passed in and filled across calls, so a
 * master is mirrored once and every copy can be traced back to its master. The text helpers format
 * numbers with the pt-BR culture.
 */
using BrineZo.Domain;
using BridaRix.Domain.Consumo;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BridaRix
{
    public partial class EncaixeDoMapaService
    {
        public partial class Pedido
        {
            public MapaDeCorte Mapa { get; set; }
            public string Modelo { get; set; }
            public IList<PecaDoDesenho> Pecas { get; set; }
            /// <summary>
            /// Per-item lookups; the model, material and grouping can differ from item to item.
            /// </summary>
            public Func<ItemDoMapa, MaterialDeCorte> MaterialDe { get; set; }
            public Func<ItemDoMapa, string> ModeloDe { get; set; }
            public Func<ItemDoMapa, BridaRix.Domain.Projetos.AgrupamentoDeNumeracao> AgrupamentoDe { get; set; }
            public IDictionary<string, QuantidadeDeReposicao> DoEstoque { get; set; }
            public ISet<string> Codigos { get; set; }
            /// <summary>
            /// Read by MontarCopias: when true with more than one layer, each layer gets the
            /// rounded-down share and the remainder is cut as a one-layer complement instead of
            /// rounding every layer up.
            /// </summary>
            public bool QuantidadeExata { get; set; }
            public BridaRix.Domain.Projetos.AgrupamentoDeNumeracao Agrupamento { get; set; }
            public BridaRix.Application.RegistroDeDiagnostico Registro { get; set; }
            public IProgress<BrineZo.Domain.ProgressoNesting> Previa { get; set; }
            public Action<ResultadoDoMaterial> AoConcluirMaterial { get; set; }

            internal Action<BrineZo.Domain.ResultadoEncaixeEmFaixa> TentativaDoMaterial;
            public Action<string, double> AoMelhorarTentativa { get; set; }
            public IDictionary<string, string> TentativaEscolhida { get; set; }

            internal ISet<string> EnfestoEmDobra { get; set; }
            internal IDictionary<string, int> CamadasForcadas { get; set; }
            public EstrategiaDeMontagem Estrategia { get; set; }
            public bool BuscaOtimizada { get; set; }
            public bool BuscaAPartirDoGravado { get; set; }
            public IDictionary<string, PartidaDaBusca> PartidasGravadas { get; set; }
            public bool Conferencia { get; set; }
            internal string TentativaForcada;
            internal List<TentativaFeita> TentativasRegistradas;
            internal PartidaDaBusca PartidaDoMaterial;
            /// <summary>
            /// MontarCopias looks up leftovers here by EstoqueDeSobras.Chave of knife, code and
            /// numbering, and decrements the sides it uses on the entry it fetched.
            /// </summary>
            internal Dictionary<string, QuantidadeDeReposicao> EstoqueRestante;

            // O mesmo pedido para outro conjunto de tecidos: uma cópia rasa com
            // o conjunto de códigos trocado.
            internal Pedido Variante(IEnumerable<string> codigos)
            {
                // MemberwiseClone shares every other reference with the original, including Pecas,
                // DoEstoque, EstoqueRestante and the callbacks, so changes made through one of
                // those are seen by both.
                Pedido variante = (Pedido)MemberwiseClone();
                variante.Codigos = new HashSet<string>(codigos, StringComparer.OrdinalIgnoreCase);

                // Uma hipótese nova começa sem dobra e sem camadas forçadas.
                variante.EnfestoEmDobra = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // New collections, so folds or forced layers recorded on the variant never reach
                // the original's sets.
                variante.CamadasForcadas = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                return variante;
            }
        }
        /// <summary>
        /// Returns the full-layer copies and reports through out parameters the complement copies,
        /// the numbers with no drawn piece, the pieces needed after stock, the pieces actually cut,
        /// and the per-number detail.
        /// </summary>
        private static List<PecaParaEncaixe> MontarCopias(
            Pedido pedido, ItemDoMapa item, List<ItemDaGrade> grade, int camadas,
            Dictionary<PecaParaEncaixe, OrigemDaCopia> origens,
            Dictionary<PecaParaEncaixe, PecaParaEncaixe> espelhadas,
            HashSet<string> avisosDeSimetria, List<string> avisos,
            out List<PecaParaEncaixe> complemento, out List<string> faltando,
            out int pecasNecessarias, out int pecasCortadas, out DetalheDaFaca detalhe)
        {
            complemento = new List<PecaParaEncaixe>();
            faltando = new List<string>();
            pecasNecessarias = 0;
            pecasCortadas = 0;
            detalhe = new DetalheDaFaca { NaPlaca = new List<QuantidadePorNumero>() };
            // Clamping keeps the divisions by camadas below from seeing zero or a negative value.
            camadas = Math.Max(1, camadas);

            var copias = new List<PecaParaEncaixe>();
            // An item without a piece type yields no copies, with every out value left empty or
            // zero.
            if (string.IsNullOrWhiteSpace(item.TipoDePeca))
            {
                return copias;
            }

            // A null pieces-per-pair count becomes 0, so grid entries for such an item ask for no
            // pieces.
            int pares = item.PecasPorPar.GetValueOrDefault();
            string modeloDaFaca = pedido.ModeloDaFaca(item);
            // Candidate drawings: same model and piece type, case-insensitive, with a null model
            // compared as an empty string.
            var pecasDoModelo = (pedido.Pecas ?? new List<PecaDoDesenho>())
                .Where(p => string.Equals(p.Modelo ?? "", modeloDaFaca ?? "", StringComparison.OrdinalIgnoreCase)
                         && string.Equals(p.TipoPeca, item.TipoDePeca, StringComparison.OrdinalIgnoreCase)).ToList();

            // Por numeração: numerações do mesmo agrupamento viram uma peça.
            // Cada número soma os dois lados que foram pedidos, e a metade
            // Simétrica sai espelhada.
            var quantidadeDaMestre = new List<QuantidadeDaMestre>();
            foreach (EntradaDaFaca entrada in EntradasDaFaca(item, grade))
            {
                // Only drawings whose name is registered in Mestres are offered to the grouping,
                // which picks the one serving this numbering.
                PecaDoDesenho peca = pedido.AgrupamentoDaFaca(item).Resolver(
                    pecasDoModelo.Where(p => !string.IsNullOrEmpty(p.NomePeca) && pedido.Mestres.ContainsKey(p.NomePeca)),
                    p => p.Numeracao, entrada.Numeracao, p => p.AgrupamentoDaNumeracao);

                PecaParaEncaixe mestre = null;
                // A numbering with no resolvable drawing or master is skipped and reported later
                // in one warning.
                if (peca == null || string.IsNullOrEmpty(peca.NomePeca)
                    || !pedido.Mestres.TryGetValue(peca.NomePeca, out mestre) || mestre == null)
                {
                    // O desenho não tem a peça com esta numeração.
                    faltando.Add(entrada.Numeracao.ToString(CultureInfo.InvariantCulture));
                    continue;
                }

                // Any value other than "Unica", including empty or null, makes the piece
                // mirrorable.
                bool espelhavel = !string.Equals(peca.Simetria, "Unica", StringComparison.OrdinalIgnoreCase);
                // HashSet.Add returns false on repeats, so the missing-symmetry warning appears
                // once per piece type.
                if (string.IsNullOrEmpty(peca.Simetria) && avisosDeSimetria.Add(item.TipoDePeca))
                {
                    avisos.Add(item.TipoDePeca + ": a ficha da peça não diz a simetria - tratada como Simétrica (metade espelhada).");
                }

                int quantidadeDoPar;   // dos dois lados
                int quantidadeEspelhada;
                // Replacement entries carry sides directly: right 3, left 2 gives 5 pieces, with 2
                // mirrored when the piece is mirrorable. EntradasDaFaca always fills Esquerdo
                // together with Direito.
                if (entrada.Direito.HasValue)
                {
                    quantidadeDoPar = entrada.Direito.Value + entrada.Esquerdo.Value;
                    quantidadeEspelhada = espelhavel ? entrada.Esquerdo.Value : 0;
                }
                else
                {
                    // Grid entries multiply pairs by pieces per pair, and the mirrored half is
                    // rounded down: 5 pieces give 2 mirrored and 3 normal.
                    quantidadeDoPar = entrada.Pares * pares;
                    quantidadeEspelhada = espelhavel ? quantidadeDoPar / 2 : 0;
                }

                // O que sobrou de corte anterior entra primeiro: cada sobra é uma
                // peça a menos a cortar, do mesmo lado (direito com direito,
                // esquerdo com esquerdo).
                QuantidadeDeReposicao sobra;
                if (pedido.EstoqueRestante != null && pedido.EstoqueRestante.TryGetValue(
                    EstoqueDeSobras.Chave(item.Faca, item.Codigo, entrada.Numeracao), out sobra))
                {
                    int aNormal = quantidadeDoPar - quantidadeEspelhada;
                    int usarNormalDoEstoque, usarEspelhadaDoEstoque;
                    if (espelhavel)
                    {
                        // Mirrorable piece: right stock covers normals and left stock covers
                        // mirrored ones. For 3 normal and 3 mirrored with stock right 1 and left
                        // 5, it uses 1 and 3, leaving 2 normal and 0 mirrored.
                        usarNormalDoEstoque = Math.Min(sobra.Direito, aNormal);
                        usarEspelhadaDoEstoque = Math.Min(sobra.Esquerdo, quantidadeEspelhada);
                    }
                    else
                    {
                        // Peça Única: a sobra se usa do lado que sobrou.
                        usarNormalDoEstoque = Math.Min(sobra.Direito, aNormal);
                        // Single piece: every piece is normal, so right stock is used first and
                        // left stock fills what remains. For 4 needed with stock right 1 and left
                        // 5, it uses 1 and 3, leaving 0.
                        usarEspelhadaDoEstoque = Math.Min(sobra.Esquerdo, aNormal - usarNormalDoEstoque);
                    }

                    if (usarNormalDoEstoque + usarEspelhadaDoEstoque > 0)
                    {
                        sobra.Direito -= usarNormalDoEstoque;
                        sobra.Esquerdo -= usarEspelhadaDoEstoque;
                        // Only the mirrorable case lowers the mirrored count; for a single piece
                        // it is already 0, and the left stock used comes out of the total below.
                        if (espelhavel)
                        {
                            quantidadeEspelhada -= usarEspelhadaDoEstoque;
                        }

                        quantidadeDoPar -= usarNormalDoEstoque + usarEspelhadaDoEstoque;
                        if (detalhe.DoEstoque == null) detalhe.DoEstoque = new List<QuantidadePorNumero>();
                        detalhe.DoEstoque.Add(new QuantidadePorNumero { Numeracao = entrada.Numeracao,
                            Direito = usarNormalDoEstoque, Esquerdo = usarEspelhadaDoEstoque });
                    }
                }

                // Counts pieces still to cut after stock, not the original request.
                pecasNecessarias += quantidadeDoPar;
                // Set false as soon as any entry is a single piece; nothing here sets it back to
                // true.
                if (!espelhavel) detalhe.Simetrica = false;
                detalhe.PorNumero.Add(new QuantidadePorNumero {
                    Numeracao = entrada.Numeracao, Direito = quantidadeDoPar - quantidadeEspelhada, Esquerdo = quantidadeEspelhada });

                // Numbers that resolve to the same master object share one accumulator, found by
                // reference through a linear search.
                QuantidadeDaMestre q = quantidadeDaMestre.FirstOrDefault(x => ReferenceEquals(x.Mestre, mestre));
                if (q == null)
                {
                    q = new QuantidadeDaMestre { Mestre = mestre, Peca = peca };
                    quantidadeDaMestre.Add(q);
                }
                q.Normais += quantidadeDoPar - quantidadeEspelhada;
                q.Espelhadas += quantidadeEspelhada;
                q.Numeros.Add(entrada.Numeracao);
                q.PorNumero.Add(new QuantidadePorNumero { Numeracao = entrada.Numeracao,
                    Direito = quantidadeDoPar - quantidadeEspelhada, Esquerdo = quantidadeEspelhada });
            }

            // Na quantidade exata, cada camada fica com o múltiplo abaixo do que
            // se pede; o que ultrapassa vai como complemento, em uma camada.
            bool acumulacaoExata = pedido.QuantidadeExata && camadas > 1;
            // Exact mode with normals 7 over 3 layers: 2 per layer cut 3 times, plus 1 complement.
            // Otherwise the share is rounded up to 3 per layer, giving 9 cut, 2 of them extra.
            foreach (QuantidadeDaMestre q in quantidadeDaMestre)
            {
                int espelhadasDuraveis, normaisDuraveis, espelhadasComplemento = 0, normaisComplemento = 0;
                if (acumulacaoExata)
                {
                    espelhadasDuraveis = q.Espelhadas / camadas;
                    normaisDuraveis = q.Normais / camadas;
                    espelhadasComplemento = q.Espelhadas - espelhadasDuraveis * camadas;
                    normaisComplemento = q.Normais - normaisDuraveis * camadas;
                }
                else
                {
                    espelhadasDuraveis = (q.Espelhadas + camadas - 1) / camadas;
                    normaisDuraveis = (q.Normais + camadas - 1) / camadas;
                }
                // Pieces cut are the per-layer share times the layers plus any complement.
                pecasCortadas += (espelhadasDuraveis + normaisDuraveis) * camadas
                               + espelhadasComplemento + normaisComplemento;
                detalhe.CortadasDireito += normaisDuraveis * camadas + normaisComplemento;
                detalhe.CortadasEsquerdo += espelhadasDuraveis * camadas + espelhadasComplemento;

                // Na placa cai uma camada só - o mestre de cada numeração
                // repartido na proporção do pedido.
                List<int> naPlacaDireito = DetalheDaFaca.Repartir(q.PorNumero.Select(p => p.Direito).ToList(), normaisDuraveis);
                // Repartir's results are read by index in the same order as q.PorNumero, so the
                // loop pairs each share with its numbering.
                List<int> naPlacaEsquerdo = DetalheDaFaca.Repartir(q.PorNumero.Select(p => p.Esquerdo).ToList(), espelhadasDuraveis);
                for (int i = 0; i < q.PorNumero.Count; i++)
                {
                    detalhe.NaPlaca.Add(new QuantidadePorNumero { Numeracao = q.PorNumero[i].Numeracao,
                        Direito = naPlacaDireito[i], Esquerdo = naPlacaEsquerdo[i] });
                }

                // The mirrored outline is built only when some copy needs it, then cached in
                // espelhadas across calls so a master is mirrored once.
                PecaParaEncaixe mestre = q.Mestre;
                PecaParaEncaixe espelhada = null;
                if (espelhadasDuraveis + espelhadasComplemento > 0 &&
                    !espelhadas.TryGetValue(mestre, out espelhada))
                {
                    espelhada = Espelhar(mestre);
                    espelhadas[mestre] = espelhada;
                }

                // Full-layer copies carry an empty prefix and complement copies carry "C" in their
                // labels. Both calls use the same origin map.
                AdicionarCopias(copias, item, q, mestre, espelhada, espelhadasDuraveis, normaisDuraveis, "", origens);
                AdicionarCopias(complemento, item, q, mestre, espelhada, espelhadasComplemento, normaisComplemento, "C", origens);
            }

            if (quantidadeDaMestre.Count > 0)
            {
                // A miniatura mostra a peça do meio do lote.
                QuantidadeDaMestre meio = quantidadeDaMestre[quantidadeDaMestre.Count / 2];
                // The thumbnail comes from the middle accumulator: with 3 accumulators, index 1.
                IReadOnlyList<BrineZo.Domain.Geometria.Ponto2D> contorno = meio.Mestre.Contorno.Pontos;
                // Keeps about 160 points at most. With 400 points the step is ceil(2.5) = 3,
                // keeping indices 0, 3, 6 and so on, about 134 points. With 160 or fewer points
                // every point is kept. Coordinates are rounded to 2 decimals.
                int passo = Math.Max(1, (int)Math.Ceiling(contorno.Count / 160.0));
                detalhe.Miniatura = contorno.Where((p, i) => i % passo == 0)
                    .Select(p => new double[] { Math.Round(p.X, 2), Math.Round(p.Y, 2) }).ToList();
                detalhe.PecaDaMiniatura = meio.Mestre.NomeParaLog;

                // Os furos internos entram na mesma miniatura, no máximo uns 48
                // pontos por furo.
                detalhe.MiniaturaFuros = meio.Mestre.Furos?
                    .Where(f => f?.Pontos != null && f.Pontos.Count >= 3)
                    .Select(f => { int passoDoFuro = Math.Max(1, (int)Math.Ceiling(f.Pontos.Count / 48.0));
                        // Holes with fewer than 3 points are dropped. Each remaining hole is
                        // thinned the same way, with a 48-point target.
                        return f.Pontos.Where((p, i) => i % passoDoFuro == 0)
                            .Select(p => new double[] { Math.Round(p.X, 2), Math.Round(p.Y, 2) }).ToList(); })
                    .ToList();
                // An empty hole list is stored as null, so there is no empty array to tell apart.
                if (detalhe.MiniaturaFuros != null && detalhe.MiniaturaFuros.Count == 0)
                {
                    detalhe.MiniaturaFuros = null;
                }
            }

            if (faltando.Count > 0)
            {
                // Lista as peças desenhadas do modelo e o agrupamento de cada uma.
                var agrupamentoDoProjeto = pedido.AgrupamentoDaFaca(item);
                // Each drawn numbering shows where its grouping comes from: the piece's own
                // grouping first, then the project's label if the project groups, otherwise only
                // its own number.
                string incluidas = string.Join("; ", pecasDoModelo.OrderBy(p => p.Numeracao)
                    .Select(p => string.Format("{0} ({1})", p.Numeracao,
                        p.AgrupamentoDaNumeracao != null ? p.AgrupamentoDaNumeracao.Descrever()
                            : agrupamentoDoProjeto.Agrupado ? "projeto, " + agrupamentoDoProjeto.Rotulo(p.Numeracao)
                            : "só o próprio número")));
                avisos.Add(item.Faca + ": sem peça \"" + item.TipoDePeca + "\" no desenho para o(s) número(s) "
                    + string.Join(", ", faltando) + " - esses pares não entraram no encaixe."
                    + (pecasDoModelo.Count > 0 ? " Desenhadas: " + incluidas + ". Para usar uma delas, inclua o número no Agrupamento da peça (Nomear > Atualizar Ficha)." : ""));
            }

            return copias;
        }

        /// <summary>
        /// The first quantidadeEspelhadas indices are mirrored copies and the rest are normal, with
        /// #1, #2 and so on counted across both. Contour, holes and rule come from the chosen
        /// origin, while the original group and contour always come from the master. The label
        /// joins the numbers with "/" and adds the piece's own number when it differs. For numbers
        /// 37 and 38 drawn as 38, a complement mirrored copy reads "T 37/38 (peça 38) E #C1".
        /// </summary>
        private static void AdicionarCopias(List<PecaParaEncaixe> destino, ItemDoMapa item, QuantidadeDaMestre q,
            PecaParaEncaixe mestre, PecaParaEncaixe espelhada, int quantidadeEspelhadas, int quantidadeNormais, string prefixo,
            Dictionary<PecaParaEncaixe, OrigemDaCopia> origens)
        {
            int total = quantidadeEspelhadas + quantidadeNormais;
            string rotulosDasNumeracoes = string.Join("/", q.Numeros.Distinct());
            for (int i = 0; i < total; i++)
            {
                bool ehEspelhada = i < quantidadeEspelhadas;
                PecaParaEncaixe origem = ehEspelhada ? espelhada : mestre;

                var copia = new PecaParaEncaixe(mestre.GrupoOriginal, mestre.ContornoOriginal, origem.Contorno, origem.Furos,
                    string.Format("{0} {1}{2}{3} #{4}{5}", item.TipoDePeca, rotulosDasNumeracoes,
                        q.Numeros.All(n => n == q.Peca.Numeracao) ? "" : string.Format(" (peça {0})", q.Peca.Numeracao),
                        ehEspelhada ? " E" : "", prefixo, i + 1))
                {
                    Regra = origem.Regra,
                    NosNaCurvaDoCorel = mestre.NosNaCurvaDoCorel,
                    PontosAchatadosContorno = mestre.PontosAchatadosContorno,
                    PontosAchatadosFuros = mestre.PontosAchatadosFuros
                };
                destino.Add(copia);
                // Each copy maps back to its master, side, item and the first numbering in its
                // group.
                origens[copia] = new OrigemDaCopia { Mestre = mestre, Espelhada = ehEspelhada, Item = item, Numeracao = q.Numeros[0] };
            }
        }

        /// <summary>
        /// A non-empty replacement list replaces the grid. Entries whose right plus left is zero or
        /// less are dropped, the rest are sorted, and negative sides are clamped after that filter,
        /// so right 3, left -1 becomes 3 and 0. Grid entries keep their order and fill only Pares.
        /// </summary>
        private static IEnumerable<EntradaDaFaca> EntradasDaFaca(ItemDoMapa item, List<ItemDaGrade> grade)
        {
            if (item.Reposicao != null && item.Reposicao.Count > 0)
            {
                return item.Reposicao.Where(r => r.Direito + r.Esquerdo > 0).OrderBy(r => r.Numeracao)
                    .Select(r => new EntradaDaFaca { Numeracao = r.Numeracao,
                        Direito = Math.Max(0, r.Direito), Esquerdo = Math.Max(0, r.Esquerdo) });
            }

            return grade.Select(g => new EntradaDaFaca { Numeracao = g.Numeracao, Pares = g.Pares });
        }

        // O mesmo contorno com cada ponto em X negativo, na ordem que deixa a
        // orientação do anel igual. A regra de rotação vira pelo ângulo da seta.
        public static PecaParaEncaixe Espelhar(PecaParaEncaixe mestre)
        {
            // Holes are mirrored with the same routine, so outline and holes stay aligned.
            // Numbering fields such as the Corel node count are not carried over here.
            var espelhada = new PecaParaEncaixe(
                mestre.GrupoOriginal,
                mestre.ContornoOriginal,
                EspelharAnel(mestre.Contorno),
                mestre.Furos.Select(EspelharAnel).ToList(),
                mestre.NomeParaLog + " (espelhada)");

            if (mestre.Regra != null)
            {
                // The arrow angle is reflected across the vertical axis as 180 minus the angle: 30
                // becomes 150, and 270 becomes -90, normalized to 270.
                espelhada.Regra = new RegraDeRotacao
                {
                    Modo = mestre.Regra.Modo,
                    PodeInverter = mestre.Regra.PodeInverter,
                    ToleranciaGraus = mestre.Regra.ToleranciaGraus,
                    PassoGraus = mestre.Regra.PassoGraus,
                    AnguloDaSetaGraus = mestre.Regra.AnguloDaSetaGraus.HasValue
                        ? NormalizarAngulo(180.0 - mestre.Regra.AnguloDaSetaGraus.Value) : (double?)null
                };
            }

            return espelhada;
        }

        /// <summary>
        /// A single layer produces no text. With 3 layers, 20 needed, 22 cut and 1 complement, the
        /// text gives (22-1)/3 = 7 copies per plate and 2 spare pieces.
        /// </summary>
        private static string TextoDoEnfesto(int camadas, int necessarias, int cortadas, int complemento = 0, double? mlComplemento = null)
        {
            if (camadas <= 1)
            {
                return "";
            }

            int sobras = cortadas - necessarias;
            string complementado = complemento > 0
                ? " + corte complementar de " + complemento.ToString("N0", PtBr) + " peça(s) em 1 camada"
                    + (mlComplemento.HasValue ? " (" + mlComplemento.Value.ToString("0.0000", PtBr) + " ML)" : "")
                : "";
            return " Enfesto " + camadas + " camadas: " + ((cortadas - complemento) / camadas).ToString("N0", PtBr)
                + " cópia(s) por placa" + complementado + ", "
                + cortadas.ToString("N0", PtBr) + " peças cortadas para " + necessarias.ToString("N0", PtBr)
                + (sobras > 0 ? string.Format(" (+{0} de sobra).", sobras) : ".");
        }

        private static BrineZo.Domain.Geometria.AnelPoligonal EspelharAnel(BrineZo.Domain.Geometria.AnelPoligonal anel)
        {
            // Negating X reflects the ring and flips its winding; reversing the point order
            // restores the original winding.
            return new BrineZo.Domain.Geometria.AnelPoligonal(anel.Pontos.Reverse()
                .Select(p => new BrineZo.Domain.Geometria.Ponto2D(-p.X, p.Y)));
        }

        private static double NormalizarAngulo(double a)
        {
            // The C# remainder keeps the sign, so -90 stays -90 and is then raised to 270; results
            // fall in [0, 360).
            a %= 360;
            if (a < 0) a += 360;
            return a;
        }

        /// <summary>
        /// pt-BR formatting uses a comma for decimals and a dot for thousands.
        /// </summary>
        private static readonly CultureInfo PtBr = new CultureInfo("pt-BR");

        /// <summary>
        /// A missing result or an uncalculated ML both give the same "not calculated" text.
        /// </summary>
        internal static string TextoDoMl(ResultadoDoMaterial m)
        {
            if (m == null || !m.MlCalculado.HasValue)
            {
                return "não calculado";
            }
            return m.MlCalculado.Value.ToString("0.0000", PtBr) + " ML";
        }

        internal static string MensagemDaComparacao(SituacaoDoEncaixe situacao, double? diferenca, List<string> problemas)
        {
            // Separate positive, negative and zero sections force a sign: 0.05 becomes "+5,0%",
            // and a missing difference gives an empty string.
            string percentual = diferenca.HasValue ? diferenca.Value.ToString("+0.0%;-0.0%;0.0%", PtBr) : "";
            string texto;
            switch (situacao)
            {
                case SituacaoDoEncaixe.DentroDaTolerancia: texto = "Dentro da tolerância (" + percentual + " do PCP)."; break;
                case SituacaoDoEncaixe.AcimaDoPcp: texto = "Consome " + percentual + " a MAIS que o PCP."; break;
                case SituacaoDoEncaixe.AbaixoDoPcp: texto = "Consome " + percentual + " a menos que o PCP (PCP folgado)."; break;
                case SituacaoDoEncaixe.NaoAvaliado: texto = "Sem consumo do PCP para comparar."; break;
                // Other situations show only the percentage, or nothing when there is no
                // difference.
                default: texto = diferenca.HasValue ? percentual + " do PCP." : ""; break;
            }

            if (problemas != null && problemas.Count > 0)
            {
                // Trim removes the leading space when the situation text was empty.
                texto = (texto + " Atenção: " + string.Join("; ", problemas) + ".").Trim();
            }
            return texto;
        }
    }
}
