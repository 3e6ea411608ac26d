using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows;
using Corel.Interop.VGCore;
using BrineZo;
using BridaRix.Application;
using BridaRix.Application.Interfaces;
using BridaRix.Domain;

namespace BridaRix
{
    public partial class NomeacaoService : INomeacaoService
    {
        private readonly Corel.Interop.VGCore.Application _corel;
        private readonly IConfiguracoesDeNomeacaoService _configuracoes;
        private readonly TelveLin.ICorelAutomationService _corelAutomation;

        public NomeacaoService(Corel.Interop.VGCore.Application corel, IConfiguracoesDeNomeacaoService configuracoes,
            TelveLin.ICorelAutomationService corelAutomation)
        {
            _corel = corel ?? throw new ArgumentNullException(nameof(corel));
            _configuracoes = configuracoes ?? throw new ArgumentNullException(nameof(configuracoes));
            _corelAutomation = corelAutomation ?? throw new ArgumentNullException(nameof(corelAutomation));
        }

        // --- Tag-texto de âncora da peça ---
        // Tag_<NomePeca>: texto com a ficha da peça (JSON autocontido ou, no formato
        // legado, pares Chave:valor separados por "|"). _avisoDaTag captura a degradação
        // se o Corel não entregar o texto como caixa de parágrafo.
        private const string PrefixoTag = "Tag_";
        // Tag da origem de nomeação do projeto: texto "TagNomeGbos".
        private const string ElementoTagNomeGbos = "TagNomeGbos";
        private const string CorTagNomeGbosCmyk = "0,100,0,0";
        private const float TamanhoFonteTagNomeGbos = 12f;
        // Linhas extras do TEXTO da Tag da peça:
        //   "Agrupamento:<n>" = peças com o mesmo agrupamento ficam juntas;
        //   "Simetria:<Reto|Espelhado>" = espelhamento da peça.
        private const string ChaveAgrupamento = "Agrupamento:";
        private const string ChaveSimetria = "Simetria:";
        private const double LadoDaTagMm = 1.0;
        // Aviso da última gravação da Tag (degradação para texto artístico); devolvido
        // como parte da mensagem de resultado da nomeação - nunca bloqueia.
        private string _avisoDaTag;

        // Linha auxiliar do SENTIDO DO FIO da peça: "Sentido_<NomePeca>".
        private const string PrefixoSentido = "Sentido_";
        // Prefixo do elemento Contorno da peça.
        private const string PrefixoContorno = "Contorno_";
        private const string CorDoSentidoCmyk = "0,100,100,0";
        private const double EspessuraDoSentidoMm = 0.35;

        // Faixa de rotação aceita no encaixe: folga máxima e menor passo.
        public const double MaximoDeFolgaGraus = 45.0;
        public const double MenorPassoGraus = 0.5;
        // Classe "em branco" da exportação.
        public const string SemClasse = "(sem classe)";

        public bool HasDoc() => _corel.Documents.Count > 0;

        public List<string> ObterModelos() => _configuracoes.Obter().Modelos ?? new List<string>();
        public List<string> ObterClasses() => _configuracoes.Obter().Classes ?? new List<string>();
        public List<string> ObterTiposPeca() => (_configuracoes.Obter().TiposPeca ?? new List<TipoPecaConfig>()).Select(t => t.Nome).ToList();
        public List<string> ObterElementos() => _configuracoes.Obter().Elementos ?? new List<string>();

        // Numerações de 14 a 47.
        public List<int> ObterNumeracoesDisponiveis() => Enumerable.Range(14, 34).ToList();

