// Stand-in for the host's (CorelDRAW's) interop assembly Corel.Interop.VGCore: not the real
// assembly. Each type X is an interface X : IVGX, as in the host's assembly; the classes behind
// them (the other files here) keep an in-memory drawing. Only members the suite calls are here.
using System.Collections;

namespace Corel.Interop.VGCore
{
    /// <summary>
    /// Application here is a plain interface with no CoClass attribute, so new Application() does
    /// not compile against this stub; in the host's interop assembly that attribute lets the same
    /// expression create the host's application object.
    /// </summary>
    public interface Application : IVGApplication { }
    /// <summary>
    /// These interfaces carry no ComImport or Guid attributes, so a COM object from a running host
    /// cannot be cast to them, unlike the host's interop interfaces, which are COM imports.
    /// </summary>
    public interface IVGApplication
    {
        Document ActiveDocument { get; }
        Shape ActiveSelection { get; }
        ShapeRange ActiveSelectionRange { get; }
        cdrTools ActiveTool { get; set; }
        Window ActiveWindow { get; }
        Curve CreateCurve(Document Document);
        ShapeRange CreateShapeRange();
        Document CreateDocument();
        Document OpenDocument(string FileName, int CodePage = 0);
        Color CreateRGBColor(int Red, int Green, int Blue);
        Color CreateCMYKColor(int Cyan, int Magenta, int Yellow, int Black);
        Documents Documents { get; }
        bool EventsEnabled { get; set; }
        bool Optimization { get; set; }
        void Refresh();
        string Version { get; }
        GMSManager GMSManager { get; }
        PaletteManager PaletteManager { get; }
    }

    public interface GMSManager : IVGGMSManager { }
    public interface IVGGMSManager
    {
        object RunMacro(string ModuleName, string MacroName, params object[] Parameters);
    }

    public interface Documents : IVGDocuments { }
    public interface IVGDocuments : IEnumerable
    {
        int Count { get; }
    }

    public interface Document : IVGDocument { }
    public interface IVGDocument
    {
        void Activate();
        Layer ActiveLayer { get; }
        Page ActivePage { get; }
        Page AddPages(int NumberOfPages);
        void BeginCommandGroup(string CommandName = "");
        void EndCommandGroup();
        void ClearSelection();
        void Close();
        Curve CreateCurve();
        ShapeRange CreateShapeRangeFromArray(ref object[] ShapeArray);
        bool Dirty { get; set; }
        double DrawingOriginX { get; set; }
        double DrawingOriginY { get; set; }
        ExportFilter ExportEx(string FileName, cdrFilter Filter, cdrExportRange Range = cdrExportRange.cdrCurrentPage, object Options = null, object PaletteOptions = null);
        string FileName { get; }
        string FilePath { get; }
        string FullFileName { get; }
        string Name { get; }
        string Title { get; }
        Pages Pages { get; }
        void PublishToPDF(string FileName);
        void Save();
        void SaveAs(string FileName, object Options = null);
        ShapeRange SelectionRange { get; }
        Shape Selection();
        void Undo(int Levels = 1);
        cdrUnit Unit { get; set; }
        int GetUserClick(out double x, out double y, out int ShiftState, int TimeOut, bool Snap, cdrCursorShape CursorShape);
    }

    /// <summary>The object ExportEx returns; the file is written on Finish.</summary>
    public interface ExportFilter : IVGExportFilter { }
    public interface IVGExportFilter
    {
        bool TextAsCurves { get; set; }
        int Version { get; set; }
        bool ShowDialog(int hWnd = 0);
        void Finish();
    }

    public interface Pages : IVGPages { }
    public interface IVGPages : IEnumerable
    {
        int Count { get; }
        Page this[int Index] { get; }
    }

