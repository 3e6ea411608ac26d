using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Corel.Interop.VGCore;
using BridaRix.Domain;
using BridaRix.Domain.Geometria;

namespace BridaRix
{
    public partial class PiquesService : Application.Interfaces.IPiquesService
    {
        private readonly Corel.Interop.VGCore.Application _corel;
        private readonly Application.Interfaces.IConfiguracoesDeNomeacaoService? _configuracoes;
        private readonly TelveLin.ICorelAutomationService _corelAutomation;

        /// <summary>As configurações de nomeação podem faltar: as marcas usam então as cores padrão.</summary>
        public PiquesService(Corel.Interop.VGCore.Application corel,
            Application.Interfaces.IConfiguracoesDeNomeacaoService? configuracoes,
            TelveLin.ICorelAutomationService corelAutomation)
        {
            _corel = corel ?? throw new ArgumentNullException(nameof(corel));
            _configuracoes = configuracoes;
            _corelAutomation = corelAutomation ?? throw new ArgumentNullException(nameof(corelAutomation));
        }

        /// <summary>
        /// Diagnóstico da última execução de <see cref="DesenharPique"/>, preenchido em cada
        /// tentativa - inclusive as que falham ou são canceladas.
        /// </summary>
        public string? UltimoDiagnosticoManual { get; private set; }

        // Margem extra (mm) exigida do comprimento do segmento na busca automática do ponto de aplicação.
        private const double MargemAplicacaoAutomatica = 2.0;
        private const double PassoAmostraFracao = 0.1;        // mm (passo de amostragem p/ achar a fração mais próxima do clique)

        /// <summary>
        /// Each bit takes 5 mm along the line, so a mark with 7 bits is 35 mm wide. This is the
        /// width before any size factor is applied.
        /// </summary>
        private static double LarguraDaMarca(bool[] bits) => bits.Length * 5.0;

        public void DesenharPique(int numeroMarca, bool platoComoCorcova = false, double? alturaOndaMm = null,
            TamanhoDaMarca tamanho = TamanhoDaMarca.Normal)
        {
            // A null result means the number has no code. The method stops before it touches the
            // document, tool or unit.
            var bits = ObterBitsDaMarca(numeroMarca);
            if (bits == null)
            {
                MessageBox.Show(
                    $"Marca {numeroMarca} não reconhecida (válido: 14-47).",
                    "BridaRix");
                return;
            }

            var larguraMarca = LarguraDaMarca(bits);
            // The hump variant builds the wave from a sampled unit plus the raw bits. The normal
            // variant builds it from the start positions of the 1-bits only.
            var ondaLocal = platoComoCorcova
                ? ComposicaoDeMarcas.ComporComPlatoComoCorcova(CalculadoraDeOndaDePique.AmostrarUnidadeLocal(6), bits, ComposicaoDeMarcas.FatorAlturaPadraoDoPlato)
                : CalculadoraDeOndaDePique.AmostrarOndaLocal(ObterBumpStartsXDosBits(bits), 6);
            // Height scaling changes only y. It runs before GarantirLarguraTotal so the closing
            // point added there stays on the baseline (y = 0).
            ondaLocal = AplicarAlturaDaOnda(ondaLocal, alturaOndaMm);
            // The end point must be in place before size scaling, so it is scaled along with the
            // rest and still matches the scaled width.
            GarantirLarguraTotal(ondaLocal, larguraMarca);
            // Size scaling changes both the points and larguraMarca. DesenharNaLinha divides x by
            // this width, so the two must always be scaled together.
            AplicarTamanhoDaMarca(ref ondaLocal, ref larguraMarca, tamanho);
            DesenharNaLinha(ondaLocal, larguraMarca, ObterCorCmykDaMarca(numeroMarca));
        }

        public void DesenharPique(int numeroMarca, List<double[]> unidadeLocal, bool platoComoCorcova = false, double? alturaOndaMm = null,
            TamanhoDaMarca tamanho = TamanhoDaMarca.Normal)
        {
            var bits = ObterBitsDaMarca(numeroMarca);
            if (bits == null)
            {
                MessageBox.Show(
                    $"Marca {numeroMarca} não reconhecida (válido: 14-47).",
                    "BridaRix");
                return;
            }

            // Composition needs at least two points to form a unit. One point or an empty list is
            // rejected before any drawing.
            if (unidadeLocal == null || unidadeLocal.Count < 2)
            {
                MessageBox.Show("Tipo de marca inválido ou vazio.", "BridaRix");
                return;
            }

            var larguraMarca = LarguraDaMarca(bits);
            var ondaLocal = platoComoCorcova
                ? ComposicaoDeMarcas.ComporComPlatoComoCorcova(unidadeLocal, bits, ComposicaoDeMarcas.FatorAlturaPadraoDoPlato)
                : ComposicaoDeMarcas.Compor(unidadeLocal, ObterBumpStartsXDosBits(bits));
            ondaLocal = AplicarAlturaDaOnda(ondaLocal, alturaOndaMm);
            GarantirLarguraTotal(ondaLocal, larguraMarca);
            AplicarTamanhoDaMarca(ref ondaLocal, ref larguraMarca, tamanho);

            DesenharNaLinha(ondaLocal, larguraMarca, ObterCorCmykDaMarca(numeroMarca));
        }

