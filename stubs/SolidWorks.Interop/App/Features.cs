// Stand-in for SolidWorks (the host CAD system, not rebuilt): a plain in-memory application, not the real one.
// Features in a document's tree (name, type, sub-features, dimensions, suppression per configuration), their
// dimensions, their editable definitions, and the feature manager that creates them. No geometry kernel: a feature
// is the record of what it was created with.
using System.Text.Json.Nodes;
using SolidWorks.Interop.swconst;

namespace SolidWorks.Interop.sldworks.StandIn;

public class FeatureNode : StandInObject
{
    private static int _sequence;
    private readonly HashSet<string> _suppressedIn = new(StringComparer.OrdinalIgnoreCase);
    private string _name;

    public FeatureNode(Document doc, string name, string typeName)
    {
        Doc = doc;
        _name = name;
        TypeName = typeName;
        Created = typeName is "RefPlane" or "OriginProfileFeature" or "MateGroup" ? 0 : ++_sequence;
    }

    protected override string[] Kinds => TypeName == "RefPlane" ? ["IFeature", "Feature", "IRefPlane", "RefPlane"] : ["IFeature", "Feature"];

    public Document Doc { get; }

    public string TypeName { get; }

    /// <summary>Order of creation (0 for the document's own planes and origin).</summary>
    public int Created { get; }

    public List<FeatureNode> SubFeatures { get; } = new();

    public List<Dimension> Dimensions { get; } = new();

    /// <summary>What the feature was created with beyond its dimensions (end conditions, flags).</summary>
    public Dictionary<string, object> Data { get; } = new(StringComparer.Ordinal);

    public string DateModified { get; private set; } = DateTime.Now.ToString("s");

    /// <summary>A name another feature already has is refused, as SolidWorks does.</summary>
    public string Name
    {
        get => _name;
        set
        {
            if (string.IsNullOrWhiteSpace(value) || value == _name) return;
            if (Doc.FeatureByName(value) is { } other && other != this) return;
            _name = value;
            Touch();
        }
    }

    public string GetTypeName2() => TypeName;

    public string GetTypeName() => TypeName;

    // ---- the tree ----

    public FeatureNode? GetNextFeature() => Doc.After(this);

    public FeatureNode? GetFirstSubFeature() => SubFeatures.FirstOrDefault();

    public FeatureNode? GetNextSubFeature()
    {
        var owner = Doc.Features.FirstOrDefault(f => f.SubFeatures.Contains(this));
        if (owner == null) return null;
        var i = owner.SubFeatures.IndexOf(this);
        return i + 1 < owner.SubFeatures.Count ? owner.SubFeatures[i + 1] : null;
    }

    public FeatureNode? Owner => Doc.Features.FirstOrDefault(f => f.SubFeatures.Contains(this));

    public List<FeatureNode> GetChildren() => Doc.AllFeatures().Where(f => f.SubFeatures.Contains(this) || f.Parents.Contains(this)).ToList();

    public List<FeatureNode> GetParents() => Parents.Concat(SubFeatures).ToList();

    /// <summary>Features this one was built on (beyond its absorbed sub-features).</summary>
    public List<FeatureNode> Parents { get; } = new();

    public virtual object GetSpecificFeature2() => this;

    /// <summary>
    /// Always reports no error and no warning, even for a feature that could not be built, whereas
    /// SolidWorks returns the feature's rebuild error code and sets isWarning.
    /// </summary>
    public int GetErrorCode2(out bool isWarning)
    {
        isWarning = false;
        return 0;
    }

    public bool Select2(bool append, int mark) => Doc.SelectionManager.Select(this, append, mark);

    // ---- suppression, per configuration ----

    public bool IsSuppressed() => _suppressedIn.Contains(Doc.ConfigurationManager.Active.Name);

    /// <summary>Per configuration: 1 = the active one, otherwise the named ones (all when none are named).</summary>
    public bool[] IsSuppressed2(int option, string[]? names)
    {
        var configs = option == 1 ? [Doc.ConfigurationManager.Active.Name]
            : names is { Length: > 0 } ? names
            : Doc.ConfigurationManager.Names().ToArray();
        return configs.Select(c => _suppressedIn.Contains(c)).ToArray();
    }

