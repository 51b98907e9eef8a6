// Stand-in for SolidWorks (the host CAD system, not rebuilt): a plain in-memory application, not the real one.
// Assemblies (components and mates) and drawings (sheets, views, notes), and the math utility's transforms.
using SolidWorks.Interop.swconst;

namespace SolidWorks.Interop.sldworks.StandIn;

public sealed partial class Document
{
    // ---- assemblies ----

    public List<Component> GetComponents(bool topLevelOnly) => Components.ToList();

    public int GetComponentCount(bool topLevelOnly) => Components.Count;

    public Component? GetComponentByName(string name) =>
        Components.FirstOrDefault(c => string.Equals(c.Name2, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Inserts a component of the model at the path (opened, or an empty model of its type) at a point.</summary>
    public Component? AddComponent5(string path, int configOption, string configuration, bool useConfigForPartReferences, string partConfig, double x, double y, double z)
    {
        if (Type != swDocumentTypes_e.swDocASSEMBLY || App.Reference(path) == null) return null;
        var baseName = Path.GetFileNameWithoutExtension(path);
        var n = Components.Count(c => c.BaseName == baseName) + 1;
        var component = new Component(this, path, baseName, baseName + "-" + n) { Transform = [1, 0, 0, 0, 1, 0, 0, 0, 1, x, y, z, 1, 0, 0, 0] };
        Components.Add(component);
        Changed();
        Raise("AddItemNotify", (int)swSelectType_e.swSelCOMPONENTS, component.Name2);
        return component;
    }

    /// <summary>A mate between the selected entities, recorded as a feature in the tree.</summary>
    public FeatureNode? AddMate5(int mateType, int align, bool flip, double distance, double distanceUpper, double distanceLower,
        double gearNumerator, double gearDenominator, double angle, double angleUpper, double angleLower, bool forPositioningOnly,
        bool lockRotation, int widthOption, out int errorStatus)
    {
        errorStatus = 0;
        if (Type != swDocumentTypes_e.swDocASSEMBLY || SelectionManager.Items.Count < 2)
        {
            errorStatus = 1;
            return null;
        }
        var mate = FeatureManager.OnSelection("Mate", "MateCoincident", ("D1", distance, false), ("D2", angle, true));
        mate.Data["MateType"] = mateType;
        mate.Data["Align"] = align;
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
        var list = (components as IEnumerable<object> ?? []).Select(RecordOf).OfType<Component>().ToList();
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
        if (Type != swDocumentTypes_e.swDocDRAWING || get_Sheet(name) != null) return false;
        CurrentSheet = new Sheet(this, string.IsNullOrEmpty(name) ? "Sheet" + (Sheets.Count + 1) : name) { Width = width, Height = height };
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

    public List<object> GetViews() => Sheets.Select(s => (object)new object[] { s.Proxy }.Concat(s.Views.Select(v => v.Proxy)).ToArray()).ToList();

    public DrawingView? GetFirstView() => GetCurrentSheet()?.Views.FirstOrDefault();

    public Note? CreateText2(string text, double x, double y, double z, double height, double angle)
    {
        var sheet = GetCurrentSheet();
        if (sheet == null) return null;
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

    public string GetPathName() => path;

    public string ReferencedConfiguration => "Default";

    public bool IsFixed() => Fixed;

    public bool IsVirtual => false;

    public bool ExcludeFromBOM => false;

    public bool IsEnvelope() => false;

    public int GetSuppression2() => _suppression;

    public int GetSuppression() => _suppression;

    public bool IsSuppressed() => _suppression == (int)swComponentSuppressionState_e.swComponentSuppressed;

    public int SetSuppression2(int state)
    {
        _suppression = state;
        assembly.Changed();
        return 1;
    }

    /// <summary>The component's model (loaded with the assembly); none while the component is suppressed.</summary>
    public Document? GetModelDoc2() => IsSuppressed() ? null : assembly.App.Reference(path);

    public FeatureNode? FirstFeature() => GetModelDoc2()?.FirstFeature();

    public FeatureNode? FeatureByName(string name) => GetModelDoc2()?.FeatureByName(name);

    public List<Component> GetChildren() => new();

    public bool Select2(bool append, int mark) => assembly.SelectionManager.Select(this, append, mark);

    public bool Select4(bool append, SelectData? data, bool noPopup) => assembly.SelectionManager.Select(this, append, data?.Mark ?? 0);
}

public sealed class Sheet(Document drawing, string name) : StandInObject
{
    private string _name = name;

    protected override string[] Kinds => ["ISheet", "Sheet"];

    public string Name => _name;

    public double Width { get; set; } = 0.42;

    public double Height { get; set; } = 0.297;

    public List<DrawingView> Views { get; } = new();

    public List<Note> Notes { get; } = new();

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

    public List<DrawingView> GetViews() => Views.ToList();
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

    public string GetOrientationName() => orientation;

    public double[] Position { get; set; } = [x, y];

    public List<Note> Notes { get; } = new();

    public Sheet Sheet => sheet;
}

public sealed class Note(string text, double x, double y) : StandInObject
{
    protected override string[] Kinds => ["INote", "Note"];

    public string Text { get; set; } = text;

    public string GetText() => Text;

    public bool SetText(string value)
    {
        Text = value;
        return true;
    }

    public double[] GetTextPoint2() => [x, y, 0];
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
