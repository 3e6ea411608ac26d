// Stand-in for the host's (CorelDRAW's) interop assembly Corel.Interop.VGCore: not the real
// assembly. An in-memory drawing with the members the suite calls; see README.
namespace Corel.Interop.VGCore
{
    /// <summary>
    /// The member order sets the integer values used by COM, so members must not be reordered or
    /// inserted.
    /// </summary>
    public enum cdrShapeType
    {
        cdrNoShape,
        cdrRectangleShape,
        cdrEllipseShape,
        cdrCurveShape,
        cdrPolygonShape,
        cdrBitmapShape,
        cdrTextShape,
        cdrGroupShape,
        cdrSelectionShape,
        cdrGuidelineShape,
        cdrBlendGroupShape,
        cdrExtrudeGroupShape,
        cdrOLEObjectShape,
        cdrContourGroupShape,
        cdrLinearDimensionShape,
        cdrBevelGroupShape,
        cdrDropShadowGroupShape,
        cdr3DObjectShape,
        cdrArtisticMediaGroupShape,
        cdrConnectorShape,
        cdrMeshFillShape,
        cdrCustomShape,
        cdrCustomEffectGroupShape,
        cdrSymbolShape,
        cdrHTMLFormObjectShape,
        cdrHTMLActiveObjectShape,
        cdrPerfectShape,
        cdrEPSShape
    }

    public enum cdrUnit { cdrTenthMicron = 0, cdrInch = 1, cdrFoot = 2, cdrMillimeter = 3, cdrCentimeter = 4, cdrPixel = 5, cdrMile = 6, cdrMeter = 7, cdrKilometer = 8, cdrDidots = 9, cdrAgate = 10, cdrYard = 11, cdrPica = 12, cdrCicero = 13, cdrPoint = 14 }
    public enum cdrSegmentType { cdrLineSegment = 0, cdrCurveSegment = 1 }
    public enum cdrNodeType { cdrCuspNode = 0, cdrSmoothNode = 1, cdrSymmetricalNode = 2, cdrMixedNodes = 3 }
    public enum cdrSegmentOffsetType { cdrRelativeSegmentOffset = 0, cdrAbsoluteSegmentOffset = 1, cdrParamSegmentOffset = 2 }
    public enum cdrTools { cdrToolNone = 0, cdrToolPick = 1, cdrToolNodeEdit = 2 }
    public enum cdrCursorShape { cdrCursorSmallcrosshair = 0, cdrCursorPickOvertarget = 1, cdrCursorPick = 2 }
    public enum cdrTriState { cdrFalse = 0, cdrTrue = -1, cdrUndefined = -2 }
    public enum cdrTextLanguage { cdrLanguageNone = 0, cdrEnglishUS = 1033, cdrPortugueseBrazilian = 1046 }
    public enum cdrTextCharSet { cdrCharSetMixed = -1, cdrCharSetANSI = 0 }
    public enum cdrFontLine { cdrMixedFontLine = -1, cdrNoFontLine = 0, cdrSingleThinFontLine = 1 }
    public enum cdrAlignment { cdrMixedAlignment = -1, cdrNoAlignment = 0, cdrLeftAlignment = 1, cdrCenterAlignment = 2, cdrRightAlignment = 3 }
    public enum cdrTextType { cdrArtisticText = 0, cdrParagraphText = 1, cdrArtisticFittedText = 2 }
    public enum cdrFilter { cdrDXF = 1293, cdrHPGL = 1292, cdrPDF = 1305, cdrCDR = 1280 }
    public enum cdrExportRange { cdrAllPages = 0, cdrCurrentPage = 1, cdrSelection = 2 }
    public enum cdrFillType { cdrNoFill = 0, cdrUniformFill = 1 }
    public enum cdrOutlineType { cdrNoOutline = 0, cdrOutline = 1 }
    public enum cdrOutlineLineCaps { cdrOutlineUndefinedLineCaps = -1, cdrOutlineButtLineCaps = 0, cdrOutlineRoundLineCaps = 1, cdrOutlineSquareLineCaps = 2 }
    public enum cdrOutlineLineJoin { cdrOutlineUndefinedLineJoin = -1, cdrOutlineMiterLineJoin = 0, cdrOutlineRoundLineJoin = 1, cdrOutlineBevelLineJoin = 2 }
    public enum cdrFlipAxes { cdrFlipHorizontal = 1, cdrFlipVertical = 2, cdrFlipBoth = 3 }
    public enum cdrPositionOfPointOverShape { cdrOutsideShape = 0, cdrOnMarginOfShape = 1, cdrInsideShape = 2 }
    public enum cdrColorType { cdrColorCMYK = 2, cdrColorRGB = 5 }
}
