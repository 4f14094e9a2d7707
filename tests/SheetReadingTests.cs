/*
 * Builds a sample drawing through TestDrawing.Make, stores what each reader finds on each sheet
 * into a dictionary through ThirdPartyStorage.StoreDrawingData, and reads it back as one
 * DrawingData to check the per-sheet results. That same dictionary, passed by ref, is the state
 * that links the store, write, rename, move and remove calls. The later tests cover the
 * sheet-order rules in General, the zoom-and-select helpers and the custom properties that record
 * check results. The constructor resets the registry before every test, so each test starts with
 * all checks on.
 */
using System.Collections.Generic;
using System.Linq;
using DimIQ.Models;
using DimIQ.SwxMethods;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Xunit;

namespace DimIQ.Tests
{
    public class SheetReadingTests
    {
        /// <summary>
        /// Built once and shared by every test. It is only passed into StoreDrawingData and never
        /// changed here.
        /// </summary>
        private static readonly List<ToleranceModel> Tolerances = ToleranceModel.InitializeDefaultTolerances().ToList();

        /// <summary>
        /// xUnit builds a new instance of the class for each test, so this reset runs before every
        /// test. Without it, a check switched off with SetRegValue in one test could still read as
        /// off in the next.
        /// </summary>
        public SheetReadingTests()
        {
            Registry.Reset();
            Registry.Settings(); // every check then reads as switched on
        }

        /// <summary>
        /// Stores the sheet that is active when the drawing is made, which GetCurrentSheetIndex
        /// reports as 1, then activates Sheet2 and stores again. Only then does it read the
        /// combined data. StoreDrawingData must fill the dictionary in place: reassigning it
        /// through ref would change only this method's parameter. The Renamed_moved_and_removed
        /// test relies on the caller's dictionary holding the data afterwards. "Fine" comes back as
        /// TolClass.
        /// </summary>
        private static DrawingData ReadBothSheets(DrawingDoc dwg, Dictionary<string, string> store)
        {
            ThirdPartyStorage.StoreDrawingData(dwg, Tolerances, ref store, true, "Fine");
            dwg.ActivateSheet("Sheet2");
            ThirdPartyStorage.StoreDrawingData(dwg, Tolerances, ref store, true, "Fine");
            return ThirdPartyStorage.ReadXMLDrawingData(dwg, ref store);
        }

        /// <summary>
        /// Single fails the test when the sheet has no entry or has two. The s?. skips null entries
        /// in the array, and a null Details counts as no items.
        /// </summary>
        private static string[] Items(ISheetData[] data, int sheet) => (data.Single(s => s?.SheetIndex == sheet).Details ?? new Details[0]).Select(d => d.Item).ToArray();
        /// <summary>
        /// Unlike Items, this has no null guards, so a null entry or a null Details throws here.
        /// </summary>
        private static string[] Views(ISheetData[] data, int sheet) => data.Single(s => s.SheetIndex == sheet).Details.Select(d => d.ViewName).ToArray();