        private string ObterCorCmykDaMarca(int numeroMarca)
        {
            // Without a naming configuration, the fixed fallback colour is used. AplicarContorno
            // uses the same string for an empty colour.
            if (_configuracoes == null)
                return "100,25,0,0";

            return _configuracoes.ObterCorCmykPorNumeracao(numeroMarca);
        }

        // Multiplica a amplitude (o eixo y) de cada ponto pelo fator de altura escolhido. No-op quando o fator resultante é 1.
        private static List<double[]> AplicarAlturaDaOnda(List<double[]> ondaLocal, double? alturaOndaMm)
        {
            var fator = CalculadoraDeOndaDePique.FatorDeAltura(alturaOndaMm);
            // A factor within 1e-9 of 1 returns the same list instance. Later steps that add
            // points will then change the caller's list.
            return Math.Abs(fator - 1.0) < 1e-9
                ? ondaLocal
                : ComposicaoDeMarcas.EscalarAltura(ondaLocal, fator);
        }

        // Escala os pontos locais de uma marca (e a sua largura) igualmente nos dois eixos, a partir da origem (x=0, y=0). No-op quando o fator é 1.
        private static void AplicarTamanhoDaMarca(ref List<double[]> ondaLocal, ref double larguraMarca, TamanhoDaMarca tamanho)
        {
            var fator = CalculadoraDeOndaDePique.FatorDeTamanho(tamanho);
            // Both the list and the width stay unchanged at factor 1. Otherwise a new list
            // replaces the caller's reference, and the original is left untouched.
            if (Math.Abs(fator - 1.0) < 1e-9) return;

            var resultado = new List<double[]>(ondaLocal.Count);
            foreach (var ponto in ondaLocal)
                resultado.Add(new[] { ponto[0] * fator, ponto[1] * fator });

            ondaLocal = resultado;
            larguraMarca *= fator;
        }

        private bool[]? ObterBitsDaMarca(int numeroMarca)
        {
            var codigo = ObterCodigoVisual(numeroMarca);
            return CodigoDePiques.ObterBitsDoCodigo(codigo);
        }

        // Mesmo comportamento de ObterBumpStartsX(int), mas a partir dos bits já resolvidos.
        private static double[] ObterBumpStartsXDosBits(bool[] bits)
        {
            // 5mm entre os inícios das saliências dos 1-bits.
            const double escalaFracaoParaMm = 5.0;
            var inicios = new List<double>();
            for (int i = 0; i < bits.Length; i++)
                if (bits[i]) inicios.Add(i * escalaFracaoParaMm);
            return inicios.ToArray();
        }

        private double[]? ObterBumpStartsX(int numeroMarca)
        {
            var bits = ObterBitsDaMarca(numeroMarca);
            return bits != null ? ObterBumpStartsXDosBits(bits) : null;
        }

        public string ObterCodigoVisual(int numeroMarca)
        {
            if (_configuracoes == null)
                return CodigoDePiques.ObterCodigoVisual(numeroMarca);

            return _configuracoes.ObterCodigoPiquesPorNumeracao(numeroMarca);
        }

        private static void GarantirLarguraTotal(List<double[]> ondaLocal, double larguraTotal)
        {
            // If the wave ends short of the full width (beyond a 1e-6 tolerance), a baseline point
            // is added at the width. An empty wave gets only this point.
            if (ondaLocal.Count == 0 || ondaLocal[ondaLocal.Count - 1][0] < larguraTotal - 1e-6)
                ondaLocal.Add(new[] { larguraTotal, 0.0 });
        }

        public IEnumerable<int> ObterNumerosDefinidos()
        {
            var definidos = new List<int>();
            // Only 14..47 are probed. The range matches the "válido: 14-47" messages.
            for (int n = 14; n <= 47; n++)
                if (ObterBumpStartsX(n) != null)
                    definidos.Add(n);
            return definidos;
        }

