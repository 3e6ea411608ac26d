/*
 * Applies actions to elements picked from a traced list of shapes in the active Corel document,
 * and turns drawing shapes into records for that list. AplicarNosRastreados checks the action and
 * hands "name in piece" to NomearNaPecaQueContem. For the other actions it drops loose or unnamed
 * items and groups the rest by page. On each page it activates the page, selects either piece
 * outlines or the traced shapes, and calls the selection-based operation for the action type.
 * NomearNaPecaQueContem resolves each shape's piece, first from its enclosing groups and then from
 * the outline that contains its centre, and names the shapes per piece inside one command group
 * per page. Both entry points reactivate the page that was active at the start and join the
 * per-page messages into one result, which counts as success if any step succeeded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Corel.Interop.VGCore;
using BridaRix.Application.Interfaces;
using BridaRix.Domain;
using BridaRix.Domain.Elementos;

namespace BridaRix
{
    /// <summary>
    /// Nomeação no Corel: monta o nome da convenção em elementos que JÁ ESTÃO
    /// DENTRO do contorno de uma peça (selecionados na lista do rastreio),
    /// anexando o nome da peça à frente. Também troca o modelo, renomeia,
    /// reclassifica e dá Sentido.
    /// </summary>
    public partial class NomeacaoService : INomeacaoService
    {
        /// <summary>
        /// The checks run in a set order. NomearNaPeca is dispatched before the value check and the
        /// loose-item filter, because it works on the unnamed, loose items that every other action
        /// rejects.
        /// </summary>
        public ResultadoNomeacao AplicarNosRastreados(IList<ElementoRastreado> itens, AcaoNosRastreados acao)
        {
            if (!this.HasDoc()) return ResultadoNomeacao.Erro("Nenhum documento aberto.");
            if (acao == null || itens == null || itens.Count == 0) return ResultadoNomeacao.Erro("Marque na lista os elementos.");
            if (acao.Tipo == TipoDeAcaoNosRastreados.NomearNaPeca) return NomearNaPecaQueContem(itens, acao);

            // Only renaming and swapping the model need acao.Valor. Reclassificar passes Valor ??
            // "", so an empty value can reach it.
            bool precisaDoValor = acao.Tipo == TipoDeAcaoNosRastreados.RenomearElemento
                               || acao.Tipo == TipoDeAcaoNosRastreados.TrocarModelo;
            if (precisaDoValor && string.IsNullOrWhiteSpace(acao.Valor))
                return ResultadoNomeacao.Erro(acao.Tipo == TipoDeAcaoNosRastreados.RenomearElemento
                    ? "Informe o elemento novo." : "Informe o modelo novo.");

            // Só mexem em elementos já nomeados (estão dentro da peça); os soltos
            // precisam ser nomeados primeiro.
            List<ElementoRastreado> soNomear = itens.Where(i => !i.Solto).ToList();
            // ignorados first counts the loose items and later also the ones without a convention
            // name, so the closing note gives one total. Example: 5 marked, 2 loose and 1 unnamed
            // gives 3 ignored and 2 processed.
            int ignorados = itens.Count - soNomear.Count;
            if (soNomear.Count == 0) return ResultadoNomeacao.Erro(
                "Os elementos marcados estão soltos (fora de peça) - nomeie-os primeiro (Nomear) para poder alterá-los.");
            // When the action works on the pieces, outlines are selected by NomePeca, so items
            // without a convention element name still take part. When it works on the shapes
            // themselves, each shape needs that name.
            if (!acao.SobreAsPecas)
            {
                int semNomeDaConvencao = soNomear.Count(i => string.IsNullOrEmpty(i.Elemento));
                soNomear = soNomear.Where(i => !string.IsNullOrEmpty(i.Elemento)).ToList();
                ignorados += semNomeDaConvencao;
                if (soNomear.Count == 0) return ResultadoNomeacao.Erro(
                    "Os elementos marcados ainda não têm nome da convenção - nomeie-os primeiro (Nomear).");
            }

            // paginaDeAntes lets the user's page be reactivated at the end, even though the loop
            // switches pages.
            Document doc = _corel.ActiveDocument;
            int paginaDeAntes = doc.ActivePage.Index;
            List<string> mensagens = new List<string>();
            bool algumSucesso = false;

            // Página por página: a seleção é feita depois do Activate.
            foreach (var grupo in soNomear.GroupBy(i => i.Pagina))
            {
                // Pages is 1-based. A page number outside 1..Pages.Count falls back to the active
                // page instead of throwing.
                Page page = grupo.Key >= 1 && grupo.Key <= doc.Pages.Count ? doc.Pages[grupo.Key] : doc.ActivePage;
                if (page.Index != doc.ActivePage.Index) page.Activate();
                // The page prefix is only added to messages when the document has more than one
                // page.
                string rotulo = doc.Pages.Count > 1 ? "Página " + page.Index + ": " : "";

                int naPagina;
                ResultadoNomeacao r;
                // The model swap runs per model within the page. Items without Modelo are skipped
                // without a message. Each distinct model selects the outlines of its pieces and
                // passes the old model and the trimmed new value. The continue at the end skips
                // the shared select-and-switch path below.
                if (acao.Tipo == TipoDeAcaoNosRastreados.TrocarModelo)
                {
                    // Troca-se por modelo: seleciona só os CONTORNOS das peças
                    // daquele modelo e troca.
                    foreach (var porModelo in grupo.Where(i => !string.IsNullOrEmpty(i.Modelo))
                                                    .GroupBy(i => i.Modelo, StringComparer.Ordinal))
                    {
                        // The outline selection is made right before the call that swaps the
                        // model. A model whose outlines are all missing only adds a message and
                        // moves on to the next model.
                        int n = SelecionarContornos(page, porModelo.Select(i => i.NomePeca));
                        if (n == 0) { mensagens.Add(rotulo + "contornos das peças do modelo \"" + porModelo.Key + "\" não encontrados."); continue; }
                        r = TrocarModeloDasPecas(porModelo.Key, acao.Valor.Trim());
                        mensagens.Add(rotulo + r.Mensagem); algumSucesso |= r.Ok;
                    }
                    continue;
                }
                // SobreAsPecas decides what gets selected: the outlines of the distinct pieces the
                // items belong to, or the traced shapes themselves by static ID. Zero found
                // usually means the drawing changed after tracing.
                naPagina = acao.SobreAsPecas
                    ? SelecionarContornos(page, grupo.Select(i => i.NomePeca))
                    : SelecionarFormas(page, grupo.ToList());
                if (naPagina == 0) { mensagens.Add(rotulo + "nenhuma forma encontrada (o desenho mudou depois da busca? rastreie de novo)."); continue; }

                // None of these calls receives the items, only the action's options, so the
                // selection made above is the only link to the shapes they change.
                // TodasAsNumeracoes is passed to every branch.
                switch (acao.Tipo)
                {
                    case TipoDeAcaoNosRastreados.RenomearElemento:
                        r = RenomearElementos(acao.Valor.Trim(), acao.TodasAsNumeracoes);
                        break;
                    case TipoDeAcaoNosRastreados.Reclassificar:
                        r = ReclassificarElementos(acao.Valor ?? "", acao.TodasAsNumeracoes);
                        break;
                    case TipoDeAcaoNosRastreados.SeguirOSentido:
                        // Mesmo ângulo/inversão nos dois modos.
                        r = ColocarSentidoNaSelecao(acao.AnguloGraus, acao.TodasAsNumeracoes,
                                                    acao.PodeInverter, null, null);
                        break;
                    // Any other type reaches this default. NomearNaPeca has already returned and
                    // TrocarModelo has already continued.
                    default: // LivreParaGirar
                        r = ColocarGiroLivreNaSelecao(acao.TodasAsNumeracoes);
                        break;
                }
                // algumSucesso is OR-ed across pages. One page that succeeds makes the whole
                // result Sucesso, while failures on other pages still appear in the message.
                mensagens.Add(rotulo + r.Mensagem); algumSucesso |= r.Ok;
            }

            // Restoring the page is wrapped so that a failure becomes a message instead of
            // discarding the results gathered so far.
            try { if (doc.ActivePage.Index != paginaDeAntes) doc.Pages[paginaDeAntes].Activate(); }
            catch (Exception ex) { mensagens.Add("A página de antes não pôde ser reativada: " + ex.Message); }

            if (ignorados > 0) mensagens.Add(ignorados + " elemento(s) solto(s) ou sem nome ficaram de fora (nomeie-os primeiro).");
            // Blank messages are dropped and the rest are separated by an empty line.
            string msg = string.Join("\n\n", mensagens.Where(m => !string.IsNullOrWhiteSpace(m)));
            return algumSucesso ? ResultadoNomeacao.Sucesso(msg) : ResultadoNomeacao.Erro(msg);
        }

        /// <summary>"Nomear elemento": acha a peça de cada forma marcada - pelo grupo
        /// da peça em que ela está ou pelo Contorno que contém o seu centro - e anexa
        /// o nome da peça à frente.</summary>
        private ResultadoNomeacao NomearNaPecaQueContem(IList<ElementoRastreado> itens, AcaoNosRastreados acao)
        {
            // The element name is checked before the document is touched. It is rejected when
            // empty, when it contains "_" (the convention separator), or when it equals "Contorno"
            // ignoring case.
            string elemento = (acao.Valor ?? "").Trim();
            if (elemento.Length == 0) return ResultadoNomeacao.Erro("Escolha o elemento (Furo, Vazador, Pique...).");
            if (elemento.Contains("_")) return ResultadoNomeacao.Erro("O nome do elemento não pode ter \"_\" (é o separador da convenção).");
            if (string.Equals(elemento, "Contorno", StringComparison.OrdinalIgnoreCase))
                return ResultadoNomeacao.Erro("O Contorno é a identidade da peça - nomeie-o na Nomeação, um por peça.");
            // A class equal to SemClasse, ignoring case, is treated as no class (empty string).
            string classeFixa = (acao.Classe ?? "").Trim();
            if (string.Equals(classeFixa, SemClasse, StringComparison.OrdinalIgnoreCase)) classeFixa = "";

            // This is the opposite of the filter in AplicarNosRastreados: only items without a
            // convention element name are named. Items that already have one are counted in
            // jaNomeados and reported at the end.
            List<ElementoRastreado> soMedidos = itens.Where(i => string.IsNullOrEmpty(i.Elemento)).ToList();
            int jaNomeados = itens.Count - soMedidos.Count;
            if (soMedidos.Count == 0) return ResultadoNomeacao.Erro(
                "Os elementos marcados já têm nome da convenção - para trocar o nome use \"Renomear elemento\".");

            Document doc = _corel.ActiveDocument;
            int paginaDeAntes = doc.ActivePage.Index;
            // The element and piece-type lists are read once and reused by every group lookup and
            // name split below.
            List<string> elementos = this.ObterElementos();
            List<string> tipos = this.ObterTiposPeca();
            List<string> mensagens = new List<string>();
            bool algumSucesso = false;
            // There is one counter for each reason an item is left out. They are reported together
            // under "Ficaram de fora".
            int naoEncontrados = 0, emGrupoDeOutraCoisa = 0, semContorno = 0, emPaginaSemContorno = 0;

            // Pages are processed in ascending order.
            foreach (var porPagina in soMedidos.GroupBy(i => i.Pagina).OrderBy(g => g.Key))
            {
                Page page = porPagina.Key >= 1 && porPagina.Key <= doc.Pages.Count ? doc.Pages[porPagina.Key] : doc.ActivePage;
                if (page.Index != doc.ActivePage.Index) page.Activate();
                string rotulo = doc.Pages.Count > 1 ? "Página " + page.Index + ": " : "";

                // porPeca gathers, per piece name, the shapes to name. pecaDoGrupo caches each
                // group's lookup by static ID for this page only. The outline locator is created
                // lazily.
                var porPeca = new Dictionary<string, List<Shape>>(StringComparer.Ordinal);
                var pecaDoGrupo = new Dictionary<string, string>(StringComparer.Ordinal);
                LocalizadorDePecas localizador = null;
                // The unit is switched to millimetres while centres and outlines are read, so
                // CenterX/CenterY and the polyline nodes use the same unit. The finally restores
                // the user's unit even if a lookup throws.
                cdrUnit unidadeDeAntes = doc.Unit;
                try
                {
                    doc.Unit = cdrUnit.cdrMillimeter;
                    foreach (ElementoRastreado item in porPagina)
                    {
                        Shape forma = null;
                        // The shape is found by its static ID. An exception is counted as "not
                        // found", the same as null.
                        try { forma = page.FindShape(null, cdrShapeType.cdrNoShape, item.IdDaForma, true); }
                        catch (Exception) { forma = null; }
                        if (forma == null) { naoEncontrados++; continue; }

                        // Group membership wins over geometry: if an enclosing group names a
                        // piece, that piece is used. A shape inside a group that names no piece is
                        // skipped rather than located by outline.
                        string peca = PecaDosGrupos(doc, forma, elementos, tipos, pecaDoGrupo);
                        if (peca == null)
                        {
                            if (EstaEmGrupo(forma)) { emGrupoDeOutraCoisa++; continue; }
                            // Os contornos da página só são lidos quando alguma forma precisa deles.
                            if (localizador == null) localizador = new LocalizadorDePecas(LerContornos(page, mensagens, rotulo));
                            if (localizador.Quantidade == 0) { emPaginaSemContorno++; continue; }
                            // The shape's centre is tested against the outlines. The open-shape
                            // flag comes from Medida, and a null Medida counts as not open.
                            peca = localizador.Localizar(forma.CenterX, forma.CenterY, item.Medida?.Forma == FormaGeometrica.Aberta);
                            if (peca == null) { semContorno++; continue; }
                        }

                        List<Shape> daPeca;
                        if (!porPeca.TryGetValue(peca, out daPeca)) porPeca[peca] = daPeca = new List<Shape>();
                        // Shapes are deduplicated by StaticID, so a shape marked twice is named
                        // once.
                        if (!daPeca.Any(x => x.StaticID == forma.StaticID)) daPeca.Add(forma);
                    }
                }
                finally
                {
                    try { doc.Unit = unidadeDeAntes; }
                    catch (Exception ex) { mensagens.Add(rotulo + "a unidade do documento não pôde ser devolvida: " + ex.Message); }
                }

                // A page where nothing resolved to a piece opens no command group.
                if (porPeca.Count == 0) continue;
                // All namings on one page form a single command group, so they undo as one step.
                // EndCommandGroup sits in finally so the group is closed even if a naming throws.
                doc.BeginCommandGroup("Nomear elementos na peça");
                try
                {
                    // Pieces are processed in name order, ignoring case.
                    foreach (var kv in porPeca.OrderBy(k => k.Key, StringComparer.CurrentCultureIgnoreCase))
                    {
                        string tipoPeca;
                        int numero;
                        // The piece name must split into a registered type and a number. Otherwise
                        // its shapes are reported as not named and skipped.
                        if (!TentarSepararNomePeca(kv.Key, tipos, out tipoPeca, out numero))
                        {
                            mensagens.Add(rotulo + "peça \"" + kv.Key + "\" com nome fora da convenção (tipo de peça não cadastrado?) - "
                                + kv.Value.Count + " elemento(s) não nomeado(s).");
                            continue;
                        }
                        // Each piece gets its own shapes, the element name, the split type and
                        // number, and the fixed class, which may be empty.
                        ResultadoNomeacao dr = AdicionarSubElemento(doc, kv.Value, elemento, kv.Key, tipoPeca, numero, classeFixa);
                        mensagens.Add(rotulo + dr.Mensagem); algumSucesso |= dr.Ok;
                    }
                }
                finally { doc.EndCommandGroup(); }
            }

            try { if (doc.ActivePage.Index != paginaDeAntes) doc.Pages[paginaDeAntes].Activate(); }
            catch (Exception ex) { mensagens.Add("A página de antes não pôde ser reativada: " + ex.Message); }

            var fora = new List<string>();
            if (jaNomeados > 0) fora.Add(jaNomeados + " já tinha(m) nome da convenção (use \"Renomear elemento\")");
            if (semContorno > 0) fora.Add(semContorno + " não está(ão) dentro de nenhum contorno de peça");
            if (emPaginaSemContorno > 0) fora.Add(emPaginaSemContorno + " em página sem nenhum Contorno nomeado");
            if (emGrupoDeOutraCoisa > 0) fora.Add(emGrupoDeOutraCoisa + " está(ão) num grupo que não é de peça (desagrupe e rode de novo)");
            if (naoEncontrados > 0) fora.Add(naoEncontrados + " não foi(ram) encontrado(s) (o desenho mudou? rastreie de novo)");
            if (fora.Count > 0) mensagens.Add("Ficaram de fora: " + string.Join("; ", fora) + ".");

            string msgFinal = string.Join("\n\n", mensagens.Where(m => !string.IsNullOrWhiteSpace(m)));
            // Fallback text for when every collected message is blank.
            if (msgFinal.Length == 0) msgFinal = "Nenhum elemento foi nomeado.";
            return algumSucesso ? ResultadoNomeacao.Sucesso(msgFinal) : ResultadoNomeacao.Erro(msgFinal);
        }

        private static bool EstaEmGrupo(Shape s)
        {
            // If reading ParentGroup throws, the shape is treated as not grouped.
            try { return s.ParentGroup != null; } catch (Exception) { return false; }
        }

        /// <summary>Lê os Contornos nomeados da página como polilinhas. Só a primeira
        /// falha é detalhada; as demais entram na contagem.</summary>
        private List<ContornoDaPeca> LerContornos(Page page, List<string> mensagens, string rotuloPagina)
        {
            // Named outlines are collected from every non-special layer, going down into groups.
            // Curve shapes use their own Curve and other shapes their DisplayCurve.
            var formas = new List<Shape>();
            foreach (Layer camada in page.Layers)
            {
                if (camada.IsSpecialLayer) continue;
                foreach (Shape s in camada.Shapes) ColetarContornos(s, formas);
            }

            var contornos = new List<ContornoDaPeca>();
            int falhas = 0;
            foreach (Shape s in formas)
            {
                try
                {
                    Curve curva = s.Type == cdrShapeType.cdrCurveShape ? s.Curve : s.DisplayCurve;
                    if (curva == null) continue;
                    var subPaths = new List<IList<double[]>>();
                    for (int k = 1; k <= curva.SubPaths.Count; k++)
                    {
                        SubPath sp = curva.SubPaths[k];
                        var pontos = new List<double[]>();
                        // Each subpath is turned into a polyline, and its node positions are kept
                        // as [x, y] pairs in whatever unit the caller has set.
                        foreach (Node no in ((IVGSubPath)sp).GetPolyline(0).Nodes) pontos.Add(new double[] { no.PositionX, no.PositionY });
                        subPaths.Add(pontos);
                    }
                    // The piece name is the shape name without PrefixoContorno. ColetarContornos
                    // only accepts names longer than the prefix, so the result is never empty.
                    contornos.Add(new ContornoDaPeca(s.Name.Substring(PrefixoContorno.Length), subPaths));
                }
                catch (Exception ex)
                {
                    falhas++;
                    // Only the first failure is detailed, with the first line of the exception
                    // message. The total is added only when more than one outline failed.
                    if (falhas == 1)
                        mensagens.Add(rotuloPagina + "contorno \"" + s.Name + "\" não lido (" + ex.Message.Split('\n')[0] + ").");
                }
            }
            if (falhas > 1)
                mensagens.Add(rotuloPagina + falhas + " contornos não lidos no total - os elementos dentro deles ficam soltos.");
            return contornos;
        }

        private static void ColetarContornos(Shape s, List<Shape> saida)
        {
            // Groups are searched recursively but never added themselves, even when their name
            // carries the prefix.
            if (s.Type == cdrShapeType.cdrGroupShape)
            {
                foreach (Shape filho in s.Shapes) ColetarContornos(filho, saida);
                return;
            }
            string nome = s.Name ?? "";
            // The name must be strictly longer than the prefix. A shape named only with the prefix
            // is ignored.
            if (nome.StartsWith(PrefixoContorno) && nome.Length > PrefixoContorno.Length) saida.Add(s);
        }

        private int SelecionarFormas(Page page, IList<ElementoRastreado> itens)
        {
            // Shapes that are not found are skipped. The selection is replaced only when at least
            // one shape was found, so a result of 0 leaves the current selection as it was.
            ShapeRange selecao = _corel.CreateShapeRange();
            foreach (ElementoRastreado item in itens)
            {
                Shape forma = null;
                try { forma = page.FindShape(null, cdrShapeType.cdrNoShape, item.IdDaForma, true); }
                catch (Exception) { forma = null; }
                if (forma != null) selecao.Add(forma);
            }
            if (selecao.Count > 0) selecao.CreateSelection();
            return selecao.Count;
        }

        private int SelecionarContornos(Page page, IEnumerable<string> nomesDePeca)
        {
            ShapeRange selecao = _corel.CreateShapeRange();
            // Empty names are skipped and repeated piece names are taken once. Only the first
            // shape carrying each outline name is selected (ShapeRange is 1-based), so duplicate
            // outlines add one shape per piece.
            foreach (string nomePeca in nomesDePeca.Where(n => !string.IsNullOrEmpty(n)).Distinct(StringComparer.Ordinal))
            {
                ShapeRange encontradas = page.FindShapes(PrefixoContorno + nomePeca, cdrShapeType.cdrNoShape, true);
                if (encontradas.Count > 0) selecao.Add(encontradas[1]);
            }
            if (selecao.Count > 0) selecao.CreateSelection();
            return selecao.Count;
        }

        private List<FormaNoEscopo> FormasDoEscopo(Document doc, EscopoDoRastreio escopo, List<string> avisos)
        {
            var saida = new List<FormaNoEscopo>();
            // Selection scope attributes every selected shape to the active page. Documento takes
            // every page. Any other scope takes only the active page. PaginaAtiva marks the shapes
            // whose page is the active one.
            int paginaAtiva = doc.ActivePage.Index;
            if (escopo == EscopoDoRastreio.Selecao)
            {
                ShapeRange selecao = doc.SelectionRange;
                // An empty selection adds a warning and returns an empty list instead of falling
                // back to the page.
                if (selecao.Count == 0)
                {
                    avisos.Add("Nada selecionado no Corel - escolha \"Página ativa\" ou selecione as peças.");
                    return saida;
                }
                for (int k = 1; k <= selecao.Count; k++) AdicionarFolhas(selecao[k], paginaAtiva, true, saida);
                return saida;
            }

            var paginas = new List<Page>();
            if (escopo == EscopoDoRastreio.Documento)
            {
                foreach (Page p in doc.Pages) paginas.Add(p);
            }
            else paginas.Add(doc.ActivePage);

            foreach (Page p in paginas)
            {
                foreach (Layer camada in p.Layers)
                {
                    if (camada.IsSpecialLayer) continue;
                    foreach (Shape s in camada.Shapes) AdicionarFolhas(s, p.Index, p.Index == paginaAtiva, saida);
                }
            }
            return saida;
        }

        private static void AdicionarFolhas(Shape s, int pagina, bool ativa, List<FormaNoEscopo> saida)
        {
            // Groups are flattened into their leaves, and only shape types in TiposGeometricos are
            // kept.
            if (s.Type == cdrShapeType.cdrGroupShape)
            {
                foreach (Shape filho in s.Shapes) AdicionarFolhas(filho, pagina, ativa, saida);
                return;
            }
            if (!TiposGeometricos.Contains(s.Type)) return;
            string camada = null;
            // The layer name is read defensively and is null if the call fails.
            try { camada = s.Layer?.Name; } catch (Exception) { camada = null; }
            saida.Add(new FormaNoEscopo { Forma = s, Pagina = pagina, PaginaAtiva = ativa, Camada = camada });
        }

        /// <summary>Lê uma forma do desenho e monta o registro da lista. O nome da
        /// convenção, se houver, dá elemento e peça; senão a peça vem dos grupos em
        /// que a forma está (só na página ativa). 'fichas' guarda as fichas já lidas
        /// para Classe e Sentido.</summary>
        private ElementoRastreado LerElemento(Document doc, FormaNoEscopo f, List<string> elementos, List<string> tipos,
                                              Dictionary<string, FichaDaPeca> fichas, Dictionary<string, string> pecaDoGrupo)
        {
            Shape s = f.Forma;
            // Outlines, tags, the "TagNomeGbos_" prefix and direction markers are returned as
            // null, so they never appear in the list.
            string nome = s.Name ?? "";
            // Contornos, tags e sentidos não são elementos.
            if (nome.StartsWith(PrefixoContorno) || nome.StartsWith(PrefixoTag)
                    || nome.StartsWith("TagNomeGbos_") || nome.StartsWith(PrefixoSentido)) return null;

            var item = new ElementoRastreado
            {
                IdDaForma = s.StaticID,
                Pagina = f.Pagina,
                Nome = nome.Length > 0 ? nome : null,
                Camada = f.Camada,
                Medida = Medir(s)
            };

            string elemento, tipoPeca, modelo;
            int numero;
            // With a convention name, NomePeca is rebuilt from its parts. Example: type "T", model
            // "M" and number 3 give "T_M_3".
            if (nome.Length > 0 && TentarParsearNome(nome, elementos, tipos, out elemento, out tipoPeca, out modelo, out numero))
            {
                item.Elemento = elemento;
                item.TipoPeca = tipoPeca;
                item.Modelo = modelo;
                item.Numeracao = numero;
                item.NomePeca = tipoPeca + "_" + modelo + "_" + numero;
            }
            else
            {
                // Without a convention name, the piece comes from the enclosing groups, and only
                // on the active page. Elemento stays null, which is what NomearNaPecaQueContem and
                // the filter in AplicarNosRastreados check.
                item.NomePeca = f.PaginaAtiva ? PecaDosGrupos(doc, s, elementos, tipos, pecaDoGrupo) : null;
                if (item.NomePeca != null && TentarSepararNomePeca(item.NomePeca, tipos, out tipoPeca, out numero))
                {
                    item.TipoPeca = tipoPeca;
                    item.Numeracao = numero;
                    item.Modelo = ModeloDoNomeDaPeca(item.NomePeca, tipoPeca);
                }
            }

            // Class and direction are filled only on the active page, using the caller's fichas
            // cache. Class is read only for named shapes. Rotacao.Modo "Livre" maps to "Livre",
            // "SegueOSentido" maps to "Segue o sentido", and any other or missing mode maps to
            // null.
            if (item.NomePeca != null && f.PaginaAtiva)
            {
                FichaDaPeca ficha = FichaEmCache(doc, item.NomePeca, fichas);
                if (ficha != null)
                {
                    item.Classe = nome.Length > 0 ? ficha.ClasseDe(nome) : null;
                    string modo = ficha.Rotacao?.Modo;
                    item.Sentido = modo == "Livre" ? "Livre"
                                 : modo == "SegueOSentido" ? "Segue o sentido" : null;
                }
            }
            return item;
        }

        /// <summary>Sobe pelos grupos em que a forma está até achar um que dê nome de
        /// peça; o resultado de cada grupo fica no cache.</summary>
        private string PecaDosGrupos(Document doc, Shape s, List<string> elementos, List<string> tipos, Dictionary<string, string> cache)
        {
            // The walk starts at the immediate parent and moves upward, and the nearest group that
            // resolves to a piece wins. Each group's result is cached by its StaticID text, null
            // included, so a group that names no piece is not resolved again. A failure reading
            // ParentGroup ends the walk.
            Shape cursor = null;
            try { cursor = s.ParentGroup; } catch (Exception) { cursor = null; }
            while (cursor != null)
            {
                string chave = cursor.StaticID.ToString();
                string grupoOuPeca;
                if (!cache.TryGetValue(chave, out grupoOuPeca))
                {
                    grupoOuPeca = ResolverNomePecaDaForma(doc, cursor, elementos, tipos);
                    cache[chave] = grupoOuPeca;
                }
                if (grupoOuPeca != null) return grupoOuPeca; // qualquer nível
                try { cursor = cursor.ParentGroup; } catch (Exception) { cursor = null; }
            }
            return null;
        }
    }
}
