// Stand-in for SolidWorks (the host CAD system, not rebuilt): a plain in-memory application, not the real one.
// A part, assembly or drawing document: its feature tree, selection, custom properties, equations, configurations,
// material and what it was saved as. On disk a document is the stand-in's own small JSON file.
using System.Text.Json.Nodes;
using SolidWorks.Interop.swconst;

namespace SolidWorks.Interop.sldworks.StandIn;

public sealed partial class Document : StandInObject
{
    private readonly Application _app;
    private readonly swDocumentTypes_e _type;
    private readonly Dictionary<string, int> _nameCounters = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<int, object> _preferences = new();
    private string _path;
    private string _title;
    private bool _dirty;

    public Document(Application app, swDocumentTypes_e type, string path, string title)
    {
        _app = app;
        _type = type;
        _path = path;
        _title = title;
        Extension = new DocumentExtension(this);
        FeatureManager = new FeatureManager(this);
        SketchManager = new SketchManager(this);
        SelectionManager = new SelectionSet(this);
        Equations = new Equations(this);
        ConfigurationManager = new ConfigurationManager(this);
        ConfigurationManager.Add("Default");
        // A new document is MMGS: millimetres, degrees, two decimals.
        _preferences[(int)swUserPreferenceIntegerValue_e.swUnitSystem] = (int)swUnitSystem_e.swUnitSystem_MMGS;
        _preferences[(int)swUserPreferenceIntegerValue_e.swUnitsLinear] = (int)swLengthUnit_e.swMM;
        _preferences[(int)swUserPreferenceIntegerValue_e.swUnitsAngular] = (int)swAngleUnit_e.swDEGREES;
        _preferences[(int)swUserPreferenceIntegerValue_e.swUnitsLinearDecimalPlaces] = 2;
        if (type != swDocumentTypes_e.swDocDRAWING)
        {
            Add(new FeatureNode(this, "Front Plane", "RefPlane"));
            Add(new FeatureNode(this, "Top Plane", "RefPlane"));
            Add(new FeatureNode(this, "Right Plane", "RefPlane"));
            Add(new FeatureNode(this, "Origin", "OriginProfileFeature"));
            if (type == swDocumentTypes_e.swDocASSEMBLY) Add(new FeatureNode(this, "Mates", "MateGroup"));
        }
        else
        {
            Sheets.Add(new Sheet(this, "Sheet1"));
        }
        _dirty = false;
    }

    protected override string[] Kinds => _type switch
    {
        swDocumentTypes_e.swDocASSEMBLY => ["IModelDoc2", "ModelDoc2", "IAssemblyDoc", "AssemblyDoc"],
        swDocumentTypes_e.swDocDRAWING => ["IModelDoc2", "ModelDoc2", "IDrawingDoc", "DrawingDoc"],
        _ => ["IModelDoc2", "ModelDoc2", "IPartDoc", "PartDoc"],
    };

    public Application App => _app;

    public swDocumentTypes_e Type => _type;

    /// <summary>The top-level feature tree, in order.</summary>
    public List<FeatureNode> Features { get; } = new();

    public DocumentExtension Extension { get; }

    /// <summary>The model view of the document's window.</summary>
    public ModelView ActiveView { get; } = new();

    public FeatureManager FeatureManager { get; }

    public SketchManager SketchManager { get; }

    public SelectionSet SelectionManager { get; }

    public Equations Equations { get; }

    public ConfigurationManager ConfigurationManager { get; }

    /// <summary>Custom properties: "" is the file's own, other keys a configuration's.</summary>
    public Dictionary<string, CustomProperties> Properties { get; } = new(StringComparer.OrdinalIgnoreCase);

    public string Material { get; set; } = "";

    public string MaterialDatabase { get; set; } = "";

    /// <summary>Colour and light: red, green, blue, ambient, diffuse, specular, shininess, transparency, emission (0..1).</summary>
    public double[] MaterialPropertyValues
    {
        get => _appearance;
        set
        {
            _appearance = value ?? [];
            Changed();
        }
    }