        /// <summary>
        /// Assinatura da seleção para a LEITURA AUTOMÁTICA (polling): documento ativo + total de
        /// objetos + StaticID do PRIMEIRO (SelectionRange[1]) e do ÚLTIMO objeto da seleção.
        /// null se o Corel falhar (o polling pula a leitura).
        /// </summary>
        public string AssinaturaDaSelecao()
        {
            try
            {
                // An empty string means "no document or selection to read". That differs from
                // null, which the polling treats as a Corel failure and skips.
                if (_corel.Documents.Count == 0) return "";
                var doc = _corel.ActiveDocument;
                if (doc == null) return "";
                var selecao = doc.SelectionRange;
                int total = selecao.Count;
                string arquivo;
                // An unsaved document can throw when its file name is read. The signature then
                // carries an empty file part instead of failing the whole read.
                try { arquivo = doc.FullFileName + "|" + doc.Name; }
                catch { arquivo = ""; }   // documento sem nome salvo ainda
                if (total == 0) return arquivo + "|0";
                // Corel ranges are 1-based, so selecao[1] is the first selected object and
                // selecao[total] the last. Changing the selection order or ends changes this
                // signature.
                return arquivo + "|" + total + "|" + IdDaForma(selecao[1]) + "|" + IdDaForma(selecao[total]);
            }
            catch { return null; }
        }

        private static string IdDaForma(Shape forma)
        {
            // If StaticID cannot be read, the object's name stands in, so the signature is still
            // built.
            try { return forma.StaticID.ToString(); }
            catch { return forma.Name ?? ""; }
        }

        /// <summary>
        /// Computa os dados do primeiro objeto selecionado. A ficha da peça é lida da Tag
        /// onde quer que ela esteja no documento.
        /// </summary>
        public DadosObjeto ObterInformacoesObjeto()
        {
            if (!HasDoc()) return null;
            var sel = _corel.ActiveDocument.SelectionRange;
            if (sel.Count == 0) return null;

            // Only the first selected object is read, even when many are selected.
            var obj = sel[1];
            var dados = new DadosObjeto
            {
                NomeAtual = obj.Name ?? "(sem nome)",
                TipoObjeto = obj.Type.ToString(),
                IsGroup = obj.Type == cdrShapeType.cdrGroupShape,
                IsCurve = obj.Type == cdrShapeType.cdrCurveShape
            };

            var doc = _corel.ActiveDocument;
            Shape tag;
            string nomePeca = DeduzirNomePeca(doc, obj, out tag);
            PreencherIdentidade(dados, obj, nomePeca);

            if (nomePeca != null && tag != null)
            {
                string erro;
                var ficha = LerFicha(tag, nomePeca, out erro);
                if (erro != null) dados.DiagnosticoObjectData = erro;
                if (ficha != null)
                {
                    // A group named exactly as the piece stands for the whole piece, so it shows
                    // the Contorno element's class. Any other object shows the class stored under
                    // its own name.
                    dados.Classe = (obj.Type == cdrShapeType.cdrGroupShape && obj.Name == nomePeca)
                        ? ficha.ClasseDe(PrefixoContorno + nomePeca)
                        : ficha.ClasseDe(obj.Name);
                    dados.Versao = ficha.Versao;
                    dados.Hash = ficha.Guid;
                    dados.Agrupamento = ficha.Agrupamento;
                    dados.AgrupamentoDaNumeracao = ficha.AgrupamentoDaNumeracao;   // flag da agregação da numeração
                    dados.Simetria = SimetriaDaPeca.DaTag(ficha.Simetria);
                    dados.Rotacao = ficha.Rotacao;   // rotação no encaixe
                }
            }
            return dados;
        }

        /// <summary>
        /// Preenche Numeração/Tipo/Modelo a partir do nome da peça e o elemento a partir do
        /// nome do objeto: a Tag, a TagNomeGbos ou o grupo da nomeação -> Contorno.
        /// </summary>
        private static void PreencherIdentidade(DadosObjeto dados, Shape obj, string nomePeca)
        {
            if (string.IsNullOrEmpty(nomePeca)) return;
            string[] partes = nomePeca.Split('_');
            int numeracao;
            // The piece name must be exactly Tipo_Modelo_Numeracao with an integer last part, e.g.
            // "Frente_M01_38". Any other shape leaves the identity fields unset.
            if (partes.Length != 3 || !int.TryParse(partes[2], out numeracao)) return;
            dados.NomePeca = nomePeca;
            dados.TipoPeca = partes[0];
            dados.Modelo = partes[1];
            dados.Numeracao = numeracao;

            string nome = obj != null ? obj.Name : null;
            if (nome == null) nome = "";
            string nomeSemNumeracao = null;
            string sufixo = "_" + nomePeca;
            int posSufixo = nome.IndexOf(sufixo, StringComparison.Ordinal);
            // posSufixo > 0 keeps only a non-empty prefix. "Bolso_Frente_M01_38" gives the element
            // "Bolso". A name equal to the piece name (position 0 or not found) falls to Contorno.
            if (posSufixo > 0) nomeSemNumeracao = nome.Substring(0, posSufixo);
            // The Tag and the TagNomeGbos objects are not elements of their own; selecting them
            // reports the piece's Contorno.
            if (nomeSemNumeracao == null ||
                nomeSemNumeracao == PrefixoTag.TrimEnd('_') ||
                nomeSemNumeracao == ElementoTagNomeGbos)
                nomeSemNumeracao = "Contorno";
            dados.Elemento = nomeSemNumeracao;
        }