        [Fact]
        public void StoreDrawingData_keeps_what_each_reader_found_on_each_sheet()
        {
            var (_, dwg) = TestDrawing.Make();
            var data = ReadBothSheets(dwg, new Dictionary<string, string>());

            // Sheets are reported by 1-based index, in order.
            Assert.Equal(new[] { 1, 2 }, data.SheetIndiciesWithData);
            Assert.Equal("Fine", data.TolClass);
            Assert.Contains("REMOVE ALL BURRS", Items(data.Annotations, 1));
            Assert.Contains("PART NUMBER", Items(data.Annotations, 1));
            // A dimension's item text is its value and unit followed by ± and its tolerance.
            Assert.Equal(new[] { "25 mm±0" }, Items(data.DanglingDims, 1));
            Assert.Equal(new[] { "12 (override)" }, Items(data.DimOverrides, 1));
            Assert.Equal(new[] { "7" }, Items(data.HiddenDims, 1));
            Assert.Equal(new[] { "10 mm±0.02", "0.05" }, Items(data.TolThresholdDims, 1));
            Assert.Equal(new[] { "1", "X" }, Items(data.Balloons, 1));
            // The balloon whose custom text is X appears here and also among the balloons above.
            Assert.Equal(new[] { "Balloon2 (Text: X)" }, Items(data.BalloonOverrides, 1));
            Assert.Equal(new[] { "1", "2" }, Items(data.BomItems, 1));
            Assert.Equal(new[] { "A", "B" }, Items(data.Datums, 1));
            Assert.Equal(new[] { "A1" }, Items(data.DatumTargets, 1));
            Assert.Equal(new[] { "A1" }, Items(data.DanglingDatumTargets, 1));
            // C appears here although it is not among the datums listed above.
            Assert.Equal(new[] { "A", "C" }, Items(data.RefDatums, 1));
            Assert.Equal(new[] { "Drawing View2" }, Views(data.InvalidViewProjections, 1));

            Assert.Equal(new[] { "Drawing View4" }, Views(data.HiddenViews, 2));
            Assert.Equal(new[] { "Flat Pattern" }, Views(data.MismatchScaleViews, 2));
            // FlatPattern holds one flag per detail, so there is one value for the one mismatched
            // view.
            Assert.Equal(new[] { true }, data.MismatchScaleViews.Single(s => s.SheetIndex == 2).FlatPattern);
            Assert.Equal(new[] { "A" }, Items(data.LabelledViews, 2));
            Assert.Equal(new[] { "Drawing View7" }, Views(data.InvalidViewProjections, 2));
            // Sheet 2 still has an entry in this list, but the entry holds no details; the ??
            // covers a null Details.
            Assert.Empty(data.DanglingDims.Single(s => s.SheetIndex == 2).Details ?? new Details[0]);
        }

        [Fact]
        public void A_check_switched_off_stores_nothing_for_it()
        {
            // A value of 0 switches a check off. DimOverrides is left on as the control.
            AppSettings.SetRegValue("DanglingDims", 0);
            AppSettings.SetRegValue("HiddenViews", 0);
            var (_, dwg) = TestDrawing.Make();
            var data = ReadBothSheets(dwg, new Dictionary<string, string>());

            // With the check off, sheet 1 has no entry at all, while sheet 2 still has one.
            Assert.Equal(new[] { 2 }, data.DanglingDims.Select(s => s.SheetIndex));
            Assert.Equal(new[] { 2 }, data.HiddenViews.Select(s => s.SheetIndex));
            Assert.Equal(new[] { 1, 2 }, data.DimOverrides.Select(s => s.SheetIndex));
        }

        [Fact]
        public void A_split_balloon_showing_the_quantity_below_is_recorded_by_its_item_number()
        {
            var (_, dwg) = TestDrawing.Make();
            // The upper text carries the item number and the lower text the quantity. The balloon
            // is expected to be recorded as "3", not "2".
            dwg.Sheets[0].AddView(new View { Name = "Drawing View9" }).Add(new Note { Name = "Balloon3", BomBalloon = true, BomUpperText = "3", BomLowerText = "2",
                BomLowerStyle = (int)swDetailingNoteTextContent_e.swDetailingNoteTextQuantity });
            var data = ReadBothSheets(dwg, new Dictionary<string, string>());

            // The new view's balloon follows the two found in the sample drawing.
            Assert.Equal(new[] { "1", "X", "3" }, Items(data.Balloons, 1));
        }

        [Fact]
        public void Only_the_tight_values_of_a_gtol_and_tight_dimension_tolerances_pass_the_tolerance_threshold()
        {
            var (_, dwg) = TestDrawing.Make();
            var gtol = new Gtol { Name = "Gtol2" };
            // Each frame row has six strings, and the value sits in the second. 0.01 is kept and 2
            // is passed over.
            gtol.Frames.Add(new[] { "", "0.01", "A", "", "", "" });
            gtol.Frames.Add(new[] { "", "2", "", "", "", "" });
            // SolidWorks gives the lower limit of a symmetric tolerance below the nominal as a negative value.
            var signed = new DisplayDimension { Name = "D5@Drawing View9", Text = "10",
                Dimension = new Dimension { Name = "D5", SystemValue = 0.010, Tolerance = new DimensionTolerance { MinValue = -0.00002, MaxValue = 0.00002 } } };
            dwg.Sheets[0].AddView(new View { Name = "Drawing View9" }).Add(gtol).Add(signed);
            var data = ReadBothSheets(dwg, new Dictionary<string, string>());

            // Traced: SystemValue 0.010 m gives "10 mm" and MaxValue 0.00002 m gives "±0.02". The
            // negative MinValue yields the same ±0.02, so only its size counts. The new dimension
            // lands before the new gtol value, just as the sample's "10 mm±0.02" comes before
            // "0.05".
            Assert.Equal(new[] { "10 mm±0.02", "0.05", "10 mm±0.02", "0.01" }, Items(data.TolThresholdDims, 1));
        }

