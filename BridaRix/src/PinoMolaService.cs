/*
 * Draws spring-pin markers in the active CorelDRAW document: each accepted click on the canvas
 * adds two concentric circles with no fill, sized and coloured from the element settings and
 * grouped into one named object. The settings are read once per run, before the click loop, so the
 * loop keeps the values it started with. The document unit is switched to millimetres for the loop
 * and restored when the loop ends by cancel or by an error. Any error stops the command with a
 * message box.
 */
using System;
using System.Windows;
using Corel.Interop.VGCore;
using BridaRix.Application.Interfaces;
using Application = Corel.Interop.VGCore.Application;

namespace BridaRix
{
    public partial class PinoMolaService : IPinoMolaService
    {
        private readonly Corel.Interop.VGCore.Application _corel = CorelApplicationProvider.Instance;
        private readonly IConfiguracoesDeElementosService _configuracoes;
        private readonly TelveLin.ICorelAutomationService _corelAutomation;

        public PinoMolaService(IConfiguracoesDeElementosService configuracoes, TelveLin.ICorelAutomationService corelAutomation)
        {
            _configuracoes = configuracoes ?? throw new ArgumentNullException(nameof(configuracoes));
            _corelAutomation = corelAutomation ?? throw new ArgumentNullException(nameof(corelAutomation));
        }

        /// <summary>
        /// This is checked first, so with no open document the command only shows a message and
        /// draws nothing.
        /// </summary>
        public bool HasDoc() => _corel.Documents.Count > 0;
        public void DesenharPinoMola()
        {
            try
            {
                if (!HasDoc())
                {
                    MessageBox.Show("Abra um documento no CorelDRAW antes de usar esta ferramenta.", "BridaRix");
                    return;
                }

                var cfg = _configuracoes.Obter();
                // The settings store diameters and the circles take a radius, so an 8 mm outer
                // diameter gives raioExterno = 4.
                double raioInterno = cfg.PinoMolaDiametroInternoMm / 2.0;
                double raioExterno = cfg.PinoMolaDiametroExternoMm / 2.0;

                Document doc = _corel.ActiveDocument;

                // Saved so the finally below can give the document its own unit back, whether the
                // loop ends by cancel or by an exception.
                cdrUnit unidadeAnterior = doc.Unit;
                doc.Unit = cdrUnit.cdrMillimeter;
               
                try
                {
                    while (true)
                    {
                        // Waits for the user; cx and cy arrive in millimetres because of the unit
                        // set above.
                        int status = doc.GetUserClick(out double cx, out double cy, out int _, 10, 
                            true, 
                            cdrCursorShape.cdrCursorPickOvertarget);
                        
                        // Status 1 is a cancelled click and ends the loop; any other status but 0 (a
                        // click) waits for the next click.
                        if (status == 1) 
                            break;
                        if (status != 0)
                            continue;

                        // Each click's shapes and their group form one named command group. The
                        // finally closes it even if a step throws, and that exception then leaves
                        // the loop for the outer catch.
                        doc.BeginCommandGroup("Pino-Mola");

                        try
                        {
                            // The outer circle is created first, so the inner one, created later,
                            // lies above it in the layer.
                            Shape externo = doc.ActiveLayer.CreateEllipse2(cx, cy, raioExterno, 0, 90, 90, false);
                            externo.Name = "Corpo";
                            externo.Fill.ApplyNoFill();
                            externo.Outline.Width = 0.2;
                            externo.Outline.Color = _corelAutomation.StringToCMYKColor(cfg.PinoMolaCorExternaCmyk);

                            Shape interno = doc.ActiveLayer.CreateEllipse2(cx, cy, raioInterno, 0, 90, 90, false);
                            interno.Name = "Pino Retrátil";
                            interno.Fill.ApplyNoFill();
                            interno.Outline.Width = 0.2;
                            interno.Outline.Color = _corelAutomation.StringToCMYKColor(cfg.PinoMolaCorInternaCmyk);

                            var sr = _corel.CreateShapeRange();
                            sr.Add(externo);
                            sr.Add(interno);
                            
                            // Grouping acts on the active selection, so the two circles are made
                            // the selection first, replacing whatever the user had selected.
                            sr.CreateSelection();
                            Shape grupo = _corel.ActiveSelection.Group();
                            grupo.Name = "Pino-Mola";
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
                    $"Erro ao desenhar o pino-mola:\n{ex.Message}",
                    "BridaRix",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
    }
}
