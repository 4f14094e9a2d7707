/*
 * Wraps one model view for the add-in and keeps the application, the add-in, the view and the
 * owning document handler; its destroy and repaint callbacks do nothing and return 0.
 */
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace DimIQ
{
    public class DocView
    {
        private ISldWorks iSwApp;
        private SwAddin userAddin;
        private ModelView mView;
        private DocumentEventHandler parent;

        public DocView(SwAddin addin, IModelView mv, DocumentEventHandler doc ) 
        {
            this.userAddin = addin;
            this.mView = (ModelView) mv;
            this.iSwApp = userAddin.SwApp;
            parent = doc;
            
        }

        public int OnDestroy(int destroyType)
        {
           
                return 0;
           
        }

        public int OnRepaint(int repaintType)
        {
          
            return 0;
        }
    }
}
