using Vellafen.Drawings.Contracts;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution;

/// <summary>Which of a part's configurations are its flat pattern, and which of those a drawing view shows.</summary>
public static class FlatConfigurations
{
    /// <summary>
    /// The flat-pattern configuration the part already carries, or null.
    /// </summary>
    public static string? HeldBy(IModelDoc2 model)
    {
        // A failed read of the names gives an empty list, so the result is then null.
        var names = ComRead.Attempt("IModelDoc2.GetConfigurationNames",
                () => model.GetConfigurationNames() as string[]).Value ?? [];
        // Configurations are taken in the model's own order, and the first flat one wins.
        return names.FirstOrDefault(name =>
        {
            var configuration = Named(model, name);
            // A configuration whose type cannot be read (null) is not counted as flat.
            return configuration is not null && IsAFlat(configuration) == true;
        });
    }

    /// <summary>
    /// Whether the configuration a view projects is its model's flat pattern, told by its type rather than its name,
    /// or null where the configuration cannot be read. A part may name its flat configuration anything, and a folded
    /// configuration may be spelled "Flat...".
    /// </summary>
    public static bool? ShownBy(IView view)
    {
        var model = ComRead.Attempt("IView.ReferencedDocument",
            () => view.ReferencedDocument).Value;
        var referenced = ComRead.Attempt("IView.ReferencedConfiguration",
            () => view.ReferencedConfiguration.Text()).Value;
        // A null model or an unknown configuration name makes the answer null, so callers can fall
        // back to another test.
        if (referenced is null || Named(model, referenced) is not { } configuration)
            return null;
        return IsAFlat(configuration);
    }

    /// <inheritdoc cref="ShowsTheBlank(IView,bool?)"/>
    public static bool ShowsTheBlank(IView view)
        => ShowsTheBlank(view, IsAFlatPatternView(view));

    /// <summary>
    /// Whether a view draws the part unfolded rather than the folded solid it was drawn from: a view of its
    /// flat-pattern configuration, or - where the configuration cannot be read from a view - a view SolidWorks counts
    /// as one of its flat-pattern views. The caller may already have the second answer to hand, so the read is never
    /// done twice.
    /// </summary>
    public static bool ShowsTheBlank(IView view, bool? isAFlatPatternView)
        => ShownBy(view) ?? isAFlatPatternView.GetValueOrDefault();

    /// <summary>
    /// A failed read counts as not a flat-pattern view.
    /// </summary>
    public static bool IsAFlatPatternView(IView view)
        => ComRead.Attempt("IView.IsFlatPatternView", () => view.IsFlatPatternView()).ValueOr(false);

    /// <summary>Whether a configuration's type is the flat pattern's, or null where the type cannot be read.</summary>
    internal static bool? IsAFlat(IConfiguration configuration)
        => ComRead.Attempt("IConfiguration.Type", () => configuration.Type).OrNull() is { } type
            ? type == 3
            : null;

    internal static IConfiguration? Named(IModelDoc2? model, string name)
        => ComRead.Attempt("IModelDoc2.GetConfigurationByName",
            () => model?.GetConfigurationByName(name) as IConfiguration).Value;

    internal static string? NameOf(IConfiguration? configuration)
        => configuration is not null
            ? ComRead.Attempt("IConfiguration.Name", () => configuration.Name).Value.Text()
            : null;
}