        [Fact]
        public void A_weldment_cut_list_gives_its_item_numbers_and_a_dimension_without_a_model_dimension_is_passed_over()
        {
            var (_, dwg) = TestDrawing.Make();
            var view = dwg.Sheets[0].AddView(new View { Name = "Drawing View9" });
            // The header row "ITEM NO." is not listed; only the cells below it in the item-number
            // column are.
            view.Add(new TableAnnotation
            {
                Name = "Cut-List-Table1", Type = (int)swTableAnnotationType_e.swTableAnnotation_WeldmentCutList,
                ColumnTypes = new[] { (int)swTableColumnTypes_e.swWeldTableColumnType_ItemNumber },
                Cells = new[] { new[] { "ITEM NO." }, new[] { "1" }, new[] { "2" } }
            });
            // This display dimension has no Dimension behind it. HiddenDims staying at just "7"
            // shows it is skipped rather than failing the read.
            view.Add(new DisplayDimension { Name = "D9@Drawing View9", Text = "5" });
            var data = ReadBothSheets(dwg, new Dictionary<string, string>());

            Assert.Equal(new[] { "1", "2" }, Items(data.WeldmentItems, 1));
            Assert.Equal(new[] { "7" }, Items(data.HiddenDims, 1));
        }

        [Fact]
        public void Renamed_moved_and_removed_sheets_keep_the_stored_data_in_step()
        {
            var (_, dwg) = TestDrawing.Make();
            // A third sheet is added, with a note, so moves and removals have more than two
            // indices to shuffle.
            dwg.AddSheet("Sheet3").AddView(new View { Name = "Drawing View8" }).Add(new Note { Name = "Note9", Text = "SHEET THREE" });
            var store = new Dictionary<string, string>();
            ReadBothSheets(dwg, store);
            dwg.ActivateSheet("Sheet3");
            // Sheet3 is stored on its own after ReadBothSheets, into the same dictionary.
            ThirdPartyStorage.StoreDrawingData(dwg, Tolerances, ref store, true, "Fine");
            var data = ThirdPartyStorage.ReadXMLDrawingData(dwg, ref store);
            // One ignored item is pinned to Sheet2 and written back, so the rename must also
            // update entries outside the per-sheet lists.
            data.IgoredItemDetails = new[] { new IgoredItemDetails { Item = "7", SheetName = "Sheet2", ViewName = "Drawing View4" } };
            ThirdPartyStorage.WriteDataToDictionary(dwg, XmlData.SerializeXMLDrawingData(data), ref store);

            var before = General.GetSheetOrder(dwg);
            dwg.Sheets[1].SetName("Details");
            var renamed = General.GetSheetOrder(dwg);
            Assert.True(General.SheetRenamed(renamed, before));
            // The rename is passed as the order before and after. The stored SheetName is
            // rewritten in both the sheet details and the ignored items.
            ThirdPartyStorage.UpdateRenamedSheet(dwg, before, renamed, ref store);
            data = ThirdPartyStorage.ReadXMLDrawingData(dwg, ref store);
            Assert.Equal("Details", data.HiddenViews.Single(s => s.SheetIndex == 2).Details.Single().SheetName);
            Assert.Equal("Details", data.IgoredItemDetails.Single().SheetName);

            // Sheet1 moves down: [Sheet1, Details, Sheet3] -> [Details, Sheet3, Sheet1]
            dwg.MoveSheet("Sheet1", 2);
            var moved = General.GetSheetOrder(dwg);
            Assert.True(General.SheetOrderChanged(moved, renamed));
            ThirdPartyStorage.SwapStoredSheetIndicies(dwg, renamed, moved, ref store);
            data = ThirdPartyStorage.ReadXMLDrawingData(dwg, ref store);
            // HiddenViews came from Sheet2, now Details at index 1. DanglingDims came from Sheet1,
            // now at 3. Sheet3's note moves from 3 to 2.
            Assert.Equal(1, data.HiddenViews.Single(s => s?.Details?.Length > 0).SheetIndex);
            Assert.Equal(3, data.DanglingDims.Single(s => s?.Details?.Length > 0).SheetIndex);
            Assert.Contains("REMOVE ALL BURRS", Items(data.Annotations, 3));
            Assert.Contains("SHEET THREE", Items(data.Annotations, 2));

            dwg.DeleteSheet("Details");
            var removed = General.GetSheetOrder(dwg);
            Assert.True(General.SheetRemoved(removed, moved));
            // Details sat at index 1. Its data goes, and indices above it shift down: Sheet3 goes
            // from 2 to 1 and Sheet1 from 3 to 2.
            ThirdPartyStorage.ShiftStoredSheetIndiciesOnRemoveSheet(dwg, moved, removed, ref store);
            data = ThirdPartyStorage.ReadXMLDrawingData(dwg, ref store);
            Assert.Equal(2, data.DanglingDims.Single(s => s?.Details?.Length > 0).SheetIndex);
            Assert.Contains("SHEET THREE", Items(data.Annotations, 1));
            Assert.DoesNotContain(data.HiddenViews, s => s?.Details?.Length > 0);
            // The ignored-item list still holds its one entry after the sheet it named is gone.
            Assert.Single(data.IgoredItemDetails);
        }

