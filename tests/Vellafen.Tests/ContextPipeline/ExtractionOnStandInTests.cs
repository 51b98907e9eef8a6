extern alias cp;

using System.Text.Json.Nodes;
using cp::Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction;
using SolidWorks.Interop.sldworks;
using Vellafen.FeatureEngine.Audit;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.BossExtrude;
using Vellafen.FeatureEngine.Operations.SketchCreate;
using Xunit;

namespace Vellafen.Tests.ContextPipeline;

/// <summary>
/// The add-in's model reads (FeatureTreeExtractor as ContextPipelineManager creates it, and UnrequestedModelReads) on a
/// part the feature tools built in the SolidWorks stand-in.
/// </summary>
public class ExtractionOnStandInTests
{
    private readonly SldWorksApplication _app = new();
    private readonly IModelDoc2 _part;
    private readonly string _extrude;

    public ExtractionOnStandInTests()
    {
        var errors = 0;
        var warnings = 0;
        _part = ((ISldWorks)_app).OpenDoc6(Path.Combine(Path.GetTempPath(), "Bracket-" + Guid.NewGuid().ToString("N") + ".SLDPRT"), 1, 0, "", ref errors, ref warnings);
        var dispatcher = new FeatureDispatcher(_app, new NoAudit(), new INativeFeatureTool[] { SketchCreateFeatureTool.Instance, BossExtrudeFeatureTool.Instance });
        JsonObject Dispatch(string tool, JsonObject input) =>
            (JsonObject)JsonNode.Parse(dispatcher.Dispatch(tool, input.ToJsonString(), Guid.NewGuid().ToString("N")))!;
        var sketch = Dispatch("create_sketch", new JsonObject
        {
            ["plane"] = "front",
            ["entities"] = new JsonArray(new JsonObject { ["type"] = "rectangle", ["x1"] = 0, ["y1"] = 0, ["x2"] = 40, ["y2"] = 20 }),
        });
        _extrude = (string)Dispatch("create_boss_extrude", new JsonObject { ["sketchName"] = (string)sketch["featureName"]!, ["depthMm"] = 12 })["featureName"]!;
    }

    [Fact]
    public void The_index_outline_reads_the_document_facts_and_each_features_own_parameters()
    {
        var outline = new UnrequestedModelReads().IndexOutline(_part);

        Assert.Equal(_part.GetTitle(), outline.Document.Title);
        Assert.Null(outline.Document.ComponentCount); // a part has no components
        var extrude = outline.Features.Single(f => f.Name == _extrude);
        Assert.Equal("Extrusion", extrude.TypeName);
        Assert.NotNull(extrude.Extrude);
        Assert.Equal(0.012, extrude.Extrude!.ForwardDepthMeters, 6);
        Assert.Contains(extrude.Children, c => c.TypeName == "ProfileFeature");
    }

    [Fact]
    public void Extract_and_the_metadata_read_name_the_document_and_its_configurations()
    {
        var extractor = new FeatureTreeExtractor();

        var document = extractor.Extract(_part);
        var metadata = extractor.ExtractDocMetaOnly(_part);

        Assert.Equal(_part.GetTitle(), document.Metadata.Title);
        Assert.Equal(document.Metadata.DocumentType, metadata.DocumentType);
        Assert.Contains("Default", metadata.Configurations!);
        Assert.Equal("Default", metadata.ActiveConfiguration);
    }

    private sealed class NoAudit : IOperationAuditSink
    {
        public void Append(OperationAuditEntry entry)
        {
        }
    }
}
