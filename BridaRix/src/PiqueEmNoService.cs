using Corel.Interop.VGCore;
using BridaRix.Application.Interfaces;
using BridaRix.Domain.Geometria;
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;

namespace BridaRix
{
    /// <summary>
    /// Pique em nó: interrompe a linha em cada nó escolhido e insere a onda-padrão
    /// de 5 mm de base, voltada para fora da forma, no lugar do segmento
    /// removido, mesclando o resultado em um único objeto (Combine).
    ///
    /// Modos de escolha:
    ///   - Nós selecionados com a ferramenta Forma (NodeEdit) → aplica em cada nó;
    ///   - Sem nós selecionados → modo repetição até Esc.
    ///
    /// Desfazer: cada pique roda em um grupo de comandos
    /// (BeginCommandGroup/EndCommandGroup), de forma que um único CTRL+Z desfaz
    /// o pique inteiro.
    /// </summary>
    public class PiqueEmNoService : IPiqueEmNoService
    {
        private readonly Corel.Interop.VGCore.Application _corel;

        /// <summary>Raio (mm) usado para capturar um nó a partir do clique no modo repetição.</summary>
        private const double RaioDeCapturaDoNoMm = 3.0;

        /// <summary>Tolerância (mm) para identificar um subcaminho aberto que casa com o trecho do nó.</summary>
        private const double ToleranciaPontaMm = 0.3;

        /// <summary>Acima de quantos nós pedimos confirmação antes de aplicar.</summary>
        private const int LimiteSemConfirmacao = 10;

        public PiqueEmNoService(Corel.Interop.VGCore.Application corel)
        {
            if (corel == null) throw new ArgumentNullException("corel");
            _corel = corel;
        }

        public bool HasDoc()
        {
            return _corel.Documents.Count > 0;
        }

        // --- inserção -------------------------------------------------