        /// <summary>
        /// Deduz o nome da PEÇA a partir do objeto selecionado. Candidatos, em ordem:
        ///   - o nome inteiro, se o objeto é um grupo;
        ///   - o nome a partir da 1ª "_";
        ///   - esse mesmo nome sem o último trecho numérico.
        /// Devolve o primeiro candidato que tem Tag e, por parâmetro, a Tag (em qualquer página).
        /// </summary>
        private string DeduzirNomePeca(Document doc, Shape obj, out Shape tag)
        {
            tag = null;
            string nome = obj != null ? obj.Name : null;
            if (string.IsNullOrEmpty(nome)) return null;

            var candidatos = new List<string>();
            // A group is tried under its whole name first, because the nomination group carries
            // the bare piece name.
            if (obj.Type == cdrShapeType.cdrGroupShape) candidatos.Add(nome);
            int pos = nome.IndexOf('_');
            // The guard needs at least one character before and after the first "_".
            // "Bolso_Frente_M01_38" yields the candidates "Frente_M01_38" and then "Frente_M01".
            if (pos > 0 && pos < nome.Length - 1)
            {
                string comPrefixo = nome.Substring(pos + 1);   // "PEÇA_...": a partir da 1ª "_"
                candidatos.Add(comPrefixo);
                int p2 = comPrefixo.LastIndexOf('_');
                int dummy;
                // The third candidate exists only when the last part is numeric. The parsed value
                // itself is not used.
                if (p2 > 0 && int.TryParse(comPrefixo.Substring(p2 + 1), out dummy))
                    candidatos.Add(comPrefixo.Substring(0, p2));
            }

            foreach (string c in candidatos)
            {
                // The first candidate that has a Tag wins, so the order of the list decides which
                // piece an ambiguous name belongs to.
                tag = AcharTagPorNome(doc, c);
                if (tag != null) return c;
            }
            return null;
        }

        /// <summary>
        /// Acha a Tag da peça na página ativa e, se não achar, nas demais páginas do documento.
        /// Devolve a Tag; null se não existe.
        /// </summary>
        private Shape AcharTagPorNome(Document doc, string nomePeca)
        {
            // The name search recurses into groups. When several shapes share the name, the first
            // match in Corel's 1-based range is used.
            ShapeRange encontradas = doc.ActivePage.FindShapes(PrefixoTag + nomePeca, cdrShapeType.cdrNoShape, true);
            if (encontradas.Count > 0) return encontradas[1];

            foreach (Page pag in doc.Pages)
            {
                // The active page was already searched above, so it is skipped here.
                if (pag.Index == doc.ActivePage.Index) continue;   // ativa já procurada
                encontradas = pag.FindShapes(PrefixoTag + nomePeca, cdrShapeType.cdrNoShape, true);
                if (encontradas.Count > 0) return encontradas[1];
            }
            return null;
        }

        /// <summary>
        /// Desdobra um texto de Tag legada em seus pares Chave:valor separados por "|"
        /// (Classe, Versao, GUID e Marca).
        /// </summary>
        private void ParsearTextoDaTag(string texto, out string classe, out string versao, out string guid, out bool marcaAplicada)
        {
            classe = null; versao = null; guid = null; marcaAplicada = false;
            if (string.IsNullOrEmpty(texto)) return;
            string[] partes = texto.Split('|');
            foreach (string p in partes)
            {
                if (p.StartsWith("Classe:")) classe = p.Substring("Classe:".Length);
                else if (p.StartsWith("Versao:")) versao = p.Substring("Versao:".Length);
                else if (p.StartsWith("GUID:")) guid = p.Substring("GUID:".Length);
                else if (p.StartsWith("Marca:")) marcaAplicada = p.Substring("Marca:".Length) == "sim";
            }
        }

