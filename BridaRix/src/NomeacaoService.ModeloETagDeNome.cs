using Corel.Interop.VGCore;
using BridaRix;
using BridaRix.Application;
using BridaRix.Application.Interfaces;
using BridaRix.Domain;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Windows;

namespace BridaRix
{
    public partial class NomeacaoService : INomeacaoService
    {
        private ResultadoNomeacao AdicionarSubElemento(Document doc, List<Shape> novasFormas, string elemento,
            string nomePeca, string tipoPeca, int numeracao, string classe)
        {
            Shape pecaRoot = AcharPecaPorNome(doc, nomePeca);
            if (pecaRoot == null)
                return ResultadoNomeacao.Erro($"Nenhuma peça \"{nomePeca}\" encontrada. Nomeie o Contorno desta peça primeiro.");

            List<Shape> membrosAntigos;
            if (pecaRoot.Type == cdrShapeType.cdrGroupShape)
                membrosAntigos = DesagruparEColetarFolhas(pecaRoot);
            else
                membrosAntigos = new List<Shape> { pecaRoot };

            // A new shape may have been picked from inside the piece's own group, so it is dropped
            // from the old members to avoid counting or regrouping it twice.
            HashSet<int> idsDasNovas = new HashSet<int>(novasFormas.Select(f => f.StaticID));
            membrosAntigos.RemoveAll(m => idsDasNovas.Contains(m.StaticID));

            // Only shapes already named for this element and piece count here. For example, 2
            // existing "PIC" shapes plus 1 new give a total of 3, and the new one is named
            // "PIC_{nomePeca}_3".
            int existentes = membrosAntigos.Count(m => ExtrairElementoConhecendoSufixo(m.Name, nomePeca) == elemento);
            int totalMesmoElemento = existentes + novasFormas.Count;
            int maiorIndice = membrosAntigos
                .Where(m => ExtrairElementoConhecendoSufixo(m.Name, nomePeca) == elemento)
                .Select(m => m.Name.EndsWith("_" + nomePeca) ? 1 : int.Parse(m.Name.Substring(m.Name.LastIndexOf('_') + 1)))
                .DefaultIfEmpty(0)
                .Max();

            for (int i = 0; i < novasFormas.Count; i++)
            {
                Shape nova = novasFormas[i];
                string nomeForma;
                // The unnumbered name is used only when the element ends up with a single instance
                // in the whole piece.
                if (totalMesmoElemento == 1)
                    nomeForma = $"{elemento}_{nomePeca}";
                else
                    nomeForma = $"{elemento}_{nomePeca}_{maiorIndice + i + 1}";

                nova.Name = nomeForma;
                // Antes de reagrupar, pra Ungroup posterior preservar essa posição.
                MoverParaCamadaDaPeca(doc, nova, tipoPeca);
            }

            // This must run before the member list is copied for rebuilding, because it swaps the
            // old Tag in membrosAntigos for the newly created one.
            string aviso = AtualizarClassesNaFicha(doc, membrosAntigos, nomePeca, novasFormas, classe);

            List<Shape> paraReconstruir = new List<Shape>(membrosAntigos);
            paraReconstruir.AddRange(novasFormas);
            Shape novaPeca = ReconstruirHierarquia(doc, paraReconstruir, nomePeca);
            if (novaPeca != null)
                MoverParaCamadaDaPeca(doc, novaPeca, tipoPeca);

            string sufixoClasse = "";
            if (!string.IsNullOrWhiteSpace(classe))
                sufixoClasse = "\nClasse: " + classe;

            string mensagem = novasFormas.Count == 1
                ? $"\"{elemento}\" adicionado à peça \"{nomePeca}\"." + sufixoClasse
                : $"{novasFormas.Count} instâncias de \"{elemento}\" adicionadas à peça \"{nomePeca}\"." + sufixoClasse;
            if (aviso != null) mensagem += "\n\n" + aviso;
            return ResultadoNomeacao.Sucesso(ComAvisoDaTag(mensagem));
        }