        /// <summary>
        /// Ponto de entrada do botão "Inserir pique".
        /// </summary>
        public void InserirPique(double alturaMm)
        {
            try
            {
                if (!HasDoc())
                {
                    MessageBox.Show("Abra um documento no CorelDRAW antes de usar esta ferramenta.",
                                    "BridaRix");
                    return;
                }

                Document doc = _corel.ActiveDocument;
                // Every constant in this service is in millimetres, so the document unit is
                // switched to mm. The finally block restores the user's unit on every exit,
                // including early returns.
                cdrUnit unidadeAnterior = doc.Unit;
                doc.Unit = cdrUnit.cdrMillimeter;
                try
                {
                    // The profile is built once and reused for every node, because it depends only
                    // on the height.
                    List<double[]> perfil = MontarPerfil(alturaMm);

                    // 1) nós selecionados (ferramenta Forma, NodeEdit)
                    List<NoAlvo> selecionados = ColetarNosSelecionados(doc);
                    // Selected nodes take priority. The click-by-click mode starts only when no
                    // curve has a node selected.
                    if (selecionados.Count > 0)
                    {
                        AplicarNosSelecionados(doc, selecionados, perfil);
                        return;
                    }

                    // 2) modo repetição: clique em cada nó até terminar
                    ModoRepeticao(doc, perfil);
                }
                finally
                {
                    doc.Unit = unidadeAnterior;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erro ao inserir o pique:\n" + ex.Message,
                                "BridaRix", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Perfil do pique já na altura final (sinal aplicado), na unidade local da onda.
        /// </summary>
        private static List<double[]> MontarPerfil(double alturaMm)
        {
            // The profile is sampled in local wave units. Its x axis is mapped onto the 5 mm chord
            // later in CriarOnda.
            List<double[]> perfil = CalculadoraDeOndaDePique.AmostrarUnidadeLocal(6);
            double fator = CalculadoraDeOndaDePique.FatorDeAltura(Math.Abs(alturaMm));
            // A negative height flips the wave to the other side, on top of the outward side that
            // is chosen per shape.
            if (alturaMm < 0) fator = -fator;
            return ComposicaoDeMarcas.EscalarAltura(perfil, fator);
        }

        // --- coleta da seleção ----------------------------------------

        private List<NoAlvo> ColetarNosSelecionados(Document doc)
        {
            List<NoAlvo> alvos = new List<NoAlvo>();
            ShapeRange selecao;
            // Reading the selection can throw when nothing usable is selected. That case is
            // treated as "no nodes", which leads to the repeat mode.
            try { selecao = doc.SelectionRange; }
            catch { return alvos; }
            if (selecao == null) return alvos;

            foreach (Shape forma in selecao)
            {
                // Only curve shapes have nodes. Other shape types in the selection are ignored.
                if (forma.Type != cdrShapeType.cdrCurveShape) continue;
                NodeRange nos;
                try { nos = forma.Curve.Selection(); }
                catch { continue; }
                if (nos == null || nos.Count == 0) continue;

                foreach (Node no in nos)
                {
                    // Only the position is stored, not the Node object. Each pique rebuilds the
                    // curve, so the node is found again by coordinates.
                    alvos.Add(new NoAlvo { Forma = forma, X = no.PositionX, Y = no.PositionY });
                }
            }
            return alvos;
        }

        /// <summary>
        /// Aplica um pique em cada nó da lista. O que cada forma já recebeu fica reaplicado
        /// sobre o resultado da anterior (a referência é sempre o shape mais recente daquela forma).
        /// </summary>
        private void AplicarNosSelecionados(Document doc, List<NoAlvo> alvos, List<double[]> perfil)
        {
            // With more than 10 nodes, the user must answer Yes. Any other answer applies nothing.
            if (alvos.Count > LimiteSemConfirmacao)
            {
                MessageBoxResult r = MessageBox.Show(
                    string.Format("Há {0} nós selecionados - será aplicado um pique em CADA um deles. Continuar?", alvos.Count),
                    "BridaRix", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (r != MessageBoxResult.Yes) return;
            }

            List<string> naoAplicados = new List<string>();
            int aplicados = 0;

            // forma original → shape atualizado (muda a cada pique aplicado nela)
            Shape formaAtual = null;
            Shape referencia = null;

            foreach (NoAlvo alvo in alvos)
            {
                // The targets of one shape arrive consecutively, because the collection loops
                // shape by shape. The reference resets only when the shape changes.
                if (!ReferenceEquals(alvo.Forma, formaAtual))
                {
                    formaAtual = alvo.Forma;
                    referencia = alvo.Forma;
                }

                string erro;
                Shape novo = AplicarPique(doc, referencia, alvo.X, alvo.Y, perfil, out erro);
                if (novo != null)
                {
                    // Combine returns a new shape. Later nodes of the same shape must be applied
                    // to that result, not to the original reference.
                    referencia = novo;
                    aplicados++;
                }
                else
                {
                    // A failure does not stop the loop. Each failed node is reported with its
                    // coordinates and the reason.
                    naoAplicados.Add(string.Format("Nó em ({0:0.##}; {1:0.##}): {2}", alvo.X, alvo.Y, erro));
                }
            }

            if (naoAplicados.Count > 0)
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine(string.Format("Piques aplicados: {0}", aplicados));
                sb.AppendLine();
                sb.AppendLine(string.Format("Não aplicados ({0}):", naoAplicados.Count));
                // At most 15 failures are listed. The rest are summarised as a count, so the
                // message box stays a reasonable size.
                int mostrar = Math.Min(naoAplicados.Count, 15);
                for (int i = 0; i < mostrar; i++) sb.AppendLine("  • " + naoAplicados[i]);
                if (naoAplicados.Count > mostrar) sb.AppendLine(string.Format("  ... e mais {0}.", naoAplicados.Count - mostrar));
                MessageBox.Show(sb.ToString(), "BridaRix", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>Modo repetição: o usuário clica em cada nó; Esc encerra.</summary>
        private void ModoRepeticao(Document doc, List<double[]> perfil)
        {
            cdrTools ferramentaAnterior = cdrTools.cdrToolNone;
            bool ferramentaTrocada = false;
            // Switching to the Shape tool may fail. The flag makes sure the previous tool is
            // restored only if the switch actually happened.
            try
            {
                ferramentaAnterior = _corel.ActiveTool;
                _corel.ActiveTool = cdrTools.cdrToolNodeEdit;
                ferramentaTrocada = true;
            }
            catch { }

            try
            {
                for (; ; )
                {
                    double x, y;
                    int k;
                    int resultado = doc.GetUserClick(out x, out y, out k, LimiteSemConfirmacao, true,
                                                     cdrCursorShape.cdrCursorPickOvertarget);
                    // 1 means Esc. 0 means a click. Any other result simply waits for the next
                    // click.
                    if (resultado == 1) break;          // usuário cancelou (esc)

                    if (resultado == 0)                 // clique
                    {
                        Shape forma;
                        double nx, ny;
                        // A click with no node within 3 mm only warns the user, and the mode stays
                        // active.
                        if (!AcharNoProximo(doc, x, y, out forma, out nx, out ny))
                        {
                            MessageBox.Show(string.Format("Nenhum nó encontrado a até {0:0.#} mm do clique.\n" +
                                                          "Clique em cima ou perto de um nó, ou Esc para encerrar.",
                                                          RaioDeCapturaDoNoMm), "BridaRix");
                            continue;
                        }

                        string erro;
                        Shape resultadoPique = AplicarPique(doc, forma, nx, ny, perfil, out erro);
                        if (resultadoPique == null)
                        {
                            MessageBox.Show(erro + "\nClique em outro nó, ou Esc para encerrar.", "BridaRix");
                        }
                    }
                }
            }
            finally
            {
                if (ferramentaTrocada)
                {
                    // The previous tool is restored however the loop ends, including on an
                    // exception.
                    try { _corel.ActiveTool = ferramentaAnterior; } catch { }
                }
            }
        }

        /// <summary>
        /// Localiza o nó de contorno mais próximo do ponto, dentro do raio de captura.
        /// A busca reaproveita o próprio motor de seleção do Corel (SelectShapesAtPoint).
        /// </summary>
        private bool AcharNoProximo(Document doc, double x, double y, out Shape forma, out double nx, out double ny)
        {
            forma = null; nx = 0; ny = 0;

            // Corel's hit test, with the capture radius as tolerance, narrows the search to the
            // shapes near the click.
            Shape prateleira = ((IVGPage)doc.ActivePage).SelectShapesAtPoint(x, y, true, RaioDeCapturaDoNoMm);
            if (prateleira == null || prateleira.Shapes.Count == 0) return false;

            double melhor = double.MaxValue;
            for (int i = 1; i <= prateleira.Shapes.Count; i++)
            {
                Shape s = prateleira.Shapes[i];
                // Only curve shapes are searched. Among them, the closest node of all shapes wins.
                if (s.Type != cdrShapeType.cdrCurveShape || s.Curve == null) continue;

                foreach (SubPath sp in s.Curve.SubPaths)
                {
                    foreach (Node no in sp.Nodes)
                    {
                        double d = Dist(no.PositionX, no.PositionY, x, y);
                        if (d < melhor)
                        {
                            melhor = d;
                            forma = s;
                            nx = no.PositionX;
                            ny = no.PositionY;
                        }
                    }
                }
            }
            // The hit test can return shapes whose nearest node is still farther than 3 mm, so the
            // distance is checked again.
            return forma != null && melhor <= RaioDeCapturaDoNoMm;
        }

        /// <summary>
        /// Aplica o pique em UM nó (nx, ny) dentro da forma. Retorna null se não foi possível.
        /// </summary>
        private Shape AplicarPique(Document doc, Shape forma, double nx, double ny,
                                   List<double[]> perfil, out string erro)
        {
            erro = null;
            if (forma == null || forma.Curve == null) { erro = "Forma inválida."; return null; }

            Curve curva = forma.Curve;

            // 1) localiza o sub-caminho e o nó (a busca é por proximidade, com tolerância)
            SubPath sp;
            Node no;
            if (!LocalizarNo(curva, nx, ny, out sp, out no))
            {
                // In selected-node mode, an earlier pique may have removed this node while cutting
                // its neighbour's stretch.
                erro = "O nó não foi encontrado no contorno (talvez já tenha sido removido por um pique vizinho).";
                return null;
            }

            double larguraCorda = 5.0;                    // base da onda-padrão: 5 mm
            double comprimento0 = sp.Length;
            // The path must be at least 7.5 mm long (1.5 × 5 mm base), or there is no room for the
            // wave.
            if (comprimento0 < larguraCorda * 1.5)
            {
                erro = "O contorno é curto demais para receber o pique.";
                return null;
            }

            bool fechado = sp.Closed;
            double fNo = FracaoDoNo(sp, no, nx, ny);

            // meio-arco máximo: em curva fechada até 45% do contorno; em aberta, o espaço
            // livre até a ponta mais próxima
            double sMax = fechado
                ? comprimento0 * 0.45
                : Math.Min(fNo * comprimento0, (1.0 - fNo) * comprimento0) - 0.01;
            // The half-arc must be at least 2.5 mm, which is half the base, so the two cuts can be
            // 5 mm apart.
            if (sMax < larguraCorda / 2.0)
            {
                erro = "O nó está perto demais da ponta da linha para caber o pique.";
                return null;
            }
            // Capped at 15 mm, so a strongly curved contour does not remove a long stretch while
            // the chord search runs.
            sMax = Math.Min(sMax, 3.0 * larguraCorda);   // teto em função da base

            // 2) semi-arco independente da altura: a corda em linha reta entre
            //    os pontos do contorno fica igual a larguraCorda.
            double maxSHalf = SemiArcoParaCorda(sp, fNo, comprimento0, fechado, larguraCorda, sMax);

            // The two cut positions are ± maxSHalf around the node, as fractions of the length. On
            // a closed path they wrap around the start point.
            double frOmBase = Normalizar(fNo - maxSHalf / comprimento0, fechado);
            double frOpBase = Normalizar(fNo + maxSHalf / comprimento0, fechado);

            double xOmAbs, yOmAbs, xOpAbs, yOpAbs;
            ((IVGSubPath)sp).GetPointPositionAt(out xOmAbs, out yOmAbs, frOmBase, cdrSegmentOffsetType.cdrRelativeSegmentOffset);
            ((IVGSubPath)sp).GetPointPositionAt(out xOpAbs, out yOpAbs, frOpBase, cdrSegmentOffsetType.cdrRelativeSegmentOffset);

            // orientação do contorno (área com sinal)
            double areaSinal = AreaComSinal(sp, 120);
            // The sign of the shoelace area gives the winding direction. Reversing it turns the
            // normal outward.
            double ladoCcw = areaSinal < 0 ? -1.0 : 1.0;

            // o pique aponta para o lado de fora da forma
            double sinal = -ladoCcw;

            // preserva nome, camada e contorno da forma
            string nome = forma.Name;
            Layer camada = null;
            // Name, layer and outline are read before the curve is changed, because Combine
            // creates a new shape without them.
            try { camada = forma.Layer; } catch { }
            double expessura = 0.2;
            Color corContorno = null;
            try { expessura = forma.Outline.Width; corContorno = forma.Outline.Color; } catch { }

            bool modificou = false;
            Shape novo = null;

            // Everything up to EndCommandGroup becomes one undo step. The returns inside try still
            // pass through the finally that closes the group.
            doc.BeginCommandGroup("Pique");

            try
            {
                // 3) recorta o contorno nas duas pontas do trecho ao redor do nó
                if (!CortarNoPonto(forma.Curve, xOmAbs, yOmAbs, ref modificou) ||
                    !CortarNoPonto(forma.Curve, xOpAbs, yOpAbs, ref modificou))
                {
                    erro = "Não foi possível recortar o contorno ao redor do nó.";
                    return null;
                }

                // 4) remove o trecho que contém o nó
                if (!RemoverTrechoDoNo(forma.Curve, nx, ny, xOmAbs, yOmAbs, xOpAbs, yOpAbs))
                {
                    erro = "Não foi possível isolar o trecho do nó para substituí-lo pelo pique.";
                    return null;
                }

                // 5) pontas que ficaram do recorte
                double emx, emy, pmx, pmy;
                // The cuts can shift the points slightly. The wave is anchored on the real loose
                // ends so that JoinTouchingSubpaths can weld them.
                if (!PontaMaisProxima(forma.Curve, xOmAbs, yOmAbs, out emx, out emy) ||
                    !PontaMaisProxima(forma.Curve, xOpAbs, yOpAbs, out pmx, out pmy))
                {
                    erro = "As pontas do recorte não foram encontradas.";
                    return null;
                }

                // 6) cria a onda-padrão entre as pontas
                Shape onda = CriarOnda(doc, perfil, emx, emy, pmx, pmy, sinal);
                if (onda == null) { erro = "Não foi possível desenhar o pique."; return null; }

                try
                {
                    onda.Outline.Width = expessura;
                    if (corContorno != null)
                        onda.Outline.Color = corContorno;
                }
                catch { /* ignora erro de cor/espessura */ }

                // 7) suaviza a onda e mescla com a forma
                double alturaMax = 0.0;
                // The largest |y| in the profile is the actual wave height, including the scale
                // factor and the sign.
                foreach (double[] p in perfil)
                    alturaMax = Math.Max(alturaMax, Math.Abs(p[1]));
                SuavizarParaBezier(onda, ToleranciaDeSuavizacao(alturaMax));

                ShapeRange juntar = _corel.CreateShapeRange();
                juntar.Add(forma);
                juntar.Add(onda);
                // Combine merges the wave into the shape. The 0.05 mm join then welds its ends to
                // the cut ends.
                novo = juntar.Combine();
                ((IVGCurve)novo.Curve).JoinTouchingSubpaths(true, 0.05);
                // A path that was closed comes out as an open chain after joining. It is closed
                // again when its ends touch.
                if (fechado)
                    FecharSubPathsEncostados(novo.Curve);

                // restauração das propriedades da forma
                try
                {
                    if (nome != null)
                        novo.Name = nome;
                    if (camada != null)
                        novo.Layer = camada;
                    novo.Outline.Width = expessura;
                    if (corContorno != null)
                        novo.Outline.Color = corContorno;
                }
                catch { }

                return novo;
            }
            catch (Exception e)
            {
                erro = "Erro ao aplicar o pique: " + e.Message;
                novo = null;
                return null;
            }
            finally
            {
                doc.EndCommandGroup();

                // If the shape was already cut and the pique failed, the group is undone. This way
                // a failure does not leave the outline cut open.
                if (novo == null && modificou)
                {
                    try { ((IVGDocument)doc).Undo(1); } catch { }
                }
            }
        }

        // --- localização do nó e do trecho ------------------------------

        /// <summary>Acha o sub-caminho que contém o nó mais próximo do ponto (tolerância 0,05 mm).</summary>
        private static bool LocalizarNo(Curve curva, double nx, double ny, out SubPath sub, out Node no)
        {
            sub = null; no = null;
            double melhor = double.MaxValue;
            foreach (SubPath s in curva.SubPaths)
            {
                foreach (Node n in s.Nodes)
                {
                    double d = Dist(n.PositionX, n.PositionY, nx, ny);
                    if (d < melhor) { melhor = d; sub = s; no = n; }
                }
            }
            // Tolerance of 0.05 mm. The coordinates come from nodes of the same curve or from the
            // capture search.
            return no != null && melhor <= 0.05;
        }

        /// <summary>Fração (0..1, relativa ao comprimento) do nó dentro do sub-caminho.</summary>
        private static double FracaoDoNo(SubPath sub, Node no, double nx, double ny)
        {
            double comprimento = sub.Length;
            try
            {
                int idx = no.Index;                       // numeração do Corel é 1-based
                Segments segs = sub.Segments;
                double f = 0.0;
                // The lengths of the segments before the node are summed. Example: node 3 with
                // segments of 4 and 6 mm on a 20 mm path gives 10/20 = 0.5.
                for (int k = 1; k < idx && k <= segs.Count; k++) f += segs[k].Length;
                double frac = f / comprimento;

                double px, py;
                ((IVGSubPath)sub).GetPointPositionAt(out px, out py, frac, cdrSegmentOffsetType.cdrRelativeSegmentOffset);
                // The fraction is used only if the point at that fraction really lands on the
                // node. Otherwise the geometric search is used.
                if (Dist(px, py, nx, ny) <= 0.05) return frac;
            }
            catch { /* cai no fallback da busca geométrica */ }

            return FracaoRefinada(sub, nx, ny);
        }

        /// <summary>Busca geométrica refinada: amostragem grossa + refino local.</summary>
        private static double FracaoRefinada(SubPath sub, double px, double py)
        {
            double comprimento = sub.Length;
            if (comprimento <= 0) return 0.0;

            // Example: a 100 mm path gives 1000 samples. The count is clamped to the range 50 to
            // 20000.
            int passo = (int)(comprimento / 0.1);         // ~ uma amostra a cada 0,1 mm
            if (passo < 50) passo = 50;
            if (passo > 20000) passo = 20000;

            double melhorF = 0.0;
            double melhorD = double.MaxValue;
            for (int i = 0; i <= passo; i++)
            {
                double f = (double)i / passo;
                double x, y;
                ((IVGSubPath)sub).GetPointPositionAt(out x, out y, f, cdrSegmentOffsetType.cdrRelativeSegmentOffset);
                double d = Dist(x, y, px, py);
                if (d < melhorD) { melhorD = d; melhorF = f; }
            }

            // refina em duas passadas a partir do melhor candidato
            double janela = 1.0 / passo;
            for (int rodada = 0; rodada < 2; rodada++)
            {
                double inicio = Math.Max(0.0, melhorF - janela);
                double fim = Math.Min(1.0, melhorF + janela);
                double passoFino = 40;
                for (int i = 0; i <= passoFino; i++)
                {
                    double f = inicio + (fim - inicio) * i / passoFino;
                    double x, y;
                    ((IVGSubPath)sub).GetPointPositionAt(out x, out y, f, cdrSegmentOffsetType.cdrRelativeSegmentOffset);
                    double d = Dist(x, y, px, py);
                    if (d < melhorD) { melhorD = d; melhorF = f; }
                }
                janela = (fim - inicio) / passoFino;
            }
            return melhorF;
        }

        /// <summary>Normaliza a fração: circular em curvas fechadas, presa em [0,1] em abertas.</summary>
        private static double Normalizar(double f, bool fechado)
        {
            if (fechado)
            {
                // Example: −0.1 becomes 0.9 and 1.2 becomes 0.2. On an open path the value is
                // clamped to 0.0 or 1.0 instead.
                double partes = Math.Floor(f);
                return f - partes;
            }
            return Math.Max(0.0, Math.Min(1.0, f));
        }

        /// <summary>
        /// Semi-arco tal que a corda (linha reta) entre os pontos do contorno iguale a
        /// larguraCorda. Busca binária: corda é contínua e crescente em s, então
        /// converge para o s mínimo que garante a corda. Resultado capado em [0, sMax].
        /// </summary>
        private static double SemiArcoParaCorda(
            SubPath sub, double fNo, double L, bool fechado,
            double larguraCorda, double sMax)
        {
            double baixo = larguraCorda / 2.0;             // mínimo possível (encosta nos pontos do nó)
            double alto = sMax;
            // With no room for the minimum half-arc, sMax is returned as is. Callers have already
            // rejected sMax below 2.5 mm.
            if (alto <= baixo) return alto;                // não cabe nem o mínimo - capa em sMax

            // se já no mínimo a corda é grande o bastante, usa o mínimo
            double cordaMinima = Corda(sub, fNo, baixo, L, fechado);
            // The 1e-4 tolerance accepts a chord that is practically equal to 5 mm at the minimum
            // half-arc.
            if (cordaMinima >= larguraCorda - 1e-4) return baixo;

            // se mesmo no máximo a corda não atinge, usa o máximo (comprimento é o teto natural)
            double cordaMaxima = Corda(sub, fNo, alto, L, fechado);
            if (cordaMaxima < larguraCorda) return alto;

            // bisseção: 40 iterações dão precisão sub-mm em qualquer L razoável
            for (int i = 0; i < 40; i++)
            {
                double mei = (baixo + alto) / 2.0;
                double c = Corda(sub, fNo, mei, L, fechado);
                // A chord shorter than the base means the half-arc must grow, so the lower bound
                // moves up.
                if (c < larguraCorda) baixo = mei;
                else alto = mei;
            }
            return (baixo + alto) / 2.0;
        }

        /// <summary>
        /// Distância em linha reta entre os pontos do contorno ±s correspondentes ao nó.
        /// Mesma janela (s/L) usada em AplicarPique.
        /// </summary>
        private static double Corda(SubPath sub, double fNo, double s, double L, bool fechado)
        {
            double janela = s / L;
            double frOm = Normalizar(fNo - janela, fechado);
            double frOp = Normalizar(fNo + janela, fechado);

            double xOm, yOm, xOp, yOp;
            ((IVGSubPath)sub).GetPointPositionAt(out xOm, out yOm, frOm, cdrSegmentOffsetType.cdrRelativeSegmentOffset);
            ((IVGSubPath)sub).GetPointPositionAt(out xOp, out yOp, frOp, cdrSegmentOffsetType.cdrRelativeSegmentOffset);

            return Dist(xOm, yOm, xOp, yOp);
        }

        /// <summary>
        /// Área assinada do sub-caminho por amostragem (shoelace), em frações do comprimento.
        /// </summary>
        private static double AreaComSinal(SubPath sub, int amostras)
        {
            double area = 0.0;
            double xAnt = 0, yAnt = 0, xPri = 0, yPri = 0;
            // The loop takes amostras + 1 points, from fraction 0 to 1. The last term closes the
            // polygon back to the first point.
            for (int i = 0; i <= amostras; i++)
            {
                double x, y;
                ((IVGSubPath)sub).GetPointPositionAt(out x, out y, (double)i / amostras, cdrSegmentOffsetType.cdrRelativeSegmentOffset);
                if (i == 0) { xPri = x; yPri = y; }
                else area += xAnt * y - x * yAnt;
                xAnt = x; yAnt = y;
            }
            area += xAnt * yPri - xPri * yAnt;
            return area / 2.0;
        }

        /// <summary>
        /// Quebra o sub-caminho que passa pelo ponto. Em sub-caminho aberto, um ponto
        /// que já é ponta não precisa de corte.
        /// </summary>
        private static bool CortarNoPonto(Curve curva, double px, double py, ref bool modificou)
        {
            double deslocamento;
            // Searches with 0.5 mm tolerance for the segment under the point. Without a segment,
            // the cut fails.
            Segment segmento = ((IVGCurve)curva).FindSegmentAtPoint(px, py, out deslocamento, 0.5);
            if (segmento == null) return false;

            SubPath sub = segmento.SubPath;
            double f = FracaoRefinada(sub, px, py);
            // On an open path, a point at an end needs no break. Breaking there would create a
            // path with no length.
            if (!sub.Closed && (f <= 1e-6 || f >= 0.999999))
                return true;

            // Marked before the break, so that a failure later in the pique undoes this cut.
            modificou = true;
            ((IVGSubPath)sub).BreakApartAt(f, cdrSegmentOffsetType.cdrRelativeSegmentOffset);
            return true;
        }

        /// <summary>
        /// Remove o sub-caminho aberto cujas pontas casam com as duas pontas do recorte
        /// (em qualquer sentido) e que passa mais perto do nó.
        /// </summary>
        private static bool RemoverTrechoDoNo(Curve curva, double nx, double ny, double ex, double ey, double dx, double dy)
        {
            SubPath segmentoRemovido = null;
            double melhorDist = double.MaxValue;

            foreach (SubPath candidato in curva.SubPaths)
            {
                // Closed paths are skipped, because the piece to be removed only exists as an open
                // path after the cuts.
                if (candidato.Closed) continue;                       // nunca o contorno original
                Nodes nosCand = candidato.Nodes;
                if (nosCand == null || nosCand.Count < 2) continue;

                Node primeiro = nosCand[1];
                Node ultimo = nosCand[nosCand.Count];
                bool compativel =
                    (Dist(primeiro.PositionX, primeiro.PositionY, ex, ey) <= ToleranciaPontaMm &&
                     Dist(ultimo.PositionX, ultimo.PositionY, dx, dy) <= ToleranciaPontaMm)
                    ||
                    (Dist(primeiro.PositionX, primeiro.PositionY, dx, dy) <= ToleranciaPontaMm &&
                     Dist(ultimo.PositionX, ultimo.PositionY, ex, ey) <= ToleranciaPontaMm);

                if (compativel)
                {
                    // When several pieces share the same ends, the one passing closest to the node
                    // is removed.
                    double d = DistanciaMinima(candidato, nx, ny);
                    if (d < melhorDist)
                    {
                        melhorDist = d;
                        segmentoRemovido = candidato;
                    }
                }
            }

            // The chosen piece must pass within 0.3 mm of the node, or nothing is removed.
            if (segmentoRemovido == null || melhorDist > ToleranciaPontaMm)
                return false;

            segmentoRemovido.Delete();
            return true;
        }

        /// <summary>Menor distância do ponto ao sub-caminho, por amostragem.</summary>
        private static double DistanciaMinima(SubPath sp, double px, double py)
        {
            double comprimento = sp.Length;
            // Example: a 10 mm path gives 200 samples. The count is clamped to the range 20 to
            // 4000.
            int passo = (int)(comprimento / 0.05); // aprox. a cada 0,05 mm
            if (passo < 20) passo = 20;
            if (passo > 4000) passo = 4000;

            double minimoD = double.MaxValue;
            for (int i = 0; i <= passo; i++)
            {
                double x, y;
                ((IVGSubPath)sp).GetPointPositionAt(
                    out x, out y, (double)i / passo,
                    cdrSegmentOffsetType.cdrRelativeSegmentOffset);
                minimoD = Math.Min(minimoD, Dist(x, y, px, py));
            }
            return minimoD;
        }

        private static bool PontaMaisProxima(Curve curva, double px, double py, out double x, out double y)
        {
            // The original point is returned when no end is within 0.3 mm. In that case the result
            // is false.
            x = px; y = py;                                   // fallback
            double melhorDist = double.MaxValue;

            foreach (SubPath sp in curva.SubPaths)
            {
                if (sp.Closed) continue;                      // ponta só existe em aberto
                Nodes pontas = sp.Nodes;
                if (pontas == null || pontas.Count == 0) continue;

                // só as duas pontas do sub-caminho contam
                Node[] candidatos = { pontas[1], pontas[pontas.Count] };
                foreach (Node n in candidatos)
                {
                    double d = Dist(n.PositionX, n.PositionY, px, py);
                    if (d < melhorDist) { melhorDist = d; x = n.PositionX; y = n.PositionY; }
                }
            }
            return melhorDist <= ToleranciaPontaMm;
        }

        // --- construção da onda-padrão ----------------------------------

        /// <summary>
        /// Constroi a curva do pique ligando a ponta A à ponta B pelo perfil.
        /// Perfil: OX ao longo da corda, OY na normal.
        /// Converte para coordenadas usando base (A→B) + normal (perpendicular, apontando para fora).
        /// </summary>
        private Shape CriarOnda(Document doc, List<double[]> perfil, double ax, double ay, double bx, double by, double sinal)
        {
            // base: A → B
            double ex = bx - ax, ey = by - ay;
            double baseComp = Math.Sqrt(ex * ex + ey * ey);
            if (baseComp < 1e-9) return null;
            double ux = ex / baseComp, uy = ey / baseComp;   // unitário da base

            // normal: perpendicular à base, no sentido que vai para fora
            double outrX = -uy * sinal, outrY = ux * sinal;

            double LarguraCorda = 5.0;                    // base = 5 mm

            // converte cada ponto do perfil: OX ao longo da corda, OY na normal
            Curve novaCurva = ((IVGApplication)_corel).CreateCurve(doc);
            SubPath spNovo = null;

            for (int i = 0; i < perfil.Count; i++)
            {
                double t = perfil[i][0];                  // posição ao longo da corda
                double y = perfil[i][1];

                // The profile x is in mm along the 5 mm base. Example: 2.5 becomes t = 0.5, and
                // values are clamped to the range 0 to 1.
                t = Math.Max(0, Math.Min(1, t / LarguraCorda));

                // última pontinha: fecha exatamente em B
                if (i == perfil.Count - 1)
                {
                    t = 1.0; y = 0.0;
                }

                double oxAbs = ax + ex * t + y * outrX;
                double oyAbs = ay + ey * t + y * outrY;

                // primeira pontinha: começa exatamente em A
                if (i == 0)
                {
                    oxAbs = ax; oyAbs = ay;
                }

                if (spNovo == null)
                    spNovo = novaCurva.CreateSubPath(oxAbs, oyAbs);
                else
                    ((IVGSubPath)spNovo).AppendLineSegment(oxAbs, oyAbs, false);
            }

            // The shape is created on the active layer. The original layer is applied again after
            // Combine.
            return doc.ActiveLayer.CreateCurve(novaCurva);                  // shape pronto no CorelDRAW
        }

        // --- suavização da onda -----------------------------------------

        /// <summary>
        /// Converte todos os segmentos do shape para curvas, deixa os nós suaves e
        /// aplica o AutoReduce com a tolerância dada. Não faz nada se não houver shape.
        /// </summary>
        private static void SuavizarParaBezier(Shape shape, double tolerancia)
        {
            if (shape == null || shape.Curve == null) return;

            foreach (SubPath subPath in shape.Curve.SubPaths)
            {
                // seleciona tudo para suavização
                NodeRange todosOsNos = subPath.Nodes.All();

                // converte todos os segmentos pra curva Bezier
                todosOsNos.SegmentRange.SetType(cdrSegmentType.cdrCurveSegment);

                // nós de curva suave - cubic Bezier
                todosOsNos.SetType(cdrNodeType.cdrSmoothNode);

                // aplica redução com a tolerância do tamanho da onda
                todosOsNos.AutoReduce(tolerancia);
            }
        }

        /// <summary>
        /// Tolerância do AutoReduce em mm conforme a altura da onda:
        /// proporcional à altura, entre 0,04 mm e 0,8 mm.
        /// </summary>
        private static double ToleranciaDeSuavizacao(double alturaMm)
        {
            // Example: height 2.3745 gives 0.8 mm. Height 0.1 gives ratio 0.042, which is raised
            // to 0.05, so 0.04 mm.
            double normalizado = alturaMm / 2.3745;                    // altura de referência
            return 0.8 * Math.Max(0.05, Math.Min(1.0, normalizado));  // 0,04 - 0,8 mm
        }

        // --- utilitários finais -------------------------

        /// <summary>Fecha subcaminhos que terminaram encostados.</summary>
        private static void FecharSubPathsEncostados(Curve curva)
        {
            foreach (SubPath sp in curva.SubPaths)
            {
                if (sp.Closed) continue;
                Nodes nos = sp.Nodes;
                // At least 3 nodes are required. Closing a 2-node path with touching ends would
                // create a degenerate shape.
                if (nos == null || nos.Count < 3) continue;
                Node p = nos[1], u = nos[nos.Count];
                if (Dist(p.PositionX, p.PositionY, u.PositionX, u.PositionY) <= 0.05)
                { try { sp.Closed = true; } catch { } }
            }
        }

        // --- utilitários ----------------------------------------------

        private static double Dist(double x1, double y1, double x2, double y2)
        {
            double dx = x1 - x2, dy = y1 - y2;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        private class NoAlvo
        {
            public Shape Forma;
            public double X;
            public double Y;
        }
    }
}
