/*
 * Handles a part document's events for the add-in. It subscribes to the part's destroy and
 * new-selection events, and on destroy it detaches them together with the base handlers; new
 * selections are ignored.
 */
using SolidWorks.Interop.sldworks;

namespace DimIQ
{
    public class PartEventHandler : DocumentEventHandler
    {
        private PartDoc doc;

        public PartEventHandler(ModelDoc2 modDoc, SwAddin addin) : base(modDoc, addin)
        {
            this.doc = (PartDoc) document;
        }
        public override bool AttachEventHandlers()
        {
            // These are the same two handlers that DetachEventHandlers removes, so attach and
            // detach stay paired.
            doc.DestroyNotify += OnDestroy;
            doc.NewSelectionNotify += OnNewSelection;
            return true;
        }

        public override void DetachEventHandlers()
        {
            doc.DestroyNotify -= OnDestroy;
            doc.NewSelectionNotify -= OnNewSelection;
            base.DetachEventHandlers();
        }

        /// <summary>
        /// Unsubscribes this document's handlers and removes it from the add-in's document table.
        /// </summary>
        public int OnDestroy()
        {
            DetachEventHandlers();

            return 0;
        }

        public int OnNewSelection()
        {
            return 0;
        }

    }
}