    public interface Page : IVGPage { }
    public interface IVGPage
    {
        void Activate();
        Layer ActiveLayer { get; }
        Layer CreateLayer(string LayerName);
        Shape FindShape(string Name = null, cdrShapeType Type = cdrShapeType.cdrNoShape, int StaticID = 0, bool Recursive = true);
        ShapeRange FindShapes(string Name = null, cdrShapeType Type = cdrShapeType.cdrNoShape, bool Recursive = true);
        int Index { get; }
        Layers Layers { get; }
        string Name { get; set; }
        Shape SelectShapesAtPoint(double x, double y, bool SelectUnfilled, double HotArea = -1);
        void SetSize(double Width, double Height);
        Shapes Shapes { get; }
    }

    public interface Layers : IVGLayers { }
    public interface IVGLayers : IEnumerable
    {
        Layer Find(string LayerName);
    }

    public interface Layer : IVGLayer { }
    public interface IVGLayer
    {
        void Activate();
        void Delete();
        bool IsSpecialLayer { get; }
        string Name { get; set; }
        bool Printable { get; set; }
        bool Visible { get; set; }
        Shapes Shapes { get; }
        ShapeRange Paste();
        Shape CreateArtisticText(double Left, double Bottom, string Text, cdrTextLanguage LanguageID = cdrTextLanguage.cdrLanguageNone, cdrTextCharSet CharSet = cdrTextCharSet.cdrCharSetMixed, string Font = "", float Size = 0, cdrTriState Bold = cdrTriState.cdrUndefined, cdrTriState Italic = cdrTriState.cdrUndefined, cdrFontLine Underline = cdrFontLine.cdrMixedFontLine, cdrAlignment Alignment = cdrAlignment.cdrMixedAlignment);
        Shape CreateParagraphText(double Left, double Top, double Right, double Bottom, string Text = "", cdrTextLanguage LanguageID = cdrTextLanguage.cdrLanguageNone, cdrTextCharSet CharSet = cdrTextCharSet.cdrCharSetMixed, string Font = "", float Size = 0, cdrTriState Bold = cdrTriState.cdrUndefined, cdrTriState Italic = cdrTriState.cdrUndefined, cdrFontLine Underline = cdrFontLine.cdrMixedFontLine, cdrAlignment Alignment = cdrAlignment.cdrMixedAlignment);
        Shape CreateCurve(Curve Source);
        Shape CreateEllipse2(double CenterX, double CenterY, double Radius1, double Radius2 = 0, double StartAngle = 90, double EndAngle = 90, bool Pie = false);
        Shape CreateRectangle(double Left, double Top, double Right, double Bottom, int CornerUL = 0, int CornerUR = 0, int CornerLR = 0, int CornerLL = 0);
    }

    public interface Shapes : IVGShapes { }
    public interface IVGShapes : IEnumerable
    {
        int Count { get; }
        Shape this[int Index] { get; }
        ShapeRange All();
        ShapeRange FindShapes(string Name = null, cdrShapeType Type = cdrShapeType.cdrNoShape, bool Recursive = true);
    }

    public interface ShapeRange : IVGShapeRange { }
    public interface IVGShapeRange : IEnumerable
    {
        int Count { get; }
        Shape this[int Index] { get; }
        void Add(Shape Shape);
        Shape Combine();
        void CreateSelection();
        ShapeRange Duplicate(double OffsetX = 0, double OffsetY = 0);
        Shape Group();
        void MoveToLayer(Layer Layer);
    }

    public interface Shape : IVGShape { }
    public interface IVGShape
    {
        void AddToSelection();
        void RemoveFromSelection();
        void CreateSelection();
        double LeftX { get; }
        double RightX { get; }
        double TopY { get; }
        double BottomY { get; }
        double CenterX { get; set; }
        double CenterY { get; set; }
        double PositionX { get; set; }
        double PositionY { get; set; }
        double SizeWidth { get; set; }
        double SizeHeight { get; set; }
        double RotationAngle { get; set; }
        double RotationCenterX { get; set; }
        double RotationCenterY { get; set; }
        void Rotate(double Angle);
        void Move(double DeltaX, double DeltaY);
        void Flip(cdrFlipAxes Axes);
        void SetSize(double Width = 0, double Height = 0);
        void ConvertToCurves();
        void Copy();
        Shape CopyToLayer(Layer Layer);
        Shape Duplicate(double OffsetX = 0, double OffsetY = 0);
        void Delete();
        void MoveToLayer(Layer Layer);
        void OrderToBack();
        void OrderFrontOf(Shape Shape);
        Curve Curve { get; }
        Curve DisplayCurve { get; }
        Fill Fill { get; }
        Outline Outline { get; }
        Text Text { get; }
        Shape Group();
        ShapeRange UngroupEx();
        ShapeRange UngroupAllEx();
        Shape ParentGroup { get; }
        Shapes Shapes { get; }
        cdrPositionOfPointOverShape IsOnShape(double x, double y, double HotArea = -1);
        Layer Layer { get; set; }
        string Name { get; set; }
        int StaticID { get; }
        cdrShapeType Type { get; }
    }

