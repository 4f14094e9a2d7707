namespace DimIQ.Swx
{
    /// <summary>
    /// Per-sheet view results; being a struct, assignment copies all three properties.
    /// </summary>
    public struct SheetViews
    {
        public SheetViewData LabelledViews { get; set; }

        public SheetViewData HiddenViews { get; set; }

        public SheetViewData MismatchScaleViews { get; set; }
    }
}