        private void DesenharNaLinha(List<double[]> ondaLocal, double larguraPique, string corCmyk)
        {
            if (!HasDoc()) { MessageBox.Show("Nenhum documento para trabalhar.\nPor favor, abra um documento antes de executar esta ação.", "BridaRix"); return; }

            var doc = _corel.ActiveDocument;
            var unidadeAtual = doc.Unit;
            // The document works in millimetres while the mark is applied. All widths, margins and
            // tolerances here are in mm, and the finally block restores the user's unit.
            doc.Unit = cdrUnit.cdrMillimeter;

            var ferramentaAtual = cdrTools.cdrToolNone;
            bool ferramentaTrocada = false;
            // Switching to node edit is best effort. The tool is restored only if the switch
            // succeeded, so a failed read never writes back cdrToolNone.
            try
            {
                ferramentaAtual = _corel.ActiveTool;
                _corel.ActiveTool = cdrTools.cdrToolNodeEdit;
                ferramentaTrocada = true;
            }
            catch { }

            var trace = new List<string>();
            try
            {
                // The loop repeats until a mark is applied or Esc is pressed. Every failed click
                // shows a message and waits for another click.
                while (true)
                {
                    double cliqueX = 0.0, cliqueY = 0.0;
                    int teclaPressionada = 0;
                    // The wait limit here is 10. TentarObterCliqueDeReferencia uses 30 for the
                    // same call.
                    var codigo = doc.GetUserClick(out cliqueX, out cliqueY, out teclaPressionada, 10, true, cdrCursorShape.cdrCursorPickOvertarget);

                    // clique em Esc
                    if (codigo == 1)
                    {
                        trace.Add("Cancelado pelo usuário (Esc).");
                        return;
                    }
                    if (codigo != 0)
                        continue;

                    trace.Add($"Clique em ({cliqueX:0.##}, {cliqueY:0.##}).");
                    var selecao = doc.ActivePage.SelectShapesAtPoint(cliqueX, cliqueY, true, 1.0);
                    if (selecao == null || selecao.Shapes.Count == 0)
                    {
                        trace.Add("Nenhuma forma encontrada sob o ponto clicado.");
                        MessageBox.Show("Nenhuma linha encontrada sob o ponto clicado.\nClique novamente sobre uma linha, ou Esc para cancelar.", "BridaRix");
                        continue;
                    }

                    // The shape collection is 1-based, so this takes the first shape found under
                    // the point.
                    var linha = selecao.Shapes[1];
                    trace.Add($"Forma sob o clique: '{linha.Name}'.");

                    // Verificar se cabe ANTES de qualquer ajuste no contorno
                    if (!LocalCabeSemAjustes(linha, cliqueX, cliqueY, larguraPique, out string foraDoTrecho))
                    {
                        trace.Add($"Encaixe sem ajustes: NÃO coube - {foraDoTrecho}");
                        // Node reduction can change the contour even when it still fails. That
                        // change is not rolled back before the next click.
                        if (!TentarAbrirEspacoNoLocal(linha.Curve, cliqueX, cliqueY, larguraPique, m => trace.Add($"  [abrir espaço] {m}")))
                        {
                            MessageBox.Show(foraDoTrecho + "\nClique em outro local sobre a linha, ou Esc para cancelar.", "BridaRix");
                            continue;
                        }
                    }
                    else
                        trace.Add("Encaixe sem ajustes: coube.");

                    var erro = AplicarMarcaEmForma(doc, linha, cliqueX, cliqueY, ondaLocal, larguraPique, corCmyk);
                    if (erro == null)
                        break;

                    trace.Add($"Aplicação final: erro - {erro}");
                    MessageBox.Show(erro + "\nClique em outro local, ou Esc para cancelar.", "BridaRix");
                }
                trace.Add("Aplicação final: sucesso.");
            }
            finally
            {
                doc.Unit = unidadeAtual;
                if (ferramentaTrocada)
                {
                    try { _corel.ActiveTool = ferramentaAtual; } catch { }
                }
                // The diagnostic is written in finally, so cancelled and failed attempts also
                // leave their trace.
                UltimoDiagnosticoManual = trace.Count > 0 ? string.Join(Environment.NewLine, trace) : null;
            }
        }

        // Coloca uma marca numa forma ja conhecida, sem clique do usuario (processamento de documento inteiro): acha um ponto do contorno com espaco suficiente e aplica a marca ali. Devolve null em caso de sucesso ou uma mensagem de erro.
        public string? AplicarMarcaAutomatica(Shape contorno, int numeroMarca, List<double[]>? unidadeLocal = null, bool platoComoCorcova = false,
            double? fracaoPreferida = null, Action<string>? logar = null, double? alturaOndaMm = null,
            TamanhoDaMarca tamanho = TamanhoDaMarca.Normal)
        {
            if (contorno == null) return "Forma inválida.";
            if (!HasDoc()) return "Nenhum documento aberto.";

            var bits = ObterBitsDaMarca(numeroMarca);
            if (bits == null)
                return $"Marca não definida para numeração {numeroMarca} (válido: 14-47).";

            if (unidadeLocal != null && unidadeLocal.Count < 2)
                return "Tipo de marca inválido ou vazio.";

            var larguraMarca = LarguraDaMarca(bits);
            // This unit is used only on the hump path. The plain path with no unit samples the
            // whole wave directly from the bump starts.
            var safeUnidade = unidadeLocal ?? CalculadoraDeOndaDePique.AmostrarUnidadeLocal(6);
            var ondaLocal = platoComoCorcova
                ? ComposicaoDeMarcas.ComporComPlatoComoCorcova(safeUnidade, bits, ComposicaoDeMarcas.FatorAlturaPadraoDoPlato)
                : (unidadeLocal == null
                    ? CalculadoraDeOndaDePique.AmostrarOndaLocal(ObterBumpStartsXDosBits(bits), 6)
                    : ComposicaoDeMarcas.Compor(unidadeLocal, ObterBumpStartsXDosBits(bits)));
            ondaLocal = AplicarAlturaDaOnda(ondaLocal, alturaOndaMm);
            GarantirLarguraTotal(ondaLocal, larguraMarca);
            AplicarTamanhoDaMarca(ref ondaLocal, ref larguraMarca, tamanho);


            var doc = _corel.ActiveDocument;
            var unidadeAtual = doc.Unit;
            doc.Unit = cdrUnit.cdrMillimeter;

            try
            {
                // Segments and sub-paths exist only on curve shapes, so the shape is converted
                // before any search.
                if (contorno.Type != cdrShapeType.cdrCurveShape)
                    contorno.ConvertToCurves();

                double clickX = 0.0, clickY = 0.0;
                bool encontrou = false;

                // Tenta primeiro o ponto na fração 0-1 indicada, se for fornecida e o ponto caber neste contorno.
                if (fracaoPreferida.HasValue)
                {
                    encontrou = TentarLocalizarPorFracao(contorno.Curve, fracaoPreferida.Value, larguraMarca, out clickX, out clickY, logar);
                    logar?.Invoke(encontrou
                        ? $"fração preferida ({fracaoPreferida.Value:0.####}) coube neste contorno - usando o ponto equivalente"
                        : $"fração preferida ({fracaoPreferida.Value:0.####}) NÃO coube neste contorno - caindo pra busca automática");
                }

                if (!encontrou)
                {
                    if (!TentarAcharPontoDeAplicacao(contorno.Curve, larguraMarca, out clickX, out clickY))
                    {
                        logar?.Invoke("busca automática não achou nenhum trecho comprido o suficiente");
                        return "Nenhum trecho do contorno é reto/comprido o suficiente pra essa marca.";
                    }
                    logar?.Invoke("busca automática achou um ponto válido");
                }

                var erro = AplicarMarcaEmForma(doc, contorno, clickX, clickY, ondaLocal, larguraMarca, ObterCorCmykDaMarca(numeroMarca));
                logar?.Invoke(erro == null ? "AplicarMarcaEmForma: sucesso" : $"AplicarMarcaEmForma: erro - {erro}");
                return erro;
            }
            finally
            {
                doc.Unit = unidadeAtual;
            }
        }

