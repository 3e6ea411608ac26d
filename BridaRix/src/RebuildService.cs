/*
 * Replaces the first outline of a selected shape with a smooth cubic Bézier curve that has a
 * chosen number of evenly spaced nodes, as a preview the user can tune and then keep. Analisar
 * picks the shape, counts its nodes, suggests a node count from the outline length and a spacing
 * in millimetres, and calls AtualizarPreview. AtualizarPreview and NosParaDensidade then work on
 * the source shape that Analisar stored. Each preview deletes the previous temporary curve and
 * marker, builds the new curve, and circles the point where it strays furthest from the original.
 * Finalizar keeps the current preview as the result, while LimparPreview discards it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Corel.Interop.VGCore;
using BridaRix.Application.Interfaces;
using Application = Corel.Interop.VGCore.Application;

namespace BridaRix
{
    /// <summary>
    /// Rebuild de multistroke para NURBS único.
    /// Objetivo: trocar 1000 nós em linha reta por ~10 nós bem posicionados,
    /// deixando o shape com tempo viável para cálculos de nesting.
    /// </summary>
    public partial class RebuildService : IRebuildService
    {
        private readonly Corel.Interop.VGCore.Application _corel = CorelApplicationProvider.Instance;
        private readonly TelveLin.ICorelAutomationService _corelAutomation;

        public RebuildService(TelveLin.ICorelAutomationService corelAutomation)
        {
            _corelAutomation = corelAutomation ?? throw new ArgumentNullException(nameof(corelAutomation));
        }

        /// <summary>
        /// This step has two uses: the spacing between samples when measuring distance to the
        /// original, and the width of the window for estimating tangents.
        /// </summary>
        private const double PassoAmostraInterna = 0.1; // mm fixo — só para medir topologia

        // Densidade padrão usada para sugerir o numNos (e como fallback).
        public const double DensidadeSugestaoPadraoMM = 5.0;
        /// <summary>
        /// Floor for every suggested node count, also returned when a length cannot be measured.
        /// </summary>
        private const int MinNosSugestao = 4;

        /// <summary>
        /// State shared between calls: the source shape from Analisar, the current preview curve
        /// and deviation marker, and the source name used when the result is kept. AtualizarPreview
        /// and NosParaDensidade return early until _origemPreview is set.
        /// </summary>
        private Corel.Interop.VGCore.Shape _origemPreview;
        private Corel.Interop.VGCore.Shape _tempPreview;   // Rebuild_<nome> durante preview
        private string _nomeOrigemPreview = "";
        private Corel.Interop.VGCore.Shape _circuloPreview; // marcador do maior desvio

        public bool HasDoc()
        {
            return _corel.Documents.Count > 0;
        }

        public bool Analisar(
            double densidadeMM,
            Action<int> progresso,
            out string nome,
            out int numNos,
            out int numSubPaths,
            out int numSegmentos,
            out int numNosSugerido)
        {
            nome = "";
            numNos = 0;
            numSubPaths = 0;
            numSegmentos = 0;
            // Preset so that the false returns below still hand back a usable suggestion.
            numNosSugerido = MinNosSugestao;

            // Runs before any check, so a failed analysis also leaves no earlier preview behind.
            LimparPreview();

            if (!HasDoc()) return false;
            Document doc = _corel.ActiveDocument;
            ShapeRange sel = doc.SelectionRange;
            if (sel.Count == 0) return false;

            // Corel collections are 1-based; only the first selected shape is analysed.
            Corel.Interop.VGCore.Shape shape = sel[1];
            nome = shape.Name;
            // Groups are refused; any other non-curve shape is converted to curves in the document
            // itself so that its Curve can be read.
            if (shape.Type == cdrShapeType.cdrGroupShape) return false;
            if (shape.Type != cdrShapeType.cdrCurveShape)
                shape.ConvertToCurves();

            Corel.Interop.VGCore.Curve curve = shape.Curve;
            numSubPaths = curve.SubPaths.Count;
            for (int i = 1; i <= numSubPaths; i++)
            {
                SubPath sp = curve.SubPaths[i];
                // A subpath whose counts cannot be read adds nothing instead of aborting the
                // analysis.
                try { numNos += sp.Nodes.Count; } catch { }
                try { numSegmentos += sp.Segments.Count; } catch { }
            }

            // Deixa o shape original visível para referência. O Rebuild_ temp é criado em cima.
            _origemPreview = shape;
            _nomeOrigemPreview = nome;

            // Calcula nós sugeridos a partir do comprimento do primeiro subpath e da densidade.
            if (numSubPaths >= 1)
            {
                // Lengths from here on are in millimetres, the same unit the density is given in.
                doc.Unit = cdrUnit.cdrMillimeter;
                double compPrincipal = 0;
                try { compPrincipal = curve.SubPaths[1].Length; } catch { compPrincipal = 0; }
                numNosSugerido = SugerirNumNos(compPrincipal, densidadeMM);

                // Gera o preview com os nós sugeridos.
                AtualizarPreview(numNosSugerido, progresso);
            }

            // True means a shape was analysed, even when it had no subpaths and so no preview was
            // built.
            return true;
        }

        /// <summary>Sugere número de nós pela densidade pedida e comprimento do contorno.</summary>
        private int SugerirNumNos(double comprimentoMM, double densidadeMM)
        {
            // Example: a 123 mm outline at 5 mm gives Math.Round(24.6) = 25 nodes, while a 12 mm
            // outline gives 2, which is raised to 4. A density of zero or less falls back to 5 mm.
            if (comprimentoMM <= 0) return MinNosSugestao;
            if (densidadeMM <= 0) densidadeMM = DensidadeSugestaoPadraoMM;

            int n = (int)Math.Round(comprimentoMM / densidadeMM);
            if (n < MinNosSugestao) n = MinNosSugestao;
            return n;
        }

        /// <summary>Recalcula o número de nós a partir da densidade (mm).</summary>
        public int NosParaDensidade(double densidadeMM)
        {
            // Any failure to read the stored shape, including none having been analysed yet, gives
            // the minimum of 4.
            if (_origemPreview == null) return MinNosSugestao;
            try
            {
                Corel.Interop.VGCore.Curve curve = _origemPreview.Curve;
                if (curve.SubPaths.Count < 1) return MinNosSugestao;
                double comp = curve.SubPaths[1].Length;
                return SugerirNumNos(comp, densidadeMM);
            }
            catch
            {
                return MinNosSugestao;
            }
        }

        public void AtualizarPreview(int numNos, Action<int> progresso)
        {
            if (_origemPreview == null) return;
            // Two nodes are the fewest that can make a segment.
            if (numNos < 2) numNos = 2;

            if (!HasDoc()) return;
            Document doc = _corel.ActiveDocument;
            doc.Unit = cdrUnit.cdrMillimeter;

            ((IVGDocument)doc).BeginCommandGroup("Rebuild preview");
            try
            {
                progresso?.Invoke(0);
                // The previous curve and marker are removed before new ones are drawn, so repeated
                // calls replace the preview rather than pile up shapes.
                ApagarTemp();
                ApagarCirculo();

                Corel.Interop.VGCore.Curve curve = _origemPreview.Curve;
                if (curve.SubPaths.Count == 0)
                {
                    progresso?.Invoke(100);
                    return;
                }

                SubPath subOrig = curve.SubPaths[1]; // só o primeiro subpath
                bool fechado = subOrig.Closed;

                // Node placement fills 0–20% of the overall progress, so its 50% is reported as 50
                // * 20 / 100 = 10.
                List<No> nos = RedistribuirNos(subOrig, fechado, numNos,
                    p => progresso?.Invoke(p * 20 / 100));

                // This happens when the subpath has no positive length, because RedistribuirNos
                // then returns no nodes.
                if (nos.Count < 2)
                {
                    progresso?.Invoke(100);
                    return;
                }

                // CriarShapeBezier accepts several subpaths, but only the first subpath of the
                // source is passed.
                var subpaths = new List<List<No>>();
                var fechados = new List<bool>();
                subpaths.Add(nos);
                fechados.Add(fechado);

                Corel.Interop.VGCore.Shape novo = CriarShapeBezier(doc, subpaths, fechados);
                progresso?.Invoke(25);

                if (novo == null)
                {
                    progresso?.Invoke(100);
                    return;
                }

                novo.Name = "RebuildTemp";
                try
                {
                    novo.Outline.Color = _corelAutomation.StringToCMYKColor("0,100,100,0");
                    novo.Outline.Width = 0.2;
                }
                catch { }
                // Kept so that the next preview or LimparPreview can delete it, and Finalizar can
                // turn it into the result.
                _tempPreview = novo;

                // Marca o ponto de maior desvio entre a curva nova e o original.
                MarcarMaiorDesvio(doc, subOrig, nos, fechado,
                    p => progresso?.Invoke(25 + p * 75 / 100));

                // Deviation marking fills 25–100%, so its 40% is reported as 25 + 40 * 75 / 100 =
                // 55; this last call leaves the bar full.
                progresso?.Invoke(100);
            }
            finally
            {
                doc.EndCommandGroup();
            }
        }

        private void MarcarMaiorDesvio(Document doc, SubPath subOrig, List<No> nos, bool fechado, Action<int> progresso)
        {
            // Any failure in this method ends with progress at 100% and no marker.
            try
            {
                double compOrig = subOrig.Length;
                if (compOrig <= 0) { progresso?.Invoke(100); return; }

                // Starts below zero so the first sample always replaces it. It stays at zero or
                // less when there are no segments or every sample lies on the original, and then
                // no marker is drawn.
                double maxD = -1;
                double pxMax = 0, pyMax = 0;

                int segs = fechado ? nos.Count : nos.Count - 1;
                int ultPct = -1;

                for (int i = 0; i < segs; i++)
                {
                    No p0 = nos[i];
                    No p1 = nos[(i + 1) % nos.Count];
                    double L = Dist(p0.pos, p1.pos);
                    // The handles are rebuilt with the same one-third-of-chord rule as
                    // CriarShapeBezier, so the sampled points lie on the curve that was actually
                    // drawn.
                    double d = L / 3.0;

                    P c0 = new P(p0.pos.x + p0.tan.x * d, p0.pos.y + p0.tan.y * d);
                    P c1 = new P(p1.pos.x - p1.tan.x * d, p1.pos.y - p1.tan.y * d);

                    // Only the inner points t = 0.2, 0.4, 0.6 and 0.8 are tested, since the
                    // segment ends are nodes taken from the original itself.
                    for (int k = 1; k <= 4; k++)
                    {
                        double t = k / 5.0;
                        P pc = Bezier(p0.pos, c0, c1, p1.pos, t);
                        double dist = DistanciaAoSubPath(subOrig, pc, compOrig);
                        if (dist > maxD) { maxD = dist; pxMax = pc.x; pyMax = pc.y; }
                    }

                    int pct = segs > 0 ? (i + 1) * 100 / segs : 100;
                    if (pct != ultPct) { progresso?.Invoke(pct); ultPct = pct; }
                }

                if (maxD <= 0) { progresso?.Invoke(100); return; }

                // The circle is centred on the worst point with the deviation as its radius, so a
                // 0.12 mm deviation is drawn at the 0.3 mm minimum instead.
                double raioDesvio = maxD;
                double raioGizmo = raioDesvio;
                if (raioGizmo < 0.3) raioGizmo = 0.3;  // mínimo visível

                Corel.Interop.VGCore.Shape circulo = doc.ActiveLayer.CreateEllipse2(
                    pxMax, pyMax,
                    raioGizmo, 0, 90, 90,
                    false);
                if (circulo != null)
                {
                    circulo.Name = "RebuildDesvio";
                    try
                    {
                        circulo.Fill.ApplyNoFill();
                        circulo.Outline.Color = _corelAutomation.StringToCMYKColor("0,100,100,0");
                        circulo.Outline.Width = 0.2;
                    }
                    catch { }
                    _circuloPreview = circulo;
                }
            }
            catch
            {
                progresso?.Invoke(100);
            }
        }

        private double DistanciaAoSubPath(SubPath sub, P ponto, double comp)
        {
            double minD2 = double.MaxValue;
            // This is a brute-force nearest point search with one sample per 0.1 mm and at least
            // 8. A 200 mm outline takes roughly 2000 position reads per call, and
            // MarcarMaiorDesvio makes four calls per segment.
            int nAmostras = (int)(comp / PassoAmostraInterna);
            if (nAmostras < 8) nAmostras = 8;

            for (int i = 0; i <= nAmostras; i++)
            {
                double frac = (double)i / nAmostras;
                double x, y;
                sub.GetPointPositionAt(out x, out y, frac, cdrSegmentOffsetType.cdrRelativeSegmentOffset);
                double dx = x - ponto.x, dy = y - ponto.y;
                double d2 = dx * dx + dy * dy;
                if (d2 < minD2) minD2 = d2;
            }
            return Math.Sqrt(minD2);
        }

        /// <summary>
        /// This is the cubic Bernstein form: t = 0 returns c0 and t = 1 returns c3, with c1 and c2
        /// acting as the handles.
        /// </summary>
        private P Bezier(P c0, P c1, P c2, P c3, double t)
        {
            double u = 1 - t;
            double x = u * u * u * c0.x + 3 * u * u * t * c1.x + 3 * u * t * t * c2.x + t * t * t * c3.x;
            double y = u * u * u * c0.y + 3 * u * u * t * c1.y + 3 * u * t * t * c2.y + t * t * t * c3.y;
            return new P(x, y);
        }

        public void Finalizar()
        {
            if (_tempPreview == null)
            {
                System.Windows.MessageBox.Show(
                    "Nada para reconstruir. Clique em Analisar primeiro.",
                    "BridaRix",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Exclamation);
                return;
            }

            try
            {
                // The preview stays in the document as the result. It is renamed after the source,
                // or to Rebuild_Curva when the source had no name, and given the final outline
                // colour; failures here are ignored.
                _tempPreview.Name = "Rebuild_" + (string.IsNullOrEmpty(_nomeOrigemPreview)
                    ? "Curva"
                    : _nomeOrigemPreview);
                try { _tempPreview.Outline.Color = _corelAutomation.StringToCMYKColor("0,0,0,100"); } catch { }
            }
            catch { }

            // Only the marker is deleted. Clearing the references hands the curve over to the
            // document, so a later Analisar or LimparPreview will not delete it, and the source
            // shape is left as it is.
            ApagarCirculo();
            _tempPreview = null;
            _origemPreview = null;
            _nomeOrigemPreview = "";
        }

        private void ApagarTemp()
        {
            if (_tempPreview != null)
            {
                // Delete errors are ignored and the reference is cleared anyway, so a shape that
                // can no longer be deleted does not block later previews.
                try { _tempPreview.Delete(); } catch { }
                _tempPreview = null;
            }
        }

        private void ApagarCirculo()
        {
            if (_circuloPreview != null)
            {
                try { _circuloPreview.Delete(); } catch { }
                _circuloPreview = null;
            }
        }

        public void LimparPreview()
        {
            // Also forgets the source, so AtualizarPreview returns at once and NosParaDensidade
            // returns the minimum until Analisar runs again.
            ApagarTemp();
            ApagarCirculo();
            _origemPreview = null;
            _nomeOrigemPreview = "";
        }

        // =================================================================
        //   Auxiliares
        // =================================================================
        private List<No> RedistribuirNos(SubPath sub, bool fechado, int numNos, Action<int> progresso)
        {
            var saida = new List<No>();
            double comp = sub.Length;
            if (comp <= 0) { progresso?.Invoke(100); return saida; }

            // Open paths get nodes on both ends, while closed paths skip the end that repeats the
            // start. With 4 nodes, an open path uses fractions 0, 1/3, 2/3 and 1, and a closed
            // path uses 0, 0.25, 0.5 and 0.75.
            int divisoes = fechado ? numNos : (numNos - 1);
            if (divisoes < 1) divisoes = 1;

            int ultPct = -1;
            for (int i = 0; i <= divisoes; i++)
            {
                if (fechado && i == divisoes) break;
                double frac = (double)i / divisoes;
                P pos = PosNaFrac(sub, frac);
                P tan = TangenteNaFrac(sub, frac, comp);
                saida.Add(new No(pos, tan));

                int pct = divisoes > 0 ? (i + 1) * 100 / divisoes : 100;
                if (pct != ultPct) { progresso?.Invoke(pct); ultPct = pct; }
            }

            progresso?.Invoke(100);
            return saida;
        }

        private P PosNaFrac(SubPath sub, double frac)
        {
            double x, y;
            sub.GetPointPositionAt(out x, out y, frac, cdrSegmentOffsetType.cdrRelativeSegmentOffset);
            return new P(x, y);
        }

        private P TangenteNaFrac(SubPath sub, double frac, double comp)
        {
            // The window is 0.1 mm expressed as a fraction of the length, e.g. 0.0005 on a 200 mm
            // path. Outlines under 10 mm would exceed 0.01 and use 0.001 instead.
            double delta = PassoAmostraInterna / comp;
            if (delta <= 0 || delta > 0.01) delta = 0.001;
            double f0 = frac - delta;
            double f1 = frac + delta;
            // Near an end, the window slides inward to a one-sided difference of the same width,
            // so both fractions stay within 0 to 1; it does not wrap around on closed paths.
            if (f0 < 0) { f0 = 0; f1 = 2 * delta; }
            if (f1 > 1) { f1 = 1; f0 = 1 - 2 * delta; }
            P p0 = PosNaFrac(sub, f0);
            P p1 = PosNaFrac(sub, f1);
            return Unit(new P(p1.x - p0.x, p1.y - p0.y));
        }

        private Corel.Interop.VGCore.Shape CriarShapeBezier(
            Document doc,
            List<List<No>> subpaths,
            List<bool> fechados)
        {
            Corel.Interop.VGCore.Curve curve = doc.CreateCurve();

            for (int si = 0; si < subpaths.Count; si++)
            {
                var nos = subpaths[si];
                bool fechado = fechados[si];
                if (nos.Count < 2) continue;

                SubPath sub = curve.CreateSubPath(nos[0].pos.x, nos[0].pos.y);
                // A closed list gets an extra segment from the last node back to the first,
                // through the modulo below.
                int segs = fechado ? nos.Count : (nos.Count - 1);
                for (int i = 0; i < segs; i++)
                {
                    No p0 = nos[i];
                    No p1 = nos[(i + 1) % nos.Count];
                    double L = Dist(p0.pos, p1.pos);
                    // Each handle lies along its node's unit tangent at one third of the chord,
                    // e.g. nodes 9 mm apart get 3 mm handles. Both handles at a node use the same
                    // tangent, so the joins are smooth.
                    double d = L / 3.0;

                    double c0x = p0.pos.x + p0.tan.x * d;
                    double c0y = p0.pos.y + p0.tan.y * d;
                    double c1x = p1.pos.x - p1.tan.x * d;
                    double c1y = p1.pos.y - p1.tan.y * d;

                    sub.AppendCurveSegment2(p1.pos.x, p1.pos.y, c0x, c0y, c1x, c1y, false);
                }
                if (fechado) sub.Closed = true;
            }

            Corel.Interop.VGCore.Shape shape = doc.ActiveLayer.CreateCurve(curve);
            return shape;
        }

        private P Unit(P v)
        {
            double mag = Math.Sqrt(v.x * v.x + v.y * v.y);
            // Below 1e-12 a zero vector is returned instead of dividing, which gives zero-length
            // handles rather than NaN coordinates.
            if (mag < 1e-12) return new P(0, 0);
            return new P(v.x / mag, v.y / mag);
        }

        private double Dist(P a, P b)
        {
            double dx = a.x - b.x;
            double dy = a.y - b.y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// These are plain value types: P is a 2D point or vector, and No is a node position paired
        /// with its unit tangent.
        /// </summary>
        private struct P
        {
            public double x, y;
            public P(double xx, double yy) { x = xx; y = yy; }
        }
        private struct No
        {
            public P pos;
            public P tan;
            public No(P p, P t) { pos = p; tan = t; }
        }
    }
}