        /// <summary>
        /// Registra a Classe dada para o(s) sub-elemento(s) novo(s) da peça na ficha da Tag da
        /// peça e reescreve a Tag com a ficha completa. A ficha fica só com os membros atuais
        /// da peça - vide FichaDaPeca.ManterSomente. Devolve um aviso quando a Classe não pôde
        /// ser gravada, ou null.
        /// </summary>
        private string AtualizarClassesNaFicha(Document doc, List<Shape> membros, string nomePeca,
            List<Shape> novasFormas, string classe)
        {
            string nomeTag = PrefixoTag + nomePeca;
            int iTag = membros.FindIndex(m => m.Name == nomeTag);
            // Returning a warning rather than an error lets the naming itself still succeed.
            if (iTag < 0) return "Aviso: a peça não tem Tag - a classe não foi gravada (renomeie o Contorno para recriar a Tag).";

            Shape antigaTag = membros[iTag];
            string aviso;
            FichaDaPeca ficha = LerFicha(antigaTag, nomePeca, out aviso);
            if (ficha == null) return "Aviso: não foi possível ler a ficha da peça - a classe não foi gravada. " + aviso;

            foreach (Shape f in novasFormas)
                ficha.DefinirClasse(f.Name, classe);
            // The record keeps only names of current members, old and new, so entries for shapes
            // no longer in the piece are dropped.
            ficha.ManterSomente(membros.Select(m => m.Name).Concat(novasFormas.Select(f => f.Name)));

            Shape contornoDeLocalizar = membros.FirstOrDefault(m => m.Name == PrefixoContorno + nomePeca);
            double cx, cy;
            // The centre is read before the old Tag is deleted, because it may come from that
            // Tag's position.
            CentroDaNovaTag(doc, nomePeca, antigaTag, contornoDeLocalizar, out cx, out cy);
            try { antigaTag.Delete(); } catch { }

            // The new Tag replaces the old one in the caller's list, so the piece regroup that
            // follows includes it.
            membros[iTag] = CriarTagComFicha(doc, nomePeca, ficha, cx, cy);
            return null;
        }