        // Escolhe um ponto de aplicação num contorno: o meio de um segmento comprido o suficiente pra marca. Se nenhum servir, reduz os nós de todos os sub-paths (AutoReduce 0,2) e tenta de novo.
        private bool TentarAcharPontoDeAplicacao(Curve curva, double larguraPique, out double clickX, out double clickY)
        {
            clickX = 0; clickY = 0;
            if (curva == null) return false;

            if (TentarAcharPontoNosSegmentos(curva, larguraPique, out clickX, out clickY)) return true;

            // This fallback reduces nodes on every sub-path at 0.2 mm. It changes the contour even
            // if the second search then fails.
            foreach (SubPath sub in curva.SubPaths)
            {
                try
                {
                    NodeRange nos = sub.Nodes.All();
                    // A failed reduction on one sub-path is ignored, so the others are still
                    // reduced.
                    nos.AutoReduce(0.2);
                }
                catch { }
            }
            return TentarAcharPontoNosSegmentos(curva, larguraPique, out clickX, out clickY);
        }

        // Para cada tolerância (em ordem crescente), procura um segmento comprido o suficiente cujo desvio da corda fique dentro dela; sem nenhum, aceita o primeiro segmento comprido o suficiente. Devolve o meio do segmento.
        private bool TentarAcharPontoNosSegmentos(Curve curva, double larguraPique, out double clickX, out double clickY)
        {
            clickX = 0; clickY = 0;
            // A segment needs the mark width plus 2 mm. A 35 mm mark therefore needs segments of
            // at least 37 mm.
            double margemTrecho = larguraPique + MargemAplicacaoAutomatica;
            Segments segs = curva.Segments;
            if (segs == null || segs.Count == 0) return false;

            // Tolerances are tried from strictest to loosest, so the straightest long segment wins
            // before a more curved one.
            foreach (double tolerancia in ToleranciasDeRetidaoMm)
            {
                for (int k = 1; k <= segs.Count; k++)
                {
                    Segment seg = segs[k];
                    if (seg.Length < margemTrecho) continue;
                    // 20 intervals give 21 points, including both ends, for the chord-deviation
                    // test.
                    List<double[]> amostras = AmostrarSegmento(seg, 20);
                    double desvio = AnaliseDeRetidao.DesvioMaximoDaCorda(amostras);
                    if (desvio > tolerancia) continue;

                    seg.GetPointPositionAt(out double cx, out double cy, 0.5, cdrSegmentOffsetType.cdrRelativeSegmentOffset);
                    clickX = cx; clickY = cy;
                    return true;
                }
            }

            // If no segment is straight enough at any tolerance, the first long enough segment is
            // accepted regardless of curvature.
            for (int k = 1; k <= segs.Count; k++)
            {
                Segment seg = segs[k];
                if (seg.Length < margemTrecho) continue;

                seg.GetPointPositionAt(out double cx, out double cy, 0.5, cdrSegmentOffsetType.cdrRelativeSegmentOffset);
                clickX = cx; clickY = cy;
                return true;
            }
            return false;
        }

        private List<double[]> AmostrarSegmento(Segment seg, int n)
        {
            var amostras = new List<double[]>(n + 1);
            for (int i = 0; i <= n; i++)
            {
                double t = (double)i / n;
                seg.GetPointPositionAt(out double px, out double py, t, cdrSegmentOffsetType.cdrRelativeSegmentOffset);
                amostras.Add(new[] { px, py });
            }
            return amostras;
        }

        // Verifica se, no ponto indicado, o trecho a ser coberto pelo pique cabe inteiro dentro do segmento da linha sob o ponto.
        private bool LocalCabeSemAjustes(Shape forma, double clickX, double clickY, double larguraPique, out string motivo)
        {
            motivo = null;
            if (forma == null) { motivo = "Forma inválida."; return false; }

            if (forma.Type != cdrShapeType.cdrCurveShape)
                forma.ConvertToCurves();

            if (forma.Curve == null) { motivo = "Forma sem traçado."; return false; }
            return LocalCabeSemAjustesEmCurva(forma.Curve, clickX, clickY, larguraPique, out motivo);
        }

