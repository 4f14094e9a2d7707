// Stand-in for SolidWorks documents (SolidWorks.Interop.sldworks): a plain in-memory model of a
// document, its custom properties, layers, selection and third-party storage, and of a drawing's
// sheets. Every value a reader gets is one that a test or the host example put in.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.ComTypes;
using SolidWorks.Interop.swconst;

namespace SolidWorks.Interop.sldworks
{
    public delegate int DModelViewEvent_DestroyNotify2EventHandler(int destroyType);
    public delegate int DModelViewEvent_RepaintNotifyEventHandler(int repaintType);
    public delegate int DDrawingDocEvents_ClearSelectionNotifyEventHandler();
    public delegate int DDrawingDocEvents_DeleteSelectionPreNotifyEventHandler();
    public delegate int DDrawingDocEvents_NewSelectionNotifyEventHandler();
    public delegate int DDrawingDocEvents_SaveToStorageNotifyEventHandler();
    public delegate int DDrawingDocEvents_DestroyNotify2EventHandler(int DestroyType);
    public delegate int DDrawingDocEvents_FileSaveNotifyEventHandler(string FileName);
    public delegate int DPartDocEvents_DestroyNotifyEventHandler();
    public delegate int DPartDocEvents_NewSelectionNotifyEventHandler();
    public delegate int DAssemblyDocEvents_DestroyNotifyEventHandler();
    public delegate int DAssemblyDocEvents_NewSelectionNotifyEventHandler();

    public class ModelDoc2
    {
        private readonly string _path;
        private readonly int _type;
        private readonly List<object> _selection = new List<object>();
        private object _lastSelectedByName;

        internal SldWorks App;
        /// <summary>The drawing's third-party storage streams, by stream name.</summary>
        public Dictionary<string, byte[]> ThirdPartyStreams { get; } = new Dictionary<string, byte[]>();
        public LayerMgr LayerManager { get; } = new LayerMgr();
        public ModelViewManager ModelViewManager { get; } = new ModelViewManager();
        public FeatureManager FeatureManager { get; } = new FeatureManager();
        public ModelDocExtension Extension { get; } = new ModelDocExtension();
        public SelectionMgr SelectionManager { get; }
        public int ZoomCount { get; private set; }

        public ModelDoc2(string path, swDocumentTypes_e type)
        {
            _path = path;
            _type = (int)type;
            SelectionManager = new SelectionMgr(_selection);
        }

        /// <summary>The title of a new document that has no path yet, such as Draw1.</summary>
        public string Title { get; set; }

        public string GetPathName() => _path;
        public string GetTitle() => Title ?? System.IO.Path.GetFileName(_path);
        public new int GetType() => _type;
        public object GetNext() => App?.NextDocument(this);
        public LayerMgr GetLayerManager() => LayerManager;
        /// <summary>
        /// Parts and assemblies have no features in this stub, unlike SolidWorks, where
        /// FirstFeature starts the model's feature tree.
        /// </summary>
        public virtual object FirstFeature() => null;

        public IStream IGet3rdPartyStorage(string StreamName, bool IsStoring) => ComStream.Open(ThirdPartyStreams, StreamName, IsStoring);
        /// <summary>
        /// Does nothing and always gives true here, whereas in SolidWorks this call releases the
        /// stream that IGet3rdPartyStorage opened.
        /// </summary>
        public bool IRelease3rdPartyStorage(string StreamName) => true;

        /// <summary>Selects an object, or with append false replaces the selection, then raises NewSelectionNotify.</summary>
        public bool Select(object item, bool append)
        {
            if (!append) _selection.Clear();
            _selection.Add(item);
            OnNewSelection();
            return true;
        }

        public void ClearSelection2(bool All)
        {
            _selection.Clear();
            OnClearSelection();
        }

        /// <summary>Selects a drawing view, or a sheet, by its name.</summary>
        public bool SelectByName(int AppendFlag, string Name)
        {
            var found = FindNamed(Name);
            if (found == null) return false;
            _lastSelectedByName = found;
            return Select(found, AppendFlag != 0);
        }

        internal object LastSelectedByName => _lastSelectedByName;
        protected virtual object FindNamed(string name) => null;

        /// <summary>Deletes the selected items: DeleteSelectionPreNotify runs while they are still selected.</summary>
        public void EditDelete()
        {
            OnDeleteSelection();
            foreach (var item in _selection.ToList()) DeleteItem(item);
            _selection.Clear();
        }

        protected virtual void DeleteItem(object item) { }
        /// <summary>
        /// Only drawings take notes in this stub, so a part or assembly gives null, although
        /// SolidWorks can insert notes in those too.
        /// </summary>
        public virtual Note InsertNote(string Text) => null;
        /// <summary>
        /// Only counts calls in ZoomCount and reports whether anything is selected; no view is
        /// zoomed, unlike in SolidWorks.
        /// </summary>
        public bool ViewZoomToSelection()
        {
            ZoomCount++;
            return _selection.Count > 0;
        }

