/*
 * Declares the contract for working with CorelDRAW documents through the Corel VGCore interop
 * types. It covers checking and configuring the document, layer handling, selection by outline or
 * fill color, palette listing and color conversion from strings, and area and length measurements.
 * Measurements are offered both per color and for the current selection.
 */
using Corel.Interop.VGCore;
using SoltaLor.Models;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace SoltaLor.Services.Interfaces
{
    public interface ICorelService
    {
        bool DocExists();
        void ConfigureDocument(Document doc);
        string ObterNomeEDiretorioDoDocumentoAtivo();
        string ObterDiretorioDoDocumentoAtivo();
        void OpenColorPalette(string paletteName);
        Palette TornarPaletaPadrao(string nomeDaPaleta);
        /// <summary>
        /// With no argument, the layer is named "LyrTemp" by the default parameter.
        /// </summary>
        void CreateLayer(string nameLayer = "LyrTemp");
        Layer GetActiveLayer();
        void HideAllLayersExcept(string nameOfLayerToRemain);
        void ShowAllLayers();
        void DeleteLayer(string layerName);
        bool SelectExists();
        void ClearSelection();
        ShapeRange GetSelectedShapes();
        void SelectShapesByColor(CorModel cor);
        void SelectShapesByOutlineColor(CorModel cor);
        void SelectShapesByFillColor(CorModel cor);
        void PrepararDocumento();
        void ReverterDocumento();
        ObservableCollection<string> BuscarPaletasDeCores();
        ObservableCollection<CorModel> BuscarCoresDaPaleta(string nomeDaPaleta);
        double GetShapesAreaByColor(CorModel cor);
        double GetShapesLengthByColor(CorModel cor);
        /// <summary>
        /// Takes a work-layer name and a shape range, and returns a ShapeRange for later steps.
        /// </summary>
        ShapeRange PreparTheShapesToWork(string nomeDaCamadaDeTrabalho, ShapeRange sr);
        void ProcessShapes(string nameOfLayerInvalidShapes, ShapeRange sr);
        ObservableCollection<CorModel> GetUniqueColorListOfSelection();
        Color StringToCMYKColor(string strCor);
        /// <summary>
        /// Takes color components as a string plus a palette name, and returns the result as a
        /// string.
        /// </summary>
        string MapColorToPalette(string cmykComponents, string paletteName);
        void FillColorToContourColor(Shape s);
        List<string> GetUniqueColors(ShapeRange sr);
        Color StringToRGBColor(string strCor);
        double GetPerimeterByColor(Color cor);
        void SelectAllShapes();
        double GetShapesAreaBySelection();
        double GetShapesLengthBySelection();
        void ExecutarMacro(string macroName, string moduleName, string methodName);
    }
}
