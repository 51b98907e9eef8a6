namespace Vellafen.Drawings.Execution;

using Vellafen.Drawings.Contracts;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;

internal static class ModelViewConfiguration
{
    private const string Member = "IView.ReferencedConfiguration";

    // null: the drawing shows what it was asked to show.
    // otherwise: the reason the view was left off the sheet.
    public static string? Hold(ISldWorks swApp, IModelDoc2 drawingModelDoc, string? modelPath,
                               IView view, IView? parent, List<string> warnings, string? drawnConfiguration)
    {
        // A null target means no configuration is enforced, and the view stays as it is.
        var shown = ToShow(swApp, modelPath, parent, drawnConfiguration);

        return shown is null ? null : Held(drawingModelDoc, view, shown, warnings);
    }

    // The configuration a new sheet view must show, or null when the model's
    // views need not be pointed at one.
    private static ToBeShown? ToShow(ISldWorks swApp, string? modelPath, IView? parent, string? drawnConfiguration)
    {
        // Without a model path there is no source to ask for a configuration.
        if (modelPath == null) return null;

        var source = FlatPatternSource.For(swApp, modelPath, drawnConfiguration);

        if (source is not { PointsItsViews: true }) return null;

        // A view with a parent shows what its parent already shows.
        var configuration = parent == null ? source.Configuration : Shown(parent);

        // A parent whose configuration cannot be read gives null, so the child is left alone
        // rather than pointed blindly.
        if (configuration == null) return null;

        return new ToBeShown(configuration, source.InANamedConfiguration);
    }

    // Points the view at the configuration when it does not already show it.
    // When the view still does not show it afterwards, the view is removed and
    // the reason returned.
    private static string? Held(IModelDoc2 drawingModelDoc, IView view, ToBeShown shown, List<string> warnings)
    {
        var configuration = shown.Configuration;

        // Setting the property is skipped when the view already shows the target, so the rebuild
        // and its warning happen only after a real change.
        if (Shows(Shown(view), configuration))
        {
            return null;
        }

        var pointed = PointedAt(view, configuration);
        // Read back after setting, because the set may not raise and still leave another
        // configuration showing.
        var shownAfter = Shown(view);

        if (Shows(shownAfter, configuration))
        {
            // The rebuild passes on a warning that the outline may still reflect the earlier
            // geometry when the view is scaled and placed.
            DrawingRebuild.After(drawingModelDoc,
                shown.Named ? $"the view was pointed at configuration '{configuration}'" : $"the view was pointed at the formed part '{configuration}'",
                shown.Named ? "its outline may still be another configuration's when it is scaled and placed"
                            : "its outline may still be the blank's when it is scaled and placed", warnings);
            return null;
        }

        // A view in the wrong configuration is removed instead of being kept.
        DrawingViewRemoval.Remove(drawingModelDoc, view, warnings);

        // SolidWorks' own error is preferred; when setting raised nothing, the configuration read
        // back explains the failure.
        var cause = pointed ?? $"it still shows '{shownAfter}'";

        if (!shown.Named)
        {
            return $"the part is left in its flat-pattern configuration and SolidWorks would not draw this view of the " +
                   $"formed part '{configuration}' ({cause}), so it was left off rather than drawn as the flat blank";
        }

        return $"SolidWorks would not draw this view in configuration '{configuration}' ({cause}), so it was left off rather than drawn " +
               "in another configuration";
    }

    // SolidWorks' refusal, in its own words, when setting the configuration
    // raised — null when it did not.
    private static string? PointedAt(IView view, string configuration)
    {
        try
        {
            view.ReferencedConfiguration = configuration;
            return null;
        }
        catch (Exception ex) when (!ComConnectionLost.Describes(ex))
        {
            return $"{ex.GetType().Name}: {ex.Message}";
        }
    }

    private static string? Shown(IView view) =>
        ComRead.Attempt(Member, () => Supplied.Text(view.ReferencedConfiguration)).Value;

    private static bool Shows(string? shown, string configuration)
    {
        return ConfigurationNames.Same(shown, configuration);
    }

    // The configuration a sheet view must be made to show, and whether it is a
    // named configuration rather than the formed part.
    private sealed record ToBeShown(string Configuration, bool Named);
}
