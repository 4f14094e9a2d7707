/*
 * Tracks drawing events for the add-in. A new selection records the selected inspection balloons.
 * When the selection clears, their updated offsets are written into the drawing's XML data, which
 * is held in a dictionary and saved into document storage on SaveToStorage. Deleting a selection
 * marks numbered balloons as deleted, and a file save runs a check with notification. Destroying
 * the drawing waits for sheet work to finish before it removes the drawing's data and detaches.
 */
using System.Collections.Generic;
using DimIQ.Swx;
using DimIQ.SwxMethods;
using SolidWorks.Interop.sldworks;

namespace DimIQ
{
    public class DrawingEventHandler : DocumentEventHandler
    {
        private DrawingDoc doc;
        private ModelDoc2 _swDwg;
        private Dictionary<string, string> _xmlDrawingData;
        private SwAddin _swAddin;
        private bool _suppressNotifyOnSave;
        private List<InspectionBalloons.InspBalloonInfo> _selectedInspBalloons;
        /// <summary>
        /// Set while OnClearSelection does its work so that a clear-selection event raised by that
        /// work is ignored; it is public, so other code can set it as well.
        /// </summary>
        public bool SuppressClearSelectionEvent;

        public DrawingEventHandler(ModelDoc2 modDoc, SwAddin addin, Dictionary<string, string> xmlDrawingData) : base(modDoc, addin)
        {
            this.doc = (DrawingDoc) document;
            _swAddin = addin;
            _swDwg = document;
            _xmlDrawingData = xmlDrawingData;
        }

        public override bool AttachEventHandlers()
        {
            doc.ClearSelectionNotify += OnClearSelection;
            doc.DeleteSelectionPreNotify += OnDeleteSelection;
            doc.NewSelectionNotify += OnNewSelection;
            doc.SaveToStorageNotify += OnSaveToStorage;
            doc.DestroyNotify2 += OnDestroy;
            doc.FileSaveNotify += OnSaveDrawing;
            return true;
        }

        public override void DetachEventHandlers()
        {
            doc.ClearSelectionNotify -= OnClearSelection;
            doc.DeleteSelectionPreNotify -= OnDeleteSelection;
            doc.NewSelectionNotify -= OnNewSelection;
            doc.SaveToStorageNotify -= OnSaveToStorage;
            doc.DestroyNotify2 -= OnDestroy;
            doc.FileSaveNotify -= OnSaveDrawing;
            base.DetachEventHandlers();
        }

        private int OnClearSelection()
        {
            if (SuppressClearSelectionEvent)
            {
                return 0;
            }

            // ReadingSheetData keeps OnDestroy waiting until the finally block below clears it.
            _swAddin.ReadingSheetData = true;

            try
            {
                var drawingData = ThirdPartyStorage.ReadXMLDrawingData(_swDwg, ref _xmlDrawingData);

                SuppressClearSelectionEvent = true;

                // The data is serialized and written back only when StoreUpdatedBalloonOffsets
                // reports a change.
                if (InspectionBalloons.StoreUpdatedBalloonOffsets(_swAddin, _swDwg, _selectedInspBalloons, ref drawingData))
                {
                    var xmlData = XmlData.SerializeXMLDrawingData(drawingData);
                    ThirdPartyStorage.WriteDataToDictionary(_swDwg, xmlData, ref _xmlDrawingData);
                }
            }
            finally
            {
                // Reset even when reading or storing fails, or OnDestroy would wait for ever.
                SuppressClearSelectionEvent = false;
                // Dropping the recorded list means the next clear acts only on balloons picked by
                // a later new selection.
                _selectedInspBalloons = null;
                _swAddin.ReadingSheetData = false;
            }

            return 0;
        }

        private int OnDeleteSelection()
        {
            foreach (var balloonInfo in InspectionBalloons.GetSelectedInspBalloonInfo(_swDwg))
            {
                // Only balloons with a positive number are marked as deleted; the rest are left as
                // they are.
                if (balloonInfo.Number > 0)
                {
                    InspectionBalloons.SetInspBalloonDeleted(_swAddin, _swDwg, balloonInfo.Number);
                }
            }

            return 0;
        }

        private int OnSaveToStorage()
        {
            ThirdPartyStorage.WriteXMLDataToStorage(iSwApp, _swDwg, _xmlDrawingData);

            return 0;
        }

        /// <summary>
        /// Sets DocClosing, then pumps messages until sheet reads and sheet-order checks finish.
        /// Only after that are the XML data, the task-pane view model and the handlers removed.
        /// </summary>
        private int OnDestroy(int DestroyType)
        {
            _swAddin.DocClosing = true;

            do
            {
                // DoEvents lets queued work run on this thread while it waits, including the
                // clear-selection handler that resets ReadingSheetData.
                System.Windows.Forms.Application.DoEvents();
            } while (_swAddin.ReadingSheetData || _swAddin.CheckingSheetOrder);

            ThirdPartyStorage.RemoveXMLDataFromDictionary(_swDwg, ref _xmlDrawingData);
            // OnPreCloseDoc detaches and removes view models only while this drawing is the active
            // document; DetachEventHandlers then runs whatever the outcome.
            OnPreCloseDoc(_swDwg.GetTitle());
            DetachEventHandlers();

            return 0;
        }

        public int OnNewSelection()
        {
            _selectedInspBalloons = InspectionBalloons.GetSelectedInspBalloonInfo(_swDwg);

            return 0;
        }

        public int OnSaveDrawing(string fileName)
        {
            if (!_suppressNotifyOnSave)
            {
                // The check receives the add-in's XML data, its auto-check limit from the cloud
                // settings and the license's purchase flag.
                CheckMethods.CheckAndNotify(_swDwg, _swAddin._xmlDrawingData, _swAddin.AppSettingsFromCloud.autoCheckLimit,
                    _swAddin.DimIqLicenseInfo.ActivePurch, _swAddin);
            }

            return 0;
        }
    }
}
