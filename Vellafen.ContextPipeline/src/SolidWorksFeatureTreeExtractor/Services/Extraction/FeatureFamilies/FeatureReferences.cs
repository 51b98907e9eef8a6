/*
 * Holds an optional model document and runs a caller's read against it only when one is present;
 * with no model, the function form of Resolve returns null and the action form does nothing.
 */
using System;
using SolidWorks.Interop.sldworks;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction.FeatureFamilies;

internal sealed class FeatureReferences
{
    public static readonly FeatureReferences Unresolved = new(null);

    private readonly IModelDoc2? _model;

    private FeatureReferences(IModelDoc2? model)
    {
        _model = model;
    }

    /// <summary>
    /// Null is rejected here, so only Unresolved lacks a model.
    /// </summary>
    public static FeatureReferences ResolvedIn(IModelDoc2 model)
        => new(model ?? throw new ArgumentNullException(nameof(model)));

    public T? Resolve<T>(Func<IModelDoc2, T> read) where T : class
    {
        var model = _model;
        return model is null ? null : read(model);
    }

    public void Resolve(Action<IModelDoc2> read)
    {
        var model = _model;
        if (model is not null)
            read(model);
    }
}
