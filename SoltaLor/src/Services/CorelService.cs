/*
 * Wraps CorelDRAW automation for the add-in. Most calls pass straight to ICorelAutomationService,
 * while this class adds guards for a missing document or selection, turns errors into warnings
 * through INotificador, and converts between CorModel and CorInfo at that boundary. Where it
 * composes steps itself, it reads the document, selection and macro manager from the Corel
 * Application directly. PrepararDocumento duplicates the selection onto a "Corte Laser" layer,
 * converts shapes to curves and moves unsupported ones to an "Objetos Inválidos" layer.
 * ReverterDocumento shows all layers and deletes both of those layers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using Corel.Interop.VGCore;
using TelveLin;
using SoltaLor.Helpers;
using SoltaLor.Models;
using SoltaLor.Services.Interfaces;
using Newtonsoft.Json.Linq;

namespace SoltaLor.Services;

public class CorelService : ICorelService
{
    /// <summary>
    /// Used directly for ActiveDocument, ActiveSelectionRange and GMSManager; the other operations
    /// go through _corelAutomation.
    /// </summary>
    private readonly Application _corelApp;
    private readonly INotificador _notificador;
    private readonly ICorelAutomationService _corelAutomation;

    /// <summary>
    /// All three dependencies are required, so a null one throws ArgumentNullException here rather
    /// than failing on first use.
    /// </summary>
    public CorelService(Application corelApp, INotificador notificador, ICorelAutomationService corelAutomation)
    {

        _corelApp = corelApp ?? throw new ArgumentNullException(nameof(corelApp));
        _notificador = notificador ?? throw new ArgumentNullException(nameof(notificador));
        _corelAutomation = corelAutomation ?? throw new ArgumentNullException(nameof(corelAutomation));
    }

    /// <summary>
    /// Copies Componentes and Nome into the CorInfo type the automation layer takes; null maps to
    /// null.
    /// </summary>
    private static CorInfo? ToCorInfo(CorModel? cor)
    {
        return cor != null ? new CorInfo(cor.Componentes, cor.Nome) : null;
    }

    private static CorModel? ToCorModel(CorInfo? cor)
    {
        return cor != null ? new CorModel(cor.Componentes, cor.Nome) : null;
    }

    /// <summary>
    /// Null input gives null, not an empty collection; order is kept and a null entry becomes a
    /// null element.
    /// </summary>
    private static ObservableCollection<CorModel>? ToCorModelCollection(ObservableCollection<CorInfo>? cores)
    {
        if (cores == null)
            return null;

        var corModels = new ObservableCollection<CorModel>();
        foreach (var cor in cores)
        {
            corModels.Add(ToCorModel(cor));
        }
        return corModels;
    }

    public void ExecutarMacro(string macroName, string moduleName, string methodName)
    {
        // RunMacro takes the procedure as "Module.Method", so moduleName "Main" and methodName
        // "Run" give "Main.Run".
        var fullProcName = $"{moduleName}.{methodName}";
        try
        {
            _corelApp.GMSManager.RunMacro(macroName, fullProcName);
        }
        catch (Exception ex)
        {
            // A failing macro is reported as a warning and swallowed, so the caller sees no
            // exception and gets no result.
            _notificador.Aviso($"Erro ao executar a macro '{macroName}': {ex.Message}");
        }
    }


    /*****************************************************************************************************/
    public bool DocExists()
    {
        return _corelAutomation.DocExists();
    }

    public void ConfigureDocument(Document doc)
    {
        _corelAutomation.ConfigureDocument(doc);
    }

    public string ObterNomeEDiretorioDoDocumentoAtivo()
    {
        try
        {
            // Placeholder texts are returned instead of null, so the result can always be
            // displayed as is.
            if (!DocExists())
                return "(nenhum documento aberto)";

            var doc = _corelApp.ActiveDocument;
            var nomeArquivo = doc.FileName;
            var caminhoPasta = doc.FilePath;

            if (string.IsNullOrWhiteSpace(nomeArquivo))
                return "(documento ainda não salvo)";

            // Folder and name are joined by plain concatenation with no separator added; with an
            // empty folder only the file name is returned.
            return string.IsNullOrWhiteSpace(caminhoPasta)
                ? nomeArquivo
                : caminhoPasta + nomeArquivo;
        }
        catch (Exception ex)
        {
            // The error is shown to the user and a placeholder text is still returned.
            _notificador.Aviso($"Não foi possível obter o nome do documento ativo:\n{ex.Message}");
            return "(não foi possível identificar o documento)";
        }
    }

    public string? ObterDiretorioDoDocumentoAtivo()
    {
        try
        {
            if (!DocExists())
                return null;

            var doc = _corelApp.ActiveDocument;
            var caminhoPasta = doc.FilePath;
            var nomeArquivo = doc.FileName;

            // An unsaved document (no file name) or one with no folder gives null, the same as
            // having no document.
            if (string.IsNullOrWhiteSpace(nomeArquivo) || string.IsNullOrWhiteSpace(caminhoPasta))
                return null;

            return caminhoPasta;
        }
        catch
        {
            // Any exception also gives null, silently, unlike ObterNomeEDiretorioDoDocumentoAtivo,
            // which warns.
            return null;
        }
    }

    public void OpenColorPalette(string paletteName)
    {
        if (!DocExists()) return;

        // The palette is looked up by name in the assets folder, so a name N resolves to N.xml
        // there.
        var paletteFilename = paletteName + ".xml";
        var assetsFolder = Constants.ResolvedAssetsPath;
        var fullPath = Path.Combine(assetsFolder, paletteFilename);

        try
        {
            // A missing file is reported and the automation layer is never called.
            if (!File.Exists(fullPath))
            {
                _notificador.Aviso("OpenColorPalette:\nArquivo não encontrado\n" + fullPath);
                return;
            }

            _corelAutomation.OpenColorPalette(fullPath);
        }
        catch (Exception ex)
        {
            _notificador.Aviso("OpenColorPalette:\nErro inesperado ao abrir a paleta de cores:\n" + ex.Message);
        }
    }



    /*****************************************************************************************************/
    public Palette? TornarPaletaPadrao(string nomeDaPaleta)
    {
        return _corelAutomation.TornarPaletaPadrao(nomeDaPaleta);
    }

    /*****************************************************************************************************/
    public void CreateLayer(string nameLayer = "LyrTemp")
    {
        _corelAutomation.CreateLayer(nameLayer);
    }

    public Layer GetActiveLayer()
    {
        return _corelAutomation.GetActiveLayer();
    }

    public void HideAllLayersExcept(string nameOfLayerToRemain)
    {
        _corelAutomation.HideAllLayersExcept(nameOfLayerToRemain);
    }

    public void ShowAllLayers()
    {
        _corelAutomation.ShowAllLayers();
    }

    public void DeleteLayer(string layerName)
    {
        _corelAutomation.DeleteLayer(layerName);
    }

    /*****************************************************************************************************/
    public bool SelectExists()
    {
        return _corelAutomation.SelectExists();
    }

    public void ClearSelection()
    {
        _corelAutomation.ClearSelection();
    }

    public ShapeRange GetSelectedShapes()
    {
        return _corelAutomation.GetSelectedShapes();
    }

    public void SelectShapesByColor(CorModel cor)
    {
        try
        {
            // A null color or empty Componentes counts as no color: the user is warned and the
            // selection is cleared, so an earlier selection is not mistaken for the result.
            if (string.IsNullOrEmpty(cor?.Componentes))
            {
                _notificador.Aviso("SelectShapesByColor(): Cor inválida ou não especificada.");
                ClearSelection();
                return;
            }

            _corelAutomation.SelectShapesByColor(ToCorInfo(cor));
        }
        catch (Exception e)
        {
            // Any automation error is shown as a warning and not rethrown.
            _notificador.Aviso("Execeção não prevista:\n\n " + e.Message);
        }
    }

    public void SelectShapesByOutlineColor(CorModel cor)
    {
        try
        {
            // Same guard as SelectShapesByColor: invalid color warns and clears the selection.
            if (string.IsNullOrEmpty(cor?.Componentes))
            {
                _notificador.Aviso("SelectShapesByOutlineColor(): Cor inválida ou não especificada.");
                ClearSelection();
                return;
            }

            _corelAutomation.SelectShapesByOutlineColor(ToCorInfo(cor));
        }
        catch (Exception e)
        {
            _notificador.Aviso("Execeção não prevista:\n\n " + e.Message);
        }
    }

    public void SelectShapesByFillColor(CorModel cor)
    {
        try
        {
            // Same guard as SelectShapesByColor: invalid color warns and clears the selection.
            if (string.IsNullOrEmpty(cor?.Componentes))
            {
                _notificador.Aviso("SelectShapesByFillColor(): Cor inválida ou não especificada.");
                ClearSelection();
                return;
            }

            _corelAutomation.SelectShapesByFillColor(ToCorInfo(cor));
        }
        catch (Exception e)
        {
            _notificador.Aviso("Execeção não prevista:\n\n " + e.Message);
        }
    }

    /*****************************************************************************************************/
    // Historia macro PrepararDocumento

    // Prepara o documento para trabalhar na selection feita pelo usuario
    public void PrepararDocumento()
    {
        // With no document or no selection nothing is prepared, and no layer is hidden.
        if (PreparTheShapesToWork("Corte Laser", GetSelectedShapes()) == null) return;
        // GetSelectedShapes is called again here because PreparTheShapesToWork made the duplicated
        // shapes the current selection.
        ProcessShapes("Objetos Inválidos", GetSelectedShapes());
        // Only the work layer stays visible; the originals and the invalid shapes are hidden.
        HideAllLayersExcept("Corte Laser");
    }
    public void ReverterDocumento()
    {
        // Layers are made visible first, so nothing stays hidden once the two work layers are
        // removed.
        ShowAllLayers();
        DeleteLayer("Corte Laser");
        DeleteLayer("Objetos Inválidos");
    }

    /*****************************************************************************************************/
    /// <summary>
    /// Obtém os nomes das paletas de cores disponíveis no Corel Draw.
    /// </summary>
    /// <returns></returns>
    public ObservableCollection<string> BuscarPaletasDeCores()
    {
        var paletaNomes = _corelAutomation.BuscarPaletasDeCores();

        // Warns on a null or empty result but still returns it unchanged, so callers may receive
        // null.
        if (paletaNomes == null || paletaNomes.Count == 0)
            _notificador.Aviso("Nenhuma paleta encontrada.");

        return paletaNomes;
    }

    /// <summary>
    /// Obtém as cores cadastradas na paleta especificada.
    /// </summary>
    /// <param name="nomeDaPaleta"></param>
    /// <returns></returns>
    public ObservableCollection<CorModel> BuscarCoresDaPaleta(string nomeDaPaleta)
    {
        // Null from the automation layer stays null here.
        var cores = ToCorModelCollection(_corelAutomation.BuscarCoresDaPaleta(nomeDaPaleta));
        return cores;
    }

    /*****************************************************************************************************/
    public double GetShapesAreaByColor(CorModel cor)
    {
        var area = _corelAutomation.GetShapesAreaByColor(ToCorInfo(cor));

        // A zero area is taken to mean nothing is selected; the zero is still returned.
        if (area == 0)
        {
            _notificador.Aviso("Nenhum vetor está selecionado");
        }

        return area;
    }

    public double GetShapesLengthByColor(CorModel cor)
    {
        // Without a document the length is 0 and no warning is shown.
        if (!DocExists()) return 0;

        var doc = _corelApp.ActiveDocument;
        ConfigureDocument(doc);
        // The selection is cleared, rebuilt from shapes whose outline matches cor, and then read
        // from ActiveSelectionRange, so this order must stay; an invalid cor leaves it cleared.
        ClearSelection();
        SelectShapesByOutlineColor(cor);
        var sr = _corelApp.ActiveSelectionRange;
        double totalLength = 0;
        const double resolution = 0.25;

        if (sr != null)
        {
            foreach (Shape? sp in sr)
            {
                // Each shape is converted to curves before measuring, which changes the document
                // itself.
                sp.ConvertToCurves();

                // Componentes is read as comma-separated integers in C,M,Y,K order; only a color
                // with C, M and K at 0 and Y nonzero takes the first branch.
                if (int.TryParse(cor.Componentes.Split(',')[0], out int c) && c == 0 &&
                    int.TryParse(cor.Componentes.Split(',')[1], out int m) && m == 0 &&
                    int.TryParse(cor.Componentes.Split(',')[2], out int y) && y != 0 &&
                    int.TryParse(cor.Componentes.Split(',')[3], out int k) && k == 0)
                {
                    // Height is divided by the 0.25 constant and multiplied by width: height 2 and
                    // width 3 give (2 / 0.25) * 3 = 24.
                    totalLength += (sp.SizeHeight / resolution) * sp.SizeWidth;
                }
                else
                {
                    // Any other color adds the curve length of the converted shape.
                    totalLength += sp.Curve.Length;
                }
            }
        }
        else
        {
            // A null selection range is reported and the total stays 0.
            _notificador.Aviso("Nenhum vetor está selecionado");
        }
        return totalLength;
    }

    /*****************************************************************************************************/
    public ShapeRange? PreparTheShapesToWork(string nomeDaCamadaDeTrabalho, ShapeRange? sr)
    {
        // No document gives null silently; a null or empty sr gives null with a warning.
        // PrepararDocumento stops on either.
        if (!DocExists())
            return null;

        if (sr == null || sr.Count == 0)
        {
            _notificador.Aviso("Nenhuma seleção encontrada.");
            return null;
        }

        var doc = _corelApp.ActiveDocument;
        var page = doc.ActivePage;

        // The selection is duplicated so the originals stay where they are; only the copies move
        // to the work layer.
        var srNovo = sr.Duplicate();

        // Cria a camada de trabalho e move as formas para ela
        CreateLayer(nomeDaCamadaDeTrabalho);
        // The layer is found by name on the active page, so CreateLayer must have put it there
        // first.
        var layerCorteLaser = page.Layers.Find(nomeDaCamadaDeTrabalho);
        srNovo.MoveToLayer(layerCorteLaser);
        // The copies become the current selection, which PrepararDocumento relies on for its next
        // step.
        srNovo.CreateSelection();

        return srNovo;
    }

    /// <summary>
    /// Processa as formas na seleção e as organiza convertendo para curvas,
    /// removendo tipos inválidos e movendo conforme necessário.
    /// </summary>
    public void ProcessShapes(string nameOfLayerInvalidShapes, ShapeRange? sr)
    {
        // Returns silently when there is no document or no selection.
        if (!DocExists()) return;
        if (!SelectExists()) return;

        var doc = _corelApp.ActiveDocument;
        var page = doc.ActivePage;
        // Read before CreateLayer, so the layer active on entry is the one reactivated and
        // reselected at the end.
        var layerCorteLaser = GetActiveLayer();

        // Cria a camada de trabalho e move as formas de corte incompativeis para ela
        CreateLayer(nameOfLayerInvalidShapes);
        // Shapes that cannot become curves are moved onto this layer.
        var layerShapesInvalids = page.Layers.Find(nameOfLayerInvalidShapes);

        // Each shape either becomes curves in place or is taken out of the selection and moved to
        // the invalid layer.
        foreach (Shape? s in sr)
        {
            switch (s.Type)
            {
                // Rectangles, ellipses, polygons and text are only converted to curves and stay on
                // the work layer.
                case cdrShapeType.cdrRectangleShape:
                    s.ConvertToCurves();
                    break;

                case cdrShapeType.cdrEllipseShape:
                    s.ConvertToCurves();
                    break;

                case cdrShapeType.cdrPolygonShape:
                    s.ConvertToCurves();
                    break;

                // Bitmaps are not converted: they leave the selection and go straight to the
                // invalid layer.
                case cdrShapeType.cdrBitmapShape:
                    s.RemoveFromSelection();
                    s.MoveToLayer(layerShapesInvalids);
                    break;

                case cdrShapeType.cdrTextShape:
                    s.ConvertToCurves();
                    break;

                case cdrShapeType.cdrGroupShape:
                    // The group is fully ungrouped; each part is converted, and any part that is
                    // still not a curve moves to the invalid layer.
                    var srGroupShape = s.UngroupAllEx();
                    foreach (Shape sss in srGroupShape)
                    {
                        sss.ConvertToCurves();
                        if (sss.Type != cdrShapeType.cdrCurveShape)
                        {
                            sss.RemoveFromSelection();
                            sss.MoveToLayer(layerShapesInvalids);
                        }
                    }
                    break;

                case cdrShapeType.cdrBlendGroupShape:
                    // Blend groups are ungrouped, and any group found among the parts is ungrouped
                    // once more before the same convert-or-move check.
                    var newSsr = s.UngroupAllEx();
                    foreach (Shape ss in newSsr)
                    {
                        if (ss.Type == cdrShapeType.cdrGroupShape)
                        {
                            var srNewSsr = ss.UngroupAllEx();
                            foreach (Shape sss in srNewSsr)
                            {
                                sss.ConvertToCurves();
                                if (sss.Type != cdrShapeType.cdrCurveShape)
                                {
                                    sss.RemoveFromSelection();
                                    sss.MoveToLayer(layerShapesInvalids);
                                }
                            }
                        }
                        else
                        {
                            ss.ConvertToCurves();
                            if (ss.Type != cdrShapeType.cdrCurveShape)
                            {
                                ss.RemoveFromSelection();
                                ss.MoveToLayer(layerShapesInvalids);
                            }
                        }
                    }
                    break;

                case cdrShapeType.cdrContourGroupShape:
                    // Contour groups get the same ungroup, convert and move-if-not-curve treatment
                    // as plain groups.
                    var srContourGroupShape = s.UngroupAllEx();
                    foreach (Shape ss in srContourGroupShape)
                    {
                        ss.ConvertToCurves();
                        if (ss.Type != cdrShapeType.cdrCurveShape)
                        {
                            ss.RemoveFromSelection();
                            ss.MoveToLayer(layerShapesInvalids);
                        }
                    }
                    break;

                case cdrShapeType.cdrDropShadowGroupShape:
                    // Drop-shadow groups are handled the same way as contour groups.
                    var srDropShadowGroupShape = s.UngroupAllEx();
                    foreach (Shape ss in srDropShadowGroupShape)
                    {
                        ss.ConvertToCurves();
                        if (ss.Type != cdrShapeType.cdrCurveShape)
                        {
                            ss.RemoveFromSelection();
                            ss.MoveToLayer(layerShapesInvalids);
                        }
                    }
                    break;

                // These types are left untouched: neither converted nor moved.
                case cdrShapeType.cdrNoShape:
                    break;
                case cdrShapeType.cdr3DObjectShape:
                    break;
                case cdrShapeType.cdrArtisticMediaGroupShape:
                    break;
                case cdrShapeType.cdrConnectorShape:
                    break;
                case cdrShapeType.cdrMeshFillShape:
                    break;
                case cdrShapeType.cdrCustomShape:
                    break;
                case cdrShapeType.cdrCustomEffectGroupShape:
                    break;
                case cdrShapeType.cdrSymbolShape:
                    break;
                case cdrShapeType.cdrHTMLFormObjectShape:
                    break;
                case cdrShapeType.cdrHTMLActiveObjectShape:
                    break;
                case cdrShapeType.cdrPerfectShape:
                    break;

                case cdrShapeType.cdrEPSShape:
                    break;
            }
        }

        // Se a camada de formas inválidas estiver vazia, ela é apagada
        if (layerShapesInvalids.Shapes.Count == 0)
        {
            layerShapesInvalids.Delete();
        }

        // Caso o usuario queira editar as formas que não são compativeis
        // deixa a layer criada ativa
        layerCorteLaser.Activate();
        // Every shape now on the work layer is selected, so shapes moved to the invalid layer are
        // no longer in the selection.
        layerCorteLaser.Shapes.All().CreateSelection();
    }

    /// <summary>
    /// Função responsavel por retornar uma lista de todas cores unicas de uma shapeRange
    /// </summary>
    /// <returns> lista de todas cores unicas</returns>
    public ObservableCollection<CorModel>? GetUniqueColorListOfSelection()
    {
        if (!SelectExists())
        {
            // Without a selection the user is warned and null is returned.
            _notificador.Aviso("Nenhuma seleção encontrada.");
            return null;
        }

        // A fixed "CorteLaser" argument is passed to the automation layer, and the result is
        // converted to CorModel.
        return ToCorModelCollection(_corelAutomation.GetUniqueColorListOfSelection("CorteLaser"));
    }

    /*****************************************************************************************************/
    // Converte uma string de componentes CMYK separados por virgula em uma cor CorelDRAW.
    public Color StringToCMYKColor(string strCor)
    {
        return _corelAutomation.StringToCMYKColor(strCor);
    }

    /// <summary>
    /// Função responsavel por converter os componentes de uma cor CMYK em String, e caso exista na paleta,
    /// retornar o nome dela
    /// </summary>
    /// <param name="cmykComponents">Ctring com os componentes CMYK</param>
    /// <param name="paletteName">Folha de cores</param>
    /// <returns>Retorna o nome da cor, caso exista na paleta</returns>
    public string MapColorToPalette(string cmykComponents, string paletteName)
    {
        var pegou = _corelAutomation.MapColorToPalette(cmykComponents, paletteName);
        // An empty result is reported as a palette with no colors, but the empty string is still
        // returned.
        if (pegou == "")
        {
            _notificador.Mensagem("A paleta de cores nao possui nenhuma cor");
        }
        return pegou;
    }

    /// <summary>
    /// Função responsavel por setar a cor do outline como sendo a mesma do preenchimento do outline
    /// </summary>
    /// <param name="s"></param>
    public void FillColorToContourColor(Shape s)
    {
        _corelAutomation.FillColorToContourColor(s);
    }

    /// <summary>
    /// Função responsavel por retornar uma lista com todas as cores da seleção
    /// </summary>
    /// <param name="sr"></param>
    /// <returns>Lista de todas as cores da shapeRange</returns>
    public List<string> GetUniqueColors(ShapeRange sr)
    {
        return _corelAutomation.GetUniqueColors(sr);
    }

    #region Color
    /// <summary>
    /// Função responsável por retornar o objeto cor, baseado numa string
    /// </summary>
    /// <param name="strCor"></param>
    /// <returns>Cor</returns>
    public Color StringToRGBColor(string strCor)
    {
        return _corelAutomation.StringToRGBColor(strCor);
    }
    #endregion

    /// <summary>
    /// Função responsavel por retornar o perimetro das formas com a cor selecionada anteriormente
    /// </summary>
    /// <returns>Perimetro dos objetos em double</returns>
    public double GetPerimeterByColor(Color cor)
    {
        return _corelAutomation.GetPerimeterByColor(cor);
    }

    /*****************************************************************************************************/
    /// <summary>
    /// Seleciona todas as formas do documento
    /// </summary>
    public void SelectAllShapes()
    {
        _corelAutomation.SelectAllShapes();
    }

    public double GetShapesAreaBySelection()
    {
        var area = _corelAutomation.GetShapesAreaBySelection();

        // Warns only when the area is 0, a document is open and nothing is selected; a zero area
        // from a real selection is returned silently.
        if (area == 0 && DocExists() && !SelectExists())
        {
            _notificador.Aviso("Nenhum vetor está selecionado");
        }

        return area;
    }

    public double GetShapesLengthBySelection()
    {
        var length = _corelAutomation.GetShapesLengthBySelection();

        // Same rule as GetShapesAreaBySelection: the warning appears only for an open document
        // with no selection.
        if (length == 0 && DocExists() && !SelectExists())
        {
            _notificador.Aviso("Nenhum vetor está selecionado");
        }

        return length;
    }

}
