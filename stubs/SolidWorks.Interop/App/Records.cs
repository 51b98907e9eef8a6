// Stand-in for SolidWorks (the host CAD system, not rebuilt): a plain in-memory application, not the real one.
// A document's selection, custom properties, equations and global variables, and configurations.
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using SolidWorks.Interop.swconst;

namespace SolidWorks.Interop.sldworks.StandIn;

/// <summary>What is selected in a document, in order, each with its mark (the selection manager).</summary>
public sealed class SelectionSet(Document doc) : StandInObject
{
    /// <summary>
    /// Keeps a document's selection, custom properties, equations and configurations as plain
    /// in-memory lists, and reports each change back to the document through Selected, Changed or
    /// EditRebuild3. Equations are read by a small recursive-descent parser, and evaluating them
    /// writes millimetre and degree results into the driven dimensions as metres and radians.
    /// </summary>
    protected override string[] Kinds => ["ISelectionMgr", "SelectionMgr"];

    /// <summary>Each selected item with its mark and, for a component's feature selected in an assembly, that component.</summary>
    public List<(StandInObject Item, int Mark, Component? In)> Items { get; } = new();

    internal void Clear()
    {
        if (Items.Count == 0) return;
        Items.Clear();
        doc.Selected();
    }

    internal void Forget(StandInObject item) => Items.RemoveAll(i => i.Item == item);

    internal bool Select(StandInObject item, bool append, int mark, Component? inComponent = null)
    {
        if (!append) Items.Clear();
        Items.RemoveAll(i => i.Item == item && i.In == inComponent);
        Items.Add((item, mark, inComponent));
        doc.Selected();
        return true;
    }

    /// <summary>Selects by name as SelectByID2 does: features, sketches and planes by name; "D1@Sketch1" dimensions;
    /// "Line1@Sketch1" segments; components by name; "Front Plane@Part1-1@Assem1" a component's feature.</summary>
    internal bool SelectByName(string name, string type, bool append, int mark)
    {
        var parts = (name ?? "").Split('@');
        var component = parts.Length >= 3 ? doc.GetComponentByName(parts[1]) : null;
        var item = component != null ? OfType(component.FeatureByName(parts[0]), (type ?? "").ToUpperInvariant()) : Resolve(name ?? "", (type ?? "").ToUpperInvariant());
        return item != null && Select(item, append, mark, component);
    }

