// Stand-in for SolidWorks (the host CAD system, not rebuilt): a plain in-memory application, not the real one.
// Assemblies (components and mates) and drawings (sheets, views, notes), and the math utility's transforms.
using SolidWorks.Interop.swconst;

namespace SolidWorks.Interop.sldworks.StandIn;

public sealed partial class Document
{
    // ---- assemblies ----

    public List<Component> GetComponents(bool topLevelOnly) => Components.ToList();

    /// <summary>
    /// topLevelOnly is ignored here and in GetComponents: components form one flat list, while
    /// SolidWorks, given false, also returns the components of subassemblies.
    /// </summary>
    public int GetComponentCount(bool topLevelOnly) => Components.Count;

    public Component? GetComponentByName(string name) =>
        Components.FirstOrDefault(c => string.Equals(c.Name2, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Inserts a component of the model at the path (opened, or an empty model of its type) at a point.</summary>
    public Component? AddComponent5(string path, int configOption, string configuration, bool useConfigForPartReferences, string partConfig, double x, double y, double z)
    {
        // The configuration arguments are ignored; every component reports Default as its
        // referenced configuration, whatever was asked.
        if (Type != swDocumentTypes_e.swDocASSEMBLY || App.Reference(path) == null) return null;
        var baseName = Path.GetFileNameWithoutExtension(path);
        var n = Components.Count(c => c.BaseName == baseName) + 1;
        var component = new Component(this, path, baseName, baseName + "-" + n) { Transform = [1, 0, 0, 0, 1, 0, 0, 0, 1, x, y, z, 1, 0, 0, 0] };
        Components.Add(component);
        Changed();
        Raise("AddItemNotify", (int)swSelectType_e.swSelCOMPONENTS, component.Name2);
        return component;
    }

    /// <summary>A mate between the selected entities, recorded as a feature in the assembly's Mates folder.</summary>
    public FeatureNode? AddMate5(int mateType, int align, bool flip, double distance, double distanceUpper, double distanceLower,
        double gearNumerator, double gearDenominator, double angle, double angleUpper, double angleLower, bool forPositioningOnly,
        bool lockRotation, int widthOption, out int errorStatus)
    {
        errorStatus = (int)swAddMateError_e.swAddMateError_NoError;
        if (Type != swDocumentTypes_e.swDocASSEMBLY || SelectionManager.Items.Count < 2)
        {
            errorStatus = (int)swAddMateError_e.swAddMateError_IncorrectSelections;
            return null;
        }
        // Only mateType, align, the distance and the angle are kept; flip, the limits, the gear
        // ratio and the other options are ignored, although SolidWorks applies them to the mate.
        var mate = FeatureManager.OnSelection("Mate", "MateCoincident", ("D1", distance, false), ("D2", angle, true));
        mate.Data["MateType"] = mateType;
        mate.Data["Align"] = align;
        if (Features.FirstOrDefault(f => f.TypeName == "MateGroup") is { } mates && Features.Remove(mate)) mates.SubFeatures.Add(mate);
        return mate;
    }

    public void FixComponent() => SetFixed(true);

    public void UnfixComponent() => SetFixed(false);

    private void SetFixed(bool value)
    {
        foreach (var c in SelectionManager.Items.Select(i => i.Item).OfType<Component>()) c.Fixed = value;
        Changed();
    }

    public bool SetComponentState(int state, object components, int configOption, string configuration, bool affectChildren)
    {
        // configOption, configuration and affectChildren are ignored, whereas SolidWorks can limit
        // the change to chosen configurations.
        var list = (components as IEnumerable<object> ?? [])
            .Select(o => RecordOf(o is System.Runtime.InteropServices.DispatchWrapper w ? w.WrappedObject : o)).OfType<Component>().ToList();
        foreach (var c in list) c.SetSuppression2(state);
        return list.Count > 0;
    }

    // ---- drawings ----

    public Sheet? CurrentSheet { get; set; }

    public Sheet? GetCurrentSheet() => CurrentSheet ?? Sheets.FirstOrDefault();

    public string[] GetSheetNames() => Sheets.Select(s => s.Name).ToArray();

    public Sheet? get_Sheet(string name) => Sheets.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

    public bool ActivateSheet(string name)
    {
        var sheet = get_Sheet(name);
        if (sheet == null) return false;
        CurrentSheet = sheet;
        return true;
    }

    public bool NewSheet4(string name, int paperSize, int template, double scaleNumerator, double scaleDenominator, bool firstAngle,
        string format, double width, double height, string propertyView, double m1, double m2, double m3, double m4, int zones1, int zones2)
    {
        // The sheet format, property view, margins and zone counts are ignored; only the name,
        // size, paper, template, projection and scale are kept.
        if (Type != swDocumentTypes_e.swDocDRAWING || get_Sheet(name) != null) return false;
        CurrentSheet = new Sheet(this, string.IsNullOrEmpty(name) ? "Sheet" + (Sheets.Count + 1) : name)
        {
            Width = width, Height = height, PaperSize = paperSize, TemplateIn = template, FirstAngle = firstAngle,
        };
        if (scaleNumerator > 0 && scaleDenominator > 0) (CurrentSheet.Scale1, CurrentSheet.Scale2) = ((int)scaleNumerator, (int)scaleDenominator);
        Sheets.Add(CurrentSheet);
        Changed();
        return true;
    }

    /// <summary>A view of the model at the path, placed on the current sheet.</summary>
    public DrawingView? CreateDrawViewFromModelView3(string modelPath, string orientation, double x, double y, double z)
    {
        var sheet = GetCurrentSheet();
        if (sheet == null) return null;
        var view = new DrawingView(sheet, "Drawing View" + (Sheets.Sum(s => s.Views.Count) + 1), modelPath, orientation, x, y);
        sheet.Views.Add(view);
        Changed();
        return view;
    }

    /// <summary>A view projected from the selected view, on its sheet at the point: the side it lies on names its orientation
    /// (third angle: right of the parent is its right side; first angle folds the other way).</summary>
    public DrawingView? CreateUnfoldedViewAt3(double x, double y, double z, bool notAligned)
    {
        if (SelectionManager.Items.Select(i => i.Item).OfType<DrawingView>().LastOrDefault() is not { } parent) return null;
        double dx = x - parent.Position[0], dy = y - parent.Position[1];
        if (Math.Abs(dx) < 1e-9 && Math.Abs(dy) < 1e-9) return null;
        var side = Math.Abs(dx) >= Math.Abs(dy) ? (dx > 0 ? "Right" : "Left") : (dy > 0 ? "Top" : "Bottom");
        if (parent.Sheet.FirstAngle) side = side switch { "Right" => "Left", "Left" => "Right", "Top" => "Bottom", _ => "Top" };
        var view = new DrawingView(parent.Sheet, "Drawing View" + (Sheets.Sum(s => s.Views.Count) + 1), parent.GetReferencedModelName(), "*" + side, x, y);
        parent.Sheet.Views.Add(view);
        Changed();
        return view;
    }

    public List<object> GetViews() => Sheets.Select(s => (object)new[] { s.SheetView.Proxy }.Concat(s.Views.Select(v => v.Proxy)).ToArray()).ToList();

    /// <summary>Brings the models' dimensions into the current sheet's views (each dimension shown once per view).</summary>
    public List<DisplayDimension> InsertModelAnnotations3(int option, int types, bool allViews, bool eliminateDuplicates, bool hiddenFeatures, bool usePlacementInSketch)
    {
        // option, types and the other flags are ignored: only dimensions come in, into every view
        // of the current sheet, whereas SolidWorks inserts the annotation types the mask asks for.
        var views = GetCurrentSheet()?.Views ?? [];
        var before = views.ToDictionary(v => v, v => v.DisplayDimensions.Count);
        foreach (var view in views) view.ImportModelDimensions();
        if (views.Count > 0) Changed();
        return views.SelectMany(v => v.DisplayDimensions.Skip(before[v])).ToList();
    }

    /// <summary>The current sheet's own view; its next views are the sheet's drawing views.</summary>
    public DrawingView? GetFirstView() => GetCurrentSheet()?.SheetView;

    public Note? InsertNote(string text)
    {
        var note = new Note(text, 0, 0);
        (GetCurrentSheet()?.Notes)?.Add(note);
        Changed();
        return note;
    }

    public Note? CreateText2(string text, double x, double y, double z, double height, double angle)
    {
        var sheet = GetCurrentSheet();
        if (sheet == null) return null;
        // height and angle are ignored, and the note keeps angle 0; SolidWorks applies both to the
        // text.
        var note = new Note(text, x, y);
        sheet.Notes.Add(note);
        Changed();
        return note;
    }
}

public sealed class Component(Document assembly, string path, string baseName, string name) : StandInObject
{
    private int _suppression = (int)swComponentSuppressionState_e.swComponentFullyResolved;
    private string _name = name;

    protected override string[] Kinds => ["IComponent2", "Component2"];

    public string BaseName => baseName;

    public string Name2
    {
        get => _name;
        set
        {
            if (string.IsNullOrWhiteSpace(value) || assembly.GetComponentByName(value) is { } other && other != this) return;
            _name = value;
            assembly.Changed();
        }
    }

    public double[] Transform { get; set; } = [];

    public bool Fixed { get; set; }

    /// <summary>The component's own appearance, over its model's.</summary>
    public double[] MaterialPropertyValues
    {
        get => _appearance ?? GetModelDoc2()?.MaterialPropertyValues ?? [];
        set
        {
            _appearance = value;
            assembly.Changed();
        }
    }

    private double[]? _appearance;

    public string GetPathName() => path;

    /// <summary>
    /// A fixed value here; SolidWorks returns the configuration the component actually uses.
    /// </summary>
    public string ReferencedConfiguration => "Default";

    public bool IsFixed() => Fixed;

    /// <summary>
    /// This, ExcludeFromBOM and IsEnvelope always answer false in this stub, unlike SolidWorks,
    /// where they report the component's own settings.
    /// </summary>
    public bool IsVirtual => false;

    public bool ExcludeFromBOM => false;

    public bool IsEnvelope() => false;

    public int GetSuppression2() => _suppression;

    public int GetSuppression() => _suppression;

    public bool IsSuppressed() => _suppression == (int)swComponentSuppressionState_e.swComponentSuppressed;

    /// <summary>A state swComponentSuppressionState_e does not name is refused.</summary>
    public int SetSuppression2(int state)
    {
        if (!Enum.IsDefined(typeof(swComponentSuppressionState_e), state)) return (int)swSuppressionError_e.swBadSuppressionState;
        _suppression = state;
        assembly.Changed();
        return (int)swSuppressionError_e.swSuppressionChangeOk;
    }

    /// <summary>The component's model (loaded with the assembly); none while the component is suppressed.</summary>
    public Document? GetModelDoc2() => IsSuppressed() ? null : assembly.App.Reference(path);

    public FeatureNode? FirstFeature() => GetModelDoc2()?.FirstFeature();

    public FeatureNode? FeatureByName(string name) => GetModelDoc2()?.FeatureByName(name);

    /// <summary>The assembly's own root component (a configuration's GetRootComponent3), whose children are its components.</summary>
    internal bool IsRoot { get; init; }

    public List<Component> GetChildren() => IsRoot ? assembly.Components.ToList() : new();

    public bool Select2(bool append, int mark) => assembly.SelectionManager.Select(this, append, mark);

    public bool Select4(bool append, SelectData? data, bool noPopup) => assembly.SelectionManager.Select(this, append, data?.Mark ?? 0);
}

public sealed class Sheet(Document drawing, string name) : StandInObject
{
    public Document Drawing => drawing;

    private string _name = name;

    protected override string[] Kinds => ["ISheet", "Sheet"];

    public string Name => _name;

    public double Width { get; set; } = 0.42;

    public double Height { get; set; } = 0.297;

    public List<DrawingView> Views { get; } = new();

    public List<Note> Notes { get; } = new();

    public List<Table> Tables { get; } = new();

    public string GetName() => _name;

    public void SetName(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        _name = value;
        drawing.Changed();
    }

    public void GetSize(ref double width, ref double height)
    {
        width = Width;
        height = Height;
    }

    public int PaperSize { get; set; }

    public int TemplateIn { get; set; }

    public int Scale1 { get; set; } = 1;

    public int Scale2 { get; set; } = 1;

    public bool FirstAngle { get; set; }

    /// <summary>[paper size, template, scale numerator, scale denominator, first angle (1) or third (0), width, height].</summary>
    public double[] GetProperties() => [PaperSize, TemplateIn, Scale1, Scale2, FirstAngle ? 1 : 0, Width, Height];

    public double[] GetProperties2() => GetProperties();

    /// <summary>Sets what <see cref="GetProperties"/> reads; a scale or size that is not positive is left as it was.</summary>
    public void SetProperties2(int paper, int templateIn, int scale1, int scale2, bool firstAngle, double width, double height, bool zoomToFit)
    {
        (PaperSize, TemplateIn, FirstAngle) = (paper, templateIn, firstAngle);
        if (scale1 > 0 && scale2 > 0) (Scale1, Scale2) = (scale1, scale2);
        if (width > 0 && height > 0) (Width, Height) = (width, height);
        drawing.Changed();
    }

    public List<DrawingView> GetViews() => Views.ToList();

    /// <summary>The sheet as a view (type swDrawingSheet), ahead of its drawing views.</summary>
    public DrawingView SheetView => _sheetView ??= new DrawingView(this, _name, "", "", 0, 0) { Type = (int)swDrawingViewTypes_e.swDrawingSheet };

    private DrawingView? _sheetView;
}

public sealed class DrawingView(Sheet sheet, string name, string modelPath, string orientation, double x, double y) : StandInObject
{
    protected override string[] Kinds => ["IView", "View"];

    public string Name { get; set; } = name;

    public string GetName2() => Name;

    public bool SetName2(string value)
    {
        Name = value;
        return true;
    }

    public string GetReferencedModelName() => modelPath;

    public int Type { get; init; } = (int)swDrawingViewTypes_e.swDrawingNamedView;

    /// <summary>After the sheet's own view come its drawing views, in order.</summary>
    public DrawingView? GetNextView()
    {
        if (Type == (int)swDrawingViewTypes_e.swDrawingSheet) return sheet.Views.FirstOrDefault();
        var i = sheet.Views.IndexOf(this);
        return i >= 0 && i + 1 < sheet.Views.Count ? sheet.Views[i + 1] : null;
    }

    public string GetOrientationName() => orientation;

    public double[] Position { get; set; } = [x, y];

    private readonly List<Note> _notes = new();

    private readonly List<Table> _tables = new();

    private bool IsSheet => Type == (int)swDrawingViewTypes_e.swDrawingSheet;

    /// <summary>The sheet's own view carries the sheet's notes and tables; a drawing view its own.</summary>
    public List<Note> Notes => IsSheet ? sheet.Notes : _notes;

    public List<Table> Tables => IsSheet ? sheet.Tables : _tables;

    public List<DisplayDimension> DisplayDimensions { get; } = new();

    public Sheet Sheet => sheet;

    public List<DisplayDimension> GetDisplayDimensions() => DisplayDimensions.ToList();

    public int GetDisplayDimensionCount() => DisplayDimensions.Count;

    public DisplayDimension? GetFirstDisplayDimension5() => DisplayDimensions.FirstOrDefault();

    /// <summary>Shows the dimensions of the view's model that it does not show yet; returns how many were added.</summary>
    internal int ImportModelDimensions()
    {
        var model = sheet.Drawing.App.Reference(modelPath);
        if (model == null) return 0;
        var added = 0;
        foreach (var dimension in model.AllFeatures().Where(f => !f.IsSuppressed()).SelectMany(f => f.Dimensions))
        {
            if (DisplayDimensions.Any(d => d.Dimension == dimension)) continue;
            DisplayDimensions.Add(new DisplayDimension(dimension, this));
            added++;
        }
        return added;
    }

    public List<Note> GetNotes() => Notes.ToList();

    public List<Table> GetTableAnnotations() => Tables.ToList();

    public int GetTableAnnotationCount() => Tables.Count;

    /// <summary>A bill of materials: one row per component of the view's assembly (a part lists itself).</summary>
    public Table InsertBomTable4(bool anchored, double x, double y, int anchorType, int bomType, string configuration, string template, bool hidden, int numbering, bool detailedCutList)
    {
        var model = sheet.Drawing.App.Reference(modelPath);
        // The template, BOM type, configuration and numbering are ignored. The table always has
        // these three columns, with one row for each distinct component path. SolidWorks instead
        // builds the columns from the template.
        var rows = model?.Components.Count > 0
            ? model.Components.GroupBy(c => c.GetPathName()).Select((g, i) => new[] { (i + 1).ToString(), Path.GetFileNameWithoutExtension(g.Key), g.Count().ToString() }).ToList()
            : [["1", Path.GetFileNameWithoutExtension(modelPath), "1"]];
        var table = new Table(sheet.Drawing, rows.Count + 1, 3) { Title = "BOM" };
        string[] titles = ["ITEM NO.", "PART NUMBER", "QTY."];
        for (var c = 0; c < 3; c++) table.set_Text2(0, c, false, titles[c]);
        for (var r = 0; r < rows.Count; r++)
        for (var c = 0; c < 3; c++)
            table.set_Text2(r + 1, c, false, rows[r][c]);
        Tables.Add(table);
        sheet.Drawing.Changed();
        return table;
    }
}

public sealed class Note(string text, double x, double y) : StandInObject
{
    private static int _count;

    protected override string[] Kinds => ["INote", "Note"];

    public string Text { get; set; } = text;

    public string Name { get; } = "DetailItem" + ++_count;

    public string GetName() => Name;

    public string GetText() => Text;

    public double Angle { get; set; }

    public bool SetText(string value)
    {
        Text = value;
        return true;
    }

    private double[] _at = [x, y];

    public double[] GetTextPoint2() => [_at[0], _at[1], 0];

    internal void MoveTo(double toX, double toY) => _at = [toX, toY];

    /// <summary>The note's annotation: its name and where it sits on the sheet.</summary>
    public NoteAnnotation GetAnnotation() => _annotation ??= new NoteAnnotation(this);

    private NoteAnnotation? _annotation;
}

/// <summary>A note's annotation: named as the note, shown where the note sits.</summary>
public sealed class NoteAnnotation(Note note) : StandInObject
{
    protected override string[] Kinds => ["IAnnotation", "Annotation"];

    public string GetName() => note.Name;

    public double[] GetPosition() => note.GetTextPoint2();

    public bool SetPosition2(double x, double y, double z)
    {
        note.MoveTo(x, y);
        return true;
    }

    public int Visible { get; set; } = (int)swAnnotationVisibilityState_e.swAnnotationVisible;
}

/// <summary>Transforms as their 16 numbers (rotation 3x3, translation, scale, unused), the layout the callers read.</summary>
public sealed class MathUtility : StandInObject
{
    protected override string[] Kinds => ["IMathUtility", "MathUtility"];

    public Transform CreateTransform(double[] data) => new(data);
}

public sealed class Transform(double[] data) : StandInObject
{
    protected override string[] Kinds => ["IMathTransform", "MathTransform"];

    public double[] ArrayData => data;

    /// <summary>The inverse of a rigid transform: the rotation transposed, the translation turned back.</summary>
    public Transform Inverse()
    {
        if (data.Length < 12) return new Transform(data);
        var r = new double[16];
        Array.Copy(data, r, data.Length);
        for (var i = 0; i < 3; i++)
        for (var j = 0; j < 3; j++)
            r[i * 3 + j] = data[j * 3 + i];
        for (var j = 0; j < 3; j++)
            r[9 + j] = -(r[j] * data[9] + r[3 + j] * data[10] + r[6 + j] * data[11]);
        return new Transform(r);
    }
}

/// <summary>A vector as its numbers (a model view's translation).</summary>
public sealed class Vector(double[] data) : StandInObject
{
    protected override string[] Kinds => ["IMathVector", "MathVector"];

    public double[] ArrayData => data;
}

/// <summary>A document window's model view. Nothing is drawn: it holds the camera it is given, the front view
/// (identity orientation, no translation, scale 1) to begin with.</summary>
public sealed class ModelView : StandInObject
{
    protected override string[] Kinds => ["IModelView", "ModelView"];

    public Transform Orientation3 { get; set; } = new([1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0]);

    public Vector Translation3 { get; set; } = new([0, 0, 0]);

    public double Scale2 { get; set; } = 1;

    public int DisplayMode { get; set; }
}

/// <summary>A table annotation: cells of text, with column titles in row 0.</summary>
public sealed class Table : StandInObject
{
    private readonly Document _doc;
    private readonly List<List<string>> _cells = new();

    public Table(Document doc, int rows, int columns)
    {
        _doc = doc;
        for (var r = 0; r < rows; r++) _cells.Add(Enumerable.Repeat("", columns).ToList());
    }

    protected override string[] Kinds => Title == "BOM"
        ? ["ITableAnnotation", "TableAnnotation", "IBomTableAnnotation", "BomTableAnnotation"]
        : ["ITableAnnotation", "TableAnnotation"];

    public string Title { get; set; } = "";

    public bool TitleVisible { get; set; }

    public int RowCount => _cells.Count;

    public int TotalRowCount => _cells.Count;

    public int ColumnCount => _cells.FirstOrDefault()?.Count ?? 0;

    public int TotalColumnCount => ColumnCount;

    private bool In(int row, int column) => row >= 0 && row < RowCount && column >= 0 && column < ColumnCount;

    public string get_Text2(int row, int column, bool includeHidden) => In(row, column) ? _cells[row][column] : "";

    public string get_DisplayedText2(int row, int column, bool includeHidden) => get_Text2(row, column, includeHidden);

    public void set_Text2(int row, int column, bool includeHidden, string text)
    {
        if (!In(row, column)) return;
        _cells[row][column] = text ?? "";
        _doc.Changed();
    }

    public string GetColumnTitle(int column) => get_Text2(0, column, false);

    public bool SetColumnTitle(int column, string title)
    {
        if (!In(0, column)) return false;
        set_Text2(0, column, false, title);
        return true;
    }

    public bool IsCellTextEditable(int row, int column) => In(row, column);

    /// <summary>Position 0 inserts before the reference row, anything else after it.</summary>
    public bool InsertRow(int position, int referenceRow)
    {
        if (referenceRow < 0 || referenceRow >= RowCount) return false;
        _cells.Insert(position == 0 ? referenceRow : referenceRow + 1, Enumerable.Repeat("", ColumnCount).ToList());
        _doc.Changed();
        return true;
    }

    public bool DeleteRow2(int row, bool ignoreHidden)
    {
        if (row < 0 || row >= RowCount) return false;
        _cells.RemoveAt(row);
        _doc.Changed();
        return true;
    }

    public bool InsertColumn2(int position, int referenceColumn, string title, int widthStyle)
    {
        if (referenceColumn < 0 || referenceColumn >= ColumnCount) return false;
        var at = position == 0 ? referenceColumn : referenceColumn + 1;
        foreach (var row in _cells) row.Insert(at, "");
        if (RowCount > 0) _cells[0][at] = title ?? "";
        _doc.Changed();
        return true;
    }

    public bool DeleteColumn(int column)
    {
        if (column < 0 || column >= ColumnCount) return false;
        foreach (var row in _cells) row.RemoveAt(column);
        _doc.Changed();
        return true;
    }
}
