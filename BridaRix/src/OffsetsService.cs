/*
 * Draws parallel offset curves named "Costura" beside a subpath the user picks in the active
 * CorelDRAW document, and also offers color helpers. DesenharOffset checks the selection, then
 * waits for a click on the curve and finds the nearest subpath with SubPathMaisProximo. It flashes
 * that subpath with DestacarSubPath and then waits for a second click that gives the side. Inside
 * one command group, GerarUmOffset runs once per positive distance: it feeds ExtrairVertices
 * output to CalculadoraDeOffset.OffsetMiter, then builds, smooths and colors the result.
 * ReagruparComOffsets then puts the new curves back into the source's group.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Corel.Interop.VGCore;
using Shape = Corel.Interop.VGCore.Shape;
using SubPath = Corel.Interop.VGCore.SubPath;
using BridaRix.Application.Interfaces;
using BridaRix.Domain.Geometria;

namespace BridaRix
{
    public partial class OffsetsService : IOffsetsService
    {
        private readonly Corel.Interop.VGCore.Application _corel;
        private readonly TelveLin.ICorelAutomationService _corelAutomation;

        public OffsetsService(Corel.Interop.VGCore.Application corel, TelveLin.ICorelAutomationService corelAutomation)
        {
            // Both dependencies are required; a null argument throws at construction.
            _corel = corel ?? throw new ArgumentNullException(nameof(corel));
            _corelAutomation = corelAutomation ?? throw new ArgumentNullException(nameof(corelAutomation));
        }

        public bool HasDoc()
        {
            return _corel.Documents.Count > 0;
        }

        /// <summary>
        /// Returns whatever the native color dialog, owned by the given window handle, returns.
        /// </summary>
        public string EscolherCor(int parentWindowHandle)
        {
            return _corelAutomation.EscolherCorViaDialogoNativo(parentWindowHandle);
        }

        /// <summary>
        /// Converte "C,M,Y,K" (0-100) em RGB 0-255.
        /// Retorna false se o texto nao for um CMYK valido.
        /// </summary>
        public static bool TentarConverterCmykParaRgb(string cmyk, out byte r, out byte g, out byte b)
        {
            // The outputs are zeroed first so they hold a defined value on every false return.
            r = 0; g = 0; b = 0;
            if (string.IsNullOrEmpty(cmyk)) return false;
            // The text must split on commas into exactly four numbers, parsed with the current
            // culture.
            string[] partes = cmyk.Split(',');
            if (partes.Length != 4) return false;
            double c, m, y, k;
            if (!double.TryParse(partes[0], out c) ||
                !double.TryParse(partes[1], out m) ||
                !double.TryParse(partes[2], out y) ||
                !double.TryParse(partes[3], out k)) return false;
            // Each channel is 255 × (1 − ink/100) × (1 − K/100), truncated by the byte cast.
            // Example: "0,50,0,0" gives r = 255, g = 127 (from 127.5) and b = 255, while
            // "0,100,100,0" gives (255,0,0).
            r = (byte)(255 * (1 - c / 100.0) * (1 - k / 100.0));
            g = (byte)(255 * (1 - m / 100.0) * (1 - k / 100.0));
            b = (byte)(255 * (1 - y / 100.0) * (1 - k / 100.0));
            return true;
        }

        /// <summary>
        /// Sampling step, in millimeters once DesenharOffset has set the unit, used to turn
        /// subpaths and curved segments into points.
        /// </summary>
        private const double OffsetPassoAmostra = 0.25;
        /// <summary>
        /// Largest allowed distance between the first click and the nearest sample on the curve.
        /// Example: a click 6 away is rejected, one 4 away is accepted.
        /// </summary>
        private const double OffsetTolerClique = 5.0;

        /// <summary>
        /// Gera ate duas curvas de offset paralelo a partir de um subpath escolhido:
        /// o usuario clica no subpath de origem (que e destacado por um instante) e depois
        /// clica no lado em que o offset deve ser gerado. Cada offset e calculado via
        /// CalculadoraDeOffset.OffsetMiter, suavizado quando o raio e maior que zero, recebe
        /// contorno na cor informada, sem preenchimento, e o nome "Costura_&lt;origem&gt;".
        /// Se a curva de origem estiver num grupo, as costuras geradas sao reagrupadas com ele.
        /// </summary>
        public void DesenharOffset(double distancia1, double raio1, double toler1,
                                    double distancia2, double raio2, double toler2,
                                    string cor1, string cor2)
        {
            if (!HasDoc())
            {
                System.Windows.MessageBox.Show(
                    "Nenhum documento aberto. Abra um documento antes de rodar o offset.",
                    "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // With neither distance positive there is nothing to draw, so the method returns
            // without any message.
            if (distancia1 <= 0 && distancia2 <= 0)
                return;

            // A negative radius counts as zero, which skips smoothing in GerarUmOffset.
            if (raio1 < 0) raio1 = 0;
            if (raio2 < 0) raio2 = 0;

            Document doc = _corel.ActiveDocument;
            doc.Unit = cdrUnit.cdrMillimeter;

            ShapeRange sel = doc.SelectionRange;
            if (sel.Count == 0)
            {
                System.Windows.MessageBox.Show("Selecione a curva de origem antes de rodar.", "BridaRix");
                return;
            }

            // Only the first selected shape is used.
            Shape shp = sel[1];
            if (shp.Type == cdrShapeType.cdrGroupShape)
            {
                System.Windows.MessageBox.Show(
                    "A seleção é um GRUPO. Desagrupe (Ctrl+U) ou selecione uma curva antes de rodar o offset.",
                    "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The conversion happens before BeginCommandGroup, so it is not part of the "Offset
            // paralelo" undo step.
            if (shp.Type != cdrShapeType.cdrCurveShape)
                shp.ConvertToCurves();

            // The name and parent group are read before any click and used later for naming and
            // regrouping. Any error reading the parent counts as no group.
            string nomeOrigem = shp.Name;
            Shape grupoPai = null;
            try { grupoPai = shp.ParentGroup; } catch { grupoPai = null; }
            Curve cv = shp.Curve;

            double clickX, clickY;
            int ctrl;
            // Any return code other than 0 (a click) ends without drawing. The same check applies to the side click.
            int rcClick = doc.GetUserClick(out clickX, out clickY, out ctrl, 10, true, cdrCursorShape.cdrCursorPickOvertarget);
            if (rcClick != 0)
                return;

            double dist;
            SubPath sub = SubPathMaisProximo(cv, clickX, clickY, out dist);
            if (sub == null)
            {
                System.Windows.MessageBox.Show(
                    "Não foi possível identificar o subpath. Clique sobre a curva.",
                    "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (dist > OffsetTolerClique)
            {
                System.Windows.MessageBox.Show(
                    "Clique mais perto da curva que deseja usar como base.",
                    "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Blocks for about a second while the chosen subpath is shown.
            DestacarSubPath(doc, sub);

            double clickLadoX, clickLadoY;
            int ctrlLado;
            int rcLado = doc.GetUserClick(out clickLadoX, out clickLadoY, out ctrlLado, 10, true, cdrCursorShape.cdrCursorPickOvertarget);
            if (rcLado != 0)
                return;

            // Both offsets and the regrouping become one undo step. EndCommandGroup runs even if
            // generation throws.
            doc.BeginCommandGroup("Offset paralelo");
            try
            {
                var gerados = new List<Corel.Interop.VGCore.Shape>();

                // Both offsets use the same subpath and the same side click. An offset that comes
                // back null is left out of the regrouping.
                if (distancia1 > 0)
                {
                    Corel.Interop.VGCore.Shape s1 = GerarUmOffset(doc, sub, distancia1, raio1, toler1,
                                                                   clickLadoX, clickLadoY, nomeOrigem, cor1);
                    if (s1 != null) gerados.Add(s1);
                }
                if (distancia2 > 0)
                {
                    Corel.Interop.VGCore.Shape s2 = GerarUmOffset(doc, sub, distancia2, raio2, toler2,
                                                                   clickLadoX, clickLadoY, nomeOrigem, cor2);
                    if (s2 != null) gerados.Add(s2);
                }

                // Regrouping runs only when the source sat in a group and at least one offset was
                // created.
                if (grupoPai != null && gerados.Count > 0)
                    ReagruparComOffsets(doc, grupoPai, gerados);
            }
            finally
            {
                doc.EndCommandGroup();
            }
        }

        /// <summary>
        /// Samples each subpath with positive length and keeps the subpath owning the sample
        /// nearest the point, comparing squared distances and taking one root at the end. Example:
        /// a 10 mm subpath gives n = 40, so 41 samples; a 0.3 mm one is raised to n = 2, so three
        /// samples. A tie keeps the earlier subpath because the test is strict. With no usable
        /// subpath it returns null and distMin is double.MaxValue.
        /// </summary>
        private SubPath SubPathMaisProximo(Curve cv, double px, double py, out double distMin)
        {
            SubPath best = null;
            double bestSq = double.MaxValue;
            int nSubPaths = cv.SubPaths.Count;
            for (int si2 = 1; si2 <= nSubPaths; si2++)
            {
                SubPath sub = cv.SubPaths[si2];
                double len = sub.Length;
                if (len <= 0) continue;
                int n = (int)(len / OffsetPassoAmostra);
                if (n < 2) n = 2;
                for (int k = 0; k <= n; k++)
                {
                    double t = (double)k / (double)n;
                    double qx, qy;
                    sub.GetPointPositionAt(out qx, out qy, t, cdrSegmentOffsetType.cdrRelativeSegmentOffset);
                    double ddx = qx - px;
                    double ddy = qy - py;
                    double dsq = ddx * ddx + ddy * ddy;
                    if (dsq < bestSq)
                    {
                        bestSq = dsq;
                        best = sub;
                    }
                }
            }
            distMin = best != null ? System.Math.Sqrt(bestSq) : double.MaxValue;
            return best;
        }

        /// <summary>
        /// Desenha uma copia do subpath escolhido com contorno vermelho CMYK(0,100,100,0), sem
        /// preenchimento, por ~1s e apaga, pra o usuario ver qual curva foi escolhida antes de
        /// clicar no lado do offset.
        /// </summary>
        private void DestacarSubPath(Document doc, SubPath sub)
        {
            // Uses the same polyline that ExtrairVertices builds for offsets, so what flashes
            // matches the offset input.
            bool closed = sub.Closed;
            List<Ponto> pts = ExtrairVertices(sub, closed);
            if (pts.Count < 2)
                return;

            Shape destaque = null;
            try
            {
                Curve destaqueCurva = doc.CreateCurve();
                SubPath destaqueSub = destaqueCurva.CreateSubPath(pts[0].x, pts[0].y);
                for (int k = 1; k < pts.Count; k++)
                    destaqueSub.AppendCurveSegment(pts[k].x, pts[k].y,
                                                    -1, 0, -1, 0, false);
                if (closed) destaqueSub.Closed = true;

                destaque = doc.ActiveLayer.CreateCurve(destaqueCurva);
                destaque.Outline.Color = _corelAutomation.StringToCMYKColor("0,100,100,0");
                destaque.Outline.Width = 0.4;
                destaque.Fill.ApplyNoFill();

                // Refresh plus a dispatcher pass let the copy be painted before Sleep blocks this
                // thread.
                _corel.Refresh();
                DoEventsWpf();
                System.Threading.Thread.Sleep(1000);
            }
            finally
            {
                // The copy is removed even if drawing or waiting failed. A Delete error is
                // swallowed so the final refresh still runs.
                if (destaque != null)
                {
                    try { destaque.Delete(); } catch { }
                }
                _corel.Refresh();
                DoEventsWpf();
            }
        }

        /// <summary>
        /// Pushes a nested dispatcher frame that ends when a Background-priority callback runs. WPF
        /// runs that callback only after pending higher-priority work such as input and rendering,
        /// so queued UI work is processed before returning.
        /// </summary>
        private static void DoEventsWpf()
        {
            var frame = new System.Windows.Threading.DispatcherFrame();
            System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Background,
                new Action(() => { frame.Continue = false; }));
            System.Windows.Threading.Dispatcher.PushFrame(frame);
        }

        /// <summary>
        /// Gera um unico offset paralelo do subpath de origem no lado indicado pelo clique,
        /// suaviza so onde raio>0, e aplica contorno na cor informada, sem preenchimento,
        /// com o nome "Costura_&lt;origem&gt;".
        /// </summary>
        private Shape GerarUmOffset(Document doc, SubPath sub, double distancia, double raio,
                                     double toler, double xL, double yL,
                                     string nomeOrigem, string cor)
        {
            // Holds only the one OffsetMiter result, though CriarShapeDeSubpaths accepts several.
            var subpaths = new List<List<Ponto>>();

            bool fechado = sub.Closed;
            List<Ponto> verticesAbertos = ExtrairVertices(sub, fechado);
            if (verticesAbertos.Count < 2)
                return null;

            // xL, yL are the side click, which OffsetMiter receives to pick the side.
            List<Ponto> offsetPessoal = CalculadoraDeOffset.OffsetMiter(
                verticesAbertos, distancia, raio, xL, yL, fechado);
            if (offsetPessoal.Count >= 2)
                subpaths.Add(offsetPessoal);

            // Null is returned when the source has under two vertices, the offset has under two
            // points, or no shape was created.
            if (subpaths.Count == 0)
                return null;

            Shape baseShape = CriarShapeDeSubpaths(doc, subpaths);
            if (baseShape == null)
                return null;

            // An unnamed source gives plain "Costura"; otherwise the name is appended, as in
            // "Costura_Bolso".
            if (string.IsNullOrEmpty(nomeOrigem))
                baseShape.Name = "Costura";
            else
                baseShape.Name = "Costura_" + nomeOrigem;

            // Smoothing runs only for a positive radius, after the shape exists and before the
            // outline, with toler passed to AutoReduce.
            if (raio > 0)
                SuavizarParaBezier(baseShape, toler);

            AplicarContorno(baseShape, cor);
            return baseShape;
        }

        /// <summary>
        /// Coloca as costuras geradas na frente do grupo de origem, desfaz o grupo e reagrupa
        /// os filhos junto com as costuras, mantendo o nome do grupo original.
        /// Falhas sao ignoradas em silencio.
        /// </summary>
        private void ReagruparComOffsets(Document doc, Shape grupoPai, List<Shape> offsets)
        {
            try
            {
                string nomeGrupo = "";
                try { nomeGrupo = grupoPai.Name; } catch { nomeGrupo = ""; }

                // Offsets are ordered in front while the group still exists, so after ungrouping
                // they sit above its former contents.
                for (int oi = 0; oi < offsets.Count; oi++)
                    offsets[oi].OrderFrontOf(grupoPai);

                // The former children are selected and each offset is added, then the active
                // selection is grouped.
                ShapeRange filhos = grupoPai.UngroupEx();
                if (filhos == null)
                    return;

                filhos.CreateSelection();
                foreach (Shape off in offsets)
                    off.AddToSelection();

                var sel = _corel.ActiveSelection;
                var novoGrupo = sel.Group();
                // The old name is reapplied only if it was read and is non-empty. Any failure in
                // this method is swallowed.
                if (novoGrupo != null && nomeGrupo != "")
                    novoGrupo.Name = nomeGrupo;
            }
            catch { }
        }

        /// <summary>
        /// Extrai os pontos de um subpath como polilinha: o ponto inicial de cada segmento e,
        /// nos segmentos curvos, amostras a cada OffsetPassoAmostra ao longo do segmento.
        /// Em subpath aberto, acrescenta tambem o ponto final do ultimo segmento.
        /// </summary>
        private List<Ponto> ExtrairVertices(SubPath subpath, bool fechado)
        {
            // Each segment adds its start point. A non-line segment also adds interior samples at
            // 1/n to (n−1)/n, where n is its length over OffsetPassoAmostra, minimum 2. Example: a
            // 2 mm curved segment gives n = 8 and seven interior points. All points pass through
            // CalculadoraDeOffset.AddPonto.
            var vertices = new List<Ponto>();

            Segments segs = subpath.Segments;
            int n = segs.Count;
            if (n == 0)
                return vertices;

            double dx, dy;
            for (int si = 1; si <= n; si++)
            {
                Segment seg = segs[si];
                seg.GetPointPositionAt(out dx, out dy, 0.0, cdrSegmentOffsetType.cdrRelativeSegmentOffset);
                CalculadoraDeOffset.AddPonto(vertices, new Ponto(dx, dy));

                // segmento curvo: amostra ao longo do comprimento
                if (seg.Type != cdrSegmentType.cdrLineSegment)
                {
                    double segLen = seg.Length;
                    int numAmostras = (int)(segLen / OffsetPassoAmostra);
                    if (numAmostras < 2) numAmostras = 2;
                    for (int amostra = 1; amostra < numAmostras; amostra++)
                    {
                        double ta = amostra / (double)numAmostras;
                        seg.GetPointPositionAt(out dx, out dy, ta, cdrSegmentOffsetType.cdrRelativeSegmentOffset);
                        CalculadoraDeOffset.AddPonto(vertices, new Ponto(dx, dy));
                    }
                }
            }


            // An open subpath needs its end point added here. In a closed one that point is the
            // first segment's start, which is already present.
            if (!fechado)
            {
                Segment lastSeg = segs[n];
                lastSeg.GetPointPositionAt(out dx, out dy, 1.0, cdrSegmentOffsetType.cdrRelativeSegmentOffset);
                CalculadoraDeOffset.AddPonto(vertices, new Ponto(dx, dy));
            }

            return vertices;
        }

        /// <summary>
        /// Cria uma unica curva no doc a partir dos subpaths fornecidos, descartando pontos nao
        /// finitos e repetidos; o SubPath e fechado quando o primeiro e o ultimo ponto coincidem.
        /// </summary>
        private Shape CriarShapeDeSubpaths(Document doc, List<List<Ponto>> subpaths)
        {
            Curve novaCurva = doc.CreateCurve();

            for (int si = 0; si < subpaths.Count; si++)
            {
                List<Ponto> pts = subpaths[si];
                // Non-finite points are dropped, and so is any point within 1e-9 of the last kept
                // one.
                var filtrados = new List<Ponto>();
                for (int kpt = 0; kpt < pts.Count; kpt++)
                {
                    if (!CalculadoraDeOffset.Finito(pts[kpt]))
                        continue;
                    if (filtrados.Count > 0 && CalculadoraDeOffset.Dist(filtrados[filtrados.Count - 1], pts[kpt]) < 1e-9)
                        continue;
                    filtrados.Add(pts[kpt]);
                }

                // A subpath left with fewer than two points is skipped.
                if (filtrados.Count < 2)
                    continue;

                SubPath subPath = novaCurva.CreateSubPath(filtrados[0].x, filtrados[0].y);
                for (int ki2 = 1; ki2 < filtrados.Count; ki2++)
                    subPath.AppendCurveSegment(filtrados[ki2].x, filtrados[ki2].y,
                                                -1, 0, -1, 0, false);

                // Ends within 1e-4 of each other close the subpath.
                if (CalculadoraDeOffset.Dist(filtrados[0], filtrados[filtrados.Count - 1]) < 1e-4)
                    subPath.Closed = true;
            }

            Shape newShape = doc.ActiveLayer.CreateCurve(novaCurva);
            return newShape;
        }

        /// <summary>
        /// Suaviza cada subpath: converte todos os segmentos em curvas, marca todos os nos como
        /// suaves e reduz os nos com a tolerancia informada.
        /// </summary>
        private void SuavizarParaBezier(Shape shape, double tolerancia)
        {
            if (shape == null) return;

            Curve baseCv = shape.Curve;
            int nSubPaths = baseCv.SubPaths.Count;
            for (int si = 1; si <= nSubPaths; si++)
            {
                SubPath sp = baseCv.SubPaths[si];
                // For each subpath, segments become curves first, then every node is made smooth,
                // then AutoReduce removes nodes with the given tolerance.
                NodeRange allNodes = sp.Nodes.All();
                allNodes.SegmentRange.SetType(cdrSegmentType.cdrCurveSegment);
                allNodes.SetType(cdrNodeType.cdrSmoothNode);
                allNodes.AutoReduce(tolerancia);
            }
        }

        private void AplicarContorno(Shape shape, string cor)
        {
            if (shape == null) return;

            // An empty color, or any error converting or applying it, falls back to CMYK
            // "100,25,0,0".
            bool corOk = false;
            if (!string.IsNullOrEmpty(cor))
            {
                try
                {
                    shape.Outline.Color = _corelAutomation.StringToCMYKColor(cor);
                    corOk = true;
                }
                catch
                {
                    corOk = false;
                }
            }
            if (!corOk)
            {
                shape.Outline.Color = _corelAutomation.StringToCMYKColor("100,25,0,0");
            }
            shape.Outline.Width = 0.2; // mm
            shape.Fill.ApplyNoFill();
        }
    }
}
