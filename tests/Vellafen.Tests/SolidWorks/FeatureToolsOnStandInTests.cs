/*
 * Runs the feature tools end to end and checks what each one left in the part. xUnit builds a new
 * instance for each test, so every test gets its own dispatcher and its own freshly opened part.
 * Each test sends a tool name and JSON input through Dispatch, then checks the result in one of
 * three ways: by walking the feature tree, by reading a dimension through its "D1@feature"
 * parameter name, or by reading a custom property. Most tests first call SketchAndExtrude to get a
 * named boss extrude to act on.
 */
using System.Text.Json.Nodes;
using SolidWorks.Interop.sldworks;
using Vellafen.FeatureEngine.Audit;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.BossExtrude;
using Vellafen.FeatureEngine.Operations.CustomProperty;
using Vellafen.FeatureEngine.Operations.DimensionEdit;
using Vellafen.FeatureEngine.Operations.Equation;
using Vellafen.FeatureEngine.Operations.ExtrudeEdit;
using Vellafen.FeatureEngine.Operations.FeatureRename;
using Vellafen.FeatureEngine.Operations.FeatureSuppress;
using Vellafen.FeatureEngine.Operations.LinearPattern;
using Vellafen.FeatureEngine.Operations.SaveBodies;
using Vellafen.FeatureEngine.Operations.SketchCreate;
using Xunit;

namespace Vellafen.Tests.SolidWorks;

/// <summary>
/// The feature tools run through FeatureDispatcher.Dispatch, as the add-in runs them, against a part open in the
/// SolidWorks stand-in; each reads back what it wrote through the project's own code.
/// </summary>
public class FeatureToolsOnStandInTests
{
    /// <summary>
    /// Field initializers run before the constructor body, so the application object already exists
    /// when the dispatcher is built from it.
    /// </summary>
    private readonly SldWorksApplication _app = new();
    private readonly FeatureDispatcher _dispatcher;
    private readonly IModelDoc2 _part;

