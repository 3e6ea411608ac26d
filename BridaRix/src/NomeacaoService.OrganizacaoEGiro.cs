/*
 * Parses shape names of the form Elemento_TipoPeca_Modelo_NN and uses them to list contours,
 * rebuild each piece's layer, Tag and hierarchy, and write either a material direction arrow or
 * free rotation into pieces picked by a click or by the selection. TentarParsearNome underlies
 * every name-based step, and ColetarEscopo decides whether the selection or the whole active page
 * is scanned. Entry points that handle coordinates switch the document unit to millimetres and
 * restore the previous unit in a finally block. Each batch of edits runs inside one command group,
 * so it undoes as a single step. A failure on one piece goes into the report and the loop moves on
 * to the next piece.
 */
using Corel.Interop.VGCore;
using BridaRix.Application;
using BridaRix.Application.Interfaces;
using BridaRix.Domain;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BridaRix
{
    /// <summary>
    /// Renomeação de peças, reconstrução da organização dos objetos e sentido do material.
    ///
    /// Convenções de nome:
    ///   {Elemento}_{TipoPeca}_{Modelo}_{NN}       (Contorno, Costas, Polainas, Lining…)
    ///   Tag_{TipoPeca}_{Modelo}_{NN}              a Tag com a ficha da peça
    ///   Sentido_{TipoPeca}_{Modelo}_{NN}          a seta de sentido
    ///   Contorno_{TipoPeca}_{Modelo}_{NN}         o contorno da peça
    /// </summary>
    public partial class NomeacaoService : INomeacaoService
    {
        // ----- camada da peça ---------------------------------------------------------------
        // Cada TipoPecaConfig pode declarar em qual camada a peça vai.

        private void MoverParaCamadaDaPeca(global::Corel.Interop.VGCore.Document doc,
                                           global::Corel.Interop.VGCore.Shape forma, string tipoPeca)
        {
            // Configuration is read again on every call. A type with no entry or an empty Camada
            // leaves the shape on its current layer.
            var config = _configuracoes.Obter();
            // The match on the type name is exact and case-sensitive. When several entries share a
            // name, the first one wins. A null TiposPeca list gives a null cfgTipo and an early
            // return.
            var cfgTipo = config.TiposPeca?.FirstOrDefault(t => t.Nome == tipoPeca);
            if (cfgTipo == null || string.IsNullOrEmpty(cfgTipo.Camada)) return;

            // Exceptions from creating the layer or moving the shape are swallowed, so
            // ReconstruirOrganizacao goes on with the next shape.
            try
            {
                var camada = GarantirCamada(doc, cfgTipo.Camada);
                forma.MoveToLayer(camada);
            }
            catch { }
        }

        /// <summary>
        /// Only the active page is searched. Repeated calls with the same name reuse the layer
        /// created by the first call instead of adding another one.
        /// </summary>
        private global::Corel.Interop.VGCore.Layer GarantirCamada(global::Corel.Interop.VGCore.Document doc, string nomeCamada)
        {
            // Layer names are compared ordinally and case-sensitively. The first layer that
            // matches is returned.
            foreach (global::Corel.Interop.VGCore.Layer c in doc.ActivePage.Layers)
                if (c.Name == nomeCamada) return c;
            return doc.ActivePage.CreateLayer(nomeCamada);
        }

        // ----- escopo: seleção ou documento inteiro -----

        /// <summary>Formas da seleção (ou de todas as camadas da página, sem seleção), com os grupos abertos.</summary>
        private List<global::Corel.Interop.VGCore.Shape> ColetarEscopo(global::Corel.Interop.VGCore.Document doc)
        {
            var lista = new List<global::Corel.Interop.VGCore.Shape>();
            // The selection takes precedence: if anything is selected, only the selection is
            // scanned, and the rest of the page is ignored.
            global::Corel.Interop.VGCore.ShapeRange sel = doc.SelectionRange;
            if (sel.Count > 0)
            {
                // ShapeRange indexing is 1-based, which is why the loop runs from 1 to Count.
                for (int i = 1; i <= sel.Count; i++)
                {
                    global::Corel.Interop.VGCore.Shape f = sel[i];
                    // A group shape is not added itself. It is handed to CollectarFormasRecursivo
                    // together with the list.
                    if (f.Type == global::Corel.Interop.VGCore.cdrShapeType.cdrGroupShape)
                        CollectarFormasRecursivo(f, lista);
                    else
                        lista.Add(f);
                }
            }
            else
            {
                // With nothing selected, every layer of the active page is walked. Other pages are
                // never visited.
                foreach (global::Corel.Interop.VGCore.Layer camada in doc.ActivePage.Layers)
                    foreach (global::Corel.Interop.VGCore.Shape f in camada.Shapes)
                    {
                        if (f.Type == global::Corel.Interop.VGCore.cdrShapeType.cdrGroupShape)
                            CollectarFormasRecursivo(f, lista);
                        else
                            lista.Add(f);
                    }
            }
            // The list may be empty, for example on an empty page with no selection.
            return lista;
        }

        // ----- contornos numerados do documento -----

        public List<ContornoNumerado> ObterContornosNumerados()
        {
            // When no document is open, the result is an empty list, never null.
            var resultado = new List<ContornoNumerado>();
            if (!HasDoc()) return resultado;

            global::Corel.Interop.VGCore.Document doc = _corel.ActiveDocument;
            List<global::Corel.Interop.VGCore.Shape> todasFormas = ColetarEscopo(doc);
            ConfiguracoesDeNomeacaoModel config = _configuracoes.Obter();
            // Contours are found only if "Contorno" is in Elementos, because the parser accepts a
            // first part only from that list or from the two Tag prefixes. With no TiposPeca
            // configured, no name parses at all.
            List<string> elementos = config.Elementos ?? new List<string>();
            List<string> tiposConhecidos = (config.TiposPeca ?? new List<TipoPecaConfig>()).Select(t => t.Nome).ToList();

            foreach (global::Corel.Interop.VGCore.Shape forma in todasFormas)
            {
                if (!TentarParsearNome(forma.Name, elementos, tiposConhecidos, out string elem, out string tp, out string mod, out int num))
                    continue;
                // Tags, arrows and other elements of the same piece parse successfully but are
                // skipped here.
                if (elem != "Contorno") continue;
                // NomePeca is rebuilt from the parsed fields. For example,
                // "Contorno_Frente_A_B_38" with type "Frente" gives "Frente_A_B_38". A suffixed
                // name such as "Contorno_Frente_X_38_01" yields "Frente_X_38", so two shapes can
                // end up with the same NomePeca.
                resultado.Add(new ContornoNumerado {
                    Forma = forma,
                    NomePeca = $"{tp}_{mod}_{num}",
                    TipoPeca = tp,
                    Modelo = mod,
                    Numeracao = num,
                });
            }
            return resultado;
        }

        // ----- configuração da faixa de progressão -----

        /// <summary>
        /// Lê as faixas ativas da configuração, na ordem definida lá. Se a lista de ativas vier nula,
        /// cai pra "Completa".
        /// </summary>
        public List<FaixaDeProgressao> ObterFaixasDeProgressaoAtivas()
        {
            ConfiguracoesDeNomeacaoModel cfg = _configuracoes.Obter();
            // A null catalogue falls back to FaixaDeProgressao.Todas. The result keeps the
            // catalogue's order, not the order of the active-name list.
            List<FaixaDeProgressao> todas = cfg.FaixasDeProgressao ?? FaixaDeProgressao.Todas;
            // Only a null active list falls back to "Completa". An empty list yields no ranges.
            // Active names missing from the catalogue are ignored, and duplicates have no effect.
            List<string> ativas = cfg.FaixasDeProgressaoAtivas ?? new List<string> { "Completa" };
            var ativasSet = new HashSet<string>(ativas);
            return todas.Where(f => ativasSet.Contains(f.Nome)).ToList();
        }

        /// <summary>
        /// Groups every parsed shape by piece key. For each piece that has exactly one contour, it
        /// moves the shapes to the type's layer, rewrites the Tag sheet and rebuilds the hierarchy.
        /// The result reports reconstructed pieces, problem pieces and unrecognised shape names.
        /// </summary>
        public ResultadoReconstrucao ReconstruirOrganizacao()
        {
            var resultado = new ResultadoReconstrucao();
            if (!HasDoc()) return resultado;

            global::Corel.Interop.VGCore.Document doc = _corel.ActiveDocument;
            List<global::Corel.Interop.VGCore.Shape> todasFormas = ColetarEscopo(doc);
            ConfiguracoesDeNomeacaoModel config = _configuracoes.Obter();
            List<string> elementos = config.Elementos ?? new List<string>();
            List<string> tiposConhecidos = (config.TiposPeca ?? new List<TipoPecaConfig>()).Select(t => t.Nome).ToList();

            var porPeca = new Dictionary<string, List<FormaParsada>>();
            foreach (global::Corel.Interop.VGCore.Shape forma in todasFormas)
            {
                if (!TentarParsearNome(forma.Name, elementos, tiposConhecidos, out string elem, out string tp, out string mod, out int num))
                {
                    // Shapes that fail to parse are reported by name, or as "(sem nome)" when the
                    // name is null. They are never moved or regrouped.
                    resultado.FormasNaoReconhecidas.Add(forma.Name ?? "(sem nome)");
                    continue;
                }
                // The key leaves out the element and any trailing suffix. So
                // "Contorno_Frente_A_30", "Tag_Frente_A_30" and "Costas_Frente_A_30" all fall
                // under "Frente_A_30".
                string chave = $"{tp}_{mod}_{num}";
                if (!porPeca.ContainsKey(chave)) porPeca[chave] = new List<FormaParsada>();
                porPeca[chave].Add(new FormaParsada { Forma = forma, Elemento = elem, TipoPeca = tp });
            }

            // The whole reconstruction undoes as one step. The finally block closes the group even
            // if an exception escapes the loop.
            doc.BeginCommandGroup("Reconstruir Organização");
            try
            {
                foreach (var kv in porPeca)
                {
                    string nomePeca = kv.Key;
                    List<FormaParsada> formas = kv.Value;
                    // Exactly one contour is required. Pieces with none or several are reported
                    // and skipped before any of their shapes is moved.
                    int qtdContornos = formas.Count(f => f.Elemento == "Contorno");
                    if (qtdContornos == 0)
                    {
                        resultado.PecasComProblema.Add(nomePeca + ": sem Contorno - não reconstruída");
                        continue;
                    }
                    if (qtdContornos > 1)
                    {
                        resultado.PecasComProblema.Add(nomePeca + ": mais de um Contorno encontrado - não reconstruída");
                        continue;
                    }

                    // TipoPeca is part of the grouping key, so every entry in the group carries
                    // the same value and the first one stands for all.
                    string tipoPeca = formas[0].TipoPeca;
                    // Cada elemento vai para a camada da peça.
                    foreach (FormaParsada fp in formas)
                        MoverParaCamadaDaPeca(doc, fp.Forma, tipoPeca);

                    // LimparFichaDaPeca may replace the Tag entry in this same list with a newly
                    // created shape. It therefore has to run before ReconstruirHierarquia, which
                    // then sees the new Tag instead of the deleted one.
                    List<global::Corel.Interop.VGCore.Shape> rede = formas.Select(fp => fp.Forma).ToList();
                    LimparFichaDaPeca(doc, rede, nomePeca);
                    global::Corel.Interop.VGCore.Shape contornoRaiz = ReconstruirHierarquia(doc, rede, nomePeca);
                    // The root returned by ReconstruirHierarquia is also moved to the piece's
                    // layer. A null root skips only this move.
                    if (contornoRaiz != null)
                        MoverParaCamadaDaPeca(doc, contornoRaiz, tipoPeca);
                    // The count goes up once the contour check has passed, whatever happened in
                    // the Tag and hierarchy steps.
                    resultado.PecasReconstruidas++;
                }
            }
            finally
            {
                doc.EndCommandGroup();
            }
            return resultado;
        }

        // ----- ficha da peça: ler, limpar, regravar -----

        /// <summary>
        /// Regrava a ficha da peça a partir do que estiver desenhado na rede dela: tira as
        /// referências de elementos que já não existem. A Tag nova é posta no centro calculado a
        /// partir da Tag antiga e do "Contorno_..." da peça.
        /// </summary>
        private void LimparFichaDaPeca(global::Corel.Interop.VGCore.Document doc,
                                       List<global::Corel.Interop.VGCore.Shape> formas, string nomePeca)
        {
            try
            {
                // The Tag is found by the exact name PrefixoTag plus the piece name. If there is
                // no such shape, the piece's sheet is left as it is.
                int iTag = formas.FindIndex(f => f.Name == PrefixoTag + nomePeca);
                if (iTag < 0) return;
                global::Corel.Interop.VGCore.Shape tagAntiga = formas[iTag];

                // If the sheet cannot be read, the old Tag stays untouched. The error text is not
                // used here.
                FichaDaPeca ficha = LerFicha(tagAntiga, nomePeca, out string erro);
                if (ficha == null) return;

                // ManterSomente receives the names of every shape in the piece, and its return
                // value is taken as whether the sheet changed.
                bool mudou = ficha.ManterSomente(formas.Select(f => f.Name));

                // Nada mudou e a Tag já é de parágrafo: não há o que regravar.
                if (!mudou && EhTagDeParagrafo(tagAntiga)) return;

                // The lookup uses the exact name, so a contour whose name has a trailing suffix is
                // not found here. In that case contorno is null, and it is passed to
                // CentroDaNovaTag as is.
                global::Corel.Interop.VGCore.Shape contorno = formas.FirstOrDefault(f => f.Name == PrefixoContorno + nomePeca);
                CentroDaNovaTag(doc, nomePeca, tagAntiga, contorno, out double tcx, out double tcy);

                // The old Tag is deleted before the new one is created. If the delete fails, that
                // is ignored and creation still goes ahead.
                try { tagAntiga.Delete(); } catch { }

                // Writing back into the list replaces the deleted Tag in the caller's rede list.
                formas[iTag] = CriarTagComFicha(doc, nomePeca, ficha, tcx, tcy);
                // The shared _avisoDaTag field is cleared right after the Tag is created.
                _avisoDaTag = null;
            }
            catch { }
        }

        // ----- parser do nome -----

        /// <summary>Quebra um nome no formato Elemento_TipoPeca_Modelo_NN nos seus campos.</summary>
        private bool TentarParsearNome(string nome, List<string> elementosConhecidos, List<string> tiposPecaConhecidos,
                                       out string elemento, out string tipoPeca, out string modelo, out int numeracao)
        {
            // The out values are set first, so every false return leaves them as null or 0.
            elemento = null; tipoPeca = null; modelo = null; numeracao = 0;
            if (string.IsNullOrEmpty(nome)) return false;

            string[] partes = nome.Split('_');
            // At least four underscore-separated parts are required. For example, "Tag_Frente_38"
            // has only three and fails.
            if (partes.Length < 4) return false;

            int idxUltimaParte;
            // Se a ultima parte e um numero entre 22 e 44, ela e a numeracao. Senao, com a
            // penultima nessa faixa e a ultima numerica, a ultima e um sufixo (Contorno_A_B_44_01).
            if (int.TryParse(partes[partes.Length - 1], out int ultimaParte)
                && ultimaParte >= 22 && ultimaParte <= 44)
            {
                // Example: in "Contorno_Frente_A_30" the last part, 30, is within 22 to 44. So
                // numeracao is 30 and the middle part ends before index 3. A name ending in 50
                // fails unless it matches the suffix case.
                numeracao = ultimaParte;
                idxUltimaParte = partes.Length - 1;
            }
            else if (partes.Length >= 5
                     && int.TryParse(partes[partes.Length - 2], out int penultima)
                     && penultima >= 22 && penultima <= 44
                     && int.TryParse(partes[partes.Length - 1], out int ultima))
            {
                // Example: "Contorno_Frente_A_44_01" has a last part of 1, which is out of range,
                // and a penultimate part of 44, which is in range. So numeracao is 44 and the "01"
                // suffix is dropped. This case needs at least five parts.
                numeracao = penultima;
                idxUltimaParte = partes.Length - 2;
            }
            else
                return false;

            // The first part must be "Tag", ElementoTagNomeGbos or one of the configured elements.
            // All three checks are case-sensitive.
            string primeiraParte = partes[0];
            if (primeiraParte != "Tag" && primeiraParte != ElementoTagNomeGbos
                && !elementosConhecidos.Contains(primeiraParte)) return false;
            elemento = primeiraParte;

            // Meio = "{TipoPeca}_{Modelo}". Procura o TipoPeca mais longo que casar no comeco.
            if (idxUltimaParte <= 1) return false;
            // Joins the parts between the element and the number. For example,
            // ["Contorno","Frente","Manga","A","30"] gives "Frente_Manga_A".
            string meio = string.Join("_", partes, 1, idxUltimaParte - 1);

            // The longest matching type wins. If both "Frente" and "Frente_Manga" match
            // "Frente_Manga_A", the type is "Frente_Manga" and the model is "A". The "_" check
            // means only whole segments can match, so "Frent" never matches.
            string melhorTipo = null;
            foreach (string tc in tiposPecaConhecidos)
            {
                if (meio == tc || meio.StartsWith(tc + "_"))
                {
                    if (melhorTipo == null || tc.Length > melhorTipo.Length)
                        melhorTipo = tc;
                }
            }
            if (melhorTipo == null) return false;

            tipoPeca = melhorTipo;
            // A middle part equal to the type leaves the model empty, and the name is rejected, so
            // a model is always required.
            modelo = meio == melhorTipo ? "" : meio.Substring(melhorTipo.Length + 1);
            if (string.IsNullOrEmpty(modelo)) return false;
            return true;
        }

        // ----- sentido do material -----

        /// <summary>
        /// Espera um único clique na página, retorna a posição em mm. Devolve false se o usuário
        /// apertou Esc.
        /// </summary>
        public bool LerCliqueNaPagina(out double xMm, out double yMm)
        {
            xMm = 0; yMm = 0;
            if (!HasDoc()) return false;

            global::Corel.Interop.VGCore.Document doc = _corel.ActiveDocument;
            // The unit is switched so that GetUserClick returns millimetres. The finally block
            // restores the previous unit even if an exception is thrown.
            global::Corel.Interop.VGCore.cdrUnit unidadeAntiga = doc.Unit;
            doc.Unit = global::Corel.Interop.VGCore.cdrUnit.cdrMillimeter;
            try
            {
                while (true)
                {
                    int r = doc.GetUserClick(out xMm, out yMm, out int _, 60, false,
                        global::Corel.Interop.VGCore.cdrCursorShape.cdrCursorPickOvertarget);
                    // Any other result code starts another wait. The method therefore ends only on
                    // a click, on Esc, or on an exception.
                    switch (r)
                    {
                        case 0: return true;   // clique na página
                        case 1: return false;  // Esc
                        // outro valor: tenta de novo.
                    }
                }
            }
            finally
            {
                doc.Unit = unidadeAntiga;
            }
        }

        /// <summary>
        /// Coloca o sentido na peça do clique (e, se pedido, nas outras numerações dela).
        /// </summary>
        public ResultadoNomeacao ColocarSentidoNoPonto(double xMm, double yMm, double anguloGraus,
                                                       bool todasAsNumeracoes, bool podeInverter,
                                                       double? folgaGraus = null, double? passoGraus = null)
        {
            if (!HasDoc()) return ResultadoNomeacao.Erro("Nenhum documento aberto.");

            global::Corel.Interop.VGCore.Document doc = _corel.ActiveDocument;
            global::Corel.Interop.VGCore.cdrUnit unidadeAntiga = doc.Unit;
            // The contours and the click point are compared in millimetres. The old unit comes
            // back in the finally block, on every return path.
            doc.Unit = global::Corel.Interop.VGCore.cdrUnit.cdrMillimeter;
            try
            {
                List<global::Corel.Interop.VGCore.Shape> contornos = ContornosDaPagina(doc);
                global::Corel.Interop.VGCore.Shape alvo = ContornoNoPonto(contornos, xMm, yMm);
                if (alvo == null)
                    return ResultadoNomeacao.Erro("Nenhuma peça nesse ponto. Clique dentro do contorno de uma peça já nomeada (Contorno_...).");

                // The piece name is the contour name with PrefixoContorno removed. For example,
                // "Contorno_Frente_A_30" becomes "Frente_A_30" if the prefix is "Contorno_".
                string pecaClicada = alvo.Name.Substring(PrefixoContorno.Length);
                // u and v are the click's position relative to the contour. They go to every
                // target piece, but the clicked-piece flag is true only for this piece.
                PosicaoRelativa(alvo, xMm, yMm, out double u, out double v);
                return ColocarSentido(doc, contornos, new List<string> { pecaClicada },
                                      pecaClicada, u, v, anguloGraus, todasAsNumeracoes, podeInverter, folgaGraus, passoGraus);
            }
            catch (Exception ex)
            {
                // Any exception becomes an error result carrying its message, and the unit is
                // still restored.
                return ResultadoNomeacao.Erro("Não foi possível pôr o sentido: " + ex.Message);
            }
            finally
            {
                doc.Unit = unidadeAntiga;
            }
        }

        // ----- sentido em lote: várias peças pela seleção -----

        /// <summary>
        /// Coloca o sentido em várias peças de uma vez, lendo as peças da seleção. A seta vai no
        /// meio de cada uma.
        /// </summary>
        public ResultadoNomeacao ColocarSentidoNaSelecao(double anguloGraus, bool todasAsNumeracoes, bool podeInverter,
                                                         double? folgaGraus = null, double? passoGraus = null)
        {
            if (!HasDoc()) return ResultadoNomeacao.Erro("Nenhum documento aberto.");

            global::Corel.Interop.VGCore.Document doc = _corel.ActiveDocument;
            global::Corel.Interop.VGCore.ShapeRange selecao = doc.SelectionRange;
            // An empty selection is rejected before the unit is changed, so this error path never
            // touches the document.
            if (selecao.Count == 0)
                return ResultadoNomeacao.Erro("Selecione as peças (grupo, Contorno ou qualquer elemento nomeado).");

            global::Corel.Interop.VGCore.cdrUnit unidadeAntiga = doc.Unit;
            doc.Unit = global::Corel.Interop.VGCore.cdrUnit.cdrMillimeter;
            try
            {
                // Uses NomesDasPecasDaSelecao, so selecting a group, a contour or any named
                // element of a piece all lead to the same piece name.
                List<string> pecas = NomesDasPecasDaSelecao(doc, selecao);
                if (pecas.Count == 0)
                    return ResultadoNomeacao.Erro("Nenhuma peça reconhecida na seleção (a peça precisa ter o Contorno nomeado).");

                // A null pecaClicada means no piece gets the clicked flag. u and v of 0.5 put the
                // arrow at the relative middle of each piece.
                return ColocarSentido(doc, ContornosDaPagina(doc), pecas,
                                      null, 0.5, 0.5, anguloGraus, todasAsNumeracoes, podeInverter, folgaGraus, passoGraus);
            }
            catch (Exception ex)
            {
                return ResultadoNomeacao.Erro("Não foi possível pôr o sentido: " + ex.Message);
            }
            finally
            {
                doc.Unit = unidadeAntiga;
            }
        }

        // ----- giro livre (rotação do encaixe) -----

        /// <summary>
        /// Grava o giro livre na peça do clique. Giro livre e sentido se excluem: a seta de
        /// sentido da peça é retirada.
        /// </summary>
        public ResultadoNomeacao ColocarGiroLivreNoPonto(double xMm, double yMm, bool todasAsNumeracoes)
        {
            if (!HasDoc()) return ResultadoNomeacao.Erro("Nenhum documento aberto.");

            global::Corel.Interop.VGCore.Document doc = _corel.ActiveDocument;
            global::Corel.Interop.VGCore.cdrUnit unidadeAntiga = doc.Unit;
            doc.Unit = global::Corel.Interop.VGCore.cdrUnit.cdrMillimeter;
            try
            {
                List<global::Corel.Interop.VGCore.Shape> contornos = ContornosDaPagina(doc);
                global::Corel.Interop.VGCore.Shape alvo = ContornoNoPonto(contornos, xMm, yMm);
                if (alvo == null)
                    return ResultadoNomeacao.Erro("Nenhuma peça nesse ponto. Clique dentro do contorno de uma peça já nomeada (Contorno_...).");

                // The piece name comes from the contour name minus PrefixoContorno, as in the
                // direction gesture. No relative position is needed for free rotation.
                return ColocarGiroLivre(doc, contornos,
                    new List<string> { alvo.Name.Substring(PrefixoContorno.Length) }, todasAsNumeracoes);
            }
            catch (Exception ex)
            {
                return ResultadoNomeacao.Erro("Não foi possível pôr o giro livre: " + ex.Message);
            }
            finally
            {
                doc.Unit = unidadeAntiga;
            }
        }

        /// <summary>
        /// Grava o giro livre nas peças da seleção.
        /// </summary>
        public ResultadoNomeacao ColocarGiroLivreNaSelecao(bool todasAsNumeracoes)
        {
            if (!HasDoc()) return ResultadoNomeacao.Erro("Nenhum documento aberto.");

            global::Corel.Interop.VGCore.Document doc = _corel.ActiveDocument;
            global::Corel.Interop.VGCore.ShapeRange selecao = doc.SelectionRange;
            // An empty selection is rejected before the unit is switched.
            if (selecao.Count == 0)
                return ResultadoNomeacao.Erro("Selecione as peças (grupo, Contorno ou qualquer elemento nomeado).");

            global::Corel.Interop.VGCore.cdrUnit unidadeAntiga = doc.Unit;
            doc.Unit = global::Corel.Interop.VGCore.cdrUnit.cdrMillimeter;
            try
            {
                List<string> pecas = NomesDasPecasDaSelecao(doc, selecao);
                if (pecas.Count == 0)
                    return ResultadoNomeacao.Erro("Nenhuma peça reconhecida na seleção (a peça precisa ter o Contorno nomeado).");

                return ColocarGiroLivre(doc, ContornosDaPagina(doc), pecas, todasAsNumeracoes);
            }
            catch (Exception ex)
            {
                return ResultadoNomeacao.Erro("Não foi possível pôr o giro livre: " + ex.Message);
            }
            finally
            {
                doc.Unit = unidadeAntiga;
            }
        }

        /// <summary>
        /// Núcleo comum dos gestos de giro livre. Para cada peça: apaga a seta de sentido, lê a
        /// ficha do Tag, marca a rotação como livre e regrava a ficha no lugar. Erro numa peça vai
        /// para o relatório e não impede as demais.
        /// </summary>
        private ResultadoNomeacao ColocarGiroLivre(global::Corel.Interop.VGCore.Document doc,
                                                   List<global::Corel.Interop.VGCore.Shape> contornos,
                                                   List<string> pecas, bool todasAsNumeracoes)
        {
            // Removes duplicates while keeping first-seen order. For example, pieces ["A_30"] with
            // other numberings "A_32" and "A_34" give ["A_30","A_32","A_34"]. A numbering reached
            // from two selected pieces appears only once.
            var alvos = new List<string>();
            foreach (string peca in pecas)
            {
                if (!alvos.Contains(peca)) alvos.Add(peca);
                if (todasAsNumeracoes)
                    foreach (string peca2 in OutrasNumeracoes(contornos, peca))
                        if (!alvos.Contains(peca2)) alvos.Add(peca2);
            }

            var gravadas = new List<string>();
            var problemas = new List<string>();
            int vetoresRetirados = 0;
            // All deletions and rewritten sheets in the batch undo as one step. The finally block
            // closes the group even if something unexpected escapes.
            doc.BeginCommandGroup("Giro livre");
            try
            {
                foreach (string np in alvos)
                {
                    try
                    {
                        // Every shape on the active page with the exact arrow name is found, of
                        // any type and inside groups, and each one is deleted. The counter counts
                        // deleted shapes, not pieces.
                        foreach (global::Corel.Interop.VGCore.Shape v in doc.ActivePage.FindShapes(
                            PrefixoSentido + np, global::Corel.Interop.VGCore.cdrShapeType.cdrNoShape, true))
                        {
                            // A failed delete is ignored and not counted.
                            try { v.Delete(); vetoresRetirados++; } catch { }
                        }

                        // Arrows are removed before the Tag is checked. A piece with no Tag or an
                        // unreadable sheet still loses its arrow, even though it is reported as a
                        // problem.
                        global::Corel.Interop.VGCore.Shape tag = AcharTagPorNome(doc, np);
                        if (tag == null)
                        {
                            problemas.Add(np + ": sem Tag - renomeie o Contorno para gravar o giro livre.");
                            continue;
                        }

                        FichaDaPeca ficha = LerFicha(tag, np, out string eLer);
                        if (ficha == null)
                        {
                            problemas.Add(np + ": ficha ilegível (" + eLer + ").");
                            continue;
                        }

                        // The rotation is replaced by a new object with only Modo set, so other
                        // settings of the previous rotation are not carried over.
                        ficha.Rotacao = new RotacaoNoEncaixe { Modo = "Livre" };
                        if (!RegravarFichaNoLugar(tag, ficha, out string eGrav))
                        {
                            problemas.Add(np + ": " + eGrav + ".");
                            continue;
                        }
                        gravadas.Add(np);
                    }
                    catch (Exception ex)
                    {
                        problemas.Add(np + ": " + ex.Message);
                    }
                }
            }
            finally
            {
                doc.EndCommandGroup();
            }

            // This is an error only when no piece was written. At most the first ten problems are
            // listed.
            if (gravadas.Count == 0)
                return ResultadoNomeacao.Erro("Nenhuma peça recebeu o giro livre.\n" +
                    string.Join("\n", problemas.Take(10)));

            // Example: six pieces give "Giro livre em 6 peças (a, b, c, d...)". One piece gives
            // its name alone.
            string msg = gravadas.Count == 1
                ? "Giro livre em " + gravadas[0] + "."
                : $"Giro livre em {gravadas.Count} peças " +
                  $"({string.Join(", ", gravadas.Take(4))}{(gravadas.Count > 4 ? "..." : "")}).";
            if (vetoresRetirados > 0)
                msg += $" Seta de sentido retirada de {vetoresRetirados} peça(s).";
            if (problemas.Count > 0)
                msg += "\n" + string.Join("\n", problemas.Take(10));
            return ResultadoNomeacao.Sucesso(msg);
        }

        /// <summary>
        /// Angulo da seta de sentido das pecas selecionadas (a primeira selecionada que tiver uma).
        /// Null se nada selecionado tem sentido ou se a seta nao tem comprimento.
        /// </summary>
        public double? AnguloDoSentidoNaSelecao()
        {
            try
            {
                if (!HasDoc()) return null;
                var doc = _corel.ActiveDocument;
                var sel = doc.SelectionRange;
                if (sel.Count == 0) return null;
                var pecas = NomesDasPecasDaSelecao(doc, sel);
                foreach (string np in pecas)
                {
                    // Pieces are tried in selection order, and only the first arrow found for a
                    // piece is read.
                    var v = doc.ActivePage.FindShapes(PrefixoSentido + np, cdrShapeType.cdrNoShape, true);
                    if (v.Count == 0) continue;
                    // The loop returns on the first subpath, so only that subpath's start-to-end
                    // direction counts.
                    var curva = v[1].Curve;
                    foreach (SubPath sp in curva.SubPaths)
                    {
                        // Example: a start at (0,0) and an end at (0,10) give atan2 of 90°. An end
                        // at (-5,0) gives 180°. Both results go through Normalizar.
                        double dx = sp.EndNode.PositionX - sp.StartNode.PositionX;
                        double dy = sp.EndNode.PositionY - sp.StartNode.PositionY;
                        if (Math.Abs(dx) < 1e-9 && Math.Abs(dy) < 1e-9) return null; // sentido morto
                        return Normalizar(Math.Atan2(dy, dx) * 180.0 / Math.PI);
                    }
                }
            }
            catch (Exception) { }
            // Also reached when no selected piece has an arrow, when the arrow has no subpaths, or
            // when an exception was caught above.
            return null;
        }

        /// <summary>
        /// Núcleo comum: junta as peças (e, se pedido, as outras numerações de cada uma) e coloca
        /// o sentido em cada uma dentro de um só grupo de desfazer. Erro numa peça vai para o
        /// relatório e não impede as demais.
        /// </summary>
        private ResultadoNomeacao ColocarSentido(global::Corel.Interop.VGCore.Document doc,
                                                 List<global::Corel.Interop.VGCore.Shape> contornos,
                                                 List<string> pecas, string pecaClicada,
                                                 double u, double v,
                                                 double anguloGraus, bool todasAsNumeracoes, bool podeInverter,
                                                 double? folgaGraus = null, double? passoGraus = null)
        {
            // The angle is normalised once, so every piece and the report message use the same
            // value.
            anguloGraus = Normalizar(anguloGraus);
            // Limita a folga e o passo a MaximoDeFolgaGraus; passo positivo nunca abaixo de 0,5°.
            if (folgaGraus.HasValue) folgaGraus = Math.Max(0.0, Math.Min(MaximoDeFolgaGraus, folgaGraus.Value));
            // Example: a step of 0.2 becomes 0.5, and a step of 0 or less becomes 0. A step above
            // MaximoDeFolgaGraus is capped at it. A negative slack becomes 0, and null values stay
            // null.
            if (passoGraus.HasValue) passoGraus = passoGraus.Value > 0
                ? Math.Max(0.5, Math.Min(MaximoDeFolgaGraus, passoGraus.Value)) : 0.0;
            ConfiguracoesDeNomeacaoModel cfg = _configuracoes.Obter();
            // The list of type names goes to ColocarSentidoNaPeca for each piece.
            List<string> tiposConhecidos = (cfg.TiposPeca ?? new List<TipoPecaConfig>()).Select(t => t.Nome).ToList();

            // Cada peça entra uma vez só na lista.
            var alvos = new List<string>();
            // Same deduplication as in the free-rotation path: order is kept, and each numbering
            // is added once.
            foreach (string peca in pecas)
            {
                if (!alvos.Contains(peca)) alvos.Add(peca);
                if (todasAsNumeracoes)
                    foreach (string peca2 in OutrasNumeracoes(contornos, peca))
                        if (!alvos.Contains(peca2)) alvos.Add(peca2);
            }

            var gravadas = new List<string>();
            var problemas = new List<string>();
            // Um grupo de desfazer para o lote; se uma peça falha, anota no relatório e segue.
            doc.BeginCommandGroup("Sentido do material");
            try
            {
                foreach (string np in alvos)
                {
                    try
                    {
                        // The clicked-piece flag is true only for pecaClicada, and never in the
                        // selection path where it is null. A returned warning still counts the
                        // piece as written, and the warning is listed among the problems.
                        string aviso = ColocarSentidoNaPeca(doc, np, np == pecaClicada, u, v,
                                                            anguloGraus, podeInverter, tiposConhecidos,
                                                            folgaGraus, passoGraus);
                        gravadas.Add(np);
                        if (aviso != null) problemas.Add(np + ": " + aviso);
                    }
                    catch (Exception ex2)
                    {
                        problemas.Add(np + ": " + ex2.Message);
                    }
                }
            }
            finally
            {
                doc.EndCommandGroup();
            }

            // This is an error only if every piece failed. At most ten problems are shown.
            if (gravadas.Count == 0)
                return ResultadoNomeacao.Erro("Nenhuma peça recebeu o sentido.\n" +
                    string.Join("\n", problemas.Take(10)));

            // The text uses pt-BR formatting with at most one decimal place. For example, 12.5
            // shows as "12,5°" and 90 as "90°".
            string angTxt = anguloGraus.ToString("0.#", System.Globalization.CultureInfo.GetCultureInfo("pt-BR")) + "°";
            // Slack is shown only when it is positive, and the step only when it is also positive.
            // For example, 90 with slack 5 and step 2.5 gives "90° (folga ±5°, passo 2,5°)".
            if (folgaGraus.HasValue && folgaGraus.Value > 0)
                angTxt += " (folga ±" + folgaGraus.Value.ToString("0.#", System.Globalization.CultureInfo.GetCultureInfo("pt-BR")) + "°"
                          + ((passoGraus.HasValue && passoGraus.Value > 0)
                             ? ", passo " + passoGraus.Value.ToString("0.#", System.Globalization.CultureInfo.GetCultureInfo("pt-BR")) + "°"
                             : "") + ")";
            // A single piece is named alone. For more, the count is shown with at most four names,
            // followed by "..." when there are more than four.
            string msg = gravadas.Count == 1
                ? $"Sentido a {angTxt} em {gravadas[0]}."
                : $"Sentido a {angTxt} em {gravadas.Count} peças " +
                  $"({string.Join(", ", gravadas.Take(4))}{(gravadas.Count > 4 ? "..." : "")}).";
            if (problemas.Count > 0)
                msg += "\n" + string.Join("\n", problemas.Take(10));
            // The result is a success even when some pieces failed, and their problems are
            // appended to the message.
            return ResultadoNomeacao.Sucesso(msg);
        }
    }
}
