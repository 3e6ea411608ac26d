/*
 * Converts the domain's millimetre polygons (AnelPoligonal, RegiaoNfp) to and from Clipper2's
 * integer paths by scaling by 1000, which holds geometry to a 0.001 mm grid. It also wraps the
 * Clipper operations the placement code uses: translation, offsetting, simplification, a
 * containment test and overlap area. Every path sent to Clipper is built with the same scale used
 * to divide results back, so the two directions must stay paired. CabeCompletamenteDentro relies
 * on Inflar to widen the container before taking a difference.
 */
using System;
using System.Collections.Generic;
using Clipper2Lib;
using BrineZo.Domain;
using BrineZo.Domain.Geometria;

namespace BrineZo.Application
{
    internal static class ClipperConversao
    {
        /// <summary>
        /// Millimetres become integer units: 1.2345 mm rounds to 1235. Areas in these units are
        /// Escala² times mm², which is where AreaDeSobreposicao's divisor of 1e6 comes from.
        /// </summary>
        private const double Escala = 1000.0;

        // Tolerância (mm) usada na validação pós-encaixe: a cavidade é inflada por esta margem
        // antes de verificar se a forma cabe dentro dela.
        public const double MargemDeToleranciaCavidadeMm = 0.01;

        /// <summary>
        /// When refletir is true, both X and Y are negated, which reflects the ring through the
        /// origin. For example, (2.5, -1) becomes (-2500, 1000).
        /// </summary>
        public static Path64 ParaPath64(AnelPoligonal anel, bool refletir = false)
        {
            var path = new Path64(anel.Pontos.Count);
            foreach (Ponto2D p in anel.Pontos)
            {
                double x = refletir ? -p.X : p.X;
                double y = refletir ? -p.Y : p.Y;
                path.Add(new Point64((long)Math.Round(x * Escala), (long)Math.Round(y * Escala)));
            }
            return path;
        }

        public static AnelPoligonal ParaAnelPoligonal(Path64 caminho)
        {
            var pontos = new List<Ponto2D>(caminho.Count);
            foreach (Point64 p in caminho)
            {
                // Dividing by the double scale maps units back to mm. A round trip therefore keeps
                // only 0.001 mm of precision.
                pontos.Add(new Ponto2D(p.X / Escala, p.Y / Escala));
            }
            return new AnelPoligonal(pontos);
        }

        public static Path64 Transladar(Path64 caminho, double dxMm, double dyMm)
        {
            // The offset is rounded once, so every point moves by the same integer amount. A shift
            // of 0.0004 mm rounds to 0 and leaves the path unmoved.
            long dx = (long)Math.Round(dxMm * Escala);
            long dy = (long)Math.Round(dyMm * Escala);
            var resultado = new Path64(caminho.Count);
            foreach (Point64 p in caminho)
            {
                resultado.Add(new Point64(p.X + dx, p.Y + dy));
            }
            return resultado;
        }

        public static Paths64 ParaPaths64(RegiaoNfp regiao)
        {
            var paths = new Paths64(regiao.Aneis.Count);
            foreach (AnelPoligonal anel in regiao.Aneis)
            {
                paths.Add(ParaPath64(anel));
            }
            return paths;
        }

        // Infla a região (NFP) em espacamentoMm.
        public static Paths64 InflarRegiao(Paths64 regiao, double espacamentoMm)
        {
            // A non-positive spacing, null or an empty region returns the same instance, so
            // callers may get their own object back.
            if (espacamentoMm <= 0 || regiao == null || regiao.Count == 0)
            {
                return regiao;
            }

            // The spacing is scaled to units before offsetting. The miter limit of 2.0 caps how
            // far sharp corners may extend.
            var inflado = Clipper.InflatePaths(regiao, espacamentoMm * Escala, JoinType.Miter, EndType.Polygon, 2.0, arcTolerance: 10.0);
            return inflado;
        }

        // Converte os caminhos em uma RegiaoNfp, descartando os que têm menos de 3 pontos.
        public static RegiaoNfp ParaRegiaoNfp(Paths64 caminhos)
        {
            var aneis = new List<AnelPoligonal>();
            foreach (Path64 caminho in caminhos)
            {
                // A path with fewer than three vertices cannot enclose an area.
                if (caminho.Count >= 3)
                {
                    aneis.Add(ParaAnelPoligonal(caminho));
                }
            }
            return new RegiaoNfp(aneis);
        }