        /// <summary>Extrai "Agrupamento:<n>" do TEXTO da Tag; null se a linha não existe
        /// ou o número não é positivo.</summary>
        private int? ExtrairAgrupamentoDaTag(string texto)
        {
            if (string.IsNullOrEmpty(texto)) return null;
            foreach (string p in texto.Split('|'))
            {
                int n;
                if (p.StartsWith(ChaveAgrupamento) &&
                    int.TryParse(p.Substring(ChaveAgrupamento.Length), out n) && n > 0)
                    return n;
            }
            return null;
        }

        /// <summary>Extrai "Simetria:<Reto|Espelhado>" do TEXTO da Tag; null se ausente.</summary>
        private string ExtrairSimetriaDaTag(string texto)
        {
            if (string.IsNullOrEmpty(texto)) return null;
            foreach (string p in texto.Split('|'))
            {
                if (p.StartsWith(ChaveSimetria))
                    return SimetriaDaPeca.DaTag(p.Substring(ChaveSimetria.Length));
            }
            return null;
        }

        /// <summary>
        /// Lê a FICHA DA PEÇA da Tag-texto: JSON autocontido ou, na TAG LEGADA, pares
        /// Chave:valor no próprio texto. Ficha vazia se a Tag não tem texto; null se o
        /// texto não pôde ser lido.
        /// </summary>
        /// <param name="erro">Aviso de diagnóstico (a Tag existe mas o texto não foi lido).</param>
        private FichaDaPeca LerFicha(Shape tag, string nomePeca, out string erro)
        {
            erro = null;
            string bruto;
            try
            {
                bruto = tag?.Text?.Story?.Text;
            }
            catch (Exception ex)
            {
                erro = ex.Message; return null;
            }
            // A blank Tag gives an empty ficha, not null. Callers treat only null as an unreadable
            // Tag.
            if (string.IsNullOrWhiteSpace(bruto)) return new FichaDaPeca();

            string texto = bruto.Trim();
            // After trimming, a leading "{" is the only sign of the JSON format. Everything else
            // is parsed as the legacy key:value text.
            if (texto.StartsWith("{"))
            {
                // JSON autocontido na Tag
                try
                {
                    var s = new JavaScriptSerializer();
                    var ficha = s.Deserialize<FichaDaPeca>(texto) ?? new FichaDaPeca();
                    // Elementos is made non-null so callers can iterate it without checks, even
                    // when the JSON has no such field.
                    if (ficha.Elementos == null)
                        ficha.Elementos = new Dictionary<string, FichaDoElemento>();
                    return ficha;
                }
                catch (Exception ex)
                {
                    erro = "Ficha (JSON) da Tag ilegível: " + ex.Message; return null;
                }
            }
            // TAG LEGADA: a ficha é o próprio TEXTO da Tag -
            // "Classe:<t>|Versao:<n>|GUID:<g>[|Marca:sim|Agrupamento:<n>|Simetria:<Reto|Espelhado>]".
            string classeTxt, versaoTxt, guidTxt;
            bool marcaTxt;
            ParsearTextoDaTag(texto, out classeTxt, out versaoTxt, out guidTxt, out marcaTxt);
            var fichaLegada = new FichaDaPeca
            {
                Guid = guidTxt,
                Versao = versaoTxt,
                Agrupamento = ExtrairAgrupamentoDaTag(texto),
                Simetria = SimetriaDaPeca.ParaTag(ExtrairSimetriaDaTag(texto)),
                MarcaAplicada = marcaTxt
            };
            // In the legacy text the single class belongs to the piece's Contorno element.
            fichaLegada.DefinirClasse(PrefixoContorno + nomePeca, classeTxt);
            return fichaLegada;
        }