        /// <summary>
        /// Faz as peças do Modelo dado trocarem o nome ("{TipoPeca}_{modelo}_{numeração}")
        /// pelo novo modelo, sem refazer o corte. A ficha anda junto: os nomes dos elementos
        /// registrados nela passam a levar o novo nome da peça.
        /// </summary>
        public ResultadoNomeacao TrocarModeloDasPecas(string modeloAtual, string novoModelo)
        {
            if (!HasDoc()) return ResultadoNomeacao.Erro("Nenhum documento aberto.");
            // A null entry is treated as empty and rejected below.
            modeloAtual = (modeloAtual ?? "").Trim();
            novoModelo = (novoModelo ?? "").Trim();
            if (modeloAtual.Length == 0 || novoModelo.Length == 0)
                return ResultadoNomeacao.Erro("Informe o modelo atual e o novo.");
            // Only the new model is checked, because "_" separates the parts of a piece name and a
            // model containing it could not be split back out.
            if (novoModelo.Contains("_"))
                return ResultadoNomeacao.Erro("O Modelo não pode conter \"_\" (sublinhado) - é o separador do nome da peça.");
            // The comparison is ordinal, so a change of letter case alone counts as a new model.
            if (string.Equals(modeloAtual, novoModelo, StringComparison.Ordinal))
                return ResultadoNomeacao.Erro("O modelo novo é igual ao atual.");

            Document doc = _corel.ActiveDocument;

            // Uma linha por peça, quando a mesma aparece duas vezes na seleção (grupo + filho).
            List<ContornoNumerado> pecas = ObterContornosNumerados()
                .Where(c => string.Equals(c.Modelo, modeloAtual, StringComparison.Ordinal))
                .GroupBy(c => c.NomePeca, StringComparer.Ordinal)
                .Select(g => g.First())
                .ToList();

            if (pecas.Count == 0)
                return ResultadoNomeacao.Erro($"Nenhuma peça do modelo \"{modeloAtual}\" na seleção (ou na página, sem seleção).");

            var renomeadas = new List<string>();
            var problemas = new List<string>();

            // All renames form one undo step. The finally block closes the group even if an
            // exception escapes the loop.
            doc.BeginCommandGroup("Trocar o modelo das peças");
            try
            {
                foreach (ContornoNumerado peca in pecas)
                {
                    string nomeAntigo = peca.NomePeca;
                    string nomeNovo = $"{peca.TipoPeca}_{novoModelo}_{peca.Numeracao}";

                    Shape tag = AcharTagPorNome(doc, nomeAntigo);
                    string aviso;
                    // The record is read under the old piece name, before renaming changes the
                    // names it refers to.
                    FichaDaPeca ficha = tag != null ? LerFicha(tag, nomeAntigo, out aviso) : null;

                    string erro;
                    List<KeyValuePair<Shape, string>> antigosNomes = RenomearPeca(doc, nomeAntigo, nomeNovo, tag, out erro);
                    // A null result means this piece was not renamed, so nothing is rolled back
                    // and the loop moves on.
                    if (antigosNomes == null) { problemas.Add(nomeAntigo + ": " + erro); continue; }

                    if (tag != null && ficha != null)
                    {
                        ficha.RenomearElementos(n => TrocarNomeDaPeca(n, nomeAntigo, nomeNovo));
                        // If the record cannot be rewritten, the piece's old names are restored so
                        // the shape names and the record's entries stay matched.
                        if (!RegravarFichaNoLugar(tag, ficha, out erro))
                        {
                            // Não gravou a ficha: desfaz a renomeação desta peça.
                            foreach (KeyValuePair<Shape, string> p in antigosNomes)
                                try { p.Key.Name = p.Value; } catch { }
                            problemas.Add(nomeAntigo + ": " + erro);
                            continue;
                        }
                    }

                    // The name label text carries the model, so it is rebuilt under the new piece
                    // name.
                    AtualizarTagDeNome(doc, nomeNovo, peca.TipoPeca);
                    renomeadas.Add(nomeNovo);
                }
            }
            finally { doc.EndCommandGroup(); }

            var msg = new System.Text.StringBuilder();
            msg.AppendLine($"{renomeadas.Count} peça(s) passaram de \"{modeloAtual}\" para \"{novoModelo}\".");
            if (problemas.Count > 0)
            {
                msg.AppendLine();
                msg.AppendLine($"Não renomeadas ({problemas.Count}):");
                // The list is capped at 15 lines. For example, 20 problems print 15 lines and then
                // "... e mais 5".
                foreach (string p in problemas.Take(15)) msg.AppendLine("  - " + p);
                if (problemas.Count > 15) msg.AppendLine($"  ... e mais {problemas.Count - 15}");
            }

            // The result is an error only when no piece was renamed at all. Partial success is
            // reported as success with the problem list.
            return renomeadas.Count > 0
                ? ResultadoNomeacao.Sucesso(msg.ToString().TrimEnd())
                : ResultadoNomeacao.Erro(msg.ToString().TrimEnd());
        }

        // ----------------------- Tag de nome da peça (GBOS) -----------------------