    /// <summary>0 suppresses, 1 and 2 unsuppress; configuration option 2 means all, 3 the named ones, else the active one.</summary>
    public bool SetSuppression2(int suppression, int configOption, object? configNames)
    {
        if (TypeName is "RefPlane" or "OriginProfileFeature") return false;
        var configs = configOption switch
        {
            2 => Doc.ConfigurationManager.Names(),
            3 => (configNames as IEnumerable<object> ?? Array.Empty<object>()).Select(n => n?.ToString() ?? "").ToList(),
            _ => [Doc.ConfigurationManager.Active.Name],
        };
        foreach (var config in configs)
        {
            if (suppression == 0) _suppressedIn.Add(config);
            else _suppressedIn.Remove(config);
        }
        if (suppression == 2)
            foreach (var parent in Parents) parent.SetSuppression2(1, configOption, configNames);
        Touch();
        return true;
    }

    // ---- dimensions ----

    public DisplayDimension? GetFirstDisplayDimension() => Dimensions.FirstOrDefault()?.Display;

    public DisplayDimension? GetNextDisplayDimension(DisplayDimension current)
    {
        var i = Dimensions.IndexOf(current.Dimension);
        return i >= 0 && i + 1 < Dimensions.Count ? Dimensions[i + 1].Display : null;
    }

    internal Dimension AddDimension(string name, double systemValue, bool angular = false)
    {
        var dimension = new Dimension(this, name, systemValue, angular);
        Dimensions.Add(dimension);
        return dimension;
    }

    public Dimension? DimensionNamed(string name) => Dimensions.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));

    // ---- definition ----

    public FeatureDefinition GetDefinition() => new(this);

    /// <summary>
    /// The topDoc and component arguments are ignored here, whereas SolidWorks uses them to edit a
    /// feature in an assembly's context.
    /// </summary>
    public bool ModifyDefinition(FeatureDefinition definition, object topDoc, object component)
    {
        if (definition.Feature != this) return false;
        definition.Apply();
        Touch();
        return true;
    }

    internal void Touch()
    {
        DateModified = DateTime.Now.ToString("s");
        Doc.Changed();
    }

    internal virtual JsonObject ToJson() => new()
    {
        ["name"] = Name,
        ["type"] = TypeName,
        ["suppressedIn"] = new JsonArray(_suppressedIn.Select(c => (JsonNode)c!).ToArray()),
        ["dimensions"] = new JsonObject(Dimensions.Select(d => new KeyValuePair<string, JsonNode?>(d.Name, d.SystemValue))),
        ["sub"] = new JsonArray(SubFeatures.Select(f => (JsonNode)f.ToJson()).ToArray()),
        ["data"] = new JsonObject(Data.Select(d => new KeyValuePair<string, JsonNode?>(d.Key, d.Value switch
        {
            bool b => b,
            int i => i,
            double v => v,
            _ => d.Value.ToString(),
        }))),
    };

    internal static FeatureNode FromJson(Document doc, JsonObject json)
    {
        var type = (string?)json["type"] ?? "";
        FeatureNode feature = type is Sketch.SketchTypeName or Sketch.Sketch3DTypeName ? new Sketch(doc, (string?)json["name"] ?? "", type) : new FeatureNode(doc, (string?)json["name"] ?? "", type);
        foreach (var c in json["suppressedIn"]?.AsArray() ?? new JsonArray()) feature._suppressedIn.Add((string)c!);
        foreach (var d in json["dimensions"]?.AsObject() ?? new JsonObject()) feature.AddDimension(d.Key, (double?)d.Value ?? 0);
        foreach (var s in json["sub"]?.AsArray().OfType<JsonObject>() ?? []) feature.SubFeatures.Add(FromJson(doc, s));
        (feature as Sketch)?.ReadSegments(json);
        foreach (var d in json["data"]?.AsObject() ?? new JsonObject())
        {
            if (d.Value is not JsonValue v) continue;
            feature.Data[d.Key] = v.GetValueKind() switch
            {
                System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False => v.GetValue<bool>(),
                System.Text.Json.JsonValueKind.Number when v.TryGetValue<int>(out var i) => i,
                System.Text.Json.JsonValueKind.Number => v.GetValue<double>(),
                _ => v.ToString(),
            };
        }
        return feature;
    }
}

