extern alias cp;

using cp::Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction;
using SolidWorks.Interop.sldworks;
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
        _part = ((ISldWorks)_app).OpenDoc6(Path.Combine(Path.GetTempPath(), "Bracket-" + Guid.NewGuid().ToString("N") + ".SLDPRT"), 1, 0, "", ref errors, ref warnings);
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
}