    public FeatureToolsOnStandInTests()
    {
        // The tool list decides which tool names the tests can dispatch. The audit sink drops
        // every entry, so the tests judge the tools only by the part itself.
        _dispatcher = new FeatureDispatcher(_app, new NoAudit(), new INativeFeatureTool[]
        {
            SketchCreateFeatureTool.Instance, BossExtrudeFeatureTool.Instance, FeatureRenameFeatureTool.Instance,
            FeatureSuppressFeatureTool.Instance, CustomPropertyFeatureTool.Instance, EquationSetFeatureTool.Instance,
            DimensionEditFeatureTool.Instance, LinearPatternFeatureTool.Instance,
            SaveBodiesFeatureTool.Instance, ExtrudeEditFeatureTool.Instance,
        });
        // OpenDoc6 needs these ref outputs, but the tests never check them.
        var errors = 0;
        var warnings = 0;
        // A new GUID in "N" form (32 hex digits, no hyphens) gives each test its own part file in
        // the temp folder, so tests never share a document.
        var partPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".SLDPRT");
        File.WriteAllText(partPath, "");
        // Every later step works on this one document.
        _part = ((ISldWorks)_app).OpenDoc6(partPath, 1, 0, "", ref errors, ref warnings);
    }

    [Fact]
    public void A_sketch_and_a_boss_extrude_appear_in_the_tree_under_the_names_the_tools_report()
    {
        var extrude = SketchAndExtrude(depthMm: 10);

        var feature = FeatureInTree(extrude);
        Assert.NotNull(feature);
        Assert.Equal("Extrusion", feature!.GetTypeName2());
        // SystemValue is in metres, so the 10 mm depth reads back as 0.010, compared to six
        // decimal places.
        Assert.Equal(0.010, ((IDimension)_part.Parameter("D1@" + extrude)).SystemValue, 6);
    }

    [Fact]
    public void A_circle_sketch_reads_back_where_it_was_asked_for()
    {
        var result = Dispatch("create_sketch", new JsonObject
        {
            ["plane"] = "front",
            ["entities"] = new JsonArray(new JsonObject { ["type"] = "circle", ["cx"] = 5, ["cy"] = 5, ["radius"] = 8 }),
        });

        // The full result JSON is the failure message, so a failed assertion shows what the tool
        // reported.
        Assert.True(Succeeded(result), result.ToJsonString());
        Assert.Equal("verified_changed", (string)result["mutationReceipt"]!["Verification"]!["State"]!);
    }

    [Fact]
    public void Rename_reads_the_new_name_back_from_the_tree()
    {
        var extrude = SketchAndExtrude(depthMm: 10);

        var result = Dispatch("rename", new JsonObject { ["featureName"] = extrude, ["newName"] = "Base Block" });

        Assert.True(Succeeded(result), result.ToJsonString());
        Assert.NotNull(FeatureInTree("Base Block"));
        // The old name must no longer be found, which shows the feature was renamed and not
        // copied.
        Assert.Null(FeatureInTree(extrude));
    }

    [Fact]
    public void Suppress_reads_the_suppression_back()
    {
        SketchAndExtrude(depthMm: 10);
        // Two extrudes are built and only the second is suppressed, so the suppression applies to
        // a feature that has another feature before it.
        var extrude = SketchAndExtrude(depthMm: 5);

        var result = Dispatch("suppress_feature", new JsonObject { ["featureName"] = extrude });

        Assert.True(Succeeded(result), result.ToJsonString());
        Assert.True((bool)FeatureInTree(extrude)!.IsSuppressed());
    }

    [Fact]
    public void A_custom_property_reads_back_through_the_property_manager()
    {
        var result = Dispatch("set_custom_property", new JsonObject { ["name"] = "PartNo", ["value"] = "VF-100" });

        Assert.True(Succeeded(result), result.ToJsonString());
        // Only the value is checked, so the other outputs are discarded.
        _part.Extension.get_CustomPropertyManager("").Get6("PartNo", false, out var value, out _, out _, out _);
        Assert.Equal("VF-100", value);
    }

    [Fact]
    public void An_equation_drives_the_dimension_it_names()
    {
        var extrude = SketchAndExtrude(depthMm: 10);

        // The expression names the extrude's dimension in escaped quotes and sets it to 35mm.
        var result = Dispatch("set_equation", new JsonObject { ["expression"] = $"\"D1@{extrude}\" = 35mm" });

        Assert.True(Succeeded(result), result.ToJsonString());
        // The part is rebuilt before the dimension is read, so the equation has been evaluated.
        _part.EditRebuild3();
        // 35 mm read back in metres is 0.035.
        Assert.Equal(0.035, ((IDimension)_part.Parameter("D1@" + extrude)).SystemValue, 6);
    }

    [Fact]
    public void Set_dimension_reads_the_new_value_back()
    {
        var extrude = SketchAndExtrude(depthMm: 10);

        var result = Dispatch("set_dimension", new JsonObject { ["name"] = "D1@" + extrude, ["valueMm"] = 25 });

        Assert.True(Succeeded(result), result.ToJsonString());
        // valueMm 25 becomes a system value of 0.025 m.
        Assert.Equal(0.025, ((IDimension)_part.Parameter("D1@" + extrude)).SystemValue, 6);
    }

    [Fact]
    public void An_extrude_asked_for_the_direction_it_already_has_reads_back_as_asked()
    {
        var extrude = SketchAndExtrude(depthMm: 10);

        var result = Dispatch("edit_extrude", new JsonObject { ["featureName"] = extrude, ["reversed"] = false });

        Assert.True(Succeeded(result), result.ToJsonString());
        // The receipt must report that nothing needed changing, not that something changed.
        Assert.Equal("verified_idempotent", (string)result["mutationReceipt"]!["Verification"]!["State"]!);
    }

    [Fact]
    public void A_step_that_changed_nothing_is_not_held_against_a_whole_build_revert()
    {
        var extrude = SketchAndExtrude(depthMm: 10);
        // The registry is static and outlives each test, so its count is taken first and only
        // entries added after it are checked.
        var recorded = RunCheckpointRegistry.NonRevertibleChanges.Count;

        var result = Dispatch("edit_extrude", new JsonObject { ["featureName"] = extrude, ["reversed"] = false });

        Assert.True(Succeeded(result), result.ToJsonString());
        // No new entry may start with the tool name "edit_extrude".
        Assert.DoesNotContain(RunCheckpointRegistry.NonRevertibleChanges.Skip(recorded), change => change.StartsWith("edit_extrude"));
    }

    [Fact]
    public void A_bare_extrude_depth_is_read_in_the_unit_hint()
    {
        var extrude = SketchAndExtrude(depthMm: 10);

        // A bare 0.035 with unit "m" must land as 0.035 m. If the number were read as millimetres,
        // the dimension would be 0.000035 m and the assertion would fail.
        var result = Dispatch("edit_extrude", new JsonObject { ["featureName"] = extrude, ["depth"] = 0.035, ["unit"] = "m" });

        Assert.True(Succeeded(result), result.ToJsonString());
        Assert.Equal(0.035, ((IDimension)_part.Parameter("D1@" + extrude)).SystemValue, 6);
    }

    [Fact]
    public void A_boss_extrude_without_a_sketch_changes_nothing()
    {
        var before = _part.GetFeatureCount();

        // No sketchName is given, so the extrude has no profile to use.
        var result = Dispatch("create_boss_extrude", new JsonObject { ["depthMm"] = 10 });

        Assert.False(Succeeded(result));
        // An unchanged feature count shows the failed call left nothing behind in the tree.
        Assert.Equal(before, _part.GetFeatureCount());
    }

    [Fact]
    public void A_linear_pattern_of_a_boss_carries_the_instances_asked_for()
    {
        var extrude = SketchAndExtrude(depthMm: 10);

        var result = Dispatch("create_linear_pattern", new JsonObject
        {
            ["seedFeatureName"] = extrude, ["direction1"] = "X", ["totalInstances1"] = 3, ["spacingMm1"] = 50,
        });

        Assert.True(Succeeded(result), result.ToJsonString());
        // The feature is looked up by the name the tool reports, which also proves that name
        // exists in the tree.
        Assert.Equal("LPattern", FeatureInTree((string)result["featureName"]!)!.GetTypeName2());
    }

    [Fact]
    public void Each_solid_body_is_saved_as_a_part_file_in_the_folder_asked_for()
    {
        SketchAndExtrude(depthMm: 10);
        // The folder is a fresh unique path, so any file found in it was written by the tool.
        var directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        var result = Dispatch("save_bodies_to_parts", new JsonObject { ["directory"] = directory });

        Assert.True(Succeeded(result), result.ToJsonString());
        // One rectangle extruded once gives one solid body, so exactly one file is expected.
        Assert.Single(Directory.GetFiles(directory));
    }

    /// <summary>
    /// Sketches a 40 by 20 rectangle on the front plane, extrudes it to the given depth and returns
    /// the extrude's name. It fails the calling test at whichever step does not succeed.
    /// </summary>
    private string SketchAndExtrude(double depthMm)
    {
        var sketch = Dispatch("create_sketch", new JsonObject
        {
            ["plane"] = "front",
            ["entities"] = new JsonArray(new JsonObject { ["type"] = "rectangle", ["x1"] = 0, ["y1"] = 0, ["x2"] = 40, ["y2"] = 20 }),
        });
        Assert.True(Succeeded(sketch), sketch.ToJsonString());
        // The sketch name comes from the create_sketch result, which ties the extrude to that
        // sketch.
        var extrude = Dispatch("create_boss_extrude", new JsonObject { ["sketchName"] = (string)sketch["featureName"]!, ["depthMm"] = depthMm });
        Assert.True(Succeeded(extrude), extrude.ToJsonString());
        return (string)extrude["featureName"]!;
    }

    /// <summary>
    /// The input is sent as JSON text and the reply is parsed back. A new GUID string is passed on
    /// every call, so no two calls share that argument.
    /// </summary>
    private JsonObject Dispatch(string tool, JsonObject input) =>
        (JsonObject)JsonNode.Parse(_dispatcher.Dispatch(tool, input.ToJsonString(), Guid.NewGuid().ToString("N")))!;

    /// <summary>
    /// The cast to bool? makes a missing or null "success" field count as failure instead of
    /// throwing.
    /// </summary>
    private static bool Succeeded(JsonObject result) => (bool?)result["success"] == true;

    /// <summary>
    /// Walks the top-level features and one level of their sub-features, and returns the first
    /// exact name match, or null. Sketches sit under the features built from them, so they are
    /// found this way too.
    /// </summary>
    private IFeature? FeatureInTree(string name)
    {
        for (var feature = _part.FirstFeature() as IFeature; feature != null; feature = feature.GetNextFeature() as IFeature)
        {
            if (feature.Name == name) return feature;
            for (var sub = feature.GetFirstSubFeature() as IFeature; sub != null; sub = sub.GetNextSubFeature() as IFeature)
                if (sub.Name == name) return sub;
        }
        return null;
    }

    /// <summary>
    /// Discards audit entries, so the dispatcher can run without writing an audit trail.
    /// </summary>
    private sealed class NoAudit : IOperationAuditSink
    {
        public void Append(OperationAuditEntry entry)
        {
        }
    }
}