        /// <summary>
        /// Cria (ou refaz) uma tag de texto artístico (CMYK 0,100,0,0) com o nome da peça -
        /// texto montado pela regra configurada (vide TextoDaTagDeNome) -, centrada no Contorno_
        /// da peça, ou na posição da tag antiga quando já havia uma. A tag entra no grupo da peça.
        /// Sem lote, só o primeiro objeto da seleção é considerado.
        /// </summary>
        public ResultadoNomeacao CriarTagNomeGbos(bool emLote)
        {
            if (!HasDoc()) return ResultadoNomeacao.Erro("Nenhum documento aberto.");
            Document doc = _corel.ActiveDocument;
            ShapeRange sel = doc.SelectionRange;
            if (sel.Count == 0) return ResultadoNomeacao.Erro("Selecione a peça (grupo ou Contorno) antes de criar a tag de nome.");

            var cfg = _configuracoes.Obter();
            List<string> elementosConhecidos = cfg.Elementos ?? new List<string>();
            List<string> tiposPecaConhecidos = (cfg.TiposPeca ?? new List<TipoPecaConfig>()).Select(t => t.Nome).ToList();

            // Resolve, em ordem, o nome da peça de cada item da seleção (únicos).
            var nomesDasPecasSelecionadas = new List<string>();
            var objetosIgnorados = new List<string>();
            // ShapeRange indexing starts at 1. Without batch mode only sel[1] is examined.
            int totalSelecionados = emLote ? sel.Count : 1;
            for (int i = 1; i <= totalSelecionados; i++)
            {
                Shape s = sel[i];
                string nomePeca = ResolverNomePecaDaForma(doc, s, elementosConhecidos, tiposPecaConhecidos);
                if (nomePeca == null)
                {
                    objetosIgnorados.Add(s.Name ?? "(sem nome)");
                    continue;
                }
                // The same piece reached through both its group and its Contorno is handled once,
                // in first-seen order.
                if (!nomesDasPecasSelecionadas.Contains(nomePeca))
                    nomesDasPecasSelecionadas.Add(nomePeca);
            }

            if (nomesDasPecasSelecionadas.Count == 0)
                return ResultadoNomeacao.Erro("Nenhuma peça reconhecida na seleção. Selecione o grupo da peça ou o seu Contorno (a peça precisa já ter sido nomeada).");

            var criadas = new List<string>();
            var problemas = new List<string>();

            doc.BeginCommandGroup("Criar Tag de Nome (GBOS)");
            try
            {
                foreach (string nomePeca in nomesDasPecasSelecionadas)
                {
                    // Each piece has its own try block, so one failure is recorded and the others
                    // still run inside the same undo group.
                    try
                    {
                        string erro = CriarTagNomeGbosNaPeca(doc, nomePeca, elementosConhecidos, tiposPecaConhecidos);
                        if (erro == null)
                            criadas.Add(nomePeca);
                        else
                            problemas.Add($"{nomePeca}: {erro}");
                    }
                    catch (Exception ex)
                    {
                        problemas.Add($"{nomePeca}: {ex.Message}");
                    }
                }
            }
            finally { doc.EndCommandGroup(); }

            var msg = new System.Text.StringBuilder();
            msg.AppendLine($"Tags de nome criadas/atualizadas: {criadas.Count}");
            foreach (string c in criadas)
                msg.AppendLine("  • " + c);
            if (problemas.Count > 0)
            {
                msg.AppendLine();
                msg.AppendLine($"Com problema ({problemas.Count}):");
                foreach (string p in problemas)
                    msg.AppendLine("  • " + p);
            }
            if (objetosIgnorados.Count > 0)
            {
                msg.AppendLine();
                msg.AppendLine($"Objetos ignorados (não pertencem a uma peça nomeada): {objetosIgnorados.Count}");
            }

            return criadas.Count > 0
                ? ResultadoNomeacao.Sucesso(msg.ToString().TrimEnd())
                : ResultadoNomeacao.Erro(msg.ToString().TrimEnd());
        }

