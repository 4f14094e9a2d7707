using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace DimIQ.SwxMethods
{
    /// <summary>Sheet, view and selection helpers on the active drawing. Sheet indices are one-based.</summary>
    public static class General
    {
        public static bool ActiveDocIsDwg(ModelDoc2 swDoc) =>
            swDoc != null && swDoc.GetType() == (int)swDocumentTypes_e.swDocDRAWING;

        /// <summary>
        /// A document's key in the add-in's per-document dictionaries: its lower-cased path, or, for a new
        /// document not saved yet, its title (Draw1, Draw2), so two new drawings stay apart.
        /// </summary>
        public static string GetDocumentKey(ModelDoc2 swDoc) =>
            (swDoc.GetPathName() == "" ? swDoc.GetTitle() : swDoc.GetPathName()).ToLower();

        /// <summary>
        /// The one-based position of a sheet in the drawing: the named sheet, else the given sheet, else the
        /// current one. 0 when the document is not a drawing or the sheet is not found.
        /// </summary>
        public static int GetCurrentSheetIndex(ModelDoc2 swDwg, Sheet swSheet = null, string sheetName = "")
        {
            if (!ActiveDocIsDwg(swDwg)) return 0;
            var drawing = (DrawingDoc)swDwg;
            if (string.IsNullOrEmpty(sheetName)) sheetName = (swSheet ?? drawing.GetCurrentSheet())?.GetName();
            return Array.IndexOf(drawing.GetSheetNames(), sheetName) + 1;
        }

        /// <summary>The name of the sheet at a one-based index, or "" when there is none.</summary>
        public static string GetSheetNameByIndex(ModelDoc2 swDwg, int sheetIndex)
        {
            if (!ActiveDocIsDwg(swDwg)) return "";
            string[] names = ((DrawingDoc)swDwg).GetSheetNames();
            return sheetIndex >= 1 && sheetIndex <= names.Length ? names[sheetIndex - 1] : "";
        }

        /// <summary>The names of the drawing views on the current sheet, without the sheet itself.</summary>
        public static List<string> GetSheetViewNames(ModelDoc2 swDwg)
        {
            var names = new List<string>();
            if (!ActiveDocIsDwg(swDwg)) return names;
            View swView = ((DrawingDoc)swDwg).GetFirstView()?.GetNextView();
            while (swView != null)
            {
                names.Add(swView.Name);
                swView = swView.GetNextView();
            }
            return names;
        }

        public static List<string> GetSheetOrder(ModelDoc2 swDwg) =>
            ActiveDocIsDwg(swDwg) ? ((DrawingDoc)swDwg).GetSheetNames().ToList() : new List<string>();

        /// <summary>Same number of sheets, and a name now stands that was not there before.</summary>
        public static bool SheetRenamed(List<string> currentSheetOrder, List<string> previousSheetOrder) =>
            currentSheetOrder.Count == previousSheetOrder.Count && currentSheetOrder.Except(previousSheetOrder).Any();

        /// <summary>The same sheets in another order.</summary>
        public static bool SheetOrderChanged(List<string> currentSheetOrder, List<string> previousSheetOrder) =>
            currentSheetOrder.Count == previousSheetOrder.Count && !currentSheetOrder.Except(previousSheetOrder).Any()
            && !currentSheetOrder.SequenceEqual(previousSheetOrder);

        /// <summary>Fewer sheets than before.</summary>
        public static bool SheetRemoved(List<string> currentSheetOrder, List<string> previousSheetOrder) =>
            currentSheetOrder.Count < previousSheetOrder.Count;

        public static bool ZoomToDatumOrTarget(ModelDoc2 swDwg, Details details) =>
            ZoomTo(swDwg, details, v => (v.GetDatumTags() ?? new object[0]).Cast<DatumTag>().Select(d => d.GetAnnotation())
                .Concat((v.GetDatumTargetSyms() ?? new object[0]).Cast<DatumTargetSym>().Select(d => d.GetAnnotation())));

        public static bool ZoomToDim(ModelDoc2 swDwg, Details details) =>
            ZoomTo(swDwg, details, v => DisplayDimensions(v).Select(d => d.GetAnnotation()));

        public static bool ZoomToGTol(ModelDoc2 swDwg, Details details) =>
            ZoomTo(swDwg, details, v => (v.GetGTols() ?? new object[0]).Cast<Gtol>().Select(g => g.GetAnnotation()));

        public static bool ZoomToAnn(ModelDoc2 swDwg, Details details) =>
            ZoomTo(swDwg, details, v => (v.GetNotes() ?? new object[0]).Cast<Note>().Select(n => n.GetAnnotation()));

        public static bool ZoomToTable(ModelDoc2 swDwg, Details details) =>
            ZoomTo(swDwg, details, v => (v.GetTableAnnotations() ?? new object[0]).Cast<TableAnnotation>().Select(t => t.GetAnnotation()));

        /// <summary>Activates the view's sheet, selects the view and zooms to it.</summary>
        public static bool ZoomToView(ModelDoc2 swDwg, Details details)
        {
            if (!ActivateSheetOf(swDwg, details)) return false;
            if (!swDwg.SelectByName(0, details.ViewName)) return false;
            swDwg.ViewZoomToSelection();
            return true;
        }

        /// <summary>
        /// Records the check counts in the drawing's custom properties, so they can be shown in the title block
        /// or read by a data management system.
        /// </summary>
        public static void AddCheckResultCustomProps(ModelDoc2 swDwg, int minorCount, int majorCount, int criticalCount)
        {
            var props = swDwg.Extension.get_CustomPropertyManager("");
            const int replace = 1;
            props.Add3("Dim IQ Minor Issues", (int)swCustomInfoType_e.swCustomInfoNumber, minorCount.ToString(), replace);
            props.Add3("Dim IQ Major Issues", (int)swCustomInfoType_e.swCustomInfoNumber, majorCount.ToString(), replace);
            props.Add3("Dim IQ Critical Issues", (int)swCustomInfoType_e.swCustomInfoNumber, criticalCount.ToString(), replace);
            props.Add3("Dim IQ Check Date", (int)swCustomInfoType_e.swCustomInfoText, DateTime.Now.ToString("yyyy-MM-dd HH:mm"), replace);
        }

        private static IEnumerable<DisplayDimension> DisplayDimensions(View swView)
        {
            for (var d = swView.GetFirstDisplayDimension(); d != null; d = d.GetNext()) yield return d;
        }

        private static bool ActivateSheetOf(ModelDoc2 swDwg, Details details)
        {
            if (!ActiveDocIsDwg(swDwg) || details == null) return false;
            var drawing = (DrawingDoc)swDwg;
            return string.IsNullOrEmpty(details.SheetName) || drawing.ActivateSheet(details.SheetName);
        }

        /// <summary>
        /// Finds the item's annotation by its name on its sheet (in its view when one is named), selects it and
        /// zooms to it.
        /// </summary>
        private static bool ZoomTo(ModelDoc2 swDwg, Details details, Func<View, IEnumerable<Annotation>> annotationsOf)
        {
            if (!ActivateSheetOf(swDwg, details)) return false;
            for (View swView = ((DrawingDoc)swDwg).GetFirstView(); swView != null; swView = swView.GetNextView())
            {
                if (!string.IsNullOrEmpty(details.ViewName) && swView.Name != details.ViewName && swView.Name != details.SheetName) continue;
                var swAnn = annotationsOf(swView).FirstOrDefault(a => a.GetName() == details.ItemName);
                if (swAnn == null) continue;
                swAnn.Select(false);
                swDwg.ViewZoomToSelection();
                return true;
            }
            return false;
        }
    }
}