        /// <summary>Cria o Tag_<nome> como texto de caixa de parágrafo no ponto dado, na
        /// camada Tecnica; se o Corel não devolver o texto inteiro, cai para texto artístico
        /// e registra o aviso.</summary>
        private Shape CriarTagComFicha(Document doc, string nomePeca, FichaDaPeca ficha, double cxMm, double cyMm)
        {
            // VersaoFicha 1 marks the serialized ficha as the self-contained JSON format.
            ficha.VersaoFicha = 1;   // JSON autocontido
            string payload = new JavaScriptSerializer().Serialize(ficha);
            Layer lt = GarantirCamada(doc, "Tecnica");
            cdrUnit unidade = doc.Unit;
            // The coordinates below are in millimetres. The document's own unit is restored in
            // finally, even when creation throws.
            doc.Unit = cdrUnit.cdrMillimeter;
            try
            {
                Shape tag = null;
                // Caixa quadrada de lado fixo no ponto dado: o texto flui DENTRO dela.
                double meio = LadoDaTagMm / 2.0;
                try
                {
                    // The corners are left, top, right, bottom around the given centre. With
                    // cx=100 and cy=50 the 1 mm box spans (99.5, 50.5) to (100.5, 49.5), and the 1
                    // pt text flows inside it.
                    tag = lt.CreateParagraphText(
                        cxMm - meio, cyMm + meio, cxMm + meio, cyMm - meio,
                        payload, cdrTextLanguage.cdrLanguageNone, cdrTextCharSet.cdrCharSetMixed,
                        "Arial", 1.0f,
                        cdrTriState.cdrUndefined, cdrTriState.cdrUndefined,
                        cdrFontLine.cdrMixedFontLine, cdrAlignment.cdrMixedAlignment);
                    // Verificação: se o Corel não devolver o texto inteiro, cair no legado.
                    if (!TextoDaTagCompleto(tag, payload))
                    {
                        try { tag.Delete(); } catch { }
                        tag = null;
                        _avisoDaTag = "Aviso: o Corel não devolveu o texto inteiro da Tag em " +
                                      "caixa de parágrafo - a Tag foi gravada como texto artístico " +
                                      "(formato anterior).";
                    }
                }
                catch (Exception ex)
                {
                    tag = null;
                    _avisoDaTag = "Aviso: não foi possível criar a Tag como texto de parágrafo (" +
                                  ex.Message + ") - gravada como texto artístico (formato anterior).";
                }
                // Artistic text is placed at the point itself with a 3 pt font. Both failure paths
                // end here.
                if (tag == null)
                    tag = lt.CreateArtisticText(cxMm, cyMm, payload,
                        cdrTextLanguage.cdrLanguageNone, cdrTextCharSet.cdrCharSetMixed,
                        "Arial", 3.0f,
                        cdrTriState.cdrUndefined, cdrTriState.cdrUndefined,
                        cdrFontLine.cdrMixedFontLine, cdrAlignment.cdrMixedAlignment);

                // The name is set last, so the Tag is found by PrefixoTag whichever text type was
                // created.
                tag.Name = PrefixoTag + nomePeca;
                return tag;
            }
            finally { doc.Unit = unidade; }
        }

        /// <summary>Verdadeiro se o texto relido da Tag recém-criada é o esperado inteiro.</summary>
        private static bool TextoDaTagCompleto(Shape tag, string esperado)
        {
            try
            {
                string lido = tag?.Text?.Story?.Text;
                // Both sides are trimmed, so only leading or trailing whitespace may differ.
                return lido != null && lido.Trim() == esperado.Trim();
            }
            catch { return false; }
        }

        private static bool EhTagDeParagrafo(Shape tag)
        {
            try
            {
                return tag != null && tag.Type == cdrShapeType.cdrTextShape &&
                       tag.Text.Type == cdrTextType.cdrParagraphText;
            }
            catch { return false; }
        }

