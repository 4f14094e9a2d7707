/*
 * Checks the ParseData rules that turn collected drawing data into issues: ignore matching, table
 * and datum checks, letter sequences, view checks, sheet coverage and spelling. It also checks
 * Details text and XmlData round trips. Small helpers build Details placed on Sheet1 and Drawing
 * View1 by default, plus ignore entries keyed by issue type. The constructor resets the registry
 * and calls Registry.Settings() before each test.
 */
using System.IO;
using System.Linq;
using DimIQ.Data;
using Xunit;

namespace DimIQ.Tests
{
    public class ParseDataTests
    {
        public ParseDataTests()
        {
            Registry.Reset();
            Registry.Settings();
        }

        /// <summary>
        /// ItemName falls back to the item text when no name is given.
        /// </summary>
        private static Details D(string item, string sheet = "Sheet1", string view = "Drawing View1", string name = null) =>
            new Details { Item = item, SheetName = sheet, ViewName = view, ItemName = name ?? item };

        private static SheetData[] OnSheet1(params Details[] details) => new[] { new SheetData { SheetIndex = 1, Details = details } };

        private static IgoredItemDetails Ignored(IssueType_e type, string item, string sheet = null, string view = null) =>
            new IgoredItemDetails { IssueType = type.ToString(), Item = item, SheetName = sheet, ViewName = view };

        [Fact]
        public void GetIssueDetails_leaves_out_what_was_ignored_for_the_same_kind_of_issue()
        {
            var data = new DrawingData
            {
                DanglingDims = OnSheet1(D("10 mm±0"), D("20 mm±0")),
                IgoredItemDetails = new[] { Ignored(IssueType_e.Dim, "10 mm±0", "Sheet1", "Drawing View1"), Ignored(IssueType_e.View, "20 mm±0", "Sheet1", "Drawing View1") }
            };
            // An ignore entry must match the issue type as well: the View entry for the 20 mm item
            // does not hide its Dim issue. Null sheet data gives an empty list.
            Assert.Equal(new[] { "20 mm±0" }, ParseData.GetIssueDetails(data, data.DanglingDims, IssueType_e.Dim).Select(d => d.Item));
            Assert.Empty(ParseData.GetIssueDetails(new DrawingData(), null, IssueType_e.Dim));
        }

        [Fact]
        public void Table_checks_find_items_without_balloons_and_skipped_item_numbers()
        {
            var data = new DrawingData
            {
                BomItems = OnSheet1(D("1", view: "Sheet1", name: "BOM1"), D("2", name: "BOM1"), D("4", name: "BOM1")),
                Balloons = OnSheet1(D("1"), D("4"))
            };
            // Items 1, 2 and 4 with balloons on 1 and 4 leave item 2 without a balloon. The gap
            // between 2 and 4 is item 3, reported under the table name BOM1.
            Assert.Equal(new[] { "2" }, ParseData.GetMissingBalloons(data, IssueType_e.Table));
            var skipped = ParseData.MissingItemInSequence(data, IssueType_e.Table);
            Assert.Equal("3", skipped.Item);
            Assert.Equal("BOM1", skipped.ItemName);

            // The entry for 2 has no sheet or view and still hides item 2, so an ignore without a
            // location matches by type and item alone.
            data.IgoredItemDetails = new[] { Ignored(IssueType_e.Table, "2"), Ignored(IssueType_e.Table, "3", "Sheet1", "Drawing View1") };
            Assert.Empty(ParseData.GetMissingBalloons(data, IssueType_e.Table));
            Assert.Null(ParseData.MissingItemInSequence(data, IssueType_e.Table));
        }

