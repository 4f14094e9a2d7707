#define X64
using DimIQ.Models;
using DimIQ.Swx;
using Notification.Wpf;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Windows;

namespace DimIQ.SwxMethods
{
    /// <summary>
    /// Keeps each drawing's check results as one XML string in the document's third-party storage
    /// stream. A dictionary keyed by the lowercased path acts as the working copy between reads and
    /// writes.
    /// </summary>
    public static class ThirdPartyStorage
    {

        /// <summary>
        /// Reads and writes both use this stream name, so data is found only under the same name it
        /// was written with.
        /// </summary>
        public const string THIRDPARTYSTREAMNAME = "DimIQ";

        #region Methods: Manipulate XML Data

        // REMOVES DATA FROM 3RD PARTY STORAGE
        public static void RemoveXMLDataFromDictionary(ModelDoc2 swDoc, ref Dictionary<string, string> xmlDrawingData)
        {
            // GET THE DOC PATH NAME
            string pathName = swDoc.GetPathName();

            // Every method keys the dictionary by the lowercased path, so paths that differ only
            // in case share one entry.
            if (xmlDrawingData.ContainsKey(pathName.ToLower()))
            {
                xmlDrawingData.Remove(pathName.ToLower());
            }
        }

        // READS NOTE DATA FROM DICTIONARY OR 3RD PARTY STORAGE.
        public static DrawingData ReadXMLDrawingData(ModelDoc2 swDoc, ref Dictionary<string, string> xmlDrawingData)
        {
            string xmlStringData = ReadXMLDataFromDictionaryOrStorage(swDoc, ref xmlDrawingData);

            // INIT
            DrawingData drawingData = new DrawingData();

            /// IF THERE'S XML DATA - FILL THE RETURN WITH IT.
            if (xmlStringData != "")
            {
                try
                {
                    // A deserialization failure propagates to the caller. Nothing is cached as a
                    // DrawingData.
                    drawingData = XmlData.DeSerializeXMLData(xmlStringData);
                }
                catch (Exception)
                {
                    throw;
                }

            }

            // RETURN THE DRAWING DATA
            return drawingData;
        }

        // GETS DATA FROM DICTIONARY OR STORAGE:
        // - TRIES TO GET XML STRING FROM DICTIONARY. .
        // - IF NOT FOUND, IT GETS THE XML STRING FROM 3RD PARTY STORAGE, AND UPDATES THE DICTIONARY.
        private static string ReadXMLDataFromDictionaryOrStorage(ModelDoc2 swDoc, ref Dictionary<string, string> xmlDrawingData)
        {
            // INIT
            string swDrawingXmlData = "";

            // CHECK IF DOC IS NOT NULL
            if (swDoc == null) return swDrawingXmlData; 

            // GET DRAWING PATH
            string drawingPath = swDoc.GetPathName();

            // UPDATE DATA IN AND GET DATA FROM THE DICTIONARY
            try
            {
                // DOES 3RD PARTY STORAGE CONTAIN THIS DRAWING?
                bool containsKey = false;

                // - KEY'S FOUND IN DICTIONARY, RETRIEVE HIS DATA
                if (xmlDrawingData.ContainsKey(drawingPath.ToLower()))
                {
                    swDrawingXmlData = xmlDrawingData[drawingPath.ToLower()];
                }
                // - KEY NOT FOUND, ADD DOC TO DICT.
                else
                {
                    // A placeholder is added before storage is read. If that read throws, the
                    // empty string stays cached and storage is not read again for this path.
                    xmlDrawingData.Add(drawingPath.ToLower(), swDrawingXmlData);
                    // Here containsKey means the entry was just added, not that it was found.
                    // Storage is therefore read only on the first request for a path, and later
                    // calls return the cached string, even when it is empty.
                    containsKey = true;
                }

                // UPDATE DICTIONARY
                if (containsKey)
                {
                    string drawingXml = ReadXMLDataFromStorage(swDoc);
                    xmlDrawingData[drawingPath.ToLower()] = drawingXml;
                    swDrawingXmlData = drawingXml;
                }
            }
            catch (Exception)
            {
                throw;
            }

            // RETURN DATA
            return swDrawingXmlData;
        }