        /// <summary>Cria a tag de nome GBOS de UMA peça (pelo nome dela). Retorna null se deu certo, ou a mensagem de erro.</summary>
        private string CriarTagNomeGbosNaPeca(Document doc, string nomePeca, List<string> elementosConhecidos, List<string> tiposPecaConhecidos)
        {
            // The search is recursive over the active page only. If there are several matches, the
            // first is used.
            ShapeRange contornoRange = doc.ActivePage.FindShapes($"{PrefixoContorno}{nomePeca}", cdrShapeType.cdrNoShape, true);
            if (contornoRange.Count == 0) return "Contorno da peça não encontrado.";
            Shape contorno = contornoRange[1];

            if (!TentarSepararNomePeca(nomePeca, tiposPecaConhecidos, out string tipoPeca, out int numeracao))
                return "nome da peça fora do padrão (Tipo de Peça não cadastrado ou numeração inválida).";

            Shape pecaRoot = AcharPecaPorNome(doc, nomePeca);
            if (pecaRoot == null) return "peça não encontrada.";

            List<Shape> membros;
            if (pecaRoot.Type == cdrShapeType.cdrGroupShape)
                membros = DesagruparEColetarFolhas(pecaRoot);
            else
                membros = new List<Shape> { pecaRoot };

            // Remove tags de nome antigas nessa peça, reaproveitando a posição da tag antiga.
            string nomeTag = "TagNomeGbos_" + nomePeca;
            bool foiPosicionadaAntiga = false;
            double cx = 0, cy = 0;
            // ToList is needed because the loop removes items from membros. If several old labels
            // exist, the position of the last one read is used.
            foreach (Shape antiga in membros.Where(m => m.Name == nomeTag).ToList())
            {
                // The old position is reused only when it could actually be read.
                try { cx = antiga.CenterX; cy = antiga.CenterY; foiPosicionadaAntiga = true; } catch { }
                try { antiga.Delete(); } catch { }
                membros.Remove(antiga);
            }

            string textoConteudo = TextoDaTagDeNome(tipoPeca, numeracao, ModeloDoNomeDaPeca(nomePeca, tipoPeca));

            // Texto puro, na camada do Contorno da peça.
            IVGLayer camadaDaPeca = contorno.Layer ?? doc.ActiveLayer;
            // The text is created at the origin and then centred, either on the old label's spot
            // or on the Contorno.
            Shape tagTexto = camadaDaPeca.CreateArtisticText(0, 0, textoConteudo,
                cdrTextLanguage.cdrLanguageNone, cdrTextCharSet.cdrCharSetMixed, "Arial", TamanhoFonteTagNomeGbos,
                cdrTriState.cdrUndefined, cdrTriState.cdrUndefined, cdrFontLine.cdrMixedFontLine, cdrAlignment.cdrMixedAlignment);
            tagTexto.Name = nomeTag;
            try { tagTexto.Fill.ApplyUniformFill(_corelAutomation.StringToCMYKColor(CorTagNomeGbosCmyk)); } catch { }
            try { tagTexto.Outline.SetNoOutline(); } catch { }

            try
            {
                tagTexto.CenterX = foiPosicionadaAntiga ? cx : contorno.CenterX;
                tagTexto.CenterY = foiPosicionadaAntiga ? cy : contorno.CenterY;
            }
            catch { }

            // The label is moved to the piece layer before regrouping, so a later Ungroup keeps it
            // on that layer.
            MoverParaCamadaDaPeca(doc, tagTexto, tipoPeca);
            membros.Add(tagTexto);

            Shape novaPeca = ReconstruirHierarquia(doc, membros, nomePeca);
            if (novaPeca != null)
                MoverParaCamadaDaPeca(doc, novaPeca, tipoPeca);

            return null;
        }

        /// <summary>
        /// O texto da tag de nome da peça, montado pela regra configurada (RegraDaTagDeNome);
        /// sem regra configurada, vale a regra padrão.
        /// </summary>
        private string TextoDaTagDeNome(string tipoPeca, int numeracao, string modelo)
        {
            var regra = _configuracoes.Obter().RegraDaTagDeNome ?? new RegraDaTagDeNome();
            return regra.Montar(tipoPeca, numeracao, modelo);
        }

        /// <summary>
        /// O modelo carregado pelo nome da peça "{TipoPeca}_{modelo}_{k}" -
        /// null quando o nome não segue o padrão.
        /// </summary>
        private static string ModeloDoNomeDaPeca(string nomePeca, string tipoPeca)
        {
            // For example, "PEA_CR_1" with type "PEA" starts the model at index 4 and ends it at
            // the last "_" (index 6), giving "CR". A model containing "_" comes back whole.
            if (string.IsNullOrEmpty(nomePeca) || string.IsNullOrEmpty(tipoPeca) || !nomePeca.StartsWith(tipoPeca + "_"))
                return null;
            int ultSublinhado = nomePeca.LastIndexOf('_');
            int inicioModelo = tipoPeca.Length + 1; // depois do "Tipo_"
            // "PEA_1" gives a last "_" at 3, which is not past 4, so the result is null.
            if (ultSublinhado <= inicioModelo) return null; // "Tipo_k", sem modelo no meio
            return nomePeca.Substring(inicioModelo, ultSublinhado - inicioModelo);
        }

