/*
 * Handles an assembly document's destroy and new-selection events on top of the shared document
 * handler; destroying the document unsubscribes both events and then runs the base detach.
 */
using SolidWorks.Interop.sldworks;

namespace DimIQ
{
    public class AssemblyEventHandler : DocumentEventHandler
    {
        private AssemblyDoc doc;

        public AssemblyEventHandler(ModelDoc2 modDoc, SwAddin addin) : base(modDoc, addin)
        {
            // The cast fails unless the wrapped document is an assembly.
            this.doc = (AssemblyDoc) document;
        }

        public override bool AttachEventHandlers()
        {
            doc.DestroyNotify += OnDestroy;
            doc.NewSelectionNotify += OnNewSelection;
            return true;
        }

        public override void DetachEventHandlers()
        {
            doc.DestroyNotify -= OnDestroy;
            doc.NewSelectionNotify -= OnNewSelection;
            // The assembly's own events are removed before the base handler's.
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

        /// <summary>
        /// Nothing is done on selection; it returns 0.
        /// </summary>
        public int OnNewSelection()
        {
            return 0;
        }
    }
}
