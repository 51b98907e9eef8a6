namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction;

/// <summary>
/// What the extractor learned about a component's material. "Unassigned" is a
/// different claim from "never asked", so each case is kept apart.
/// </summary>
public enum ComponentMaterialStatus
{
    /// <summary>A material is assigned.</summary>
    Assigned,

    /// <summary>Asked, and the part has no material.</summary>
    NotAssigned,

    /// <summary>The component could not be resolved to a loaded part document —
    /// typically suppressed or resolved-but-unloaded. Not asked, so it is not
    /// a negative answer.</summary>
    DocumentNotLoaded,

    /// <summary>The component resolved to something other than a part document
    /// (assembly, sub-assembly).</summary>
    NotAPart,

    /// <summary>The read was attempted and SolidWorks reported a failure.</summary>
    ReadFailed,

    /// <summary>No material status is known for the component: nothing has been read for it
    /// yet.</summary>
    Unavailable,
}