    private double[] _appearance = [0.792, 0.820, 0.933, 1, 1, 0.5, 0.3125, 0, 0];

    public List<Component> Components { get; } = new();

    public List<Sheet> Sheets { get; } = new();

    // ---- identity ----

    public int KindCode() => (int)_type;

    public string GetTitle() => _title;

    public void SetTitle2(string title) => _title = title;

    public string GetPathName() => _path;

    public bool GetSaveFlag() => _dirty;

    /// <summary>
    /// Always false in this stub, unlike SolidWorks, which reports whether the document was opened
    /// read-only.
    /// </summary>
    public bool IsOpenedReadOnly() => false;

    public bool Visible { get; set; } = true;

    // ---- the feature tree ----

    public FeatureNode? FirstFeature() => Features.FirstOrDefault();

    public int GetFeatureCount() => AllFeatures().Count();

    public FeatureNode? FeatureByName(string name) => AllFeatures().FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));

    public IEnumerable<FeatureNode> AllFeatures() => Features.SelectMany(f => new[] { f }.Concat(f.SubFeatures));

    internal FeatureNode? After(FeatureNode feature)
    {
        var i = Features.IndexOf(feature);
        return i >= 0 && i + 1 < Features.Count ? Features[i + 1] : null;
    }

    /// <summary>The next free name of a feature kind ("Sketch" gives Sketch1, Sketch2, ...).</summary>
    internal string NextName(string baseName)
    {
        _nameCounters.TryGetValue(baseName, out var n);
        string name;
        do name = baseName + ++n;
        while (FeatureByName(name) != null);
        _nameCounters[baseName] = n;
        return name;
    }

    internal T Add<T>(T feature) where T : FeatureNode
    {
        Features.Add(feature);
        Changed();
        Raise("AddItemNotify", (int)swSelectType_e.swSelBODYFEATURES, feature.Name);
        return feature;
    }

    /// <summary>Takes a feature out of the tree; its absorbed features (a boss's sketch) stay, in its place, unless
    /// <paramref name="withAbsorbed"/>.</summary>
    internal bool Delete(FeatureNode feature, bool withAbsorbed = true)
    {
        var at = Features.IndexOf(feature);
        if (at >= 0)
        {
            Features.RemoveAt(at);
            if (!withAbsorbed) Features.InsertRange(at, feature.SubFeatures);
        }
        else
        {
            var owner = Features.FirstOrDefault(f => f.SubFeatures.Contains(feature));
            if (owner == null) return false;
            owner.SubFeatures.Remove(feature);
        }
        SelectionManager.Forget(feature);
        Changed();
        Raise("DeleteItemNotify", (int)swSelectType_e.swSelBODYFEATURES, feature.Name);
        return true;
    }

    internal void Changed()
    {
        _dirty = true;
        Raise("ModifyNotify");
    }

    internal void Selected() => Raise("NewSelectionNotify");

    public int SwDocumentType() => (int)_type;

    /// <summary>The document's length unit (swLengthUnit_e).</summary>
    public int LengthUnit => GetUserPreferenceIntegerValue((int)swUserPreferenceIntegerValue_e.swUnitsLinear);

    /// <summary>
    /// Always false here, unlike SolidWorks, which reports whether the document was opened
    /// view-only.
    /// </summary>
    public bool IsOpenedViewOnly() => false;

    public void EditDelete() => Extension.DeleteSelection2((int)swDeleteSelectionOptions_e.swDelete_Absorbed);

    /// <summary>
    /// outward is ignored here, unlike SolidWorks, where it sets the side the shell grows to; only
    /// the thickness is kept, as D1.
    /// </summary>
    public void InsertFeatureShell(double thickness, bool outward) => FeatureManager.OnSelection("Shell", "Shell", ("D1", thickness, false));

    /// <summary>
    /// autoSize is ignored in this stub, unlike SolidWorks, where it sizes the new axis to the
    /// model.
    /// </summary>
    public bool InsertAxis2(bool autoSize) => FeatureManager.OnSelection("Axis", "RefAxis") != null;

    public string GetEntityName(object entity) => entity switch
    {
        FeatureNode f => f.Name,
        SketchSegment s => s.Name,
        Component c => c.Name2,
        _ => "",
    };

    // ---- dimensions and parameters ----

    /// <summary>A dimension on what is selected in the open sketch: a line's length, a circle's diameter, an arc's
    /// radius, or the distance between two selected points or lines.</summary>
    public DisplayDimension? AddDimension2(double x, double y, double z) => SketchDimension(null);

    public DisplayDimension? AddHorizontalDimension2(double x, double y, double z) => SketchDimension("h");

    public DisplayDimension? AddVerticalDimension2(double x, double y, double z) => SketchDimension("v");

    public DisplayDimension? AddDiameterDimension2(double x, double y, double z) => SketchDimension("d");

    public DisplayDimension? AddRadialDimension2(double x, double y, double z) => SketchDimension("r");

    private DisplayDimension? SketchDimension(string? kind)
    {
        var sketch = SketchManager.ActiveSketch;
        if (sketch == null) return null;
        var picked = SelectionManager.Items.Select(i => i.Item).ToList();
        var points = picked.SelectMany(i => i switch
        {
            SketchPoint p => new[] { p },
            SketchSegment { Kind: swSketchSegments_e.swSketchLINE } l when picked.Count > 1 => new[] { l.GetStartPoint2() },
            _ => Array.Empty<SketchPoint>(),
        }).ToList();
        double value;
        if (picked.Count == 1 && picked[0] is SketchSegment { Kind: swSketchSegments_e.swSketchARC } arc)
            value = kind == "r" || (kind == null && arc.Circle == 0) ? arc.Radius : 2 * arc.Radius;
        else if (picked.Count == 1 && picked[0] is SketchSegment { Kind: swSketchSegments_e.swSketchLINE } line)
            value = Distance(line.GetStartPoint2(), line.GetEndPoint2(), kind);
        else if (points.Count == 2)
            value = Distance(points[0], points[1], kind);
        else
            return null;
        var dimension = sketch.AddDimension(sketch.NextDimensionName(), value);
        SelectionManager.Clear();
        Changed();
        return dimension.Display;
    }

    private static double Distance(SketchPoint a, SketchPoint b, string? kind) => kind switch
    {
        "h" => Math.Abs(b.X - a.X),
        "v" => Math.Abs(b.Y - a.Y),
        _ => Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y)),
    };

    /// <summary>A dimension by its full name, "D1@Boss-Extrude1" (a trailing "@Part1.SLDPRT" is ignored).</summary>
    public Dimension? Parameter(string name)
    {
        var parts = (name ?? "").Split('@');
        if (parts.Length < 2) return null;
        var feature = FeatureByName(parts[1]);
        return feature?.Dimensions.FirstOrDefault(d => string.Equals(d.Name, parts[0], StringComparison.OrdinalIgnoreCase));
    }

    public Equations GetEquationMgr() => Equations;

    // ---- selection ----

    public bool ClearSelection2(bool all)
    {
        SelectionManager.Clear();
        return true;
    }

    public void DeleteSelection(bool confirm) => Extension.DeleteSelection2((int)swDeleteSelectionOptions_e.swDelete_Absorbed);

    // ---- sketch editing ----

    public void InsertSketch2(bool rebuild) => SketchManager.InsertSketch(rebuild);

    public void EditSketch() => SketchManager.EditSketch();

    /// <summary>
    /// No geometry is regenerated here: equations are re-evaluated and the result is always true,
    /// unlike SolidWorks, which rebuilds the model and reports a failed rebuild.
    /// </summary>
    public bool EditRebuild3()
    {
        Equations.EvaluateAll();
        Raise("RegenPostNotify");
        return true;
    }

    public bool ForceRebuild3(bool topOnly) => EditRebuild3();

    // ---- configurations ----

    public List<string> GetConfigurationNames() => ConfigurationManager.Names();

    public Configuration? GetConfigurationByName(string name) => ConfigurationManager.Find(name);

    /// <summary>
    /// The comment, alternate name and options are ignored in this stub, unlike SolidWorks, which
    /// stores them with the configuration.
    /// </summary>
    public Configuration? AddConfiguration3(string name, string comment, string alternateName, int options)
    {
        if (ConfigurationManager.Find(name) != null) return null;
        Changed();
        return ConfigurationManager.Add(name);
    }

    public bool DeleteConfiguration2(string name) => ConfigurationManager.Delete(name);

    public bool ShowConfiguration2(string name) => ConfigurationManager.Show(name);

    // ---- document preferences ----

    public bool GetUserPreferenceToggle(int key) => _preferences.TryGetValue(key, out var v) && v is bool b ? b : _app.GetUserPreferenceToggle(key);

    public void SetUserPreferenceToggle(int key, bool value) => _preferences[key] = value;

    public int GetUserPreferenceIntegerValue(int key) => _preferences.TryGetValue(key, out var v) && v is int i ? i : _app.GetUserPreferenceIntegerValue(key);

    internal void SetPreference(int key, object value) => _preferences[key] = value;

    internal T Preference<T>(int key, T fallback) => _preferences.TryGetValue(key, out var v) && v is T t ? t : fallback;

    // ---- material (parts) ----

    public string GetMaterialPropertyName2(string configuration, out string database)
    {
        database = MaterialDatabase;
        return Material;
    }

    public string GetMaterialPropertyName(out string database) => GetMaterialPropertyName2("", out database);

    public void SetMaterialPropertyName2(string configuration, string database, string material)
    {
        MaterialDatabase = database ?? "";
        Material = material ?? "";
        Changed();
    }

    // ---- saving and loading ----

    public bool Save3(int options, ref int errors, ref int warnings)
    {
        warnings = 0;
        if (string.IsNullOrEmpty(_path))
        {
            errors = 1;
            return false;
        }
        errors = 0;
        return SaveTo(_path, 0);
    }

    public bool SaveAs4(string path, int version, int options, ref int errors, ref int warnings) =>
        Extension.SaveAs(path, version, options, null!, ref errors, ref warnings);

    /// <summary>Writes the selected bodies to a new part file: with no geometry kernel, the part carries this document's features.</summary>
    public bool SaveToFile3(string path, int options, int bodyOptions, bool useCurrentFolder, string template, out int errors, out int warnings)
    {
        warnings = 0;
        errors = SelectionManager.Items.Any(i => i.Item is Body) ? 0 : 1;
        return errors == 0 && SaveTo(path, 0, asCopy: true);
    }

    /// <summary>The picture format a path's extension names; null for any other file.</summary>
    private static System.Drawing.Imaging.ImageFormat? PictureFormat(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".png" => System.Drawing.Imaging.ImageFormat.Png,
        ".jpg" or ".jpeg" => System.Drawing.Imaging.ImageFormat.Jpeg,
        ".bmp" => System.Drawing.Imaging.ImageFormat.Bmp,
        ".tif" or ".tiff" => System.Drawing.Imaging.ImageFormat.Tiff,
        _ => null,
    };

    /// <summary>Writes the document; unless it is a copy (or another type's file), the document is that file from now on.</summary>
    internal bool SaveTo(string path, int saveType, bool asCopy = false)
    {
        Raise("FileSaveNotify", path);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        if (PictureFormat(path) is { } picture)
        {
            // No renderer: a picture export is a blank page, a pixel per millimetre of the sheet (800 x 600 for a model).
            var sheet = Sheets.FirstOrDefault();
            using var bitmap = new System.Drawing.Bitmap(sheet == null ? 800 : (int)(sheet.Width * 1000), sheet == null ? 600 : (int)(sheet.Height * 1000));
            using (var graphics = System.Drawing.Graphics.FromImage(bitmap)) graphics.Clear(System.Drawing.Color.White);
            bitmap.Save(path, picture);
        }
        else File.WriteAllText(path, ToJson().ToJsonString());
        if (!asCopy && Application.TypeOfPath(path) == _type)
        {
            _path = Path.GetFullPath(path);
            _title = Path.GetFileName(path);
            _dirty = false;
        }
        _app.Used(Path.GetFullPath(path));
        Raise("FileSavePostNotify", saveType, path);
        return true;
    }

    /// <summary>
    /// An empty body in this stub, unlike SolidWorks, where closing a document releases it and
    /// raises close notifications.
    /// </summary>
    internal void Closed()
    {
    }

    private JsonObject ToJson() => new()
    {
        ["type"] = (int)_type,
        ["material"] = Material,
        ["materialDatabase"] = MaterialDatabase,
        ["appearance"] = new JsonArray(_appearance.Select(v => (JsonNode)v).ToArray()),
        ["configurations"] = new JsonArray(ConfigurationManager.Names().Select(n => (JsonNode)n!).ToArray()),
        ["features"] = new JsonArray(Features.Select(f => (JsonNode)f.ToJson()).ToArray()),
        ["properties"] = new JsonObject(Properties.Select(p => new KeyValuePair<string, JsonNode?>(p.Key, p.Value.ToJson()))),
        ["equations"] = new JsonArray(Equations.All.Select(e => (JsonNode)e!).ToArray()),
        ["components"] = new JsonArray(Components.Select(c => (JsonNode)new JsonObject
        {
            ["path"] = c.GetPathName(),
            ["name"] = c.Name2,
            ["fixed"] = c.Fixed,
            ["suppression"] = c.GetSuppression2(),
            ["transform"] = new JsonArray(c.Transform.Select(v => (JsonNode)v).ToArray()),
        }).ToArray()),
        ["sheets"] = new JsonArray(Sheets.Select(sheet => (JsonNode)new JsonObject
        {
            ["name"] = sheet.Name,
            ["width"] = sheet.Width,
            ["height"] = sheet.Height,
            ["properties"] = new JsonArray(sheet.PaperSize, sheet.TemplateIn, sheet.Scale1, sheet.Scale2, sheet.FirstAngle),
            ["views"] = new JsonArray(sheet.Views.Select(v => (JsonNode)new JsonObject
            {
                ["name"] = v.Name,
                ["model"] = v.GetReferencedModelName(),
                ["orientation"] = v.GetOrientationName(),
                ["x"] = v.Position[0],
                ["y"] = v.Position[1],
            }).ToArray()),
            ["notes"] = new JsonArray(sheet.Notes.Select(n => (JsonNode)new JsonArray(n.Text, n.GetTextPoint2()[0], n.GetTextPoint2()[1])).ToArray()),
        }).ToArray()),
    };

    /// <summary>Reads a file the stand-in wrote; any other file leaves the document empty.</summary>
    internal void Load(string path)
    {
        JsonObject? json;
        try
        {
            json = JsonNode.Parse(File.ReadAllText(path)) as JsonObject;
        }
        catch (Exception)
        {
            return;
        }
        if (json == null) return;
        Material = (string?)json["material"] ?? "";
        MaterialDatabase = (string?)json["materialDatabase"] ?? "";
        if (json["appearance"] is JsonArray appearance) _appearance = appearance.Select(v => (double?)v ?? 0).ToArray();
        foreach (var name in json["configurations"]?.AsArray() ?? new JsonArray())
            if (ConfigurationManager.Find((string)name!) == null) ConfigurationManager.Add((string)name!);
        if (json["features"] is JsonArray features)
        {
            Features.Clear();
            foreach (var f in features.OfType<JsonObject>()) Features.Add(FeatureNode.FromJson(this, f));
        }
        foreach (var p in json["properties"]?.AsObject() ?? new JsonObject())
            Properties[p.Key] = CustomProperties.FromJson(this, p.Value as JsonObject);
        foreach (var e in json["equations"]?.AsArray() ?? new JsonArray())
            Equations.All.Add((string)e!);
        foreach (var c in json["components"]?.AsArray().OfType<JsonObject>() ?? [])
        {
            var modelPath = (string?)c["path"] ?? "";
            var component = new Component(this, modelPath, Path.GetFileNameWithoutExtension(modelPath), (string?)c["name"] ?? "")
            {
                Fixed = (bool?)c["fixed"] ?? false,
                Transform = c["transform"]?.AsArray().Select(v => (double?)v ?? 0).ToArray() ?? [],
            };
            component.SetSuppression2((int?)c["suppression"] ?? 3);
            Components.Add(component);
        }
        if (json["sheets"] is JsonArray { Count: > 0 } sheets)
        {
            Sheets.Clear();
            foreach (var s in sheets.OfType<JsonObject>())
            {
                var sheet = new Sheet(this, (string?)s["name"] ?? "Sheet" + (Sheets.Count + 1));
                (sheet.Width, sheet.Height) = ((double?)s["width"] ?? sheet.Width, (double?)s["height"] ?? sheet.Height);
                if (s["properties"] is JsonArray { Count: 5 } p)
                    (sheet.PaperSize, sheet.TemplateIn, sheet.Scale1, sheet.Scale2, sheet.FirstAngle) = ((int)p[0]!, (int)p[1]!, (int)p[2]!, (int)p[3]!, (bool)p[4]!);
                foreach (var v in s["views"]?.AsArray().OfType<JsonObject>() ?? [])
                    sheet.Views.Add(new DrawingView(sheet, (string?)v["name"] ?? "", (string?)v["model"] ?? "", (string?)v["orientation"] ?? "", (double?)v["x"] ?? 0, (double?)v["y"] ?? 0));
                foreach (var n in s["notes"]?.AsArray().OfType<JsonArray>() ?? [])
                    sheet.Notes.Add(new Note((string?)n[0] ?? "", (double?)n[1] ?? 0, (double?)n[2] ?? 0));
                Sheets.Add(sheet);
            }
        }
        _dirty = false;
    }
}