        [Fact]
        public void Data_written_to_the_drawing_reads_back_into_a_fresh_dictionary()
        {
            var (app, dwg) = TestDrawing.Make();
            var store = new Dictionary<string, string>();
            ReadBothSheets(dwg, store);

            // The dictionary is keyed by the drawing's path in lower case. Reading into an empty
            // dictionary then has to load the stored text back from the drawing.
            ThirdPartyStorage.WriteXMLDataToStorage(app, dwg, store);
            var fresh = new Dictionary<string, string>();
            var data = ThirdPartyStorage.ReadXMLDrawingData(dwg, ref fresh);

            Assert.Equal(store[dwg.GetPathName().ToLower()], fresh[dwg.GetPathName().ToLower()]);
            Assert.Equal(new[] { 1, 2 }, data.SheetIndiciesWithData);
            // A drawing with nothing stored gives a TolClass that may be null, so ?? folds null
            // into the empty-string check.
            Assert.Equal("", ThirdPartyStorage.ReadXMLDrawingData(new DrawingDoc("/drawings/New.SLDDRW"), ref fresh).TolClass ?? "");
        }

        [Fact]
        public void Two_new_drawings_not_saved_yet_keep_their_data_apart()
        {
            var store = new Dictionary<string, string>();
            // Both drawings are made with an empty path. Only the titles set below tell them apart
            // in the dictionary.
            var (_, first) = TestDrawing.Make("");
            first.Title = "Draw1";
            ReadBothSheets(first, store);
            var (_, second) = TestDrawing.Make("");
            second.Title = "Draw2";

            // The second drawing finds no data, even though the first one's data is already in the
            // same dictionary.
            Assert.Null(ThirdPartyStorage.ReadXMLDrawingData(second, ref store).SheetIndiciesWithData);
            Assert.Equal(new[] { 1, 2 }, ThirdPartyStorage.ReadXMLDrawingData(first, ref store).SheetIndiciesWithData);
        }

        [Fact]
        public void Data_is_not_written_into_a_drawing_that_is_not_the_active_one()
        {
            var (app, dwg) = TestDrawing.Make();
            var other = new DrawingDoc("/drawings/Other.SLDDRW");
            other.AddSheet("Sheet1");
            // Opening other after dwg is what leaves dwg not active in this test.
            app.OpenDoc(other);

            // The dictionary holds an entry for dwg, but because dwg is not active, no stream may
            // be added to it.
            ThirdPartyStorage.WriteXMLDataToStorage(app, dwg, new Dictionary<string, string> { [dwg.GetPathName().ToLower()] = "<x/>" });

            Assert.Empty(dwg.ThirdPartyStreams);
        }

