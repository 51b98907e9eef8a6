using Vellafen.Drawings.Contracts;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Where a flat pattern of a sheet-metal part is drawn from: the folded configuration it is of,
/// and the flat configuration of it that the part already holds - the one SolidWorks derives
/// (<c>{configuration}SM-FLAT-PATTERN</c>) or, failing that, a flat configuration of the part's own.
/// </summary>
public sealed class FlatPatternSource
{
    private FlatPatternSource(string? configuration, string? flat, bool derived)
    {
        Configuration = configuration;
        Flat = flat;
        KeepsItsOwnFlat = flat is not null && !derived;
    }

    /// <summary>The folded configuration the flat pattern is of; null for the model's active one.</summary>
    public string? Configuration { get; }

    /// <summary>The flat configuration the part holds for it, or null where it holds none.</summary>
    public string? Flat { get; }

    /// <summary>Whether the flat configuration is the part's own rather than the one SolidWorks derives.</summary>
    public bool KeepsItsOwnFlat { get; }

    /// <summary>Whether a new view of the model must be pointed at <see cref="Configuration"/>, which is so when one is named.</summary>
    public bool PointsItsViews => Configuration is not null;

    /// <summary>Whether the configuration is one the drawing names, not the model's active one.</summary>
    public bool InANamedConfiguration => Configuration is not null;

    /// <summary>The source for the model open under <paramref name="modelPath"/>; a model not open holds no flat configuration.</summary>
    public static FlatPatternSource For(ISldWorks swApp, string modelPath, string? drawnConfiguration)
    {
        var model = ComRead.Attempt("ISldWorks.GetOpenDocumentByName",
            () => swApp.GetOpenDocumentByName(modelPath) as IModelDoc2).Value;
        return model is null
            ? new FlatPatternSource(Supplied.Text(drawnConfiguration), null, derived: true)
            : Of(model, drawnConfiguration);
    }

    /// <summary>The source for a model the caller already has.</summary>
    public static FlatPatternSource Of(IModelDoc2 model, string? configuration)
    {
        ArgumentNullException.ThrowIfNull(model);
        string? named = Supplied.Text(configuration);
        string[] names = ComRead.Attempt("IModelDoc2.GetConfigurationNames",
            () => model.GetConfigurationNames() as string[]).Value ?? [];
        // The derived flat of the named configuration, or of the active one where none is named.
        string? parent = named ?? ComRead.Attempt("IModelDoc2.ConfigurationManager.ActiveConfiguration",
            () => model.ConfigurationManager?.ActiveConfiguration?.Name).Value;
        string? derived = parent is null ? null : ModelFeatureTypes.DerivedFlatPattern(parent);
        if (derived is not null && names.Contains(derived, StringComparer.Ordinal))
            return new FlatPatternSource(named, derived, derived: true);
        return new FlatPatternSource(named, FlatConfigurations.HeldBy(model), derived: false);
    }
}
