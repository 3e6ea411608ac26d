/*
 * Picks shapes from the active CorelDRAW document, classifies each one by its name against a
 * filter's element, diameter and class rules, and writes the chosen shapes to DXF or PLT cut
 * files. ClassificarFormas and GerarPrevia both run Classificar while the document unit is
 * switched to millimetres, so shape sizes are compared with filter values in mm. Exportar groups
 * the resulting items by target file path and calls ExportarUmArquivo once per group. That method
 * copies each shape to a scratch layer, recolours the copy, selects the copies and drives the
 * Corel export filter through reflection. The document unit, selection, Optimization and
 * EventsEnabled are saved first and restored in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Corel.Interop.VGCore;
using BridaRix.Application;
using BridaRix.Application.Interfaces;
using BridaRix.Domain;
using QuanoLia;

namespace BridaRix
{
    /// <summary>
    /// Exporta, com filtro, as formas de um documento aberto para um arquivo de corte.
    ///
    /// O desenho nunca é alterado: cada peça vai para uma cópia descartável dentro de uma
    /// camada temporária (CopyToLayer), é preparada ali, as cópias são selecionadas e exportadas
    /// com Document.ExportEx (cdrSelection), e a camada é apagada ao fim. As opções do filtro de
    /// exportação do Corel são acionadas por reflexão.
    /// </summary>
    public partial class ExportacaoService : IExportacaoService
    {
        /// <summary>
        /// Name of the scratch layer that holds the export copies; ColetarEscopo skips any layer
        /// with this name, so leftover copies are never classified as user shapes.
        /// </summary>
        private const string NomeCamadaTemporaria = "IS_Exportacao_Temp";
        /// <summary>
        /// First name segment that TentarIdentificar maps to ElementoFuro; ElementoDoVazadorSemNome
        /// also builds its element name from this prefix.
        /// </summary>
        private const string PrefixoVazador = "Vz";
        /// <summary>
        /// First name segment that makes TentarIdentificar reject a shape outright. The comparison
        /// is case-sensitive, so "tag_x" is not rejected.
        /// </summary>
        private const string PrefixoTagTecnica = "Tag";
        private const string ElementoFuro = "Furo";
        /// <summary>
        /// Used twice: as the outline width in mm given to colour-bearing copies that have no
        /// visible outline, and as the diameter tolerance when the filter's ToleranciaMm is zero or
        /// negative.
        /// </summary>
        private const double LarguraMinimaDoContornoMm = 0.1;
        /// <summary>
        /// Base file name for items that lack a type or a model when exporting one file per piece.
        /// </summary>
        private const string ArquivoSemPeca = "Sem-peca";

        private readonly Corel.Interop.VGCore.Application _corel;
        private readonly IConfiguracoesDeNomeacaoService _configuracoesNomeacao;
        private readonly INomeacaoService _nomeacao;
        private readonly TelveLin.ICorelAutomationService _corelAutomation;

        /// <summary>
        /// Every dependency is checked here, so no other member needs to test them for null.
        /// </summary>
        public ExportacaoService(Corel.Interop.VGCore.Application corel, IConfiguracoesDeNomeacaoService configuracoesNomeacao,
            INomeacaoService nomeacao, TelveLin.ICorelAutomationService corelAutomation)
        {
            _corel = corel ?? throw new ArgumentNullException(nameof(corel));
            _configuracoesNomeacao = configuracoesNomeacao ?? throw new ArgumentNullException(nameof(configuracoesNomeacao));
            _nomeacao = nomeacao ?? throw new ArgumentNullException(nameof(nomeacao));
            _corelAutomation = corelAutomation ?? throw new ArgumentNullException(nameof(corelAutomation));
        }

        /// <summary>
        /// Only checks that some document is open; every public entry point uses it as its guard
        /// before touching ActiveDocument.
        /// </summary>
        public bool HasDoc() => _corel.Documents.Count > 0;

        /// <summary>
        /// Classifica cada forma pelo seu nome na tabela do filtro: quem estiver com "Exportar"
        /// desligado, ou sem regra de elemento, sai da lista.
        /// </summary>
        public IList<ItemDeExportacao> ClassificarFormas(IList<Shape> formas, FiltroDeExportacao filtro)
        {
            var itens = new List<ItemDeExportacao>();
            // Null arguments or the lack of a document give an empty list instead of an exception.
            if (formas == null || filtro == null || !HasDoc()) return itens;
            // Piece types and the per-piece class cache are built once per call and shared by
            // every Classificar call, so the naming service is queried at most once per piece
            // name.
            var tiposPeca = ObterTiposPeca();
            var classesPorPeca = new Dictionary<string, Dictionary<string, string>>();
            var doc = _corel.ActiveDocument;
            var unidadeOriginal = doc.Unit;
            // ResolverCorPorDiametro reads SizeWidth and SizeHeight in the document unit, so
            // millimetres are forced here. The finally block restores the user's unit even if a
            // classification throws.
            doc.Unit = cdrUnit.cdrMillimeter;
            try
            {
                foreach (var forma in formas)
                {
                    var item = Classificar(forma, filtro, tiposPeca, classesPorPeca);
                    if (item != null) itens.Add(item);
                }
            }
            finally
            {
                doc.Unit = unidadeOriginal;
            }
            return itens;
        }

        /// <summary>
        /// Opcional: recebe o andamento de cada etapa da exportação.
        /// </summary>
        public Action<string> Registrar { get; set; }

        /// <summary>
        /// Registrar may be null. Every progress message of the export goes through here, so a
        /// failing listener cannot interrupt a file half written.
        /// </summary>
        private void Log(string texto)
        {
            try { Registrar?.Invoke(texto); }
            catch { /* log não pode derrubar nem atrasar a exportação */ }
        }

        /// <summary>Monta a prévia: o que é peça, o que é vazador, o que é ignorado.</summary>
        public PreviaDeExportacao GerarPrevia(FiltroDeExportacao filtro)
        {
            var previa = new PreviaDeExportacao();
            // Each early return gives a preview that has only the reason in Escopo, no items and
            // zero ignored shapes.
            if (filtro == null) { previa.Escopo = "nenhum filtro escolhido"; return previa; }
            if (!HasDoc()) { previa.Escopo = "nenhum documento aberto"; return previa; }

            var tiposPeca = ObterTiposPeca();
            var classesPorPeca = new Dictionary<string, Dictionary<string, string>>();
            var doc = _corel.ActiveDocument;
            var unidadeOriginal = doc.Unit;
            doc.Unit = cdrUnit.cdrMillimeter; // toda a matemática do filtro é em milímetros
            try
            {
                // porSelecao only chooses the label text; the count shown is the number of leaf
                // shapes after groups are flattened, not the number of top-level objects.
                var formas = ColetarEscopo(doc, out var porSelecao);
                previa.Escopo = (porSelecao ? "seleção atual" : "página inteira") + $" ({formas.Count} objeto(s))";

                foreach (var forma in formas)
                {
                    var item = Classificar(forma, filtro, tiposPeca, classesPorPeca);
                    // A null result counts as ignored, so Ignoradas plus Itens.Count always equals
                    // the number of collected leaves.
                    if (item == null) previa.Ignoradas++;
                    else previa.Itens.Add(item);
                }
            }
            finally
            {
                doc.Unit = unidadeOriginal;
            }

            // Items without a diameter sort as 0, so within the same piece and element they appear
            // before any measured hole.
            previa.Itens = previa.Itens
                .OrderBy(i => i.Peca).ThenBy(i => i.Elemento).ThenBy(i => i.Diametro ?? 0).ToList();
            return previa;
        }

        /// <summary>
        /// A non-empty selection takes priority: only its leaves are taken. Otherwise every shape
        /// on visible, non-special layers of the active page is taken, except the scratch layer.
        /// Groups are flattened, so each leaf is classified by its own name and group names are
        /// never read.
        /// </summary>
        private List<Shape> ColetarEscopo(Document doc, out bool porSelecao)
        {
            var formas = new List<Shape>();
            var selecao = doc.SelectionRange;
            porSelecao = selecao != null && selecao.Count > 0;

            if (porSelecao)
            {
                // ShapeRange is a COM collection indexed from 1 to Count inclusive.
                for (int i = 1; i <= selecao.Count; i++)
                    AdicionarFolhas(selecao[i], formas);
            }
            else
            {
                foreach (Layer layer in doc.ActivePage.Layers)
                {
                    if (layer.IsSpecialLayer || !layer.Visible || layer.Name == NomeCamadaTemporaria)
                        continue;
                    foreach (Shape shape in layer.Shapes) AdicionarFolhas(shape, formas);
                }
            }
            return formas;
        }

        /// <summary>
        /// Recurses through nested groups to any depth; every shape that is not a group, text
        /// included, is kept as a leaf.
        /// </summary>
        private static void AdicionarFolhas(Shape shape, List<Shape> saida)
        {
            if (shape.Type == cdrShapeType.cdrGroupShape)
            {
                foreach (Shape filho in shape.Shapes) AdicionarFolhas(filho, saida);
            }
            else
            {
                saida.Add(shape);
            }
        }

        /// <summary>
        /// Any failure to read the naming configuration gives an empty list, which makes
        /// SepararPeca fall back to the first name segment as the type. Blank names are dropped
        /// because an empty type would turn the StartsWith(t + "_") test into a match on any name
        /// that begins with "_".
        /// </summary>
        private List<string> ObterTiposPeca()
        {
            try
            {
                var config = _configuracoesNomeacao.Obter();
                return (config.TiposPeca ?? new List<TipoPecaConfig>())
                    .Select(t => t.Nome).Where(n => !string.IsNullOrWhiteSpace(n)).ToList();
            }
            catch
            {
                return new List<string>();
            }
        }

        /// <summary>Retorna null quando a forma está ignorada (Tag_, desmarcada ou sem regra).</summary>
        private ItemDeExportacao Classificar(Shape forma, FiltroDeExportacao filtro,
            List<string> tiposPeca, Dictionary<string, Dictionary<string, string>> classesPorPeca)
        {
            string nome = forma.Name;
            // The name alone decides everything: a rejected or unnamed shape never reaches the
            // filter rules.
            if (!TentarIdentificar(nome, out var elemento, out var pecaTruncada)) return null;

            // Vazador "Vz_Nome": vira o elemento "VzNome" só quando o filtro tem regra para ele.
            var elementoDoVazador = ElementoDoVazadorSemNome(nome);
            // The override happens only when the filter has a rule for the built name. Example:
            // "Vz_Furo1" with a rule "VzFuro1" becomes element "VzFuro1"; without that rule it
            // stays "Furo" from TentarIdentificar. The piece remains the placeholder in both
            // cases.
            if (elementoDoVazador != null && (filtro.Elementos?.Any(r => string.Equals(
                    r.Elemento, elementoDoVazador, StringComparison.OrdinalIgnoreCase)) ?? false))
            {
                elemento = elementoDoVazador;
            }

            ItemDeExportacao item;
            // The lookup ignores case, but the item takes the rule's own spelling, so a shape
            // named "furo_..." is reported as the rule writes the element.
            var regraElemento = filtro.Elementos?.FirstOrDefault(r => string.Equals(r.Elemento,
                elemento, StringComparison.OrdinalIgnoreCase));
            if (regraElemento == null || !regraElemento.Exportar) return null;

            item = new ItemDeExportacao { Forma = forma, NomeForma = nome, Elemento = regraElemento.Elemento, Peca = pecaTruncada };
            // SepararPeca fills TipoPeca, Modelo and Numeracao; AplicarCorPorClasse and
            // NomeDoArquivo both depend on these fields being filled.
            SepararPeca(pecaTruncada, tiposPeca, item);
            // There are three colour modes. "Por diâmetro" may leave CorCmyk null and raise
            // Alerta. "Cor original" sets it to null, so PrepararCopia leaves the copy's colours
            // as they are. Any other mode text uses the rule's fixed CMYK.
            if (regraElemento.ModoCor == "Por diâmetro")
                ResolverCorPorDiametro(forma, filtro, item);
            else if (regraElemento.ModoCor == "Cor original")
            { item.CorCmyk = null; item.Situacao = "Cor original"; }
            else { item.CorCmyk = regraElemento.CorCmyk; item.Situacao = "OK"; }

            // The class colour is applied last, so a class rule overrides whatever the element
            // mode chose, including a diameter alert.
            AplicarCorPorClasse(item, filtro, classesPorPeca);
            return item;
        }

        /// <summary>
        /// The name is split at the first underscore only. Example: "Furo_Bota_Social_38_2" gives
        /// element "Furo" and rest "Bota_Social_38_2", which RemoverSufixoDeLote shortens to
        /// "Bota_Social_38". A name with no underscore gets the piece "-".
        /// </summary>
        private static bool TentarIdentificar(string nome, out string elemento, out string peca)
        {
            elemento = null;
            peca = null;
            if (string.IsNullOrWhiteSpace(nome)) return false;

            int corte = nome.IndexOf('_');
            string primeiroPedaco = corte < 0 ? nome : nome.Substring(0, corte);
            string resto = corte < 0 ? string.Empty : nome.Substring(corte + 1);

            if (primeiroPedaco == PrefixoTagTecnica) return false;

            // Any first segment equal to "Vz", including the bare name "Vz", becomes element Furo
            // with a placeholder piece; whatever follows the prefix is not used as a piece name.
            if (primeiroPedaco == PrefixoVazador)
            {
                elemento = ElementoFuro;
                peca = "(vazador sem nome de peça)";
                return true;
            }

            elemento = primeiroPedaco;
            peca = string.IsNullOrEmpty(resto) ? "-" : RemoverSufixoDeLote(resto);
            return true;
        }

        /// <summary>
        /// "Vz_Furo1" -> "VzFuro1"; "Vz_" e "Vz_Furo1_02" -> null.
        /// </summary>
        private static string ElementoDoVazadorSemNome(string nome)
        {
            // The underscore is required, so "Vz" alone or "VzFuro" returns null. The substring
            // skips the prefix plus the underscore, three characters in all.
            if (string.IsNullOrEmpty(nome) || !nome.StartsWith("Vz_", StringComparison.Ordinal))
                return null;
            string resto = nome.Substring(PrefixoVazador.Length + 1);
            // "Vz_Furo1_02" keeps an underscore in the rest, so it returns null and the shape
            // stays a plain Furo element.
            if (resto.Length == 0 || resto.IndexOf('_') >= 0) return null;
            return PrefixoVazador + resto;
        }

        private static string RemoverSufixoDeLote(string resto)
        {
            // Com quatro pedaços ou mais e os dois últimos numéricos, o último é o contador de
            // lote e sai: "NomeDaPeca_03_11_2" -> "NomeDaPeca_03_11".
            string[] pedacos = resto.Split('_');
            // Fewer than four pieces are never cut. Example: "Bota_38_1" has three pieces and
            // stays unchanged, so SepararPeca later reads "1" as its numbering and "Bota_38" as
            // type plus model.
            if (pedacos.Length >= 4 && int.TryParse(pedacos[pedacos.Length - 1], out _) &&
                int.TryParse(pedacos[pedacos.Length - 2], out _))
                return string.Join("_", pedacos, 0, pedacos.Length - 1);
            return resto;
        }

        private void AplicarCorPorClasse(ItemDeExportacao item, FiltroDeExportacao filtro,
            Dictionary<string, Dictionary<string, string>> classesPorPeca)
        {
            // Only items that SepararPeca managed to split (TipoPeca set) are looked up, so
            // unnumbered pieces never get a class colour.
            if (string.IsNullOrEmpty(item.TipoPeca) || string.IsNullOrEmpty(item.Peca)) return;

            if (!classesPorPeca.TryGetValue(item.Peca, out var classesDaPeca))
            {
                // A null answer from the naming service is cached as an empty dictionary, so that
                // piece is not queried again within the same call.
                classesDaPeca = _nomeacao.ObterClassesDaPeca(item.Peca) ?? new Dictionary<string, string>();
                classesPorPeca[item.Peca] = classesDaPeca;
            }
            // Classes are keyed by the full shape name. A shape without a class, or with an empty
            // one, keeps its element colour and status.
            if (!classesDaPeca.TryGetValue(item.NomeForma ?? string.Empty, out var classe) || string.IsNullOrEmpty(classe))
                return;

            item.Classe = classe;
            var regraClasse = filtro.Classes?.FirstOrDefault(c => string.Equals(
                c.Classe, classe, StringComparison.OrdinalIgnoreCase));
            // A class the filter does not list is still recorded in Classe, but the colour and
            // status stay as they were.
            if (regraClasse == null) return;

            // When the colours differ, the previous colour is kept for display; a null colour,
            // meaning the shape's own colours, is shown as "original".
            if (!MesmaCor(item.CorCmyk, regraClasse.CorCmyk))
            {
                item.CorAntesDaClasse = item.CorCmyk ?? "original";
                item.Situacao = $"OK (cor da classe {classe} - substituiu a do elemento)";
            }
            else
            {
                item.Situacao = "OK (cor da classe)";
            }
            item.CorCmyk = regraClasse.CorCmyk;
            // The class colour clears Alerta, so a shape that is not round or has an unmatched
            // diameter still exports coloured if its class has a rule.
            item.Alerta = false;
        }

        /// <summary>
        /// Compara pela cor convertida em RGB, em vez de comparar as duas strings cruas.
        /// </summary>
        private static bool MesmaCor(string a, string b)
        {
            // Two nulls are equal; a null and a colour never are.
            if (a == null || b == null) return a == b;
            return EscritorDeArquivoDeCorte.RgbDeCmyk(a) == EscritorDeArquivoDeCorte.RgbDeCmyk(b);
        }

        /// <summary>
        /// Divide tipo, modelo e numeração quando o nome termina numa numeração. Sem ela, nada é
        /// preenchido. O tipo é o mais longo dos tipos configurados que abre o nome; sem nenhum,
        /// vale o primeiro pedaço.
        /// </summary>
        private static void SepararPeca(string peca, List<string> tiposPeca, ItemDeExportacao item)
        {
            // Example with types ["Sapato"]: "Sapato_Social_40" has numbering 40, so semNumeracao
            // is "Sapato_Social", the type is "Sapato", the model is "Social" and the numbering is
            // "40". A configured type "Sapato_Social" would not match, because the name would have
            // to start with "Sapato_Social_".
            if (string.IsNullOrEmpty(peca)) return;

            string[] pedacos = peca.Split('_');
            // At least three pieces are needed, so "Bota_40" is left unsplit even though it ends
            // in a number.
            bool temNumeracao = pedacos.Length >= 3 && int.TryParse(pedacos[pedacos.Length - 1], out _);
            if (!temNumeracao) return;

            string semNumeracao = string.Join("_", pedacos, 0, pedacos.Length - 1);
            string tipo = tiposPeca.Where(t => semNumeracao.StartsWith(t + "_", StringComparison.Ordinal))
                .OrderByDescending(t => t.Length).FirstOrDefault() ?? pedacos[0];

            // This prevents an empty model. Example: "Bota__05" gives semNumeracao "Bota_", which
            // has length 5 = 4 + 1, so nothing is filled.
            if (semNumeracao.Length <= tipo.Length + 1)
            {
                return;
            }
            item.TipoPeca = tipo;
            item.Modelo = semNumeracao.Substring(tipo.Length + 1);
            // Parsing and printing the number again drops leading zeros, so "05" becomes "5" in
            // file names.
            item.Numeracao = int.Parse(pedacos[pedacos.Length - 1]).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Casa o diâmetro (média de largura e altura, em mm) na tabela do filtro, dentro da
        /// tolerância.
        /// </summary>
        private static void ResolverCorPorDiametro(Shape forma, FiltroDeExportacao filtro, ItemDeExportacao item)
        {
            double largura = forma.SizeWidth;
            double altura = forma.SizeHeight;
            // Example: width 10.2 and height 9.8 give a diameter of 10.00. With a tolerance of
            // 0.1, the roundness limit is Max(0.1, 0.5) = 0.5; the difference of 0.4 passes, and
            // only rules within 0.1 of 10.00 can match.
            double diametro = Math.Round((largura + altura) / 2.0, 2);
            double tolerancia = filtro.ToleranciaMm > 0 ? filtro.ToleranciaMm : LarguraMinimaDoContornoMm;
            item.Diametro = diametro;
            item.DiametroTexto = Formatar(diametro);

            // Não é redondo: sai com a cor original.
            if (Math.Abs(largura - altura) > Math.Max(tolerancia, diametro * 0.05))
            {
                // CorCmyk is not set here, so a fresh item keeps null, which means the copy keeps
                // its own colours. The size text is replaced by width × height.
                item.Alerta = true;
                item.DiametroTexto = Formatar(largura) + " × " + Formatar(altura);
                item.Situacao = "Não é redondo - sai com a cor original";
                return;
            }

            // The 1e-9 absorbs floating-point error, so a rule exactly at the tolerance edge still
            // matches. The nearest rule wins, and ties keep filter order because OrderBy is
            // stable. A null Diametros list gives no rule and raises the alert.
            var regra = filtro.Diametros?
                .Where(d => Math.Abs(d.DiametroMm - diametro) <= tolerancia + 1e-9)
                .OrderBy(d => Math.Abs(d.DiametroMm - diametro))
                .FirstOrDefault();

            if (regra == null)
            {
                item.Alerta = true;
                item.Situacao = "Diâmetro sem cor no filtro - sai com a cor original";
                return;
            }
            item.CorCmyk = regra.CorCmyk;
            item.Situacao = "OK";
        }

        /// <summary>
        /// Uses the current culture's decimal separator and at most two decimals, so 10.5 prints as
        /// "10,5" under a comma culture.
        /// </summary>
        private static string Formatar(double mm) => mm.ToString("0.##", CultureInfo.CurrentCulture);

        /// <summary>Modo em que todos os itens vão para um único arquivo.</summary>
        private const string ModoTudoNumArquivo = "Tudo num arquivo só";

        /// <summary>Exporta os itens num arquivo só ou agrupados em vários arquivos.</summary>
        public ResultadoExportacao Exportar(IList<ItemDeExportacao> itens, FiltroDeExportacao filtro, string modo, string destino, int handleJanelaDona)
        {
            GerenciadorDeLicenca.Exigir("Modelagem");
            if (!HasDoc()) throw new InvalidOperationException("Nenhum documento aberto no CorelDRAW.");
            if (filtro == null) throw new InvalidOperationException("Escolha um filtro de exportação.");
            if (itens == null || itens.Count == 0) throw new InvalidOperationException("Nada para exportar com este filtro.");
            if (string.IsNullOrWhiteSpace(destino)) throw new InvalidOperationException("Informe o destino da exportação.");

            // Resolved before any folder or file is touched, so an unsupported format fails with
            // nothing written.
            var cdrFiltro = FiltroDoCorel(filtro.Formato);
            var resultado = new ResultadoExportacao();

            IEnumerable<IGrouping<string, ItemDeExportacao>> grupos;
            // destino is a file path in this mode and a folder in the others. Every item maps to
            // that path, which gives a single group.
            if (modo == ModoTudoNumArquivo)
            {
                // Um arquivo só: o destino é o próprio arquivo.
                grupos = itens.GroupBy(i => destino, StringComparer.OrdinalIgnoreCase);
            }
            else
            {
                // Items whose computed file names are equal, ignoring case, share one file. For
                // example, every item without a type or model goes into "Sem-peca" with the
                // format's extension.
                Directory.CreateDirectory(destino);
                grupos = itens.GroupBy(
                    i => Path.Combine(destino, NomeDoArquivo(i, modo, filtro)),
                    StringComparer.OrdinalIgnoreCase);
            }

            // Only the first successful file may force the filter dialog. The flag flips only
            // after a success, so if the first group fails, the next one still opens the dialog.
            bool primeira = true;
            // Groups are processed in case-insensitive alphabetical order of their paths, which
            // sets which file gets the dialog.
            foreach (var grupo in grupos.OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    var arquivo = ExportarUmArquivo(grupo.ToList(), cdrFiltro, filtro, grupo.Key,
                        resultado.Falhas, handleJanelaDona, abrirJanelaDoFiltro: primeira);
                    resultado.Arquivos.Add(arquivo);
                    primeira = false;
                }
                catch (OperationCanceledException)
                {
                    // Cancelou na janela do filtro: cancela a exportação inteira, sem gerar as
                    // pecas pendentes. O que ja foi exportado fica.
                    if (resultado.Arquivos.Count == 0) throw;
                    resultado.Falhas.Add($"Exportação interrompida pelo usuário em {Path.GetFileName(grupo.Key)} - os arquivos seguintes não foram gerados.");
                    break;
                }
                catch (Exception ex)
                {
                    resultado.Falhas.Add($"Arquivo {Path.GetFileName(grupo.Key)}: {ex.Message}");
                }
            }

            // Succeeds only if at least one file was produced; otherwise the first ten failures
            // form the error message.
            if (resultado.Arquivos.Count == 0)
                throw new InvalidOperationException("Nenhum arquivo foi gerado.\n\n" + string.Join("\n", resultado.Falhas.Take(10)));
            return resultado;
        }

        /// <summary>Nome do arquivo de um item: "Modelo-TipoPeca", mais a numeração em "Um arquivo por peça (numeração)".</summary>
        public string NomeDoArquivo(ItemDeExportacao item, string modo, FiltroDeExportacao filtro)
        {
            // The item is ignored in this mode; the name comes from the drawing and the filter.
            if (modo == ModoTudoNumArquivo)
                return NomeSugerido(filtro);

            string extensao = ExtensaoDoFormato(filtro?.Formato);
            if (item == null || string.IsNullOrEmpty(item.TipoPeca) || string.IsNullOrEmpty(item.Modelo))
                return ArquivoSemPeca + extensao;

            // Example: model "Social", type "Sapato", numbering "40" gives "Social-Sapato", or
            // "Social-Sapato-40" in the numbering mode. Any other mode text leaves the numbering
            // out.
            string nome = item.Modelo + "-" + item.TipoPeca;
            if (modo == "Um arquivo por peça (numeração)")
                nome += "-" + item.Numeracao;
            return LimparNomeDeArquivo(nome) + extensao;
        }

        /// <summary>Troca os caracteres proibidos em nome de arquivo por hífen.</summary>
        private static string LimparNomeDeArquivo(string nome)
        {
            // Replaces one character at a time with a hyphen; Trim then removes only whitespace at
            // the ends.
            foreach (char invalido in Path.GetInvalidFileNameChars())
                nome = nome.Replace(invalido, '-');
            return nome.Trim();
        }

        /// <summary>Exporta um arquivo: copia as formas para uma camada temporária, prepara as cópias e exporta a seleção.</summary>
        private ArquivoExportado ExportarUmArquivo(List<ItemDeExportacao> itens, cdrFilter filtroDoCorel,
            FiltroDeExportacao filtro, string caminho, List<string> falhas, int handleJanelaDona, bool abrirJanelaDoFiltro)
        {
            // Any TextosComo value other than this exact text converts text shapes to curves.
            bool textosEmCurvas = filtro.TextosComo != "Manter como texto";
            Document doc = _corel.ActiveDocument;
            var arquivo = new ArquivoExportado { Caminho = caminho };

            string pasta = Path.GetDirectoryName(caminho);
            if (!string.IsNullOrEmpty(pasta)) Directory.CreateDirectory(pasta);
            // An existing file is deleted up front, so the File.Exists check after the export
            // shows whether Corel wrote it in this run.
            ApagarSeExistir(caminho);

            // A seleção e a unidade do documento são guardadas e restauradas ao fim.
            ShapeRange selecaoOriginal = null;
            // Reading the selection is guarded, so a failure there only means the selection is
            // cleared at the end instead of restored.
            try { selecaoOriginal = doc.SelectionRange; } catch { /* segue sem a seleção original */ }
            var unidadeOriginal = doc.Unit;
            doc.Unit = cdrUnit.cdrMillimeter;
            Layer camadaTemporaria = null;

            // Opened before the try; the finally block closes it exactly once, whether or not
            // preparation or the export throws.
            doc.BeginCommandGroup("Exportar peças (BridaRix)");

            // A otimização fica ligada só enquanto as cópias são preparadas.
            bool otimizacaoOriginal = _corel.Optimization;
            bool eventosOriginais = _corel.EventsEnabled;
            Log($"exportar '{Path.GetFileName(caminho)}': {itens.Count} forma(s), filtro {filtroDoCorel}, otimização ligada para preparar");
            try
            {
                // Created inside the try, so the finally block deletes it and every copy on it
                // even when preparation fails.
                camadaTemporaria = doc.ActivePage.CreateLayer(NomeCamadaTemporaria);
                _corel.Optimization = true;
                _corel.EventsEnabled = false;
                var copias = new List<Shape>();
                int copiadas = 0;
                foreach (var item in itens)
                {
                    copiadas++;
                    // Logs progress every 500 copies, which keeps large exports from flooding
                    // Registrar.
                    if (copiadas % 500 == 0) Log($"  preparadas {copiadas}/{itens.Count} cópias");
                    try
                    {
                        // A failing item is recorded in falhas and skipped; the other copies in
                        // the same file still export.
                        var copia = item.Forma.CopyToLayer(camadaTemporaria);
                        // Counts originals that were text but whose copy is not, and then, after
                        // preparation, splits the text copies between those kept as text and those
                        // converted to curves.
                        bool viraTexto = copia.Type == cdrShapeType.cdrTextShape;
                        if (item.Forma.Type == cdrShapeType.cdrTextShape && !viraTexto)
                            arquivo.TextosQueViraramOutraCoisaNaCopia++;
                        PrepararCopia(copia, item, textosEmCurvas);
                        if (viraTexto)
                        {
                            if (copia.Type == cdrShapeType.cdrTextShape) arquivo.TextosComoTexto++;
                            else arquivo.TextosEmCurvas++;
                        }
                        copias.Add(copia);
                    }
                    catch (Exception ex)
                    {
                        falhas.Add($"{item.NomeForma}: {ex.Message}");
                    }
                }
                // Restored right after preparation, before selection and export; the finally block
                // restores both values again for the exception path.
                _corel.EventsEnabled = eventosOriginais;
                _corel.Optimization = otimizacaoOriginal;
                Log($"  {copias.Count} cópia(s) preparada(s), {falhas.Count} falha(s) até aqui; otimização restaurada");
                // Thrown inside the try, so the scratch layer, selection, command group and unit
                // are still cleaned up.
                if (copias.Count == 0) throw new InvalidOperationException("Nenhuma forma pôde ser preparada para a exportação.");

                object[] copiasComoObjetos = copias.Cast<object>().ToArray();
                // CreateShapeRangeFromArray takes an object array passed by reference, which is
                // why the copies are cast first.
                ShapeRange intervaloDasCopias = _corel.ActiveDocument.CreateShapeRangeFromArray(ref copiasComoObjetos);
                Log("  selecionando as cópias...");
                // ExportEx exports cdrSelection, so the copies must replace the user's selection
                // at this point.
                intervaloDasCopias.CreateSelection();
                Log("  ExportEx...");
                try
                {
                    arquivo.TextAsCurvesNoFiltro = ExportarComOpcoes(doc, caminho, filtroDoCorel, textosEmCurvas, falhas,
                        handleJanelaDona, abrirJanelaDoFiltro, Log);
                }
                catch (OperationCanceledException) { throw; }   // cancelou na janela do filtro: nunca vira "O CorelDRAW recusou"
                catch (Exception ex)
                {
                    throw new InvalidOperationException("O CorelDRAW recusou a exportação:\n" + ex.Message, ex);
                }
                arquivo.Formas = copias.Count;
                Log("  exportado: " + arquivo.TextAsCurvesNoFiltro);
            }
            finally
            {
                _corel.EventsEnabled = eventosOriginais;
                _corel.Optimization = otimizacaoOriginal;
                Log("  apagando a camada temporária...");
                // Deleting the layer removes every copy, so the user's drawing ends as it started.
                try { camadaTemporaria?.Delete(); } catch { /* segue sem ela: nunca toca o desenho do usuário */ }
                // Restaura a seleção original do usuário.
                try
                {
                    // Restores the user's selection, or clears the selection when there was none.
                    if (selecaoOriginal != null && selecaoOriginal.Count > 0) selecaoOriginal.CreateSelection();
                    else doc.ClearSelection();
                }
                catch { /* nunca derruba a exportação por causa da seleção */ }
                doc.EndCommandGroup();
                doc.Unit = unidadeOriginal;
                Log("  limpeza concluída");
            }

            // Checked after cleanup, so a missing file is reported only once the document has been
            // restored.
            if (!File.Exists(caminho))
                throw new InvalidOperationException($"O CorelDRAW não gerou o arquivo:\n{caminho}");
            return arquivo;
        }

        private static string ExportarComOpcoes(Document doc, string caminho, cdrFilter filtroDoCorel,
            bool textosEmCurvas, List<string> falhas, int handleJanelaDona, bool abrirJanelaDoFiltro,
            Action<string> log = null)
        {
            // A no-op logger lets the body call log without null checks.
            if (log == null) log = _ => { };
            log($"    ExportEx({filtroDoCorel}, seleção) - texto {(textosEmCurvas ? "em curvas" : "mantido")}, janela do filtro {(abrirJanelaDoFiltro ? "pode abrir" : "só se preciso")}");
            // The result is held as object, and its options are read and called through
            // reflection.
            object cdrExportFilter = ((IVGDocument)doc).ExportEx(
                caminho, filtroDoCorel, cdrExportRange.cdrSelection, null, null);
            log($"    ExportEx devolveu {(cdrExportFilter == null ? "null" : cdrExportFilter.GetType().Name)}");
            if (cdrExportFilter == null)
                throw new InvalidOperationException("O CorelDRAW não abriu o filtro de exportação.");

            string textAsCurves = LerPropriedade(cdrExportFilter, "TextAsCurves");
            log("    TextAsCurves = " + textAsCurves);
            string origem = "padrão do filtro";
            // With text as curves the dialog is never shown and the filter's own setting is
            // reported as its default.
            if (!textosEmCurvas)
            {
                // When text is kept, the dialog is skipped only on later files whose filter
                // already reports false. Example: on the second file "False" skips the dialog,
                // while "True" opens it again.
                if (!abrirJanelaDoFiltro && EhFalso(textAsCurves))
                {
                    origem = "o Corel lembrou a escolha anterior";
                }
                else
                {
                    log("    abrindo a janela de opções do filtro (ShowDialog)...");
                    bool confirmou = MostrarJanelaDoFiltro(cdrExportFilter, handleJanelaDona);
                    log("    janela de opções fechada: " + (confirmou ? "OK" : "Cancelar"));
                    // Cancelling raises OperationCanceledException, which ExportarUmArquivo
                    // rethrows unwrapped and Exportar uses to stop the run.
                    if (!confirmou)
                        throw new OperationCanceledException("Exportação cancelada na janela de opções do Corel.");
                    origem = "escolhido na janela do Corel";
                    // Read again because the user may have changed the option in the dialog.
                    textAsCurves = LerPropriedade(cdrExportFilter, "TextAsCurves");
                }
                // On DXF a setting that is not false only adds a warning to falhas; the export
                // still goes on.
                if (filtroDoCorel == cdrFilter.cdrDXF && !EhFalso(textAsCurves))
                    falhas.Add(Path.GetFileName(caminho) +
                        ": o filtro DXF ficou em \"texto como curvas\" - escolha \"Texto\" na janela do Corel, senão os textos podem sumir.");
            }

            string versaoDxf = LerPropriedade(cdrExportFilter, "Version");
            log($"    Finish (versão DXF {versaoDxf}) - o Corel grava o arquivo agora...");
            // Finish is the call that writes the file to disk.
            cdrExportFilter.GetType().InvokeMember("Finish",
                System.Reflection.BindingFlags.InvokeMethod, null, cdrExportFilter, null);
            log("    Finish concluído");

            // This text is stored in ArquivoExportado.TextAsCurvesNoFiltro and shown in the log.
            return $"{textAsCurves} ({origem}; versão DXF {versaoDxf})";
        }

        /// <summary>Diz se o valor lido do filtro equivale a falso ("False" ou "0").</summary>
        private static bool EhFalso(string valor) =>
            string.Equals(valor, "False", StringComparison.OrdinalIgnoreCase) || valor == "0";

        /// <summary>
        /// Mostra a janela de opções do filtro, de preferência dona da janela informada.
        /// Retorna true em OK (ou quando a janela não devolve nada).
        /// </summary>
        private static bool MostrarJanelaDoFiltro(object cdrExportFilter, int handleJanelaDona)
        {
            // First tries ShowDialog with the owner handle; if that call throws, it calls
            // ShowDialog again with no arguments. A null return counts as OK; otherwise
            // Convert.ToBoolean decides, so a numeric 0 means cancel.
            object retorno;
            try
            {
                retorno = cdrExportFilter.GetType().InvokeMember("ShowDialog",
                    System.Reflection.BindingFlags.InvokeMethod, null, cdrExportFilter, new object[] { handleJanelaDona });
            }
            catch
            {
                retorno = cdrExportFilter.GetType().InvokeMember("ShowDialog",
                    System.Reflection.BindingFlags.InvokeMethod, null, cdrExportFilter, null);
            }
            return retorno == null || Convert.ToBoolean(retorno, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Lê uma propriedade do filtro por reflexão e a devolve como texto.
        /// </summary>
        private static string LerPropriedade(object alvo, string nome)
        {
            // Read failures become a message string instead of an exception, so logging and the
            // false test keep working.
            try
            {
                object valor = alvo.GetType().InvokeMember(nome, System.Reflection.BindingFlags.GetProperty, null, alvo, null);
                return Convert.ToString(valor, CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                return "não foi possível ler (" + ex.Message + ")";
            }
        }

        /// <summary>
        /// Text is converted when requested; kept text goes to PrepararTextoMantido. With a null
        /// colour nothing else changes. Otherwise the fill is removed and the outline takes the
        /// colour; copies with no outline or zero width get a LarguraMinimaDoContornoMm outline in
        /// that colour.
        /// </summary>
        private void PrepararCopia(Shape copia, ItemDeExportacao item, bool textoEmCurvas)
        {
            bool texto = copia.Type == cdrShapeType.cdrTextShape;
            if (texto && textoEmCurvas)
            {
                copia.ConvertToCurves();
                texto = false;
            }

            if (texto)
            {
                PrepararTextoMantido(copia, item);
                return;
            }

            if (item.CorCmyk == null) return;
            var cor = _corelAutomation.StringToCMYKColor(item.CorCmyk);

            copia.Fill.ApplyNoFill();
            if (copia.Outline.Type == cdrOutlineType.cdrNoOutline || copia.Outline.Width <= 0)
            {
                copia.Outline.SetProperties(LarguraMinimaDoContornoMm, null, cor,
                    null, null, cdrTriState.cdrUndefined, cdrTriState.cdrUndefined,
                    cdrOutlineLineCaps.cdrOutlineUndefinedLineCaps, cdrOutlineLineJoin.cdrOutlineUndefinedLineJoin,
                    -9999, 0, -1, 0, 0);
            }
            else
            {
                copia.Outline.Color = cor;
            }
        }

        /// <summary>
        /// Texto "mantido" segue como texto: recebe a cor no preenchimento e fica sem contorno.
        /// </summary>
        private void PrepararTextoMantido(Shape copia, ItemDeExportacao item)
        {
            // Without a colour, text keeps its own fill, but its outline is always removed.
            if (item.CorCmyk != null)
                copia.Fill.ApplyUniformFill(_corelAutomation.StringToCMYKColor(item.CorCmyk));
            copia.Outline.SetNoOutline();
        }

        /// <summary>
        /// A null format counts as DXF; the match ignores case, "PLT" maps to the HPGL filter, and
        /// anything else throws.
        /// </summary>
        private static cdrFilter FiltroDoCorel(string formato)
        {
            switch ((formato ?? "DXF").ToUpperInvariant())
            {
                case "DXF": return cdrFilter.cdrDXF;
                case "PLT": return cdrFilter.cdrHPGL;
                default: throw new NotSupportedException($"Formato de exportação não suportado: {formato}");
            }
        }

        /// <summary>Extensão do arquivo para o formato: ".dxf" ou ".plt" (DXF quando não informado).</summary>
        public string ExtensaoDoFormato(string formato) => FiltroDoCorel(formato) == cdrFilter.cdrDXF ? ".dxf" : ".plt";

        /// <summary>Nome pronto do arquivo único: "NomeDoDesenho_Filtro".</summary>
        public string NomeSugerido(FiltroDeExportacao filtro)
        {
            // Prefers the drawing's file name without extension, then the document name, then
            // "pecas"; any error while reading keeps the default. Example: drawing "Colecao.cdr"
            // with filter "Laser" gives "Colecao_Laser.dxf".
            string nomeBase = "pecas";
            try
            {
                if (HasDoc())
                {
                    Document doc = _corel.ActiveDocument;
                    string arquivoDoDesenho = doc.FileName;
                    if (!string.IsNullOrWhiteSpace(arquivoDoDesenho))
                        nomeBase = Path.GetFileNameWithoutExtension(arquivoDoDesenho);
                    else if (!string.IsNullOrWhiteSpace(doc.Name))
                        nomeBase = doc.Name;
                }
            }
            catch { /* fica o nome padrão */ }
            return LimparNomeDeArquivo(nomeBase + "_" + (filtro?.Nome ?? "exportacao")) + ExtensaoDoFormato(filtro?.Formato);
        }

        /// <summary>
        /// A delete that fails is rethrown with the path, so Exportar records it as that file's
        /// failure.
        /// </summary>
        private static void ApagarSeExistir(string caminho)
        {
            if (!File.Exists(caminho)) return;
            try { File.Delete(caminho); }
            catch (Exception ex) { throw new InvalidOperationException($"Não consegui substituir o arquivo (está aberto em outro programa?):\n{caminho}\n\n{ex.Message}", ex); }
        }
    }
}
