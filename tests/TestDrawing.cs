/*
 * Builds a two-sheet drawing document in memory and an application with it open, for tests that
 * read sheets. Facing makes the view orientation transforms and Dim the toleranced dimensions that
 * Make places on the views. Several items are then changed after being added, so that each reader
 * has both normal and flagged cases to find.
 */
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace DimIQ.Tests
{
    /// <summary>A two-sheet drawing with a few of every kind of item the sheet readers look for.</summary>
    internal static class TestDrawing
    {
        /// <summary>
        /// The 16 values follow the API's ArrayData layout: a 3×3 rotation, then translation, scale
        /// and padding. x, y and z fill the rotation's third column. Facing(0, 0, 1) is therefore
        /// the identity, and Facing(-1, 0, 0) turns that column to point along -X.
        /// </summary>
        public static MathTransform Facing(double x, double y, double z) =>
            new MathTransform { ArrayData = new double[] { 1, 0, x, 0, 1, y, 0, 0, z, 0, 0, 0, 1, 0, 0, 0 } };

        /// <summary>
        /// A tolerance of zero leaves Tolerance null, and any other value gives equal min and max.
        /// For example, Dim(..., 0.010, 0.00002, "10") is 10 mm with 0.02 mm on each side.
        /// </summary>
        public static DisplayDimension Dim(string name, double metres, double tolMetres = 0, string text = "") =>
            new DisplayDimension
            {
                Name = name, Text = text,
                Dimension = new Dimension { Name = name, SystemValue = metres, Tolerance = tolMetres == 0 ? null : new DimensionTolerance { MinValue = tolMetres, MaxValue = tolMetres } }
            };

        /// <summary>
        /// Returns the application together with the drawing it has already opened, so tests can
        /// start from either one.
        /// </summary>
        public static (SldWorks app, DrawingDoc dwg) Make(string path = "/drawings/Bracket.SLDDRW")
        {
            var dwg = new DrawingDoc(path);

            // Sheet1, third angle: notes, a BOM with a balloon, datums, a GTol and dimensions.
            var sheet1 = dwg.AddSheet("Sheet1");
            var front = sheet1.AddView(new View { Name = "Drawing View1", Position = new[] { 0.1, 0.1 }, ModelToViewTransform = Facing(0, 0, 1) });
            front.Add(new Note { Name = "Note1", Text = "REMOVE ALL BURRS" })
                 .Add(new Note { Name = "Balloon1", BomBalloon = true, BomUpperText = "1", Text = "1" })
                 .Add(new Note { Name = "Balloon2", BomBalloon = true, BomUpperText = "X", Text = "X", BomUpperStyle = (int)swDetailingNoteTextContent_e.swDetailingNoteTextCustom })
                 .Add(Dim("D1@Drawing View1", 0.010, 0.00002, "10"))
                 .Add(new DisplayDimension { Name = "D2@Drawing View1", Text = "25", Dimension = new Dimension { Name = "D2", SystemValue = 0.025 } })
                 .Add(new DisplayDimension { Name = "D3@Drawing View1", Text = "12 (override)", Override = true, Dimension = new Dimension { Name = "D3", SystemValue = 0.012 } })
                 .Add(new DisplayDimension { Name = "D4@Drawing View1", Text = "7", Dimension = new Dimension { Name = "D4", SystemValue = 0.007 } })
                 .Add(new DatumTag { Name = "Datum A", Label = "A" })
                 .Add(new DatumTag { Name = "Datum B", Label = "B" })
                 .Add(new DatumTargetSym { Name = "Target A1", Texts = new[] { "A1" } })
                 .Add(new Gtol { Name = "Gtol1" });
            // These indices follow the order of the Add calls above, so [1] is D2.
            front.DisplayDimensions[1].Annotation.Dangling = true;
            // [3] is D4.
            front.DisplayDimensions[3].Annotation.Visible = 3;
            // [1] is Datum B, which is left attached to nothing.
            front.DatumTags[1].Annotation.AttachedEntityCount = 0;
            // Target A1 is also left unattached.
            front.DatumTargets[0].Annotation.AttachedEntityCount = 0;
            // Each frame row has six cells. This one references datum C, and no datum tag on the
            // sheet has that label.
            front.GTols[0].Frames.Add(new[] { "", "0.05", "A", "C", "", "" });
            // The header row is followed by items 1 and 2. Balloon1 points to item 1, Balloon2's
            // custom text "X" matches no row, and no balloon points to item 2.
            sheet1.SheetView.Add(new TableAnnotation
            {
                Name = "Bill of Materials1", Type = (int)swTableAnnotationType_e.swTableAnnotation_BillOfMaterials,
                ColumnTypes = new[] { (int)swTableColumnTypes_e.swBomTableColumnType_ItemNumber, 0 },
                Cells = new[] { new[] { "ITEM NO.", "PART NUMBER" }, new[] { "1", "Bracket" }, new[] { "2", "Bolt" } }
            });
            // Projected to the right of the front view but showing its left side: wrong in third angle.
            sheet1.AddView(new View { Name = "Drawing View2", Type = (int)swDrawingViewTypes_e.swDrawingProjectedView, Position = new[] { 0.3, 0.1 },
                BaseView = front, Alignment = 2, ModelToViewTransform = Facing(-1, 0, 0) });

            // Sheet2, first angle: a detail, a hidden view, a flat pattern off the sheet scale, two projections.
            var sheet2 = dwg.AddSheet("Sheet2", firstAngle: true);
            // This is the base view for the two projections added at the end of this sheet.
            var front2 = sheet2.AddView(new View { Name = "Drawing View3", Position = new[] { 0.1, 0.1 }, ModelToViewTransform = Facing(0, 0, 1) });
            // The detail view has its own scale instead of the sheet's.
            sheet2.AddView(new View { Name = "Detail View A", Type = (int)swDrawingViewTypes_e.swDrawingDetailView, UseSheetScale = false, Detail = new DetailCircle { Label = "A" } });
            sheet2.AddView(new View { Name = "Drawing View4", Visible = false });
            // The flat pattern also ignores the sheet scale.
            sheet2.AddView(new View { Name = "Flat Pattern", UseSheetScale = false, FlatPattern = true });
            // This has the same placement and orientation as Drawing View2, but this sheet uses
            // first-angle projection.
            sheet2.AddView(new View { Name = "Drawing View6", Type = (int)swDrawingViewTypes_e.swDrawingProjectedView, Position = new[] { 0.3, 0.1 },
                BaseView = front2, Alignment = 2, ModelToViewTransform = Facing(-1, 0, 0) });
            // This view sits above the front view at (0.1, 0.3) and has its third column along +Y.
            sheet2.AddView(new View { Name = "Drawing View7", Type = (int)swDrawingViewTypes_e.swDrawingProjectedView, Position = new[] { 0.1, 0.3 },
                BaseView = front2, Alignment = 2, ModelToViewTransform = Facing(0, 1, 0) });

            var app = new SldWorks();
            app.OpenDoc(dwg);
            return (app, dwg);
        }
    }
}