        /// <summary>
        /// Tenta separar um nome de peça "{TipoPeca}_{modelo...}_{numeração}" conhecendo
        /// os tipos de peça cadastrados (que podem conter "_"). Devolve o Tipo de Peça (o prefixo
        /// cadastrado mais longo bate) e a numeração (o último "_" sempre vence, como no parse geral).
        /// </summary>
        private bool TentarSepararNomePeca(string nomePeca, List<string> tiposPecaConhecidos, out string tipoPeca, out int numeracao)
        {
            tipoPeca = null;
            numeracao = 0;
            if (string.IsNullOrEmpty(nomePeca)) return false;

            int ultSublinhado = nomePeca.LastIndexOf('_');
            // A name with no "_" or one that starts with "_" has no type part and fails.
            if (ultSublinhado <= 0) return false;
            // The numbering must be an integer after the last "_". "PEA_CR_x" fails.
            if (!int.TryParse(nomePeca.Substring(ultSublinhado + 1), out numeracao)) return false;

            string semNumeracao = nomePeca.Substring(0, ultSublinhado);
            foreach (string tp in tiposPecaConhecidos)
            {
                if (string.IsNullOrEmpty(tp)) continue;
                if (semNumeracao.StartsWith(tp + "_"))
                {
                    // The longest matching type wins. With types "PEA" and "PEA_X", the name
                    // "PEA_X_CR_2" gives "PEA_X".
                    if (tipoPeca == null || tp.Length > tipoPeca.Length) tipoPeca = tp;
                }
            }
            return tipoPeca != null;
        }

        /// <summary>Descobre a que peça (pelo nome) uma forma selecionada pertence, ou null se não dá pra saber.</summary>
        private string ResolverNomePecaDaForma(Document doc, Shape s, List<string> elementosConhecidos, List<string> tiposPecaConhecidos)
        {
            string nome = s?.Name;
            if (string.IsNullOrEmpty(nome)) return null;

            // 1) Grupo de peça inteiro: o nome do grupo já é o nome da peça (ex.: "PEA_CR_1"). Confirma pelo Contorno.
            if (s.Type == cdrShapeType.cdrGroupShape)
            {
                ShapeRange c = doc.ActivePage.FindShapes($"{PrefixoContorno}{nome}", cdrShapeType.cdrNoShape, true);
                if (c.Count > 0) return nome;
            }

            // 2) Prefixos conhecidos: Contorno_, Tag_, TagNomeGbos_.
            foreach (string prefixo in new[] { PrefixoContorno, PrefixoTag, "TagNomeGbos_" })
            {
                // The first matching prefix wins, and the rest of the name is taken as the piece
                // name without further checking.
                if (nome.StartsWith(prefixo)) return nome.Substring(prefixo.Length);
            }

            // 3) Elemento da peça: separa elemento, Tipo de Peça, modelo e numeração.
            if (TentarParsearNome(nome, elementosConhecidos, tiposPecaConhecidos,
                    out string elemento, out string tipoPeca, out string modelo, out int n))
                return $"{tipoPeca}_{modelo}_{n}";

            return null;
        }

        private Shape AcharPecaPorNome(Document doc, string nomePeca)
        {
            // A group named after the piece is preferred. Only if none exists is the bare Contorno
            // used.
            ShapeRange r = doc.ActivePage.FindShapes(nomePeca, cdrShapeType.cdrGroupShape, true);
            if (r.Count > 0) return r[1];

            // Fallback: a peça pode estar desagrupada e restar só o Contorno. Tratar o próprio
            // contorno como peça root faz o DesagruparEColetarFolhas virar no-op e a peça é
            // reagrupada normalmente ao final.
            ShapeRange rc = doc.ActivePage.FindShapes($"{PrefixoContorno}{nomePeca}", cdrShapeType.cdrNoShape, true);
            if (rc.Count > 0) return rc[1];

            return null;
        }

        private void CollectarFormasRecursivo(Shape grupo, List<Shape> saida)
        {
            foreach (Shape sub in grupo.Shapes)
            {
                if (sub.Type == cdrShapeType.cdrGroupShape)
                    CollectarFormasRecursivo(sub, saida);
                else
                    saida.Add(sub);
            }
        }

        private void CollectarFormasEGruposRecursivo(Shape grupo, List<Shape> folhas, List<Shape> gruposInternos)
        {
            foreach (Shape sub in grupo.Shapes)
            {
                if (sub.Type == cdrShapeType.cdrGroupShape)
                {
                    gruposInternos.Add(sub);
                    CollectarFormasEGruposRecursivo(sub, folhas, gruposInternos);
                }
                else
                {
                    folhas.Add(sub);
                }
            }
        }