    private StandInObject? Resolve(string name, string type)
    {
        switch (type)
        {
            case "DIMENSION":
                return doc.Parameter(name);
            case "COMPONENT":
                return doc.Components.FirstOrDefault(c => string.Equals(c.Name2, name.Split('@')[0], StringComparison.OrdinalIgnoreCase));
            case "SKETCHSEGMENT" or "EXTSKETCHSEGMENT":
                return doc.AllFeatures().OfType<Sketch>().SelectMany(s => s.Segments)
                    .FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
            case "DRAWINGVIEW":
                return doc.Sheets.SelectMany(s => s.Views).FirstOrDefault(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));
            case "SHEET":
                return doc.Sheets.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
        }
        var featureName = name.Split('@')[0];
        return OfType(doc.FeatureByName(name) ?? doc.FeatureByName(featureName), type);
    }

    private static StandInObject? OfType(FeatureNode? feature, string type)
    {
        if (feature == null) return null;
        return type switch
        {
            "PLANE" => feature.TypeName == "RefPlane" ? feature : null,
            "SKETCH" => feature is Sketch ? feature : null,
            _ => feature,
        };
    }

    public int GetSelectedObjectCount2(int mark) => Items.Count(i => mark == -1 || i.Mark == mark);

    private (StandInObject Item, int Mark, Component? In)? At(int index, int mark)
    {
        var items = Items.Where(i => mark == -1 || i.Mark == mark).ToList();
        return index >= 1 && index <= items.Count ? items[index - 1] : null;
    }

    public StandInObject? GetSelectedObject6(int index, int mark) => At(index, mark)?.Item;

    public int GetSelectedObjectMark(int index) => At(index, -1)?.Mark ?? 0;

    public int GetSelectedObjectType3(int index, int mark) => At(index, mark)?.Item switch
    {
        Sketch => (int)swSelectType_e.swSelSKETCHES,
        FeatureNode { TypeName: "RefPlane" } => (int)swSelectType_e.swSelDATUMPLANES,
        FeatureNode => (int)swSelectType_e.swSelBODYFEATURES,
        Dimension => (int)swSelectType_e.swSelDIMENSIONS,
        SketchSegment => (int)swSelectType_e.swSelSKETCHSEGS,
        SketchPoint => (int)swSelectType_e.swSelSKETCHPOINTS,
        Component => (int)swSelectType_e.swSelCOMPONENTS,
        DrawingView => (int)swSelectType_e.swSelDRAWINGVIEWS,
        _ => 0,
    };

    public Component? GetSelectedObjectsComponent4(int index, int mark) => At(index, mark) is { } at ? at.In ?? at.Item as Component : null;

    public SelectData CreateSelectData() => new();

    /// <summary>Takes the items at the given (1-based) indexes out of the selection.</summary>
    public void DeSelect2(int[] indexes, int mark)
    {
        var drop = indexes.Select(i => At(i, mark)?.Item).Where(i => i != null).ToList();
        Items.RemoveAll(i => drop.Contains(i.Item));
        doc.Selected();
    }

    public bool AddSelectionListObject(object target, SelectData data) =>
        RecordOf(target) is { } item && Select(item, true, data.Mark);
}

public sealed class SelectData : StandInObject
{
    protected override string[] Kinds => ["ISelectData", "SelectData"];

    public int Mark { get; set; }
}

/// <summary>The custom properties of a file or of one configuration.</summary>
public sealed class CustomProperties(Document doc) : StandInObject
{
    private readonly List<(string Name, int Type, string Value)> _items = new();

    protected override string[] Kinds => ["ICustomPropertyManager", "CustomPropertyManager"];