/// <summary>The document's extension object: selection by name, custom properties, reorder, save-as.</summary>
public sealed class DocumentExtension(Document doc) : StandInObject
{
    protected override string[] Kinds => ["IModelDocExtension", "ModelDocExtension"];

    public Document Document => doc;

    /// <summary>
    /// Selection here is by name only, and the point, callout and option are ignored, unlike
    /// SolidWorks, which can also pick by the given coordinates.
    /// </summary>
    public bool SelectByID2(string name, string type, double x, double y, double z, bool append, int mark, object callout, int option) =>
        doc.SelectionManager.SelectByName(name, type, append, mark);

    public bool DeleteSelection2(int options)
    {
        var selected = doc.SelectionManager.Items.Select(i => i.Item).ToList();
        if (selected.Count == 0) return false;
        var deleted = false;
        foreach (var item in selected)
        {
            switch (item)
            {
                case FeatureNode f:
                    deleted |= doc.Delete(f, (options & (int)swDeleteSelectionOptions_e.swDelete_Absorbed) != 0);
                    break;
                case SketchSegment s:
                    deleted |= s.Sketch.Segments.Remove(s);
                    break;
                case Component c:
                    deleted |= doc.Components.Remove(c);
                    break;
            }
        }
        doc.SelectionManager.Clear();
        if (deleted) doc.Changed();
        return deleted;
    }

