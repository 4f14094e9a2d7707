// Stand-in for SolidWorks drawing views and their annotations (SolidWorks.Interop.sldworks): plain
// objects that hold what a test or the host example puts in and hand it back through the calls
// Dim IQ makes.
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.swconst;

namespace SolidWorks.Interop.sldworks
{
    public class View
    {
        private Feature _feature;

        public string Name { get; set; }
        public int Type { get; set; } = (int)swDrawingViewTypes_e.swDrawingStandardView;
        public Sheet Sheet { get; internal set; }
        public double[] Position { get; set; } = { 0, 0 };
        public bool UseSheetScale { get; set; } = true;
        public bool UseParentScale { get; set; }
        public bool FlatPattern { get; set; }
        public bool Visible { get; set; } = true;
        public View BaseView { get; set; }
        /// <summary>2 when the view is aligned to its base view as a projection.</summary>
        public int Alignment { get; set; }
        public MathTransform ModelToViewTransform { get; set; } = new MathTransform();
        public ProjectionArrow ProjectionArrow { get; set; }
        public DetailCircle Detail { get; set; }
        public DrSection Section { get; set; }

        public List<Note> Notes { get; } = new List<Note>();
        public List<DisplayDimension> DisplayDimensions { get; } = new List<DisplayDimension>();
        public List<Gtol> GTols { get; } = new List<Gtol>();
        public List<DatumTag> DatumTags { get; } = new List<DatumTag>();
        public List<DatumTargetSym> DatumTargets { get; } = new List<DatumTargetSym>();
        public List<TableAnnotation> Tables { get; } = new List<TableAnnotation>();

        /// <summary>The feature that stands for this view in the drawing's feature tree.</summary>
        public Feature Feature => _feature ??= new Feature { Name = Name, View = this };

        public View Add(Note item) { Notes.Add(item); item.Annotation.Owner = this; return this; }
        public View Add(DisplayDimension item)
        {
            DisplayDimensions.Add(item);
            item.Annotation.Owner = this;
            if (item.Dimension != null) item.Dimension.OwnerView ??= this;
            return this;
        }
        public View Add(Gtol item) { GTols.Add(item); item.Annotation.Owner = this; return this; }
        public View Add(DatumTag item) { DatumTags.Add(item); item.Annotation.Owner = this; return this; }
        public View Add(DatumTargetSym item) { DatumTargets.Add(item); item.Annotation.Owner = this; return this; }
        public View Add(TableAnnotation item) { Tables.Add(item); item.Annotation.Owner = this; return this; }

        public View GetNextView() => Sheet?.NextView(this);
        public bool IsFlatPatternView() => FlatPattern;
        public bool GetVisible() => Visible;
        public View GetBaseView() => BaseView;
        public int GetAlignment() => Alignment;
        public ProjectionArrow GetProjectionArrow() => ProjectionArrow;
        public DetailCircle GetDetail() => Detail;
        public DrSection GetSection() => Section;

        public object[] GetAnnotations() =>
            Notes.Select(n => n.Annotation).Concat(DisplayDimensions.Select(d => d.Annotation)).Concat(GTols.Select(g => g.Annotation))
                .Concat(DatumTags.Select(d => d.Annotation)).Concat(DatumTargets.Select(d => d.Annotation)).Cast<object>().ToArray();

        public object[] GetTableAnnotations() => Tables.Count == 0 ? null : Tables.Cast<object>().ToArray();
        public object[] GetNotes() => Notes.Count == 0 ? null : Notes.Cast<object>().ToArray();
        public object[] GetDatumTags() => DatumTags.Count == 0 ? null : DatumTags.Cast<object>().ToArray();
        public object[] GetDatumTargetSyms() => DatumTargets.Count == 0 ? null : DatumTargets.Cast<object>().ToArray();
        public object[] GetGTols() => GTols.Count == 0 ? null : GTols.Cast<object>().ToArray();
        public Note GetFirstNote() => Notes.FirstOrDefault();
        public DisplayDimension GetFirstDisplayDimension() => DisplayDimensions.FirstOrDefault();

        internal T Next<T>(List<T> list, T item) where T : class
        {
            int i = list.IndexOf(item);
            return i >= 0 && i + 1 < list.Count ? list[i + 1] : null;
        }
    }

    public class Feature
    {
        internal View View;
        internal Feature Next;
        public string Name { get; set; }
        /// <summary>
        /// Every feature here, even the one for a sheet's own view, reports DrawingView as its
        /// type, while SolidWorks gives sheet features a type of their own.
        /// </summary>
        public string GetTypeName2() => "DrawingView";
        public object GetNextFeature() => Next;
        public Feature GetFirstSubFeature() => null;
        public Feature GetNextSubFeature() => null;
        public DisplayDimension GetFirstDisplayDimension() => View.DisplayDimensions.FirstOrDefault();
        public DisplayDimension GetNextDisplayDimension(DisplayDimension current) => View.Next(View.DisplayDimensions, current);
    }

