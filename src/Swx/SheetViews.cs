/*
 * Groups four view-check results for one sheet, including the invalid projections found by
 * ProjectionAngle.
 */
namespace DimIQ.Swx
{
    public struct SheetViews
    {
        public SheetViewData LabelledViews { get; set; }
        public SheetViewData HiddenViews { get; set; }
        public SheetViewData MismatchScaleViews { get; set; }
        public SheetViewData InvalidViewProjections { get; set; }
    }
}
