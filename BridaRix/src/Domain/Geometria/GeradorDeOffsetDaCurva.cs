/*
 * Builds an offset of a polyline or closed polygon at distance d, optionally rounding its corners
 * with arcs. OffsetMiter picks the offset side from a clicked point and shifts each edge along its
 * normal. It then joins neighbouring shifted edges at their line intersections and removes short
 * self-crossing loops with DescruzarLocal. Finally it rounds corners with AplicarFillet and, for
 * closed input, repeats the first point at the end. The other static helpers supply vector math,
 * signed area, point-in-polygon, line and segment intersections, and arc sampling at PassoArco
 * steps; AddPonto and AdicionarArco append to the list they are given.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BridaRix.Domain.Geometria
{
    /// <summary>
    /// A mutable struct: assigning or passing it copies both coordinates.
    /// </summary>
    public struct Ponto
    {
        public double x, y;
        public Ponto(double xx, double yy) { x = xx; y = yy; }
    }

    // API pública do gerador de offset.
    public static class CalculadoraDeOffset
    {
        // ===================== CONSTANTES =====================
        // Passo do arco em radianos (~8,6°).
        public const double PassoArco = 0.15;

        // -------------------- AddPonto --------------------
        public static void AddPonto(List<Ponto> pts, Ponto p)
        {
            // Drops a point closer than 1e-6 to the previous one, avoiding zero-length edges. Only
            // the last point is compared.
            if (pts.Count > 0 && Dist(pts[pts.Count - 1], p) < 1e-6) return;
            pts.Add(p);
        }

        // -------------------- OffsetMiter --------------------
        public static List<Ponto> OffsetMiter(List<Ponto> poly, double d, double raio,
            double ladoX, double ladoY, bool fechado)
        {
            // Open input must have at least two points, since poly[n - 2] and the neighbours in
            // NormalNoIndice are read.
            int n = poly.Count;
            double orientacao;

            if (fechado)
            {
                // orientação da curva + clique dentro ou fora decide a direção do offset
                double area2 = AreaAssinada(poly);
                // Example: for the square (0,0),(1,0),(1,1),(0,1) the signed area is +1, and the
                // first edge's normal (0,-1) points out of the square. A click inside gives -1, so
                // the edges move inward toward the click.
                bool dentro = PontoDentro(poly, ladoX, ladoY);
                if (area2 > 0)
                    orientacao = (dentro ? -1.0 : 1.0);
                else
                    orientacao = (dentro ? 1.0 : -1.0);
            }
            else
            {
                // lado aberto: usa a normal no ponto do meio
                int im = n / 2;
                // The middle vertex's averaged normal is dotted with the vector to the click. A
                // zero result, with the click on the normal's perpendicular, picks +1.
                Ponto kMeio = NormalNoIndice(poly, im, fechado);
                double relX = ladoX - poly[im].x, relY = ladoY - poly[im].y;
                double lado = kMeio.x * relX + kMeio.y * relY;
                orientacao = (lado >= 0 ? 1.0 : -1.0);
            }

            // Closed input also shifts the wrap-around edge from the last point back to the first.
            int qtd = fechado ? n : n - 1;

            // 1) desloca todas as arestas
            List<Ponto> linhasP = new List<Ponto>();
            List<Ponto> dirs = new List<Ponto>();
            for (int i = 0; i < qtd; i++)
            {
                Ponto a = poly[i];
                Ponto b = poly[(i + 1) % n];
                bool ok;
                Ponto nr = NormalDir(a, b, out ok);
                // Zero-length edges are skipped, so linhasP and dirs stay aligned with each other
                // but no longer index-aligned with poly.
                if (ok)
                {
                    // offset PRATICO: a aresta deslocada passa em (a + nr*d)
                    Ponto pp = new Ponto(a.x + nr.x * d * orientacao, a.y + nr.y * d * orientacao);
                    linhasP.Add(pp);
                    dirs.Add(NormalizarVetor(Sub(b, a)));
                }
            }

            int nL = linhasP.Count;
            if (nL == 0) return new List<Ponto>();

            // 2) emenda as retas deslocadas nas juntas
            List<Ponto> v = new List<Ponto>();
            if (fechado)
            {
                for (int i = 0; i < nL; i++)
                {
                    // i - 1 is wrapped without going negative, since C# % can return negatives.
                    // For i = 0 the first vertex therefore joins the last and first shifted lines.
                    int ip = ((i - 1) % nL + nL) % nL;
                    Ponto ix;
                    // Parallel neighbours have no intersection, so the start of the shifted edge
                    // stands in for the corner.
                    if (InterRetas(linhasP[ip], dirs[ip], linhasP[i], dirs[i], out ix))
                        v.Add(ix);
                    else
                        v.Add(linhasP[i]);
                }
            }
            else
            {
                // The open result starts at the shifted first vertex, has miter corners inside,
                // and ends at the last vertex moved along the last edge's normal. No end point is
                // added when that last edge has zero length.
                v.Add(linhasP[0]);
                for (int i = 1; i < nL; i++)
                {
                    Ponto ix;
                    if (InterRetas(linhasP[i - 1], dirs[i - 1], linhasP[i], dirs[i], out ix))
                        v.Add(ix);
                    else
                        v.Add(linhasP[i]);
                }
                // ponto final do lado aberto
                Ponto ult = poly[n - 1];
                bool ok2;
                Ponto nf = NormalDir(poly[n - 2], poly[n - 1], out ok2);
                if (ok2)
                    v.Add(new Ponto(ult.x + nf.x * d * orientacao, ult.y + nf.y * d * orientacao));
            }

            // 3) descruza localmente (varre adjacentes próximos) — usado mesmo com raio, pra cantos
            // agudos não gerarem offset interno/enrolado antes do fillet.
            v = DescruzarLocal(v, fechado);

            // 4) fillet: arredonda cada canto com um arco de raio fixo (ou recalculado).
            if (raio > 0)
                v = AplicarFillet(v, raio, fechado);

            // 5) fecha
            if (fechado && v.Count >= 2 && Dist(v[0], v[v.Count - 1]) > 1e-6)
                v.Add(v[0]);

            return v;
        }

        // -------------------- AplicarFillet --------------------
        // Arredonda cada vértice com um arco. Vértices quase em linha reta ou que voltam sobre si
        // mesmos (espinho) ficam como estão.
        public static List<Ponto> AplicarFillet(List<Ponto> v, double r, bool fechado)
        {
            int nn = v.Count;
            // With fewer than three points the input list itself is returned.
            if (nn < 3) return v;

            List<Ponto> saida = new List<Ponto>();
            for (int i = 0; i < nn; i++)
            {
                if (!fechado && (i == 0 || i == nn - 1))
                {
                    saida.Add(v[i]);
                    continue;
                }

                Ponto C = v[i];
                // Neighbours wrap, so on closed input the first and last vertices are filleted
                // too.
                Ponto P = v[(i - 1 + nn) % nn];
                Ponto N = v[(i + 1) % nn];
                double d1 = Dist(C, P), d2 = Dist(C, N);
                if (d1 < 1e-7 || d2 < 1e-7) { saida.Add(C); continue; }

                Ponto u1 = NormalizarVetor(Sub(P, C));
                Ponto u2 = NormalizarVetor(Sub(N, C));
                double cosA = u1.x * u2.x + u1.y * u2.y;
                if (cosA > 1) cosA = 1; else if (cosA < -1) cosA = -1;
                double ang = Math.Acos(cosA); // 0 = voltou em si (espinho), π = reto
                if (ang < 0.05 || ang > Math.PI - 0.05) { saida.Add(C); continue; } // ~3°/177°

                double half = ang / 2.0;
                double sinA = Math.Sin(half);
                double tanA = Math.Tan(half);
                if (sinA < 1e-6 || tanA < 1e-6) { saida.Add(C); continue; }

                // Tangent length is r / tan(half-angle). At a right angle with r = 2, the tangent
                // points sit 2 from the corner and the centre sits 2 / sin(45°), about 2.83, along
                // the bisector.
                double tLeg = r / tanA;
                double maxLeg = Math.Min(d1, d2) / 2.0;
                double r2 = r;
                // Caps the tangent length at half the shorter adjacent edge so neighbouring
                // fillets cannot overlap, and shrinks the radius to match. Example: right angle
                // with d1 = 3, d2 = 10 and r = 2 gives tLeg 1.5 and r2 1.5.
                if (tLeg > maxLeg) { tLeg = maxLeg; r2 = tLeg * tanA; }

                Ponto T1 = new Ponto(C.x + u1.x * tLeg, C.y + u1.y * tLeg);
                Ponto T2 = new Ponto(C.x + u2.x * tLeg, C.y + u2.y * tLeg);

                // The sum of the two unit edge vectors bisects the corner and points toward the
                // arc centre.
                Ponto bis = NormalizarVetor(new Ponto(u1.x + u2.x, u1.y + u2.y));
                double distCentro = r2 / sinA;
                Ponto O = new Ponto(C.x + bis.x * distCentro, C.y + bis.y * distCentro);
                if (!Finito(T1) || !Finito(T2) || !Finito(O)) { saida.Add(C); continue; }

                Ponto aT1 = Sub(T1, O);
                Ponto aT2 = Sub(T2, O);
                double cross = aT1.x * aT2.y - aT1.y * aT2.x;
                // The cross-product sign tells which way T1 turns to T2 around O, so the arc
                // follows that short turn.
                bool horario = (cross < 0);

                // AdicionarArco adds only interior arc points, so both tangent points are added
                // here around it.
                saida.Add(T1);
                AdicionarArco(saida, O, T1, T2, r2, horario);
                saida.Add(T2);
            }
            return saida;
        }

        // -------------------- Finito --------------------
        public static bool Finito(Ponto p)
        {
            return !double.IsNaN(p.x) && !double.IsInfinity(p.x)
                && !double.IsNaN(p.y) && !double.IsInfinity(p.y);
        }

        // -------------------- AdicionarArco --------------------
        public static void AdicionarArco(List<Ponto> saida, Ponto C, Ponto T1, Ponto T2, double r,
            bool horario)
        {
            // Angles are measured around the centre C; the arc points use radius r.
            double a1 = Math.Atan2(T1.y - C.y, T1.x - C.x);
            double a2 = Math.Atan2(T2.y - C.y, T2.x - C.x);
            double deltaDir = a2 - a1;

            // The sweep is forced into [-2π, 0] for clockwise and [0, 2π] for counter-clockwise,
            // so the arc always turns the requested way.
            if (horario)
            {
                while (deltaDir > 0) deltaDir -= 2 * Math.PI;
                while (deltaDir < -2 * Math.PI) deltaDir += 2 * Math.PI;
            }
            else
            {
                while (deltaDir < 0) deltaDir += 2 * Math.PI;
                while (deltaDir > 2 * Math.PI) deltaDir -= 2 * Math.PI;
            }

            // Example: a quarter turn of about 1.571 rad gives 10 segments and so 9 interior
            // points. A sweep under PassoArco gives one segment and adds nothing.
            int numSeg = (int)(Math.Abs(deltaDir) / PassoArco);
            if (numSeg < 1) numSeg = 1;

            // Starting at 1 and stopping before numSeg leaves out both endpoints, which the caller
            // adds.
            for (int i = 1; i < numSeg; i++)
            {
                double t = i / (double)numSeg;
                double ang = a1 + deltaDir * t;
                saida.Add(new Ponto(C.x + Math.Cos(ang) * r, C.y + Math.Sin(ang) * r));
            }
        }

        // -------------------- Clamp --------------------
        public static double Clamp(double v, double lo, double hi)
        {
            if (v < lo) return lo;
            if (v > hi) return hi;
            return v;
        }

        // -------------------- NormalDir --------------------
        // Normal unitária (dy, -dx) da aresta (a → b). Falha se a aresta tem comprimento ~ 0.
        public static Ponto NormalDir(Ponto a, Ponto b, out bool ok)
        {
            double dx = b.x - a.x, dy = b.y - a.y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            // A near-zero edge reports failure and returns the zero vector. For a valid edge the
            // result is the unit normal.
            if (len < 1e-9) { ok = false; return new Ponto(0, 0); }
            ok = true;
            return new Ponto(dy / len, -dx / len);
        }

        // -------------------- NormalNoIndice --------------------
        public static Ponto NormalNoIndice(List<Ponto> pts, int i, bool fechado)
        {
            int n = pts.Count;
            // Indices always wrap, so at an open end the opposite end counts as the neighbour.
            int ip = ((i - 1) % n + n) % n;
            int inx = ((i + 1) % n + n) % n;
            bool okAnt, okProx;
            Ponto nAnt = NormalDir(pts[ip], pts[i], out okAnt);
            Ponto nProx = NormalDir(pts[i], pts[inx], out okProx);
            double nx = (okAnt ? nAnt.x : 0) + (okProx ? nProx.x : 0);
            double ny = (okAnt ? nAnt.y : 0) + (okProx ? nProx.y : 0);
            double len = Math.Sqrt(nx * nx + ny * ny);
            // If the two normals cancel, at a spike, one of them is used alone. If both edges
            // failed, the zero vector from nProx is returned.
            if (len < 1e-9) return okAnt ? nAnt : nProx;
            return new Ponto(nx / len, ny / len);
        }

        // -------------------- Sub --------------------
        public static Ponto Sub(Ponto a, Ponto b) { return new Ponto(a.x - b.x, a.y - b.y); }

        // -------------------- Normalizar_vetor --------------------
        public static Ponto NormalizarVetor(Ponto v)
        {
            double len = Math.Sqrt(v.x * v.x + v.y * v.y);
            // Returns a zero vector instead of dividing by a near-zero length, so no NaN is
            // produced.
            if (len < 1e-12) return new Ponto(0, 0);
            return new Ponto(v.x / len, v.y / len);
        }

        // -------------------- AreaAssinada --------------------
        // Shoelace: >0 = horária (CW em coords de tela, Y pra baixo). <0 = anti-horária.
        public static double AreaAssinada(List<Ponto> pts)
        {
            int n = pts.Count;
            double s = 0;
            for (int i = 0; i < n; i++)
            {
                Ponto a = pts[i];
                Ponto b = pts[(i + 1) % n];
                // The last point pairs with the first, so the polygon is closed implicitly.
                s += a.x * b.y - b.x * a.y;
            }
            return s / 2.0;
        }

        // -------------------- PontoDentroPoly --------------------
        // Ray casting: conta interseções à direita do ponto. Ímpar = dentro.
        public static bool PontoDentro(List<Ponto> pts, double px, double py)
        {
            int n = pts.Count;
            bool inside = false;
            int j = n - 1;
            for (int i = 0; i < n; i++)
            {
                double xi = pts[i].x, yi = pts[i].y;
                double xj = pts[j].x, yj = pts[j].y;
                if ((yi > py) != (yj > py))
                {
                    // Reached only when the edge straddles py, so yj differs from yi and the
                    // division is defined.
                    double xint = (xj - xi) * (py - yi) / (yj - yi) + xi;
                    if (px < xint) inside = !inside;
                }
                j = i;
            }
            return inside;
        }

        // -------------------- InterRetas (infinitas) --------------------
        public static bool InterRetas(Ponto p1, Ponto d1, Ponto p2, Ponto d2, out Ponto ix)
        {
            ix = new Ponto(0, 0);
            double denom = d1.x * d2.y - d1.y * d2.x;
            // Parallel lines report false and leave ix at the origin.
            if (Math.Abs(denom) < 1e-12) return false;
            // Solves p1 + t·d1 = p2 + s·d2 with 2-D cross products. d1 need not be unit length,
            // and ix lies on the first line.
            double t = ((p2.x - p1.x) * d2.y - (p2.y - p1.y) * d2.x) / denom;
            ix = new Ponto(p1.x + t * d1.x, p1.y + t * d1.y);
            return true;
        }

        // -------------------- DescruzarLocal --------------------
        // Corta laços curtos do offset: procura cruzamento com as arestas seguintes (até 250 à
        // frente) e pula o laço; repete até não mudar, no máximo 100 passadas.
        public static List<Ponto> DescruzarLocal(List<Ponto> poly, bool fechado = false)
        {
            List<Ponto> cur = poly;
            bool mudou = true;
            int iters = 0;
            // Each pass rebuilds the list. The loop stops after a pass that cuts nothing, or after
            // 100 passes.
            while (mudou && iters < 100)
            {
                mudou = false;
                iters++;
                int nn = cur.Count;
                // Fewer than four points have no pair of non-adjacent edges to test.
                if (nn < 4) break;
                double[] acum = new double[nn];
                // acum[k] is the path length from cur[0] to cur[k], used to measure how long a
                // cut-off loop is.
                for (int k = 1; k < nn; k++) acum[k] = acum[k - 1] + Dist(cur[k - 1], cur[k]);
                // Includes the closing edge even for open input; it is only read when fechado is
                // true.
                double perimetro = acum[nn - 1] + Dist(cur[nn - 1], cur[0]);
                List<Ponto> nv = new List<Ponto>();
                int i = 0;
                while (i < nn)
                {
                    bool cortou = false;
                    if (i < nn - 1)
                    {
                        // Only up to 250 edges ahead are checked, so a loop longer than that
                        // stays. Starting at j = i+2 skips the neighbouring edge, which always
                        // shares a point. On a closed outline a "loop" longer than half the
                        // perimeter is the outline itself, cut off by a small loop across the
                        // first vertex, so it is not cut.
                        int lim = Math.Min(i + 250, nn - 1);
                        for (int j = i + 2; j < lim; j++)
                        {
                            Ponto ix;
                            if (InterSeg(cur[i], cur[i + 1], cur[j], cur[j + 1], out ix))
                            {
                                // Loop length is ix to cur[i+1], along the path to cur[j], then
                                // back to ix. Example: perimeter 100, legs of 1 and 1 and a path
                                // of 60 give 62; doubled that is 124 > 100, so the search moves
                                // on.
                                if (fechado && 2 * (Dist(ix, cur[i + 1]) + acum[j] - acum[i + 1] + Dist(cur[j], ix)) > perimetro) continue;
                                // Keeps cur[i], then the crossing point, and resumes at cur[j+1],
                                // dropping vertices i+1 through j.
                                nv.Add(cur[i]);
                                nv.Add(ix);
                                i = j + 1;
                                cortou = true;
                                mudou = true;
                                break;
                            }
                        }
                    }
                    if (!cortou)
                    {
                        nv.Add(cur[i]);
                        i++;
                    }
                }
                // The next pass works on the shortened list, since one cut can expose another
                // crossing.
                cur = nv;
            }
            return cur;
        }

        // -------------------- InterSeg (aresta finita) --------------------
        public static bool InterSeg(Ponto A, Ponto B, Ponto C, Ponto D, out Ponto X)
        {
            X = new Ponto(0, 0);
            double r1x = B.x - A.x, r1y = B.y - A.y;
            double r2x = D.x - C.x, r2y = D.y - C.y;
            double den = r1x * r2y - r1y * r2x;
            // Parallel or collinear segments report no crossing.
            if (Math.Abs(den) < 1e-12) return false;
            double t = ((C.x - A.x) * r2y - (C.y - A.y) * r2x) / den;
            double u = ((C.x - A.x) * r1y - (C.y - A.y) * r1x) / den;
            // Bounds are inclusive, so segments touching at an endpoint count as crossing.
            if (t < 0 || t > 1 || u < 0 || u > 1) return false;
            // X is computed along the first segment.
            X = new Ponto(A.x + t * r1x, A.y + t * r1y);
            return true;
        }

        // -------------------- Dist --------------------
        public static double Dist(Ponto a, Ponto b)
        {
            double dx = a.x - b.x, dy = a.y - b.y;
            return Math.Sqrt(dx * dx + dy * dy);
        }
    }
}