    public class MathTransform
    {
        /// <summary>Rotation (9 values, row by row), translation (3), scale (1) and 3 unused: the front view by default.</summary>
        public object ArrayData { get; set; } = new double[] { 1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0 };
    }

    public class MathVector
    {
        public object ArrayData { get; set; } = new double[] { 1, 0, 0 };
    }

    public class ProjectionArrow { public string Label { get; set; } public string GetLabel() => Label; }
    public class DetailCircle { public string Label { get; set; } public string GetLabel() => Label; }
    public class DrSection { public string Label { get; set; } public string GetLabel() => Label; }

    public class Annotation
    {
        internal View Owner;
        internal readonly object Specific;
        private readonly swAnnotationType_e _type;

        internal Annotation(object specific, swAnnotationType_e type)
        {
            Specific = specific;
            _type = type;
        }

        public string Name { get; set; }
        /// <summary>1 shown, 2 half hidden, 3 hidden.</summary>
        public int Visible { get; set; } = 1;
        public string Layer { get; set; } = "";
        public int AttachedEntityCount { get; set; } = 1;
        public bool Dangling { get; set; }
        public double[] Position { get; set; } = { 0, 0, 0 };

        public string GetName() => Name;
        public new int GetType() => (int)_type;
        public dynamic GetSpecificAnnotation() => Specific;
        public int GetAttachedEntityCount3() => AttachedEntityCount;
        public bool IsDangling() => Dangling;
        public object GetPosition() => Position;

        public bool SetPosition2(double X, double Y, double Z)
        {
            Position = new[] { X, Y, Z };
            return true;
        }

        public bool Select(bool AppendFlag) => Owner?.Sheet?.Document.Select(Specific, AppendFlag) ?? false;
    }

    public class Note
    {
        public Note() => Annotation = new Annotation(this, swAnnotationType_e.swNote);
        public Annotation Annotation { get; }
        public string Name { get => Annotation.Name; set => Annotation.Name = value; }
        public string Text { get; set; } = "";
        public string TagName { get; set; }
        public bool BomBalloon { get; set; }
        public string BomUpperText { get; set; } = "";
        public string BomLowerText { get; set; } = "";
        public int BomUpperStyle { get; set; } = (int)swDetailingNoteTextContent_e.swDetailingNoteTextItemNumber;
        public int BomLowerStyle { get; set; } = (int)swDetailingNoteTextContent_e.swDetailingNoteTextCustom;
        public int BalloonStyle { get; private set; }
        public int BalloonFit { get; private set; }

        public string GetText() => Text;
        public string GetName() => Name;
        public Annotation GetAnnotation() => Annotation;
        public bool IsBomBalloon() => BomBalloon;
        public string GetBomBalloonText(bool WhichOne) => WhichOne ? BomUpperText : BomLowerText;
        public int GetBomBalloonTextStyle(bool WhichOne) => WhichOne ? BomUpperStyle : BomLowerStyle;
        public object GetNext() => Annotation.Owner?.Next(Annotation.Owner.Notes, this);

        public bool SetBalloon(int Style, int Size)
        {
            BalloonStyle = Style;
            BalloonFit = Size;
            return true;
        }
    }

    public class DisplayDimension
    {
        public DisplayDimension() => Annotation = new Annotation(this, swAnnotationType_e.swDisplayDimension);
        public Annotation Annotation { get; }
        public string Name { get => Annotation.Name; set => Annotation.Name = value; }
        public int Type2 { get; set; } = (int)swDimensionType_e.swLinearDimension;
        public Dimension Dimension { get; set; }
        public bool Override { get; set; }
        public bool ShowDimensionValue { get; set; } = true;
        public bool HoleCallout { get; set; }
        public List<CalloutVariable> CalloutVariables { get; } = new List<CalloutVariable>();
        /// <summary>The text shown, as GetText(1) gives it.</summary>
        public string Text { get; set; } = "";
        public bool Inspection { get; set; }
        public bool ShowParenthesis { get; set; }
        public double[] TextPosition { get; set; } = { 0, 0, 0 };

        public Annotation GetAnnotation() => Annotation;
        /// <summary>
        /// Index is ignored and the single Dimension comes back for any index, whereas SolidWorks
        /// can hold several dimensions in one display dimension, such as a chamfer's.
        /// </summary>
        public Dimension GetDimension2(int Index) => Dimension;
        public Dimension GetDimension() => Dimension;
        public bool GetOverride() => Override;
        public bool IsHoleCallout() => HoleCallout;
        public object[] GetHoleCalloutVariables() => HoleCallout ? CalloutVariables.Cast<object>().ToArray() : null;
        /// <summary>
        /// Index is ignored and the whole Text comes back, whereas SolidWorks gives a different
        /// part of the dimension text, such as prefix or suffix, for each index.
        /// </summary>
        public string GetText(int Index) => Text;
        public DisplayData GetDisplayData() => new DisplayData { TextPosition = TextPosition };
        public DisplayDimension GetNext() => Annotation.Owner?.Next(Annotation.Owner.DisplayDimensions, this);
    }

