/*
 * Renames, reclassifies, finds and selects the named elements of pieces in the active CorelDRAW
 * document. Renaming in a piece collects its leaf shapes, matches them to the targets by element
 * and optional suffix, then either swaps only the name prefix or ungroups, renumbers by element
 * and rebuilds the group; in both cases the piece's ficha is updated from a map of old names to
 * new names. Reclassification analyses the selection, can add the same targets in other
 * numberings, groups them by piece and writes the new class into each piece's ficha inside one
 * command group. Tracking reads shapes in millimetres and restores the document unit afterwards;
 * selection builds a range only on the first item's page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Corel.Interop.VGCore;
using BridaRix.Domain;
using BridaRix.Domain.Elementos;
using BridaRix.Application.Interfaces;



namespace BridaRix
{
    public partial class NomeacaoService : INomeacaoService
    {
        /// <summary>
        /// Returns how many shapes matched the targets, or 0 with falha set when nothing was
        /// renamed; a ficha problem after a successful rename sets falha yet still returns the
        /// count, so callers must check both.
        /// </summary>
        private int RenomearNaPeca(global::Corel.Interop.VGCore.Document doc,
                                   string nomePeca, string tipoPeca,
                                   List<AlvoDeRenomeacao> alvos, string novo,
                                   out string falha)
        {
            falha = null;
            Shape obj = AcharPecaPorNome(doc, nomePeca);
            if (obj == null) { falha = "peça não encontrada na página."; return 0; }

            var folhas = new List<Shape>();
            var grupos = new List<Shape>();
            // A group piece is walked recursively for leaves and subgroups; a plain shape is its
            // own single leaf.
            if (obj.Type == cdrShapeType.cdrGroupShape)
                CollectarFormasEGruposRecursivo(obj, folhas, grupos);
            else
                folhas.Add(obj);

            // Yields the element part of a shape name for this piece, or null when the name does
            // not belong to it.
            Func<Shape, string> elementoDe =
                f => ExtrairElementoConhecendoSufixo(f.Name, nomePeca);

            // formas que casam com algum alvo desta peça
            var afetadas = folhas.Where(f =>
            {
                string el = elementoDe(f);
                // With a suffix only the exact name matches, e.g. Elemento "furo", piece "X_M_38",
                // Sufixo "_2" gives "furo_X_M_38_2"; without one, every shape of the element
                // matches.
                return el != null && alvos.Any(a => a.Elemento == el &&
                    (a.Sufixo == null || f.Name == a.Elemento + "_" + nomePeca + a.Sufixo));
            }).ToList();
            if (afetadas.Count == 0) { falha = "o elemento não existe nesta peça."; return 0; }

            // Target names decide later which shapes move to the new element and let the ficha
            // find them.
            var nomesAlvo = new HashSet<string>(afetadas.Select(f => f.Name));
            var elementosAntigos = afetadas.Select(elementoDe).Distinct().ToList();
            // converter só vale quando VAI virar o mesmo único elemento
            bool novoJaExiste = folhas.Any(f => elementoDe(f) == novo);
            // True only when every shape of each old element is a target, so the whole element
            // changes name.
            bool tudoAlvoDeUmElemento = elementosAntigos.All(el =>
                folhas.Where(f => elementoDe(f) == el).All(f => nomesAlvo.Contains(f.Name)));
            var renomes = new Dictionary<string, string>();

            // Renaming in place needs exactly one fully targeted old element and no existing
            // shapes of the new one; a partial selection, two old elements or a clash with
            // existing names takes the rebuild path.
            if (tudoAlvoDeUmElemento && !novoJaExiste && elementosAntigos.Count == 1)
            {
                // CAMINHO NOVO (convert): troca só o prefixo do nome, mantendo o agrupamento.
                string antigo = elementosAntigos[0];
                try
                {
                    foreach (var f in afetadas)
                    {
                        // Keeps everything after the old element's length, e.g. "furo_X_M_38_2"
                        // with antigo "furo" keeps "_X_M_38_2" and becomes "rasgo_X_M_38_2".
                        string sufixo = f.Name.Substring(antigo.Length);
                        string nome = novo + sufixo;
                        // Recorded before the assignment so the key is the old name the ficha
                        // still holds.
                        renomes[f.Name] = nome;
                        f.Name = nome;
                    }
                    // quadro do próprio elemento, se existir
                    foreach (var g in grupos.Where(g => g.Name == antigo + "_" + nomePeca).ToList())
                        g.Name = novo + "_" + nomePeca;
                }
                catch (Exception ex)
                {
                    // Shapes already renamed stay renamed and the ficha is not touched, because
                    // the method returns here.
                    falha = "não foi possível renomear (" + ex.Message + ").";
                    return 0;
                }
            }
            else
            {
                // CAMINHO LEGADO (combinar): desagrupa, renumera por elemento e reconstrói a peça.
                List<Shape> todas;
                if (obj.Type != cdrShapeType.cdrGroupShape)
                    todas = new List<Shape> { obj };
                else
                    todas = DesagruparEColetarFolhas(obj);

                // Non-target shapes keep their own element while every target goes under novo, so
                // targets are numbered after any shapes novo already had.
                var porElemento = new Dictionary<string, List<Shape>>();
                Action<string, Shape> add = (el, f) =>
                {
                    if (!porElemento.ContainsKey(el)) porElemento[el] = new List<Shape>();
                    porElemento[el].Add(f);
                };
                // Shapes whose element cannot be read are not bucketed and keep their names.
                foreach (var f in todas.Where(f => !nomesAlvo.Contains(f.Name)))
                {
                    string el = elementoDe(f);
                    if (el != null) add(el, f);
                }
                foreach (var f in todas.Where(f => nomesAlvo.Contains(f.Name)))
                    add(novo, f);

                // Only novo and the old elements are renumbered: a lone shape gets "el_peca",
                // several get "el_peca_1" to "_n" in bucket order; e.g. an existing "rasgo_P" plus
                // two targets becomes rasgo_P_1, rasgo_P_2, rasgo_P_3.
                foreach (string id in new[] { novo }.Concat(elementosAntigos))
                    if (porElemento.TryGetValue(id, out var list))
                        for (int i = 0; i < list.Count; i++)
                        {
                            string nome = list.Count == 1
                                ? id + "_" + nomePeca
                                : id + "_" + nomePeca + "_" + (i + 1);
                            // This first pass runs before any name changes, so its keys are still
                            // the old names; unchanged names are not recorded.
                            if (list[i].Name != nome) renomes[list[i].Name] = nome;
                        }

                // Applies the same formula as above, so the names given match the map.
                try
                {
                    foreach (string id in new[] { novo }.Concat(elementosAntigos))
                        if (porElemento.TryGetValue(id, out var list))
                            for (int i = 0; i < list.Count; i++)
                                list[i].Name = list.Count == 1
                                    ? id + "_" + nomePeca
                                    : id + "_" + nomePeca + "_" + (i + 1);
                }
                catch (Exception ex)
                {
                    // No early return here: the hierarchy is still rebuilt below so the shapes
                    // gathered above do not stay loose, and the 0 is returned afterwards.
                    falha = "não foi possível renomear (" + ex.Message + ") - " +
                            "use Reconstruir organização se a peça ficou desagrupada.";
                }

                // Regroups all gathered leaves under the piece name and moves the group to the
                // layer for tipoPeca.
                Shape novoGrupo = ReconstruirHierarquia(doc, todas, nomePeca);
                if (novoGrupo != null) MoverParaCamadaDaPeca(doc, novoGrupo, tipoPeca);
                if (falha != null) return 0;
            }

            // a ficha acompanha os nomes, qualquer que seja o caminho
            if (renomes.Count > 0)
            {
                // The ficha is only touched when a name really changed; a piece without a tag is
                // skipped silently.
                Shape tag = AcharTagPorNome(doc, nomePeca);
                if (tag != null)
                {
                    string motivoFicha;
                    var ficha = LerFicha(tag, nomePeca, out motivoFicha);
                    if (ficha == null)
                    {
                        falha = "renomeado, mas a ficha não pôde ser lida (" + motivoFicha +
                                ") - classes dos elementos podem ter se perdido.";
                    }
                    else
                    {
                        // Each name in the ficha is mapped through renomes and left as is when
                        // absent.
                        ficha.RenomearElementos(n => renomes.TryGetValue(n, out var nn) ? nn : n);
                        string motivoRegrava;
                        // A failed rewrite keeps the shapes renamed and still returns the count,
                        // with falha explaining the mismatch.
                        if (!RegravarFichaNoLugar(tag, ficha, out motivoRegrava))
                            falha = "renomeado, mas a ficha não foi atualizada (" + motivoRegrava + ").";
                    }
                }
            }

            // devolve a contagem de formas tratadas
            return afetadas.Count;
        }

        // -- Reclassificar ---------------------------------------------------

        public AnaliseDeRenomeacao AnalisarReclassificacao()
        {
            // Adds to the selection analysis the current class of each target's shapes.
            var analise = AnalisarElementosDaSelecao(paraReclassificar: true);
            if (!analise.Ok) return analise;

            // a classe ATUAL dos elementos da seleção
            var doc = _corel.ActiveDocument;
            // One read per piece, since several targets can share a piece's ficha.
            var fichasCache = new Dictionary<string, FichaDaPeca>();
            foreach (var a in analise.Alvos)
            {
                var ficha = FichaEmCache(doc, a.NomePeca, fichasCache);
                var formas = NomesDasFormasDoAlvo(doc, a);
                // Targets without ficha or without shapes keep ClasseAtual unset.
                if (ficha == null || formas.Count == 0) continue;
                // Blank classes show as SemClasse and duplicates are merged ignoring case, e.g.
                // "Corte / corte / blank" shows as "Corte / SemClasse".
                var classes = formas.Select(f => ficha.ClasseDe(f)).Select(c =>
                    string.IsNullOrWhiteSpace(c) ? SemClasse : c).Distinct(
                    StringComparer.OrdinalIgnoreCase).ToList();
                a.ClasseAtual = string.Join(" / ", classes);
            }
            return analise;
        }

        public ResultadoNomeacao ReclassificarElementos(string classe, bool todasAsNumeracoes)
        {
            // Null becomes empty, and typing the SemClasse label also means clearing the class.
            classe = (classe ?? "").Trim();
            if (string.Equals(classe, SemClasse, StringComparison.OrdinalIgnoreCase)) classe = "";
            // The 60 limit applies after trimming.
            if (classe.Length > 60)
                return ResultadoNomeacao.Erro("O nome da classe pode ter no máximo 60 caracteres.");

            var analise = AnalisarElementosDaSelecao(paraReclassificar: true);
            if (!analise.Ok)
                return ResultadoNomeacao.Erro(analise.Erro ?? "Nada reclassificável na seleção.");

            var doc = _corel.ActiveDocument;
            var alvos = new List<AlvoDeRenomeacao>(analise.Alvos);
            if (todasAsNumeracoes)
                alvos.AddRange(MesmosAlvosNasOutrasNumeracoes(doc, analise.Alvos));

            // a classe passa a existir no cadastro (Config → Configurar Nomeação)
            string observacao = classe.Length > 0 ? GarantirClasseNoCadastro(classe) : null;

            var falhas = new StringBuilder();
            int peças = 0, mudadas = 0;

            // Everything below becomes a single undo step; finally closes the group even if a
            // piece throws.
            doc.BeginCommandGroup("Reclassificar elementos");
            try
            {
                // Grouping by piece means each ficha is read and rewritten once for all its
                // targets.
                foreach (var porPeca in alvos.GroupBy(a => a.NomePeca))
                {
                    int n = ReclassificarNaPeca(doc, porPeca.Key, porPeca.ToList(),
                                                classe, out string falha);
                    if (falha != null) falhas.AppendLine("• " + porPeca.Key + ": " + falha);
                    // peças counts only pieces where at least one shape changed class.
                    if (n > 0) { peças++; mudadas += n; }
                }
            }
            finally { doc.EndCommandGroup(); }

            string destino = classe.Length > 0
                ? "para a classe \"" + classe + "\""
                : "para sem classe";
            var msg = new StringBuilder();
            msg.AppendLine(mudadas > 0
                ? $"{mudadas} forma(s) reclassificada(s) {destino} em {peças} peça(s)."
                : "Nenhuma forma mudou de classe (já estavam assim ou não foi possível gravar).");
            if (observacao != null) msg.AppendLine(observacao);
            if (falhas.Length > 0) { msg.AppendLine(); msg.Append(falhas); }
            // At most four ignored items are listed.
            if (analise.Avisos.Count > 0)
            { msg.AppendLine(); msg.AppendLine("Ignorados: " + string.Join(" · ", analise.Avisos.Take(4))); }
            if (mudadas > 0)
                msg.AppendLine("Gere de novo os arquivos de corte destas peças para a cor nova valer. Ctrl+Z desfaz.");

            // Success requires at least one change; otherwise the same text is returned as an
            // error.
            return mudadas > 0
                ? ResultadoNomeacao.Sucesso(msg.ToString().TrimEnd())
                : ResultadoNomeacao.Erro(msg.ToString().TrimEnd());
        }

        // Muda a classe dos elementos marcados na ficha de UMA peça e regrava a ficha.
        private int ReclassificarNaPeca(global::Corel.Interop.VGCore.Document doc,
            string nomePeca, List<AlvoDeRenomeacao> alvos, string classe, out string falha)
        {
            falha = null;
            // A tag is required because the class lives only in the ficha.
            Shape tag = AcharTagPorNome(doc, nomePeca);
            if (tag == null) { falha = "a peça não tem ficha (Tag) - nomeie a peça antes."; return 0; }

            string motivo;
            var ficha = LerFicha(tag, nomePeca, out motivo);
            if (ficha == null) { falha = "a ficha não pôde ser lida (" + motivo + ")."; return 0; }

            // Ordinal de-duplication keeps overlapping targets from counting the same shape twice.
            var nomes = alvos.SelectMany(a => NomesDasFormasDoAlvo(doc, a)).Distinct(
                StringComparer.Ordinal).ToList();
            if (nomes.Count == 0) { falha = "o elemento não existe nesta peça."; return 0; }

            int mudadas = 0;
            foreach (string n in nomes)
            {
                // A missing class equals "", so clearing an already empty class is no change; the
                // ordinal compare counts a case-only difference as a change.
                string atual = ficha.ClasseDe(n) ?? "";
                if (string.Equals(atual, classe, StringComparison.Ordinal)) continue;
                ficha.DefinirClasse(n, classe);
                mudadas++;
            }
            // Nothing differs, so the ficha is not rewritten and no falha is set.
            if (mudadas == 0) return 0; // já está tudo como o usuário pediu

            string motivoGrava;
            if (!RegravarFichaNoLugar(tag, ficha, out motivoGrava))
            { falha = "a ficha não foi atualizada (" + motivoGrava + ")."; return 0; }

            return mudadas;
        }

        // -- Apoio para reclassificar ---------------------------------------

        // Os NOMES das formas que correspondem a este alvo na peça.
        private List<string> NomesDasFormasDoAlvo(global::Corel.Interop.VGCore.Document doc,
                                                  AlvoDeRenomeacao alvo)
        {
            var nomes = new List<string>();
            // An absent piece yields an empty list; the matching rule below is the same as in
            // RenomearNaPeca, plus unnamed shapes are skipped.
            Shape obj = AcharPecaPorNome(doc, alvo.NomePeca);
            if (obj == null) return nomes;

            var folhas = new List<Shape>();
            var grupos = new List<Shape>();
            if (obj.Type == cdrShapeType.cdrGroupShape)
                CollectarFormasEGruposRecursivo(obj, folhas, grupos);
            else
                folhas.Add(obj);

            foreach (var f in folhas)
            {
                string n = f.Name;
                if (string.IsNullOrEmpty(n)) continue;
                if (ExtrairElementoConhecendoSufixo(n, alvo.NomePeca) != alvo.Elemento) continue;
                if (alvo.Sufixo != null && n != alvo.Elemento + "_" + alvo.NomePeca + alvo.Sufixo)
                    continue;
                nomes.Add(n);
            }
            return nomes;
        }

        // "Em todas as numerações": o mesmo tipo+modelo+elemento nas outras numerações.
        // Uma peça que não existe fica de fora em silêncio.
        private List<AlvoDeRenomeacao> MesmosAlvosNasOutrasNumeracoes(
            global::Corel.Interop.VGCore.Document doc, List<AlvoDeRenomeacao> alvos)
        {
            var retorno = new List<AlvoDeRenomeacao>();
            foreach (var a in alvos)
            {
                if (string.IsNullOrEmpty(a.Modelo)) continue; // alça: não há outras numerações
                foreach (int numeracao in ObterNumeracoesDisponiveis())
                {
                    if (numeracao == a.Numeracao) continue;
                    // The sibling piece name is built from type, model and numbering, e.g.
                    // "X_M_40".
                    string nomePeca = a.TipoPeca + "_" + a.Modelo + "_" + numeracao;
                    // Skips a target already present in the input or added earlier, compared by
                    // piece, element and suffix.
                    if (alvos.Concat(retorno).Any(x => x.NomePeca == nomePeca &&
                        x.Elemento == a.Elemento && x.Sufixo == a.Sufixo))
                        continue;
                    // Numberings whose piece is not in the document are dropped.
                    if (AcharPecaPorNome(doc, nomePeca) == null) continue;
                    retorno.Add(new AlvoDeRenomeacao
                    {
                        NomePeca = nomePeca, TipoPeca = a.TipoPeca, Modelo = a.Modelo,
                        Numeracao = numeracao, Elemento = a.Elemento, Sufixo = a.Sufixo
                    });
                }
            }
            return retorno;
        }

        // A ficha da peça, com cache (uma ficha serve a muitos alvos).
        private FichaDaPeca FichaEmCache(global::Corel.Interop.VGCore.Document doc, string nomePeca,
                                         Dictionary<string, FichaDaPeca> cache)
        {
            // Null results are cached too, so a missing or unreadable ficha is not retried and its
            // read failure reason is discarded.
            if (cache.TryGetValue(nomePeca, out var ficha)) return ficha;
            Shape tag = AcharTagPorNome(doc, nomePeca);
            ficha = tag != null ? LerFicha(tag, nomePeca, out _) : null;
            cache[nomePeca] = ficha;
            return ficha;
        }

        // Garante que a classe está no cadastro. Falha de cadastro NÃO desfaz a reclassificação.
        private string GarantirClasseNoCadastro(string classe)
        {
            try
            {
                // The registry check ignores case; null means nothing had to be added.
                var configs = _configuracoes.Obter();
                if (configs.Classes == null) configs.Classes = new List<string>();
                if (configs.Classes.Any(c => string.Equals(c, classe, StringComparison.OrdinalIgnoreCase)))
                    return null;
                configs.Classes.Add(classe);
                _configuracoes.Salvar(configs);
                return "\"" + classe + "\" foi incluída no cadastro de Classes (Config → Configurar Nomeação).";
            }
            catch (Exception ex)
            {
                // Any failure is turned into a warning text, so the class changes already made
                // stand.
                return "Atenção: não foi possível incluir \"" + classe + "\" no cadastro de Classes (" +
                       ex.Message + ") - inclua à mão em Config.";
            }
        }

        // -- Rastreio (Buscar elementos) -------------------------------------

        public List<global::BridaRix.Domain.Elementos.ElementoRastreado> RastrearElementos(
            global::BridaRix.Domain.Elementos.CriterioDeRastreio criterio, out List<string> avisos)
        {
            // avisos is always non-null; a null criterio returns an empty list without a warning.
            avisos = new List<string>();
            var lista = new List<global::BridaRix.Domain.Elementos.ElementoRastreado>();
            if (criterio == null) return lista;
            if (!HasDoc()) { avisos.Add("Nenhum documento aberto no CorelDRAW."); return lista; }
            var doc = _corel.ActiveDocument;
            var elementos = ObterElementos();
            var tipos = ObterTiposPeca();
            // Caches shared by every shape read, so each piece's ficha and tag are looked up once.
            var fichas = new Dictionary<string, global::BridaRix.Domain.FichaDaPeca>(
                StringComparer.OrdinalIgnoreCase);
            var nomesDeTag = new Dictionary<string, string>(StringComparer.Ordinal);
            int erros = 0;

            // as formas são lidas em milímetros; a unidade do documento volta ao final
            cdrUnit unidadeOriginal = doc.Unit;
            try
            {
                doc.Unit = cdrUnit.cdrMillimeter;
                foreach (var shape in FormasDoEscopo(doc, criterio.Escopo, avisos))
                {
                    try
                    {
                        // A null item is skipped; Reconhecer runs before the item enters the list.
                        var item = LerElemento(doc, shape, elementos, tipos, fichas, nomesDeTag);
                        if (item == null) continue;
                        criterio.Reconhecer(item);
                        lista.Add(item);
                    }
                    catch (Exception ex)
                    {
                        erros++;
                        // Only the first three failures are detailed, using the first line of the
                        // message; the total is reported after the loop.
                        if (erros <= 3) avisos.Add("Forma não lida (" + ex.Message.Split('\n')[0] + ").");
                    }
                }
                // Pins are marked over every item read, before filtering, with a tolerance of at
                // least 0.1 mm.
                criterio.Catalogo?.MarcarPinos(lista, System.Math.Max(criterio.ToleranciaMm, 0.1));
            }
            finally
            {
                // Restoring in its own try turns a failure into a warning instead of masking the
                // result.
                try { doc.Unit = unidadeOriginal; }
                catch (Exception ex) { avisos.Add("A unidade do documento não pôde ser devolvida: " + ex.Message); }
            }
            if (erros > 3) avisos.Add($"... {erros} forma(s) não lida(s) no total.");
            // The acceptance filter is applied last, over the recognised and pin-marked items.
            return lista.Where(criterio.Aceita).ToList();
        }

        /// <summary>
        /// Returns how many shapes ended up selected; 0 for an empty list, no document, or no shape
        /// found.
        /// </summary>
        public int SelecionarElementos(IList<global::BridaRix.Domain.Elementos.ElementoRastreado> itens,
                                       bool zoom, out string aviso)
        {
            aviso = null;
            if (itens == null || itens.Count == 0 || !HasDoc()) return 0;
            var doc = _corel.ActiveDocument;
            // The first item's page is used; an out-of-range page number falls back to the active
            // page.
            int pagina = itens[0].Pagina;
            Page page = (pagina >= 1 && pagina <= doc.Pages.Count) ? doc.Pages[pagina] : doc.ActivePage;
            if (page.Index != doc.ActivePage.Index) page.Activate();

            var range = _corel.CreateShapeRange();
            int naoAchadas = 0;
            foreach (var it in itens.Where(i => i.Pagina == pagina))
            {
                Shape shp = null;
                // Shapes are looked up by id; a lookup exception counts as not found.
                try { shp = page.FindShape(null, cdrShapeType.cdrNoShape, it.IdDaForma, true); }
                catch (Exception) { shp = null; }
                if (shp == null) naoAchadas++;
                else range.Add(shp);
            }
            // Items on other pages are only counted and reported, never selected.
            int foraDaPagina = itens.Count(i => i.Pagina != pagina);
            if (range.Count == 0)
            {
                aviso = "Nenhuma das formas foi encontrada (o desenho mudou depois da busca? Rastreie de novo).";
                return 0;
            }
            // The new range becomes the selection.
            range.CreateSelection();
            if (zoom)
            {
                try { _corel.ActiveWindow.ActiveView.ToFitSelection(); }
                catch (Exception ex) { aviso = "Zoom não ajustado: " + ex.Message; }
            }
            var partes = new List<string>();
            if (naoAchadas > 0)
                partes.Add(naoAchadas + " forma(s) não encontrada(s) (o desenho mudou? rastreie de novo)");
            if (foraDaPagina > 0)
                partes.Add(foraDaPagina + " em outra(s) página(s) não entraram na seleção");
            if (partes.Count > 0)
                aviso = (aviso == null ? "" : aviso + " ") + string.Join("; ", partes) + ".";
            return range.Count;
        }
    }
}
