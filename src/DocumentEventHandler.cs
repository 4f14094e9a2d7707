using System;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using DimIQ.Models;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace DimIQ
{
    /// <summary>
    /// Base handler for one document. It subscribes to model view destroy and repaint on
    /// construction. DetachEventHandlers undoes this and drops the document from the add-in's list.
    /// </summary>
    public class DocumentEventHandler
    {
        protected ModelDoc2 document;
        private SwAddin _swAddin;
        protected ModelViewManager mvManager;
        protected FeatureManager featManager;
        protected ISldWorks iSwApp;

        public DocumentEventHandler(ModelDoc2 modDoc, SwAddin addin)
        {
            _swAddin = addin;
            iSwApp = _swAddin.SwApp;
            document = modDoc;
            featManager = document.FeatureManager;
            mvManager = document.ModelViewManager;

            mvManager.DestroyNotify2 += new DModelViewEvent_DestroyNotify2EventHandler(OnModViewDestroy);
            mvManager.RepaintNotify += new DModelViewEvent_RepaintNotifyEventHandler(OnModViewRepaint);

        }

        public int OnFileSaveAs3(string name, int saveAsVersion, int options,
            object vPrevFileNames, object vNewFileNames)
        {

            return 0;
        }

        /// <summary>
        /// Detaching can run more than once, from here and from the document's own destroy handler.
        /// Removing delegates that are already gone and finding no list entries both do nothing.
        /// </summary>
        private int OnModViewDestroy(int destroyType)
        {
            DetachEventHandlers();

            return 0;
        }

        protected void DetachEventHandlers()
        {
            mvManager.DestroyNotify2 -= OnModViewDestroy;
            mvManager.RepaintNotify -= OnModViewRepaint;

            _swAddin.ModelDocumentEvent.RemoveAll(item => item.model == document);
        }


        private int OnModViewRepaint(int repaintType)
        {

            return 0;
        }

        public int OnShowDim()
        {
            
            return 0;
        }

        public int OnHideDim()
        {
            
            return 0;
        }

        public int OnModifyDone()
        {
            try
            {
                if (!_swAddin.ChangedDimension.HasChanged)
                {
                    return 0;
                }

                var modifiedId = _swAddin.ChangedDimension.Id;
                var oldValue = _swAddin.ChangedDimension.OldValue;
                var newValue = _swAddin.ChangedDimension.NewValue;

                // Reset comes before the parameter lookup, so a failed lookup below never leaves
                // the change pending.
                _swAddin.ChangedDimension.Reset();

                // Parameters that are not dimensions fail here and are swallowed by the catch.
                var dimension = (Dimension) document.Parameter(modifiedId);

                _swAddin.DimensionCache.AddOrReplaceDimension(document, _swAddin, dimension);
            }
            catch (Exception e)
            {
                
                // Catching any exceptions as a result of accessing parameters that don't exist as Dimensions.
                // eg dimension reference, own dimensions.

            }

            return 0;
        }

        /// <summary>
        /// Acts only when the closing document is the active one. Detailing state is cleared only
        /// when it belongs to this drawing.
        /// </summary>
        public int OnPreCloseDoc(string docTitle)
        {
            if (_swAddin.ActiveSwDocument == document)
            {
                DetachEventHandlers();
                _swAddin.ClearObjects();

                if (_swAddin.DetailingDoc is null)
                {
                    return 0;
                }
                
                if (_swAddin.DetailingDoc.DwgDoc == document)
                {
                    _swAddin.DetailingDoc.CheckArrangeDialog = null;
                    _swAddin.DetailingDoc.MeasureTool = null;
                    _swAddin.DetailingDoc.CheckingEnvironment = null;
                    _swAddin.DetailingDoc = null;
                }
            }

            return 0;
        }

    }
}
