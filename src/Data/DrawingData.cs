using System.Linq;

namespace DimIQ
{
    /// <summary>
    /// Everything the sheet readers found in one drawing, per check and per sheet, plus what the user
    /// ignored and the inspection balloons. Serialized to XML by XmlData.
    /// </summary>
    public class DrawingData
    {
        public int[] SheetIndiciesWithData;
        public string TolClass;
        public SheetData[] Annotations;
        public SheetData[] Balloons;
        public SheetData[] BalloonOverrides;
        public SheetData[] BomItems;
        public SheetData[] WeldItems;
        public SheetData[] WeldmentItems;
        public SheetData[] Datums;
        public SheetData[] DatumTargets;
        public SheetData[] DanglingDatumTargets;
        public SheetData[] RefDatums;
        public SheetViewData[] HiddenViews;
        public SheetViewData[] MismatchScaleViews;
        public SheetViewData[] LabelledViews;
        public SheetViewData[] InvalidViewProjections;
        public SheetData[] DanglingDims;
        public SheetData[] DimOverrides;
        public SheetData[] HiddenDims;
        public SheetData[] TolThresholdDims;
        public IgoredItemDetails[] IgoredItemDetails;
        public InspBalloon[] InspectionDims;
        public InspBalloon[] DeletedInspBalloons;
    }

    public interface ISheetData
    {
        int SheetIndex { get; set; }
        Details[] Details { get; set; }
    }

    public interface IDetails
    {
        string Item { get; set; }
        string ItemName { get; set; }
        string SheetName { get; set; }
        string ViewName { get; set; }
    }

    /// <summary>What one check found on one sheet; SheetIndex is one-based.</summary>
    public class SheetData : ISheetData
    {
        public int SheetIndex { get; set; }
        public Details[] Details { get; set; }
    }

    /// <summary>Views found by one check on one sheet; FlatPattern[i] tells whether Details[i] is a flat pattern view.</summary>
    public class SheetViewData : ISheetData
    {
        public int SheetIndex { get; set; }
        public Details[] Details { get; set; }
        public bool[] FlatPattern { get; set; }
    }

    /// <summary>One found item: its text, the annotation's name, and where it stands.</summary>
    public class Details : IDetails
    {
        public string Item { get; set; }
        public string ItemName { get; set; }
        public string SheetName { get; set; }
        public string ViewName { get; set; }

        /// <summary>
        /// The text shown for the item, for example "10 mm±0.1, View: Drawing View1, Sheet: Sheet1". Empty parts
        /// are left out.
        /// </summary>
        public string ConvertToString(bool includeViewName = true, bool includeSheetName = true)
        {
            var parts = new[]
            {
                Item,
                includeViewName && !string.IsNullOrEmpty(ViewName) ? "View: " + ViewName : null,
                includeSheetName && !string.IsNullOrEmpty(SheetName) ? "Sheet: " + SheetName : null
            };
            return string.Join(", ", parts.Where(p => !string.IsNullOrEmpty(p)));
        }
    }

    /// <summary>An item the user chose to ignore, with the check it was found by.</summary>
    public class IgoredItemDetails : Details
    {
        /// <summary>Tells one ignored item from another, so the settings dialog can remove exactly the ones picked.</summary>
        public string IssueId { get; set; } = System.Guid.NewGuid().ToString();
        public string IssueType { get; set; }
        public string IssueTitle { get; set; }

        /// <summary>Matches the IssueText of the issue it was ignored from.</summary>
        public override string ToString() => ConvertToString();
    }

    /// <summary>A dimension or GTol that carries an inspection balloon, and where the balloon sits relative to it.</summary>
    public class InspBalloon : Details
    {
        public int BalloonNum { get; set; }
        public double[] PosOffset { get; set; }
    }
}
