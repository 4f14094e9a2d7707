/*
 * Base for per-document event handlers. The constructor stores the document and its feature and
 * view managers, then subscribes to the view manager's destroy and repaint events. Subclasses add
 * their own document events in AttachEventHandlers. The subclasses shown also call the base
 * DetachEventHandlers, which removes the view-manager handlers and tells the add-in to drop this
 * document. Destroying a model view, or closing the active document, leads to that detach.
 */
using System;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using DimIQ.Models;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace DimIQ
{
    public abstract class DocumentEventHandler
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

            // These are subscribed in the constructor, not in AttachEventHandlers, so they are
            // live as soon as the handler object exists.
            mvManager.DestroyNotify2 += new DModelViewEvent_DestroyNotify2EventHandler(OnModViewDestroy);
            mvManager.RepaintNotify += new DModelViewEvent_RepaintNotifyEventHandler(OnModViewRepaint);

        }

        public int OnFileSaveAs3(string name, int saveAsVersion, int options,
            object vPrevFileNames, object vNewFileNames)
        {

            return 0;
        }

        /// <summary>
        /// Destroying any single model view detaches the whole document, not only that view.
        /// </summary>
        private int OnModViewDestroy(int destroyType)
        {
            DetachEventHandlers();

            return 0;
        }

        /// <summary>Subscribes the handlers of this document's own events; the subclasses know which.</summary>
        public abstract bool AttachEventHandlers();

        public virtual void DetachEventHandlers()
        {
            mvManager.DestroyNotify2 -= OnModViewDestroy;
            mvManager.RepaintNotify -= OnModViewRepaint;

            _swAddin.DetachModelEventHandler(document);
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
            return 0;
        }

        /// <summary>
        /// Acts only when the closing document is the active one.
        /// </summary>
        public int OnPreCloseDoc(string docTitle)
        {
            if (_swAddin.SwApp.ActiveDoc == document)
            {
                DetachEventHandlers();
                // The handlers are detached before the add-in removes the document's view models.
                _swAddin.RemoveDocViewModels(document);
            }

            return 0;
        }

    }
}