        /// <summary>
        /// Desfaz todos os grupos da peça (dos mais internos para o de fora) e devolve as
        /// formas-folha que a compunham.
        /// </summary>
        private List<Shape> DesagruparEColetarFolhas(Shape grupo)
        {
            var folhas = new List<Shape>();
            var gruposInternos = new List<Shape>();
            CollectarFormasEGruposRecursivo(grupo, folhas, gruposInternos);

            // Inner groups were collected parent before child, so walking backwards ungroups the
            // deepest first. The outer group goes last.
            for (int i = gruposInternos.Count - 1; i >= 0; i--)
            {
                // A failed ungroup is ignored, so leaves of that group may stay grouped.
                try { gruposInternos[i].UngroupEx(); } catch { }
            }
            try { grupo.UngroupEx(); } catch { }

            return folhas;
        }

        /// <summary>
        /// Reagrupa as formas da peça: as várias instâncias de um mesmo elemento formam um grupo
        /// "{elemento}_{nomePeca}", e tudo junto forma o grupo da peça ("{nomePeca}"). Formas cujo
        /// nome não pertence à peça ficam de fora. Devolve a raiz da peça, ou null se não sobrou nada.
        /// </summary>
        private Shape ReconstruirHierarquia(Document doc, List<Shape> formas, string nomePeca)
        {
            var porElemento = new Dictionary<string, List<Shape>>();
            foreach (Shape forma in formas)
            {
                // Shapes whose name does not end with this piece name are skipped and stay on the
                // page outside the rebuilt group.
                string elemento = ExtrairElementoConhecendoSufixo(forma.Name, nomePeca);
                if (elemento == null) continue;
                if (!porElemento.ContainsKey(elemento))
                    porElemento[elemento] = new List<Shape>();
                porElemento[elemento].Add(forma);
            }

            var filhos = new List<Shape>();
            foreach (KeyValuePair<string, List<Shape>> par in porElemento)
            {
                // A single instance is kept as it is, without a wrapping group.
                if (par.Value.Count == 1)
                {
                    filhos.Add(par.Value[0]);
                }
                else
                {
                    Shape grupoDoElemento = AgruparFormas(doc, par.Value);
                    grupoDoElemento.Name = par.Key + "_" + nomePeca;
                    filhos.Add(grupoDoElemento);
                }
            }

            if (filhos.Count == 0) return null;
            // With only one child, that child itself is returned as the root. It keeps its own
            // name and is not renamed to nomePeca.
            if (filhos.Count == 1) return filhos[0];

            Shape peca = AgruparFormas(doc, filhos);
            peca.Name = nomePeca;
            return peca;
        }

        /// <summary>
        /// Agrupa as formas em um grupo único e devolve o novo grupo.
        /// </summary>
        private Shape AgruparFormas(Document doc, List<Shape> formas)
        {
            // Grouping works through the application's selection, so the user's current selection
            // is replaced by these shapes.
            object[] arr = formas.Cast<object>().ToArray();
            ShapeRange novoRange = doc.CreateShapeRangeFromArray(ref arr);
            novoRange.CreateSelection();
            return _corel.ActiveSelection.Group();
        }

        /// <summary>
        /// Extrai o "elemento" de um nome de forma sabendo qual é o sufixo da peça (já que o
        /// elemento pode conter "_" no meio, ex.: "PIC_FUN"). Aceita tanto o formato singular
        /// ({elemento}_{nomePeca}) quanto o multi ({elemento}_{nomePeca}_{índice}).
        /// </summary>
        private string ExtrairElementoConhecendoSufixo(string nomeForma, string nomePeca)
        {
            if (string.IsNullOrEmpty(nomeForma)) return null;
            string sufixo = "_" + nomePeca;
            // For piece "PEA_CR_1", the name "PIC_FUN_PEA_CR_1" gives "PIC_FUN".
            if (nomeForma.EndsWith(sufixo))
                return nomeForma.Substring(0, nomeForma.Length - sufixo.Length);

            // Multi-instância: tail é "_{nomePeca}_{N}".
            string prefixo = sufixo + "_";
            // The first occurrence is used. "PIC_PEA_CR_1_2" gives "PIC", while a non-numeric tail
            // such as "_A" gives null.
            int idx = nomeForma.IndexOf(prefixo);
            if (idx < 0) return null;
            string depois = nomeForma.Substring(idx + prefixo.Length);
            if (!int.TryParse(depois, out _)) return null;
            return nomeForma.Substring(0, idx);
        }

