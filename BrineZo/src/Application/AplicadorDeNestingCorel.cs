using System;
using System.Collections.Generic;

using Corel.Interop.VGCore;

using BrineZo.Domain;

namespace BrineZo.Application
{
    /// <summary>
    /// Aplica os posicionamentos decididos pelo nesting de volta ao CorelDRAW.
    ///
    /// Os posicionamentos chegam em milímetros e o Corel trabalha em polegadas. A rotação de
    /// cada grupo é feita em torno da posição atual dele, e o deslocamento é corrigido pelo
    /// desvio que essa rotação provoca.
    /// Uma peça que falhe não derruba as outras: cada uma é aplicada em sequência e a falha
    /// entra nos erros do resultado.
    /// </summary>
    public class AplicadorDeNestingCorel : IAplicadorDeNesting
    {
        /// <summary>
        /// Each placement is applied in its own try block, so a failing piece only adds a message
        /// to the errors and the rest still move. An empty list applies nothing and draws no sheet
        /// outline.
        /// </summary>
        public ResultadoAplicacao Aplicar(IReadOnlyList<PosicionamentoDePeca> posicionamentos, RetanguloChapa chapa = null)
        {
            var resultado = new ResultadoAplicacao();

            foreach (var posicao in posicionamentos)
            {
                try
                {
                    AplicarUm(posicao);
                    resultado.Aplicadas++;
                }
                catch (Exception exc)
                {
                    resultado.Erros.Add($"'{posicao.Peca.NomeParaLog}': {exc.Message}");
                }
            }

            // The outline is drawn only if at least one piece moved. Its layer is taken from the
            // first placement's group, so the list must be non-empty here, which Aplicadas > 0
            // guarantees.
            if (chapa != null && resultado.Aplicadas > 0)
            {
                try
                {
                    DesenharChapaDeReferencia(chapa, posicionamentos[0].Peca.GrupoOriginal);
                }
                catch (Exception exc)
                {
                    resultado.Erros.Add($"Não consegui desenhar o retângulo de referência da chapa: {exc.Message}");
                }
            }

            return resultado;
        }

        public ResultadoAplicacao AplicarMultiplasChapas(
            IReadOnlyList<ChapaParaAplicar> chapas,
            double espacamentoEntreChapasMm = 20.0)
        {
            var resultado = new ResultadoAplicacao();

            // Guarda uma referência de shape para usar quando criarmos formas (o retângulo
            // de cada chapa). Pegamos o grupo original da primeira peça de qualquer chapa.
            Shape? shapeReferencia = null;
            // The first sheet that has placements supplies the layer for every sheet outline. If
            // no sheet has pieces it stays null, and no outline is drawn because each outline call
            // requires a non-empty sheet.
            foreach (var chapa in chapas)
            {
                if (chapa.Posicionamentos.Count > 0)
                {
                    shapeReferencia = chapa.Posicionamentos[0].Peca.GrupoOriginal;
                    break;
                }
            }

            // Limpa quaisquer retângulos de referência antigos antes de começar — cobre o
            // caso em que o operador rodou o nesting de novo sem usar DESFAZER.
            if (shapeReferencia != null)
            {
                try
                {
                    LimparRetangulosDeReferenciaAntigos(shapeReferencia.Layer);
                }
                catch (Exception exc)
                {
                    resultado.Erros.Add($"Não consegui limpar os retângulos de referência de uma rodada anterior: {exc.Message}");
                }
            }

            // Sheets are laid side by side along X. Each one starts at the sum of the earlier
            // widths plus the gap, e.g. widths 1000 and 1200 with a 20 mm gap start at 0, 1020 and
            // 2240 mm.
            double offsetAtualMm = 0.0;  // Quanto à direita começa a próxima chapa
            int numeroChapaAtual = 0;

            foreach (var chapa in chapas)
            {
                numeroChapaAtual++;
                // The offset is captured before the loop so that pieces and outline share the
                // value. The running total only advances after the sheet is done.
                double offsetDestaChapa = offsetAtualMm;

                // Aplica cada peça nas coordenadas "normalizadas" (chapa começa em 0,0),
                // somando o offset da chapa em X para empilhar lado a lado.
                foreach (var posicao in chapa.Posicionamentos)
                {
                    try
                    {
                        var posicaoComOffset = new PosicionamentoDePeca(
                            posicao.Peca,
                            posicao.AnguloGraus,
                            posicao.DeltaX + offsetDestaChapa,
                            posicao.DeltaY);
                        AplicarUm(posicaoComOffset);
                        resultado.Aplicadas++;
                    }
                    catch (Exception exc)
                    {
                        resultado.Erros.Add($"'{posicao.Peca.NomeParaLog}' (chapa {numeroChapaAtual}): {exc.Message}");
                    }
                }

                // Desenha o retângulo de referência deslocado pelo mesmo offset, para
                // aparecer na posição correta desta chapa.
                if (chapa.Posicionamentos.Count > 0)
                {
                    try
                    {
                        DesenharChapaDeReferenciaComOffset(chapa.Chapa, offsetDestaChapa, numeroChapaAtual, shapeReferencia);
                    }
                    catch (Exception exc)
                    {
                        resultado.Erros.Add($"Não consegui desenhar o retângulo de referência da chapa {numeroChapaAtual}: {exc.Message}");
                    }
                }

                // Empty sheets still advance the offset, so later sheets keep the same X they
                // would have had.
                offsetAtualMm += chapa.Chapa.Largura + espacamentoEntreChapasMm;
            }

            return resultado;
        }

