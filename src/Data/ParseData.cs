using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using SolidWorks.Interop.sldworks;
using WeCantSpell.Hunspell;

namespace DimIQ.Data
{
    /// <summary>
    /// Turns the stored drawing data into the items each check reports. Items the user ignored for the same
    /// kind of issue are left out.
    /// </summary>
    public static class ParseData
    {
        private static readonly Dictionary<string, WordList> WordLists = new Dictionary<string, WordList>();

        /// <summary>Words of the annotations and tables that neither the language, the engineering nor the local dictionary knows.</summary>
        public static List<Details> GetSpellingErrors(DrawingData drawingData, IssueType_e issueType, DictionaryPaths dictionaryPaths)
        {
            var errors = new List<Details>();
            if (dictionaryPaths == null || !File.Exists(dictionaryPaths.dicPath)) return errors;

            WordList language;
            lock (WordLists)
            {
                if (!WordLists.TryGetValue(dictionaryPaths.dicPath, out language))
                    WordLists[dictionaryPaths.dicPath] = language = WordList.CreateFromFiles(dictionaryPaths.dicPath, dictionaryPaths.affPath);
            }

            var known = new HashSet<string>(HelperMethods.GetLocalDictionaryItems(), StringComparer.OrdinalIgnoreCase);
            if (File.Exists(dictionaryPaths.dicPath_SwEng))
                known.UnionWith(File.ReadAllLines(dictionaryPaths.dicPath_SwEng).Skip(1).Select(l => l.Split('/')[0].Trim()));

            foreach (var details in AllDetails(drawingData.Annotations))
            {
                // Words of two letters or more, without digits; an apostrophe may join two parts.
                foreach (Match word in Regex.Matches(details.Item ?? "", @"\b[^\W\d_]{2,}(?:'[^\W\d_]+)?\b"))
                {
                    if (known.Contains(word.Value) || language.Check(word.Value)) continue;
                    var error = new Details { Item = word.Value, ItemName = details.ItemName, SheetName = details.SheetName, ViewName = details.ViewName };
                    if (!errors.Any(e => Same(e, error) && e.ItemName == error.ItemName)) errors.Add(error);
                }
            }
            return WithoutIgnored(drawingData, errors, issueType);
        }

        /// <summary>Item numbers of the bills of materials that no balloon on any sheet shows.</summary>
        public static List<string> GetMissingBalloons(DrawingData drawingData, IssueType_e issueType)
        {
            var ballooned = new HashSet<string>(AllDetails(drawingData.Balloons).Select(d => d.Item));
            var missing = AllDetails(drawingData.BomItems).Select(d => d.Item).Where(i => !ballooned.Contains(i)).Distinct()
                .Select(i => new Details { Item = i }).ToList();
            return WithoutIgnored(drawingData, missing, issueType).Select(d => d.Item).ToList();
        }

        /// <summary>Every item stored for one check, over all sheets.</summary>
        public static List<Details> GetIssueDetails(DrawingData drawingData, ISheetData[] sheetData, IssueType_e issueType) =>
            WithoutIgnored(drawingData, AllDetails(sheetData).ToList(), issueType);

        /// <summary>
        /// The first item number skipped in the bill of materials, weld table or weldment cut list numbering,
        /// which runs from 1. It is placed at the table of the item that follows it.
        /// </summary>
        public static Details MissingItemInSequence(DrawingData drawingData, IssueType_e issueType)
        {
            foreach (var table in new[] { drawingData.BomItems, drawingData.WeldItems, drawingData.WeldmentItems })
            {
                var items = AllDetails(table).Where(d => int.TryParse(d.Item, out _)).ToList();
                var numbers = new HashSet<int>(items.Select(d => int.Parse(d.Item)));
                int last = numbers.Count > 0 ? numbers.Max() : 0;
                for (int n = 1; n < last; n++)
                {
                    if (numbers.Contains(n)) continue;
                    var next = items.Where(d => int.Parse(d.Item) > n).OrderBy(d => int.Parse(d.Item)).First();
                    var missing = new Details { Item = n.ToString(), ItemName = next.ItemName, SheetName = next.SheetName, ViewName = next.ViewName };
                    if (WithoutIgnored(drawingData, new List<Details> { missing }, issueType).Count > 0) return missing;
                }
            }
            return null;
        }

        /// <summary>Datum letters used in feature control frames that no datum symbol or datum target defines.</summary>
        public static List<string> GetMissingReferencedDatums(DrawingData drawingData, IssueType_e issueType)
        {
            var defined = new HashSet<string>(AllDetails(drawingData.Datums).Select(d => d.Item)
                .Concat(AllDetails(drawingData.DatumTargets).Select(d => DatumLetter(d.Item))));
            var missing = AllDetails(drawingData.RefDatums).Select(d => d.Item).Where(l => l != "" && !defined.Contains(l)).Distinct()
                .OrderBy(l => l).Select(l => new Details { Item = l }).ToList();
            return WithoutIgnored(drawingData, missing, issueType).Select(d => d.Item).ToList();
        }

        /// <summary>Datum symbols whose letter no feature control frame references.</summary>
        public static List<Details> GetOrphanedDatums(DrawingData drawingData, IssueType_e issueType)
        {
            var referenced = new HashSet<string>(AllDetails(drawingData.RefDatums).Select(d => d.Item));
            return WithoutIgnored(drawingData, AllDetails(drawingData.Datums).Where(d => d.Item != "" && !referenced.Contains(d.Item)).ToList(), issueType);
        }