        /// <summary>Saves the document: FileSaveNotify, then the third-party storage is written.</summary>
        public virtual void Save() { }
        internal virtual void RaiseDestroy() => ModelViewManager.RaiseDestroy();
        protected virtual void OnNewSelection() { }
        protected virtual void OnClearSelection() { }
        protected virtual void OnDeleteSelection() { }
    }

    public class PartDoc : ModelDoc2
    {
        public PartDoc(string path) : base(path, swDocumentTypes_e.swDocPART) { }
        public event DPartDocEvents_DestroyNotifyEventHandler DestroyNotify;
        public event DPartDocEvents_NewSelectionNotifyEventHandler NewSelectionNotify;
        protected override void OnNewSelection() => NewSelectionNotify?.Invoke();
        internal override void RaiseDestroy()
        {
            DestroyNotify?.Invoke();
            base.RaiseDestroy();
        }
    }

    public class AssemblyDoc : ModelDoc2
    {
        public AssemblyDoc(string path) : base(path, swDocumentTypes_e.swDocASSEMBLY) { }
        public event DAssemblyDocEvents_DestroyNotifyEventHandler DestroyNotify;
        public event DAssemblyDocEvents_NewSelectionNotifyEventHandler NewSelectionNotify;
        protected override void OnNewSelection() => NewSelectionNotify?.Invoke();
        internal override void RaiseDestroy()
        {
            DestroyNotify?.Invoke();
            base.RaiseDestroy();
        }
    }

    public class DrawingDoc : ModelDoc2
    {
        private readonly List<Sheet> _sheets = new List<Sheet>();
        private Sheet _current;

        public DrawingDoc(string path) : base(path, swDocumentTypes_e.swDocDRAWING) { }

        public event DDrawingDocEvents_ClearSelectionNotifyEventHandler ClearSelectionNotify;
        public event DDrawingDocEvents_DeleteSelectionPreNotifyEventHandler DeleteSelectionPreNotify;
        public event DDrawingDocEvents_NewSelectionNotifyEventHandler NewSelectionNotify;
        public event DDrawingDocEvents_SaveToStorageNotifyEventHandler SaveToStorageNotify;
        public event DDrawingDocEvents_DestroyNotify2EventHandler DestroyNotify2;
        public event DDrawingDocEvents_FileSaveNotifyEventHandler FileSaveNotify;

        public IReadOnlyList<Sheet> Sheets => _sheets;

        /// <summary>Adds a sheet at the end; the first sheet added becomes the current one.</summary>
        public Sheet AddSheet(string name, bool firstAngle = false)
        {
            var sheet = new Sheet(this, name) { FirstAngle = firstAngle };
            _sheets.Add(sheet);
            _current ??= sheet;
            return sheet;
        }

        /// <summary>Moves a sheet to a new position (zero-based) in the sheet order.</summary>
        public void MoveSheet(string name, int position)
        {
            var sheet = _sheets.First(s => s.GetName() == name);
            _sheets.Remove(sheet);
            _sheets.Insert(position, sheet);
        }

        public void DeleteSheet(string name)
        {
            var sheet = _sheets.First(s => s.GetName() == name);
            _sheets.Remove(sheet);
            if (_current == sheet) _current = _sheets.FirstOrDefault();
        }

        public int GetSheetCount() => _sheets.Count;
        public Sheet GetCurrentSheet() => _current;
        public string[] GetSheetNames() => _sheets.Select(s => s.GetName()).ToArray();

        public bool ActivateSheet(string Name)
        {
            var sheet = _sheets.FirstOrDefault(s => s.GetName() == Name);
            if (sheet == null) return false;
            _current = sheet;
            return true;
        }

        /// <summary>The current sheet's own view comes first, then its drawing views.</summary>
        public View GetFirstView() => _current?.SheetView;

        /// <summary>
        /// Only drawing-view features are listed, one for each sheet's own view and one per drawing
        /// view, linked in sheet order and relinked on every call; a SolidWorks drawing's feature
        /// tree holds other features as well.
        /// </summary>
        public override object FirstFeature()
        {
            var features = _sheets.SelectMany(s => s.AllViews).Select(v => v.Feature).ToList();
            for (int i = 0; i < features.Count; i++) features[i].Next = i + 1 < features.Count ? features[i + 1] : null;
            return features.FirstOrDefault();
        }

        protected override object FindNamed(string name) =>
            _current?.AllViews.FirstOrDefault(v => v.Name == name);

        /// <summary>A note goes into the view last selected by name on the current sheet, or onto the sheet.</summary>
        public override Note InsertNote(string Text)
        {
            var view = LastSelectedByName as View;
            if (view == null || !_current.AllViews.Contains(view)) view = _current.SheetView;
            var note = new Note { Text = Text, Name = "Note" + (view.Notes.Count + 1) + "@" + view.Name };
            view.Add(note);
            return note;
        }

