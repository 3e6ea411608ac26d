/*
 * Draws hole markers in the active CorelDRAW document: each accepted click on the canvas draws one
 * circle with no fill of the given diameter, named after that diameter, until the user cancels.
 * The document unit is set to millimetres for the click loop and restored afterwards. Any error
 * ends the command with a message box.
 */
using System;
using System.Globalization;
using System.Windows;
using Corel.Interop.VGCore;
using BridaRix.Application.Interfaces;
using Application = Corel.Interop.VGCore.Application;

namespace BridaRix
{
    /// <summary>
    /// Vazador = buraco perfurado na chapa.
    /// Geometria no Corel: círculo simples com contorno vermelho,
    /// nomeado "Vz_Xmm".
    /// </summary>
    public partial class VazadoresService : IVazadoresService
    {
        private readonly Corel.Interop.VGCore.Application _corel = CorelApplicationProvider.Instance;
        private readonly TelveLin.ICorelAutomationService _corelAutomation;

        public VazadoresService(TelveLin.ICorelAutomationService corelAutomation)
        {
            _corelAutomation = corelAutomation ?? throw new ArgumentNullException(nameof(corelAutomation));
        }

        public bool HasDoc() => _corel.Documents.Count > 0;

        public void DesenharVazador(double diametroMm)
        {
            try
            {
                if (!HasDoc())
                {
                    MessageBox.Show("Abra um documento no CorelDRAW antes de usar esta ferramenta.", "BridaRix");
                    return;
                }

                Document doc = _corel.ActiveDocument;

                // The user's unit is kept here and restored in the finally, whether the loop ends
                // by cancel or by an exception.
                cdrUnit unidadeAnterior = doc.Unit;
                doc.Unit = cdrUnit.cdrMillimeter;

                try
                {
                    // Loop: cada clique no canvas vira um vazador.
                    // Cancelar o clique encerra o comando (status == 1).
                    while (true)
                    {
                        int status = doc.GetUserClick(out double cx, out double cy, out int _, 10,
                            true,
                            cdrCursorShape.cdrCursorPickOvertarget);

                        if (status == 1)
                            break;
                        if (status != 0)
                            continue;

                        // Each hole is its own named command group, closed by the finally even
                        // when drawing throws.
                        doc.BeginCommandGroup("Vazador");

                        try
                        {
                            // Example: a diameter of 6 gives radius 3 and the name Vz_6mm, and
                            // 3.333 gives Vz_3.33mm. InvariantCulture keeps a dot as the decimal
                            // separator whatever the system locale.
                            double raio = diametroMm / 2.0;
                            string nome = $"Vz_{diametroMm.ToString("0.##", CultureInfo.InvariantCulture)}mm";

                            // Unlike the pin tools, this circle is not grouped, so each click adds
                            // a single standalone shape.
                            Shape vazador = doc.ActiveLayer.CreateEllipse2(cx, cy, raio, 0, 90, 90, false);
                            vazador.Name = nome;
                            vazador.Fill.ApplyNoFill();
                            vazador.Outline.Width = 0.2;
                            vazador.Outline.Color = _corelAutomation.StringToCMYKColor("0,100,100,0");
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
                    $"Erro ao desenhar o vazador:\n{ex.Message}",
                    "BridaRix",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
    }
}
