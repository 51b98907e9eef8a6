using System.Text.Json.Nodes;
using SolidWorks.Interop.sldworks;
using Vellafen.FeatureEngine.Audit;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.AddMate;
using Vellafen.FeatureEngine.Operations.InsertComponent;
using Xunit;

namespace Vellafen.Tests.FeatureEngine;

/// <summary>Assembly jobs through FeatureDispatcher.Dispatch on an assembly open in the SolidWorks stand-in.</summary>
public class AssemblyJobsOnStandInTests
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own application, part file and
    /// assembly.
    /// </summary>
    private readonly SldWorksApplication _app = new();
    private readonly FeatureDispatcher _dispatcher;
    private readonly IModelDoc2 _assembly;
    /// <summary>
    /// A random name in the temp folder, so runs cannot pick up each other's files.
    /// </summary>
    private readonly string _partPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".SLDPRT");

    public AssemblyJobsOnStandInTests()
    {
        // The audit sink drops entries, and only the two tools under test are registered.
        _dispatcher = new FeatureDispatcher(_app, new NoAudit(), new INativeFeatureTool[]
        {
            InsertComponentFeatureTool.Instance, AddMateFeatureTool.Instance,
        });
        // OpenDoc6, Save3 and ActivateDoc3 write these by reference. Their values are not checked.
        var errors = 0;
        var warnings = 0;
        // The component file exists on disk, as insert_component requires.
        File.WriteAllText(_partPath, "");
        ((ISldWorks)_app).OpenDoc6(_partPath, 1, 0, "", ref errors, ref warnings).Save3(1, ref errors, ref warnings);
        var assemblyPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".SLDASM");
        File.WriteAllText(assemblyPath, "");
        _assembly = ((ISldWorks)_app).OpenDoc6(assemblyPath, 2, 0, "", ref errors, ref warnings);
        ((ISldWorks)_app).ActivateDoc3(_assembly.GetTitle(), false, 0, ref errors);
    }

    [Fact]
    public void An_inserted_component_is_in_the_assembly_and_points_at_its_file()
    {
        var inserted = Dispatch("insert_component", new JsonObject { ["filePath"] = _partPath });

        // The reply JSON is the failure message, so a failed run shows why.
        Assert.True(Succeeded(inserted), inserted.ToJsonString());
        // Exactly one top-level component is expected after a single insert.
        var component = ((object[])((IAssemblyDoc)_assembly).GetComponents(true)).Cast<IComponent2>().Single();
        // The full path is compared ignoring case, so only the location matters, not its spelling.
        Assert.Equal(Path.GetFullPath(_partPath), component.GetPathName(), ignoreCase: true);
    }

    [Fact]
    public void A_coincident_mate_of_two_components_front_planes_lands_in_the_assembly()
    {
        // The same part goes in twice. Each reply's featureName tells the two component instances
        // apart.
        var first = (string)Dispatch("insert_component", new JsonObject { ["filePath"] = _partPath })["featureName"]!;
        var second = (string)Dispatch("insert_component", new JsonObject { ["filePath"] = _partPath })["featureName"]!;
        // The planes selected by name, as set_selection (or the engineer's click) selects them.
        var assemblyName = Path.GetFileNameWithoutExtension(_assembly.GetTitle());
        Assert.True(_assembly.Extension.SelectByID2($"Front Plane@{first}@{assemblyName}", "PLANE", 0, 0, 0, false, 0, null, 0));
        // The second selection passes true to append, so both planes stay selected for add_mate.
        Assert.True(_assembly.Extension.SelectByID2($"Front Plane@{second}@{assemblyName}", "PLANE", 0, 0, 0, true, 0, null, 0));

        // Only the mate type is sent. The faces come from the selection made above.
        var mate = Dispatch("add_mate", new JsonObject { ["mateType"] = "coincident" });

        Assert.True(Succeeded(mate), mate.ToJsonString());
        // Mates sit in the tree's Mates folder, below the top-level features.
        var mates = new List<string>();
        // Collects the names of every subfeature under every top-level feature, so the mate is
        // found wherever it sits below the top level.
        for (var feature = _assembly.FirstFeature() as IFeature; feature != null; feature = feature.GetNextFeature() as IFeature)
            for (var sub = feature.GetFirstSubFeature() as IFeature; sub != null; sub = sub.GetNextSubFeature() as IFeature)
                mates.Add(sub.Name);
        Assert.Contains((string)mate["featureName"]!, mates);
    }

    /// <summary>
    /// Every call gets a new call id, and the reply string must parse to a JSON object.
    /// </summary>
    private JsonObject Dispatch(string tool, JsonObject input) =>
        (JsonObject)JsonNode.Parse(_dispatcher.Dispatch(tool, input.ToJsonString(), Guid.NewGuid().ToString("N")))!;

    /// <summary>
    /// Only a literal true counts. A missing or null success field reads as a failure.
    /// </summary>
    private static bool Succeeded(JsonObject result) => (bool?)result["success"] == true;

    private sealed class NoAudit : IOperationAuditSink
    {
        public void Append(OperationAuditEntry entry)
        {
        }
    }
}