/// <summary>A feature's dimension ("D1@Boss-Extrude1"): its value in metres or radians.</summary>
public sealed class Dimension : StandInObject
{
    public Dimension(FeatureNode owner, string name, double systemValue, bool angular)
    {
        Owner = owner;
        Name = name;
        SystemValue = systemValue;
        Angular = angular;
        Display = new DisplayDimension(this);
    }

    protected override string[] Kinds => ["IDimension", "Dimension"];

    public FeatureNode Owner { get; }

    public string Name { get; }

    public bool Angular { get; }

    public DisplayDimension Display { get; }

    public double SystemValue { get; set; }

    public string FullName => Name + "@" + Owner.Name;

    /// <summary>In the document's units: millimetres or degrees.</summary>
    public double Value
    {
        // Always converts to millimetres or degrees, whatever units the document is set to,
        // whereas SolidWorks reports values in the document's own units.
        get => Angular ? SystemValue * 180 / Math.PI : SystemValue * 1000;
        set => SetSystemValue3(Angular ? value * Math.PI / 180 : value / 1000, 0, null);
    }

    /// <summary>
    /// Always false here, whereas SolidWorks reports read-only dimensions such as driven ones.
    /// </summary>
    public bool ReadOnly => false;

    /// <summary>
    /// Every dimension reports itself as driving, whereas SolidWorks also reports driven
    /// (reference) dimensions.
    /// </summary>
    public int DrivenState => (int)swDimensionDrivenState_e.swDimensionDriving;

    public FeatureNode GetFeatureOwner() => Owner;

    public string GetNameForSelection() => FullName + "@" + Path.GetFileNameWithoutExtension(Owner.Doc.GetTitle());

    /// <summary>
    /// The configuration name is ignored: one value serves every configuration, whereas SolidWorks
    /// can hold a different value in each configuration.
    /// </summary>
    public double GetSystemValue2(string configuration) => SystemValue;

    /// <summary>
    /// Always one element, the single stored value, whatever whichConfigurations and configNames
    /// ask for, whereas SolidWorks returns one value for each requested configuration.
    /// </summary>
    public double[] GetSystemValue3(int whichConfigurations, object configNames) => [SystemValue];

    /// <summary>
    /// whichConfigurations and configNames are ignored, so the new value applies everywhere and the
    /// call always reports success, whereas SolidWorks can set the value in only some
    /// configurations and can report a failure.
    /// </summary>
    public int SetSystemValue3(double value, int whichConfigurations, object? configNames)
    {
        SystemValue = value;
        Owner.Touch();
        return (int)swSetValueReturnStatus_e.swSetValue_Successful;
    }

    public int SetSystemValue2(double value, int whichConfigurations) => SetSystemValue3(value, whichConfigurations, null);

    /// <summary>
    /// Always 0, whereas SolidWorks returns the dimension's actual tolerance type.
    /// </summary>
    public int GetToleranceType() => 0;

    // A linear dimension reports 1, the code the project's DimensionKindReader reads as linear.
    public int KindCode() => Angular ? (int)swDimensionParamType_e.swDimensionParamTypeDoubleAngular : 1;
}

/// <summary>How a dimension is shown; it hands out the dimension it shows.</summary>
public sealed class DisplayDimension(Dimension dimension, DrawingView? view = null) : StandInObject
{
    /// <summary>The drawing view that shows this dimension; null for the model's own display.</summary>
    public DrawingView? View => view;

    protected override string[] Kinds => ["IDisplayDimension", "DisplayDimension"];

    public Dimension Dimension => dimension;

    /// <summary>
    /// The index is ignored, and the one dimension is always returned, whereas a SolidWorks display
    /// dimension made of several dimensions (a chamfer's, for one) gives a different dimension for
    /// each index.
    /// </summary>
    public Dimension GetDimension2(int index) => dimension;

    public Dimension GetDimension() => dimension;

    public Dimension IGetDimension() => dimension;

    public string GetNameForSelection() => dimension.GetNameForSelection();

