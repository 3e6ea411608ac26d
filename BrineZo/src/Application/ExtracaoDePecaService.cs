using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;

using Corel.Interop.VGCore;

using BrineZo.Domain;
using BrineZo.Domain.Geometria;

namespace BrineZo.Application
{
    /// <summary>
    /// Lê as peças da seleção do CorelDRAW para o nesting.
    ///
    /// Cada peça é um grupo com o contorno de corte ("Contorno_..."): o maior subcaminho fechado
    /// vira o contorno e os demais subcaminhos fechados, os furos. As curvas são achatadas
    /// (Bézier pelos pontos de controle) e simplificadas, e tudo sai em milímetros da página
    /// (o Corel trabalha em polegadas). A regra de rotação vem da ficha JSON da Tag ("Tag_...")
    /// e o ângulo da seta de sentido ("Sentido_...").
    /// </summary>
    public class ExtracaoDePecaService : IExtracaoDePecaService
    {
        private const double PolegadasParaMm = 25.4;
        private const string PrefixoContorno = "Contorno_";
        private const string PrefixoTag = "Tag_";
        private const string PrefixoSentido = "Sentido_";

        /// <summary>
        /// A tolerância de simplificação quando o chamador não dá uma: a mesma da configuração
        /// padrão do nesting.
        /// </summary>
        public const double ToleranciaPadraoMm = 0.05;

        public ResultadoExtracao ExtrairPecas(ShapeRange selecao) => ExtrairPecas(selecao, ToleranciaPadraoMm);

        /// <param name="toleranciaSimplificacaoMm">Erro máximo (mm) ao achatar as Béziers e ao simplificar os anéis.</param>
        public ResultadoExtracao ExtrairPecas(ShapeRange selecao, double toleranciaSimplificacaoMm)
        {
            var resultado = new ResultadoExtracao();
            if (selecao == null || selecao.Count == 0)
            {
                resultado.Avisos.Add("Nada selecionado.");
                return resultado;
            }

            var grupos = new List<Shape>();
            foreach (Shape forma in selecao)
            {
                ColetarGruposDePeca(forma, grupos, resultado.Avisos);
            }

            foreach (Shape grupo in grupos)
            {
                string nome = NomeDe(grupo);
                try
                {
                    PecaParaEncaixe peca = LerPeca(grupo, toleranciaSimplificacaoMm, resultado.Avisos);
                    if (peca != null) resultado.Pecas.Add(peca);
                }
                catch (Exception ex)
                {
                    // Uma peça ilegível não impede as outras.
                    resultado.Avisos.Add($"'{nome}': erro ao ler a peça ({ex.Message}).");
                }
            }

            return resultado;
        }

        /// <summary>
        /// Um grupo com um só "Contorno_" é uma peça; com vários, é um grupo de peças e cada
        /// filho é examinado. Um "Contorno_" solto (peça desagrupada) é a própria peça.
        /// </summary>
        private static void ColetarGruposDePeca(Shape forma, List<Shape> grupos, List<string> avisos)
        {
            if (forma.Type == cdrShapeType.cdrGroupShape)
            {
                int contornos = FormasDoGrupo(forma).Count(f => NomeDe(f).StartsWith(PrefixoContorno, StringComparison.OrdinalIgnoreCase));
                if (contornos == 1)
                {
                    grupos.Add(forma);
                }
                else if (contornos > 1)
                {
                    foreach (Shape filho in forma.Shapes)
                        ColetarGruposDePeca(filho, grupos, avisos);
                }
                else
                {
                    avisos.Add($"'{NomeDe(forma)}': grupo sem \"{PrefixoContorno}\" - ignorado.");
                }
                return;
            }

            if (NomeDe(forma).StartsWith(PrefixoContorno, StringComparison.OrdinalIgnoreCase))
            {
                grupos.Add(forma);
                return;
            }

            avisos.Add($"'{NomeDe(forma)}': não é uma peça (sem \"{PrefixoContorno}\") - ignorada.");
        }