    /// <summary>A part's mass properties; null when it has no solid body.</summary>
    public MassProperty? CreateMassProperty2() =>
        doc.Type == swDocumentTypes_e.swDocPART && Body.Of(doc).Count > 0 ? new MassProperty(doc) : null;

    public FeatureNode? GetLastFeatureAdded() => doc.AllFeatures().LastOrDefault(f => f.Created > 0);

    private static int _references;
    private readonly Dictionary<StandInObject, int> _referenceOf = new();

    /// <summary>A stable reference to a recorded object: the same bytes each time it is asked for, unique across
    /// documents, and resolved back by this document's <see cref="GetObjectByPersistReference3"/>.</summary>
    public byte[]? GetPersistReference3(StandInObject? entity)
    {
        if (entity == null) return null;
        if (!_referenceOf.TryGetValue(entity, out var id)) _referenceOf[entity] = id = ++_references;
        return BitConverter.GetBytes(id);
    }

    /// <summary>The object a reference this document handed out names: status 0 when it resolves, 1 when it does not.</summary>
    public StandInObject? GetObjectByPersistReference3(byte[] reference, ref int status)
    {
        var id = reference is { Length: 4 } ? BitConverter.ToInt32(reference, 0) : 0;
        var entity = _referenceOf.FirstOrDefault(r => r.Value == id).Key;
        status = entity == null ? 1 : 0;
        return entity;
    }

