extern alias cp;

using cp::Vellafen.ContextPipeline.SolidWorksContextPipelineService.Services.Events;
using cp::Vellafen.ContextPipeline.SolidWorksContextPipelineService.Services.Processing;
using cp::Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;
using cp::Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging.Abstractions;
using SolidWorks.Interop.sldworks;
using Vellafen.FeatureEngine.Audit;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.BossExtrude;
using Vellafen.FeatureEngine.Operations.SketchCreate;
using Xunit;

namespace Vellafen.Tests.ContextPipeline;

/// <summary>
/// The add-in's model reads (FeatureTreeExtractor as ContextPipelineManager creates it, and UnrequestedModelReads) on a
/// part open in the SolidWorks stand-in.
/// </summary>
public class ExtractionOnStandInTests
{
    private readonly SldWorksApplication _app = new();
    private readonly IModelDoc2 _part;

    public ExtractionOnStandInTests()
    {
        var errors = 0;
        var warnings = 0;
        // A GUID in the name keeps each test's part file apart; the empty file exists on disk
        // before OpenDoc6 is asked to open it.
        var partPath = Path.Combine(Path.GetTempPath(), "Bracket-" + Guid.NewGuid().ToString("N") + ".SLDPRT");
        File.WriteAllText(partPath, "");
        // Document type 1 is a part in the SolidWorks document-type enumeration; the errors and
        // warnings outputs are not checked.
        _part = ((ISldWorks)_app).OpenDoc6(partPath, 1, 0, "", ref errors, ref warnings);
    }

    [Fact]
    public void The_index_outline_reads_the_document_facts_and_the_top_level_features()
    {
        var outline = new UnrequestedModelReads().IndexOutline(_part);

        Assert.Equal(_part.GetTitle(), outline.Document.Title);
        Assert.Equal("Default", outline.Document.ActiveConfiguration);
        Assert.Null(outline.Document.ComponentCount); // a part has no components
        Assert.Contains(outline.Features, f => f.Name == "Front Plane" && f.TypeName == "RefPlane");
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

    [Fact]
    public void Extract_walks_the_tree_into_the_extrude_its_depth_and_its_sketch()
    {
        // Only the sketch and boss-extrude tools are registered, which is all this test
        // dispatches; NoAudit throws the audit entries away.
        var dispatcher = new FeatureDispatcher(_app, new NoAudit(), new INativeFeatureTool[] { SketchCreateFeatureTool.Instance, BossExtrudeFeatureTool.Instance });
        // The extrude must name its sketch, so the sketch's name is taken from the featureName the
        // dispatch reports rather than assumed.
        var sketch = JsonNode.Parse(dispatcher.Dispatch("create_sketch", new JsonObject
        {
            ["plane"] = "front",
            ["entities"] = new JsonArray(new JsonObject { ["type"] = "rectangle", ["x1"] = 0, ["y1"] = 0, ["x2"] = 40, ["y2"] = 20 }),
        }.ToJsonString(), "sketch"))!["featureName"]!.ToString();
        dispatcher.Dispatch("create_boss_extrude", new JsonObject { ["sketchName"] = sketch, ["depthMm"] = 12 }.ToJsonString(), "boss");

        var document = new FeatureTreeExtractor().Extract(_part);

        var extrude = document.FeatureTree.Single(n => n.TypeName == "Extrusion");
        // The depth goes in as 12 mm and is read back in metres, 0.012, compared to six decimal
        // places.
        Assert.Equal(0.012, extrude.Extrude!.ForwardDepthMeters, 6);
        var profile = extrude.Children.Single(n => n.Name == sketch);
        Assert.Equal(true, profile.Properties["isSketch"]);
        // A rectangle gives four sketch segments, one per side.
        Assert.Equal(4, profile.Properties["sketchSegmentCount"]);
    }

    [Fact]
    public void Extract_of_an_assembly_reads_each_component_and_the_part_it_references()
    {
        var errors = 0;
        var warnings = 0;
        // The part is saved before the assembly references it by GetPathName.
        _part.Save3(1, ref errors, ref warnings);
        var assemblyPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".SLDASM");
        File.WriteAllText(assemblyPath, "");
        // Document type 2 is an assembly, matching the .SLDASM extension.
        var assembly = ((ISldWorks)_app).OpenDoc6(assemblyPath, 2, 0, "", ref errors, ref warnings);
        ((IAssemblyDoc)assembly).AddComponent5(_part.GetPathName(), 0, "", false, "", 0, 0, 0);

        var document = new FeatureTreeExtractor().Extract(assembly);

        // Single also asserts that the assembly's tree holds exactly one component node.
        var component = document.FeatureTree.Single(n => n.NodeType == "Component");
        Assert.Equal("Part", component.TypeName);
        Assert.Equal(_part.GetPathName(), component.Properties["referencedDocument"]);
        Assert.Equal(false, component.Properties["isSuppressed"]);
    }

    [Fact]
    public void Features_whose_stable_id_is_empty_get_chunk_keys_of_their_own()
    {
        // Both nodes have an empty StableId; keys built from it alone would both be
        // "doc1:feature:" and collide.
        var tree = new FeatureTreeDocument
        {
            FeatureTree =
            [
                new FeatureTreeNode { Id = "node_1", StableId = "", NodeType = "Feature", Name = "Boss-Extrude1", TypeName = "Extrusion" },
                new FeatureTreeNode { Id = "node_2", StableId = "", NodeType = "Feature", Name = "Fillet1", TypeName = "Fillet" },
            ],
        };

        // Only the feature chunks are kept, picked out by key prefix; any other chunks the service
        // makes for the document are ignored.
        var keys = new ChunkingService().Chunkify(tree, "org", "project", "doc1", "part")
            .Where(c => c.ChunkKey.StartsWith("doc1:feature:")).Select(c => c.ChunkKey).ToList();

        // Each key falls back to the node's own Id, giving "doc1:feature:node_1" and
        // "doc1:feature:node_2" in tree order.
        Assert.Equal(["doc1:feature:node_1", "doc1:feature:node_2"], keys);
    }

    [Fact]
    public void A_save_is_announced_once_the_file_is_written()
    {
        using var monitor = new EventBasedDocumentMonitor((ISldWorks)_app, NullLogger<EventBasedDocumentMonitor>.Instance);
        string? written = null;
        DateTime? stamped = null;
        // The handler reads the file at the moment the event fires, so what it sees is what the
        // save had already written.
        monitor.DocumentModified += (_, e) => { written = File.ReadAllText(e.DocumentPath); stamped = e.ModifiedTime; };
        monitor.Start();
        var errors = 0;
        var warnings = 0;

        _part.Save3(1, ref errors, ref warnings);

        // The part file started empty, so any content here shows the save wrote before the event
        // was raised.
        Assert.NotEqual("", written);
        Assert.Equal(File.GetLastWriteTime(_part.GetPathName()), stamped);
    }

    /// <summary>
    /// Audit sink that accepts entries and keeps none.
    /// </summary>
    private sealed class NoAudit : IOperationAuditSink
    {
        public void Append(OperationAuditEntry entry)
        {
        }
    }
}
