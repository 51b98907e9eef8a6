using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// The coordinate frame every length, coordinate and direction rides in.
/// </summary>
/// <remarks>
/// Model space (a part) and assembly space (an assembly) are two unrelated coordinate systems until
/// something binds them.
/// </remarks>
public static class MeasurementFrame
{
    /// <summary>The frame of a part's own model space.</summary>
    public const string Model = "model";
    /// <summary>
    /// Common to the whole document, but one component's instance has its own placement under it, so
    /// this is a frame and not a coordinate system yet.
    /// </summary>
    public const string Assembly = "assembly";

    /// <summary>
    /// A null document counts as model space, as does any document that is not an assembly.
    /// </summary>
    public static string ForDocument(IModelDoc2? doc) =>
        doc is not null && DocumentContext.IsAssembly(doc) ? Assembly : Model;

    /// <summary>
    /// Without a component name the value is the bare assembly frame. With one, the label records
    /// that the component's transform has been applied, for example "assembly (component 'X'
    /// transform applied)".
    /// </summary>
    public static string ForComponent(string? componentName) =>
        string.IsNullOrWhiteSpace(componentName)
            ? Assembly
            : Assembly + " (component '" + componentName + "' transform applied)";
}