    private int IndexOf(string name) => _items.FindIndex(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Adds a property; an existing one is replaced (option DeleteAndAdd or ReplaceValue) or kept (any other option).</summary>
    public int Add3(string name, int type, string value, int option)
    {
        if (string.IsNullOrWhiteSpace(name)) return (int)swCustomInfoAddResult_e.swCustomInfoAddResult_GenericFail;
        var i = IndexOf(name);
        if (i >= 0)
        {
            if (option == (int)swCustomPropertyAddOption_e.swCustomPropertyReplaceValue) _items[i] = (_items[i].Name, _items[i].Type, value ?? "");
            else if (option == (int)swCustomPropertyAddOption_e.swCustomPropertyDeleteAndAdd) _items[i] = (name, type, value ?? "");
            else return (int)swCustomInfoAddResult_e.swCustomInfoAddResult_GenericFail;
        }
        else _items.Add((name, type, value ?? ""));
        doc.Changed();
        return (int)swCustomInfoAddResult_e.swCustomInfoAddResult_AddedOrChanged;
    }

    public int Set2(string name, string value)
    {
        var i = IndexOf(name);
        if (i < 0) return 1;
        _items[i] = (_items[i].Name, _items[i].Type, value ?? "");
        doc.Changed();
        return 0;
    }

    public int Delete2(string name)
    {
        var i = IndexOf(name);
        if (i < 0) return (int)swCustomInfoDeleteResult_e.swCustomInfoDeleteResult_NotPresent;
        _items.RemoveAt(i);
        doc.Changed();
        return (int)swCustomInfoDeleteResult_e.swCustomInfoDeleteResult_OK;
    }

    /// <summary>The value as written, and resolved: $PRP:"name" references to other properties are replaced.</summary>
    public int Get6(string name, bool useCached, out string value, out string resolved, out bool wasResolved, out bool linked)
    {
        // Here useCached is ignored and linked is always false, whereas in SolidWorks useCached
        // picks cached over freshly evaluated values and linked reports a link to a parent part.
        linked = false;
        var i = IndexOf(name);
        if (i < 0)
        {
            value = resolved = "";
            wasResolved = false;
            return (int)swCustomInfoGetResult_e.swCustomInfoGetResult_NotPresent;
        }
        value = _items[i].Value;
        resolved = Regex.Replace(value, "\\$PRP:\"([^\"]*)\"", m => IndexOf(m.Groups[1].Value) is var j and >= 0 && j != i ? _items[j].Value : m.Value);
        wasResolved = true;
        return 0;
    }

    public bool Get4(string name, bool useCached, out string value, out string resolved) =>
        Get6(name, useCached, out value, out resolved, out _, out _) != (int)swCustomInfoGetResult_e.swCustomInfoGetResult_NotPresent;

    public void Get3(string name, bool useCached, out string value, out string resolved) => Get4(name, useCached, out value, out resolved);

    public int Get5(string name, bool useCached, out string value, out string resolved, out bool wasResolved) =>
        Get6(name, useCached, out value, out resolved, out wasResolved, out _);

    public string[] GetNames() => _items.Select(p => p.Name).ToArray();

    public int Count => _items.Count;

    public int GetType2(string name) => IndexOf(name) is var i and >= 0 ? _items[i].Type : (int)swCustomInfoType_e.swCustomInfoUnknown;

    public int GetAll3(ref object names, ref object types, ref object values, ref object resolved, ref object linked)
    {
        names = _items.Select(p => p.Name).ToArray();
        types = _items.Select(p => p.Type).ToArray();
        values = _items.Select(p => p.Value).ToArray();
        // The resolved array gets the raw values unchanged, so $PRP references stay unreplaced,
        // unlike Get6 here and unlike SolidWorks, whose GetAll3 returns evaluated values; linked
        // is all zeros.
        resolved = _items.Select(p => p.Value).ToArray();
        linked = _items.Select(_ => 0).ToArray();
        return _items.Count;
    }

    internal JsonObject ToJson() => new(_items.Select(p => new KeyValuePair<string, JsonNode?>(p.Name, new JsonArray(p.Type, p.Value))));

    internal static CustomProperties FromJson(Document doc, JsonObject? json)
    {
        var properties = new CustomProperties(doc);
        foreach (var p in json ?? new JsonObject())
            properties._items.Add((p.Key, (int?)p.Value?[0] ?? 30, (string?)p.Value?[1] ?? ""));
        return properties;
    }
}

/// <summary>
/// Equations and global variables, as written ("\"Width\" = 40", "\"D1@Boss-Extrude1\" = \"Width\" * 2"). Evaluating
/// them sets the dimensions they drive (the document's units: millimetres and degrees).
/// </summary>
public sealed class Equations(Document doc) : StandInObject
{
    protected override string[] Kinds => ["IEquationMgr", "EquationMgr"];

    public List<string> All { get; } = new();

    public int GetCount() => All.Count;

    public int Add(int index, string equation) => Add3(index, equation, true, 0, null);

    public int Add2(int index, string equation, bool solve) => Add3(index, equation, solve, 0, null);

    /// <summary>Inserts at the index (-1 or past the end appends) and returns where it went, or -1 when it does not parse.</summary>
    public int Add3(int index, string equation, bool solve, int configOption, object? configNames)
    {
        // configOption and configNames are ignored, so every equation holds for all
        // configurations, unlike SolidWorks, where these choose which configurations it applies
        // to.
        if (Split(equation) == null) return -1;
        var at = index < 0 || index > All.Count ? All.Count : index;
        All.Insert(at, equation.Trim());
        if (solve) EvaluateAll();
        doc.Changed();
        return at;
    }

    public void Delete(int index)
    {
        if (index < 0 || index >= All.Count) return;
        All.RemoveAt(index);
        doc.Changed();
    }