        // -------- Helpers de chapa de referência --------

        private const double PolegadasParaMm = 25.4;
        private const string NomeShapeChapa = "Chapa_Nesting_Referencia";

        private static void LimparRetangulosDeReferenciaAntigos(Layer camada)
        {
            var paraDeletar = new List<Shape>();
            // Shapes are collected first and deleted afterwards, so the layer's collection is not
            // changed while it is being enumerated.
            foreach (Shape shape in camada.Shapes)
            {
                // The prefix match also catches the numbered names "_1", "_2"… used by the
                // multi-sheet outlines, as well as the single-sheet name.
                if (!string.IsNullOrEmpty(shape.Name) &&
                    shape.Name.StartsWith(NomeShapeChapa, StringComparison.OrdinalIgnoreCase))
                {
                    paraDeletar.Add(shape);
                }
            }

            foreach (var s in paraDeletar)
            {
                s.Delete();
            }
        }

        private static void DesenharChapaDeReferenciaComOffset(
            RetanguloChapa chapa,
            double offsetXMm,
            int numeroChapa,
            Shape? referenciaParaLayer)
        {
            var camada = referenciaParaLayer.Layer;
            // Positions are in millimetres and Corel takes inches, so 25.4 mm = 1 in; a 1000 mm
            // wide sheet spans 39.37 in.
            double xMin = offsetXMm / 25.4;
            double xMax = (offsetXMm + chapa.Largura) / 25.4;
            double altura = chapa.Altura / 25.4;

            var rect = camada.CreateRectangle(xMin, 0.0, xMax, altura, 0, 0, 0, 0);
            rect.Name = $"{NomeShapeChapa}_{numeroChapa}";
            rect.Fill.ApplyNoFill();
            rect.Outline.Color.RGBAssign(128, 128, 128);
            rect.Outline.Width = 0.30 / 25.4;
            // Sent to the back so the outline does not cover the pieces.
            rect.OrderToBack();
        }

        private static void DesenharChapaDeReferencia(RetanguloChapa chapa, Shape referenciaParaLayer)
        {
            var camada = referenciaParaLayer.Layer;

            // Remove um retângulo de referência antigo se existir, para não duplicar.
            foreach (Shape shape in camada.Shapes)
            {
                // Only an exact name match is removed, and only the first one. Numbered outlines
                // from a multi-sheet run are left in place.
                if (string.Equals(shape.Name, NomeShapeChapa, StringComparison.OrdinalIgnoreCase))
                {
                    shape.Delete();
                    break;
                }
            }

            var rect = camada.CreateRectangle(0.0, 0.0, chapa.Largura / 25.4, chapa.Altura / 25.4, 0, 0, 0, 0);
            rect.Name = NomeShapeChapa;
            rect.Fill.ApplyNoFill();
            rect.Outline.Color.RGBAssign(128, 128, 128);
            rect.Outline.Width = 0.30 / 25.4; // ~0,30 mm
            rect.OrderToBack();
        }