        // Mesma coisa de cima, mas sobre um Curve qualquer.
        private bool LocalCabeSemAjustesEmCurva(Curve curva, double clickX, double clickY, double larguraPique, out string motivo)
        {
            motivo = null;

            var linhaCrv = curva.FindSegmentAtPoint(clickX, clickY, out double param, 1);
            if (linhaCrv == null)
            { motivo = "O ponto não caiu sobre o traçado da linha."; return false; }

            // Usa a extensão física do segmento (e não um valor fixo de 1 mm), porque a conversão para curvas (Bézier) pode criar segmentos muito curtos, onde 50% do pique já invadiria o próximo vértice.
            double compSegmento = linhaCrv.Length;
            if (compSegmento <= 0)
            { motivo = "Segmento inválido sob o clique."; return false; }

            double metade = larguraPique / 2;
            // For example, a 10 mm mark on a 40 mm segment gives 0.125. A click at parameter 0.5
            // covers 0.375 to 0.625. This assumes the parameter runs evenly with length.
            double razaoMetade = metade / compSegmento;
            double inicio = param - razaoMetade;
            double fim = param + razaoMetade;

            // The mark must stay inside one segment. Crossing a node would break the later cuts,
            // which work on this single segment.
            if (inicio < 0.0 || fim > 1.0)
            { motivo = "O trecho do pique não cabe neste segmento da linha.\nClique num ponto mais longe das pontas, ou use um pique menor."; return false; }

            return true;
        }

        // Tenta abrir espaço no local reduzindo os nós do sub-path sob o ponto, com tolerâncias crescentes, até o pique caber ali. Devolve falso se nenhuma tolerância resolver.
        private bool TentarAbrirEspacoNoLocal(Curve curva, double clickX, double clickY, double larguraPique, Action<string>? logar = null)
        {
            if (curva == null) return false;

            // Only the sub-path under the point is reduced. Other sub-paths are left as they are.
            var sub = curva.FindSegmentAtPoint(clickX, clickY, out _, 1)?.SubPath;
            if (sub == null)
            {
                logar?.Invoke("abrir espaço: não achou o sub-path sob o ponto - desistindo");
                return false;
            }

            foreach (double tol in ToleranciasDeRetidaoMm)
            {
                try
                {
                    NodeRange nos = sub.Nodes.All();
                    // Each pass reduces the already reduced path further, so tolerances add up
                    // across iterations.
                    nos.AutoReduce(tol);
                }
                catch { continue; }

                // The segment is searched again after each reduction, because reduction replaces
                // nodes and segments.
                if (LocalCabeSemAjustesEmCurva(curva, clickX, clickY, larguraPique, out _))
                {
                    logar?.Invoke($"abrir espaço: reduzindo nós com tolerância {tol:0.#}mm resolveu - local mantido");
                    return true;
                }
            }
            logar?.Invoke("abrir espaço: nenhuma tolerância de redução de nós resolveu - local realmente não cabe");
            return false;
        }

        // Fracao (0-1) do ponto no sub-path que mais se aproxima do ponto (px, py) - amostragem com passo fixo em mm.
        private double FracaoNoSubPath(SubPath sub, double px, double py)
        {
            double comp = sub.Length;
            if (comp <= 0) return 0;

            // Sampling takes one point every 0.1 mm. A 50 mm path gives 500 steps; a 0.5 mm path
            // would give 5, so it is raised to a minimum of 8.
            int n = (int)(comp / PassoAmostraFracao);
            if (n < 8) n = 8;

            double melhorDist = double.MaxValue;
            double melhorFracao = 0;
            for (int i = 0; i <= n; i++)
            {
                double f = (double)i / n;
                ((IVGSubPath)sub).GetPointPositionAt(out double qx, out double qy, f, cdrSegmentOffsetType.cdrRelativeSegmentOffset);
                // Squared distance is enough to find the nearest point, so no square root is
                // taken.
                double d = (qx - px) * (qx - px) + (qy - py) * (qy - py);
                if (d < melhorDist) { melhorDist = d; melhorFracao = f; }
            }
            return melhorFracao;
        }

        // Sub-path mais comprido da curva.
        private SubPath? ObterSubPathPrincipal(Curve curva)
        {
            SubPath? melhor = null;
            double melhorLen = -1.0;
            foreach (SubPath s in curva.SubPaths)
            {
                double len = s.Length;
                // Strict greater-than means the first of equally long sub-paths is kept. Null is
                // returned only when there are no sub-paths.
                if (len > melhorLen)
                {
                    melhorLen = len;
                    melhor = s;
                }
            }
            return melhor;
        }

        // Localiza o ponto na fração indicada (0-1) do sub-path mais comprido. Devolve falso se esse ponto não tiver espaço pro pique, mesmo depois de tentar abrir espaço ali (não procura outro lugar do contorno).
        private bool TentarLocalizarPorFracao(Curve curva, double fracao, double larguraPique, out double clickX, out double clickY, Action<string>? logar = null)
        {
            clickX = 0; clickY = 0;
            if (curva == null) return false;

            var subPrincipal = ObterSubPathPrincipal(curva);
            if (subPrincipal == null || subPrincipal.Length <= 0) return false;

            // The fraction is taken on the longest sub-path. The fit is then checked on whatever
            // segment lies under that point, in the whole curve.
            subPrincipal.GetPointPositionAt(out double px, out double py, fracao, cdrSegmentOffsetType.cdrRelativeSegmentOffset);
            if (!LocalCabeSemAjustesEmCurva(curva, px, py, larguraPique, out _) && !TentarAbrirEspacoNoLocal(curva, px, py, larguraPique, logar)) return false;

            clickX = px; clickY = py;
            return true;
        }

