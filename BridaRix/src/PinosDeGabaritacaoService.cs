/*
 * Draws registration pin markers in the active CorelDRAW document: each accepted canvas click adds
 * an outer and an inner circle with no fill, both centred on the click and coloured from the
 * element settings, and groups them. Diameters and colours are read from the settings once, when
 * the command starts. The click loop runs with the document unit set to millimetres and restores
 * the previous unit however it ends. An exception ends the command with an error message.
 */
using System;
using System.Windows;
using Corel.Interop.VGCore;
using BridaRix.Application.Interfaces;
using Application = Corel.Interop.VGCore.Application;

namespace BridaRix
{
    public partial class PinosDeGabaritacaoService : IPinosDeGabaritacaoService
    {
        private readonly Corel.Interop.VGCore.Application _corel = CorelApplicationProvider.Instance;
        private readonly IConfiguracoesDeElementosService _configuracoes;
        private readonly TelveLin.ICorelAutomationService _corelAutomation;

        public PinosDeGabaritacaoService(IConfiguracoesDeElementosService configuracoes, TelveLin.ICorelAutomationService corelAutomation)
        {
            _configuracoes = configuracoes ?? throw new ArgumentNullException(nameof(configuracoes));
            _corelAutomation = corelAutomation ?? throw new ArgumentNullException(nameof(corelAutomation));
        }

        public bool HasDoc() => _corel.Documents.Count > 0;
        public void DesenharPinoDeGabaritacao()
        {
            try
            {
                if (!HasDoc())
                {
                    MessageBox.Show("Abra um documento no CorelDRAW antes de usar esta ferramenta.", "BridaRix");
                    return;
                }

                var cfg = _configuracoes.Obter();
                // Diameters become radii here: a 5 mm inner diameter gives raioInterno = 2.5.
                double raioInterno = cfg.PinoGabaritacaoDiametroInternoMm / 2.0;
                double raioExterno = cfg.PinoGabaritacaoDiametroExternoMm / 2.0;

                Document doc = _corel.ActiveDocument;

                // Kept so the finally can put back the document's own unit after a cancel or an
                // exception.
                cdrUnit unidadeAnterior = doc.Unit;
                doc.Unit = cdrUnit.cdrMillimeter;

                try
                {
                    while (true)
                    {
                        // Blocks until the user clicks or cancels; the coordinates come back in
                        // millimetres because of the unit set above.
                        int status = doc.GetUserClick(out double cx, out double cy, out int _, 10,
                            true,
                            cdrCursorShape.cdrCursorPickOvertarget);

                        // Status 1 means the user cancelled, which ends the loop. Only status 0 (a
                        // click) places a pin; any other status waits for the next click.
                        if (status == 1)
                            break;
                        if (status != 0)
                            continue;

                        // There is one command group per pin. The finally ends it even when a step
                        // throws, after which the exception leaves the loop and reaches the outer
                        // catch.
                        doc.BeginCommandGroup("Pino de Gabaritação");

                        try
                        {
                            // Created before the inner circle, so the inner one ends up above it
                            // in the layer.
                            Shape outer = doc.ActiveLayer.CreateEllipse2(cx, cy, raioExterno, 0, 90, 90, false);
                            outer.Name = "Base";
                            outer.Fill.ApplyNoFill();
                            outer.Outline.Width = 0.2;
                            outer.Outline.Color = _corelAutomation.StringToCMYKColor(cfg.PinoGabaritacaoCorExternaCmyk);

                            Shape inner = doc.ActiveLayer.CreateEllipse2(cx, cy, raioInterno, 0, 90, 90, false);
                            inner.Name = "Furo Haste";
                            inner.Fill.ApplyNoFill();
                            inner.Outline.Width = 0.2;
                            inner.Outline.Color = _corelAutomation.StringToCMYKColor(cfg.PinoGabaritacaoCorInternaCmyk);

                            var sr = _corel.CreateShapeRange();
                            sr.Add(outer);
                            sr.Add(inner);

                            // Group() acts on the active selection, so the range is made the
                            // selection first, replacing what the user had selected. The resulting
                            // group gets its own name, separate from the command group's name.
                            sr.CreateSelection();
                            Shape grupo = _corel.ActiveSelection.Group();
                            grupo.Name = "Pino Gravação";
                        }
                        finally
                        {
                            doc.EndCommandGroup();
                        }
                    }
                }
                finally
                {
                    doc.Unit = unidadeAnterior;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Erro ao desenhar o pino de gabaritação:\n{ex.Message}",
                    "BridaRix",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
    }
}