    public interface Curve : IVGCurve { }
    public interface IVGCurve
    {
        double Area { get; }
        double Length { get; }
        SubPath CreateSubPath(double x, double y);
        Segment FindSegmentAtPoint(double x, double y, out double SegmentOffset, double HotArea = -1);
        void JoinTouchingSubpaths(bool ConnectEnds = false, double Tolerance = 0);
        Nodes Nodes { get; }
        Segments Segments { get; }
        SubPaths SubPaths { get; }
        NodeRange Selection();
    }

    public interface SubPaths : IVGSubPaths { }
    public interface IVGSubPaths : IEnumerable
    {
        int Count { get; }
        SubPath this[int Index] { get; }
    }

    public interface SubPath : IVGSubPath { }
    public interface IVGSubPath
    {
        Segment AppendLineSegment(double x, double y, bool AppendAtBeginning = false);
        Segment AppendCurveSegment(double x, double y, double StartingControlPointLength = -1, double StartingControlPointAngle = 0, double EndingControlPointLength = -1, double EndingControlPointAngle = 0, bool AppendAtBeginning = false);
        Segment AppendCurveSegment2(double x, double y, double StartingControlPointX, double StartingControlPointY, double EndingControlPointX, double EndingControlPointY, bool AppendAtBeginning = false);
        Node BreakApartAt(double Offset = 0.5, cdrSegmentOffsetType OffsetType = cdrSegmentOffsetType.cdrRelativeSegmentOffset);
        bool Closed { get; set; }
        void Delete();
        Node StartNode { get; }
        Node EndNode { get; }
        void GetPointPositionAt(out double x, out double y, double Offset = 0.5, cdrSegmentOffsetType OffsetType = cdrSegmentOffsetType.cdrRelativeSegmentOffset);
        Point GetPointAt(double Offset = 0.5, cdrSegmentOffsetType OffsetType = cdrSegmentOffsetType.cdrRelativeSegmentOffset);
        Curve GetPolyline(int CurvePrecision = 0);
        double Length { get; }
        Nodes Nodes { get; }
        Segments Segments { get; }
        void ReverseDirection();
    }

    public interface Point : IVGPoint { }
    public interface IVGPoint
    {
        double x { get; set; }
        double y { get; set; }
    }

    public interface Segments : IVGSegments { }
    public interface IVGSegments : IEnumerable
    {
        int Count { get; }
        Segment this[int Index] { get; }
    }

    public interface Segment : IVGSegment { }
    public interface IVGSegment
    {
        Node BreakApartAt(double Offset = 0.5, cdrSegmentOffsetType OffsetType = cdrSegmentOffsetType.cdrRelativeSegmentOffset);
        void GetPointPositionAt(out double x, out double y, double Offset = 0.5, cdrSegmentOffsetType OffsetType = cdrSegmentOffsetType.cdrRelativeSegmentOffset);
        double Length { get; }
        SubPath SubPath { get; }
        cdrSegmentType Type { get; set; }
        Node StartNode { get; }
        Node EndNode { get; }
        double StartingControlPointX { get; }
        double StartingControlPointY { get; }
        double EndingControlPointX { get; }
        double EndingControlPointY { get; }
    }

    public interface SegmentRange : IVGSegmentRange { }
    public interface IVGSegmentRange : IEnumerable
    {
        void SetType(cdrSegmentType NewType);
    }

