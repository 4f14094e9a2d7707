/*
 * Keeps each drawing's check results as an XML string in a caller-owned dictionary keyed by
 * General.GetDocumentKey, and moves that string into and out of the drawing's SolidWorks
 * third-party storage stream. Reads check the dictionary first and fill it from the stream on the
 * first request for a key. StoreDrawingData rebuilds the current sheet's record in every section
 * and writes the serialized result back to the dictionary only. WriteXMLDataToStorage later copies
 * the dictionary entry into the stream. The rename, reorder and remove-sheet handlers load the
 * data, visit every sheet-record array through ProcessSheetData, and write the result back to the
 * dictionary.
 */
using DimIQ.Models;
using DimIQ.Swx;
using Notification.Wpf;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace DimIQ.SwxMethods
{
    public static class ThirdPartyStorage
    {
        /// <summary>
        /// The same name is passed to IGet3rdPartyStorage and IRelease3rdPartyStorage by both the
        /// reader and the writer. Data saved under one name is found only by reading with that same
        /// name.
        /// </summary>
        public const string THIRDPARTYSTREAMNAME = "DimIQ";

        /// <summary>
        /// Removes the XML drawing data matching the current drawing filepath from the dictionary
        /// </summary>
        /// <param name="swDoc"></param>
        /// <param name="xmlDrawingData"></param>
        public static void RemoveXMLDataFromDictionary(ModelDoc2 swDoc, ref Dictionary<string, string> xmlDrawingData)
        {
            // Dropping the key makes the next ReadXMLDataFromDictionaryOrStorage call miss the
            // cache and read the drawing's stream again.
            string filepath = General.GetDocumentKey(swDoc);
            if (xmlDrawingData.ContainsKey(filepath)) xmlDrawingData.Remove(filepath);
        }

        /// <summary>
        /// Returns a new DrawingData when the loaded string is empty, and otherwise the
        /// deserialized object. Exceptions from loading or deserializing pass to the caller
        /// unchanged, because the catch blocks only rethrow.
        /// </summary>
        public static DrawingData ReadXMLDrawingData(ModelDoc2 swDoc, ref Dictionary<string, string> xmlDrawingData)
        {
            string drawingDataString = "";

            try
            {
                drawingDataString = ReadXMLDataFromDictionaryOrStorage(swDoc, ref xmlDrawingData);
            }
            catch (Exception)
            {
                throw;
            }

            DrawingData drawingData = new DrawingData();
            // An empty string comes from a null document, a missing stream, or an empty cached
            // entry. Deserialization is skipped in that case, so callers still get an object to
            // fill.
            if (drawingDataString != "")
            {
                try
                {
                    drawingData = XmlData.DeSerializeXMLData(drawingDataString);
                }
                catch (Exception)
                {
                    throw;
                }
            }

            return drawingData;
        }

        /// <summary>
        /// A null document returns an empty string and leaves the dictionary untouched. Otherwise
        /// the stream is read only when the key is not yet cached.
        /// </summary>
        private static string ReadXMLDataFromDictionaryOrStorage(ModelDoc2 swDoc, ref Dictionary<string, string> xmlDrawingData)
        {
            string xmlDrawingDataString = "";

            if (swDoc == null) return xmlDrawingDataString;
            string path = General.GetDocumentKey(swDoc);
            try
            {
                bool notCached = false;
                if (xmlDrawingData.ContainsKey(path)) // Base drawing filepath to find annotation data
                {
                    xmlDrawingDataString = xmlDrawingData[path];
                }
                else // Add path to local dictionary
                {
                    // The key is added with an empty value before storage is read. If
                    // ReadXMLDataFromStorage throws, that empty entry stays, and later calls
                    // return it without retrying storage.
                    xmlDrawingData.Add(path, xmlDrawingDataString);
                    notCached = true;
                }

                if (notCached) // Read from asssembly drawing in SolidWorks to populate local dictionary
                {
                    // This read happens once per key. Later calls return the cached string even if
                    // the stream has changed, until RemoveXMLDataFromDictionary drops the key.
                    string storedXmlData = ReadXMLDataFromStorage(swDoc);
                    xmlDrawingData[path] = storedXmlData;
                    xmlDrawingDataString = storedXmlData;
                }
            }
            catch (Exception)
            {
                throw;
            }

            return xmlDrawingDataString;
        }

        /// <summary>
        /// Opens the stream with create set to false, so a drawing without the stream yields null
        /// rather than a new, empty stream.
        /// </summary>
        private static string ReadXMLDataFromStorage(ModelDoc2 swDwg) // Returns the string held in ThirdParty storage in drawing
        {
            string xmlDrawingDataString = "";
            try
            {
                IStream iStr = swDwg.IGet3rdPartyStorage(THIRDPARTYSTREAMNAME, false);

                // A null stream means nothing has been stored. The release still runs to balance
                // the Get call, and the result is an empty string.
                if (iStr == null)
                {
                    swDwg.IRelease3rdPartyStorage(THIRDPARTYSTREAMNAME);
                    return "";
                }

                // Flag value 1 skips returning the stream name. cbSize gives the stream length in
                // bytes, which sizes the read buffer.
                iStr.Stat(out System.Runtime.InteropServices.ComTypes.STATSTG iStreamStats, 1); // STATFLAG_NONAME
                byte[] iByte = new byte[iStreamStats.cbSize];
                // A zero pointer means the count of bytes actually read is not reported back, so
                // the whole buffer is decoded as read.
                IntPtr iRecordsByte = new IntPtr(0);
                iStr.Read(iByte, iByte.Length, iRecordsByte);

                // Decoded as UTF-8, the same encoding WriteXMLDataToStorage uses when it writes
                // the string.
                xmlDrawingDataString = System.Text.Encoding.UTF8.GetString(iByte);
                // The storage is released through the document first, then the .NET wrapper for
                // the stream is released.
                swDwg.IRelease3rdPartyStorage(THIRDPARTYSTREAMNAME);
                Marshal.ReleaseComObject(iStr);
                // The second collect-and-finalize pass collects objects whose finalizers ran
                // during the first pass.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            catch (Exception)
            {
                throw;
            }
            return xmlDrawingDataString;
        }

        /// <summary>
        /// Collects the data of the current sheet and stores the drawing data in the local dictionary
        /// </summary>
        /// <param name="swDwg"></param>
        /// <param name="tolerances"></param>
        /// <param name="xmlDrawingData"></param>
        /// <param name="validLicense"></param>
        /// <param name="fitClass"></param>
        public static void StoreDrawingData(ModelDoc2 swDwg, List<ToleranceModel> tolerances, ref Dictionary<string, string> xmlDrawingData, bool validLicense, string fitClass = "VeryCoarse")
        {
            // A null drawing returns at once. Every failure inside the try is swallowed by the
            // catch at the end.
            if (swDwg == null) return;
            try
            {
                // The active sheet index is taken once here and used for every lookup below. It is
                // compared with a fresh read at the end so that data from one sheet is never
                // stored under another.
                int sheetNumInit = General.GetCurrentSheetIndex(swDwg, null, "");
                // Loads through the dictionary cache. A drawing with nothing stored yields a new
                // DrawingData whose arrays are filled below.
                DrawingData drawingData = ReadXMLDrawingData(swDwg, ref xmlDrawingData); // Read xml sheet data of the drawing to update
                // fitClass is saved on the data and read back as TolClass when dimensions are
                // collected.
                drawingData.TolClass = fitClass;

                // Null arrays become empty ones so that the ToList and FirstOrDefault calls below
                // can run on every section.
                if (drawingData.SheetIndiciesWithData == null) drawingData.SheetIndiciesWithData = new int[0];
                // Update the list of sheet numbers with data
                var _sheetIndiciesWithData = drawingData.SheetIndiciesWithData.ToList();
                // The list stays free of duplicates and is sorted below. For example, [1,3] while
                // storing sheet 2 becomes [1,2,3].
                if (!_sheetIndiciesWithData.Contains(sheetNumInit))
                    _sheetIndiciesWithData.Add(sheetNumInit);

                // Sort list and update drawingdata
                drawingData.SheetIndiciesWithData = _sheetIndiciesWithData.OrderBy(n => n).ToArray();

                // Annotations are collected on every call, with no setting controlling them.
                SheetData annotationData = SheetDataMethods.GetAnnotationsFromSheet(swDwg, sheetNumInit); // Fetch all notes and added annotations on current sheet
                // Make sure xml array is not null
                if (drawingData.Annotations == null) drawingData.Annotations = new SheetData[0];
                // Update, add or remove the annotation record for the current sheet
                var _annotations = drawingData.Annotations.ToList();
                // The lookup runs on the array and the removal on its list copy, so the matched
                // object itself is taken out. The new record is then appended, so the current
                // sheet moves to the end. For example, [s1,s2,s3] while storing s2 becomes
                // [s1,s3,s2].
                var _annotation = drawingData.Annotations.FirstOrDefault(x => x.SheetIndex == sheetNumInit);
                if (_annotation != null)
                    _annotations.Remove(_annotation);
                _annotations.Add(annotationData);
                drawingData.Annotations = _annotations.ToArray();

                // Get user settings for the sections to read
                bool checkBalloonsMissing = AppSettings.GetRegValueBool("BalloonsMissing");
                // Each registry flag decides whether stored records for its section are kept
                // across sheets.
                bool checkBalloonOverrides = AppSettings.GetRegValueBool("BalloonOverrides");
                bool checkBOMItems = AppSettings.GetRegValueBool("BomSequence");

                // Fetch all balloons data on sheet and emplace into xml array
                SheetBalloons balloonItems = SheetDataMethods.GetBalloonsFromSheet(swDwg, sheetNumInit);
                // All three table types are always fetched, whatever the flags say.
                SheetData BOMItems = SheetDataMethods.GetTableItemsFromSheet(swDwg, sheetNumInit, swTableAnnotationType_e.swTableAnnotation_BillOfMaterials);
                SheetData weldItems = SheetDataMethods.GetTableItemsFromSheet(swDwg, sheetNumInit, swTableAnnotationType_e.swTableAnnotation_WeldTable);
                SheetData weldmentItems = SheetDataMethods.GetTableItemsFromSheet(swDwg, sheetNumInit, swTableAnnotationType_e.swTableAnnotation_WeldmentCutList);

                // When a check is off, the whole array is emptied for every sheet, yet the current
                // sheet's new record is still added below. For example, with BalloonsMissing off
                // and records for sheets 1 and 2, storing sheet 2 leaves only sheet 2's new
                // record.
                if (drawingData.Balloons == null || !checkBalloonsMissing) drawingData.Balloons = new SheetData[0];
                if (drawingData.BalloonOverrides == null || !checkBalloonOverrides) drawingData.BalloonOverrides = new SheetData[0];
                if (drawingData.BomItems == null || !checkBOMItems) drawingData.BomItems = new SheetData[0];
                // Weld tables and weldment cut lists use the BomSequence flag, not a flag of their
                // own.
                if (drawingData.WeldItems == null || !checkBOMItems) drawingData.WeldItems = new SheetData[0];
                if (drawingData.WeldmentItems == null || !checkBOMItems) drawingData.WeldmentItems = new SheetData[0];

                // Update, add or remove the balloon data for the current sheet
                var _balloons = drawingData.Balloons.ToList();
                var _balloonOverrides = drawingData.BalloonOverrides.ToList();
                var _BOMItems = drawingData.BomItems.ToList();
                var _weldItems = drawingData.WeldItems.ToList();
                var _weldmentItems = drawingData.WeldmentItems.ToList();

                // The current sheet's existing record in each section is located here. At most one
                // per section is removed, even if more than one record has the same index.
                var _balloon = drawingData.Balloons.FirstOrDefault(x => x.SheetIndex == sheetNumInit);
                var _balloonOverride = drawingData.BalloonOverrides.FirstOrDefault(x => x.SheetIndex == sheetNumInit);
                var _BOMitem = drawingData.BomItems.FirstOrDefault(x => x.SheetIndex == sheetNumInit);
                var _weldItem = drawingData.WeldItems.FirstOrDefault(x => x.SheetIndex == sheetNumInit);
                var _weldmentItem = drawingData.WeldmentItems.FirstOrDefault(x => x.SheetIndex == sheetNumInit);

                if (_balloon != null)
                    _balloons.Remove(_balloon);
                if (_balloonOverride != null)
                    _balloonOverrides.Remove(_balloonOverride);
                if (_BOMitem != null)
                    _BOMItems.Remove(_BOMitem);
                if (_weldItem != null)
                    _weldItems.Remove(_weldItem);
                if (_weldmentItem != null)
                    _weldmentItems.Remove(_weldmentItem);

                // The single balloon fetch supplies two sections: missing balloons and balloon
                // overrides.
                _balloons.Add(balloonItems.Balloons);
                _balloonOverrides.Add(balloonItems.BalloonOverrides);
                _BOMItems.Add(BOMItems);
                _weldItems.Add(weldItems);
                _weldmentItems.Add(weldmentItems);

                drawingData.Balloons = _balloons.ToArray();
                drawingData.BalloonOverrides = _balloonOverrides.ToArray();
                drawingData.BomItems = _BOMItems.ToArray();
                drawingData.WeldItems = _weldItems.ToArray();
                drawingData.WeldmentItems = _weldmentItems.ToArray();

                // Get user settings for the sections to read
                bool checkDanglingDatumTargets = AppSettings.GetRegValueBool("DatumTargetsDangling");
                // The datum check follows the same pattern as the balloon sections above: clear
                // the array when a check is off, replace this sheet's record, then append.
                bool checkDatumsOrphaned = AppSettings.GetRegValueBool("DatumsOrphaned");
                bool checkDatumTargetsOrphaned = AppSettings.GetRegValueBool("DatumTargetsOrphaned");
                bool checkDatumSequence = AppSettings.GetRegValueBool("DatumSequence");

                SheetDatums datums = SheetDataMethods.GetDatumsFromSheet(swDwg, sheetNumInit);
                SheetDatumTargets datumTargets = SheetDataMethods.GetDatumTargetsFromSheet(swDwg, sheetNumInit);

                // Datums are kept across sheets when either the sequence check or the orphaned
                // check is on, and are cleared only when both are off.
                if (drawingData.Datums == null || (!checkDatumSequence && !checkDatumsOrphaned)) drawingData.Datums = new SheetData[0];
                if (drawingData.DatumTargets == null || !checkDatumTargetsOrphaned) drawingData.DatumTargets = new SheetData[0];
                if (drawingData.DanglingDatumTargets == null || !checkDanglingDatumTargets) drawingData.DanglingDatumTargets = new SheetData[0];

                var _datums = drawingData.Datums.ToList();
                var _datumTargets = drawingData.DatumTargets.ToList();
                var _danglingDatumTargets = drawingData.DanglingDatumTargets.ToList();

                var _datum = drawingData.Datums.FirstOrDefault(x => x.SheetIndex == sheetNumInit);
                var _datumTarget = drawingData.DatumTargets.FirstOrDefault(x => x.SheetIndex == sheetNumInit);
                var _danglingDatumTarget = drawingData.DanglingDatumTargets.FirstOrDefault(x => x.SheetIndex == sheetNumInit);

                if (_datum != null) _datums.Remove(_datum);
                if (_datumTarget != null) _datumTargets.Remove(_datumTarget);
                if (_danglingDatumTarget != null) _danglingDatumTargets.Remove(_danglingDatumTarget);

                // Both datum-target sections come from the single GetDatumTargetsFromSheet result
                // fetched above.
                _datums.Add(datums.Datums);
                drawingData.Datums = _datums.ToArray();
                _datumTargets.Add(datumTargets.DatumTargets);
                drawingData.DatumTargets = _datumTargets.ToArray();
                _danglingDatumTargets.Add(datumTargets.DanglingDatumTargets);
                drawingData.DanglingDatumTargets = _danglingDatumTargets.ToArray();

                // Get user settings for the sections to read
                bool checkDatumsMissingRef = AppSettings.GetRegValueBool("DatumsMissingRef");

                // Referenced datums are gated by DatumsMissingRef and are handled the same way as
                // the sections above.
                SheetData refDatums = SheetDataMethods.GetReferencedDatumsFromSheet(swDwg, sheetNumInit);

                if (drawingData.RefDatums == null || !checkDatumsMissingRef) drawingData.RefDatums = new SheetData[0];

                var _refDatums = drawingData.RefDatums.ToList();
                var _refDatum = drawingData.RefDatums.FirstOrDefault(x => x.SheetIndex == sheetNumInit);

                if (_refDatum != null) _refDatums.Remove(_refDatum);

                _refDatums.Add(refDatums);
                drawingData.RefDatums = _refDatums.ToArray();

                // Get user settings for the sections to read
                bool checkHiddenViews = AppSettings.GetRegValueBool("HiddenViews");
                // The four view sections are handled the same way, each gated by its own flag.
                bool checkViewsScale = AppSettings.GetRegValueBool("ViewsMismatchScale");
                bool checkViewSequence = AppSettings.GetRegValueBool("ViewSequence");
                bool checkViewProjections = AppSettings.GetRegValueBool("ViewProjections");

                SheetViews viewData = SheetDataMethods.GetSheetViews(swDwg, sheetNumInit);
                // Invalid projections come from a separate ProjectionAngle call, not from the
                // GetSheetViews result.
                SheetViewData invalidProjection = ProjectionAngle.GetInvalidProjectionViews(swDwg, sheetNumInit);

                if (drawingData.HiddenViews == null || !checkHiddenViews) drawingData.HiddenViews = new SheetViewData[0];
                if (drawingData.MismatchScaleViews == null || !checkViewsScale) drawingData.MismatchScaleViews = new SheetViewData[0];
                if (drawingData.LabelledViews == null || !checkViewSequence) drawingData.LabelledViews = new SheetViewData[0];
                if (drawingData.InvalidViewProjections == null || !checkViewProjections) drawingData.InvalidViewProjections = new SheetViewData[0];

                var _hiddenViews = drawingData.HiddenViews.ToList();
                var _mismatchScaleViews = drawingData.MismatchScaleViews.ToList();
                var _labelledViews = drawingData.LabelledViews.ToList();
                var _invalidProjectionViews = drawingData.InvalidViewProjections.ToList();

                var _hiddenView = drawingData.HiddenViews.FirstOrDefault(x => x.SheetIndex == sheetNumInit);
                var _mismatchScaleView = drawingData.MismatchScaleViews.FirstOrDefault(x => x.SheetIndex == sheetNumInit);
                var _labelledView = drawingData.LabelledViews.FirstOrDefault(x => x.SheetIndex == sheetNumInit);
                var _invalidProjectionView = drawingData.InvalidViewProjections.FirstOrDefault(x => x.SheetIndex == sheetNumInit);

                if (_hiddenView != null)
                    _hiddenViews.Remove(_hiddenView);
                if (_mismatchScaleView != null)
                    _mismatchScaleViews.Remove(_mismatchScaleView);
                if (_labelledView != null)
                    _labelledViews.Remove(_labelledView);
                if (_invalidProjectionView != null)
                    _invalidProjectionViews.Remove(_invalidProjectionView);

                _hiddenViews.Add(viewData.HiddenViews);
                _mismatchScaleViews.Add(viewData.MismatchScaleViews);
                _labelledViews.Add(viewData.LabelledViews);
                _invalidProjectionViews.Add(invalidProjection);

                drawingData.HiddenViews = _hiddenViews.ToArray();
                drawingData.MismatchScaleViews = _mismatchScaleViews.ToArray();
                drawingData.LabelledViews = _labelledViews.ToArray();
                drawingData.InvalidViewProjections = _invalidProjectionViews.ToArray();

                // Get user settings for the sections to read
                bool checkDanglingDims = AppSettings.GetRegValueBool("DanglingDims");
                // The dimension sections are handled the same way as the sections above.
                // TolThresholdDims is gated by the Tolerance flag.
                bool checkDimsOverride = AppSettings.GetRegValueBool("DimOverrides");
                bool checkDimsHidden = AppSettings.GetRegValueBool("HiddenDims");
                bool checkTols = AppSettings.GetRegValueBool("Tolerance");

                // Dimension results depend on the tolerance list, the fit class stored at the top
                // of this method, and the license flag.
                SheetDims dims = SheetDataMethods.GetDimsFromSheet(swDwg, sheetNumInit, tolerances, drawingData.TolClass, validLicense);
                // Hidden dimensions come from their own call, while the other three dimension
                // sections come from the dims result.
                SheetData hiddenDims = SheetDataMethods.GetHiddenDimensionsFromSheet(swDwg, sheetNumInit);

                if (drawingData.DanglingDims == null || !checkDanglingDims) drawingData.DanglingDims = new SheetData[0];
                if (drawingData.DimOverrides == null || !checkDimsOverride) drawingData.DimOverrides = new SheetData[0];
                if (drawingData.HiddenDims == null || !checkDimsHidden) drawingData.HiddenDims = new SheetData[0];
                if (drawingData.TolThresholdDims == null || !checkTols) drawingData.TolThresholdDims = new SheetData[0];

                var _danglingDims = drawingData.DanglingDims.ToList();
                var _overrideDims = drawingData.DimOverrides.ToList();
                var _hiddenDims = drawingData.HiddenDims.ToList();
                var _tolThresholdDims = drawingData.TolThresholdDims.ToList();

                var _danglingDim = drawingData.DanglingDims.FirstOrDefault(x => x.SheetIndex == sheetNumInit);
                var _overrideDim = drawingData.DimOverrides.FirstOrDefault(x => x.SheetIndex == sheetNumInit);
                var _hiddenDim = drawingData.HiddenDims.FirstOrDefault(x => x.SheetIndex == sheetNumInit);
                var _tolThresholdDim = drawingData.TolThresholdDims.FirstOrDefault(x => x.SheetIndex == sheetNumInit);

                if (_danglingDim != null)
                    _danglingDims.Remove(_danglingDim);
                if (_overrideDim != null)
                    _overrideDims.Remove(_overrideDim);
                if (_hiddenDim != null)
                    _hiddenDims.Remove(_hiddenDim);
                if (_tolThresholdDim != null)
                    _tolThresholdDims.Remove(_tolThresholdDim);

                _danglingDims.Add(dims.DanglingDims);
                _overrideDims.Add(dims.OverrideDims);
                _hiddenDims.Add(hiddenDims);
                _tolThresholdDims.Add(dims.TolThresholdDims);

                drawingData.DanglingDims = _danglingDims.ToArray();
                drawingData.DimOverrides = _overrideDims.ToArray();
                drawingData.HiddenDims = _hiddenDims.ToArray();
                drawingData.TolThresholdDims = _tolThresholdDims.ToArray();

                int sheetNum = General.GetCurrentSheetIndex(swDwg, null, "");
                // If the user switched sheets while the data was being gathered, everything
                // collected here is dropped. The dictionary keeps its previous string in that
                // case.
                if (sheetNumInit != sheetNum) return; // Check that the user hasn't changed the active sheet since the function started

                string drawingDataString = XmlData.SerializeXMLDrawingData(drawingData); // Convert data to xml string to store
                // Only the dictionary is updated here. The drawing's stream changes only when
                // WriteXMLDataToStorage runs.
                WriteDataToDictionary(swDwg, drawingDataString, ref xmlDrawingData);
            }
            catch (Exception e)
            {
                // Callers are never told of a failure. Only with DebugMode on is a toast shown,
                // and clicking it opens a message box with the stack trace.
                if (AppSettings.GetRegValueBool("DebugMode"))
                {
                    System.Action onClick = () =>
                    {
                        System.Windows.MessageBox.Show("Additional information on this error: " + Environment.NewLine + Environment.NewLine + e.StackTrace, "Error Details", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    };
                    // The null-conditional yields an empty second line when there is no inner
                    // exception.
                    HelperMethods.ShowToast("Dim IQ Error", e.Message + Environment.NewLine + e.InnerException?.Message, NotificationType.Error, onClick);
                }
            }
        }

        /// <summary>
        /// Update xmlString for the current sheet of the drawing in the local dictionary
        /// </summary>
        /// <param name="swDwg"></param>
        /// <param name="xmlDrawingDataString"></param>
        /// <param name="xmlDrawingData"></param>
        public static void WriteDataToDictionary(ModelDoc2 swDwg, string xmlDrawingDataString, ref Dictionary<string, string> xmlDrawingData)
        {
            // Adds or overwrites the entry for this drawing. The string replaces the whole
            // drawing's data, not just one sheet.
            if (swDwg == null) return;
            if (!xmlDrawingData.ContainsKey(General.GetDocumentKey(swDwg)))
                xmlDrawingData.Add(General.GetDocumentKey(swDwg), xmlDrawingDataString);
            else
                xmlDrawingData[General.GetDocumentKey(swDwg)] = xmlDrawingDataString;
        }

        /// <summary>
        /// Stores RecordData string from local dictionary, containing all sheets, to third party storage within the drawing template
        /// </summary>
        /// <param name="swApp"></param>
        /// <param name="swDwg"></param>
        /// <param name="xmlDrawingData"></param>
        public static void WriteXMLDataToStorage(ISldWorks swApp, ModelDoc2 swDwg, Dictionary<string, string> xmlDrawingData)
        {
            // Writes only when swDwg is the active document. Any other drawing is skipped without
            // notice.
            ModelDoc2 swActiveDoc = null;
            try
            {
                // A failure while reading ActiveDoc is ignored and handled the same as having no
                // active document.
                swActiveDoc = swApp.ActiveDoc;
            }
            catch (Exception)
            {
            }

            if (swActiveDoc == null) return;
            // Documents are compared by their keys, not by object identity.
            if (General.GetDocumentKey(swActiveDoc) != General.GetDocumentKey(swDwg)) return;
            string xmlDrawingDataString = "";
            try
            {
                // With no cached entry for this drawing, the empty string is written, which is
                // zero bytes.
                if (xmlDrawingData.ContainsKey(General.GetDocumentKey(swDwg)))
                {
                    xmlDrawingDataString = xmlDrawingData[General.GetDocumentKey(swDwg)];
                }

                // Passing true opens the stream for writing, creating it if needed.
                IStream iStr = swDwg.IGet3rdPartyStorage(THIRDPARTYSTREAMNAME, true);

                if (iStr == null)
                {
                    swDwg.IRelease3rdPartyStorage(THIRDPARTYSTREAMNAME);
                    return;
                }

                // A zero pointer means the count of bytes written is not reported back.
                IntPtr iRecordsByte = IntPtr.Zero;
                byte[] iByte = System.Text.Encoding.UTF8.GetBytes(xmlDrawingDataString);
                iStr.Write(iByte, iByte.Length, iRecordsByte);
                // Release order and the collect-and-finalize passes match those in
                // ReadXMLDataFromStorage.
                swDwg.IRelease3rdPartyStorage(THIRDPARTYSTREAMNAME);
                Marshal.ReleaseComObject(iStr);
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Both lists are expected to have the same length, with exactly one name changed. Only
        /// sheet names inside stored records are rewritten; sheet indices stay as they are.
        /// </summary>
        public static void UpdateRenamedSheet(ModelDoc2 swDwg, List<string> prevSheetOrder, List<string> newSheetOrder, ref Dictionary<string, string> xmlDrawingData) //Renaming sheets only
        {
            try
            {
                DrawingData drawingData = ReadXMLDrawingData(swDwg, ref xmlDrawingData); // Read xml sheet data of the drawing to update
                // The data is reloaded through the cache, so any earlier StoreDrawingData results
                // are included.
                if (drawingData == null) return;

                // Determine which sheet was renamed
                int indexOfRenamedSheet = prevSheetOrder.Select((value, index) => new { value, index })
                                               .FirstOrDefault(x => newSheetOrder[x.index] != x.value)?.index ?? -1;
                // The index is the first position where the two orders differ. For example, prev
                // [A,B,C] and new [A,X,C] give 1, so B becomes X. If no name differs, the index is
                // -1, this lookup throws, and the rethrow passes the error to the caller.
                string oldSheetName = prevSheetOrder[indexOfRenamedSheet];
                string newSheetName = newSheetOrder[indexOfRenamedSheet];

                // Ignored items carry their own SheetName and are renamed directly. Sheet records
                // have their Details entries renamed instead, and a record with null Details is
                // left as is.
                void updateDetail(Array array, int i, ISheetData sheetData, IDetails item)
                {
                    if (item != null)
                    {
                        if (item.SheetName == oldSheetName)
                            item.SheetName = newSheetName;
                    }
                    else if (sheetData.Details != null)
                    {
                        foreach (var view in sheetData.Details)
                        {
                            if (view.SheetName == oldSheetName)
                                view.SheetName = newSheetName;
                        }
                    }
                }

                // Every sheet-record array in DrawingData is visited, so every section is renamed
                // in one pass.
                ProcessSheetData(drawingData, updateDetail);

                // The updated string goes to the dictionary only, the same way StoreDrawingData
                // writes it.
                string drawingDataString = XmlData.SerializeXMLDrawingData(drawingData); // Convert data to xml string to store
                WriteDataToDictionary(swDwg, drawingDataString, ref xmlDrawingData);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Gives each sheet's stored records the position that sheet has in the new order.
        /// SheetIndex values are one-based, while list positions are zero-based. Example: prev
        /// [A,B,C] and new [C,A,B] send C's records 3→1, A's 1→2 and B's 2→3. Ignored items and
        /// inspection balloons are passed over.
        /// </summary>
        public static void SwapStoredSheetIndicies(ModelDoc2 swDwg, List<string> prevSheetOrder, List<string> newSheetOrder, ref Dictionary<string, string> xmlDrawingData)
        {
            try
            {
                DrawingData drawingData = ReadXMLDrawingData(swDwg, ref xmlDrawingData); // Read xml sheet data of the drawing to update
                if (drawingData == null) return;

                void updateDetail(Array array, int i, ISheetData sheetData, IDetails item)
                {
                    // A sheet name missing from the new order gives IndexOf -1, so the record's
                    // index becomes 0. Records keep their positions in each array.
                    // SheetIndiciesWithData is an int array, so ProcessSheetData never visits it,
                    // and its values stay as they were.
                    if (sheetData != null) sheetData.SheetIndex = newSheetOrder.IndexOf(prevSheetOrder[sheetData.SheetIndex - 1]) + 1;
                }
                ProcessSheetData(drawingData, updateDetail);

                string drawingDataString = XmlData.SerializeXMLDrawingData(drawingData); // Convert data to xml string to store
                WriteDataToDictionary(swDwg, drawingDataString, ref xmlDrawingData);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// There is no try block here, so exceptions reach the caller directly.
        /// </summary>
        public static void ShiftStoredSheetIndiciesOnRemoveSheet(ModelDoc2 swDwg, List<string> prevSheetOrder, List<string> newSheetOrder, ref Dictionary<string, string> xmlDrawingData)
        {
            DrawingData drawingData = ReadXMLDrawingData(swDwg, ref xmlDrawingData); // Read xml sheet data of the drawing to update
            if (drawingData == null) return;

            // Determine which sheet was deleted
            var removedSheets = prevSheetOrder.Where(x => !newSheetOrder.Contains(x));
            // With one removed sheet this is its name. For example, prev [A,C,B] and new [A,B]
            // give C at index 2, so sheet 2's records are dropped and sheet 3 becomes 2. If two
            // sheets were removed, the joined name is not found in prev, so the index becomes 0,
            // nothing is dropped, and every stored index is reduced by one.
            string removedSheetName = string.Join(" ", removedSheets.ToList()); // Assuming only one sheet is ever removed
            int removedSheetIndex = prevSheetOrder.IndexOf(removedSheetName) + 1;

            void removeDataForSheet(Array array, int i, ISheetData sheetData, IDetails item)
            {
                // Nulling the slot drops this sheet's record but keeps the array length;
                // ProcessSheetData skips such null slots on later passes. Ignored items and
                // inspection balloons are passed over.
                if (sheetData == null) return;
                if (sheetData.SheetIndex == removedSheetIndex) array.SetValue(null, i);
                else if (sheetData.SheetIndex > removedSheetIndex) sheetData.SheetIndex--;
            }
            // Null slots stay in the arrays after this pass and are written out by the serializer
            // as it handles them.
            ProcessSheetData(drawingData, removeDataForSheet);

            string drawingDataString = XmlData.SerializeXMLDrawingData(drawingData); // Convert data to xml string to store
            WriteDataToDictionary(swDwg, drawingDataString, ref xmlDrawingData);
        }

        /// <summary>
        /// Uses reflection over the public instance fields and readable properties of DrawingData,
        /// so a new section of the right element type is picked up without further code. Sheet
        /// records arrive with item set to null. Ignored items arrive with sheetData set to null.
        /// The array and position are passed in so that an action can replace a slot.
        /// </summary>
        public static void ProcessSheetData(DrawingData data, Action<Array, int, ISheetData, IDetails> updateAction)
        {
            if (data == null) return;
            // GetMembers also returns methods and other members. The FieldInfo and PropertyInfo
            // checks below keep only data members.
            var members = typeof(DrawingData).GetMembers(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

            foreach (var member in members)
            {
                object prop = null;
                if (member is System.Reflection.FieldInfo f)
                    prop = f.GetValue(data);
                else if (member is System.Reflection.PropertyInfo p && p.CanRead)
                    prop = p.GetValue(data, null);

                if (prop == null) continue;

                // Only array members are walked. Lists or single objects holding sheet data are
                // not visited.
                if (prop is Array arr)
                {
                    var elementType = arr.GetType().GetElementType();
                    // Arrays are selected by their declared element type, and each slot is then
                    // tested on its own.
                    if (elementType == null) continue;
                    // Check for ISheetData or IDetails elements
                    if (typeof(ISheetData).IsAssignableFrom(elementType) || typeof(IDetails).IsAssignableFrom(elementType))
                    {
                        for (int i = 0; i < arr.Length; i++)
                        {
                            // Null slots match neither test and are skipped. An element that
                            // implements both interfaces is passed only as ISheetData.
                            if (arr.GetValue(i) is ISheetData sheetData)
                                updateAction(arr, i, sheetData, null);
                            else if (arr.GetValue(i) is IDetails ignoredItem)
                                updateAction(arr, i, null, ignoredItem);
                        }
                    }
                }
            }
        }
    }
}