    public string get_Equation(int index) => index >= 0 && index < All.Count ? All[index] : "";

    public string Equation(int index) => get_Equation(index);

    public void set_Equation(int index, string equation)
    {
        if (index < 0 || index >= All.Count || Split(equation) == null) return;
        All[index] = equation.Trim();
        EvaluateAll();
        doc.Changed();
    }

    public bool get_GlobalVariable(int index) => Split(get_Equation(index)) is { } e && !e.Target.Contains('@');

    public double get_Value(int index) => Split(get_Equation(index)) is { } e ? Evaluate(e.Expression) : 0;

    /// <summary>
    /// Always 0 in this stub, whatever the equations hold, whereas in SolidWorks this reports the
    /// equations' status.
    /// </summary>
    public int Status => 0;

    public void EvaluateAll()
    {
        foreach (var equation in All)
        {
            if (Split(equation) is not { } e || !e.Target.Contains('@')) continue;
            var value = Evaluate(e.Expression);
            if (double.IsNaN(value) || doc.Parameter(e.Target) is not { } dimension) continue;
            dimension.SystemValue = dimension.Angular ? value * Math.PI / 180 : value / 1000;
        }
    }

    private static (string Target, string Expression)? Split(string equation)
    {
        var m = Regex.Match(equation ?? "", "^\\s*\"([^\"]+)\"\\s*=\\s*(.+)$");
        return m.Success ? (m.Groups[1].Value, m.Groups[2].Value) : null;
    }

    /// <summary>The value of an expression: numbers (a unit suffix mm, cm, m, in, deg, rad), quoted names of global variables
    /// or dimensions, + - * / ^, parentheses and the usual functions. NaN when it cannot be read.</summary>
    private double Evaluate(string expression, int depth = 0)
    {
        try
        {
            return new Reader(expression, name => Lookup(name, depth)).Read();
        }
        catch (FormatException)
        {
            return double.NaN;
        }
    }

    private double Lookup(string name, int depth)
    {
        if (depth > 20) throw new FormatException("circular");
        foreach (var equation in All)
            if (Split(equation) is { } e && string.Equals(e.Target, name, StringComparison.OrdinalIgnoreCase))
                return Evaluate(e.Expression, depth + 1);
        if (doc.Parameter(name) is { } d) return d.Value;
        throw new FormatException("unknown name " + name);
    }

    private sealed class Reader(string text, Func<string, double> lookup)
    {
        private int _at;

        public double Read()
        {
            var value = Sum();
            Skip();
            if (_at < text.Length) throw new FormatException("trailing text");
            return value;
        }

        private void Skip()
        {
            while (_at < text.Length && char.IsWhiteSpace(text[_at])) _at++;
        }

        private bool Take(char c)
        {
            Skip();
            if (_at < text.Length && text[_at] == c)
            {
                _at++;
                return true;
            }
            return false;
        }

        private double Sum()
        {
            var value = Product();
            while (true)
            {
                if (Take('+')) value += Product();
                else if (Take('-')) value -= Product();
                else return value;
            }
        }

        private double Product()
        {
            var value = Power();
            while (true)
            {
                if (Take('*')) value *= Power();
                else if (Take('/')) value /= Power();
                else return value;
            }
        }

        private double Power()
        {
            var value = Unary();
            return Take('^') ? Math.Pow(value, Power()) : value;
        }

        private double Unary() => Take('-') ? -Unary() : Take('+') ? Unary() : Atom();