        /// <summary>Posição da nova Tag: centro da Tag antiga se ela é de parágrafo; senão o
        /// centro do Contorno; senão a tag antiga como referência.</summary>
        private void CentroDaNovaTag(Document doc, string nomePeca, Shape tagAntiga, Shape contorno,
            out double cxMm, out double cyMm)
        {
            cxMm = 0; cyMm = 0;
            cdrUnit unidade = doc.Unit; doc.Unit = cdrUnit.cdrMillimeter;
            try
            {
                Shape referencia;
                // A paragraph Tag keeps its own position. Otherwise the Contorno's centre is used,
                // falling back to the old Tag's centre.
                if (EhTagDeParagrafo(tagAntiga)) referencia = tagAntiga;
                else
                {
                    if (contorno == null)
                    {
                        // When no Contorno is passed, only the active page is searched for it,
                        // unlike the Tag lookup.
                        var cs = doc.ActivePage.FindShapes(PrefixoContorno + nomePeca, cdrShapeType.cdrNoShape, true);
                        if (cs.Count > 0) contorno = cs[1];
                    }
                    referencia = contorno ?? tagAntiga;
                }
                // Any failure, or no reference at all, leaves the centre at (0,0) mm.
                if (referencia != null) { cxMm = referencia.CenterX; cyMm = referencia.CenterY; }
            }
            catch { /* deixa (0,0) */ }
            finally { doc.Unit = unidade; }
        }

        private string ComAvisoDaTag(string mensagem)
        {
            if (_avisoDaTag == null) return mensagem;
            string msg = mensagem + "\n\n" + _avisoDaTag;
            // The warning is cleared once it is attached, so it appears in exactly one result
            // message.
            _avisoDaTag = null;   // o aviso segue uma única mensagem de resultado
            return msg;
        }

        /// <summary>
        /// Classes por elemento da peça nomeada, lidas da Tag sem regravar nada.
        /// Vazio se a peça não é reconhecida.
        /// </summary>
        public Dictionary<string, string> ObterClassesDaPeca(string nomePeca)
        {
            var classes = new Dictionary<string, string>();
            // With no document or no name, an empty dictionary is returned, never null.
            if (!HasDoc() || string.IsNullOrEmpty(nomePeca)) return classes;
            try
            {
                var doc = _corel.ActiveDocument;
                Shape tag = AcharTagPorNome(doc, nomePeca);
                if (tag == null) return classes;
                string erroLeitura;
                var ficha = LerFicha(tag, nomePeca, out erroLeitura);
                if (ficha?.Elementos == null) return classes;
                foreach (var par in ficha.Elementos)
                    if (!string.IsNullOrWhiteSpace(par.Value?.Classe)) classes[par.Key] = par.Value.Classe;
            }
            catch { /* peça ilegível = sem classes */ }
            return classes;
        }

        /// <summary>Ficha LIDA da Tag da peça SEM regravar nada; null se a peça não é
        /// reconhecida.</summary>
        public FichaDaPeca ObterFichaDaPeca(string nomePeca)
        {
            if (!HasDoc() || string.IsNullOrEmpty(nomePeca)) return null;
            try
            {
                Shape tag = AcharTagPorNome(_corel.ActiveDocument, nomePeca);
                if (tag == null) return null;
                string erroLeitura;
                return LerFicha(tag, nomePeca, out erroLeitura);
            }
            catch { return null; }
        }

