// Stand-in for the SolidWorks API constants (SolidWorks.Interop.swconst): only the names Dim IQ uses.
// The numbers are this stand-in's own; the add-in only compares them with each other.
namespace SolidWorks.Interop.swconst
{
    /// <summary>
    /// Only the members the add-in names are listed here; the SolidWorks enums have many more.
    /// </summary>
    public enum swDocumentTypes_e { swDocNONE = 0, swDocPART = 1, swDocASSEMBLY = 2, swDocDRAWING = 3 }

    public enum swDrawingViewTypes_e
    {
        swDrawingSheet = 1, swDrawingSectionView = 2, swDrawingDetailView = 3, swDrawingProjectedView = 4,
        swDrawingAuxiliaryView = 5, swDrawingStandardView = 6, swDrawingNamedView = 7, swDrawingRelativeView = 8
    }

    public enum swAnnotationType_e { swNote = 6, swGTol = 2, swDatumTag = 3, swDisplayDimension = 4, swTableAnnotation = 19 }

    public enum swTableAnnotationType_e
    {
        swTableAnnotation_General = 0, swTableAnnotation_BillOfMaterials = 2, swTableAnnotation_WeldmentCutList = 5,
        swTableAnnotation_WeldTable = 7
    }

    public enum swTableColumnTypes_e { swBomTableColumnType_ItemNumber = 1, swWeldTableColumnType_ItemNumber = 301 }

    public enum swDetailingNoteTextContent_e
    {
        swDetailingNoteTextCustom = 0, swDetailingNoteTextItemNumber = 1, swDetailingNoteTextQuantity = 2
    }

    public enum swDimensionType_e
    {
        swLinearDimension = 2, swAngularDimension = 3, swOrdinateDimension = 4, swHorOrdinateDimension = 5,
        swRadialDimension = 7, swDiameterDimension = 8
    }

    public enum swTolType_e { swTolNONE = 0, swTolBASIC = 1, swTolBILAT = 2, swTolSYMMETRIC = 4 }

    public enum swBalloonStyle_e { swBS_None = 0, swBS_Circular = 1 }

    public enum swBalloonFit_e { swBF_Tightest = 0, swBF_2Chars = 2 }

    public enum swCommandItemType_e { swMenuItem = 1, swToolbarItem = 2 }

    public enum swCommandTabButtonTextDisplayStyle_e { swCommandTabButton_TextBelow = 2 }

    public enum swCustomInfoType_e { swCustomInfoText = 30, swCustomInfoNumber = 3 }
}
