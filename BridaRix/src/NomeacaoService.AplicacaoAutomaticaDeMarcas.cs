/*
 * Measures a single CorelDRAW shape for classification, and runs the batch that applies automatic
 * marks to numbered contours. Medir reads the shape's size and centre. Ellipses, oversized shapes
 * and multi-path shapes take short routes; any other shape has its single subpath flattened into
 * points for ClassificadorDeForma. AplicarEmLote gathers the contours once through the naming
 * service and can ask the marks service for a single reference click. It then applies each mark
 * inside one command group, records each success back in the naming service and finishes with a
 * reorganisation when anything was marked. Progress and problems are appended to the result's
 * diagnostic trace.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Corel.Interop.VGCore;
using BridaRix.Application.Interfaces;
using BridaRix.Domain.Elementos;
using Shape = Corel.Interop.VGCore.Shape;

namespace BridaRix
{
    public partial class NomeacaoService : INomeacaoService
    {
        /// <summary>
        /// On each early return, width is the smaller side and length the larger. Ellipses and the
        /// final polyline case are measured by ClassificadorDeForma instead.
        /// </summary>
        private static MedidaDeForma Medir(Shape s)
        {
            double w = s.SizeWidth;
            double h = s.SizeHeight;
            double cx = s.CenterX;
            double cy = s.CenterY;

            if (s.Type == cdrShapeType.cdrEllipseShape)
                return ClassificadorDeForma.DeElipse(w, h, cx, cy);

            double menorEixo = Math.Min(w, h);
            // Shapes whose smaller side exceeds 80 are not traced. For example, a 100 × 90 shape
            // has a smaller axis of 90, so it returns as a closed Outra with width 90 and length
            // 100.
            if (menorEixo > 80.0)
                return new MedidaDeForma { Forma = FormaGeometrica.Outra, Fechada = true, LarguraMm = Math.Min(w, h), ComprimentoMm = Math.Max(w, h), CentroXMm = cx, CentroYMm = cy };

            // Curve shapes expose their own path. Rectangles, polygons and other types are read
            // through DisplayCurve.
            Curve curve = s.Type == cdrShapeType.cdrCurveShape ? s.Curve : s.DisplayCurve;
            // With no usable path, Forma and Fechada keep their default values and only size and
            // centre are filled.
            if (curve == null || curve.SubPaths.Count == 0)
                return new MedidaDeForma { LarguraMm = Math.Min(w, h), ComprimentoMm = Math.Max(w, h), CentroXMm = cx, CentroYMm = cy };

            // Forma MVP: uma única curva aberta/fechada (não trata múltiplos subcaminhos).
            if (curve.SubPaths.Count > 1)
                return new MedidaDeForma { Forma = FormaGeometrica.Outra, Fechada = true, LarguraMm = Math.Min(w, h), ComprimentoMm = Math.Max(w, h), CentroXMm = cx, CentroYMm = cy };

            // VGCore collections are 1-based, so index 1 is the only subpath left after the check
            // above. GetPolyline turns it into a polyline whose nodes become the point list.
            SubPath sp = curve.SubPaths[1];
            Curve poligonal = sp.GetPolyline(0);
            var pontos = new List<double[]>();
            foreach (Node n in poligonal.Nodes)
                pontos.Add(new[] { n.PositionX, n.PositionY });

            // Remove o último ponto quando ele repete o primeiro (fechamento geométrico).
            if (pontos.Count > 2)
            {
                // This only runs with more than two points, so a two-point list whose ends
                // coincide keeps both. With a 1e-6 tolerance, nodes (0,0),(10,0),(10,10),(0,0)
                // lose the final (0,0) and leave three points.
                double[] a = pontos[0], b = pontos[pontos.Count - 1];
                if (Math.Abs(a[0] - b[0]) < 1e-6 && Math.Abs(a[1] - b[1]) < 1e-6)
                    pontos.RemoveAt(pontos.Count - 1);
            }

            // The subpath's own Closed flag is passed on, whether or not the last point was
            // dropped.
            return ClassificadorDeForma.Classificar(pontos, sp.Closed);
        }

        private static readonly string[] ElementosNaoRenomeaveis = { "Contorno", "Tag", "TagNomeGbos", "Sentido" };

        private static readonly cdrShapeType[] TiposGeometricos = { cdrShapeType.cdrCurveShape, cdrShapeType.cdrEllipseShape, cdrShapeType.cdrRectangleShape, cdrShapeType.cdrPolygonShape };
        private class FormaParsada { public Shape Forma; public string Elemento; public string TipoPeca; }
        private class FormaNoEscopo { public Shape Forma; public int Pagina; public bool PaginaAtiva; public string Camada; }
    }

    public class AplicacaoAutomaticaDeMarcasService : IAplicacaoAutomaticaDeMarcasService
    {
        private readonly Corel.Interop.VGCore.Application _corel;
        private readonly INomeacaoService _nomeacao;
        private readonly IPiquesService _piques;

        /// <summary>
        /// All three dependencies are required. A null one makes construction fail, so the other
        /// members use the fields without checking them.
        /// </summary>
        public AplicacaoAutomaticaDeMarcasService(Corel.Interop.VGCore.Application corel, INomeacaoService nomeacao, IPiquesService piques)
        {
            _corel = corel ?? throw new ArgumentNullException(nameof(corel));
            _nomeacao = nomeacao ?? throw new ArgumentNullException(nameof(nomeacao));
            _piques = piques ?? throw new ArgumentNullException(nameof(piques));
        }

        public bool HasDoc() => _corel.Documents.Count > 0;

        /// <summary>
        /// Quantidade de objetos selecionados no documento ativo (0 sem documento ou em caso de erro).
        /// </summary>
        public int ContarSelecionados()
        {
            try
            {
                if (!HasDoc()) return 0;
                return _corel.ActiveDocument.SelectionRange.Count;
            }
            catch { return 0; }
        }

        /// <summary>
        /// The result is returned partly filled on early exits. Mensagem is set only when the
        /// reference click fails.
        /// </summary>
        public Domain.ResultadoAplicacaoAutomatica AplicarEmLote(bool platoComoCorcova = false, bool escolherLocalManualmente = false, double? alturaOndaMm = null, Domain.Geometria.TamanhoDaMarca tamanho = Domain.Geometria.TamanhoDaMarca.Normal)
        {
            var resultado = new Domain.ResultadoAplicacaoAutomatica();
            var trace = resultado.Diagnostico;

            // A null height compares as false, so null, zero and negative values all log the
            // default text. A height of 12.5 logs as 12.5 mm.
            trace.Add(alturaOndaMm > 0 ? $"Altura da onda: {alturaOndaMm.Value:0.##} mm" : "Altura da onda: padrão");
            trace.Add($"Tamanho da marca: {tamanho} ({Domain.Geometria.CalculadoraDeOndaDePique.FatorDeTamanho(tamanho):0%})");

            trace.Add($"HasDoc(): {HasDoc()}");
            // Without an open document, the result holds only these trace lines and zero counts.
            if (!HasDoc()) return resultado;

            // Coletado uma vez sobre a seleção original do usuário e usado ao longo do lote.
            var contornos = _nomeacao.ObterContornosNumerados();
            trace.Add($"Contornos encontrados na seleção atual (ANTES de qualquer clique de referência): {contornos.Count}");
            foreach (var c in contornos)
                trace.Add($"  - {c.NomePeca} (marca {c.Numeracao})");

            // Fração de referência obtida UMA ÚNICA vez e reaplicada identica em todas as peças do lote.
            double? fracaoReferencialUnificada = null;
            if (escolherLocalManualmente)
            {
                // With no contours the fraction stays null, and the loop below has nothing to
                // process anyway.
                if (contornos.Count == 0)
                {
                    // Nada pra mostrar onde o clique cairia; o pedido é pulado.
                    trace.Add("escolherLocalManualmente=true, mas nenhuma peça foi encontrada - clique de referência NÃO foi pedido.");
                }
                else
                {
                    trace.Add("escolherLocalManualmente=true - pedindo clique de referência...");
                    // The click is requested once, before the command group opens. Its progress
                    // messages go into the trace under a prefix.
                    bool ok = _piques.TentarObterCliqueDeReferencia(out double fracao, msg => trace.Add($"  [clique de referência] {msg}"));
                    if (!ok)
                    {
                        // Returning here leaves the document untouched, since no command group has
                        // been opened and no mark applied.
                        trace.Add("Clique de referência cancelado ou inválido - lote NÃO executado.");
                        resultado.Mensagem = "Escolha de local cancelada, ou nenhuma peça encontrada sob o clique - marcação em lote não realizada.";
                        return resultado;
                    }
                    fracaoReferencialUnificada = fracao;
                    trace.Add($"Fração de referência obtida: {fracao:0.####}");
                }
            }

            Corel.Interop.VGCore.Document doc = _corel.ActiveDocument;
            // Everything the loop and the reorganisation change is grouped as one undoable
            // command. The finally block ends the group even if the reorganisation throws, and it
            // swallows errors from EndCommandGroup itself.
            doc.BeginCommandGroup("Marcações automáticas em lote");
            try
            {
                // Peças que já têm marca aplicada são puladas, então rodar o lote de novo não duplica marcas.
                foreach (var peca in contornos)
                {
                    // Each piece has its own try, so an exception on one piece is recorded in
                    // PecasComProblema and the loop moves on to the next.
                    try
                    {
                        if (_nomeacao.TemMarcaAplicada(peca.NomePeca))
                        {
                            trace.Add($"[{peca.NomePeca}] já tinha marca (Tag) - PULADA");
                            resultado.PecasJaMarcadas.Add($"{peca.NomePeca} (marca {peca.Numeracao})");
                            continue;
                        }

                        // A non-null return is the error text; null means the mark was applied.
                        // The same reference fraction, or null, is passed for every piece.
                        string erro = _piques.AplicarMarcaAutomatica(peca.Forma, peca.Numeracao, null, platoComoCorcova, fracaoReferencialUnificada, msg => trace.Add($"[{peca.NomePeca}] {msg}"), alturaOndaMm, tamanho);
                        if (erro != null)
                        {
                            trace.Add($"[{peca.NomePeca}] ERRO: {erro}");
                            resultado.PecasComProblema.Add($"{peca.NomePeca} (marca {peca.Numeracao}): {erro}");
                            continue;
                        }

                        // Registration happens only after success, so pieces that returned an
                        // error or threw are not recorded as marked.
                        _nomeacao.RegistrarMarcaAplicada(peca.NomePeca);
                        trace.Add($"[{peca.NomePeca}] marca aplicada com sucesso");
                        resultado.MarcasAplicadas++;
                    }
                    catch (Exception ex)
                    {
                        trace.Add($"[{peca.NomePeca}] EXCEÇÃO: {ex.Message}");
                        resultado.PecasComProblema.Add($"{peca.NomePeca} (marca {peca.Numeracao}): erro inesperado - {ex.Message}");
                    }
                }

                // Desseleciona o que sobrou antes de reorganizar: sem isso, a seleção da última
                // peça modelada ainda aparecia destacada na Tela depois do lote.
                if (resultado.MarcasAplicadas > 0)
                {
                    try { _corel.ActiveDocument.ClearSelection(); } catch { }
                    trace.Add("Reorganizando peças (Reconstruir Organização, documento inteiro) depois do lote...");
                    // This runs only when at least one mark was applied, and covers the whole
                    // document. Its problems are logged in the trace but are not added to the
                    // result's PecasComProblema.
                    var reorg = _nomeacao.ReconstruirOrganizacao();
                    trace.Add($"Reorganização: {reorg.PecasReconstruidas} peça(s) reconstruída(s).");
                    foreach (var problema in reorg.PecasComProblema)
                        trace.Add($"  [reorganização] problema: {problema}");
                }
            }
            finally
            {
                try { doc.EndCommandGroup(); } catch { }
            }

            // The counts come from the per-piece outcomes above; reorganisation problems are not
            // included in them.
            trace.Add($"Resumo: {resultado.MarcasAplicadas} aplicadas, {resultado.PecasJaMarcadas.Count} já marcadas, {resultado.PecasComProblema.Count} com problema.");
            return resultado;
        }
    }
}
