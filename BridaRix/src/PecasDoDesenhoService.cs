using System;
using System.Collections.Generic;
using Corel.Interop.VGCore;
using BridaRix.Application;
using BridaRix.Application.Interfaces;
using BridaRix.Domain;
using BridaRix.Domain.Consumo;

namespace BridaRix
{
    // Implementação do "lado do Corel" da ferramenta: amostra o documento e
    // devolve a lista abstrata de peças (sem envelope, sem métricas de
    // enfesto, sem classificação).
    public class PecasDoDesenhoService : IPecasDoDesenhoService
    {
        // Resolução de amostragem da área: menor distância entre dois pontos do
        // polígono amostrado, em milímetros.
        private const double PassoDeAmostragemMm = 0.5;
        private const int MinimoDePontos = 64;
        private const int MaximoDePontos = 4000;

        private readonly Corel.Interop.VGCore.Application _corel;
        private readonly INomeacaoService _nomeacao;

        public PecasDoDesenhoService(Corel.Interop.VGCore.Application corel,
                                     INomeacaoService nomeacao)
        {
            _corel = corel ?? throw new ArgumentNullException(nameof(corel));
            _nomeacao = nomeacao ?? throw new ArgumentNullException(nameof(nomeacao));
        }

        public bool HasDoc()
        {
            try
            {
                // Any COM failure while probing is treated as having no document.
                return _corel.Documents.Count > 0 && _corel.ActiveDocument != null;
            }
            catch
            {
                return false;
            }
        }

        public List<PecaDoDesenho> LerPecas(out string escopo)
        {
            // With no open document the caller gets this text and an empty list.
            escopo = "nenhum documento aberto";
            var pecas = new List<PecaDoDesenho>();
            if (!HasDoc())
                return pecas;

            Document doc = _corel.ActiveDocument;
            bool selecao = doc.SelectionRange != null && doc.SelectionRange.Count > 0;

            var contornos = _nomeacao.ObterContornosNumerados();
            escopo = (selecao ? "seleção atual" : "página inteira") +
                     $" - {contornos.Count} contorno(s) nomeado(s)";

            // Cache da busca da ficha por par (modelo, tipo de peça) — vários
            // contornos do mesmo modelo e tipo compartilham o Agrupamento.
            var agrupamentoPorPar =
                new Dictionary<string, int?>(StringComparer.OrdinalIgnoreCase);
            // Idem para o sentido de simetria.
            var simetriaPorPar =
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // Length, positions and areas are read in millimetres; the finally block restores the
            // document's own unit even if a piece throws.
            Corel.Interop.VGCore.cdrUnit unidadeOriginal = doc.Unit;
            doc.Unit = Corel.Interop.VGCore.cdrUnit.cdrMillimeter;
            try
            {
                foreach (var c in contornos)
                {
                    var peca = new PecaDoDesenho
                    {
                        TipoPeca = c.TipoPeca,
                        Modelo = c.Modelo,
                        Numeracao = c.Numeracao,
                        NomePeca = c.NomePeca
                    };

                    // Área externa = maior sub-caminho (os demais são furos).
                    try
                    {
                        peca.AreaMm2 = AreaExterna(c.Forma);
                    }
                    catch (Exception ex)
                    {
                        // A failed measurement is recorded on the piece and the loop continues, so
                        // one bad shape does not stop the rest from being read.
                        peca.Erro = "não foi possível medir a área: " + ex.Message;
                    }

                    // Agrupamento e sentido de simetria vêm da ficha do par, na base.
                    FichaDaPeca ficha = _nomeacao.ObterFichaDaPeca(c.NomePeca);
                    // AgrupamentoDaNumeracao is taken from each contour's own ficha and is not
                    // cached per pair.
                    peca.AgrupamentoDaNumeracao = ficha?.AgrupamentoDaNumeracao;

                    string chave = $"{c.TipoPeca}|{c.Modelo}";
                    // The first contour of each (type, model) pair fixes Agrupamento and Simetria
                    // for the pair, even when that first ficha is null; later contours reuse the
                    // cached values.
                    if (!agrupamentoPorPar.TryGetValue(chave, out int? agrup))
                    {
                        agrup = ficha?.Agrupamento;
                        agrupamentoPorPar[chave] = agrup;
                        simetriaPorPar[chave] = ficha?.Simetria;
                    }
                    peca.Agrupamento = agrup;
                    peca.Simetria = simetriaPorPar.TryGetValue(chave, out string sim) ? sim : null;

                    pecas.Add(peca);
                }
            }
            finally
            {
                doc.Unit = unidadeOriginal;
            }

            return pecas;
        }

        // Área do contorno externo de uma forma: com um só sub-caminho usa a
        // área da curva; com vários, o maior sub-caminho medido por amostragem.
        private static double AreaExterna(Shape forma)
        {
            // Non-curve shapes are measured through DisplayCurve.
            Curve curva = forma.Type == cdrShapeType.cdrCurveShape
                ? forma.Curve : forma.DisplayCurve;
            if (curva == null)
                throw new InvalidOperationException("forma sem curva");

            int subCaminhos = curva.SubPaths.Count;
            // A single sub-path uses the curve's own area; only compound curves are sampled.
            if (subCaminhos == 1)
                return Math.Abs(curva.Area);

            // Curva composta: o externo é o maior sub-caminho.
            double externa = 0;
            // SubPaths is indexed from 1.
            for (int i = 1; i <= subCaminhos; i++)
                externa = Math.Max(externa, AreaPorAmostragem(curva.SubPaths[i]));
            return externa;
        }

        // Área do polígono amostrado percorrendo o caminho. Fórmula do Shoelace
        // sobre a polilinha — não depende de Curve.Area.
        private static double AreaPorAmostragem(SubPath caminho)
        {
            double comprimento = caminho.Length;
            if (comprimento <= 0)
                return 0;

            // Example: a 300 mm sub-path at 0.5 mm gives 600 points. A 10 mm one would give 20,
            // raised to 64; anything over 2000 mm is capped at 4000 points, so long outlines are
            // sampled more coarsely than the 0.5 mm step.
            int pontos = (int)Math.Ceiling(comprimento / PassoDeAmostragemMm);
            pontos = Math.Max(MinimoDePontos, Math.Min(MaximoDePontos, pontos));

            var x = new double[pontos];
            var y = new double[pontos];
            for (int i = 0; i < pontos; i++)
            {
                ((IVGSubPath)caminho).GetPointPositionAt(out double px, out double py,
                    (double)i / pontos,
                    cdrSegmentOffsetType.cdrRelativeSegmentOffset);
                x[i] = px;
                y[i] = py;
            }

            double soma = 0;
            for (int i = 0; i < pontos; i++)
            {
                int j = (i + 1) % pontos;
                soma += x[i] * y[j] - x[j] * y[i];
            }
            // The absolute value makes the result independent of the direction the path is drawn
            // in.
            return Math.Abs(soma) / 2;
        }
    }
}