    public DisplayDimension? GetNext5()
    {
        if (view == null) return dimension.Owner.GetNextDisplayDimension(this);
        var i = view.DisplayDimensions.IndexOf(this);
        return i >= 0 && i + 1 < view.DisplayDimensions.Count ? view.DisplayDimensions[i + 1] : null;
    }

    public bool ShowDimensionValue { get; set; } = true;

    public bool MarkedForDrawing { get; set; } = true;
}

/// <summary>
/// A feature's definition (the XxxFeatureData objects): a copy of its dimensions and data that the project edits and
/// hands back through ModifyDefinition.
/// </summary>
public sealed class FeatureDefinition : StandInObject
{
    private readonly Dictionary<string, double> _values;
    private readonly Dictionary<string, object> _data;

    public FeatureDefinition(FeatureNode feature)
    {
        Feature = feature;
        _values = feature.Dimensions.ToDictionary(d => d.Name, d => d.SystemValue, StringComparer.OrdinalIgnoreCase);
        _data = new Dictionary<string, object>(feature.Data, StringComparer.Ordinal);
    }

    protected override string[] Kinds => Feature.TypeName switch
    {
        "Extrusion" or "Cut" or "BaseBody" or "Boss" or "ICE" => ["IExtrudeFeatureData2", "ExtrudeFeatureData2"],
        "Fillet" => ["ISimpleFilletFeatureData2", "SimpleFilletFeatureData2"],
        "Chamfer" => ["IChamferFeatureData2", "ChamferFeatureData2"],
        "Shell" => ["IShellFeatureData", "ShellFeatureData"],
        "RefPlane" => ["IRefPlaneFeatureData", "RefPlaneFeatureData"],
        _ => ["IFeatureData"],
    };

    public FeatureNode Feature { get; }

    internal void Apply()
    {
        foreach (var (name, value) in _values)
            if (Feature.DimensionNamed(name) is { } d) d.SystemValue = value;
        foreach (var (key, value) in _data) Feature.Data[key] = value;
    }

    private double Value(string name) => _values.TryGetValue(name, out var v) ? v : 0;

    private T DataOr<T>(string key, T fallback) => !_data.TryGetValue(key, out var v) ? fallback
        : v is T t ? t
        : typeof(T).IsPrimitive && v is IConvertible ? (T)Convert.ChangeType(v, typeof(T))
        : fallback;

    /// <summary>
    /// Always true and does nothing: SolidWorks rolls the model back to the feature so that its
    /// selections can be edited, and ReleaseSelectionAccess below, empty here, undoes that
    /// rollback.
    /// </summary>
    public bool AccessSelections(object doc, object component) => true;

    public void ReleaseSelectionAccess()
    {
    }

    // ---- extrusions ----

    public double GetDepth(bool forward) => Value(forward ? "D1" : "D2");

    public void SetDepth(bool forward, double depth) => _values[forward ? "D1" : "D2"] = depth;

    public int GetEndCondition(bool forward) => DataOr(forward ? "EndCondition1" : "EndCondition2", 0);

    public void SetEndCondition(bool forward, int condition) => _data[forward ? "EndCondition1" : "EndCondition2"] = condition;

    public double GetDraftAngle(bool forward) => DataOr(forward ? "Draft1" : "Draft2", 0.0);

    public bool GetDraftOutward(bool forward) => DataOr(forward ? "DraftOutward1" : "DraftOutward2", false);

    public double GetWallThickness(bool forward) => Value(forward ? "Thickness1" : "Thickness2");

    public bool IsBossFeature() => Feature.TypeName != "Cut";

    public bool IsThinFeature() => DataOr("Thin", false);

    public bool Merge => DataOr("Merge", true);

    public bool FlipSideToCut => DataOr("FlipSideToCut", false);

    public bool BothDirections
    {
        get => DataOr("BothDirections", false);
        set => _data["BothDirections"] = value;
    }

    public bool ReverseDirection
    {
        get => DataOr("ReverseDirection", false);
        set => _data["ReverseDirection"] = value;
    }

    /// <summary>
    /// Always 0, whatever sketch contours the feature has.
    /// </summary>
    public int GetContoursCount() => 0;

    // ---- fillets, chamfers, shells ----

    public double DefaultRadius
    {
        get => Value("D1");
        set => _values["D1"] = value;
    }

