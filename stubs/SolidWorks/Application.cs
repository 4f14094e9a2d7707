// Stand-in for the SolidWorks host application (SolidWorks.Interop.sldworks): SolidWorks is a CAD
// system and is not rebuilt. This holds a plain in-memory list of documents that a test or the host
// example fills, and raises the application events the way SolidWorks does when its own methods run.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SolidWorks.Interop.sldworks
{
    public delegate int DSldWorksEvents_ActiveDocChangeNotifyEventHandler();
    public delegate int DSldWorksEvents_ActiveModelDocChangeNotifyEventHandler();
    public delegate int DSldWorksEvents_DocumentLoadNotify2EventHandler(string docTitle, string docPath);
    public delegate int DSldWorksEvents_FileOpenPreNotifyEventHandler(string FileName);
    public delegate int DSldWorksEvents_FileOpenPostNotifyEventHandler(string FileName);
    public delegate int DSldWorksEvents_FileNewNotify2EventHandler(object NewDoc, int DocType, string TemplateName);
    public delegate int DSldWorksEvents_OnIdleNotifyEventHandler();

    public interface ISldWorks
    {
        ModelDoc2 ActiveDoc { get; }
        bool SetAddinCallbackInfo(int ModuleHandle, object AddinCallbacks, int Cookie);
        object GetAddInObject(string clsid);
        CommandManager GetCommandManager(int Cookie);
        TaskpaneView CreateTaskpaneView3(object Bitmap, string ToolTip);
        void RefreshTaskpaneContent();
        object GetFirstDocument();
        string GetCurrentLanguage();
    }

    public class SldWorks : ISldWorks
    {
        private readonly List<ModelDoc2> _documents = new List<ModelDoc2>();
        private object _addinCallbacks;

        /// <summary>Add-ins that GetAddInObject hands out, by their CLSID.</summary>
        public Dictionary<string, object> AddIns { get; } = new Dictionary<string, object>();
        public string Language { get; set; } = "english";
        public CommandManager CommandManager { get; } = new CommandManager();
        public List<TaskpaneView> TaskpaneViews { get; } = new List<TaskpaneView>();

        public event DSldWorksEvents_ActiveDocChangeNotifyEventHandler ActiveDocChangeNotify;
        public event DSldWorksEvents_ActiveModelDocChangeNotifyEventHandler ActiveModelDocChangeNotify;
        public event DSldWorksEvents_DocumentLoadNotify2EventHandler DocumentLoadNotify2;
        public event DSldWorksEvents_FileOpenPreNotifyEventHandler FileOpenPreNotify;
        public event DSldWorksEvents_FileOpenPostNotifyEventHandler FileOpenPostNotify;
        public event DSldWorksEvents_FileNewNotify2EventHandler FileNewNotify2;
        public event DSldWorksEvents_OnIdleNotifyEventHandler OnIdleNotify;

        public ModelDoc2 ActiveDoc { get; private set; }

        public bool SetAddinCallbackInfo(int ModuleHandle, object AddinCallbacks, int Cookie)
        {
            _addinCallbacks = AddinCallbacks;
            return true;
        }

        /// <summary>Runs a command callback by name on the add-in, as a click on its button does.</summary>
        public object RunCommand(string callbackName) =>
            _addinCallbacks.GetType().GetMethod(callbackName, BindingFlags.Public | BindingFlags.Instance).Invoke(_addinCallbacks, null);

        public object GetAddInObject(string clsid) => AddIns.TryGetValue(clsid, out var addin) ? addin : null;
        public CommandManager GetCommandManager(int Cookie) => CommandManager;

        public TaskpaneView CreateTaskpaneView3(object Bitmap, string ToolTip)
        {
            var view = new TaskpaneView { ToolTip = ToolTip };
            TaskpaneViews.Add(view);
            return view;
        }

        public void RefreshTaskpaneContent() { }
        public object GetFirstDocument() => _documents.FirstOrDefault();
        public string GetCurrentLanguage() => Language;

        internal ModelDoc2 NextDocument(ModelDoc2 doc)
        {
            int i = _documents.IndexOf(doc);
            return i >= 0 && i + 1 < _documents.Count ? _documents[i + 1] : null;
        }

        /// <summary>Opens a document the way SolidWorks does: pre-notify, load, post-notify, then activation.</summary>
        public void OpenDoc(ModelDoc2 doc)
        {
            FileOpenPreNotify?.Invoke(doc.GetPathName());
            doc.App = this;
            _documents.Add(doc);
            ActiveDoc = doc;
            DocumentLoadNotify2?.Invoke(doc.GetTitle(), doc.GetPathName());
            FileOpenPostNotify?.Invoke(doc.GetPathName());
            ActiveDocChangeNotify?.Invoke();
            ActiveModelDocChangeNotify?.Invoke();
        }

        /// <summary>Makes a new document: it is added and active, then FileNewNotify2 is raised.</summary>
        public void NewDoc(ModelDoc2 doc, string templateName = "")
        {
            doc.App = this;
            _documents.Add(doc);
            ActiveDoc = doc;
            FileNewNotify2?.Invoke(doc, doc.GetType(), templateName);
            ActiveDocChangeNotify?.Invoke();
        }

        public void ActivateDoc(ModelDoc2 doc)
        {
            ActiveDoc = doc;
            ActiveDocChangeNotify?.Invoke();
            ActiveModelDocChangeNotify?.Invoke();
        }

        /// <summary>Closes a document: its destroy events run, then it leaves the list.</summary>
        public void CloseDoc(ModelDoc2 doc)
        {
            doc.RaiseDestroy();
            _documents.Remove(doc);
            ActiveDoc = _documents.LastOrDefault();
            ActiveDocChangeNotify?.Invoke();
        }

        /// <summary>SolidWorks raises this whenever it has nothing else to do.</summary>
        public void Idle() => OnIdleNotify?.Invoke();
    }

    public class TaskpaneView
    {
        public string ToolTip { get; set; }
        public long WindowHandle { get; private set; }
        public bool Shown { get; private set; }
        public bool Deleted { get; private set; }

        public bool DisplayWindowFromHandlex64(long Handle)
        {
            WindowHandle = Handle;
            return true;
        }

        public bool ShowView() => Shown = true;
        public bool DeleteView() => Deleted = true;
    }
}
