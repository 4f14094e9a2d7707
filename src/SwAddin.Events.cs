using System.Collections.Generic;
using SolidWorks.Interop.sldworks;

namespace DimIQ
{
    public partial class SwAddin
    {
        /// <summary>Severity of each check by its registry name (SpellCheck_LVL and so on); the settings dialog renews it.</summary>
        public Dictionary<string, CriticalityLevel_e> SeverityLevels = AppSettings.GetAllSeverityLevelSettings();

        /// <summary>Whether the save check records its counts in the drawing's custom properties.</summary>
        public bool StoreCheckResults => AppSettings.GetRegValueBool(AppSettings.STORE_CHECK_RESULTS);

        /// <summary>The task pane view model of the active drawing, or null when it has none.</summary>
        public TaskPaneViewModel GetTaskPaneViewModel()
        {
            var swDwg = (ModelDoc2)iSwApp.ActiveDoc;
            if (swDwg == null) return null;
            docViewModels.TryGetValue(SwxMethods.General.GetDocumentKey(swDwg), out var docViewModel);
            return docViewModel;
        }

        private bool AttachSwEvents()
        {
            SwEventPtr.ActiveDocChangeNotify += OnDocChange;
            SwEventPtr.DocumentLoadNotify2 += OnDocLoad;
            SwEventPtr.FileOpenPreNotify += FileOpenPreNotify;
            SwEventPtr.FileOpenPostNotify += FileOpenPostNotify;
            SwEventPtr.FileNewNotify2 += OnFileNew;
            SwEventPtr.ActiveModelDocChangeNotify += OnModelChange;
            SwEventPtr.OnIdleNotify += SwIdleNotify;
            return true;
        }

        private bool DetachSwEvents()
        {
            SwEventPtr.ActiveDocChangeNotify -= OnDocChange;
            SwEventPtr.DocumentLoadNotify2 -= OnDocLoad;
            SwEventPtr.FileOpenPreNotify -= FileOpenPreNotify;
            SwEventPtr.FileOpenPostNotify -= FileOpenPostNotify;
            SwEventPtr.FileNewNotify2 -= OnFileNew;
            SwEventPtr.ActiveModelDocChangeNotify -= OnModelChange;
            SwEventPtr.OnIdleNotify -= SwIdleNotify;
            return true;
        }
    }
}