        // GETS XML STRING FROM THE 3RD PARY STORAGE
        private static string ReadXMLDataFromStorage(ModelDoc2 swDwg)
        {
            // INIT
            string stringLoad = "";

            try
            {
                // false means the stream is not created when absent, and null is then returned.
                // The release below still runs to balance the get.
                IStream iStream = swDwg.IGet3rdPartyStorage(THIRDPARTYSTREAMNAME, false);
                if (iStream == null)
                {
                    swDwg.IRelease3rdPartyStorage(THIRDPARTYSTREAMNAME);
                    return "";
                }

                iStream.Stat(out System.Runtime.InteropServices.ComTypes.STATSTG streamStats, 1); // 1 = no retrieve name
                byte[] bytes = new byte[streamStats.cbSize];
                int bytesToRead = 0;
                // The pointer is zero, so the count of bytes read is not reported. The whole
                // stream is taken in one read into a buffer sized from cbSize.
                iStream.Read(bytes, bytes.Length, (IntPtr)bytesToRead);
                // The encoding must match the UTF-8 used when writing in WriteXMLDataToStorage.
                stringLoad = System.Text.Encoding.UTF8.GetString(bytes);

                swDwg.IRelease3rdPartyStorage(THIRDPARTYSTREAMNAME);

                // MARSHALL CLEANUP
                System.Runtime.InteropServices.Marshal.ReleaseComObject(iStream);

                // Two passes, so that objects freed by finalizers during the first pass are
                // collected by the second.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            catch (Exception)
            {
                throw;
            }

            // RETURN
            return stringLoad;
        }

        // STORE ALL DRAWING DATA IN DICTIONARY AND SAVE AS XML
        public static void StoreDrawingData(ModelDoc2 swDwg, List<ToleranceModel> tolerances, ref Dictionary<string, string> xmlDrawingData, bool validLicense, string fitClass = "VeryCoarse")
        {
            // CHECK
            if (swDwg == null) return;

            // WRITE SHEET'S NOTE DATA TO DICTIONARY
            try
            {
                // GET THE CURRENT SHEET INDEX
                int sheetNumInit = General.GetCurrentSheetIndex(swDwg, null);
                
                // GET XMLNote FROM DICTIONARY
                DrawingData drawingDataNew = ReadXMLDrawingData(swDwg, ref xmlDrawingData);
                // The tolerance class is overwritten on every store and is then used below for the
                // dimension checks.
                drawingDataNew.TolClass = fitClass;

                // APPEND NEW PAGE DATA TO EXISTING NOTES->SHEET SECTION - INIT IF NULL
                // GET SHEET INDICIES WITH DATA AND APPEND THE CURRENT SHEET INDEX
                if (drawingDataNew.SheetIndiciesWithData == null)
                    drawingDataNew.SheetIndiciesWithData = new int[0];

                // Sheet indices stay unique and ascending. Example: {1,3} plus current sheet 2
                // gives {1,2,3}.
                var currentSheetIndiciesWithData = drawingDataNew.SheetIndiciesWithData.ToList();
                if (!currentSheetIndiciesWithData.Contains(sheetNumInit))
                    currentSheetIndiciesWithData.Add(sheetNumInit);
                drawingDataNew.SheetIndiciesWithData = currentSheetIndiciesWithData.OrderBy(n => n).ToArray();

                // ANNOTATIONS
                SheetData sheetAnnotationsInfo = SheetDataMethods.GetAnnotationsFromSheet(swDwg, sheetNumInit); // GET INFO
                if (drawingDataNew.Annotations == null) drawingDataNew.Annotations = new SheetData[0];
                List<SheetData> currentSheetAnnotationIndicies = drawingDataNew.Annotations.ToList();
                // Each category holds at most one entry per sheet. The old entry for this sheet is
                // replaced by the fresh one, and annotations are stored whatever the settings.
                SheetData currentSheetAnnotations = drawingDataNew.Annotations.FirstOrDefault(x => x.SheetIndex == sheetNumInit);
                if (currentSheetAnnotations != null) currentSheetAnnotationIndicies.Remove(currentSheetAnnotations);
                currentSheetAnnotationIndicies.Add(sheetAnnotationsInfo);
                drawingDataNew.Annotations = currentSheetAnnotationIndicies.ToArray();

                // BALLOONS
                bool reportBalloonsMissing = AppSettings.GetRegValueBool("BalloonsMissing");
                bool reportBalloonOverrides = AppSettings.GetRegValueBool("BalloonOverrides");
                bool reportBomSequence = AppSettings.GetRegValueBool("BomSequence");
                SheetBalloons sheetBalloonInfos = SheetDataMethods.GetBalloonsFromSheet(swDwg, sheetNumInit);
                SheetData bomItemsSheetData = SheetDataMethods.GetTableItemsFromSheet(swDwg, sheetNumInit, swTableAnnotationType_e.swTableAnnotation_BillOfMaterials);
                SheetData weldTableItemSheetData = SheetDataMethods.GetTableItemsFromSheet(swDwg, sheetNumInit, swTableAnnotationType_e.swTableAnnotation_WeldTable);
                SheetData weldmentCutListItemSheetData = SheetDataMethods.GetTableItemsFromSheet(swDwg, sheetNumInit, swTableAnnotationType_e.swTableAnnotation_WeldmentCutList);

                // INIT IF NULL (REPORT SETTING DISABLED)
                if (drawingDataNew.Balloons == null || !reportBalloonsMissing) drawingDataNew.Balloons = new SheetData[0];
                // A disabled setting clears the stored entries of that category for every sheet,
                // not only this one. The current sheet's fresh data is still appended below.
                if (drawingDataNew.BalloonOverrides == null || !reportBalloonOverrides) drawingDataNew.BalloonOverrides = new SheetData[0];
                if (drawingDataNew.BomItems == null || !reportBomSequence) drawingDataNew.BomItems = new SheetData[0];
                // Weld table and weldment cut list items share the BomSequence setting with BOM
                // items.
                if (drawingDataNew.WeldItems == null || !reportBomSequence) drawingDataNew.WeldItems = new SheetData[0];
                if (drawingDataNew.WeldmentItems == null || !reportBomSequence) drawingDataNew.WeldmentItems = new SheetData[0];

                // OTHERWISE, APPEND THE NEW DATA...
                List<SheetData> dataBalloons = drawingDataNew.Balloons.ToList();
                List<SheetData> dataBalloonOverrides = drawingDataNew.BalloonOverrides.ToList();
                List<SheetData> dataBomItems = drawingDataNew.BomItems.ToList();
                List<SheetData> dataWeldItems = drawingDataNew.WeldItems.ToList();
                List<SheetData> dataWeldmentCutListItems = drawingDataNew.WeldmentItems.ToList();

                // REMOVE ANY OLD DATA SHEET'S DATA POINTERS
                SheetData currentSheetBalloons = drawingDataNew.Balloons.FirstOrDefault(x => x.SheetIndex == sheetNumInit);
                SheetData currentSheetBalloonOverrides = drawingDataNew.BalloonOverrides.FirstOrDefault(x => x.SheetIndex == sheetNumInit);
                SheetData currentSheetBomItems = drawingDataNew.BomItems.FirstOrDefault(x => x.SheetIndex == sheetNumInit);
                SheetData currentSheetWeldItems = drawingDataNew.WeldItems.FirstOrDefault(x => x.SheetIndex == sheetNumInit);
                SheetData currentSheetWeldmentCutListItems = drawingDataNew.WeldmentItems.FirstOrDefault(x => x.SheetIndex == sheetNumInit);

                // REMOVE ANY PREVIOUS DATA?
                if (currentSheetBalloons != null) dataBalloons.Remove(currentSheetBalloons);
                if (currentSheetBalloonOverrides != null) dataBalloonOverrides.Remove(currentSheetBalloonOverrides);
                if (currentSheetBomItems != null) dataBomItems.Remove(currentSheetBomItems);
                if (currentSheetWeldItems != null) dataWeldItems.Remove(currentSheetWeldItems);
                if (currentSheetWeldmentCutListItems != null) dataWeldmentCutListItems.Remove(currentSheetWeldmentCutListItems);

                // ADD CURRENT NOTE'S LINE DATA POINTERS
                dataBalloons.Add(sheetBalloonInfos.Balloons);
                dataBalloonOverrides.Add(sheetBalloonInfos.BalloonOverrides);
                dataBomItems.Add(bomItemsSheetData);
                dataWeldItems.Add(weldTableItemSheetData);
                dataWeldmentCutListItems?.Add(weldmentCutListItemSheetData);

                // CONVERT TO ARRAYS FOR XMLNote DATA MODEL STORAGE
                drawingDataNew.Balloons = dataBalloons.ToArray();
                drawingDataNew.BalloonOverrides = dataBalloonOverrides.ToArray();
                drawingDataNew.BomItems = dataBomItems.ToArray();
                drawingDataNew.WeldItems = dataWeldItems.ToArray();
                drawingDataNew.WeldmentItems = dataWeldmentCutListItems.ToArray();

                // DATUMS
                bool reportDatumTargetsDangling = AppSettings.GetRegValueBool("DatumTargetsDangling");
                bool reportDatumsOrphaned = AppSettings.GetRegValueBool("DatumsOrphaned");
                bool reportDatumTargetsOrphaned = AppSettings.GetRegValueBool("DatumTargetsOrphaned");
                bool reportDatumSequence = AppSettings.GetRegValueBool("DatumSequence");
                SheetDatums sheetDatumInfo = SheetDataMethods.GetDatumsFromSheet(swDwg, sheetNumInit);
                SheetDatumTargets sheetDatumTargetInfo = SheetDataMethods.GetDatumTargetsFromSheet(swDwg, sheetNumInit);

                // INIT IF NULL (REPORT SETTING DISABLED)
                if (drawingDataNew.Datums == null || !reportDatumSequence && !reportDatumsOrphaned) drawingDataNew.Datums = new SheetData[0];
                // The Datums line above clears only when both DatumSequence and DatumsOrphaned are
                // off, since && binds tighter than ||.
                if (drawingDataNew.DatumTargets == null || !reportDatumTargetsOrphaned) drawingDataNew.DatumTargets = new SheetData[0];
                if (drawingDataNew.DanglingDatumTargets == null || !reportDatumTargetsDangling) drawingDataNew.DanglingDatumTargets = new SheetData[0];

                // DATUM FEATURES, DATUM FEATURE TARGETS, AND DATUM POINT TARGETS
                List<SheetData> datumsData = drawingDataNew.Datums.ToList();
                List<SheetData> datumTargetsData = drawingDataNew.DatumTargets.ToList();
                List<SheetData> danglingDatumTargetsData = drawingDataNew.DanglingDatumTargets.ToList();

                // - REMOVE ANY OLD DATA SHEET'S DATA INSTANCES
                SheetData currentSheetDatums = drawingDataNew.Datums.FirstOrDefault(x => x.SheetIndex == sheetNumInit);
                SheetData currentSheetDatumTargets = drawingDataNew.DatumTargets.FirstOrDefault(x => x.SheetIndex == sheetNumInit);
                SheetData currentSheetDanglingDatumTargets = drawingDataNew.DanglingDatumTargets.FirstOrDefault(x => x.SheetIndex == sheetNumInit);

                // REMOVE ANY PREVIOUS DATA?
                if (currentSheetDatums != null) datumsData.Remove(currentSheetDatums);
                if (currentSheetDatumTargets != null) datumTargetsData.Remove(currentSheetDatumTargets);
                if (currentSheetDanglingDatumTargets != null) danglingDatumTargetsData.Remove(currentSheetDanglingDatumTargets);

                // - ADD CURRENT NOTE'S LINE DATA INSTANCES
                datumsData.Add(sheetDatumInfo.Datums);
                drawingDataNew.Datums = datumsData.ToArray();
                datumTargetsData.Add(sheetDatumTargetInfo.DatumTargets);
                drawingDataNew.DatumTargets = datumTargetsData.ToArray();
                danglingDatumTargetsData.Add(sheetDatumTargetInfo.DanglingDatumTargets);
                drawingDataNew.DanglingDatumTargets = danglingDatumTargetsData.ToArray();

                // DATUM FEATURE REFERENCES
                bool reportDatumsMissingRef = AppSettings.GetRegValueBool("DatumsMissingRef");
                SheetData datumFeatureReferences = SheetDataMethods.GetReferencedDatumsFromSheet(swDwg, sheetNumInit); // GET INFO

                // INIT IF NULL (REPORT SETTING DISABLED)
                if (drawingDataNew.RefDatums == null || !reportDatumsMissingRef) drawingDataNew.RefDatums = new SheetData[0];
                List<SheetData> refDatumsData = drawingDataNew.RefDatums.ToList();

                // - REMOVE ANY OLD DATA SHEET'S DATA INSTANCES
                SheetData currentSheetRefDatums = drawingDataNew.RefDatums.FirstOrDefault(x => x.SheetIndex == sheetNumInit);
                if (currentSheetRefDatums != null) refDatumsData.Remove(currentSheetRefDatums);

                // - ADD CURRENT NOTE'S LINE DATA INSTANCES
                refDatumsData.Add(datumFeatureReferences);
                drawingDataNew.RefDatums = refDatumsData.ToArray();

                // VIEWS
                bool reportHiddenViews = AppSettings.GetRegValueBool("HiddenViews");
                bool reportViewsMismatchScale = AppSettings.GetRegValueBool("ViewsMismatchScale");
                bool reportViewSequence = AppSettings.GetRegValueBool("ViewSequence");
                SheetViews sheetViewInfos = SheetDataMethods.GetSheetViews(swDwg, sheetNumInit);

                // INIT IF NULL (REPORT SETTING DISABLED)
                if (drawingDataNew.HiddenViews == null || !reportHiddenViews) drawingDataNew.HiddenViews = new SheetViewData[0];
                if (drawingDataNew.MismatchScaleViews == null || !reportViewsMismatchScale) drawingDataNew.MismatchScaleViews = new SheetViewData[0];
                if (drawingDataNew.LabelledViews == null || !reportViewSequence) drawingDataNew.LabelledViews = new SheetViewData[0];

                // VIEWS
                List<SheetViewData> viewsHidden = drawingDataNew.HiddenViews.ToList();
                List<SheetViewData> viewsMismatchScale = drawingDataNew.MismatchScaleViews.ToList();
                List<SheetViewData> viewsLabelled = drawingDataNew.LabelledViews.ToList();

                // - REMOVE ANY OLD DATA SHEET'S DATA INSTANCES
                SheetViewData currentSheetHiddenViews = drawingDataNew.HiddenViews.FirstOrDefault(x => x.SheetIndex == sheetNumInit);
                SheetViewData currentSheetMismatchScaleViews = drawingDataNew.MismatchScaleViews.FirstOrDefault(x => x.SheetIndex == sheetNumInit);
                SheetViewData currentSheetLabelledViews = drawingDataNew.LabelledViews.FirstOrDefault(x => x.SheetIndex == sheetNumInit);

                // REMOVE ANY PREVIOUS DATA?
                if (viewsHidden != null) viewsHidden.Remove(currentSheetHiddenViews);
                if (viewsMismatchScale != null) viewsMismatchScale.Remove(currentSheetMismatchScaleViews);
                if (viewsLabelled != null) viewsLabelled.Remove(currentSheetLabelledViews);

                // - ADD CURRENT NOTE'S DATA INSTANCES
                viewsHidden.Add(sheetViewInfos.HiddenViews);
                viewsMismatchScale.Add(sheetViewInfos.MismatchScaleViews);
                viewsLabelled.Add(sheetViewInfos.LabelledViews);
                drawingDataNew.HiddenViews = viewsHidden.ToArray();
                drawingDataNew.MismatchScaleViews = viewsMismatchScale.ToArray();
                drawingDataNew.LabelledViews = viewsLabelled.ToArray();

                // DIMENSIONS
                bool reportDanglingDimensions = AppSettings.GetRegValueBool("DanglingDims");
                bool reportDimOverrides = AppSettings.GetRegValueBool("DimOverrides");
                bool reportHiddenDims = AppSettings.GetRegValueBool("HiddenDims");
                bool reportTols = AppSettings.GetRegValueBool("Tolerance");
                // The tolerance class passed here is the fitClass assigned at the start of this
                // method.
                SheetDims tSheetDimInfos = SheetDataMethods.GetDimsFromSheet(swDwg, sheetNumInit, tolerances, drawingDataNew.TolClass, validLicense);
                SheetData xmlHiddenDims = SheetDataMethods.GetHiddenDimensionsFromSheet(swDwg, sheetNumInit);

                // INIT IF NULL (REPORT SETTING DISABLED)
                if (drawingDataNew.DanglingDims == null || !reportDanglingDimensions) drawingDataNew.DanglingDims = new SheetData[0];
                if (drawingDataNew.DimOverrides == null || !reportDimOverrides) drawingDataNew.DimOverrides = new SheetData[0];
                if (drawingDataNew.HiddenDims == null || !reportHiddenDims) drawingDataNew.HiddenDims = new SheetData[0];
                if (drawingDataNew.TolThresholdDims == null || !reportTols) drawingDataNew.TolThresholdDims = new SheetData[0];

                // CONTINUE
                List<SheetData> dimsDanglingData = drawingDataNew.DanglingDims.ToList();
                List<SheetData> dimsOverridenData = drawingDataNew.DimOverrides.ToList();
                List<SheetData> dimsHiddenData = drawingDataNew.HiddenDims.ToList();
                List<SheetData> dimsOOTData = drawingDataNew.TolThresholdDims.ToList();

                // - REMOVE ANY OLD DATA SHEET'S DATA INSTANCES
                SheetData currentSheetDanglingDims = drawingDataNew.DanglingDims.FirstOrDefault(x => x.SheetIndex == sheetNumInit);
                SheetData currentSheetDimOverrides = drawingDataNew.DimOverrides.FirstOrDefault(x => x.SheetIndex == sheetNumInit);
                SheetData currentSheetHiddenDims = drawingDataNew.HiddenDims.FirstOrDefault(x => x.SheetIndex == sheetNumInit);
                SheetData currentSheetOOTDims = drawingDataNew.TolThresholdDims.FirstOrDefault(x => x.SheetIndex == sheetNumInit);

                // - REMOVE ANY PREVIOUS DATA?
                if (dimsDanglingData != null) dimsDanglingData.Remove(currentSheetDanglingDims);
                if (dimsOverridenData != null) dimsOverridenData.Remove(currentSheetDimOverrides);
                if (dimsHiddenData != null) dimsHiddenData.Remove(currentSheetHiddenDims);
                if (dimsOOTData != null) dimsOOTData.Remove(currentSheetOOTDims);

                // - ADD CURRENT NOTE'S LINE DATA INSTANCES 
                dimsDanglingData.Add(tSheetDimInfos.DanglingDims);
                dimsOverridenData.Add(tSheetDimInfos.OverrideDims);
                dimsHiddenData.Add(xmlHiddenDims);
                dimsOOTData.Add(tSheetDimInfos.TolThresholdDims);
                drawingDataNew.DanglingDims = dimsDanglingData.ToArray();
                drawingDataNew.DimOverrides = dimsOverridenData.ToArray();
                drawingDataNew.HiddenDims = dimsHiddenData.ToArray();
                drawingDataNew.TolThresholdDims = dimsOOTData.ToArray();

                // BUILD A XMLNote STRING FROM THE PAGE NOTES TO WRITE TO DICTIONARY AND/OR STORAGE
                // - MAKE SURE THE SHEET HASNT CHANGED SINCE THE READ. READING ONLY HAPPENS WITH MOUSEUP / CLICKS.
                // - THINK THERE ARE SOME TIMING ISSUES WITH GETTING SHEET NUM / INVALID INDICIES / NO CURRENT VIEW
                //   WERE GETTING SOME INVALID SHEET INDCIES BC OF THE TIMING... SO JUST CHECK
                int sheetNumFinal = General.GetCurrentSheetIndex(swDwg, null);
                // If the active sheet changed while data was being gathered, everything collected
                // is dropped. Neither the dictionary nor the storage changes, so the sheet is only
                // stored again on a later call.
                if (sheetNumInit != sheetNumFinal) return;
                string drawingXml = XmlData.SerializeXMLDrawingData(drawingDataNew);
                // Only the dictionary is updated here. The drawing's stream changes only when
                // WriteXMLDataToStorage runs.
                WriteDataToDictionary(swDwg, drawingXml, ref xmlDrawingData);
            }
            catch (Exception ex)
            {
                // THIS HAPPENS WHEN THERE'S NOTHING SELECTED
                if (AppSettings.GetRegValueBool("DebugMode"))
                {
                    // The stack trace goes into a message box that is handed to the toast as its
                    // action. Exceptions are otherwise swallowed, and nothing is shown unless
                    // DebugMode is set.
                    Action action = () => {
                        MessageBox.Show($"Additional information on this error: {Environment.NewLine}{Environment.NewLine}{ex.StackTrace}", "Error Details", MessageBoxButton.OK, MessageBoxImage.Error);
                    };
                    HelperMethods.ShowToast("Dim IQ Error", $"{ex.Message}{Environment.NewLine}{ex.InnerException?.Message}", NotificationType.Error, action);
                }
            }

        }

        // WRITES NOTE DATA TO DICTIONARY
        public static void WriteDataToDictionary(ModelDoc2 swDwg, string xmlDrawingDataString, ref Dictionary<string, string> drawingData)
        {
            // CHECK IF NOT NULL
            if (swDwg == null) return;

            // DOES THE 3RD STORAGE CONTAIN THIS KEY?
            if (!drawingData.ContainsKey(swDwg.GetPathName().ToLower()))
            {
                // The key format must match the lowercased path used by every reader.
                drawingData.Add(swDwg.GetPathName().ToLower(), xmlDrawingDataString);
            }
            else
            {
                drawingData[swDwg.GetPathName().ToLower()] = xmlDrawingDataString;
            }
        }

        // WRITES NOTE DATA TO 3RD PARTY STORAGE
        public static void WriteXMLDataToStorage(ISldWorks swApp, ModelDoc2 swDwg, Dictionary<string, string> xmlDrawingData)
        {
            // QUICK RETURN CHECK: IS THE ACTIVE DOC IN SW THIS DRAWING DOC?
            ModelDoc2 activeDoc = null;
            try
            {
                // A COM failure reading ActiveDoc is treated the same as no open document.
                activeDoc = swApp.ActiveDoc;
            }
            catch (Exception)
            {
            }
            
            // QUICK RETURN CHECK
            // - IF ACTIVE DOC IS NULL, NOTHING IS OPEN: XML STORAGE VALUE CANNOT BE SET.
            // - IF THE DOC IN SW ISNT THE SAME, THIS ISNT THE DOC YOURE TRYING TO WRITE, BUT THE THREAD DIDNT CLOSE BEFORE CHANGING DOCS.
            if (activeDoc == null || activeDoc.GetPathName().ToLower() != swDwg.GetPathName().ToLower()) return;

            // With no dictionary entry this stays empty and zero bytes are written.
            string streamString = "";
            try
            {
                // -----------------------------------------------------------------
                // - GET XML STRING BASED ON DRAWING'S SHEET NAME
                if (xmlDrawingData.ContainsKey(swDwg.GetPathName().ToLower()))
                {
                    // Joining a single element returns it unchanged, so no separator is added.
                    streamString = string.Join(";", new string[]
                    {
                            xmlDrawingData[swDwg.GetPathName().ToLower()],
                    });
                }

                // -----------------------------------------------------------------
                // - GET IStream, CONVERT STRING TO BYTE ARRAY, WRITE BYTE[] TO DOC'S STREAM
                System.Runtime.InteropServices.ComTypes.IStream iStream = swDwg.IGet3rdPartyStorage(THIRDPARTYSTREAMNAME, true);
                // true means the stream is created when the drawing has none.
                if (iStream == null)
                {
                    swDwg.IRelease3rdPartyStorage(THIRDPARTYSTREAMNAME);
                    return;
                }

                byte[] bytes = null;
                // UTF-8 must match the decoding in ReadXMLDataFromStorage.
                bytes = System.Text.UTF8Encoding.UTF8.GetBytes(streamString);
                // A zero pointer means the count of written bytes is not reported.
                IntPtr pCbWritten = IntPtr.Zero;
                iStream.Write(bytes, bytes.Length, pCbWritten);

                // -----------------------------------------------------------------
                // - RELEASE AND CLEAN UP. KILL COM OBJECT.
                swDwg.IRelease3rdPartyStorage(THIRDPARTYSTREAMNAME);

                // -----------------------------------------------------------------
                // - MARSHALL CLEANUP
                System.Runtime.InteropServices.Marshal.ReleaseComObject(iStream);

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

        #endregion Methods: Manipulate XML Data

        #region Methods: Update Distance Report Data For Move Sheet, Renamed Sheet, etc.

        /// <summary>
        /// UPDATE 3RD PARTY STORAGE ON RENAMED SHEET.
        /// </summary>
        /// <param name="swDwg"></param>
        /// <param name="prevSheetOrder"></param>
        /// <param name="newSheetOrder"></param>
        /// <param name="_xmlDrawingData"></param>
        public static void UpdateRenamedSheet(ModelDoc2 swDwg, List<string> prevSheetOrder, List<string> newSheetOrder, ref Dictionary<string, string> _xmlDrawingData)
        {
            try
            {
                // GET THE STORED SHEET DATA (MAYBE NULL)...
                DrawingData xmlDrawingData = ThirdPartyStorage.ReadXMLDrawingData(swDwg, ref _xmlDrawingData);
                // ReadXMLDrawingData builds a new DrawingData when nothing is stored, so the
                // passes below can run over empty data.
                if (xmlDrawingData == null) return;

                // GET INDEX OF FIRST ROW THAT'S DIFFERENT...
                int firstIndexOfSheet = prevSheetOrder
                    .Select((value, index) => new { value, index })
                    .FirstOrDefault(x => newSheetOrder[x.index] != x.value)?.index ?? -1;

                // GET THE NEW SHEET NAME BASED ON THE FIRST INDEX VALUE
                string oldSheetName = prevSheetOrder[firstIndexOfSheet];
                // The lists are compared position by position, so only the first differing name is
                // renamed, and newSheetOrder must be at least as long as prevSheetOrder. Example:
                // [Sheet1,Sheet2] to [Sheet1,Front] renames Sheet2 to Front. Identical lists give
                // -1 and the index lookups throw.
                string newSheetName = newSheetOrder[firstIndexOfSheet];

                // GENERIC FUNCTION TO PROCESS SHEET DATA
                ProcessSheetData(xmlDrawingData, (array, i, sheetData, ignoredItem) =>
                {
                    // IDetails items carry their own SheetName. ISheetData items are renamed
                    // through their Details list.
                    if (ignoredItem != null) // CHECK ignoredItems FIRST
                    {
                        if (ignoredItem.SheetName == oldSheetName)
                        {
                            ignoredItem.SheetName = newSheetName;
                        }
                    }
                    else // PROCESS details IF ignoredItems IS NULL
                    {
                        if (sheetData.Details != null)
                        {
                            foreach (var item in sheetData.Details)
                            {
                                if (item.SheetName == oldSheetName)
                                {
                                    item.SheetName = newSheetName;
                                }
                            }
                        }
                    }
                });

                // REWRITE DATA TO DICT. SINCE THIS IS MODIFIED OUTSIDE THE USUAL WAY
                string drawingXml = XmlData.SerializeXMLDrawingData(xmlDrawingData);
                // Only the dictionary is rewritten. The drawing's stream keeps the old names until
                // WriteXMLDataToStorage runs.
                ThirdPartyStorage.WriteDataToDictionary(swDwg, drawingXml, ref _xmlDrawingData);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// SWAPS THE NUMBERING ON THE INFORMATION THAT KNOWS THE SHEET INDEX.
        /// </summary>
        /// <param name="swDwg"></param>
        /// <param name="prevSheetOrder"></param>
        /// <param name="newSheetOrder"></param>
        /// <param name="_xmlDrawingData"></param>
        /// <exception cref="Exception"></exception>
        public static void SwapStoredSheetIndicies(ModelDoc2 swDwg, List<string> prevSheetOrder, List<string> newSheetOrder, ref Dictionary<string, string> _xmlDrawingData )
        {
            try
            {
                // GET THE STORED SHEET DATA (MAYBE NULL)...
                DrawingData xmlDrawingData = ThirdPartyStorage.ReadXMLDrawingData(swDwg, ref _xmlDrawingData);
                if (xmlDrawingData == null) return;

                // GET THE INDEX OF THE FIRST ROW THAT'S DIFFERENT...
                int firstIndexOfNewSheetOrder = prevSheetOrder
                        .Select((value, index) => new { value, index })
                        .FirstOrDefault(x => newSheetOrder[x.index] != x.value)?.index ?? -1;

                // GET THE LAST INDEX OF THE SHEET ORDER THAT WAS CHANGED...
                int lastIndexOfNewSheetOrder = prevSheetOrder
                    .Select((value, index) => new { value, index })
                    .Where(x => newSheetOrder[x.index] != x.value)
                    .Select(x => x.index)
                    .DefaultIfEmpty(-1)
                    .Max();

                // FIRST AND LAST SHEET INDICES START AT 1...
                ++firstIndexOfNewSheetOrder;
                // List positions are 0-based, but stored SheetIndex values are 1-based. Both
                // bounds are moved to the stored numbering here, and the name lookups below
                // subtract or add 1 back.
                ++lastIndexOfNewSheetOrder;

                // THE SHEET NAME... A sheet moved down leaves the first changed position for the
                // last one; a sheet moved up goes from the last changed position to the first.
                bool movedDown = prevSheetOrder[firstIndexOfNewSheetOrder - 1] == newSheetOrder[lastIndexOfNewSheetOrder - 1];
                string movedSheetName = movedDown ? prevSheetOrder[firstIndexOfNewSheetOrder - 1] : newSheetOrder[firstIndexOfNewSheetOrder - 1];
                // Its stored entries are found by its 1-based position in the previous order.
                int prevIndexOfMovedSheet = prevSheetOrder.IndexOf(movedSheetName) + 1;

                /// -------------------------------------------------------------------------
                /// THE REFERENCED DATA: BALLOONS, VIEWS, DIMENSIONS, doesnt matter
                /// IT'S HARD CODED UNFORTUNATELY. EACH SheetItem OBJECT CONTAINS A
                /// PUBLIC INT NAMED SheetIndex...

                // GENERIC FUNCTION TO PROCESS SHEET DATA
                ProcessSheetData(xmlDrawingData, (array, i, sheetData, ignoredItems) =>
                {
                    // Ignored items have no sheet index.
                    if (sheetData == null) return;
                    // Worked example, moving the last sheet to the front: prev [A,B,C], new
                    // [C,A,B] gives first 1, last 3 and moved sheet C at old index 3. C's entries
                    // go 3 to 99, A's go 1 to 2, B's go 2 to 3, and the next pass sets 99 to 1.
                    // Moving A down to the end instead, B's and C's entries go down by one and A's
                    // end at 3. Sheets outside the changed range keep their index.
                    if (sheetData.SheetIndex == prevIndexOfMovedSheet)
                    {
                        // SET TO 99 SO...
                        sheetData.SheetIndex = 99;
                    }
                    else if (sheetData.SheetIndex >= firstIndexOfNewSheetOrder && sheetData.SheetIndex <= lastIndexOfNewSheetOrder)
                    {
                        // THE SHEETS BETWEEN THE TWO NUMBERS IN THE CHANGED ARRAY LIST... NEED TO MOVE BY ONE
                        if (movedDown) --sheetData.SheetIndex;
                        else ++sheetData.SheetIndex;
                    }
                });

                // GENERIC FUNCTION TO PROCESS SHEET DATA
                ProcessSheetData(xmlDrawingData, (array, i, sheetData, ignoredItems) =>
                {
                    // 99 marks the moved sheet's entries so the range shift in the first pass
                    // skips them. Only this second pass gives them their new index, after every
                    // other entry has been shifted.
                    if (sheetData?.SheetIndex == 99)
                    {
                        // UPDATE THE MOVED SHEET ONCE
                        // ...THE SHEET INDEX BEING MOVED TO....
                        sheetData.SheetIndex = movedDown ? lastIndexOfNewSheetOrder : firstIndexOfNewSheetOrder;
                    }
                });

                // REWRITE DATA TO DICT. SINCE THIS IS MODIFIED OUTSIDE THE USUAL WAY
                string drawingXml = XmlData.SerializeXMLDrawingData(xmlDrawingData);
                ThirdPartyStorage.WriteDataToDictionary(swDwg, drawingXml, ref _xmlDrawingData);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// DELETED A SHEET? NEED TO UPDATE SAVED DATA.
        /// </summary>
        /// <param name="swDwg"></param>
        /// <param name="prevSheetOrder"></param>
        /// <param name="newSheetOrder"></param>
        public static void ShiftStoredSheetIndiciesOnRemoveSheet(ModelDoc2 swDwg, List<string> prevSheetOrder, List<string> newSheetOrder, ref Dictionary<string, string> _xmlDrawingData)
        {
            // GET THE STORED SHEET DATA (MAYBE NULL)...
            DrawingData xmlDrawingData = ThirdPartyStorage.ReadXMLDrawingData(swDwg, ref _xmlDrawingData);
            if (xmlDrawingData == null) return;

            // FIND THE SHEET NAMES THAT ARENT IN THE SAME AS THE CURRENT SHEET ORDER
            var removedSheetName = prevSheetOrder.Where(x => !newSheetOrder.Contains(x));
            // Exactly one removed name is expected. With one name the join returns that name
            // unchanged; with several, the joined string is not in prevSheetOrder, IndexOf gives
            // -1 and removedSheetIndex becomes 0.
            var strRemovedSheetName = string.Join(" ", removedSheetName.ToList());

            // TAKE THE SHEET NAME AND FIND THE INDEX IT USED TO BE AT.
            int removedSheetIndex = prevSheetOrder.IndexOf(strRemovedSheetName) + 1;

            // GENERIC FUNCTION TO PROCESS SHEET DATA
            ProcessSheetData(xmlDrawingData, (array, i, sheetData, ignoredItems) =>
            {
                // The slot is set to null, not removed, so the array keeps its length. Example:
                // prev [A,B,C], new [A,C] removes B at index 2, nulls its entries and moves C's
                // entries from 3 to 2. Ignored items have no sheet index.
                if (sheetData == null) return;
                if (sheetData.SheetIndex == removedSheetIndex)
                {
                    // IF THIS IS THE ONE THAT WAS DELETED... DELETE THE DATA CORRESPONDING TO THIS SHEET
                    array.SetValue(null, i);
                }
                else if (sheetData.SheetIndex > removedSheetIndex)
                {
                    // EVERY DATA VALUE AFTER THE ONE THAT WAS DELETED, INDEX VALUE MINUS ONE
                    sheetData.SheetIndex--;
                }
            });

            // REWRITE DATA TO DICT. SINCE THIS IS MODIFIED OUTSIDE THE USUAL WAY
            string drawingXml = XmlData.SerializeXMLDrawingData(xmlDrawingData);
            ThirdPartyStorage.WriteDataToDictionary(swDwg, drawingXml, ref _xmlDrawingData);
        }

        // -------------------- THIS LOOPS THROUGH ALL OF THE TYPES USED IN THE DRAWINGDATA XML, SO THAT I DONT HAVE TO HARD CODE EVERYTNING
        /// <summary>
        /// Generic method to process all members in the DrawingData class that are arrays of SheetData or IDetails.
        /// </summary>
        /// <param name="data">The DrawingData instance to process.</param>
        /// <param name="updateAction">The action to perform on each SheetData or IDetails item.</param>
        public static void ProcessSheetData(DrawingData data, Action<Array, int, ISheetData, IDetails> updateAction)
        {
            // Reflection walks every public field and property of DrawingData. A new member that
            // is an array of ISheetData or IDetails items is therefore renamed, shifted or removed
            // with the rest, without changes here.
            if (data == null)
                return;

            // Use reflection to get all public instance members of the DrawingData class
            foreach (var member in typeof(DrawingData).GetMembers(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
            {
                Array array = null;

                // Get the value of the member if it's a field or property
                if (member is System.Reflection.FieldInfo fieldInfo)
                {
                    // The array is the member's own instance, so SetValue calls made by the action
                    // change DrawingData directly.
                    array = fieldInfo.GetValue(data) as Array;
                }
                else if (member is System.Reflection.PropertyInfo propertyInfo && propertyInfo.CanRead)
                {
                    array = propertyInfo.GetValue(data) as Array;
                }

                if (array != null)
                {
                    // Get the element type of the array
                    var elementType = array.GetType().GetElementType();

                    // Ensure the element type is either SheetData or IDetails
                    if (elementType != null && (typeof(ISheetData).IsAssignableFrom(elementType) || typeof(IDetails).IsAssignableFrom(elementType)))
                    {
                        // Iterate over all elements in the array
                        for (int i = 0; i < array.Length; i++)
                        {
                            // An element that implements both interfaces is passed only as
                            // ISheetData. Null elements and elements of neither type are skipped.
                            var sheetData = array.GetValue(i) as ISheetData;
                            var ignoredItem = array.GetValue(i) as IDetails;

                            // Perform the update action based on the actual type in the array
                            if (sheetData != null)
                            {
                                updateAction(array, i, sheetData, null);
                            }
                            else if (ignoredItem != null)
                            {
                                updateAction(array, i, null, ignoredItem);
                            }
                        }
                    }
                }
            }
        }

        #endregion Methods: Update Distance Report Data For Move Sheet, Renamed Sheet, etc.
    }

}
