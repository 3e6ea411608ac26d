/*
 * Places a direction arrow inside a piece's contour, records a follow-the-direction rotation rule
 * in the piece's Tag, and renames elements of the selected pieces in the active CorelDRAW
 * document. ColocarSentidoNaPeca ungroups the piece, deletes any earlier arrow, picks a point
 * inside the contour, draws the arrow and regroups everything before rewriting the Tag's record.
 * The point helpers convert between page coordinates and fractions of the contour box and pull
 * points into non-convex outlines. Renaming first runs AnalisarElementosDaSelecao to turn the
 * selection into piece/element targets plus warnings. RenomearElementos can then widen these
 * targets to other numberings, registers the new element name, and applies every rename inside one
 * undo group.
 */
using Corel.Interop.VGCore;
using BridaRix.Application.Interfaces;
using BridaRix.Domain;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace BridaRix
{
    public partial class NomeacaoService : INomeacaoService
    {
        /// <summary>
        /// Grava o nó de sentido de uma peça: uma seta que aponta o sentido do fio, com o nome Sentido_&lt;peça&gt;, dentro do
        /// contorno e no grupo da peça. Uma seta anterior da mesma peça é apagada (e a posição dela reaproveitada quando não houve clique).
        /// Depois a regra de giro da ficha da peça passa a seguir o sentido. Devolve um aviso, ou null.
        /// </summary>
        private string ColocarSentidoNaPeca(
            Document doc, string nomePeca, bool clicada, double u, double v, double anguloGraus, bool podeInverter,
            List<string> tiposPeca,
            double? folgaGraus = null, double? passoGraus = null)
        {
            // The last argument asks for a recursive search, so a contour nested inside the piece
            // group is found too; a missing contour is the one case that throws instead of
            // returning a warning.
            ShapeRange resultContorno = ((IVGPage)doc.ActivePage).FindShapes(PrefixoContorno + nomePeca, cdrShapeType.cdrNoShape, true);
            if (resultContorno.Count == 0) throw new InvalidOperationException("Contorno não encontrado nesta página.");

            // ShapeRange is indexed from 1; if several shapes share the name, the first is used.
            Shape contorno = resultContorno[1];

            Shape pecaGrupo = AcharPecaPorNome(doc, nomePeca);
            // A grouped piece is broken into its leaves so the old arrow can be removed and the
            // group rebuilt with the new one; an ungrouped piece starts from the contour alone.
            List<Shape> recursos = pecaGrupo != null && pecaGrupo.Type == cdrShapeType.cdrGroupShape
                ? DesagruparEColetarFolhas(pecaGrupo)
                : new List<Shape> { contorno };

            double? clickX = null, clickY = null;
            // The ToList copy lets the loop remove items from recursos while iterating, and this
            // prefix match ignores case.
            foreach (Shape velho in recursos.Where(m => (m.Name ?? "").StartsWith(PrefixoSentido + nomePeca, StringComparison.OrdinalIgnoreCase)).ToList())
            {
                // Only the last deleted arrow's centre survives; failures to read or delete are
                // swallowed so removal from the list still happens.
                try { clickX = velho.CenterX; clickY = velho.CenterY; } catch { }
                try { velho.Delete(); } catch { }
                recursos.Remove(velho);
            }

            double esqMM = contorno.LeftX;
            double baixoMM = contorno.BottomY;
            double larguraMM = contorno.SizeWidth;
            double alturaMM = contorno.SizeHeight;

            double cx;
            double cy;
            // An arrow placed without a click keeps the old arrow's spot; otherwise u,v are
            // fractions of the contour box, e.g. left 10, width 40, u 0.25 gives cx 20.
            if (!clicada && clickX.HasValue)
            {
                cx = clickX.Value;
                cy = clickY.Value;
            }
            else
            {
                cx = esqMM + u * larguraMM;
                cy = baixoMM + v * alturaMM;
            }
            // Box-based points can fall outside hook or crescent outlines, so they are moved to
            // the nearest inner grid point.
            if (!Dentro(contorno, cx, cy)) PontoDentro(contorno, esqMM, baixoMM, larguraMM, alturaMM, out cx, out cy);

            double berco = anguloGraus * Math.PI / 180.0;
            double cosA = Math.Cos(berco);
            double sinA = Math.Sin(berco);
            // Half the box's extent projected on the arrow direction, clamped to 8..120: a 100×40
            // box gives 50 at 0° and 20 at 90°.
            double comprimento = Math.Max(8, Math.Min(120, 0.5 * (Math.Abs(larguraMM * cosA) + Math.Abs(alturaMM * sinA))));
            // The shaft is centred on (cx, cy), with (x2, y2) as the tip.
            double x1 = cx - cosA * comprimento / 2.0, y1 = cy - sinA * comprimento / 2.0;
            double x2 = cx + cosA * comprimento / 2.0, y2 = cy + sinA * comprimento / 2.0;
            // Barb length is 18% of the shaft, clamped to 2..8; a 50-long shaft gives 9, clamped
            // to 8.
            double comprVez = Math.Max(2.0, Math.Min(8.0, comprimento * 0.18));

            Curve sc = doc.CreateCurve();
            SubPath sub = sc.CreateSubPath(x1, y1);
            sub.AppendLineSegment(x2, y2, false);
            // The barbs open ±0.5 rad around the reverse direction, so the head points along
            // anguloGraus.
            double va1 = berco + Math.PI - 0.5, va2 = berco + Math.PI + 0.5;
            // The head is a second subpath drawn barb, tip, barb.
            SubPath vez = sc.CreateSubPath(x2 + comprVez * Math.Cos(va1), y2 + comprVez * Math.Sin(va1));
            vez.AppendLineSegment(x2, y2, false);
            vez.AppendLineSegment(x2 + comprVez * Math.Cos(va2), y2 + comprVez * Math.Sin(va2), false);

            // The arrow is created on the contour's layer, falling back to the active layer when
            // the contour reports none.
            Layer camada = contorno.Layer ?? doc.ActiveLayer;
            Shape gravado = camada.CreateCurve(sc);
            gravado.Name = PrefixoSentido + nomePeca;
            // Styling failures are ignored; the arrow still exists and keeps its name.
            try { gravado.Fill.ApplyNoFill(); } catch { }
            try
            {
                gravado.Outline.Width = EspessuraDoSentidoMm;
                gravado.Outline.Color = _corelAutomation.StringToCMYKColor(CorDoSentidoCmyk);
            }
            catch { }

            // Only a name that splits into a registered type and a number moves the arrow, and
            // later the rebuilt group, to that type's layer.
            bool separou = TentarSepararNomePeca(nomePeca, tiposPeca, out string tipoPeca, out int numeracao);
            if (separou) MoverParaCamadaDaPeca(doc, gravado, tipoPeca);

            // The arrow joins the leaves before regrouping, so it ends up inside the piece group.
            recursos.Add(gravado);
            Shape novoGrupo = ReconstruirHierarquia(doc, recursos, nomePeca);
            if (novoGrupo != null && separou) MoverParaCamadaDaPeca(doc, novoGrupo, tipoPeca);

            // From here on problems are returned as warnings: the arrow stays drawn even if the
            // rule cannot be recorded.
            Shape tag = AcharTagPorNome(doc, nomePeca);
            if (tag == null)
                return "seta posta, mas a peça não tem Tag - renomeie o Contorno para o encaixe usar o sentido.";

            FichaDaPeca ficha = LerFicha(tag, nomePeca, out string err);
            if (ficha == null) return "seta posta, mas a ficha não pôde ser lida (" + err + ").";

            RotacaoNoEncaixe antes = ficha.Rotacao;
            // The new rule replaces the old one. Explicit tolerance and step win; otherwise they
            // carry over only from an earlier SegueOSentido rule, else 0.
            ficha.Rotacao = new RotacaoNoEncaixe
            {
                Modo = "SegueOSentido",
                PodeInverter = podeInverter,
                ToleranciaGraus = folgaGraus ?? (antes != null && antes.Modo == "SegueOSentido" ? antes.ToleranciaGraus : 0),
                PassoGraus = passoGraus ?? (antes != null && antes.Modo == "SegueOSentido" ? antes.PassoGraus : 0)
            };
            if (!RegravarFichaNoLugar(tag, ficha, out string err2))
                return "seta posta, mas a regra do encaixe não foi gravada na ficha (" + err2 + ").";

            // Null means nothing to report; only a switch away from Livre produces a notice.
            return antes != null && antes.Modo == "Livre"
                ? "estava com rotação livre - agora segue o sentido."
                : null;
        }

        /// <summary>Os contornos da página, na ordem em que estão (de baixo pra cima).</summary>
        private static List<Shape> ContornosDaPagina(Document doc)
        {
            List<Shape> lista = new List<Shape>();
            // Names that fail to read count as empty, and groups are skipped so a group named like
            // a contour is not taken as the outline; this prefix test is case-sensitive.
            foreach (Shape s in ((IVGPage)doc.ActivePage).FindShapes(null, cdrShapeType.cdrNoShape, true))
            {
                string nome = null;
                try { nome = s.Name; } catch { }
                if (!string.IsNullOrEmpty(nome) && nome.StartsWith(PrefixoContorno, StringComparison.Ordinal) && s.Type != cdrShapeType.cdrGroupShape)
                    lista.Add(s);
            }
            return lista;
        }

        /// <summary>O contorno de peça que tem o ponto dentro - o de menor área, quando mais de um contém o ponto.</summary>
        private static Shape ContornoNoPonto(List<Shape> contornos, double x, double y)
        {
            Shape achado = null;
            double menor = double.MaxValue;
            foreach (Shape c in contornos)
            {
                double l, b, w, h;
                try { l = c.LeftX; b = c.BottomY; w = c.SizeWidth; h = c.SizeHeight; } catch { continue; }
                // The cheap box test runs first, and IsOnShape is called only for points inside
                // the box.
                if (x < l || x > l + w || y < b || y > b + h) continue;
                if (!Dentro(c, x, y)) continue;
                // Smallest box area wins, so a contour nested inside another is chosen over its
                // container; null when no contour holds the point.
                if (w * h < menor) { menor = w * h; achado = c; }
            }
            return achado;
        }

        /// <summary>Se o ponto está dentro da figura (a borda vale como dentro).</summary>
        private static bool Dentro(Shape forma, double x, double y)
        {
            // A failing hit test counts as inside, so callers fall back on box tests alone.
            try { return ((IVGShape)forma).IsOnShape(x, y, -1) != cdrPositionOfPointOverShape.cdrOutsideShape; }
            catch { return true; }
        }

        /// <summary>Um ponto dentro da figura, o mais perto possível do centro da caixa - pras peças em formato de gancho/meia-lua, em que o centro da caixa fica fora.</summary>
        private static void PontoDentro(Shape forma, double x0, double y0, double w, double h, out double cx, out double cy)
        {
            // The box centre is the result if no grid point is inside.
            cx = x0 + w / 2; cy = y0 + h / 2;
            double melhor = double.MaxValue;
            // A 9×9 grid at tenths 0.1..0.9; the closest inner point to the centre wins, and since
            // i=j=5 is the centre, an inside centre is kept with distance 0.
            for (int i = 1; i <= 9; i++)
                for (int j = 1; j <= 9; j++)
                {
                    double tx = x0 + w * i / 10.0, ty = y0 + h * j / 10.0;
                    double d2 = Math.Pow(tx - (x0 + w / 2), 2) + Math.Pow(ty - (y0 + h / 2), 2);
                    if (d2 < melhor && Dentro(forma, tx, ty)) { melhor = d2; cx = tx; cy = ty; }
                }
        }

        /// <summary>A posição do ponto como frações (0 a 1) da caixa do contorno - relativa à peça, tanto faz onde ela está.</summary>
        private static void PosicaoRelativa(Shape contorno, double x, double y, out double u, out double v)
        {
            // The 1e-6 floor avoids dividing by zero for a flat contour.
            double w = Math.Max(1e-6, contorno.SizeWidth);
            double h = Math.Max(1e-6, contorno.SizeHeight);
            // This is the inverse of the u,v placement: x at left+30 on a 60-wide box gives u 0.5;
            // points outside are clamped to 0 or 1.
            u = Math.Max(0, Math.Min(1, (x - contorno.LeftX) / w));
            v = Math.Max(0, Math.Min(1, (y - contorno.BottomY) / h));
        }

        /// <summary>As peças com o mesmo nome em outras numerações (ex.: A_05 e A_06), a partir dos contornos da página.</summary>
        private static IEnumerable<string> OutrasNumeracoes(List<Shape> contornos, string nomePeca)
        {
            // The name must end in "_" plus an integer (A_05); otherwise nothing is yielded.
            // Checks run lazily, when the result is enumerated.
            int sep = nomePeca.LastIndexOf('_');
            if (sep <= 0) yield break;
            if (!int.TryParse(nomePeca.Substring(sep + 1), out int n)) yield break;
            string prefixo = PrefixoContorno + nomePeca.Substring(0, sep + 1);
            foreach (Shape c in contornos)
            {
                string chave = c.Name;
                if (!chave.StartsWith(prefixo, StringComparison.Ordinal)) continue;
                string suf = chave.Substring(prefixo.Length);
                // Any integer suffix matches, so the piece itself is yielded too when its contour
                // is in the list.
                if (int.TryParse(suf, out n)) yield return chave.Substring(PrefixoContorno.Length);
            }
        }

        /// <summary>
        /// Os nomes das peças da seleção (também pelo nó de sentido selecionado), só as que têm contorno nesta página.
        /// </summary>
        private List<string> NomesDasPecasDaSelecao(Document doc, ShapeRange sel)
        {
            ConfiguracoesDeNomeacaoModel cfg = _configuracoes.Obter();
            List<string> elementos = cfg.Elementos ?? new List<string>();
            List<string> tipos = (cfg.TiposPeca ?? new List<TipoPecaConfig>()).Select(t => t.Nome).ToList();
            List<string> nomesPecas = new List<string>();
            foreach (Shape forma in sel)
            {
                string nomePeca = ResolverNomePecaDaForma(doc, forma, elementos, tipos);
                // A selected arrow stands for its piece: stripping the arrow prefix from its name
                // gives the piece name.
                if (nomePeca == null && (forma.Name ?? "").StartsWith(PrefixoSentido, StringComparison.Ordinal))
                    nomePeca = forma.Name.Substring(PrefixoSentido.Length);
                // Duplicates are dropped, and a name is kept only when its contour exists on the
                // active page.
                if (nomePeca != null && !nomesPecas.Contains(nomePeca)
                    && ((IVGPage)doc.ActivePage).FindShapes(PrefixoContorno + nomePeca, cdrShapeType.cdrNoShape, true).Count > 0)
                    nomesPecas.Add(nomePeca);
            }
            return nomesPecas;
        }

        /// <summary>Um ângulo de giro sempre na faixa de 0 a 360 graus.</summary>
        private static double Normalizar(double graus)
        {
            // C#'s % keeps the sign, so -30 stays -30 and is then shifted to 330.
            double n = graus % 360d;
            if (n < 0d) n += 360d;
            // Rounding to 2 decimals can reach 360 (359.996), which wraps to 0.
            return Math.Round(n, 2) >= 360d ? 0d : Math.Round(n, 2);
        }

        /// <summary>
        /// Rename mode of the shared analysis; reclassification passes true.
        /// </summary>
        public AnaliseDeRenomeacao AnalisarRenomeacao()
        {
            return AnalisarElementosDaSelecao(false);
        }

        /// <summary>A análise compartilhada entre Renomeação e Reclassificação: cada forma da seleção vira um alvo (peça + elemento), e o que não serve vira aviso.</summary>
        private AnaliseDeRenomeacao AnalisarElementosDaSelecao(bool paraReclassificar)
        {
            string acao = paraReclassificar ? "reclassificar" : "renomear";
            AnaliseDeRenomeacao r = new AnaliseDeRenomeacao();
            if (!HasDoc()) { r.Erro = "Nenhum documento aberto."; return r; }
            Document doc = _corel.ActiveDocument;
            ShapeRange sel = doc.SelectionRange;
            // An empty selection is an error rather than a warning.
            if (sel.Count == 0) { r.Erro = "Selecione no Corel o elemento (ou o sub-grupo do elemento) a " + acao + " - Ctrl+clique entra no grupo da peça."; return r; }

            List<string> elementos = ObterElementos();
            List<string> tipos = ObterTiposPeca();

            // The selection range is 1-based, hence 1..Count.
            for (int i = 1; i <= sel.Count; i++)
            {
                Shape forma = sel[i];
                string nome = forma.Name;
                if (string.IsNullOrEmpty(nome))
                {
                    r.Avisos.Add("Objeto sem nome ignorado (nomeie-o antes).");
                    continue;
                }

                string nomePeca = ResolverNomePecaDaForma(doc, forma, elementos, tipos);
                if (nomePeca == null)
                {
                    r.Avisos.Add("\"" + nome + "\" não segue a convenção de nomes - ignorado.");
                    continue;
                }
                // A shape named exactly like the piece is the whole piece group, not an element.
                if (nome == nomePeca)
                {
                    r.Avisos.Add("\"" + nome + "\" é a peça inteira - entre no grupo (Ctrl+clique) e selecione o elemento" + (paraReclassificar ? " (a classe da peça é a do Contorno)." : "."));
                    continue;
                }

                string elemento = ExtrairElementoConhecendoSufixo(nome, nomePeca);
                if (elemento == null)
                {
                    r.Avisos.Add("\"" + nome + "\": não deu para identificar o elemento - ignorado.");
                    continue;
                }
                // tudo que começa com Tag_ é a Tag da peça, qualquer que seja o resto do nome.
                if (nome.StartsWith(PrefixoTag)) elemento = "Tag";

                // Reclassifying refuses only the Tag; renaming refuses every entry of
                // ElementosNaoRenomeaveis.
                if (paraReclassificar ? elemento == "Tag" : ElementosNaoRenomeaveis.Contains(elemento))
                {
                    r.Avisos.Add("\"" + nome + "\": " + elemento + " não pode ser " + (paraReclassificar ? "reclassificado" : "renomeado") + " por aqui.");
                    continue;
                }

                if (!TentarSepararNomePeca(nomePeca, tipos, out string tipoPeca, out int numeracao))
                {
                    r.Avisos.Add("\"" + nomePeca + "\": tipo de peça não cadastrado - ignorado.");
                    continue;
                }

                // The name is read as element, one separator, piece name, then suffix:
                // "Furo_A_05_2" with piece A_05 gives "_2". Groups get no suffix, meaning the
                // whole element.
                string sufixo = forma.Type == cdrShapeType.cdrGroupShape ? null : nome.Substring(elemento.Length + 1 + nomePeca.Length);
                if (sufixo != null && sufixo.Length == 0) sufixo = null;

                // A null suffix covers every shape of that element. An existing null absorbs the
                // new target, and a new null widens the existing one. Equal suffixes are skipped,
                // while a different suffix adds one more target.
                AlvoDeRenomeacao jaExiste = r.Alvos.FirstOrDefault(a => a.NomePeca == nomePeca && a.Elemento == elemento);
                if (jaExiste != null)
                {
                    if (jaExiste.Sufixo == null) continue;
                    if (sufixo == null) { jaExiste.Sufixo = null; continue; }
                    if (jaExiste.Sufixo == sufixo) continue;
                }

                r.Alvos.Add(new AlvoDeRenomeacao
                {
                    NomePeca = nomePeca,
                    TipoPeca = tipoPeca,
                    Modelo = ModeloDoNomeDaPeca(nomePeca, tipoPeca),
                    Numeracao = numeracao,
                    Elemento = elemento,
                    Sufixo = sufixo
                });
            }

            // With no targets, the first six warnings become the error so the user sees why.
            if (r.Alvos.Count == 0 && r.Erro == null)
                r.Erro = r.Avisos.Count > 0
                    ? string.Join("\n", r.Avisos.Take(6))
                    : (paraReclassificar ? "Nada reclassificável na seleção." : "Nada renomeável na seleção.");

            return r;
        }


        public ResultadoNomeacao RenomearElementos(string novoElemento, bool todasAsNumeracoes)
        {
            // Null becomes empty and the name is trimmed before validation, so surrounding spaces
            // never reach the shapes.
            novoElemento = (novoElemento ?? "").Trim();
            string erroDeNome = ValidarNomeDeElemento(novoElemento);
            if (erroDeNome != null) return ResultadoNomeacao.Erro(erroDeNome);

            AnaliseDeRenomeacao analise = AnalisarRenomeacao();
            if (!analise.Ok) return ResultadoNomeacao.Erro(analise.Erro ?? "Nada renomeável na seleção.");

            Document doc = _corel.ActiveDocument;
            List<AlvoDeRenomeacao> alvos = new List<AlvoDeRenomeacao>(analise.Alvos);

            // Each target is copied to the same type and model in every available numbering where
            // that piece exists; the ToList snapshot keeps added copies from being expanded again.
            if (todasAsNumeracoes)
            {
                foreach (AlvoDeRenomeacao a in alvos.ToList())
                {
                    foreach (int n in ObterNumeracoesDisponiveis())
                    {
                        if (n == a.Numeracao || string.IsNullOrEmpty(a.Modelo)) continue;
                        string outra = $"{a.TipoPeca}_{a.Modelo}_{n}";
                        if (alvos.Any(x => x.NomePeca == outra && x.Elemento == a.Elemento)) continue;
                        if (AcharPecaPorNome(doc, outra) == null) continue;
                        alvos.Add(new AlvoDeRenomeacao
                        {
                            NomePeca = outra, TipoPeca = a.TipoPeca, Modelo = a.Modelo, Numeracao = n, Elemento = a.Elemento,
                            Sufixo = a.Sufixo
                        });
                    }
                }
            }

            // Refuses only when every target already has the new name; otherwise those are just
            // skipped below.
            if (alvos.All(a => a.Elemento == novoElemento))
                return ResultadoNomeacao.Erro("Os elementos selecionados já são \"" + novoElemento + "\".");

            // Registration happens before renaming, and its message is shown even if nothing gets
            // renamed.
            string avisoCadastro = GarantirElementoNoCadastro(novoElemento);

            StringBuilder avisos = new StringBuilder();
            int pecas = 0, formas = 0;

            // One command group makes the whole rename a single Ctrl+Z; the finally closes it even
            // if a piece throws.
            doc.BeginCommandGroup("Renomear elementos");
            try
            {
                // Grouping by piece lets RenomearNaPeca handle each piece once with all its
                // targets.
                foreach (IGrouping<string, AlvoDeRenomeacao> grupo in alvos.Where(a => a.Elemento != novoElemento).GroupBy(a => a.NomePeca))
                {
                    int feitas = RenomearNaPeca(doc, grupo.Key, grupo.First().TipoPeca, grupo.ToList(), novoElemento, out string aviso);
                    if (aviso != null) avisos.AppendLine("• " + grupo.Key + ": " + aviso);
                    if (feitas > 0) { pecas++; formas += feitas; }
                }
            }
            finally
            {
                doc.EndCommandGroup();
            }

            StringBuilder msg = new StringBuilder();
            msg.AppendLine(formas > 0
                ? string.Format("{0} forma(s) renomeada(s) para \"{1}\" em {2} peça(s).", formas, novoElemento, pecas)
                : "Nenhuma forma foi renomeada.");
            if (avisoCadastro != null) msg.AppendLine(avisoCadastro);
            if (avisos.Length > 0) { msg.AppendLine(); msg.Append(avisos); }
            // At most four ignored items are listed to keep the message short.
            if (analise.Avisos.Count > 0) { msg.AppendLine(); msg.AppendLine("Ignorados: " + string.Join(" · ", analise.Avisos.Take(4))); }
            msg.AppendLine("Ctrl+Z desfaz.");

            // Success only when at least one shape was renamed; the same text is otherwise
            // returned as an error.
            return formas > 0 ? ResultadoNomeacao.Sucesso(msg.ToString().TrimEnd()) : ResultadoNomeacao.Erro(msg.ToString().TrimEnd());
        }

        public string ValidarNomeDeElemento(string elemento)
        {
            // Checked in order: empty, "_", length over 40, then reserved names ignoring case;
            // null means valid, e.g. "Furo_2" is rejected for its "_".
            if (string.IsNullOrWhiteSpace(elemento)) return "Informe o nome do elemento.";
            if (elemento.Contains("_")) return "O nome do elemento não pode ter \"_\" - ele separa as partes do nome da forma.";
            if (elemento.Length > 40) return "O nome do elemento pode ter no máximo 40 caracteres.";
            if (ElementosNaoRenomeaveis.Any(r => string.Equals(r, elemento, StringComparison.OrdinalIgnoreCase)))
                return "\"" + elemento + "\" é reservado - escolha outro nome.";
            return null;
        }

        /// <summary>Inclui o elemento no cadastro de Elementos se ainda não estiver lá; devolve o aviso para o usuário, ou null.</summary>
        private string GarantirElementoNoCadastro(string elemento)
        {
            try
            {
                ConfiguracoesDeNomeacaoModel cfg = _configuracoes.Obter();
                if (cfg.Elementos == null) cfg.Elementos = new List<string>();
                // The comparison is case-sensitive, so "furo" is added even when "Furo" is
                // registered.
                if (cfg.Elementos.Any(e => string.Equals(e, elemento, StringComparison.Ordinal))) return null;
                cfg.Elementos.Add(elemento);
                _configuracoes.Salvar(cfg);
                return "\"" + elemento + "\" foi incluído no cadastro de Elementos (Config → Configurar Nomeação).";
            }
            catch (Exception exception)
            {
                return "Atenção: não foi possível incluir \"" + elemento + "\" no cadastro de Elementos (" + exception.Message + ") - inclua à mão em Config.";
            }
        }
    }
}