        [Fact]
        public void Datum_checks_compare_symbols_targets_and_the_letters_that_frames_reference()
        {
            var data = new DrawingData
            {
                Datums = OnSheet1(D("A"), D("B")),
                DatumTargets = OnSheet1(D("A1"), D("D2"), D("E1")),
                RefDatums = OnSheet1(D("A"), D("C"), D("D"))
            };
            // C is referenced but has neither a symbol nor a target. D is referenced without a
            // symbol but has target D2, so it is not missing. B has a symbol that no frame
            // references. Targets D2 and E1 have no symbol of their letter, while A1 has A.
            Assert.Equal(new[] { "C" }, ParseData.GetMissingReferencedDatums(data, IssueType_e.Datum));
            Assert.Equal(new[] { "B" }, ParseData.GetOrphanedDatums(data, IssueType_e.Datum).Select(d => d.Item));
            Assert.Equal(new[] { "D2", "E1" }, ParseData.GetOrphanedDatumTargets(data, IssueType_e.Datum).Select(d => d.Item));

            data.IgoredItemDetails = new[] { Ignored(IssueType_e.Datum, "C"), Ignored(IssueType_e.Datum, "E1", "Sheet1", "Drawing View1") };
            Assert.Empty(ParseData.GetMissingReferencedDatums(data, IssueType_e.Datum));
            Assert.Equal(new[] { "D2" }, ParseData.GetOrphanedDatumTargets(data, IssueType_e.Datum).Select(d => d.Item));
        }

        [Fact]
        public void Letter_sequences_start_at_A_and_skip_I_O_and_Q_only_when_set()
        {
            // The letters run from A to R with I, O and Q left out. With SKIP_IO off the first gap
            // is I; with it on no gap remains, so Q is skipped as well.
            var data = new DrawingData { Datums = OnSheet1("ABCDEFGHJKLMNPR".Select(c => D(c.ToString())).ToArray()) };
            AppSettings.SetRegValue(AppSettings.SKIP_IO, 0);
            Assert.Equal("I", ParseData.MissingInSequence(data, IssueType_e.Datum).Item);

            AppSettings.SetRegValue(AppSettings.SKIP_IO, 1);
            Assert.Null(ParseData.MissingInSequence(data, IssueType_e.Datum));

            // On sheet 2, labels A and C leave B missing. GetNextItem gives the detail after the
            // gap, the Section C-C view.
            var views = new DrawingData { LabelledViews = new[] { new SheetViewData { SheetIndex = 2, Details = new[] { D("A", "Sheet2", "Detail A"), D("C", "Sheet2", "Section C-C") } } } };
            var missing = ParseData.MissingInSequence(views, IssueType_e.View);
            Assert.Equal("B", missing.Item);
            var next = ParseData.GetNextItem(views, views.LabelledViews, missing).Single();
            Assert.Equal("Section C-C", next.ViewName);
            Assert.Equal("C", views.LabelledViews[0].Details[1].Item); // a copy is handed out

            // The ignore entry for the gap carries the sheet and view of the label after it, and
            // that is enough to silence the gap.
            views.IgoredItemDetails = new[] { Ignored(IssueType_e.View, "B", "Sheet2", "Section C-C") };
            Assert.Null(ParseData.MissingInSequence(views, IssueType_e.View));
        }

        [Fact]
        public void View_checks_find_duplicate_labels_and_flat_patterns_off_the_sheet_scale()
        {
            var data = new DrawingData
            {
                LabelledViews = new[] { new SheetViewData { SheetIndex = 1, Details = new[] { D("A"), D("B"), D("A", view: "Detail A (2)") } } },
                MismatchScaleViews = new[] { new SheetViewData { SheetIndex = 1, Details = new[] { D(null, view: "View5"), D(null, view: "Flat") }, FlatPattern = new[] { false, true } } }
            };
            // A appears on two views and is reported once. FlatPattern runs parallel to Details,
            // and passing true keeps only the views flagged as flat patterns.
            Assert.Equal(new[] { "A" }, ParseData.GetDuplicateViewLabels(data, IssueType_e.View));
            Assert.Equal(new[] { "View5", "Flat" }, ParseData.GetMismatchScaleViews(data, IssueType_e.View, false).Select(d => d.ViewName));
            Assert.Equal(new[] { "Flat" }, ParseData.GetMismatchScaleViews(data, IssueType_e.View, true).Select(d => d.ViewName));
        }