    public double Thickness => Value("D1");
}

/// <summary>Creates features from what is selected (a sketch, edges, faces) and records them in the tree.</summary>
public sealed class FeatureManager(Document doc) : StandInObject
{
    protected override string[] Kinds => ["IFeatureManager", "FeatureManager"];

    public List<FeatureNode> GetFeatures(bool topLevelOnly) => topLevelOnly ? doc.Features.ToList() : doc.AllFeatures().ToList();

    /// <summary>The FeatureManager tree: an invisible root whose children are the top-level features, then an assembly's components.</summary>
    public TreeItem GetFeatureTreeRootItem2(int pane) => new(doc.GetTitle(), null, [.. doc.Features, .. doc.Components], [], 0);

    /// <summary>A feature built on the selected (or active) sketch, which it absorbs; null when there is no sketch.</summary>
    internal FeatureNode? FromSketch(string baseName, string typeName, params (string Name, double Value, bool Angular)[] dimensions) =>
        FromSketch(baseName, typeName, false, dimensions);

    /// <summary>As above; a solid (not thin) feature needs a closed profile.</summary>
    internal FeatureNode? FromSketch(string baseName, string typeName, bool thin, params (string Name, double Value, bool Angular)[] dimensions)
    {
        var open = doc.SketchManager.ActiveSketch;
        if (open != null) doc.SketchManager.InsertSketch(true);
        var sketch = open ?? doc.SelectionManager.Items.Select(i => i.Item).OfType<Sketch>().FirstOrDefault();
        if (sketch == null || sketch.Owner != null || sketch.Segments.Count == 0) return null;
        if (!thin && typeName is not ("Sweep" or "SweepCut") && !sketch.HasClosedProfile()) return null;
        var feature = new FeatureNode(doc, doc.NextName(baseName), typeName);
        foreach (var (name, value, angular) in dimensions) feature.AddDimension(name, value, angular);
        doc.Features.Remove(sketch);
        feature.SubFeatures.Add(sketch);
        doc.SelectionManager.Clear();
        return doc.Add(feature);
    }

    /// <summary>A feature built on the selected edges, faces or features (fillets, chamfers, patterns, ...).</summary>
    internal FeatureNode OnSelection(string baseName, string typeName, params (string Name, double Value, bool Angular)[] dimensions)
    {
        var feature = new FeatureNode(doc, doc.NextName(baseName), typeName);
        foreach (var (name, value, angular) in dimensions) feature.AddDimension(name, value, angular);
        feature.Parents.AddRange(doc.SelectionManager.Items.Select(i => i.Item).OfType<FeatureNode>());
        doc.SelectionManager.Clear();
        return doc.Add(feature);
    }

    /// <summary>
    /// Only the direction count, end conditions, depths, merge flag, first-direction draft and the
    /// reverse flag are recorded; flip, second-direction draft, offsets, feature scope and start
    /// condition are ignored, whereas SolidWorks applies all of them.
    /// </summary>
    public FeatureNode? FeatureExtrusion3(bool singleDirection, bool flip, bool reverse, int endType, int endType2, double d1, double d2,
        bool draft1, bool draft2, bool draftOutward1, bool draftOutward2, double draftAngle1, double draftAngle2, bool offsetReverse1,
        bool offsetReverse2, bool translateSurface1, bool translateSurface2, bool merge, bool useFeatureScope, bool useAutoSelect,
        int startCondition, double startOffset, bool flipStartOffset)
    {
        var feature = Extrusion("Boss-Extrude", "Extrusion", singleDirection, endType, endType2, d1, d2, merge, draft1 ? draftAngle1 : 0, draftOutward1, 0);
        if (feature != null) feature.Data["ReverseDirection"] = reverse;
        return feature;
    }