        private Shape EscreverTag(Document doc, Shape contorno, string nomePeca, string classe,
            string versao, int agrupamento, string simetria, IEnumerable<string> nomesDosMembros,
            AgrupamentoDaPeca agrupamentoDaNumeracao, int numeracao)
        {
            FichaDaPeca ficha = null;
            double cx, cy;

            Shape tagAntigaRoot = AcharTagPorNome(doc, nomePeca);
            // The centre is taken before the old Tag is deleted, since it may depend on that Tag.
            CentroDaNovaTag(doc, nomePeca, tagAntigaRoot, contorno, out cx, out cy);
            if (tagAntigaRoot != null)
            {
                string aviso;
                ficha = LerFicha(tagAntigaRoot, nomePeca, out aviso);
                try { tagAntigaRoot.Delete(); } catch { /* se não conseguir apagar, segue; a Tag nova substitui */ }
            }

            if (ficha == null) ficha = new FichaDaPeca();
            // An existing Guid is kept, so the piece keeps its identity across Tag rewrites.
            if (string.IsNullOrEmpty(ficha.Guid)) ficha.Guid = Guid.NewGuid().ToString();
            ficha.Versao = versao;
            // Zero or a negative value clears the field.
            ficha.Agrupamento = agrupamento > 0 ? (int?)agrupamento : null; // só escreve se veio
            ficha.Simetria = SimetriaDaPeca.ParaTag(simetria);
            ficha.AgrupamentoDaNumeracao = AgrupamentoParaAPeca(agrupamentoDaNumeracao, numeracao);
            ficha.DefinirClasse(contorno.Name, classe);
            // With null members the record is not pruned, so previous entries survive.
            if (nomesDosMembros != null) ficha.ManterSomente(nomesDosMembros);

            return CriarTagComFicha(doc, nomePeca, ficha, cx, cy);
        }

        public void AplicarCorPorNumeracao(global::Corel.Interop.VGCore.Shape objeto, int numeracao)
        {
            if (objeto == null) return;
            string corStr = ObterCorPorNumeracao(numeracao);
            try
            {
                // A shape that rejects an outline colour is left unchanged, without an error.
                objeto.Outline.Color = _corelAutomation.StringToCMYKColor(corStr);
            }
            catch
            {
                // Ignora erro se o objeto não suportar Outline color (ex: TextShape)
            }
        }

        public System.Windows.Media.Color ObterCorPreview(int numeracao)
        {
            string cmyk = ObterCorPorNumeracao(numeracao);
            return ConverterCmykParaRgb(cmyk);
        }

        public string ObterCorCmyk(int numeracao) => ObterCorPorNumeracao(numeracao);

        private System.Windows.Media.Color ConverterCmykParaRgb(string cmyk)
        {
            try
            {
                string[] vals = cmyk.Split(',');
                double c = double.Parse(vals[0]) / 100.0;
                double m = double.Parse(vals[1]) / 100.0;
                double y = double.Parse(vals[2]) / 100.0;
                double k = double.Parse(vals[3]) / 100.0;

                // This formula expects "c,m,y,k" in percent and parses with the current culture.
                // For example, "0,100,0,0" gives RGB 255,0,255.
                byte r = (byte)(255 * (1 - c) * (1 - k));
                byte g = (byte)(255 * (1 - m) * (1 - k));
                byte b = (byte)(255 * (1 - y) * (1 - k));

                return System.Windows.Media.Color.FromRgb(r, g, b);
            }
            catch
            {
                // Any parse or format failure, such as fewer than four values, shows gray.
                return System.Windows.Media.Colors.Gray;
            }
        }

        private string ObterCorPorNumeracao(int numeracao)
        {
            // A cor de cada numeração é configurável.
            return _configuracoes.ObterCorCmykPorNumeracao(numeracao);
        }
    }
}