    public class Dimension
    {
        public string Name { get; set; }
        /// <summary>The value in metres.</summary>
        public double SystemValue { get; set; }
        /// <summary>
        /// Always metres times 1000, so 0.025 gives 25, as if the document were in millimetres,
        /// whereas SolidWorks gives Value in the document's units.
        /// </summary>
        public double Value => SystemValue * 1000;
        public DimensionTolerance Tolerance { get; set; }
        public int ToleranceType { get; set; } = (int)swTolType_e.swTolNONE;
        public MathVector DimensionLineDirection { get; set; } = new MathVector();
        public View OwnerView { get; set; }

        /// <summary>
        /// Config_name is ignored here, while SolidWorks reads the value for the named
        /// configuration.
        /// </summary>
        public double GetSystemValue2(string Config_name) => SystemValue;
        public int GetToleranceType() => ToleranceType;
        public Feature GetFeatureOwner() => OwnerView?.Feature;
    }

    public class DimensionTolerance
    {
        /// <summary>The limits in metres.</summary>
        public double MinValue { get; set; }
        public double MaxValue { get; set; }
        public bool GetMinValue2(out double Value) { Value = MinValue; return true; }
        public bool GetMaxValue2(out double Value) { Value = MaxValue; return true; }
    }

    public class CalloutVariable
    {
        public int Type { get; set; }
        public double ToleranceMin { get; set; }
        public double ToleranceMax { get; set; }
    }

    public class DisplayData
    {
        internal double[] TextPosition;
        /// <summary>
        /// Index is ignored and the same position array comes back for any text, whereas in
        /// SolidWorks each index picks one text of the dimension.
        /// </summary>
        public object GetTextPositionAtIndex(int Index) => TextPosition;
    }

    public class Gtol
    {
        public Gtol() => Annotation = new Annotation(this, swAnnotationType_e.swGTol);
        public Annotation Annotation { get; }
        public string Name { get => Annotation.Name; set => Annotation.Name = value; }
        /// <summary>Each frame's cells: [0] symbol text, [1] tolerance 1, [2]..[4] datum references, and more.</summary>
        public List<string[]> Frames { get; } = new List<string[]>();

        public Annotation GetAnnotation() => Annotation;
        public int GetFrameCount() => Frames.Count;
        /// <summary>Frame numbers start at 1; a frame that is not there gives empty cells.</summary>
        public string[] GetFrameValues(int FrameNumber) =>
            FrameNumber <= Frames.Count ? Frames[FrameNumber - 1] : new[] { "", "", "", "", "", "" };
        public object[] GetFrameSymbols3(int FrameNumber) => new object[] { GetFrameValues(FrameNumber)[0] };
    }

    public class DatumTag
    {
        public DatumTag() => Annotation = new Annotation(this, swAnnotationType_e.swDatumTag);
        public Annotation Annotation { get; }
        public string Name { get => Annotation.Name; set => Annotation.Name = value; }
        public string Label { get; set; } = "";
        public string GetLabel() => Label;
        public Annotation GetAnnotation() => Annotation;
    }

    public class DatumTargetSym
    {
        /// <summary>
        /// Reports swDatumTag as its annotation type, as this stub's enum has no datum target
        /// member, whereas SolidWorks has a type of its own for datum target symbols.
        /// </summary>
        public DatumTargetSym() => Annotation = new Annotation(this, swAnnotationType_e.swDatumTag);
        public Annotation Annotation { get; }
        public string Name { get => Annotation.Name; set => Annotation.Name = value; }
        public string[] Texts { get; set; } = { "" };
        public string GetTextAtIndex(int Index) => Texts[Index];
        public Annotation GetAnnotation() => Annotation;
    }

    public class TableAnnotation
    {
        public TableAnnotation() => Annotation = new Annotation(this, swAnnotationType_e.swTableAnnotation);
        public Annotation Annotation { get; }
        public string Name { get => Annotation.Name; set => Annotation.Name = value; }
        public int Type { get; set; } = (int)swTableAnnotationType_e.swTableAnnotation_General;
        public int[] ColumnTypes { get; set; } = new int[0];
        /// <summary>The cells, row by row.</summary>
        public string[][] Cells { get; set; } = new string[0][];

        public int RowCount => Cells.Length;
        public int ColumnCount => Cells.Length == 0 ? 0 : Cells[0].Length;
        public string this[int Row, int Column] => Cells[Row][Column];
        public int GetColumnType(int Column) => Column < ColumnTypes.Length ? ColumnTypes[Column] : 0;
        public Annotation GetAnnotation() => Annotation;
    }
}