    public bool ReorderFeature(string featureName, string anchorName, int position)
    {
        var feature = doc.Features.FirstOrDefault(f => string.Equals(f.Name, featureName, StringComparison.OrdinalIgnoreCase));
        var anchor = doc.Features.FirstOrDefault(f => string.Equals(f.Name, anchorName, StringComparison.OrdinalIgnoreCase));
        if (feature == null || anchor == null || feature == anchor) return false;
        doc.Features.Remove(feature);
        var at = doc.Features.IndexOf(anchor);
        // Move locations: 1 to the end, 2 before the anchor, 3 after it, 4 to the top (after the planes and origin).
        var top = doc.Features.FindLastIndex(f => f.Created == 0) + 1;
        doc.Features.Insert(position switch { 2 => at, 3 => at + 1, 4 => top, _ => doc.Features.Count }, feature);
        doc.Changed();
        return true;
    }

    public CustomProperties get_CustomPropertyManager(string configuration)
    {
        var key = configuration ?? "";
        if (!doc.Properties.TryGetValue(key, out var properties))
            doc.Properties[key] = properties = new CustomProperties(doc);
        return properties;
    }

    public bool SaveAs(string path, int version, int options, object exportData, ref int errors, ref int warnings)
    {
        errors = 0;
        warnings = 0;
        return doc.SaveTo(path, 1, (options & (int)swSaveAsOptions_e.swSaveAsOptions_Copy) != 0);
    }