    /// <summary>
    /// The reverse flag is not recorded here, unlike FeatureExtrusion3, so the prism Body.Of builds
    /// for a thin extrusion always runs in the unreversed direction.
    /// </summary>
    public FeatureNode? FeatureExtrusionThin2(bool singleDirection, bool flip, bool reverse, int endType, int endType2, double d1, double d2,
        bool draft1, bool draft2, bool draftOutward1, bool draftOutward2, double draftAngle1, double draftAngle2, bool offsetReverse1,
        bool offsetReverse2, bool translateSurface1, bool translateSurface2, bool merge, double thickness1, double thickness2,
        double endThickness, int revThinDir, int capEnds, bool addBends, double bendRadius, bool useFeatureScope, bool useAutoSelect,
        int startCondition, double startOffset, bool flipStartOffset)
    {
        var feature = Extrusion("Boss-Extrude-Thin", "Extrusion", singleDirection, endType, endType2, d1, d2, merge, draft1 ? draftAngle1 : 0, draftOutward1, thickness1, thin: true);
        if (feature != null) feature.Data["Thin"] = true;
        return feature;
    }

    /// <summary>
    /// reverse and normalCut are ignored, and only flipSideToCut is added to the extrusion data, so
    /// the cut's prism always lies in the unreversed direction.
    /// </summary>
    public FeatureNode? FeatureCut4(bool singleDirection, bool flipSideToCut, bool reverse, int endType, int endType2, double d1, double d2,
        bool draft1, bool draft2, bool draftOutward1, bool draftOutward2, double draftAngle1, double draftAngle2, bool offsetReverse1,
        bool offsetReverse2, bool translateSurface1, bool translateSurface2, bool normalCut, bool useFeatureScope, bool useAutoSelect,
        bool assemblyFeatureScope, bool autoSelectComponents, bool propagateFeatureToParts, int startCondition, double startOffset,
        bool flipStartOffset, bool optimizeGeometry)
    {
        var feature = Extrusion("Cut-Extrude", "Cut", singleDirection, endType, endType2, d1, d2, true, draft1 ? draftAngle1 : 0, draftOutward1, 0);
        if (feature != null) feature.Data["FlipSideToCut"] = flipSideToCut;
        return feature;
    }

    private FeatureNode? Extrusion(string baseName, string typeName, bool singleDirection, int endType, int endType2, double d1, double d2,
        bool merge, double draftAngle, bool draftOutward, double thickness, bool thin = false)
    {
        var dims = new List<(string, double, bool)> { ("D1", d1, false) };
        if (!singleDirection) dims.Add(("D2", d2, false));
        if (thickness > 0) dims.Add(("Thickness1", thickness, false));
        var feature = FromSketch(baseName, typeName, thin, dims.ToArray());
        if (feature == null) return null;
        feature.Data["EndCondition1"] = endType;
        feature.Data["EndCondition2"] = endType2;
        feature.Data["BothDirections"] = !singleDirection;
        feature.Data["Merge"] = merge;
        feature.Data["Draft1"] = draftAngle;
        feature.Data["DraftOutward1"] = draftOutward;
        return feature;
    }

    /// <summary>
    /// Only the first angle is kept; the second direction, thin settings, merge and solid flags are
    /// ignored, whereas SolidWorks builds the revolve from all of them.
    /// </summary>
    public FeatureNode? FeatureRevolve2(bool singleDirection, bool isSolid, bool isThin, bool isCut, bool reverse, bool bothDirectionsUpToSameEntity,
        int dir1Type, int dir2Type, double dir1Angle, double dir2Angle, bool offsetReverse1, bool offsetReverse2, double offsetDistance1,
        double offsetDistance2, int thinType, double thinThickness1, double thinThickness2, bool merge, bool useFeatureScope, bool useAutoSelect) =>
        FromSketch(isCut ? "Cut-Revolve" : "Revolve", isCut ? "RevCut" : "Revolution", ("D1", dir1Angle, true));

    /// <summary>
    /// Only the radius is kept, and the feature is created even when nothing is selected; the
    /// variable radii, setback and conic arguments are ignored.
    /// </summary>
    public FeatureNode FeatureFillet3(int options, double radius, double radius2, double ratio, int type, int overflow, int conicType,
        object radii, object distances2, object setbackDistances, object pointRadii, object pointDistances2, object pointRatios, object pointDistances) =>
        OnSelection("Fillet", "Fillet", ("D1", radius, false));

    public FeatureNode InsertFeatureChamfer(int options, int chamferType, double width, double angle, double otherDistance, double vertexLeft, double vertexRight, double vertexOrigin) =>
        OnSelection("Chamfer", "Chamfer", ("D1", width, false), ("D2", angle, true));