        /// <summary>
        /// Only notes are removed, so any other selected item stays in its view, unlike SolidWorks,
        /// which deletes whatever is selected.
        /// </summary>
        protected override void DeleteItem(object item)
        {
            foreach (var view in _sheets.SelectMany(s => s.AllViews))
                if (item is Note note) view.Notes.Remove(note);
        }

        /// <summary>
        /// Nothing is written to disk, unlike SolidWorks; only FileSaveNotify with the path and
        /// then SaveToStorageNotify are raised.
        /// </summary>
        public override void Save()
        {
            FileSaveNotify?.Invoke(GetPathName());
            SaveToStorageNotify?.Invoke();
        }

        internal override void RaiseDestroy()
        {
            DestroyNotify2?.Invoke(0);
            base.RaiseDestroy();
        }

        protected override void OnNewSelection() => NewSelectionNotify?.Invoke();
        protected override void OnClearSelection() => ClearSelectionNotify?.Invoke();
        protected override void OnDeleteSelection() => DeleteSelectionPreNotify?.Invoke();
    }

    public class Sheet
    {
        private string _name;
        private readonly List<View> _views = new List<View>();

        internal Sheet(DrawingDoc doc, string name)
        {
            Document = doc;
            _name = name;
            SheetView = new View { Name = name, Type = (int)swDrawingViewTypes_e.swDrawingSheet, Sheet = this };
        }

        public DrawingDoc Document { get; }
        public bool FirstAngle { get; set; }
        public double Scale1 { get; set; } = 1;
        public double Scale2 { get; set; } = 1;
        /// <summary>The view that stands for the sheet itself and holds what is placed on the sheet.</summary>
        public View SheetView { get; }
        internal IEnumerable<View> AllViews => new[] { SheetView }.Concat(_views);

        public View AddView(View view)
        {
            view.Sheet = this;
            _views.Add(view);
            return view;
        }

        internal View NextView(View view)
        {
            if (view == SheetView) return _views.FirstOrDefault();
            int i = _views.IndexOf(view);
            return i >= 0 && i + 1 < _views.Count ? _views[i + 1] : null;
        }

        public string GetName() => _name;
        public bool SetName(string Name)
        {
            _name = Name;
            SheetView.Name = Name;
            return true;
        }

        /// <summary>[0] paper size, [1] template, [2] and [3] the scale, [4] 1 for first angle projection, [5] and [6] the size.</summary>
        public object GetProperties() => new double[] { 0, 0, Scale1, Scale2, FirstAngle ? 1 : 0, 0.42, 0.297 };
    }

    public class LayerMgr
    {
        private readonly Dictionary<string, Layer> _layers = new Dictionary<string, Layer>();

        public Layer GetLayer(string Name) => _layers.TryGetValue(Name, out var layer) ? layer : null;

        public int AddLayer(string Name, string Desc, int Color, int Style, int Width)
        {
            _layers[Name] = new Layer { Name = Name, Description = Desc, Color = Color, Style = Style, Width = Width };
            return 1;
        }
    }

    public class Layer
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public int Color { get; set; }
        public int Style { get; set; }
        public int Width { get; set; }
        public bool Visible { get; set; } = true;
    }

    public class SelectionMgr
    {
        private readonly List<object> _selection;
        internal SelectionMgr(List<object> selection) => _selection = selection;
        public int GetSelectedObjectCount() => _selection.Count;
        /// <summary>Index is one-based, as in SolidWorks.</summary>
        public object GetSelectedObject6(int Index, int Mark) => _selection[Index - 1];
    }

    public class ModelDocExtension
    {
        private readonly Dictionary<string, CustomPropertyManager> _managers = new Dictionary<string, CustomPropertyManager>();

        public CustomPropertyManager get_CustomPropertyManager(string ConfigName)
        {
            if (!_managers.TryGetValue(ConfigName, out var manager)) _managers[ConfigName] = manager = new CustomPropertyManager();
            return manager;
        }
    }

    public class CustomPropertyManager
    {
        public Dictionary<string, string> Properties { get; } = new Dictionary<string, string>();

        /// <summary>
        /// FieldType and OverwriteExisting are ignored: the value always replaces any old one and 0
        /// comes back, whereas in SolidWorks OverwriteExisting decides whether an existing property
        /// is changed.
        /// </summary>
        public int Add3(string FieldName, int FieldType, string FieldValue, int OverwriteExisting)
        {
            Properties[FieldName] = FieldValue;
            return 0;
        }
    }

    public class FeatureManager { }
    public interface IModelView { }
    public class ModelView : IModelView { }

    public class ModelViewManager
    {
        public event DModelViewEvent_DestroyNotify2EventHandler DestroyNotify2;
        public event DModelViewEvent_RepaintNotifyEventHandler RepaintNotify;
        internal void RaiseDestroy() => DestroyNotify2?.Invoke(0);
        public void Repaint() => RepaintNotify?.Invoke(0);
    }
}