    public bool SetUserPreferenceInteger(int key, int option, int value)
    {
        doc.SetPreference(key, value);
        return true;
    }

    public bool SetUserPreferenceToggle(int key, int option, bool value)
    {
        doc.SetPreference(key, value);
        return true;
    }

    public bool SetUserPreferenceDouble(int key, int option, double value)
    {
        doc.SetPreference(key, value);
        return true;
    }

    public bool SetUserPreferenceString(int key, int option, object value)
    {
        doc.SetPreference(key, value?.ToString() ?? "");
        return true;
    }

    /// <summary>A table of the given size on the current sheet.</summary>
    public Table? InsertGeneralTableAnnotation(bool placedByPosition, double x, double y, int anchor, string template, int rows, int columns)
    {
        var sheet = doc.GetCurrentSheet();
        if (sheet == null || rows < 1 || columns < 1) return null;
        var table = new Table(doc, rows, columns);
        sheet.Tables.Add(table);
        doc.Changed();
        return table;
    }

    public int GetUserPreferenceInteger(int key, int option) => doc.GetUserPreferenceIntegerValue(key);

    public double GetUserPreferenceDouble(int key, int option) => doc.Preference(key, doc.App.GetUserPreferenceDoubleValue(key));

    public string GetUserPreferenceString(int key, int option) => doc.Preference(key, doc.App.GetUserPreferenceStringValue(key));

    public bool GetUserPreferenceToggle(int key, int option) => doc.GetUserPreferenceToggle(key);
}
