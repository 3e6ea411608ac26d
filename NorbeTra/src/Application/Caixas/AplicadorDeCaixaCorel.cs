using System.Collections.Generic;
using System.Linq;
using Corel.Interop.VGCore;
using TelveLin;
using NorbeTra.Domain.Caixas;
using NorbeTra.Domain.Geometria;

namespace NorbeTra.Application.Caixas
{
    /// <summary>
    /// Recebe o ResultadoGeracaoDeCorpo e desenha os paineis no CorelDRAW,
    /// dispostos em linha horizontal (lado a lado na mesma posicao Y, largura + espacamento entre eles).
    /// Cada painel vira um objeto vetorial (curva fechada) na camada "Caixas" do documento ativo.
    /// </summary>
    public class AplicadorDeCaixaCorel : IAplicadorDeCaixaCorel
    {
        /// <summary>
        /// Not used in the shown code; doc.Unit is set to millimetres, so points go in as mm
        /// without conversion.
        /// </summary>
        private const double PolegadasParaMm = 25.4;
        private const string NomeDaCamada = "Caixas";

        public ResultadoAplicacaoDeCaixa Aplicar(ResultadoGeracaoDeCorpo corpo, Corel.Interop.VGCore.Application corelApp, ConfiguracaoDeCaixa config)
        {
            ResultadoAplicacaoDeCaixa resultado = new ResultadoAplicacaoDeCaixa();

            if (corpo == null || corpo.Paineis == null || corpo.Paineis.Count == 0)
            {
                resultado.Erros.Add("Nenhum painel pra aplicar.");
                return resultado;
            }

            if (corelApp == null)
            {
                resultado.Erros.Add("Não foi possível conectar ao CorelDRAW.");
                return resultado;
            }

            Document doc = corelApp.ActiveDocument;
            if (doc == null)
            {
                resultado.Erros.Add("Nenhum documento aberto.");
                return resultado;
            }

            // Must be set before any curve is created, since the Contorno and Furos coordinates
            // are in mm.
            doc.Unit = cdrUnit.cdrMillimeter;

            CorelAutomationService svc = new CorelAutomationService(corelApp);
            // The curve is then placed on doc.ActiveLayer, so the panels land on "Caixas" only if
            // CreateLayer leaves that layer active.
            svc.CreateLayer(NomeDaCamada);
            Layer camada = doc.ActiveLayer;

            double offsetXMm = 0;
            // With no config the panels are still laid out with a 5 mm gap, the same as the
            // ConfiguracaoDeCaixa default.
            double espacamentoMm = config != null ? config.EspacamentoEntrePainelsMm : 5.0;

            foreach (PainelDaCaixa painel in corpo.Paineis)
            {
                // Os dentes macho saem da largura nominal (ex.: as Laterais ocupam -espessura até
                // largura + espessura), então o painel é posto e avança pela extensão real do contorno.
                bool temContorno = painel.Contorno != null && painel.Contorno.Count > 0;
                double minXMm = temContorno ? painel.Contorno.Min(p => p.X) : 0;
                double maxXMm = temContorno ? painel.Contorno.Max(p => p.X) : painel.LarguraNominalMm;
                try
                {
                    // Every panel shares Y = 0, so the row grows only along X.
                    DesenharPainel(doc, camada, painel, offsetXMm: offsetXMm - minXMm, offsetYMm: 0);
                    resultado.Aplicados++;
                }
                catch (System.Exception ex)
                {
                    // One bad panel is recorded and skipped, and the remaining panels are still
                    // drawn.
                    resultado.Erros.Add("'" + painel.Nome + "': " + ex.Message);
                }

                // The offset advances even when drawing failed, so the failed panel leaves its gap
                // and the others keep their positions. With a panel 100 mm wide and a 5 mm gap, the
                // next panel starts at X = 105.
                offsetXMm += (maxXMm - minXMm) + espacamentoMm;
            }

            return resultado;
        }

        private static void DesenharPainel(Document doc, Layer camada, PainelDaCaixa painel, double offsetXMm, double offsetYMm)
        {
            IReadOnlyList<Ponto2D> pontos = painel.Contorno;
            // Fewer than three points cannot close an area; the exception is caught in Aplicar and
            // becomes an error entry.
            if (pontos == null || pontos.Count < 3)
            {
                throw new System.InvalidOperationException("Contorno vazio ou inválido (menos de 3 pontos).");
            }

            Curve curva = doc.CreateCurve();

            Ponto2D primeiro = pontos[0];
            SubPath subPath = curva.CreateSubPath(primeiro.X + offsetXMm, primeiro.Y + offsetYMm);

            for (int i = 1; i < pontos.Count; i++)
            {
                Ponto2D p = pontos[i];
                // The -1, 0 control handles make each segment a straight line between the points.
                subPath.AppendCurveSegment(p.X + offsetXMm, p.Y + offsetYMm, -1, 0, -1, 0);
            }

            subPath.Closed = true;

            // Sub-paths adicionais pro corte interno dos dentes-femea de cada aresta.
            if (painel.Furos != null)
            {
                foreach (IReadOnlyList<Ponto2D> furo in painel.Furos)
                {
                    // Degenerate holes are dropped silently rather than failing the whole panel.
                    if (furo == null || furo.Count < 3) continue;

                    Ponto2D pf0 = furo[0];
                    SubPath subPathFuro = curva.CreateSubPath(pf0.X + offsetXMm, pf0.Y + offsetYMm);
                    for (int i = 1; i < furo.Count; i++)
                    {
                        Ponto2D pf = furo[i];
                        subPathFuro.AppendCurveSegment(pf.X + offsetXMm, pf.Y + offsetYMm, -1, 0, -1, 0);
                    }
                    subPathFuro.Closed = true;
                }
            }

            // Outline and holes are one shape, so the holes are cut out of the same closed curve.
            Shape forma = camada.CreateCurve(curva);
            // Spaces become underscores. A null Nome throws here, after the curve has been added
            // to the layer.
            forma.Name = "NorbeTra_" + painel.Nome.Replace(" ", "_");
            forma.Outline.Width = 0.3; // mm
            forma.Fill.ApplyNoFill();
        }
    }
}