        // Espera (até 30 segundos) o usuário clicar sobre uma forma e devolve a fração (0-1) do ponto clicado no sub-path sob o clique. Devolve falso se o usuário cancelar (Esc) ou se não houver forma/traçado sob o clique.
        public bool TentarObterCliqueDeReferencia(out double fracaoReferencia, Action<string>? logar = null)
        {
            fracaoReferencia = 0;
            if (!HasDoc()) { logar?.Invoke("nenhum documento aberto"); return false; }
            var doc = _corel.ActiveDocument;
            var unidadeAtual = doc.Unit;
            doc.Unit = cdrUnit.cdrMillimeter;

            var ferramentaAtual = cdrTools.cdrToolNone;
            bool ferramentaTrocada = false;
            try
            {
                ferramentaAtual = _corel.ActiveTool;
                _corel.ActiveTool = cdrTools.cdrToolNodeEdit;
                ferramentaTrocada = true;
            }
            catch { }

            try
            {
                double cliqueX = 0.0, cliqueY = 0.0;
                int teclaPressionada = 0;
                int codigo = doc.GetUserClick(out cliqueX, out cliqueY, out teclaPressionada, 30, true, cdrCursorShape.cdrCursorPickOvertarget);
                if (codigo == 1) { logar?.Invoke("cancelado pelo usuário (Esc)"); return false; }
                if (codigo != 0) { logar?.Invoke("tempo de espera esgotado sem clique"); return false; }

                var selecao = doc.ActivePage.SelectShapesAtPoint(cliqueX, cliqueY, true, 1.0);
                if (selecao == null || selecao.Shapes.Count == 0)
                {
                    logar?.Invoke($"nenhuma forma encontrada sob o clique em ({cliqueX:0.##}, {cliqueY:0.##})");
                    return false;
                }

                var forma = selecao.Shapes[1];
                logar?.Invoke($"forma sob o clique: '{forma.Name}'");

                if (forma.Type != cdrShapeType.cdrCurveShape)
                    forma.ConvertToCurves();

                if (forma.Curve == null) { logar?.Invoke("forma sem traçado (Curve nulo) - não é possível calcular a fração"); return false; }

                // Sub-path exato sob o cursor; sem segmento sob o clique, usa o sub-path mais comprido.
                var segmento = forma.Curve.FindSegmentAtPoint(cliqueX, cliqueY, out _, 1);
                // If no segment lies under the click, the fraction is taken on the longest
                // sub-path instead of failing.
                var subPath = segmento?.SubPath ?? ObterSubPathPrincipal(forma.Curve);
                if (subPath == null) { logar?.Invoke("não foi possível resolver o sub-path sob o clique"); return false; }

                fracaoReferencia = FracaoNoSubPath(subPath, cliqueX, cliqueY);
                logar?.Invoke($"fração calculada no sub-path clicado: {fracaoReferencia:0.####}");
                return true;
            }
            finally
            {
                doc.Unit = unidadeAtual;
                if (ferramentaTrocada)
                {
                    try { _corel.ActiveTool = ferramentaAtual; } catch { }
                }
            }
        }

