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
        /// <summary>
        /// Unsubscribes this document's handlers and removes it from the add-in's
        /// ModelDocumentEvent list.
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
