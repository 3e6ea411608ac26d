/*
 * Keeps each named piece's record, a JSON object held as the text of a Tag shape, in step with the
 * drawing, and names selected shapes as a piece's outline or sub-elements. AtualizarFichaDasPecas
 * reduces the selection to one entry per piece name, reads each record, and applies the new
 * fields. When the type or model changes, it renames the piece's shapes through RenomearPeca and
 * TrocarNomeDaPeca, rewrites the record in place, and then updates the name tag and layer. Every
 * multi-step edit runs inside a Corel command group, so it can be undone in one step. A rename
 * that cannot be followed by a successful record rewrite is rolled back from the saved (shape, old
 * name) pairs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Web.Script.Serialization;
using Corel.Interop.VGCore;
using BridaRix.Application.Interfaces;
using BridaRix.Domain;
namespace BridaRix
{
    public partial class NomeacaoService : INomeacaoService
    {
        /// <summary>
        /// Regrava a ficha das peças selecionadas (Classe, Versão, Pç/par, Simetria e Agrupamento de numeração).
        /// <paramref name="novoTipoPeca"/> não nulo troca o tipo no nome de cada peça, na ficha e, se preciso, na camada;
        /// <paramref name="novoModelo"/> não nulo troca o modelo (trecho do meio de "Tipo_Modelo_Numeração") no nome,
        /// na ficha e no TagNomeGbos. A troca só é feita quando toda a seleção tem o mesmo tipo (ou modelo).
        /// A Classe só é alterada quando a seleção tem uma peça só.
        /// </summary>
        public ResultadoNomeacao AtualizarFichaDasPecas(string classe, string versao, int agrupamento, string simetria, AgrupamentoDaPeca agrupamentoDaNumeracao, string novoTipoPeca = null, string novoModelo = null)
        {
            // Without an active document there is no selection to read, so the method stops here
            // before touching _corel.ActiveDocument.
            if (!HasDoc())
                return ResultadoNomeacao.Erro("Nenhum documento aberto.");

            var doc = _corel.ActiveDocument;
            ShapeRange selecao = doc.SelectionRange;
            if (selecao.Count == 0)
                return ResultadoNomeacao.Erro("Selecione a(s) peça(s) já nomeada(s): o grupo, o Contorno ou qualquer elemento de cada peça.");

            // Uma peça por nome - vários objetos da mesma peça na seleção contam uma vez só.
            var pecas = new List<KeyValuePair<string, Shape>>();
            // Case-insensitive, so "saia_int_3" and "SAIA_int_3" count as one piece. The value is
            // the first selected shape seen for that piece, not its group; the single-piece Classe
            // target is derived from it further down.
            var chavesVistas = new Dictionary<string, Shape>(StringComparer.OrdinalIgnoreCase);
            int naoSelecionaveis = 0;
            foreach (Shape selecionado in selecao)
            {
                Shape pecaGrupo;
                // DeduzirNomePeca returns the piece name and, through the out parameter, the shape
                // that LerFicha and RegravarFichaNoLugar later use to read and rewrite the record.
                // A null in either one means the object belongs to no named piece.
                string chave = DeduzirNomePeca(doc, selecionado, out pecaGrupo);
                if (chave == null || pecaGrupo == null)
                {
                    naoSelecionaveis++; // objeto que não pertence a nenhuma peça nomeada
                    continue;
                }
                // Only the first selected shape of each piece is kept, so selecting a piece's
                // group and its outline still updates that piece once.
                if (!chavesVistas.ContainsKey(chave))
                {
                    chavesVistas[chave] = selecionado;
                    pecas.Add(new KeyValuePair<string, Shape>(chave, pecaGrupo));
                }
            }
            // Reached when every selected object was skipped above. The summary counting ignored
            // objects is never built in this case.
            if (pecas.Count == 0)
                return ResultadoNomeacao.Erro("Nenhuma peça nomeada na seleção - para cadastrar uma peça nova use \"Nomear\" no Contorno.");

            // Tipo da peça e modelo - uma seleção com valores diferentes de tipo (ou de modelo) não é corrigida.
            List<string> tiposConhecidos = ObterTiposPeca();
            string novoTipo = null;
            string avisoTipo = null;
            var tipoPorPeca = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // The type is taken from the name alone (text before the first "_"). The list of known
            // types does not affect it.
            foreach (var peca in pecas)
                tipoPorPeca[peca.Key] = TipoDoNomeDaPeca(peca.Key, tiposConhecidos);
            // A null or blank value means no type change was requested. Surrounding spaces are
            // removed before comparing.
            string tipoNovoInformado = string.IsNullOrWhiteSpace(novoTipoPeca) ? null : novoTipoPeca.Trim();
            // The comparison is ordinal and case-sensitive. If every piece already has the
            // requested type, nothing is validated and no warning is added.
            if (tipoNovoInformado != null && tipoPorPeca.Values.Any(t => t != tipoNovoInformado))
            {
                // Only names from the configured type list are accepted as a new type, and the
                // check is case-sensitive.
                if (!tiposConhecidos.Contains(tipoNovoInformado))
                    return ResultadoNomeacao.Erro("Tipo de Peça \"" + tipoNovoInformado + "\" não está cadastrado (Config > Configurações para Nomeação > Tipos de Peça).");
                List<string> tiposOriginais = tipoPorPeca.Values.Distinct().ToList();
                // With mixed types the type stays unchanged and only a warning goes to the
                // summary. The remaining record fields are still written for every piece.
                if (tiposOriginais.Count > 1)
                    avisoTipo = "Tipo de Peça NÃO alterado: a seleção tem peças de tipos diferentes (" + string.Join(", ", tiposOriginais) + ") - troque o tipo de um tipo por vez.";
                else
                    novoTipo = tipoNovoInformado;
            }

            var modeloPorPeca = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var peca in pecas)
                modeloPorPeca[peca.Key] = ModeloDoNomeDaPeca(peca.Key, tipoPorPeca[peca.Key]);
            string novoModelo2 = null;
            string avisoModelo = null;
            string modeloNovoInformado = string.IsNullOrWhiteSpace(novoModelo) ? null : novoModelo.Trim();
            if (modeloNovoInformado != null && modeloPorPeca.Values.Any(m => m != modeloNovoInformado))
            {
                // An underscore would add a segment and shift the Tipo_Modelo_Numeração split, so
                // it is rejected outright.
                if (modeloNovoInformado.Contains("_"))
                    return ResultadoNomeacao.Erro("O Modelo não pode conter \"_\" (sublinhado) - é o separador do nome da peça.");
                List<string> modelosOriginais = modeloPorPeca.Values.Distinct().ToList();
                // Distinct treats null as a value of its own. So one piece with model "int" and
                // one with no model counts as two models and shows as "int, ?".
                if (modelosOriginais.Count > 1)
                    avisoModelo = "Modelo NÃO alterado: a seleção tem peças de modelos diferentes (" + string.Join(", ", modelosOriginais.Select(m => m ?? "?")) + ") - troque o modelo de um modelo por vez.";
                else if (modelosOriginais[0] == null)
                    avisoModelo = "Modelo NÃO alterado: o nome da peça não segue o formato Tipo_Modelo_Numeração.";
                else
                    novoModelo2 = modeloNovoInformado;
            }

            var renomeadas = new List<string>();
            bool houveMudancaDeCamada = false;
            bool umaPecaSo = pecas.Count == 1;

            string classeDaPeca = null;
            // The Classe is tied to one specific element, so it is only resolved when the
            // selection yields exactly one piece.
            if (umaPecaSo)
            {
                Shape tagDaPeca = chavesVistas[pecas[0].Key];
                // If the user selected the piece group itself (its name equals the piece name),
                // the class goes on the outline, named PrefixoContorno + name. Otherwise it goes
                // on whichever element was selected.
                classeDaPeca = tagDaPeca.Type == cdrShapeType.cdrGroupShape && tagDaPeca.Name == pecas[0].Key
                    ? PrefixoContorno + pecas[0].Key
                    : tagDaPeca.Name;
            }

            var peçasRenomeadas = new List<string>();
            var falhasDeRegravacao = new List<string>();
            // Every edit made for every piece falls inside this command group, so the whole update
            // is one undo step. The finally block closes the group even when an exception escapes.
            doc.BeginCommandGroup("Atualizar ficha da peça");
            try
            {
                foreach (var peca in pecas)
                {
                    string de;
                    // On failure LerFicha returns null and reports the reason in de. That piece is
                    // skipped, but the loop goes on with the others.
                    FichaDaPeca ficha = LerFicha(peca.Value, peca.Key, out de);
                    if (ficha == null)
                    {
                        falhasDeRegravacao.Add(peca.Key + ": ficha ilegível (" + de + ")");
                        continue;
                    }
                    if (string.IsNullOrEmpty(ficha.Guid))
                        ficha.Guid = Guid.NewGuid().ToString(); // ficha sem Guid ainda - ganha um agora
                    // The version is written exactly as passed, so an empty value clears it.
                    ficha.Versao = versao;
                    // Zero or negative stores null, which removes the field. For example, 0
                    // becomes null and 2 stays 2.
                    ficha.Agrupamento = agrupamento > 0 ? (int?)agrupamento : null;
                    ficha.Simetria = SimetriaDaPeca.ParaTag(simetria);
                    // The numbering grouping is resolved against the piece's own numbering, read
                    // from its name.
                    ficha.AgrupamentoDaNumeracao = AgrupamentoParaAPeca(agrupamentoDaNumeracao, NumeracaoDoNomeDaPeca(peca.Key));

                    // The class is left unchanged when several pieces are selected or when no
                    // target element was found.
                    if (umaPecaSo && !string.IsNullOrEmpty(classeDaPeca))
                        ficha.DefinirClasse(classeDaPeca, classe);

                    // Tipo e/ou modelo trocado: renomeia os elementos no desenho, troca o nome dentro da ficha e regrava no lugar.
                    string nomeRegravar = peca.Key;
                    List<KeyValuePair<Shape, string>> renomeadasAqui = null;
                    string tipoNaFicha = tipoPorPeca[peca.Key];
                    string novoTipoEfetivo = novoTipo ?? tipoNaFicha;
                    string modeloNaFicha = modeloPorPeca[peca.Key];
                    string novoModeloEfetivo = novoModelo2 ?? modeloNaFicha;
                    // The change applies per piece. A piece that already has the new type is not
                    // renamed, even when others are.
                    bool trocaTipo = novoTipo != null && tipoNaFicha != novoTipo;
                    // Also requires a current model, because only a three-segment name has a
                    // middle part to swap.
                    bool trocaModelo = novoModelo2 != null && modeloNaFicha != null && modeloNaFicha != novoModelo2;
                    if (trocaTipo || trocaModelo)
                    {
                        // Sufixo (Numeração) preservado do nome original.
                        string sufixoOriginal = peca.Key.Substring(peca.Key.LastIndexOf('_'));
                        // Example: key "saia_int_3", new type "calca", no new model. The suffix is
                        // "_3", and the result is "calca_int_3". When the model is null,
                        // trocaModelo is false, so trocaTipo must be true and novoTipo is set.
                        // Only the leading type text is then swapped.
                        string nomeRegravarDesejado = modeloNaFicha != null
                            ? novoTipoEfetivo + "_" + (novoModelo2 != null ? novoModelo2 : modeloNaFicha) + sufixoOriginal
                            : novoTipo + peca.Key.Substring(tipoNaFicha.Length); // nome fora do padrão 3 segmentos - só troca o prefixo
                        string falhaRenomear;
                        // RenomearPeca fails when the new name already exists or the piece cannot
                        // be found. In that case no shape keeps a new name, the record is not
                        // rewritten, and the piece is listed as a failure.
                        renomeadasAqui = RenomearPeca(doc, peca.Key, nomeRegravarDesejado, peca.Value, out falhaRenomear);
                        if (renomeadasAqui == null)
                        {
                            falhasDeRegravacao.Add(peca.Key + ": " + falhaRenomear);
                            continue;
                        }
                        // Element names stored inside the record follow the same rule as the
                        // shapes, so the record matches the renamed drawing.
                        ficha.RenomearElementos(n => TrocarNomeDaPeca(n, peca.Key, nomeRegravarDesejado));
                        nomeRegravar = nomeRegravarDesejado;
                    }
                    string falhaRegravar;
                    // This runs for every piece, renamed or not. The pairs in renamedasAqui are
                    // what allow the rename to be undone if this step fails.
                    bool sucesso = RegravarFichaNoLugar(peca.Value, ficha, out falhaRegravar);
                    if (sucesso)
                    {
                        peçasRenomeadas.Add(nomeRegravar);
                        // The name tag and layer updates only run after the record has been
                        // written successfully under a changed name.
                        if (nomeRegravar != peca.Key)
                        {
                            renomeadas.Add(peca.Key + " → " + nomeRegravar);
                            AtualizarTagDeNome(doc, nomeRegravar, novoTipoEfetivo);
                            // CamadaDoTipo returns "" for a type missing from the configuration.
                            // So two unconfigured types compare equal and nothing is moved.
                            if (trocaTipo && CamadaDoTipo(tipoNaFicha) != CamadaDoTipo(novoTipo))
                            {
                                MoverPecaParaCamadaDoTipo(doc, nomeRegravar, novoTipo); // tipo novo em outra camada - os elementos vão junto
                                houveMudancaDeCamada = true;
                            }
                        }
                    }
                    else
                    {
                        // Renomeou no desenho mas a ficha não voltou - desfaz o rename pra não deixar o nome novo sem ficha.
                        if (renomeadasAqui != null)
                            foreach (var r in renomeadasAqui)
                                try { r.Key.Name = r.Value; } catch { }
                        falhasDeRegravacao.Add(peca.Key + ": " + falhaRegravar);
                    }
                }
            }
            finally
            {
                // Closing the group here, before the summary is built, keeps the undo step limited
                // to the drawing edits.
                doc.EndCommandGroup();
            }

            // Each list in the summary shows at most 15 entries, so the message stays readable for
            // large selections.
            var sb = new System.Text.StringBuilder();
            if (peçasRenomeadas.Count > 0)
            {
                sb.AppendLine($"Ficha atualizada em {peçasRenomeadas.Count} peça(s):");
                foreach (var p in peçasRenomeadas.Take(15))
                    sb.AppendLine("  - " + p);
                if (peçasRenomeadas.Count > 15)
                    sb.AppendLine($"  ... e mais {peçasRenomeadas.Count - 15}");
                sb.AppendLine();
                // Pç/par shows the raw argument, so 0 appears as "0" even though the record stores
                // no value.
                sb.AppendLine($"Versão: {(string.IsNullOrEmpty(versao) ? "(vazio)" : versao)} · Pç/par: {agrupamento} · " +
                              "Simetria: " + simetria + " · Agrupamento: " + (agrupamentoDaNumeracao?.Descrever() ?? "do projeto"));
                sb.AppendLine(umaPecaSo
                    ? "Classe de " + classeDaPeca + ": " + (string.IsNullOrEmpty(classe) ? "(removida)" : classe)
                    : "Classe: não alterada (várias peças selecionadas - atualize a classe uma peça por vez).");
                if (renomeadas.Count > 0)
                {
                    sb.AppendLine();
                    var trocas = new List<string>();
                    if (novoTipo != null)
                        trocas.Add($"Tipo de Peça trocado para \"{novoTipo}\"");
                    if (novoModelo2 != null)
                        trocas.Add($"Modelo trocado para \"{novoModelo2}\"");
                    // If both the type and model changed, the two phrases are joined with " e ".
                    sb.AppendLine($"{string.Join(" e ", trocas)} ({renomeadas.Count} peça(s) renomeada(s)):");
                    foreach (var r in renomeadas.Take(15))
                        sb.AppendLine("  - " + r);
                    if (houveMudancaDeCamada)
                        sb.AppendLine($"Elementos movidos para a camada do tipo \"{novoTipo}\" ({CamadaDoTipo(novoTipo)}); a Tag continua na Técnica.");
                    // Cut maps may still refer to the old name, since nothing here updates them.
                    sb.AppendLine("Mapas de corte que já vinculavam a faca ao nome antigo precisam do vínculo refeito (Conferir Consumo).");
                }
            }
            if (avisoTipo != null) { sb.AppendLine(); sb.AppendLine(avisoTipo); }
            if (avisoModelo != null) { sb.AppendLine(); sb.AppendLine(avisoModelo); }
            if (falhasDeRegravacao.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine($"Não atualizado em {falhasDeRegravacao.Count} peça(s):");
                foreach (var f in falhasDeRegravacao.Take(15))
                    sb.AppendLine("  - " + f);
            }
            if (naoSelecionaveis > 0)
            {
                sb.AppendLine();
                sb.AppendLine($"{naoSelecionaveis} objeto(s) da seleção não pertencem a uma peça nomeada - ignorados.");
            }
            // Trim removes the blank line left by the final AppendLine.
            string resumo = sb.ToString().Trim();

            // With no successful piece the whole summary, warnings and failures included, is
            // returned as an error.
            if (peçasRenomeadas.Count <= 0)
                return ResultadoNomeacao.Erro(resumo);

            return ResultadoNomeacao.Sucesso(resumo);
        }

        /// <summary>
        /// O que o nome de uma peça chama de "tipo": tudo antes do primeiro "_" (o nome inteiro quando não há "_").
        /// </summary>
        private static string TipoDoNomeDaPeca(string nomePeca, List<string> tiposConhecidos)
        {
            // Example: "saia_int_3" gives "saia". A name without "_", or one starting with "_", is
            // returned whole, and null returns null.
            int indicePrimeiroUnderscore = (nomePeca ?? "").IndexOf('_');
            return indicePrimeiroUnderscore > 0 ? nomePeca.Substring(0, indicePrimeiroUnderscore) : nomePeca;
        }

        /// <summary>
        /// Troca o nome da peça embutido num nome de Contorno ou sub-elemento - "Contorno_saia_int_3" vira
        /// "Contorno_calça_int_3". Nomes que não levam o nome da peça ficam como estão.
        /// </summary>
        private static string TrocarNomeDaPeca(string nome, string antigo, string novo)
        {
            // Null or empty names pass through unchanged.
            if (string.IsNullOrEmpty(nome))
                return nome;
            // The exact piece name, as on the group, becomes the new name.
            if (nome == antigo)
                return novo;
            // Suffix case, ordinal. "Contorno_saia_int_3" with old "saia_int_3" keeps "Contorno_"
            // and appends the new name.
            if (nome.EndsWith("_" + antigo, StringComparison.Ordinal))
                return nome.Substring(0, nome.Length - antigo.Length) + novo;
            // Embedded case: the old name must be wrapped in underscores.
            int i = nome.IndexOf("_" + antigo + "_", StringComparison.Ordinal);
            int n;
            // It is only replaced when everything after the closing "_" parses as an integer.
            // Example: "Costura_saia_int_3_2" has i=7 and "2" after index 7+10+2=19, so it gives
            // "Costura_calca_int_3_2". "X_saia_int_3_a" is left unchanged.
            return i >= 0 && int.TryParse(nome.Substring(i + antigo.Length + 2), out n) ?
                nome.Substring(0, i + 1) + novo + nome.Substring(i + 1 + antigo.Length)
                : nome;
        }

        /// <summary>
        /// Renomeia uma peça existente (o grupo, o Contorno, os sub-elementos e a Tag) pro nome novo.
        /// Não mexe na ficha nem na camada dos elementos.
        ///
        /// Devolve os pares (forma, nome antigo) já renomeados - com eles o chamador pode desfazer as
        /// trocas de nome caso a ficha não possa ser regravada.
        /// </summary>
        private List<KeyValuePair<Shape, string>> RenomearPeca(Document doc, string antigo, string novo, Shape tag, out string falha)
        {
            falha = null;
            // The new name must be free both as a piece and as a Tag. A collision aborts the
            // rename before any shape is touched.
            if (AcharPecaPorNome(doc, novo) != null || AcharTagPorNome(doc, novo) != null)
            {
                falha = $"já existe uma peça \"{novo}\" - tipo não trocado.";
                return null;
            }
            // The shapes are looked up by the old name in the document, not through the tag
            // argument.
            Shape pecaGrupoOriginal = AcharPecaPorNome(doc, antigo);
            if (pecaGrupoOriginal == null)
            {
                falha = "peça não encontrada no desenho.";
                return null;
            }
            var formasASeremRenomeadas = new List<Shape> { pecaGrupoOriginal };
            // For a group, the group itself comes first, then its nested groups, then its leaf
            // shapes.
            if (pecaGrupoOriginal.Type == cdrShapeType.cdrGroupShape)
            {
                var formas = new List<Shape>();
                var grupos = new List<Shape>();
                CollectarFormasEGruposRecursivo(pecaGrupoOriginal, formas, grupos);
                formasASeremRenomeadas.AddRange(grupos);
                formasASeremRenomeadas.AddRange(formas);
            }
            // The tag is added if no collected shape has its name, so it is renamed even when it
            // lies outside the group.
            if (tag != null && !formasASeremRenomeadas.Any(f => f.Name == tag.Name))
                formasASeremRenomeadas.Add(tag);

            var renomeadas = new List<KeyValuePair<Shape, string>>();
            try
            {
                // Shapes whose names do not contain the old piece name are left alone and are not
                // recorded. The returned list therefore holds only real changes.
                foreach (Shape forma in formasASeremRenomeadas)
                {
                    string nomeAtual = forma.Name;
                    string nomeNovo = TrocarNomeDaPeca(nomeAtual, antigo, novo);
                    if (nomeNovo == nomeAtual)
                        continue;
                    renomeadas.Add(new KeyValuePair<Shape, string>(forma, nomeAtual));
                    forma.Name = nomeNovo;

                }
            }
            catch (Exception ex)
            {
                // Any failure puts back every name already changed, and errors during that restore
                // are ignored. Returning null tells the caller nothing was kept.
                foreach (var r in renomeadas)
                    try { r.Key.Name = r.Value; } catch { }
                falha = "não foi possível renomear (" + ex.Message + ").";
                return null;
            }

            return renomeadas;
        }

        /// <summary>
        /// Atualiza o texto do TagNomeGbos_&lt;nome&gt; no desenho quando a peça é renomeada.
        /// Ignorado quando a peça não tem o TagNomeGbos.
        /// </summary>
        private void AtualizarTagDeNome(Document doc, string nomePeca, string tipoPeca)
        {
            try
            {
                // The search covers the active page only, recursing into groups.
                ShapeRange formas = doc.ActivePage.FindShapes("TagNomeGbos_" + nomePeca, cdrShapeType.cdrNoShape, true);
                // Without a numbering in the new name, the tag text is not rewritten.
                int? newNumber = NumeracaoDoNomeDaPeca(nomePeca);
                // Corel ranges are 1-based, so [1] is the first match. Any COM error is swallowed,
                // so a missing or odd name tag never fails the caller.
                if (formas.Count > 0 && newNumber.HasValue)
                    formas[1].Text.Story.Text = TextoDaTagDeNome(tipoPeca, newNumber.Value, ModeloDoNomeDaPeca(nomePeca, tipoPeca));
            }
            catch { }
        }

        /// <summary>
        /// Uses the first configured type with exactly this name. It returns "" when there is no
        /// such type, no type list, or no layer set.
        /// </summary>
        private string CamadaDoTipo(string tipoPeca) => _configuracoes.Obter().TiposPeca?.FirstOrDefault(t => t.Nome == tipoPeca)?.Camada ?? "";

        /// <summary>
        /// Move a peça (o grupo e os elementos dele, menos a Tag) pra camada do tipo informado.
        /// </summary>
        private void MoverPecaParaCamadaDoTipo(Document doc, string nomePeca, string tipoPeca)
        {
            // The piece is looked up under its current name, so this must run after RenomearPeca.
            Shape pecaGrupo = AcharPecaPorNome(doc, nomePeca);
            if (pecaGrupo == null)
                return;
            if (pecaGrupo.Type == cdrShapeType.cdrGroupShape)
            {
                var formas = new List<Shape>();
                var grupos = new List<Shape>();
                CollectarFormasEGruposRecursivo(pecaGrupo, formas, grupos);
                // Leaf shapes are moved one by one, except those named with PrefixoTag, so the Tag
                // stays on its own layer. The group is moved last.
                foreach (Shape elemento in formas.Where(f => !(f.Name ?? "").StartsWith(PrefixoTag, StringComparison.Ordinal)))
                    MoverParaCamadaDaPeca(doc, elemento, tipoPeca);
            }
            MoverParaCamadaDaPeca(doc, pecaGrupo, tipoPeca);
        }

        /// <summary>
        /// Reescreve a ficha (JSON) no texto da Tag já existente, sem renomear nada. Se o Corel não devolver
        /// o texto gravado, o texto anterior da Tag é restaurado.
        /// </summary>
        private bool RegravarFichaNoLugar(Shape tag, FichaDaPeca ficha, out string falha)
        {
            falha = null;
            // The format marker is set on the record itself before serializing, so it is written
            // into the JSON.
            ficha.VersaoFicha = 1;
            // JavaScriptSerializer writes the record's public properties as one JSON string, which
            // becomes the Tag's whole text.
            string json = new JavaScriptSerializer().Serialize(ficha);
            string textoAnterior = null;
            try { textoAnterior = tag.Text.Story.Text; } catch { } // pra restaurar o texto da Tag se a gravação falhar
            try
            {
                tag.Text.Story.Text = json;
                // Writing is only counted as done when TextoDaTagCompleto confirms the read-back
                // text. Otherwise it falls through to the restore below.
                if (TextoDaTagCompleto(tag, json))
                    return true;
                falha = "o Corel não devolveu o texto gravado na Tag";
            }
            catch (Exception ex)
            {
                falha = "não foi possível trocar o texto da Tag (" + ex.Message + ")";
            }
            // Both failure paths end here. The prior text is put back only if it could be read;
            // otherwise the Tag keeps whatever the failed write left.
            try { if (textoAnterior != null) tag.Text.Story.Text = textoAnterior; } catch { }
            return false;
        }

        /// <summary>
        /// Se a peça tem seta de fio (forma com nome começando em "Sentido_" dentro do grupo da peça).
        /// </summary>
        private bool TemSetaDeFio(Document doc, string nomePeca)
        {
            try
            {
                // Every shape on the active page named exactly like the piece is considered, but
                // only groups are inspected. Any COM error counts as no arrow.
                ShapeRange achados = doc.ActivePage.FindShapes(nomePeca, cdrShapeType.cdrNoShape, true);
                foreach (Shape s in achados)
                {
                    if (s.Type != cdrShapeType.cdrGroupShape) continue;
                    if (ContemFormaComPrefixo(s, PrefixoSentido))
                        return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Depth-first search. Names are matched case-insensitively, and a nested group's own name
        /// is tested before its contents.
        /// </summary>
        private static bool ContemFormaComPrefixo(Shape grupo, string prefixo)
        {
            foreach (Shape f in grupo.Shapes)
            {
                if (!string.IsNullOrEmpty(f.Name) && f.Name.StartsWith(prefixo, StringComparison.OrdinalIgnoreCase))
                    return true;
                if (f.Type == cdrShapeType.cdrGroupShape && ContemFormaComPrefixo(f, prefixo))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Se a ficha da peça (lida da Tag) já tem a marca aplicada.
        /// </summary>
        public bool TemMarcaAplicada(string nomePeca)
        {
            // Returns false, never throws, when there is no document, no Tag, or an unreadable
            // record, or when any call fails.
            if (!HasDoc()) { return false; }
            try
            {
                var doc = _corel.ActiveDocument;
                var tagsPeca = AcharTagPorNome(doc, nomePeca);
                if (tagsPeca == null) { return false; }
                string lidoDaTag;
                var fichaTag = LerFicha(tagsPeca, nomePeca, out lidoDaTag);
                return fichaTag != null && fichaTag.MarcaAplicada;
            }
            catch { return false; }
        }

        /// <summary>
        /// Sets MarcaAplicada by replacing the Tag with a new one built from the updated record,
        /// rather than rewriting its text. All errors are swallowed, so the call can fail silently.
        /// </summary>
        public void RegistrarMarcaAplicada(string nomePeca)
        {
            if (!HasDoc()) { return; }
            try
            {
                Document doc = _corel.ActiveDocument;
                Shape tagsPeca = AcharTagPorNome(doc, nomePeca);
                if (tagsPeca == null)
                    return; // peça sem Tag - nada a registrar

                string de;
                FichaDaPeca ficha = LerFicha(tagsPeca, nomePeca, out de);
                // An unreadable record is left untouched, so no Tag is deleted without a
                // replacement being built.
                if (ficha == null)
                    return;

                ficha.MarcaAplicada = true;
                // Centro calculado antes de excluir a Tag antiga - a nova é criada no mesmo lugar.
                CentroDaNovaTag(doc, nomePeca, tagsPeca, null, out double cursorX, out double cursorY);

                // A failed delete does not stop the new Tag from being created, which could leave
                // two Tags.
                try { tagsPeca.Delete(); } catch { }
                CriarTagComFicha(doc, nomePeca, ficha, cursorX, cursorY);
                // Clearing _avisoDaTag leaves no Tag notice pending from this call.
                _avisoDaTag = null;
            }
            catch { }
        }

        /// <summary>
        /// Only plain curves, rectangles, ellipses, polygons and text can be named. Null and groups
        /// are refused, as is any other shape type.
        /// </summary>
        public bool ValidarObjeto(Shape objeto)
        {
            if (objeto == null) return false;
            if (objeto.Type == cdrShapeType.cdrGroupShape) return false;
            return
                objeto.Type == cdrShapeType.cdrCurveShape ||
                objeto.Type == cdrShapeType.cdrRectangleShape ||
                objeto.Type == cdrShapeType.cdrEllipseShape ||
                objeto.Type == cdrShapeType.cdrPolygonShape ||
                objeto.Type == cdrShapeType.cdrTextShape;
        }


        /// <summary>
        /// Returns 0 instead of throwing when there is no document or the selection cannot be read.
        /// </summary>
        public int ContarSelecionados()
        {
            try
            {
                if (!HasDoc()) return 0;
                return _corel.ActiveDocument.SelectionRange.Count;
            }
            catch { return 0; }
        }

        /// <summary>Nome padrão "{Elemento}_{TipoPeça}_{Modelo}_{Numeração}".</summary>
        public string ConstruirNome(string elemento, string tipoPeca, string modelo, int numeracao) =>
            $"{elemento}_{tipoPeca}_{modelo}_{numeracao}";


        /// <summary>
        /// Names only the first selected shape. The piece name is Tipo_Modelo_Numeração; the
        /// element decides whether the shape becomes the outline or a sub-element.
        /// </summary>
        public ResultadoNomeacao NomearObjetoSelecionado(
            string elemento,
            string tipoPeca,
            string classe,
            string modelo,
            string versao,
            int numeracao,
            bool aplicarCor,
            int agrupamento,
            string simetria,
            AgrupamentoDaPeca agrupamentoDaNumeracao = null)
        {
            if (!HasDoc()) return ResultadoNomeacao.Erro("Nenhum documento aberto.");

            var doc = _corel.ActiveDocument;
            var selecao = doc.SelectionRange;

            if (selecao.Count == 0)
                return ResultadoNomeacao.Erro("Selecione um objeto antes de nomear.");

            // Corel ranges are 1-based; any further selected shapes are ignored.
            Shape obj = selecao[1];

            // Groups are checked before ValidarObjeto so the user gets a specific message;
            // ValidarObjeto alone would give the generic one.
            if (obj.Type == cdrShapeType.cdrGroupShape)
                return ResultadoNomeacao.Erro("Desagrupe o objeto antes de nomear - a nomeação trabalha com formas individuais, não com grupos.");

            if (!ValidarObjeto(obj))
                return ResultadoNomeacao.Erro("Objeto selecionado não pode ser nomeado. Selecione uma curva, texto ou forma.");            

            // Example: tipo "saia", modelo "int", numeração 3 give "saia_int_3".
            string nomePeca = $"{tipoPeca}_{modelo}_{numeracao}";

            doc.BeginCommandGroup("Nomear Peça");
            try
            {
                // The comparison is exact and case-sensitive; any other value, "contorno"
                // included, is treated as a sub-element.
                if (elemento == "Contorno")
                    return NomearContorno(doc, obj, nomePeca, tipoPeca, classe, versao, numeracao, aplicarCor, agrupamento, simetria, agrupamentoDaNumeracao);
                return AdicionarSubElemento(doc, new List<Shape> { obj }, elemento, nomePeca, tipoPeca, numeracao, classe);
            }
            finally
            {
                doc.EndCommandGroup();
            }
        }

        /// <summary>
        /// Names every valid selected shape as the same sub-element of one piece. Outlines are
        /// refused, since each piece has only one.
        /// </summary>
        public ResultadoNomeacao NomearEmLote(
            string elemento,
            string tipoPeca,
            string modelo,
            int numeracao,
            bool aplicarCor,
            string classe)
        {
            // This check runs before the document check, so it answers even with no document open.
            if (elemento == "Contorno")
                return ResultadoNomeacao.Erro("O Contorno é único por peça - use a nomeação individual pra ele.");

            if (!HasDoc()) return ResultadoNomeacao.Erro("Nenhum documento aberto.");

            var doc = _corel.ActiveDocument;
            var selecao = doc.SelectionRange;

            if (selecao.Count == 0)
                return ResultadoNomeacao.Erro("Nenhum objeto selecionado.");

            // Pega todos os objetos selecionados antes de começar
            var objetosSelecionados = new List<Shape>();
            for (int i = 1; i <= selecao.Count; i++)
                objetosSelecionados.Add(selecao[i]);

            // Groups and unsupported types are dropped without being reported; only the
            // all-invalid case is an error.
            var objetosValidos = objetosSelecionados.Where(ValidarObjeto).ToList();

            if (objetosValidos.Count == 0)
                return ResultadoNomeacao.Erro("Nenhum dos objetos selecionados pode ser nomeado (grupos e tipos não suportados são ignorados).");

            string nomePeca = $"{tipoPeca}_{modelo}_{numeracao}";

            // Every shape in the batch is named inside one command group, so a single undo reverts
            // the whole batch.
            doc.BeginCommandGroup("Nomear em lote");
            try
            {
                return AdicionarSubElemento(doc, objetosValidos, elemento, nomePeca, tipoPeca, numeracao, classe);
            }
            finally
            {
                doc.EndCommandGroup();
            }
        }

        // =============================================================
        //  TRATAMENTO ESPECIAL DO CONTORNO
        // =============================================================
        private ResultadoNomeacao NomearContorno(
            Document doc,
            Shape obj,
            string nomePeca,
            string tipoPeca,
            string classe,
            string versao,
            int numeracao,
            bool aplicarCor,
            int agrupamento,
            string simetria,
            AgrupamentoDaPeca agrupamentoDaNumeracao)
        {
            // Se a peça já existe, os sub-itens dela são desagrupados e entram no grupo novo junto com o Contorno.
            var filhosAntigos = new List<Shape>();
            // Renaming an outline onto an existing piece name rebuilds that piece around the new
            // outline instead of creating a duplicate.
            Shape grupoExistente = AcharPecaPorNome(doc, nomePeca);
            if (grupoExistente != null)
            {
                // A group is broken up into its leaf shapes; a single shape with the piece name
                // counts as the only child.
                if (grupoExistente.Type == cdrShapeType.cdrGroupShape)
                    filhosAntigos = DesagruparEColetarFolhas(grupoExistente);
                else
                    filhosAntigos.Add(grupoExistente);

                // Mantém os filhos antigos, menos o próprio objeto e a Tag antiga.
                filhosAntigos.RemoveAll(s => s == obj || (s.Name != null && s.Name.StartsWith(PrefixoTag)));
            }

            // Nomeia o Contorno com o prefixo Contorno_
            string nomeContorno = PrefixoContorno + nomePeca;
            // Renaming comes before the layer move and the Tag, so the member list below already
            // holds the new outline name.
            obj.Name = nomeContorno;

            // Cor do contorno
            if (aplicarCor)
                AplicarCorPorNumeracao(obj, numeracao);

            // Move o Contorno pra camada do tipo da peça
            MoverParaCamadaDaPeca(doc, obj, tipoPeca);

            // Nomes dos membros do grupo (filhos já existentes + Contorno)
            var grupoMembros = filhosAntigos.Select(m => m.Name).ToList();
            // The outline goes last in the member list written into the Tag, after the names of
            // the kept children.
            grupoMembros.Add(nomeContorno);

            // Escreve a Tag e constrói o grupo da peça
            Shape tag = EscreverTag(doc, obj, nomePeca, classe, versao, agrupamento, simetria, grupoMembros, agrupamentoDaNumeracao, numeracao);
            // The new group holds the kept children, the outline and the new Tag.
            var idsDoGrupo = new List<Shape>(filhosAntigos) { obj, tag };
            // If ReconstruirHierarquia returns null, the group layer move is skipped, but the
            // method still reports success.
            Shape grupoPeça = ReconstruirHierarquia(doc, idsDoGrupo, nomePeca);
            if (grupoPeça != null)
                MoverParaCamadaDaPeca(doc, grupoPeça, tipoPeca);

            // The success text goes through ComAvisoDaTag, which can attach a notice about the
            // Tag.
            return ResultadoNomeacao.Sucesso(ComAvisoDaTag($"Contorno nomeado: {nomeContorno}\nA peça \"{nomePeca}\" está pronta pra receber sub-elementos."));
        }
    }
}