        private static PecaParaEncaixe LerPeca(Shape grupo, double toleranciaMm, List<string> avisos)
        {
            List<Shape> formas = grupo.Type == cdrShapeType.cdrGroupShape ? FormasDoGrupo(grupo) : new List<Shape> { grupo };
            Shape contorno = formas.First(f => NomeDe(f).StartsWith(PrefixoContorno, StringComparison.OrdinalIgnoreCase));
            string nome = NomeDe(grupo);
            if (string.IsNullOrEmpty(nome) || ReferenceEquals(grupo, contorno))
                nome = NomeDe(contorno).Substring(PrefixoContorno.Length);

            Curve curva = contorno.Type == cdrShapeType.cdrCurveShape ? contorno.Curve : contorno.DisplayCurve;
            if (curva == null)
            {
                avisos.Add($"'{nome}': o contorno não tem curva - ignorada.");
                return null;
            }

            // Só os subcaminhos fechados contam: o de maior área é o contorno, os demais são furos.
            var aneis = new List<AnelPoligonal>();
            foreach (SubPath sub in curva.SubPaths)
            {
                if (!sub.Closed) continue;
                List<Ponto2D> pontos = AchatarSubcaminho(sub, toleranciaMm);
                if (pontos.Count >= 3) aneis.Add(new AnelPoligonal(pontos));
            }
            if (aneis.Count == 0)
            {
                avisos.Add($"'{nome}': o contorno não tem subcaminho fechado - ignorada.");
                return null;
            }

            AnelPoligonal externo = aneis.OrderByDescending(a => a.AreaAbsoluta()).First();
            List<AnelPoligonal> internos = aneis.Where(a => !ReferenceEquals(a, externo)).ToList();

            var peca = new PecaParaEncaixe(
                grupo,
                contorno,
                ClipperConversao.Simplificar(externo, toleranciaMm),
                internos.Select(f => ClipperConversao.Simplificar(f, toleranciaMm)).ToList(),
                nome)
            {
                NosNaCurvaDoCorel = curva.Nodes.Count,
                PontosAchatadosContorno = externo.Pontos.Count,
                PontosAchatadosFuros = internos.Sum(f => f.Pontos.Count),
                Regra = LerRegra(formas, nome, avisos),
            };
            return peca;
        }

        /// <summary>
        /// Pontos do subcaminho em mm, sem repetir o ponto de fechamento. Segmento reto = o ponto
        /// final; segmento curvo = a Bézier achatada. Se os segmentos não puderem ser lidos, usa a
        /// polilinha do subcaminho.
        /// </summary>
        private static List<Ponto2D> AchatarSubcaminho(SubPath sub, double toleranciaMm)
        {
            var pontos = new List<Ponto2D>();
            double tolerancia = toleranciaMm > 0 ? toleranciaMm : ToleranciaPadraoMm;
            try
            {
                bool primeiro = true;
                foreach (Segment seg in sub.Segments)
                {
                    Ponto2D inicio = Mm(seg.StartNode.PositionX, seg.StartNode.PositionY);
                    Ponto2D fim = Mm(seg.EndNode.PositionX, seg.EndNode.PositionY);
                    if (primeiro) { pontos.Add(inicio); primeiro = false; }

                    if (seg.Type == cdrSegmentType.cdrCurveSegment)
                    {
                        Ponto2D c1 = Mm(seg.StartingControlPointX, seg.StartingControlPointY);
                        Ponto2D c2 = Mm(seg.EndingControlPointX, seg.EndingControlPointY);
                        AchatarBezier(inicio, c1, c2, fim, tolerancia, pontos);
                    }
                    else
                    {
                        pontos.Add(fim);
                    }
                }
            }
            catch
            {
                // Segmentos ilegíveis: usa a polilinha do subcaminho.
                pontos.Clear();
                Curve poli = sub.GetPolyline(0);
                foreach (Node n in poli.Nodes) pontos.Add(Mm(n.PositionX, n.PositionY));
            }

            // O último ponto de um subcaminho fechado volta ao primeiro.
            if (pontos.Count > 1 && Distancia(pontos[0], pontos[pontos.Count - 1]) < 1e-9)
                pontos.RemoveAt(pontos.Count - 1);
            return pontos;
        }

        /// <summary>Achata uma Bézier cúbica (p0-p3 com controles c1-c2) por bisseção; acrescenta os pontos depois de p0.</summary>
        private static void AchatarBezier(Ponto2D p0, Ponto2D c1, Ponto2D c2, Ponto2D p3, double toleranciaMm, List<Ponto2D> saida, int profundidade = 0)
        {
            // Para quando os dois controles estão dentro da tolerância da corda, ou na
            // profundidade 16.
            if (profundidade >= 16 || Math.Max(DistanciaAteReta(c1, p0, p3), DistanciaAteReta(c2, p0, p3)) <= toleranciaMm)
            {
                saida.Add(p3);
                return;
            }
            // De Casteljau em t = 0,5.
            Ponto2D a = Meio(p0, c1), b = Meio(c1, c2), c = Meio(c2, p3);
            Ponto2D ab = Meio(a, b), bc = Meio(b, c), meio = Meio(ab, bc);
            AchatarBezier(p0, a, ab, meio, toleranciaMm, saida, profundidade + 1);
            AchatarBezier(meio, bc, c, p3, toleranciaMm, saida, profundidade + 1);
        }