        public static AnelPoligonal Inflar(AnelPoligonal anel, double espacamentoMm)
        {
            if (espacamentoMm <= 0 || anel.Pontos.Count == 0)
            {
                return anel;
            }
            Path64 original = ParaPath64(anel);
            // The sign of a Clipper area depends on orientation, so only magnitudes are compared
            // here and below.
            double areaOriginal = Math.Abs(Clipper.Area(original));
            double deltaEscalado = espacamentoMm * Escala;

            Path64 melhor = InflarEEscolherMaiorFragmento(original, deltaEscalado);
            double areaMelhor = melhor != null ? Math.Abs(Clipper.Area(melhor)) : 0;

            // Se a inflação não aumentou a área (anel com a orientação oposta), repete com a
            // orientação invertida e mantém o maior resultado.
            if (melhor == null || areaMelhor <= areaOriginal)
            {
                var invertidoOriginal = new Path64(original.Count);
                for (int i = original.Count - 1; i >= 0; i--)
                {
                    invertidoOriginal.Add(original[i]);
                }
                Path64 melhorInvertido = InflarEEscolherMaiorFragmento(invertidoOriginal, deltaEscalado);
                double areaMelhorInvertido = melhorInvertido != null ? Math.Abs(Clipper.Area(melhorInvertido)) : 0;
                // The reversed result replaces the first only if it is strictly larger.
                if (melhorInvertido != null && areaMelhorInvertido > areaMelhor)
                {
                    melhor = melhorInvertido;
                }
            }

            // If neither orientation produced a path, the input ring is returned unchanged.
            return melhor != null ? ParaAnelPoligonal(melhor) : anel;
        }

        private static Path64 InflarEEscolherMaiorFragmento(Path64 caminho, double deltaEscalado)
        {
            var origem = new Paths64 { caminho };
            // An offset can yield several paths. Only the one with the largest absolute area is
            // kept, so any other pieces are dropped. An empty result gives null, which Inflar
            // treats as no result.
            Paths64 inflado = Clipper.InflatePaths(origem, deltaEscalado, JoinType.Miter, EndType.Polygon, 2.0, arcTolerance: 0.0);
            if (inflado.Count == 0)
            {
                return null;
            }
            Path64 maior = inflado[0];
            double maiorArea = Math.Abs(Clipper.Area(maior));
            for (int i = 1; i < inflado.Count; i++)
            {
                double area = Math.Abs(Clipper.Area(inflado[i]));
                if (area > maiorArea)
                {
                    maior = inflado[i];
                    maiorArea = area;
                }
            }
            return maior;
        }

        public static AnelPoligonal Simplificar(AnelPoligonal anel, double toleranciaMm)
        {
            // Rings with four or fewer points, or a non-positive tolerance, skip simplification.
            if (toleranciaMm <= 0 || anel.Pontos.Count <= 4)
            {
                return anel;
            }
            Path64 simplificado = Clipper.SimplifyPath(ParaPath64(anel), toleranciaMm * Escala, isClosedPath: false);
            // If simplification leaves fewer than three points, the original ring is kept rather
            // than a degenerate one.
            if (simplificado == null || simplificado.Count < 3)
            {
                return anel;
            }
            return ParaAnelPoligonal(simplificado);
        }

        // Confirma que a forma, na sua posição FINAL, está contida em `container`. A forma é
        // considerada dentro se a área que sobra fora do container inflado
        // (forma − inflar(container)) não passar de uma pequena tolerância.
        public static bool CabeCompletamenteDentro(AnelPoligonal formaNaPosicaoFinal, AnelPoligonal container)
        {
            // Widening the container by 0.01 mm first lets a shape that lies exactly on the edge,
            // or is off by rounding, still pass.
            AnelPoligonal containerInflado = Inflar(container, MargemDeToleranciaCavidadeMm);

            Path64 pathForma = ParaPath64(formaNaPosicaoFinal);
            Path64 pathContainer = ParaPath64(containerInflado);

            var sujeito = new Paths64 { pathForma };
            var corte = new Paths64 { pathContainer };
            Paths64 sobra = Clipper.Difference(sujeito, corte, FillRule.NonZero);

            double areaSobra = 0.0;
            foreach (Path64 p in sobra)
            {
                areaSobra += Math.Abs(Clipper.Area(p));
            }

            // 100 square units is 0.0001 mm², roughly a 0.01 mm × 0.01 mm sliver.
            const double toleranciaSobraEscalada = 100.0;
            return areaSobra <= toleranciaSobraEscalada;
        }

        public static double AreaDeSobreposicao(RegiaoNfp a, RegiaoNfp b)
        {
            // An empty region means no overlap, so Clipper is not called.
            if (a.Vazia || b.Vazia)
            {
                return 0;
            }
            Paths64 pa = ParaPaths64(a);
            Paths64 pb = ParaPaths64(b);
            Paths64 intersecao = Clipper.Intersect(pa, pb, FillRule.NonZero);

            double areaEscalada = 0;
            foreach (Path64 p in intersecao)
            {
                areaEscalada += Math.Abs(Clipper.Area(p));
            }
            // Area no Clipper com escala 1000 = unidade1000², dividir por 1e6 lhe devolve mm².
            return areaEscalada / 1e6;
        }
    }
}