        /// <summary>
        /// Aplica rotação e deslocamento (em milímetros) a um grupo do CorelDRAW, girando em torno
        /// da posição atual do grupo.
        /// </summary>
        public static void AplicarTransformacao(Shape grupo, double anguloGraus, double deltaXMm, double deltaYMm)
        {
            // The current position, read before rotating, serves as both the pivot and the input
            // to the delta correction. Reading it after Rotate would give a different pivot.
            double posicaoAtualXPol = grupo.PositionX;
            double posicaoAtualYPol = grupo.PositionY;

            var (deltaMmXFinal, deltaMmYFinal) = CorrigirDeltaPeloPivo(
                deltaXMm,
                deltaYMm,
                anguloGraus,
                posicaoAtualXPol * PolegadasParaMm,
                posicaoAtualYPol * PolegadasParaMm);

            if (anguloGraus != 0.0)
            {
                grupo.RotationCenterX = posicaoAtualXPol;
                grupo.RotationCenterY = posicaoAtualYPol;
                grupo.Rotate(anguloGraus);
            }

            // Move is relative, so a group moved twice accumulates both deltas.
            grupo.Move(deltaMmXFinal / PolegadasParaMm, deltaMmYFinal / PolegadasParaMm);
        }

        /// <summary>
        /// Aplica um posicionamento ao grupo original da peça: gira em torno da posição atual do
        /// grupo e depois desloca, com o deslocamento corrigido pelo desvio da rotação.
        /// </summary>
        private void AplicarUm(PosicionamentoDePeca posicao)
        {
            var grupo = posicao.Peca.GrupoOriginal;

            double anguloGraus = posicao.AnguloGraus;
            double deltaMmX = posicao.DeltaX;
            double deltaMmY = posicao.DeltaY;

            double posicaoAtualXPol = grupo.PositionX;
            double posicaoAtualYPol = grupo.PositionY;

            var (deltaMmXFinal, deltaMmYFinal) = CorrigirDeltaPeloPivo(
                deltaMmX,
                deltaMmY,
                anguloGraus,
                posicaoAtualXPol * PolegadasParaMm,
                posicaoAtualYPol * PolegadasParaMm);

            if (anguloGraus != 0.0)
            {
                grupo.RotationCenterX = posicaoAtualXPol;
                grupo.RotationCenterY = posicaoAtualYPol;
                grupo.Rotate(anguloGraus);
            }

            grupo.Move(deltaMmXFinal / PolegadasParaMm, deltaMmYFinal / PolegadasParaMm);
        }

        /// <summary>
        /// The nesting assumes rotation about the origin, while Corel rotates about the group's
        /// position. The drift of the pivot under rotation is subtracted from the delta. Example:
        /// with pivot (100,0) and 90°, the rotated pivot is (0,100), so the drift is (100,-100) and
        /// a delta of (10,10) becomes (-90,110). At 0° the drift is zero.
        /// </summary>
        private static (double deltaX, double deltaY) CorrigirDeltaPeloPivo(
            double deltaX,
            double deltaY,
            double anguloGraus,
            double pivoX,
            double pivoY)
        {
            double anguloRad = anguloGraus * Math.PI / 180.0;
            double cosA = Math.Cos(anguloRad);
            double sinA = Math.Sin(anguloRad);

            double desvioDoPivoX = pivoX - (cosA * pivoX - sinA * pivoY);
            double desvioDoPivoY = pivoY - (sinA * pivoX + cosA * pivoY);

            return (deltaX - desvioDoPivoX, deltaY - desvioDoPivoY);
        }
    }
}