        [Fact]
        public void Sheet_order_rules_tell_renames_moves_and_removals_apart()
        {
            var abc = new List<string> { "A", "B", "C" };
            // Same length with one name changed counts as a rename, not a move.
            Assert.True(General.SheetRenamed(new List<string> { "A", "X", "C" }, abc));
            Assert.False(General.SheetOrderChanged(new List<string> { "A", "X", "C" }, abc));
            // Same names in a new order counts as a move, not a rename.
            Assert.True(General.SheetOrderChanged(new List<string> { "C", "A", "B" }, abc));
            Assert.False(General.SheetRenamed(new List<string> { "C", "A", "B" }, abc));
            Assert.False(General.SheetOrderChanged(abc, abc));
            // One name fewer counts as a removal, and neither list alone counts as a rename.
            Assert.True(General.SheetRemoved(new List<string> { "A", "C" }, abc));
            Assert.False(General.SheetRenamed(new List<string> { "A", "C" }, abc));

            var (_, dwg) = TestDrawing.Make();
            Assert.Equal(1, General.GetCurrentSheetIndex(dwg));
            // Indices are 1-based, and giving a name returns that sheet's index instead of the
            // active one.
            Assert.Equal(2, General.GetCurrentSheetIndex(dwg, null, "Sheet2"));
            Assert.Equal("Sheet2", General.GetSheetNameByIndex(dwg, 2));
            // An index past the last sheet gives an empty name rather than throwing.
            Assert.Equal("", General.GetSheetNameByIndex(dwg, 3));
            Assert.Equal(new[] { "Drawing View1", "Drawing View2" }, General.GetSheetViewNames(dwg));
        }
    
        [Fact]
        public void Zooming_finds_the_item_by_name_on_its_sheet_and_selects_it()
        {
            var (_, dwg) = TestDrawing.Make();
            dwg.ActivateSheet("Sheet2");

            // The item sits on Sheet1 while Sheet2 is active, so the zoom must switch sheets
            // before it selects.
            Assert.True(General.ZoomToDim(dwg, new Details { ItemName = "D3@Drawing View1", SheetName = "Sheet1", ViewName = "Drawing View1" }));
            Assert.Equal("Sheet1", dwg.GetCurrentSheet().GetName());
            // The first view after the sheet view is Drawing View1. Its third display dimension,
            // D3, must be the selected object itself.
            Assert.Same(dwg.Sheets[0].SheetView.GetNextView().DisplayDimensions[2], dwg.SelectionManager.GetSelectedObject6(1, -1));

            // Each zoom helper looks only for its own kind of item, so a gtol name fails here but
            // succeeds through ZoomToGTol.
            Assert.False(General.ZoomToDim(dwg, new Details { ItemName = "Gtol1", SheetName = "Sheet1", ViewName = "Drawing View1" }));
            Assert.True(General.ZoomToGTol(dwg, new Details { ItemName = "Gtol1", SheetName = "Sheet1", ViewName = "Drawing View1" }));
            // A table is found with an empty view name.
            Assert.True(General.ZoomToTable(dwg, new Details { ItemName = "Bill of Materials1", SheetName = "Sheet1", ViewName = "" }));
            Assert.True(General.ZoomToDatumOrTarget(dwg, new Details { ItemName = "Target A1", SheetName = "Sheet1", ViewName = "Drawing View1" }));
            Assert.True(General.ZoomToView(dwg, new Details { SheetName = "Sheet2", ViewName = "Drawing View4" }));
            // A sheet name that does not exist gives false.
            Assert.False(General.ZoomToAnn(dwg, new Details { ItemName = "Note1", SheetName = "Missing Sheet" }));
        }

        [Fact]
        public void Check_results_are_recorded_in_the_drawing_custom_properties()
        {
            var (_, dwg) = TestDrawing.Make();
            // The counts are minor, major and critical, in that order. Each is stored as text
            // under its own property name.
            General.AddCheckResultCustomProps(dwg, 3, 2, 1);
            var props = dwg.Extension.get_CustomPropertyManager("").Properties;
            Assert.Equal("3", props["Dim IQ Minor Issues"]);
            Assert.Equal("2", props["Dim IQ Major Issues"]);
            Assert.Equal("1", props["Dim IQ Critical Issues"]);
        }
    }
}
