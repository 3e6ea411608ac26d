// Stand-in for the host's (CorelDRAW's) interop assembly Corel.Interop.VGCore: not the real
// assembly. Curves of this in-memory drawing: subpaths of line and cubic curve segments between
// nodes. Coordinates are kept in millimetres and read/written in the document's Unit.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Corel.Interop.VGCore
{
    /// <summary>1-based, enumerable list behind the collection interfaces.</summary>
    public class ColecaoDoSubstituto<T> : IEnumerable
    {
        internal readonly List<T> Itens;
        internal ColecaoDoSubstituto(IEnumerable<T> itens) { Itens = itens.ToList(); }
        public int Count => Itens.Count;
        public T this[int Index]
        {
            get
            {
                if (Index < 1 || Index > Itens.Count) throw new ArgumentOutOfRangeException(nameof(Index), "Índice fora da coleção (base 1).");
                return Itens[Index - 1];
            }
        }
        public IEnumerator GetEnumerator() => Itens.GetEnumerator();
    }

    internal struct Pt
    {
        public double X, Y;
        public Pt(double x, double y) { X = x; Y = y; }
        public static Pt operator +(Pt a, Pt b) => new Pt(a.X + b.X, a.Y + b.Y);
        public static Pt operator -(Pt a, Pt b) => new Pt(a.X - b.X, a.Y - b.Y);
        public static Pt operator *(Pt a, double k) => new Pt(a.X * k, a.Y * k);
        public double Dist(Pt b) => Math.Sqrt((X - b.X) * (X - b.X) + (Y - b.Y) * (Y - b.Y));
    }

    internal static class Geo
    {
        public static double DistanciaAoSegmento(Pt p, Pt a, Pt b, out double t)
        {
            Pt d = b - a;
            double l2 = d.X * d.X + d.Y * d.Y;
            t = l2 < 1e-18 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * d.X + (p.Y - a.Y) * d.Y) / l2));
            return p.Dist(a + d * t);
        }

        public static double AreaComSinal(List<Pt> pts)
        {
            double s = 0;
            for (int i = 0; i < pts.Count; i++)
            {
                Pt a = pts[i], b = pts[(i + 1) % pts.Count];
                s += a.X * b.Y - b.X * a.Y;
            }
            return s / 2;
        }

        public static bool Dentro(Pt p, List<Pt> poligono)
        {
            bool dentro = false;
            for (int i = 0, j = poligono.Count - 1; i < poligono.Count; j = i++)
            {
                Pt a = poligono[i], b = poligono[j];
                if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X)
                    dentro = !dentro;
            }
            return dentro;
        }
    }

    public class CurveClass : Curve
    {
        internal DocumentClass Doc;
        internal readonly List<SubPathClass> Subs = new List<SubPathClass>();
        internal CurveClass(DocumentClass doc) { Doc = doc; }
        internal double F => Doc?.MmPorUnidade ?? 1;

        internal CurveClass Clonar()
        {
            var c = new CurveClass(Doc);
            foreach (var s in Subs) c.Subs.Add(s.Clonar(c));
            return c;
        }

        internal void Transformar(Func<Pt, Pt> f)
        {
            foreach (var s in Subs) s.Transformar(f);
        }

        internal IEnumerable<Pt> PontosPlanos() => Subs.SelectMany(s => s.Poligono());

        /// <summary>Area of the closed subpaths; a subpath inside an odd number of others is a hole.</summary>
        internal double AreaMm()
        {
            var polis = Subs.Where(s => s.Fechado && s.Nos.Count > 2).Select(s => s.Poligono(64)).ToList();
            double total = 0;
            for (int i = 0; i < polis.Count; i++)
            {
                int contem = 0;
                for (int j = 0; j < polis.Count; j++)
                    if (j != i && Geo.Dentro(polis[i][0], polis[j])) contem++;
                double a = Math.Abs(Geo.AreaComSinal(polis[i]));
                total += contem % 2 == 0 ? a : -a;
            }
            return Math.Abs(total);
        }

        public double Area => AreaMm() / (F * F);
        public double Length => Subs.Sum(s => s.ComprimentoMm()) / F;

        public SubPath CreateSubPath(double x, double y)
        {
            var s = new SubPathClass(this);
            s.Nos.Add(new NodeClass(s, new Pt(x * F, y * F)));
            Subs.Add(s);
            return s;
        }

        public Segment FindSegmentAtPoint(double x, double y, out double SegmentOffset, double HotArea = -1)
        {
            Pt p = new Pt(x * F, y * F);
            double tolerancia = HotArea < 0 ? 1.0 : HotArea * F;
            SegmentClass melhor = null;
            double melhorDist = double.MaxValue, melhorOffset = 0;
            foreach (var s in Subs)
                foreach (var seg in s.Segs)
                {
                    double d = seg.DistanciaMm(p, out double off);
                    if (d < melhorDist) { melhorDist = d; melhor = seg; melhorOffset = off; }
                }
            SegmentOffset = 0;
            if (melhor == null || melhorDist > tolerancia) return null;
            SegmentOffset = melhorOffset;
            return melhor;
        }

        public void JoinTouchingSubpaths(bool ConnectEnds = false, double Tolerance = 0)
        {
            double tol = Math.Max(Tolerance * F, 1e-9);
            bool juntou = true;
            while (juntou)
            {
                juntou = false;
                var abertos = Subs.Where(s => !s.Fechado && s.Nos.Count > 0).ToList();
                for (int i = 0; i < abertos.Count && !juntou; i++)
                    for (int j = 0; j < abertos.Count && !juntou; j++)
                    {
                        if (i == j) continue;
                        SubPathClass a = abertos[i], b = abertos[j];
                        if (a.Fim.Dist(b.Inicio) <= tol) { a.Anexar(b); juntou = true; }
                        else if (a.Fim.Dist(b.Fim) <= tol) { b.ReverseDirection(); a.Anexar(b); juntou = true; }
                        if (juntou) Subs.Remove(b);
                    }
            }
            foreach (var s in Subs)
                if (!s.Fechado && s.Nos.Count > 2 && s.Inicio.Dist(s.Fim) <= tol) s.Closed = true;
        }

        public Nodes Nodes => new NodesClass(Subs.SelectMany(s => s.Nos));
        public Segments Segments => new SegmentsClass(Subs.SelectMany(s => s.Segs));
        public SubPaths SubPaths => new SubPathsClass(Subs);
        public NodeRange Selection() => new NodeRangeClass(Subs.SelectMany(s => s.Nos).Where(n => n.Selected));
    }

    public class SubPathClass : SubPath
    {
        internal CurveClass Curva;
        internal readonly List<NodeClass> Nos = new List<NodeClass>();
        /// <summary>Segment i goes from node i to node i+1 (the last one back to node 0 when closed).</summary>
        internal readonly List<SegmentClass> Segs = new List<SegmentClass>();
        internal bool Fechado;
        internal SubPathClass(CurveClass curva) { Curva = curva; }
        internal double F => Curva.F;
        internal Pt Inicio => Nos[0].P;
        internal Pt Fim => Nos[Nos.Count - 1].P;

        internal SubPathClass Clonar(CurveClass dono)
        {
            var s = new SubPathClass(dono) { Fechado = Fechado };
            foreach (var n in Nos) s.Nos.Add(new NodeClass(s, n.P) { Tipo = n.Tipo });
            foreach (var g in Segs) s.Segs.Add(new SegmentClass(s) { Curvo = g.Curvo, C1 = g.C1, C2 = g.C2 });
            return s;
        }

        internal void Transformar(Func<Pt, Pt> f)
        {
            foreach (var n in Nos) n.P = f(n.P);
            foreach (var g in Segs) { g.C1 = f(g.C1); g.C2 = f(g.C2); }
        }

        internal int IndiceDo(SegmentClass g) => Segs.IndexOf(g);
        internal NodeClass InicioDo(SegmentClass g) => Nos[IndiceDo(g)];
        internal NodeClass FimDo(SegmentClass g) => Nos[(IndiceDo(g) + 1) % Nos.Count];

        internal List<Pt> Poligono(int passos = 16)
        {
            var pts = new List<Pt>();
            if (Nos.Count == 0) return pts;
            pts.Add(Nos[0].P);
            foreach (var g in Segs) pts.AddRange(g.Amostras(passos).Skip(1));
            if (Fechado && pts.Count > 1 && pts[0].Dist(pts[pts.Count - 1]) < 1e-12) pts.RemoveAt(pts.Count - 1);
            return pts;
        }

        internal double ComprimentoMm() => Segs.Sum(g => g.ComprimentoMm());

        /// <summary>Point at a fraction of the subpath's length.</summary>
        internal Pt PontoNaFracao(double fracao)
        {
            double total = ComprimentoMm();
            if (Segs.Count == 0 || total <= 0) return Nos.Count > 0 ? Nos[0].P : new Pt();
            double alvo = Math.Max(0, Math.Min(1, fracao)) * total;
            foreach (var g in Segs)
            {
                double l = g.ComprimentoMm();
                if (alvo <= l || g == Segs[Segs.Count - 1]) return g.PontoNaFracao(l > 0 ? alvo / l : 0);
                alvo -= l;
            }
            return Fim;
        }

        internal void Anexar(SubPathClass outro)
        {
            for (int i = 0; i < outro.Segs.Count; i++)
            {
                var g = outro.Segs[i];
                Nos.Add(new NodeClass(this, outro.Nos[i + 1].P) { Tipo = outro.Nos[i + 1].Tipo });
                Segs.Add(new SegmentClass(this) { Curvo = g.Curvo, C1 = g.C1, C2 = g.C2 });
            }
        }

        private SegmentClass Acrescentar(Pt p, bool curvo, Pt c1, Pt c2, bool noInicio)
        {
            if (Fechado) throw new InvalidOperationException("O subcaminho está fechado.");
            var g = new SegmentClass(this) { Curvo = curvo, C1 = c1, C2 = c2 };
            var n = new NodeClass(this, p);
            if (noInicio)
            {
                // the new segment runs from the new node to the old first node
                Nos.Insert(0, n);
                Segs.Insert(0, g);
            }
            else
            {
                Nos.Add(n);
                Segs.Add(g);
            }
            return g;
        }

        public Segment AppendLineSegment(double x, double y, bool AppendAtBeginning = false)
        {
            Pt p = new Pt(x * F, y * F);
            Pt a = AppendAtBeginning ? p : Fim, b = AppendAtBeginning ? Inicio : p;
            return Acrescentar(p, false, a + (b - a) * (1.0 / 3), a + (b - a) * (2.0 / 3), AppendAtBeginning);
        }

        public Segment AppendCurveSegment(double x, double y, double StartingControlPointLength = -1, double StartingControlPointAngle = 0, double EndingControlPointLength = -1, double EndingControlPointAngle = 0, bool AppendAtBeginning = false)
        {
            Pt p = new Pt(x * F, y * F);
            Pt a = AppendAtBeginning ? p : Fim, b = AppendAtBeginning ? Inicio : p;
            Pt c1 = StartingControlPointLength < 0 ? a + (b - a) * (1.0 / 3)
                : a + new Pt(Math.Cos(StartingControlPointAngle * Math.PI / 180), Math.Sin(StartingControlPointAngle * Math.PI / 180)) * (StartingControlPointLength * F);
            Pt c2 = EndingControlPointLength < 0 ? a + (b - a) * (2.0 / 3)
                : b + new Pt(Math.Cos(EndingControlPointAngle * Math.PI / 180), Math.Sin(EndingControlPointAngle * Math.PI / 180)) * (EndingControlPointLength * F);
            return Acrescentar(p, true, c1, c2, AppendAtBeginning);
        }

        public Segment AppendCurveSegment2(double x, double y, double StartingControlPointX, double StartingControlPointY, double EndingControlPointX, double EndingControlPointY, bool AppendAtBeginning = false)
        {
            return Acrescentar(new Pt(x * F, y * F), true, new Pt(StartingControlPointX * F, StartingControlPointY * F),
                new Pt(EndingControlPointX * F, EndingControlPointY * F), AppendAtBeginning);
        }

        public Node BreakApartAt(double Offset = 0.5, cdrSegmentOffsetType OffsetType = cdrSegmentOffsetType.cdrRelativeSegmentOffset)
        {
            double total = ComprimentoMm();
            double alvo = OffsetType == cdrSegmentOffsetType.cdrAbsoluteSegmentOffset ? Offset * F : Offset * total;
            foreach (var g in Segs)
            {
                double l = g.ComprimentoMm();
                if (alvo <= l || g == Segs[Segs.Count - 1])
                    return g.QuebrarNaFracao(l > 0 ? alvo / l : 0);
                alvo -= l;
            }
            return null;
        }

        public bool Closed
        {
            get => Fechado;
            set
            {
                if (value == Fechado || Nos.Count == 0) return;
                if (value)
                {
                    // a last node on top of the first one becomes the closing point
                    if (Nos.Count > 2 && Inicio.Dist(Fim) < 1e-9) Nos.RemoveAt(Nos.Count - 1);
                    else
                    {
                        Pt a = Fim, b = Inicio;
                        Segs.Add(new SegmentClass(this) { C1 = a + (b - a) * (1.0 / 3), C2 = a + (b - a) * (2.0 / 3) });
                    }
                    Fechado = true;
                }
                else
                {
                    // the closing segment stays, now ending at a new last node on top of the first one
                    Nos.Add(new NodeClass(this, Inicio) { Tipo = Nos[0].Tipo });
                    Fechado = false;
                }
            }
        }

        public void Delete() => Curva.Subs.Remove(this);
        public Node StartNode => Nos.Count > 0 ? Nos[0] : null;
        public Node EndNode => Nos.Count == 0 ? null : Fechado ? Nos[0] : Nos[Nos.Count - 1];

        public void GetPointPositionAt(out double x, out double y, double Offset = 0.5, cdrSegmentOffsetType OffsetType = cdrSegmentOffsetType.cdrRelativeSegmentOffset)
        {
            double fracao = OffsetType == cdrSegmentOffsetType.cdrAbsoluteSegmentOffset ? Offset * F / Math.Max(ComprimentoMm(), 1e-12) : Offset;
            Pt p = PontoNaFracao(fracao);
            x = p.X / F;
            y = p.Y / F;
        }

        public Point GetPointAt(double Offset = 0.5, cdrSegmentOffsetType OffsetType = cdrSegmentOffsetType.cdrRelativeSegmentOffset)
        {
            GetPointPositionAt(out double x, out double y, Offset, OffsetType);
            return new PointClass { x = x, y = y };
        }

        public Curve GetPolyline(int CurvePrecision = 0)
        {
            var c = new CurveClass(Curva.Doc);
            var s = new SubPathClass(c);
            c.Subs.Add(s);
            var pts = Poligono(CurvePrecision > 0 ? CurvePrecision : 16);
            if (pts.Count == 0) return c;
            s.Nos.Add(new NodeClass(s, pts[0]));
            for (int i = 1; i < pts.Count; i++)
            {
                s.Nos.Add(new NodeClass(s, pts[i]));
                Pt a = pts[i - 1], b = pts[i];
                s.Segs.Add(new SegmentClass(s) { C1 = a + (b - a) * (1.0 / 3), C2 = a + (b - a) * (2.0 / 3) });
            }
            if (Fechado) s.Closed = true;
            return c;
        }

        public double Length => ComprimentoMm() / F;
        public Nodes Nodes => new NodesClass(Nos);
        public Segments Segments => new SegmentsClass(Segs);

        public void ReverseDirection()
        {
            if (Nos.Count < 2) return;
            var nos = Nos.ToList();
            var segs = Segs.ToList();
            Nos.Clear();
            Segs.Clear();
            if (Fechado)
            {
                // node 0 stays first; segment i (i -> i+1) becomes (i+1 -> i)
                Nos.Add(nos[0]);
                for (int i = nos.Count - 1; i >= 1; i--) Nos.Add(nos[i]);
                for (int i = segs.Count - 1; i >= 0; i--) { var g = segs[i]; Pt c = g.C1; g.C1 = g.C2; g.C2 = c; Segs.Add(g); }
            }
            else
            {
                for (int i = nos.Count - 1; i >= 0; i--) Nos.Add(nos[i]);
                for (int i = segs.Count - 1; i >= 0; i--) { var g = segs[i]; Pt c = g.C1; g.C1 = g.C2; g.C2 = c; Segs.Add(g); }
            }
        }
    }

    public class SegmentClass : Segment
    {
        internal SubPathClass Sub;
        internal bool Curvo;
        internal Pt C1, C2;
        internal SegmentClass(SubPathClass sub) { Sub = sub; }
        internal double F => Sub.F;
        internal Pt A => Sub.InicioDo(this).P;
        internal Pt B => Sub.FimDo(this).P;

        internal Pt PontoNoParametro(double t)
        {
            Pt a = A, b = B;
            if (!Curvo) return a + (b - a) * t;
            double u = 1 - t;
            return a * (u * u * u) + C1 * (3 * u * u * t) + C2 * (3 * u * t * t) + b * (t * t * t);
        }

        internal List<Pt> Amostras(int passos)
        {
            var pts = new List<Pt>();
            int n = Curvo ? Math.Max(2, passos) : 1;
            for (int i = 0; i <= n; i++) pts.Add(PontoNoParametro((double)i / n));
            return pts;
        }

        internal double ComprimentoMm()
        {
            var pts = Amostras(64);
            double l = 0;
            for (int i = 1; i < pts.Count; i++) l += pts[i - 1].Dist(pts[i]);
            return l;
        }

        /// <summary>Parameter of the point at a fraction of the segment's length.</summary>
        internal double ParametroDaFracao(double fracao)
        {
            fracao = Math.Max(0, Math.Min(1, fracao));
            if (!Curvo) return fracao;
            var pts = Amostras(64);
            var acumulado = new double[pts.Count];
            for (int i = 1; i < pts.Count; i++) acumulado[i] = acumulado[i - 1] + pts[i - 1].Dist(pts[i]);
            double alvo = fracao * acumulado[pts.Count - 1];
            for (int i = 1; i < pts.Count; i++)
                if (acumulado[i] >= alvo)
                {
                    double trecho = acumulado[i] - acumulado[i - 1];
                    double k = trecho > 0 ? (alvo - acumulado[i - 1]) / trecho : 0;
                    return (i - 1 + k) / (pts.Count - 1);
                }
            return 1;
        }

        internal Pt PontoNaFracao(double fracao) => PontoNoParametro(ParametroDaFracao(fracao));

        internal double DistanciaMm(Pt p, out double fracao)
        {
            var pts = Amostras(64);
            double total = 0, melhor = double.MaxValue, onde = 0;
            var acumulado = new double[pts.Count];
            for (int i = 1; i < pts.Count; i++) acumulado[i] = acumulado[i - 1] + pts[i - 1].Dist(pts[i]);
            total = acumulado[pts.Count - 1];
            for (int i = 1; i < pts.Count; i++)
            {
                double d = Geo.DistanciaAoSegmento(p, pts[i - 1], pts[i], out double t);
                if (d < melhor) { melhor = d; onde = acumulado[i - 1] + t * (acumulado[i] - acumulado[i - 1]); }
            }
            fracao = total > 0 ? onde / total : 0;
            return melhor;
        }

        /// <summary>Splits the segment at a fraction of its length and returns the new node.</summary>
        internal NodeClass DividirNaFracao(double fracao)
        {
            double t = ParametroDaFracao(fracao);
            Pt a = A, b = B;
            int i = Sub.IndiceDo(this);
            var novo = new SegmentClass(Sub) { Curvo = Curvo };
            Pt m;
            if (Curvo)
            {
                // de Casteljau
                Pt p01 = a + (C1 - a) * t, p12 = C1 + (C2 - C1) * t, p23 = C2 + (b - C2) * t;
                Pt p012 = p01 + (p12 - p01) * t, p123 = p12 + (p23 - p12) * t;
                m = p012 + (p123 - p012) * t;
                novo.C1 = p123; novo.C2 = p23;
                C1 = p01; C2 = p012;
            }
            else
            {
                m = a + (b - a) * t;
                C1 = a + (m - a) * (1.0 / 3); C2 = a + (m - a) * (2.0 / 3);
                novo.C1 = m + (b - m) * (1.0 / 3); novo.C2 = m + (b - m) * (2.0 / 3);
            }
            var no = new NodeClass(Sub, m);
            Sub.Nos.Insert(i + 1, no);
            Sub.Segs.Insert(i + 1, novo);
            return no;
        }

        /// <summary>Splits the segment and opens the subpath there (a closed one turns open, an open one is cut in two).</summary>
        internal Node QuebrarNaFracao(double fracao)
        {
            var no = DividirNaFracao(fracao);
            int k = Sub.Nos.IndexOf(no);
            if (Sub.Fechado)
            {
                // rotate so the cut node is first and last
                var nos = Sub.Nos.Skip(k).Concat(Sub.Nos.Take(k)).ToList();
                var segs = Sub.Segs.Skip(k).Concat(Sub.Segs.Take(k)).ToList();
                Sub.Nos.Clear(); Sub.Nos.AddRange(nos);
                Sub.Nos.Add(new NodeClass(Sub, no.P));
                Sub.Segs.Clear(); Sub.Segs.AddRange(segs);
                Sub.Fechado = false;
                return no;
            }
            var resto = new SubPathClass(Sub.Curva);
            resto.Nos.Add(new NodeClass(resto, no.P));
            for (int j = k; j < Sub.Segs.Count; j++)
            {
                var g = Sub.Segs[j];
                resto.Nos.Add(Sub.Nos[j + 1]);
                Sub.Nos[j + 1].Sub = resto;
                g.Sub = resto;
                resto.Segs.Add(g);
            }
            Sub.Nos.RemoveRange(k + 1, Sub.Nos.Count - k - 1);
            Sub.Segs.RemoveRange(k, Sub.Segs.Count - k);
            Sub.Curva.Subs.Insert(Sub.Curva.Subs.IndexOf(Sub) + 1, resto);
            return no;
        }

        public Node BreakApartAt(double Offset = 0.5, cdrSegmentOffsetType OffsetType = cdrSegmentOffsetType.cdrRelativeSegmentOffset)
        {
            double l = ComprimentoMm();
            return QuebrarNaFracao(OffsetType == cdrSegmentOffsetType.cdrAbsoluteSegmentOffset ? (l > 0 ? Offset * F / l : 0) : Offset);
        }

        public void GetPointPositionAt(out double x, out double y, double Offset = 0.5, cdrSegmentOffsetType OffsetType = cdrSegmentOffsetType.cdrRelativeSegmentOffset)
        {
            double l = ComprimentoMm();
            Pt p = OffsetType == cdrSegmentOffsetType.cdrParamSegmentOffset ? PontoNoParametro(Offset)
                : PontoNaFracao(OffsetType == cdrSegmentOffsetType.cdrAbsoluteSegmentOffset ? (l > 0 ? Offset * F / l : 0) : Offset);
            x = p.X / F;
            y = p.Y / F;
        }

        public double Length => ComprimentoMm() / F;
        public SubPath SubPath => Sub;
        public cdrSegmentType Type
        {
            get => Curvo ? cdrSegmentType.cdrCurveSegment : cdrSegmentType.cdrLineSegment;
            set
            {
                bool curvo = value == cdrSegmentType.cdrCurveSegment;
                if (curvo == Curvo) return;
                Pt a = A, b = B;
                // a line turned curve keeps its course; a curve turned line drops its control points
                C1 = a + (b - a) * (1.0 / 3);
                C2 = a + (b - a) * (2.0 / 3);
                Curvo = curvo;
            }
        }
        public Node StartNode => Sub.InicioDo(this);
        public Node EndNode => Sub.FimDo(this);
        public double StartingControlPointX => C1.X / F;
        public double StartingControlPointY => C1.Y / F;
        public double EndingControlPointX => C2.X / F;
        public double EndingControlPointY => C2.Y / F;
    }

    public class NodeClass : Node
    {
        internal SubPathClass Sub;
        internal Pt P;
        internal cdrNodeType Tipo = cdrNodeType.cdrCuspNode;
        internal NodeClass(SubPathClass sub, Pt p) { Sub = sub; P = p; }
        internal double F => Sub.F;

        public int Index => Sub.Nos.IndexOf(this) + 1;
        public double PositionX { get => P.X / F; set => MoverPara(new Pt(value * F, P.Y)); }
        public double PositionY { get => P.Y / F; set => MoverPara(new Pt(P.X, value * F)); }
        /// <summary>
        /// Setting Type here only stores the value and leaves the control points as they are,
        /// unlike CorelDRAW, which realigns the control points of a node that is made smooth or
        /// symmetrical.
        /// </summary>
        public cdrNodeType Type { get => Tipo; set => Tipo = value; }
        public bool Selected { get; set; }
        public Segment NextSegment { get { int i = Sub.Nos.IndexOf(this); return i < Sub.Segs.Count ? Sub.Segs[i] : null; } }
        public Segment PrevSegment
        {
            get
            {
                int i = Sub.Nos.IndexOf(this);
                if (i > 0) return Sub.Segs[i - 1];
                return Sub.Fechado ? Sub.Segs[Sub.Segs.Count - 1] : null;
            }
        }

        private void MoverPara(Pt novo)
        {
            Pt d = novo - P;
            // the control points next to the node go with it
            if (NextSegment is SegmentClass n) n.C1 = n.C1 + d;
            if (PrevSegment is SegmentClass p) p.C2 = p.C2 + d;
            P = novo;
        }
    }

    public class PointClass : Point
    {
        public double x { get; set; }
        public double y { get; set; }
    }

    public class SubPathsClass : ColecaoDoSubstituto<SubPath>, SubPaths { internal SubPathsClass(IEnumerable<SubPath> i) : base(i) { } }
    public class SegmentsClass : ColecaoDoSubstituto<Segment>, Segments { internal SegmentsClass(IEnumerable<Segment> i) : base(i) { } }
    public class SegmentRangeClass : ColecaoDoSubstituto<Segment>, SegmentRange
    {
        internal SegmentRangeClass(IEnumerable<Segment> i) : base(i) { }
        public void SetType(cdrSegmentType NewType) { foreach (var s in Itens) s.Type = NewType; }
    }

    public class NodesClass : ColecaoDoSubstituto<Node>, Nodes
    {
        internal NodesClass(IEnumerable<Node> i) : base(i) { }
        public NodeRange All() => new NodeRangeClass(Itens);
    }

    public class NodeRangeClass : ColecaoDoSubstituto<Node>, NodeRange
    {
        internal NodeRangeClass(IEnumerable<Node> i) : base(i) { }
        public void SetType(cdrNodeType NewType) { foreach (var n in Itens) n.Type = NewType; }

        /// <summary>Segments that start at the nodes of the range.</summary>
        public SegmentRange SegmentRange => new SegmentRangeClass(Itens.Select(n => n.NextSegment).Where(s => s != null).Distinct());

        /// <summary>
        /// Removes nodes of the range whose removal moves the outline by less than the margin; the
        /// two segments around a removed node become one.
        /// </summary>
        public void AutoReduce(double PrecisionMargin = 0.1)
        {
            var nos = Itens.OfType<NodeClass>().ToList();
            if (nos.Count == 0) return;
            double tol = PrecisionMargin * nos[0].F;
            // the original points each merged segment stands for, so the error does not add up
            var originais = new Dictionary<SegmentClass, List<Pt>>();
            foreach (var no in nos)
            {
                var sub = no.Sub;
                int i = sub.Nos.IndexOf(no);
                if (i < 0 || sub.Nos.Count <= (sub.Fechado ? 3 : 2)) continue;
                if (!sub.Fechado && (i == 0 || i == sub.Nos.Count - 1)) continue;
                var anterior = (SegmentClass)no.PrevSegment;
                var seguinte = (SegmentClass)no.NextSegment;
                Pt a = anterior.A, b = seguinte.B;
                var amostras = (originais.TryGetValue(anterior, out var pa) ? pa : anterior.Amostras(16))
                    .Concat(originais.TryGetValue(seguinte, out var ps) ? ps : seguinte.Amostras(16)).ToList();
                if (amostras.Any(p => Geo.DistanciaAoSegmento(p, a, b, out _) > tol)) continue;
                originais[anterior] = amostras;
                anterior.C2 = seguinte.C2;
                if (!anterior.Curvo && !seguinte.Curvo) { anterior.C1 = a + (b - a) * (1.0 / 3); anterior.C2 = a + (b - a) * (2.0 / 3); }
                anterior.Curvo = anterior.Curvo || seguinte.Curvo;
                sub.Segs.Remove(seguinte);
                sub.Nos.RemoveAt(i);
            }
        }
    }
}
