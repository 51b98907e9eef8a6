using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Parameters;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;

/// <summary>
/// One row of the walked FeatureManager tree: a feature, folder, sketch entity, mate or
/// component, with its typed parameter block where its family has one, a free-form property bag
/// for everything else, and its children. Serialized with camelCase names; null members are
/// left out.
/// </summary>
public sealed class FeatureTreeNode
{
    /// <summary>Per-extraction id ("node_0", "node_1", ...).</summary>
    public string Id { get; set; } = "";

    /// <summary>Id that survives rebuilds and sessions ("prid:..." when a persistent reference exists).</summary>
    public string? StableId { get; set; }

    /// <summary>The node's place in the tree: parent path plus its own name.</summary>
    public string? Path { get; set; }

    public string Name { get; set; } = "";

    /// <summary>"Feature", "Folder", "Entity", "Component", ...</summary>
    public string? NodeType { get; set; }

    /// <summary>The SolidWorks feature type name (GetTypeName2).</summary>
    public string? TypeName { get; set; }

    public string? PersistentReferenceId { get; set; }

    public Dictionary<string, object?> Properties { get; set; } = new Dictionary<string, object?>();

    public List<FeatureTreeNode> Children { get; set; } = new List<FeatureTreeNode>();

    public ExtrudeParameters? Extrude { get; set; }

    /// <summary>
    /// <see cref="CutExtrudeParameters"/> from the classic parameter reader, or
    /// <see cref="ExtrudeParameters"/> (with FlipSideToCut) from the cut-extrude family reader.
    /// </summary>
    public object? CutExtrude { get; set; }

    public FilletParameters? Fillet { get; set; }

    public ChamferParameters? Chamfer { get; set; }

    public RibParameters? Rib { get; set; }

    public ReferencePlaneParameters? ReferencePlane { get; set; }

    /// <summary>The member reads that threw on this node; null while none did.</summary>
    public List<ParameterReadFault>? ReadFaults { get; set; }

    /// <summary>
    /// Records that one read on this node threw; the node's other reads go on.
    /// </summary>
    public void MarkUnreadable(string scope, Exception error)
    {
        (ReadFaults ??= new List<ParameterReadFault>()).Add(ParameterReadFault.From(scope, error));
    }
}
