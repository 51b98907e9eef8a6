using System.Text.Json.Nodes;
using SolidWorks.Interop.sldworks;
using Vellafen.FeatureEngine.Audit;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.InsertComponent;
using Xunit;

namespace Vellafen.Tests.FeatureEngine;

/// <summary>Assembly jobs through FeatureDispatcher.Dispatch on an assembly open in the SolidWorks stand-in.</summary>
public class AssemblyJobsOnStandInTests
{
    private readonly SldWorksApplication _app = new();
    private readonly FeatureDispatcher _dispatcher;
    private readonly IModelDoc2 _assembly;
    private readonly string _partPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".SLDPRT");

    public AssemblyJobsOnStandInTests()
    {
        _dispatcher = new FeatureDispatcher(_app, new NoAudit(), new INativeFeatureTool[]
        {
            InsertComponentFeatureTool.Instance,
        });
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

        Assert.True(Succeeded(inserted), inserted.ToJsonString());
        var component = ((object[])((IAssemblyDoc)_assembly).GetComponents(true)).Cast<IComponent2>().Single();
        Assert.Equal(Path.GetFullPath(_partPath), component.GetPathName(), ignoreCase: true);
    }

    private JsonObject Dispatch(string tool, JsonObject input) =>
        (JsonObject)JsonNode.Parse(_dispatcher.Dispatch(tool, input.ToJsonString(), Guid.NewGuid().ToString("N")))!;

    private static bool Succeeded(JsonObject result) => (bool?)result["success"] == true;

    private sealed class NoAudit : IOperationAuditSink
    {
        public void Append(OperationAuditEntry entry)
        {
        }
    }
}