        /// <summary>
        /// A regra de rotação da ficha JSON da Tag ("Rotacao": Modo, PodeInverter,
        /// ToleranciaGraus, PassoGraus), com o ângulo da seta de sentido. Null quando a peça não
        /// tem Tag, a ficha não é JSON ou não tem rotação: vale a configuração geral.
        /// </summary>
        private static RegraDeRotacao LerRegra(List<Shape> formas, string nome, List<string> avisos)
        {
            Shape tag = formas.FirstOrDefault(f => f.Type == cdrShapeType.cdrTextShape
                                                   && NomeDe(f).StartsWith(PrefixoTag, StringComparison.OrdinalIgnoreCase));
            if (tag == null) return null;

            string texto;
            try { texto = tag.Text.Story.Text; }
            catch (Exception ex)
            {
                avisos.Add($"'{nome}': a Tag não pôde ser lida ({ex.Message}); vale a rotação geral.");
                return null;
            }
            // A Tag legada (pares Chave:valor) não traz rotação.
            if (string.IsNullOrWhiteSpace(texto) || !texto.Trim().StartsWith("{")) return null;

            Dictionary<string, object> rotacao;
            try
            {
                var ficha = new JavaScriptSerializer().DeserializeObject(texto.Trim()) as Dictionary<string, object>;
                rotacao = ficha != null && ficha.TryGetValue("Rotacao", out object r) ? r as Dictionary<string, object> : null;
            }
            catch (Exception ex)
            {
                avisos.Add($"'{nome}': ficha (JSON) da Tag ilegível ({ex.Message}); vale a rotação geral.");
                return null;
            }
            if (rotacao == null) return null;

            ModoDeRotacao modo;
            if (!Enum.TryParse(Convert.ToString(Valor(rotacao, "Modo")), false, out modo)) modo = ModoDeRotacao.ConfiguracaoGeral;
            return new RegraDeRotacao
            {
                Modo = modo,
                PodeInverter = Convert.ToBoolean(Valor(rotacao, "PodeInverter") ?? false),
                ToleranciaGraus = Convert.ToDouble(Valor(rotacao, "ToleranciaGraus") ?? 0.0),
                PassoGraus = Convert.ToDouble(Valor(rotacao, "PassoGraus") ?? 0.0),
                AnguloDaSetaGraus = AnguloDaSeta(formas),
            };
        }

        /// <summary>
        /// Para onde aponta a seta "Sentido_": do primeiro ao último nó do primeiro subcaminho, em
        /// graus de 0 a 360 (0 = leste, 90 = norte). Null sem seta ou com seta sem comprimento.
        /// </summary>
        private static double? AnguloDaSeta(List<Shape> formas)
        {
            Shape seta = formas.FirstOrDefault(f => NomeDe(f).StartsWith(PrefixoSentido, StringComparison.OrdinalIgnoreCase));
            Curve curva = seta == null ? null : seta.Type == cdrShapeType.cdrCurveShape ? seta.Curve : seta.DisplayCurve;
            if (curva == null || curva.SubPaths.Count == 0) return null;
            SubPath sub = curva.SubPaths[1];
            double dx = sub.EndNode.PositionX - sub.StartNode.PositionX;
            double dy = sub.EndNode.PositionY - sub.StartNode.PositionY;
            if (Math.Abs(dx) < 1e-9 && Math.Abs(dy) < 1e-9) return null;
            double angulo = Math.Atan2(dy, dx) * 180.0 / Math.PI;
            return angulo < 0 ? angulo + 360.0 : angulo;
        }

        private static object Valor(Dictionary<string, object> dados, string chave) =>
            dados.TryGetValue(chave, out object valor) ? valor : null;

        /// <summary>Todas as formas dentro do grupo, em qualquer nível.</summary>
        private static List<Shape> FormasDoGrupo(Shape grupo)
        {
            var formas = new List<Shape>();
            foreach (Shape forma in ((IVGShapes)grupo.Shapes).FindShapes(null, cdrShapeType.cdrNoShape, true))
                formas.Add(forma);
            return formas;
        }

        private static string NomeDe(Shape forma)
        {
            try { return forma.Name ?? ""; }
            catch { return ""; }
        }

        private static Ponto2D Mm(double xPol, double yPol) => new Ponto2D(xPol * PolegadasParaMm, yPol * PolegadasParaMm);

        private static Ponto2D Meio(Ponto2D a, Ponto2D b) => new Ponto2D((a.X + b.X) / 2.0, (a.Y + b.Y) / 2.0);

        private static double Distancia(Ponto2D a, Ponto2D b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

        private static double DistanciaAteReta(Ponto2D p, Ponto2D a, Ponto2D b)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y;
            double comprimento = Math.Sqrt(dx * dx + dy * dy);
            if (comprimento < 1e-12) return Distancia(p, a);
            return Math.Abs((p.X - a.X) * dy - (p.Y - a.Y) * dx) / comprimento;
        }
    }
}
