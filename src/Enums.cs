namespace DimIQ
{
    /// <summary>The kind of item an issue is about; it decides how the item is zoomed to and counted.</summary>
    public enum IssueType_e { Spelling, Table, Datum, Dim, View }

    public enum IssueId
    {
        SpellingError, MissingBalloon, BalloonOverride, SkippedTableItem, DanglingDatumTarget, MissingReferencedDatum,
        UnusedDatumSymbol, OrphanedDatumTarget, SkippedDatumLetter, DanglingDimension, DimensionOverride, HiddenDimension,
        ToleranceThreshold, DuplicateViewLabels, HiddenView, SkippedViewLabel, NonSheetScaleView, InvalidViewProjection
    }

    /// <summary>Severity of a check. The settings dialog stores a level by its position, so the values run from 0.</summary>
    public enum CriticalityLevel_e { None = 0, Safe = 1, Low = 2, Medium = 3, High = 4 }

    /// <summary>The general tolerance classes of ISO 2768-1, in the columns of the tolerance table.</summary>
    public enum ToleranceClass { Fine, Medium, Coarse, VeryCoarse }

    public enum NotifyType { Information, Warning, Error }
}