        /// <summary>Datum targets, such as A1, whose datum letter has no datum symbol.</summary>
        public static List<Details> GetOrphanedDatumTargets(DrawingData drawingData, IssueType_e issueType)
        {
            var datums = new HashSet<string>(AllDetails(drawingData.Datums).Select(d => d.Item));
            return WithoutIgnored(drawingData, AllDetails(drawingData.DatumTargets).Where(d => d.Item != "" && !datums.Contains(DatumLetter(d.Item))).ToList(), issueType);
        }

        /// <summary>
        /// The first letter skipped in the datum letters (issueType Datum) or in the detail and section view
        /// labels (View), which run from A. With the SkipIO setting, I, O and Q are not expected.
        /// </summary>
        public static Details MissingInSequence(DrawingData drawingData, IssueType_e issueType)
        {
            var sheetData = issueType == IssueType_e.View ? (ISheetData[])drawingData.LabelledViews : drawingData.Datums;
            var letters = new HashSet<char>(AllDetails(sheetData).Select(d => d.Item ?? "").Where(l => l.Length == 1 && char.IsLetter(l[0]))
                .Select(l => char.ToUpperInvariant(l[0])));
            if (letters.Count == 0) return null;

            bool skipIandO = AppSettings.GetRegValueBool(AppSettings.SKIP_IO);
            char last = letters.Max();
            for (char c = 'A'; c < last; c++)
            {
                if (letters.Contains(c) || (skipIandO && (c == 'I' || c == 'O' || c == 'Q'))) continue;
                // An ignored gap was recorded at the item after it, so only its letter is compared.
                if (!(drawingData.IgoredItemDetails ?? new IgoredItemDetails[0]).Any(i => i.IssueType == issueType.ToString() && i.Item == c.ToString()))
                    return new Details { Item = c.ToString() };
            }
            return null;
        }

        /// <summary>A copy of the item that follows the missing one in its letter sequence, in a list of one; null when none follows.</summary>
        public static List<Details> GetNextItem(DrawingData drawingData, ISheetData[] sheetData, Details missingItem)
        {
            var next = AllDetails(sheetData).Where(d => string.CompareOrdinal(d.Item ?? "", missingItem.Item) > 0)
                .OrderBy(d => d.Item, StringComparer.Ordinal).FirstOrDefault();
            if (next == null) return null;
            return new List<Details> { new Details { Item = next.Item, ItemName = next.ItemName, SheetName = next.SheetName, ViewName = next.ViewName } };
        }

        /// <summary>Whether every sheet of the drawing has a record in the stored data of a check.</summary>
        public static bool AllSheetsHaveData(ModelDoc2 swDwg, ISheetData[] sheetData)
        {
            if (!SwxMethods.General.ActiveDocIsDwg(swDwg)) return false;
            int sheetCount = ((DrawingDoc)swDwg).GetSheetCount();
            var withData = new HashSet<int>((sheetData ?? new ISheetData[0]).Where(s => s != null).Select(s => s.SheetIndex));
            return Enumerable.Range(1, sheetCount).All(withData.Contains);
        }

        /// <summary>View labels that more than one detail, section or projected view carries.</summary>
        public static List<string> GetDuplicateViewLabels(DrawingData drawingData, IssueType_e issueType)
        {
            var duplicates = AllDetails(drawingData.LabelledViews).Where(d => !string.IsNullOrEmpty(d.Item)).GroupBy(d => d.Item)
                .Where(g => g.Count() > 1).Select(g => new Details { Item = g.Key }).ToList();
            return WithoutIgnored(drawingData, duplicates, issueType).Select(d => d.Item).ToList();
        }

        /// <summary>Views not at the sheet or parent scale; with flatPatternsOnly, only the flat pattern views among them.</summary>
        public static List<Details> GetMismatchScaleViews(DrawingData drawingData, IssueType_e issueType, bool flatPatternsOnly)
        {
            var views = new List<Details>();
            foreach (var sheet in (drawingData.MismatchScaleViews ?? new SheetViewData[0]).Where(s => s?.Details != null))
            {
                for (int i = 0; i < sheet.Details.Length; i++)
                {
                    bool flatPattern = sheet.FlatPattern != null && i < sheet.FlatPattern.Length && sheet.FlatPattern[i];
                    if (!flatPatternsOnly || flatPattern) views.Add(sheet.Details[i]);
                }
            }
            return WithoutIgnored(drawingData, views, issueType);
        }

        private static IEnumerable<Details> AllDetails(ISheetData[] sheetData) =>
            (sheetData ?? new ISheetData[0]).Where(s => s?.Details != null).SelectMany(s => s.Details).Where(d => d != null);

        /// <summary>The letters a datum target begins with: A for A1.</summary>
        private static string DatumLetter(string target) => new string((target ?? "").TakeWhile(char.IsLetter).ToArray());

        private static bool Same(Details a, Details b) =>
            (a.Item ?? "") == (b.Item ?? "") && (a.SheetName ?? "") == (b.SheetName ?? "") && (a.ViewName ?? "") == (b.ViewName ?? "");

        private static List<Details> WithoutIgnored(DrawingData drawingData, List<Details> items, IssueType_e issueType)
        {
            var ignored = (drawingData.IgoredItemDetails ?? new IgoredItemDetails[0]).Where(i => i.IssueType == issueType.ToString()).ToList();
            return items.Where(d => !ignored.Any(i => Same(i, d))).ToList();
        }
    }
}