        // Aplica a marca no ponto indicado: recorta o trecho da linha, desenha a onda no lugar, liga as pontas com pontes quando necessário
        // e combina tudo mantendo o nome/camada da linha. Devolve null em caso de sucesso ou uma mensagem de erro.
        private string? AplicarMarcaEmForma(Document doc, Shape linha, double clickX, double clickY, List<double[]> ondaLocal, double larguraPique, string corCmyk)
        {
            // Guarda o nome e a camada antes de modificar a curva, para restaurá-los na forma combinada.
            string nomeOriginal = linha.Name;
            Layer? camadaOriginal = null;
            try { camadaOriginal = linha.Layer; } catch { }

            // The command group makes the whole edit a single undo step. It is closed in finally
            // on every return path.
            doc.BeginCommandGroup("Desenhar Pique");
            try
            {
                double metade = larguraPique / 2.0;

                // Converte, caso ainda não tenha sido.
                if (linha.Type != cdrShapeType.cdrCurveShape)
                    linha.ConvertToCurves();

                // Abre o sub-path sob o clique, se estiver fechado.
                var segFechado = linha.Curve.FindSegmentAtPoint(clickX, clickY, out _, 1);
                // A closed sub-path is opened first so that it can be reversed and broken into
                // open pieces.
                if (segFechado != null && segFechado.SubPath.Closed)
                    segFechado.SubPath.Closed = false;

                // Força o sentido esquerda para a direita do sub-path sob o clique.
                var segDirecao = linha.Curve.FindSegmentAtPoint(clickX, clickY, out _, 1);
                if (segDirecao != null)
                    GarantirEsquerdaParaDireita(segDirecao.SubPath);

                double deadline = 0;
                // Despite its name, deadline receives the segment parameter under the click. It
                // drives the same range check as LocalCabeSemAjustesEmCurva.
                var segClique = linha.Curve.FindSegmentAtPoint(clickX, clickY, out deadline, 1);
                if (segClique == null) return "O ponto não caiu sobre o traçado da linha.";

                double compSegmento = segClique.Length;
                if (compSegmento <= 0) return "Segmento inválido sob o clique.";

                double razaoMetade = metade / compSegmento;
                double inicio = deadline - razaoMetade;
                double fim = deadline + razaoMetade;

                // This repeats the fit check because opening, reversing or reduction may have
                // moved the click onto a different parameter.
                if (inicio < 0.0 || fim > 1.0)
                    return "O trecho do pique não cabe neste segmento da linha.\nClique num ponto mais longe das pontas, ou use um pique menor.";

                segClique.GetPointPositionAt(out double startX, out double startY, inicio, cdrSegmentOffsetType.cdrRelativeSegmentOffset);
                segClique.GetPointPositionAt(out double endX, out double endY, fim, cdrSegmentOffsetType.cdrRelativeSegmentOffset);

                // Direção da linha no ponto de aplicação (unitária) e a normal correspondente.
                double dirX = endX - startX;
                double dirY = endY - startY;
                double compDir = Math.Sqrt(dirX * dirX + dirY * dirY);
                if (compDir < 1e-9) return "Não foi possível determinar a direção da linha nesse ponto.";
                double ux = dirX / compDir;
                double uy = dirY / compDir;

                // The left normal is (-uy, ux), a 90° counter-clockwise rotation of the direction.
                double normalX = -uy;
                double normalY = ux;
                // Se a linha percorre sentido horário (área com sinal negativa do sub-path), inverte a normal
                if (AreaComSinalDoSubPath(segClique.SubPath, 60) < 0)
                {
                    normalX = -normalX;
                    normalY = -normalY;
                }

                // Cria o pique como uma polilinha a partir dos pontos locais da onda.
                var malha = _corel.CreateCurve(doc);
                SubPath? piqueSub = null;
                foreach (var pontoLocal in ondaLocal)
                {
                    double distancia = pontoLocal[0];
                    double deslocamento = pontoLocal[1];

                    // Wave x is mapped onto the chord as a fraction of the width. Values outside
                    // 0..1 are clamped, so overshooting points collapse onto the ends.
                    double t = distancia / larguraPique;
                    if (t < 0.0) t = 0.0;
                    if (t > 1.0) t = 1.0;
                    double baseX = startX + dirX * t;
                    double baseY = startY + dirY * t;
                    double px = baseX + deslocamento * normalX;
                    double py = baseY + deslocamento * normalY;

                    if (piqueSub == null)
                        piqueSub = malha.CreateSubPath(px, py);
                    else
                        piqueSub.AppendLineSegment(px, py);
                }
                var piqueShape = doc.ActiveLayer.CreateCurve(malha);
                AplicarContorno(piqueShape, corCmyk);

                // Suaviza para bézier com tolerância proporcional à amplitude da onda.
                double ampMax = 0.0;
                foreach (var pontoLocal in ondaLocal)
                    ampMax = Math.Max(ampMax, Math.Abs(pontoLocal[1]));

                // The factor is the largest amplitude divided by 2.3745 mm, clamped to 0.05..1.
                // For example, amplitude 1.18725 gives factor 0.5 and tolerance 0.4.
                double fatorTolerancia = Math.Max(0.05, Math.Min(1.0, ampMax / 2.3745)); // 2.3745 mm é a amplitude de referência, ou seja, fator 1.0 mantém igual.
                SuavizarParaBezier(piqueShape, 0.8 * fatorTolerancia);

                // Corta linha no fim do trecho

                segClique.BreakApartAt(fim, cdrSegmentOffsetType.cdrRelativeSegmentOffset);

                // Corta a parte restante no início do trecho.

                var segRestante = linha.Curve.FindSegmentAtPoint(clickX, clickY, out _, 1);
                if (segRestante != null)
                {
                    // After the first cut, the remaining piece covers 0..fim, so the start maps to
                    // inicio/fim. For example, 0.375/0.625 gives 0.6.
                    double razaoInicio = inicio / fim;
                    // A ratio at 0 or 1 would cut at an existing end, so the cut is skipped.
                    if (razaoInicio > 0.0 && razaoInicio < 1.0)
                        segRestante.BreakApartAt(razaoInicio, cdrSegmentOffsetType.cdrRelativeSegmentOffset);
                }

                // Remove o trecho central (linha rompida, na sub-curva original).
                RemoverSubpathCentral(linha.Curve, clickX, clickY);

                // Cria as pontes de linha entre as pontas do pique e a linha, quando necessário.

                var pon1 = CriarPonteSeNecessario(doc, linha.Curve, startX, startY, 0.01, corCmyk);
                var pon2 = CriarPonteSeNecessario(doc, linha.Curve, endX, endY, 0.01, corCmyk);

                // Combina linha, pique e pontes

                var range = _corel.CreateShapeRange();
                range.Add(linha);
                range.Add(piqueShape);
                if (pon1 != null) range.Add(pon1);
                if (pon2 != null) range.Add(pon2);

                var result = range.Combine();
                // Combining keeps the pieces as separate sub-paths. Joining ends that touch within
                // 0.05 mm turns them back into one line.
                result.Curve.JoinTouchingSubpaths(true, 0.05);

                // Restaura nome e camada.

                try
                {
                    if (nomeOriginal != null) result.Name = nomeOriginal;
                    if (camadaOriginal != null) result.Layer = camadaOriginal;
                }
                catch { }

                return null; // null eh sucesso
            }
            finally
            {
                // Fecha o comando mesmo em retorno antecipado ou exceção.
                doc.EndCommandGroup();
            }
        }

