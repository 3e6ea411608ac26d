/*
 * Declares the operations for driving a CorelDRAW document through the VGCore interop types:
 * document, selection, layer, palette and color work. Callers pass and receive interop Document,
 * ShapeRange, Layer, Palette, Shape and Color objects alongside CorInfo entries. A palette color
 * is addressed by a palette name plus a CMYK component string. Lists come back as
 * ObservableCollection, which suits data binding.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using Corel.Interop.VGCore;

namespace TelveLin
{
    // ==========================================================================
    // INTERFACE
    // ==========================================================================
    public interface ICorelAutomationService
    {
        // Document Methods
        bool DocExists();
        /// <summary>
        /// Takes the interop Document itself, not a name.
        /// </summary>
        void ConfigureDocument(Document doc);

        // Selection Methods
        bool SelectExists();
        void ClearSelection();
        ShapeRange GetSelectedShapes();
        void SelectAllShapes();

        // Layer Methods
        void CreateLayer(string nameLayer);
        Layer GetActiveLayer();
        void HideAllLayersExcept(string nameOfLayerToRemain);
        void ShowAllLayers();
        void DeleteLayer(string layerName);

        // Palette Methods
        void OpenColorPalette(string paletteFilePath);
        bool CriarNovaPaleta(string paletteFilePath, string nomeDaPaleta);
        Palette TornarPaletaPadrao(string nomeDaPaleta);
        ObservableCollection<string> BuscarPaletasDeCores();
        ObservableCollection<CorInfo> BuscarCoresDaPaleta(string nomeDaPaleta);
        /// <summary>
        /// Both inputs are plain strings, and the result comes back as a string.
        /// </summary>
        string MapColorToPalette(string cmykComponents, string paletteName);
        void AdicionarCorNaPaleta(string nomeDaPaleta, string cmykComponents, string nomeDaCor);
        void RemoverCorDaPaleta(string nomeDaPaleta, string cmykComponents);
        void RenomearCorNaPaleta(string nomeDaPaleta, string cmykComponents, string novoNome);

        // Palette -> Canvas Sync Methods
        void SelectShapesByColor(CorInfo cor);
        void SelectShapesByOutlineColor(CorInfo cor);
        void SelectShapesByFillColor(CorInfo cor);
        /// <summary>
        /// Area and length come back as double, either for shapes matched by a CorInfo or for the
        /// current selection.
        /// </summary>
        double GetShapesAreaByColor(CorInfo cor);
        double GetShapesLengthByColor(CorInfo cor);
        double GetShapesAreaBySelection();
        double GetShapesLengthBySelection();

        // Analysis Methods
        ObservableCollection<CorInfo> GetUniqueColorListOfSelection(string paletteNameForMapping);

        // Utility Methods
        List<string> GetUniqueColors(ShapeRange sr);
        Color StringToCMYKColor(string strCor);
        Color StringToRGBColor(string strCor);
        void FillColorToContourColor(Shape s);
        double GetPerimeterByColor(Color cor);
        /// <summary>
        /// The parent window is passed as an int handle, and the result comes back as a string.
        /// </summary>
        string EscolherCorViaDialogoNativo(int parentWindowHandle);
    }
}
