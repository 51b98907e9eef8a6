using System.Globalization;
using System.Text.Json.Nodes;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.sldworks.StandIn;
using Vellafen.FeatureEngine.Audit;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.Configuration;
using Vellafen.FeatureEngine.Operations.DimensionEdit;
using Vellafen.FeatureEngine.Operations.FeatureDelete;
using Vellafen.FeatureEngine.Operations.RefPlane;
using Vellafen.FeatureEngine.Operations.Sketch3DCreate;
using Vellafen.FeatureEngine.Operations.SketchCreate;
using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.FeatureEngine.Operations.SketchFillet;
using Vellafen.FeatureEngine.Operations.SketchTrimCorner;
using Vellafen.Shared;
using Xunit;

namespace Vellafen.Tests.FeatureEngine;

/// <summary>
/// More job groups through FeatureDispatcher.Dispatch on a part open in the SolidWorks stand-in, as the add-in
/// dispatches them: reference geometry, configurations, materials, deleting from the tree, export and sketch edits.
/// </summary>
public class FeatureJobsOnStandInTests
{
    private readonly SldWorksApplication _app = new();
    private readonly FeatureDispatcher _dispatcher;
    private readonly IModelDoc2 _part;

    public FeatureJobsOnStandInTests()
    {
        // The registered tools cover every job name these tests dispatch.
        _dispatcher = new FeatureDispatcher(_app, new NoAudit(), new INativeFeatureTool[]
        {
            SketchCreateFeatureTool.Instance, RefPlaneFeatureTool.Instance, ManageConfigurationFeatureTool.Instance,
            FeatureDeleteFeatureTool.Instance, Vellafen.FeatureEngine.Operations.SaveExport.SaveExportFeatureTool.Instance,
            Vellafen.FeatureEngine.Operations.MaterialSet.MaterialSetFeatureTool.Instance,
            Vellafen.FeatureEngine.Operations.BossExtrude.BossExtrudeFeatureTool.Instance, RevertLastStepFeatureTool.Instance,
            SketchFilletFeatureTool.Instance, Sketch3DCreateFeatureTool.Instance, DimensionEditFeatureTool.Instance,
        });
        var errors = 0;
        var warnings = 0;
        // A GUID file name keeps each test's part apart; the empty file exists before OpenDoc6
        // opens it.
        var partPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".SLDPRT");
        File.WriteAllText(partPath, "");
        _part = ((ISldWorks)_app).OpenDoc6(partPath, 1, 0, "", ref errors, ref warnings);
    }

    [Fact]
    public void An_offset_reference_plane_lands_in_the_tree_under_the_reported_name()
    {
        // The plane is offset 40 mm from the existing Top Plane.
        var result = Dispatch("create_reference_plane", new JsonObject
        {
            ["planeType"] = "offset", ["reference1"] = "Top Plane", ["offsetMm"] = 40,
        });

        Assert.True(Succeeded(result), result.ToJsonString());
        // The name comes from the result, and the plane is then found by walking the tree, so a
        // reported name that is not really in the tree fails here.
        var plane = FeatureInTree((string)result["featureName"]!);
        Assert.NotNull(plane);
        Assert.Equal("RefPlane", plane!.GetTypeName2());
    }

    [Fact]
    public void An_added_configuration_is_listed_by_the_document()
    {
        var result = Dispatch("manage_configuration", new JsonObject { ["action"] = "add", ["name"] = "Long" });

        Assert.True(Succeeded(result), result.ToJsonString());
        // GetConfigurationNames returns an object array, cast to strings for the search.
        Assert.Contains("Long", ((object[])_part.GetConfigurationNames()).Cast<string>());
    }

    [Fact]
    public void Deleting_a_feature_removes_it_from_the_tree()
    {
        var sketch = Sketch();

        var result = Dispatch("delete_feature", new JsonObject { ["featureName"] = sketch });

        Assert.True(Succeeded(result), result.ToJsonString());
        Assert.Null(FeatureInTree(sketch));
    }

    [Fact]
    public void Reverting_an_extrude_leaves_its_sketch_in_the_tree()
    {
        var sketch = Sketch();
        // The extrude needs an existing sketch, made first by the Sketch helper.
        var extrude = Dispatch("create_boss_extrude", new JsonObject { ["sketchName"] = sketch, ["depthMm"] = 10 });
        Assert.True(Succeeded(extrude), extrude.ToJsonString());

        // Revert takes no arguments; the last step here is the extrude, so only it should go and
        // the sketch it used should stay.
        var result = Dispatch("revert_last_step", new JsonObject());

        Assert.True(Succeeded(result), result.ToJsonString());
        Assert.Null(FeatureInTree((string)extrude["featureName"]!));
        Assert.NotNull(FeatureInTree(sketch));
    }

    [Fact]
    public void A_step_export_is_written_to_the_path_asked_for()
    {
        // A fresh .step path, so File.Exists can only pass if this export wrote it.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".step");

        var result = Dispatch("save_or_export", new JsonObject { ["path"] = path, ["format"] = "step" });

        Assert.True(Succeeded(result), result.ToJsonString());
        Assert.True(File.Exists(path));
        // The mutation receipt must report that the export changed something and that the change
        // was checked.
        Assert.Equal("verified_changed", (string)result["mutationReceipt"]!["Verification"]!["State"]!);
    }

    [Fact]
    public void A_material_reads_back_from_the_part()
    {
        var result = Dispatch("set_material", new JsonObject { ["material"] = "AISI 1020" });

        Assert.True(Succeeded(result), result.ToJsonString());
        Assert.Equal("AISI 1020", ((IPartDoc)_part).GetMaterialPropertyName2("", out _));
    }

    [Fact]
    public void A_sketch_fillet_rounds_the_corner_where_two_drawn_lines_meet()
    {
        // Two lines forming an open L, so requireClosed is turned off; they meet at (40, 0).
        var sketch = Dispatch("create_sketch", new JsonObject
        {
            ["plane"] = "front", ["requireClosed"] = false,
            ["entities"] = new JsonArray(
                new JsonObject { ["type"] = "line", ["x1"] = 0, ["y1"] = 0, ["x2"] = 40, ["y2"] = 0 },
                new JsonObject { ["type"] = "line", ["x1"] = 40, ["y1"] = 0, ["x2"] = 40, ["y2"] = 30 }),
        });
        Assert.True(Succeeded(sketch), sketch.ToJsonString());
        var sketchName = (string)sketch["featureName"]!;
        // The segments' persistent ids, as the sketch introspection hands them to the agent.
        var segments = ((object[])((ISketch)FeatureInTree(sketchName)!.GetSpecificFeature2()).GetSketchSegments())
            .Select(segment => EntityPidReader.TryGetEntityPid(_part, segment)).ToArray();

        // The fillet names the two segments by the persistent ids read above and asks for a 5 mm
        // radius at their shared corner.
        var result = Dispatch("sketch_fillet", new JsonObject
        {
            ["sketchName"] = sketchName, ["segmentPids"] = new JsonArray(segments[0], segments[1]), ["radiusMm"] = 5,
        });

        Assert.True(Succeeded(result), result.ToJsonString());
        var arc = ((object[])((ISketch)FeatureInTree(sketchName)!.GetSpecificFeature2()).GetSketchSegments()).OfType<ISketchArc>().Single();
        // The fillet adds exactly one arc, whose radius reads back in metres: 5 mm is 0.005.
        Assert.Equal(0.005, arc.GetRadius(), 6);
    }

    [Fact]
    public void A_3d_sketch_is_drawn_without_a_plane_and_lands_in_the_tree()
    {
        // No plane is given; each line carries a z coordinate, and the second rises 20 mm in z.
        var result = Dispatch("create_3d_sketch", new JsonObject
        {
            ["entities"] = new JsonArray(
                new JsonObject { ["type"] = "line", ["x1"] = 0, ["y1"] = 0, ["z1"] = 0, ["x2"] = 40, ["y2"] = 0, ["z2"] = 0 },
                new JsonObject { ["type"] = "line", ["x1"] = 40, ["y1"] = 0, ["z1"] = 0, ["x2"] = 40, ["y2"] = 30, ["z2"] = 20 }),
        });

        Assert.True(Succeeded(result), result.ToJsonString());
        var sketch = FeatureInTree((string)result["featureName"]!);
        // A 3D sketch's feature type name is "3DProfileFeature", and both lines land in it as two
        // segments.
        Assert.Equal("3DProfileFeature", sketch!.GetTypeName2());
        Assert.Equal(2, ((object[])((ISketch)sketch.GetSpecificFeature2()).GetSketchSegments()).Length);
    }

    [Fact]
    public void A_midline_starting_a_hair_off_the_previous_end_is_drawn_from_that_end()
    {
        var result = Dispatch("create_3d_sketch", new JsonObject
        {
            ["requireClosed"] = false,
            ["entities"] = new JsonArray(
                new JsonObject { ["type"] = "line", ["x1"] = 0, ["y1"] = 0, ["z1"] = 0, ["x2"] = 40, ["y2"] = 0, ["z2"] = 0 },
                // Its start, mirrored from the end through the midpoint, is (40, 0.04, 0).
                new JsonObject { ["type"] = "midline", ["midX"] = 40, ["midY"] = 10.02, ["midZ"] = 0, ["endX"] = 40, ["endY"] = 20, ["endZ"] = 0 }),
        });

        Assert.True(Succeeded(result), result.ToJsonString());
        var midline = (ISketchLine)((object[])((ISketch)FeatureInTree((string)result["featureName"]!)!.GetSpecificFeature2()).GetSketchSegments())[1];
        var start = (ISketchPoint)midline.GetStartPoint2();
        // Mirroring puts the start at (40, 0.04, 0) mm, 0.04 mm off the first line's end. The
        // assertion expects (0.04 m, 0 m), which is that end itself, rounded to nine places.
        Assert.Equal((0.04, 0.0), (Math.Round(start.X, 9), Math.Round(start.Y, 9)));
    }

    [Fact]
    public void A_day_first_feature_stamp_is_read_in_the_local_date_format()
    {
        // SolidWorks writes the stamps in the machine's date format: here 5 March, day first.
        for (var feature = _part.FirstFeature() as IFeature; feature != null; feature = feature.GetNextFeature() as IFeature)
            typeof(FeatureNode).GetProperty(nameof(FeatureNode.DateModified))!.SetValue(StandInObject.RecordOf(feature), "05/03/2024 10:00:00");
        // The current culture is saved so the finally block can restore it for the tests that
        // follow.
        var culture = CultureInfo.CurrentCulture;
        // en-GB reads "05/03/2024" day first, as 5 March.
        CultureInfo.CurrentCulture = new CultureInfo("en-GB");
        try
        {
            // The stamp is read as local time, so the expected value is 10:00 local on 5 March
            // converted to UTC.
            Assert.Equal(new DateTime(2024, 3, 5, 10, 0, 0, DateTimeKind.Local).ToUniversalTime(), DiskCopyFreshness.NewestFeatureModificationUtc(_part));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void A_linear_dimension_takes_a_millimetre_value()
    {
        var extrude = Dispatch("create_boss_extrude", new JsonObject { ["sketchName"] = Sketch(), ["depthMm"] = 10 });
        Assert.True(Succeeded(extrude), extrude.ToJsonString());
        // The extrude's first dimension is addressed as "D1@" plus the feature name the dispatch
        // reported.
        var dimension = "D1@" + (string)extrude["featureName"]!;

        var result = Dispatch("set_dimension", new JsonObject { ["dimensionName"] = dimension, ["valueMm"] = 25 });

        Assert.True(Succeeded(result), result.ToJsonString());
        // 25 mm is stored as a system value of 0.025 in metres.
        Assert.Equal(0.025, ((IDimension)_part.Parameter(dimension)).SystemValue, 6);
    }

    [Fact]
    public void A_name_filter_with_a_middle_segment_leaves_out_names_without_it()
    {
        // Each "*" stands for any run of characters, so "HoleA1" matches; "Hole1" has no "A"
        // between "Hole" and "1" and does not.
        Assert.True(FeatureNameGlob.Matches("HoleA1", "Hole*A*1"));
        Assert.False(FeatureNameGlob.Matches("Hole1", "Hole*A*1"));
    }

    [Fact]
    public void Two_lines_meeting_on_the_right_plane_resolve_a_corner()
    {
        // Right plane: the lines lie in model YZ, x = 0.
        var line1 = new SketchTrimCornerLine(new SketchTrimCornerPoint(0, 0, 0), new SketchTrimCornerPoint(0, 0.04, 0));
        // The first line runs along Y to 0.04 at z = 0, and the second runs along Z at y = 0.05.
        // Extended, they cross at (0, 0.05, 0), the corner checked below.
        var line2 = new SketchTrimCornerLine(new SketchTrimCornerPoint(0, 0.05, 0.01), new SketchTrimCornerPoint(0, 0.05, 0.03));

        Assert.True(SketchTrimCornerGeometry.TryResolveKeepSidePicks(line1, line2, out var picks));
        Assert.Equal(0.05, picks.Corner.Y, 9);
        Assert.Equal(0.0, picks.Corner.Z, 9);
    }

    [Fact]
    public void Two_persistent_ids_differing_only_in_letter_case_get_two_handles()
    {
        // The id is "f", then 32 hex digits, then 120 "a"s; the upper-case copy differs from it
        // only in letter case.
        var lower = "f" + Guid.NewGuid().ToString("N") + new string('a', 120);
        var upper = lower.ToUpperInvariant();

        var first = TopologyHandles.Issue('f', lower);
        var second = TopologyHandles.Issue('f', upper);

        Assert.NotEqual(first, second);
    }

    /// <summary>
    /// Draws a 40 by 20 mm rectangle on the front plane, asserts success and returns the new
    /// sketch's name.
    /// </summary>
    private string Sketch()
    {
        var sketch = Dispatch("create_sketch", new JsonObject
        {
            ["plane"] = "front",
            ["entities"] = new JsonArray(new JsonObject { ["type"] = "rectangle", ["x1"] = 0, ["y1"] = 0, ["x2"] = 40, ["y2"] = 20 }),
        });
        Assert.True(Succeeded(sketch), sketch.ToJsonString());
        return (string)sketch["featureName"]!;
    }

    /// <summary>
    /// Each call gets a new GUID as its job id, so no two dispatches in a test share one.
    /// </summary>
    private JsonObject Dispatch(string tool, JsonObject input) =>
        (JsonObject)JsonNode.Parse(_dispatcher.Dispatch(tool, input.ToJsonString(), Guid.NewGuid().ToString("N")))!;

    /// <summary>
    /// A reply with no success field counts as failed.
    /// </summary>
    private static bool Succeeded(JsonObject result) => (bool?)result["success"] == true;

    private IFeature? FeatureInTree(string name)
    {
        // Walks the top-level features in order and returns the first with that exact name, or
        // null when none matches.
        for (var feature = _part.FirstFeature() as IFeature; feature != null; feature = feature.GetNextFeature() as IFeature)
            if (feature.Name == name) return feature;
        return null;
    }

    private sealed class NoAudit : IOperationAuditSink
    {
        public void Append(OperationAuditEntry entry)
        {
        }
    }
}