        private double Atom()
        {
            Skip();
            if (Take('(')) return Closed(Sum());
            if (_at >= text.Length) throw new FormatException("end of expression");
            if (text[_at] == '"')
            {
                var end = text.IndexOf('"', _at + 1);
                if (end < 0) throw new FormatException("open quote");
                var name = text.Substring(_at + 1, end - _at - 1);
                _at = end + 1;
                return lookup(name);
            }
            var start = _at;
            if (char.IsDigit(text[_at]) || text[_at] == '.')
            {
                while (_at < text.Length && (char.IsDigit(text[_at]) || text[_at] == '.')) _at++;
                if (_at < text.Length && (text[_at] == 'e' || text[_at] == 'E') && _at + 1 < text.Length && (char.IsDigit(text[_at + 1]) || text[_at + 1] == '-'))
                {
                    _at += 2;
                    while (_at < text.Length && char.IsDigit(text[_at])) _at++;
                }
                var number = double.Parse(text.Substring(start, _at - start), CultureInfo.InvariantCulture);
                var unitStart = _at;
                while (_at < text.Length && char.IsLetter(text[_at])) _at++;
                return text.Substring(unitStart, _at - unitStart).ToLowerInvariant() switch
                {
                    "" or "mm" or "deg" => number,
                    "cm" => number * 10,
                    "m" => number * 1000,
                    "in" => number * 25.4,
                    "rad" => number * 180 / Math.PI,
                    _ => throw new FormatException("unit"),
                };
            }
            while (_at < text.Length && char.IsLetter(text[_at])) _at++;
            var function = text.Substring(start, _at - start).ToLowerInvariant();
            if (function == "pi") return Math.PI;
            if (!Take('(')) throw new FormatException("unexpected " + function);
            var arg = Closed(Sum());
            return function switch
            {
                "sin" => Math.Sin(arg * Math.PI / 180),
                "cos" => Math.Cos(arg * Math.PI / 180),
                "tan" => Math.Tan(arg * Math.PI / 180),
                "sqr" or "sqrt" => Math.Sqrt(arg),
                "abs" => Math.Abs(arg),
                "int" => Math.Truncate(arg),
                "exp" => Math.Exp(arg),
                "log" => Math.Log(arg),
                _ => throw new FormatException("function " + function),
            };
        }

        private double Closed(double value) => Take(')') ? value : throw new FormatException("missing )");
    }
}

/// <summary>A document's configurations and which one is active.</summary>
public sealed class ConfigurationManager(Document doc) : StandInObject
{
    private readonly List<Configuration> _configurations = new();

    protected override string[] Kinds => ["IConfigurationManager", "ConfigurationManager"];

    public Configuration Active { get; private set; } = null!;

    public Configuration ActiveConfiguration => Active;

    internal List<string> Names() => _configurations.Select(c => c.Name).ToList();

    internal Configuration? Find(string name) => _configurations.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));

    internal Configuration Add(string name)
    {
        var configuration = new Configuration(doc, name);
        _configurations.Add(configuration);
        Active ??= configuration;
        return configuration;
    }

    internal bool Delete(string name)
    {
        var configuration = Find(name);
        if (configuration == null || configuration == Active) return false;
        _configurations.Remove(configuration);
        doc.Changed();
        return true;
    }

    internal bool Show(string name)
    {
        var configuration = Find(name);
        if (configuration == null) return false;
        Active = configuration;
        doc.EditRebuild3();
        return true;
    }
}

public sealed class Configuration(Document doc, string name) : StandInObject
{
    private string _name = name;

    protected override string[] Kinds => ["IConfiguration", "Configuration"];

    /// <summary>A name another configuration has is refused.</summary>
    public string Name
    {
        get => _name;
        set
        {
            if (string.IsNullOrWhiteSpace(value) || doc.ConfigurationManager.Find(value) is { } other && other != this) return;
            _name = value;
            doc.Changed();
        }
    }

    /// <summary>
    /// The resolve argument is ignored and a new root component is built on each call, whereas in
    /// SolidWorks resolve set to true resolves lightweight components.
    /// </summary>
    public Component? GetRootComponent3(bool resolve) => doc.Type == swDocumentTypes_e.swDocASSEMBLY
        ? new Component(doc, doc.GetPathName(), Path.GetFileNameWithoutExtension(doc.GetTitle()), "") { IsRoot = true }
        : null;

    public CustomProperties CustomPropertyManager => doc.Extension.get_CustomPropertyManager(_name);
}