    public FeatureNode FeatureLinearPattern4(int num1, double spacing1, int num2, double spacing2, bool flip1, bool flip2, string dName1, string dName2,
        bool geometryPattern, bool varySketch, bool hasOffset1, bool hasOffset2, bool ctrlByRatio1, bool ctrlByRatio2, bool offsetReverse1,
        bool offsetReverse2, bool patternSeedOnly, bool seedOnlyDir2, double offset1, double offset2) =>
        OnSelection("LPattern", "LPattern", ("D1", spacing1, false), ("D2", spacing2, false));

    public FeatureNode FeatureCircularPattern5(int number, double spacing, bool flip, string dName, bool geometryPattern, bool equalSpacing,
        bool varySketch, bool syncSubAssemblies, bool bDir2, bool bSymmetric, int number2, double spacing2, string dName2, bool equalSpacing2) =>
        OnSelection("CirPattern", "CirPattern", ("D1", spacing, true));

    public FeatureNode? InsertRefPlane(int firstConstraint, double firstDistance, int secondConstraint, double secondDistance, int thirdConstraint, double thirdDistance) =>
        OnSelection("Plane", "RefPlane", ("D1", firstDistance, false));

    private static double D(object?[] a, int i) => i < a.Length && a[i] is IConvertible c ? Convert.ToDouble(c) : 0;

    public FeatureNode HoleWizard5(object?[] a) => OnSelection("Hole", "HoleWzd", ("D1", D(a, 5), false), ("D2", D(a, 6), false));

    public FeatureNode? InsertRib(object?[] a) => FromSketch("Rib", "Rib", ("D1", D(a, 2), false));

    public FeatureNode? InsertProtrusionSwept4(object?[] a) => FromSketch("Sweep", "Sweep");

    public FeatureNode? InsertCutSwept4(object?[] a) => FromSketch("Cut-Sweep", "SweepCut");

    public FeatureNode? InsertProtrusionBlend2(object?[] a) => FromSketch("Loft", "Blend");

    public FeatureNode? InsertCutBlend(object?[] a) => FromSketch("Cut-Loft", "BlendCut");

    public FeatureNode InsertMultiFaceDraft(object?[] a) => OnSelection("Draft", "Draft", ("D1", D(a, 0), true));

    public FeatureNode InsertScale(object?[] a) => OnSelection("Scale", "Scale");

    public FeatureNode InsertCombineFeature(object?[] a) => OnSelection("Combine", "Combine");

    public FeatureNode? InsertSheetMetalBaseFlange2(object?[] a) => FromSketch("Base-Flange", "SMBaseFlange", ("D1", D(a, 0), false));

    public FeatureNode SimpleHole2(double diameter, bool singleDirection, bool flip, bool reverse, int endType, int endType2, double d1, double d2,
        bool draft1, bool draft2, bool draftOutward1, bool draftOutward2, double draftAngle1, double draftAngle2, bool offsetReverse1,
        bool offsetReverse2, bool translateSurface1, bool translateSurface2, bool useFeatureScope, bool useAutoSelect, bool assemblyFeatureScope,
        bool autoSelectComponents, bool propagateFeatureToParts) =>
        OnSelection("Hole", "SimpleHole", ("D1", diameter, false), ("D2", d1, false));
}

/// <summary>An item of the FeatureManager tree over a feature (its children are its sub-features) or a component.</summary>
public sealed class TreeItem(string text, StandInObject? item, List<StandInObject> children, List<StandInObject> siblings, int index) : StandInObject
{
    protected override string[] Kinds => ["ITreeControlItem", "TreeControlItem"];

    public string Text => text;

    public StandInObject? Object => item;

    public TreeItem? GetFirstChild() => children.Count > 0 ? Of(children, 0) : null;

    public TreeItem? GetNext() => index + 1 < siblings.Count ? Of(siblings, index + 1) : null;

    private static TreeItem Of(List<StandInObject> items, int i) => items[i] switch
    {
        FeatureNode feature => new(feature.Name, feature, [.. feature.SubFeatures], items, i),
        Component component => new(component.Name2, component, [], items, i),
        var other => new("", other, [], items, i),
    };
}