        [Fact]
        public void AllSheetsHaveData_needs_a_record_for_every_sheet()
        {
            var (_, dwg) = TestDrawing.Make();
            // The drawing from TestDrawing.Make needs records for sheet indices 1 and 2; a record
            // for sheet 1 alone is not enough.
            Assert.False(ParseData.AllSheetsHaveData(dwg, OnSheet1(D("x"))));
            Assert.True(ParseData.AllSheetsHaveData(dwg, new[] { new SheetData { SheetIndex = 1 }, new SheetData { SheetIndex = 2 } }));
        }

        [Fact]
        public void Spelling_reports_words_no_dictionary_knows()
        {
            // The en_US files and the engineering word list are read from a Dictionaries folder
            // next to the test assembly.
            string folder = Path.Combine(Path.GetDirectoryName(typeof(ParseDataTests).Assembly.Location), "Dictionaries");
            var paths = new DictionaryPaths
            {
                affPath = Path.Combine(folder, "en_US.aff"), dicPath = Path.Combine(folder, "en_US.dic"), dicPath_SwEng = Path.Combine(folder, "engineering.dic")
            };
            // The local dictionary entry is written with a capital, yet the lower-case frobnicator
            // in Note2 is not reported, so the match ignores case. Only rde is left.
            AppSettings.SetRegValue(AppSettings.LOCAL_DICTIONARY, "Frobnicator;", true);
            var data = new DrawingData { Annotations = OnSheet1(D("BREAK ALL EDGES, WELDMENT PER SPEC 4B", name: "Note1"), D("Paint the frobnicator rde", name: "Note2")) };

            var errors = ParseData.GetSpellingErrors(data, IssueType_e.Spelling, paths);

            Assert.Equal(new[] { "rde" }, errors.Select(e => e.Item));
            Assert.Equal("Note2", errors.Single().ItemName);
        }

        [Fact]
        public void ConvertToString_names_the_view_and_sheet_when_asked_and_ignoring_matches_it()
        {
            var details = D("10 mm±0.1");
            // By default the text adds the view and the sheet. The first false drops the view and
            // the second drops the sheet. With no item, only the location is written.
            Assert.Equal("10 mm±0.1, View: Drawing View1, Sheet: Sheet1", details.ConvertToString());
            Assert.Equal("10 mm±0.1", details.ConvertToString(false, false));
            Assert.Equal("10 mm±0.1, Sheet: Sheet1", details.ConvertToString(false));
            Assert.Equal("View: Drawing View4, Sheet: Sheet2", D(null, "Sheet2", "Drawing View4").ConvertToString());

            var ignored = Ignored(IssueType_e.Dim, details.Item, details.SheetName, details.ViewName);
            // An ignore entry prints the same text as the details it was made from, and with no
            // location it prints only its item.
            Assert.Equal(details.ConvertToString(), ignored.ToString());
            Assert.Equal("C", Ignored(IssueType_e.Datum, "C").ToString());
        }

        [Fact]
        public void XmlData_round_trips_drawing_data()
        {
            var data = new DrawingData
            {
                SheetIndiciesWithData = new[] { 1, 2 }, TolClass = "Medium",
                LabelledViews = new[] { new SheetViewData { SheetIndex = 2, Details = new[] { D("A") }, FlatPattern = new[] { true } } },
                IgoredItemDetails = new[] { Ignored(IssueType_e.Dim, "5") },
                InspectionDims = new[] { new InspBalloon { BalloonNum = 3, Item = "3", ItemName = "D1@Drawing View1", PosOffset = new[] { 0.01, -0.02 } } }
            };
            // Serializing the deserialized copy must give the same XML. The asserts then check the
            // negative offset, the IssueId and the FlatPattern flag one by one.
            var back = XmlData.DeSerializeXMLData(XmlData.SerializeXMLDrawingData(data));

            Assert.Equal(XmlData.SerializeXMLDrawingData(data), XmlData.SerializeXMLDrawingData(back));
            Assert.Equal(new[] { 0.01, -0.02 }, back.InspectionDims[0].PosOffset);
            Assert.Equal(data.IgoredItemDetails[0].IssueId, back.IgoredItemDetails[0].IssueId);
            Assert.True(back.LabelledViews[0].FlatPattern[0]);
        }
    }
}