        // Área com sinal (fórmula do shoelace) do sub-path, usando pontos amostrados ao longo dele.
        private double AreaComSinalDoSubPath(SubPath sub, int amostras)
        {
            var soma = 0.0;
            var x0 = 0.0; var y0 = 0.0; var inicioX = 0.0; var inicioY = 0.0;
            // 60 intervals give 61 points; the first and last points coincide on a closed path.
            for (int i = 0; i <= amostras; i++)
            {
                double t = (double)i / amostras;
                var ponto = sub.GetPointAt(t, cdrSegmentOffsetType.cdrRelativeSegmentOffset);
                double x = ponto.x;
                double y = ponto.y;
                if (i == 0) { inicioX = x; inicioY = y; }
                else soma += x0 * y - x * y0;
                x0 = x; y0 = y;
            }
            // This closing term links the last point to the first, so the sum also works on open
            // paths. Positive means counter-clockwise, assuming y points up.
            soma += x0 * inicioY - inicioX * y0;
            return soma / 2.0;
        }

        // Liga o ponto (px, py) à ponta de sub-path mais próxima da linha, se ela estiver a mais de "margem" e a no máximo 5mm.

        private Shape? CriarPonteSeNecessario(Document doc, Curve curvaLinha, double px, double py, double margem, string corCmyk)
        {
            double menorDist = double.MaxValue;
            double melhorX = 0, melhorY = 0;

            foreach (SubPath sub in curvaLinha.SubPaths)
            {
                if (sub.Nodes == null || sub.Nodes.Count == 0) continue;
                // Nodes are 1-based, so [1] and [Count] are the two ends of the sub-path.
                var n1 = sub.Nodes[1];
                var n2 = sub.Nodes[sub.Nodes.Count];

                double dist1 = Math.Sqrt(Math.Pow(n1.PositionX - px, 2) + Math.Pow(n1.PositionY - py, 2));
                if (dist1 < menorDist) { menorDist = dist1; melhorX = n1.PositionX; melhorY = n1.PositionY; }

                double dist2 = Math.Sqrt(Math.Pow(n2.PositionX - px, 2) + Math.Pow(n2.PositionY - py, 2));
                if (dist2 < menorDist) { menorDist = dist2; melhorX = n2.PositionX; melhorY = n2.PositionY; }
            }

            // An end within the margin already touches the wave, so no bridge is made. An end
            // farther than 5 mm is treated as unrelated, and again no bridge is made.
            if (menorDist <= margem) return null; // não cria ponte
            if (menorDist > 5.0) return null;

            var malha = _corel.CreateCurve(doc);
            var subPaths = malha.CreateSubPath(px, py);
            subPaths.AppendLineSegment(melhorX, melhorY);
            var shape = doc.ActiveLayer.CreateCurve(malha);
            AplicarContorno(shape, corCmyk);
            return shape;
        }

        private void GarantirEsquerdaParaDireita(SubPath sub)
        {
            if (sub == null) return;
            var nodes = sub.Nodes;
            if (nodes == null || nodes.Count < 2) return;
            var primeiro = nodes[1];
            var ultimo = nodes[nodes.Count];
            // Only the x of the end nodes is compared. A vertical path with equal x is left as it
            // is.
            if (primeiro.PositionX > ultimo.PositionX)
                sub.ReverseDirection();
        }

        // Converte os segmentos retos para bézier, deixa os nós suaves e reduz os nós com a tolerância dada.

        private void SuavizarParaBezier(Shape shape, double tolerancia)
        {
            if (shape == null || shape.Curve == null) return;
            foreach (SubPath sub in shape.Curve.SubPaths)
            {
                var nodeRange = sub.Nodes.All();
                // The segments become curves and the nodes become smooth before reduction, so
                // AutoReduce can fit smooth Béziers instead of straight lines.
                nodeRange.SegmentRange.SetType(cdrSegmentType.cdrCurveSegment);
                nodeRange.SetType(cdrNodeType.cdrSmoothNode);
                nodeRange.AutoReduce(tolerancia);
            }
        }

        private void RemoverSubpathCentral(Curve crv, double x, double y)
        {
            SubPath? melhorSub = null;
            double menorDist = double.MaxValue;
            foreach (SubPath sub in crv.SubPaths)
            {
                var p = sub.GetPointAt(0.5, cdrSegmentOffsetType.cdrRelativeSegmentOffset);
                double dx = p.x - x;
                double dy = p.y - y;
                double dist = dx * dx + dy * dy;
                if (dist < menorDist)
                {
                    menorDist = dist;
                    melhorSub = sub;
                }
            }
            if (melhorSub != null)
                melhorSub.Delete();
        }

        private void AplicarContorno(Shape shape, string corCmyk)
        {
            shape.Outline.Width = 0.2;
            shape.Outline.Color = _corelAutomation.StringToCMYKColor(string.IsNullOrEmpty(corCmyk) ? "100,25,0,0" : corCmyk);
        }

        public bool HasDoc() => _corel.Documents.Count > 0;

        // Tolerâncias (mm), em ordem crescente, usadas na busca de trechos retos e na redução de nós.
        private static readonly double[] ToleranciasDeRetidaoMm = { 0.1, 0.2, 0.4, 0.8 };
    }
}
