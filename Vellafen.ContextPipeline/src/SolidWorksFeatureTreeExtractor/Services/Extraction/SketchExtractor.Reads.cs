using SolidWorks.Interop.sldworks;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using Vellafen.FeatureEngine.Operations.Shared;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction;

public sealed partial class SketchExtractor
{
    /// <summary>
    /// A dimension's value in system units (metres or radians) in the active configuration.
    /// Takes a display dimension (its dimension is read through GetDimension2) or the dimension
    /// itself; null when no value can be read.
    /// </summary>
    public static double? TryReadDimensionSystemValue(object? displayOrDimension)
    {
        if (displayOrDimension == null)
            return null;
        var dimension = displayOrDimension as IDimension
            ?? ComInteropHelpers.SafeInvokeObject(displayOrDimension, "GetDimension2", 0) as IDimension;
        return DimensionValueReader.TryReadSystemValue(dimension, out var systemValue) ? systemValue : null;
    }

    /// <summary>
    /// The label for an entity the model gives no name: its kind and one-based position, e.g.
    /// "Point1" for index 0. The flag says the label was made up rather than read.
    /// </summary>
    internal static (string Label, bool Synthesized) SynthesizeUnnamedEntityLabel(string kind, int index) =>
        ($"{kind}{index + 1}", true);
}