    public interface Nodes : IVGNodes { }
    public interface IVGNodes : IEnumerable
    {
        int Count { get; }
        Node this[int Index] { get; }
        NodeRange All();
    }

    public interface NodeRange : IVGNodeRange { }
    public interface IVGNodeRange : IEnumerable
    {
        int Count { get; }
        void AutoReduce(double PrecisionMargin = 0.1);
        SegmentRange SegmentRange { get; }
        void SetType(cdrNodeType NewType);
    }

    public interface Node : IVGNode { }
    public interface IVGNode
    {
        int Index { get; }
        double PositionX { get; set; }
        double PositionY { get; set; }
        cdrNodeType Type { get; set; }
        bool Selected { get; set; }
        Segment NextSegment { get; }
        Segment PrevSegment { get; }
    }

    public interface Fill : IVGFill { }
    public interface IVGFill
    {
        cdrFillType Type { get; }
        Color UniformColor { get; set; }
        void ApplyNoFill();
        void ApplyUniformFill(Color Color);
    }

    public interface Outline : IVGOutline { }
    public interface IVGOutline
    {
        Color Color { get; set; }
        double Width { get; set; }
        cdrOutlineType Type { get; set; }
        void SetNoOutline();
        void SetProperties(double Width = -1, object Style = null, Color Color = null, object StartArrow = null, object EndArrow = null,
            cdrTriState BehindFill = cdrTriState.cdrUndefined, cdrTriState ScaleWithShape = cdrTriState.cdrUndefined,
            cdrOutlineLineCaps LineCaps = cdrOutlineLineCaps.cdrOutlineUndefinedLineCaps, cdrOutlineLineJoin LineJoin = cdrOutlineLineJoin.cdrOutlineUndefinedLineJoin,
            double NibAngle = -9999, int NibStretch = 0, double DashDotLength = -1, double PenWidth = 0, double MiterLimit = 0);
    }

    public interface Color : IVGColor { }
    public interface IVGColor
    {
        string Name { get; set; }
        void RGBAssign(int Red, int Green, int Blue);
        void CMYKAssign(int Cyan, int Magenta, int Yellow, int Black);
        void CopyAssign(Color Source);
        void ConvertToRGB();
        void ConvertToCMYK();
        int RGBRed { get; set; }
        int RGBGreen { get; set; }
        int RGBBlue { get; set; }
        int CMYKCyan { get; set; }
        int CMYKMagenta { get; set; }
        int CMYKYellow { get; set; }
        int CMYKBlack { get; set; }
        /// <summary>Opens the host's colour dialog; false when it is cancelled.</summary>
        bool UserAssign(int ParentWindowHandle = 0);
    }

    public interface Text : IVGText { }
    public interface IVGText
    {
        TextRange Story { get; }
        cdrTextType Type { get; }
    }

    public interface TextRange : IVGTextRange { }
    public interface IVGTextRange
    {
        string Text { get; set; }
        string Font { get; set; }
        float Size { get; set; }
    }

    public interface Window : IVGWindow { }
    public interface IVGWindow
    {
        ActiveView ActiveView { get; }
    }

    public interface ActiveView : IVGActiveView { }
    public interface IVGActiveView
    {
        void ToFitSelection();
    }

    public interface PaletteManager : IVGPaletteManager { }
    public interface IVGPaletteManager
    {
        /// <summary>Open palettes.</summary>
        Palettes OpenPalettes { get; }
        Palette OpenPalette(string FileName);
        Palette CreatePalette(string Name, string FileName, bool Overwrite = false);
        Palette GetPalette(string Name);
        Palette DefaultPalette { get; set; }
    }

    public interface Palettes : IVGPalettes { }
    public interface IVGPalettes : IEnumerable { }

    public interface Palette : IVGPalette { }
    public interface IVGPalette
    {
        string Name { get; set; }
        int ColorCount { get; }
        /// <summary>The colour at a 1-based position.</summary>
        Color Color(int Index);
        void AddColor(Color Color);
        void RemoveColor(int Index);
        void NameColor(int Index, string Name);
        void Save();
    }
}