        /// <summary>
        /// Grava a rotação no encaixe na ficha de cada peça selecionada (null limpa a
        /// rotação). Peça sem Tag é contada como não reconhecida.
        /// </summary>
        public ResultadoNomeacao DefinirRotacaoNoEncaixe(RotacaoNoEncaixe rotacao)
        {
            if (!HasDoc()) return ResultadoNomeacao.Erro("Nenhum documento aberto.");
            var doc = _corel.ActiveDocument;
            var sel = doc.SelectionRange;
            if (sel.Count == 0)
                return ResultadoNomeacao.Erro("Selecione a(s) peça(s): o grupo, o Contorno ou qualquer elemento já nomeado de cada peça.");

            // Substituição: a rotação nova sobrescreve a anterior e a ficha inteira é
            // regravada no mesmo lugar.
            var feitas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var nomes = new List<string>();
            var semNome = new List<string>();
            var falhas = new List<string>();
            int naoReconhecidas = 0;

            foreach (Shape obj in sel)
            {
                Shape tag;
                string nomePeca = DeduzirNomePeca(doc, obj, out tag);
                // This counts selected objects, not pieces, so one unnamed group counts once
                // however many children it has.
                if (nomePeca == null || tag == null) { naoReconhecidas++; continue; }
                if (!feitas.Add(nomePeca)) continue;   // 1ª ocorrência da peça

                string erroLeitura;
                var ficha = LerFicha(tag, nomePeca, out erroLeitura);
                if (ficha == null) { falhas.Add(nomePeca + ": ficha ilegível (" + erroLeitura + ")"); continue; }

                // Each ficha gets its own copy, so the pieces do not share one rotation object.
                ficha.Rotacao = rotacao?.Copiar();   // null = limpa a rotação do encaixe

                string erroEscrita;
                if (!RegravarFichaNoLugar(tag, ficha, out erroEscrita)) { falhas.Add(nomePeca + ": " + erroEscrita); continue; }
                nomes.Add(nomePeca);

                // SEGUE O SENTIDO sem seta de fio: avisar.
                if (rotacao != null && rotacao.Modo == "SegueOSentido" && !TemSetaDeFio(doc, nomePeca)) semNome.Add(nomePeca);
            }

            var sb = new StringBuilder();
            string descricao = rotacao == null ? "configuração geral" : rotacao.Descrever();
            if (nomes.Count > 0)
                sb.AppendLine("Rotação no encaixe \"" + descricao + "\" gravada em " + nomes.Count + " peça(s).");
            if (semNome.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Atenção: " + semNome.Count + " peça(s) não têm seta de fio (elemento \"Sentido\") - no encaixe será assumido o eixo horizontal do desenho:");
                // Lists are cut to the first 15 names to keep the message readable. The totals
                // still count every piece.
                foreach (string n in semNome.Take(15)) sb.AppendLine("  - " + n);
                sb.AppendLine("Desenhe uma linha do início para a ponta no sentido do material e nomeie como elemento \"Sentido\".");
            }
            if (falhas.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Não gravado em " + falhas.Count + " peça(s):");
                foreach (string f in falhas.Take(15)) sb.AppendLine("  - " + f);
            }
            if (naoReconhecidas > 0)
            {
                sb.AppendLine();
                sb.AppendLine(naoReconhecidas + " objeto(s) da seleção não pertencem a uma peça nomeada (sem Tag) - ignorados.");
            }
            string msg = sb.ToString().Trim();
            // This covers a selection where nothing at all was reported.
            if (nomes.Count == 0 && msg.Length == 0) msg = "Nenhuma peça reconhecida na seleção.";
            // Any written piece makes the result a success, even when other pieces failed or were
            // skipped.
            return nomes.Count > 0
                ? ResultadoNomeacao.Sucesso(msg)
                : ResultadoNomeacao.Erro(msg);
        }

        /// <summary>
        /// Agrupamento próprio da peça: sem modo -> null; modo não personalizado -> só o modo;
        /// personalizado -> os números da regra mais a numeração da peça, distintos e ordenados.
        /// </summary>
        private static AgrupamentoDaPeca AgrupamentoParaAPeca(AgrupamentoDaPeca regra, int? numeracaoDaPeca)
        {
            if (regra == null || string.IsNullOrEmpty(regra.Modo)) return null;
            // Non-custom modes carry no numbers, only the mode.
            if (!regra.EhPersonalizado()) return new AgrupamentoDaPeca { Modo = regra.Modo };
            var numeros = new List<int>(regra.Numeros ?? new List<int>());
            // Example: rule [38, 36] for piece 40 gives [36, 38, 40]. For piece 38 it gives [36,
            // 38], since duplicates are removed.
            if (numeracaoDaPeca.HasValue) numeros.Add(numeracaoDaPeca.Value);   // a peça está em todos os grupos
            return new AgrupamentoDaPeca
            {
                Modo = "Personalizado",
                Numeros = numeros.Distinct().OrderBy(n => n).ToList()
            };
        }

        // --- Helpers ---
        private static int? NumeracaoDoNomeDaPeca(string nomePeca)
        {
            // A null name gives position -1 and so null. A name without a numeric last part also
            // gives null.
            int pos = nomePeca?.LastIndexOf('_') ?? -1;
            int n;
            if (pos > 0 && int.TryParse(nomePeca.Substring(pos + 1), out n)) return n;
            return null;
        }

    }
}
