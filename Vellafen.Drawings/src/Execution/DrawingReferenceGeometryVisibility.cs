using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Applies <see cref="ReferenceGeometryVisibility"/> to a drawing
/// document and records what SolidWorks will not let it do.
///
/// The drawing only — never the model. The condition is that reference
/// geometry must not inflate a view's outline.
/// </summary>
public static class DrawingReferenceGeometryVisibility
{
    /// <summary>
    /// Hides the drawing's displayed reference geometry and records what stayed.
    ///
    /// Warns rather than throwing. A drawing left showing its datum planes has
    /// not been refused generation — the views below are still correct.
    ///
    /// The warning names the geometry rather than saying it failed; the claim
    /// is made only where the visibility could not be seen to flip.
    /// </summary>
    public static void Hide(IModelDoc2 document, List<string> warnings)
    {
        // Nulls throw rather than warn, because without a document or a warning list there is
        // nothing to report into.
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(warnings);

        var left = ReferenceGeometryVisibility.Hide(document);
        if (left.Count == 0)
        {
            return;
        }

        warnings.Add(
            $"reference geometry still displayed ({Labels(left)}) — view outlines may measure larger than the geometry and crowd the layout");
    }

    public static string Labels(IEnumerable<DisplayToggle> toggles)
        => string.Join(", ", toggles.Select(toggle => toggle.Label).Distinct());

    /// <summary>
    /// Whether a captured option is one this feature changes and restores.
    /// </summary>
    public static bool Governs(string key)
    {
        var parsed = PreferenceKey.Parse(key);
        // An unparseable key simply is not governed by this feature, rather than raising an error.
        return parsed is { } placed && Governs(placed);
    }

    public static bool Governs(PreferenceKey key)
        => key.Kind == "tog"
            && key.Option == swUserPreferenceOption_e.swDetailingNoOptionSpecified
            && ReferenceGeometryVisibility.DisplayToggles.Any(toggle => toggle.Name == key.Name);

    /// <summary>
    /// The captured-preference key a toggle lives under — what restore must
    /// hand back for the value to be put back rather than recorded as unknown.
    /// </summary>
    public static string KeyOf(DisplayToggle toggle)
        => new PreferenceKey("tog", toggle.Name, swUserPreferenceOption_e.swDetailingNoOptionSpecified).ToString();

    /// <summary>
    /// Reads what the preference table already holds on those toggles, so a
    /// second apply can keep them distinguishable.
    ///
    /// Empty when the drawing option set has never been captured.
    /// </summary>
    public static IReadOnlyDictionary<DisplayToggle, bool> Recorded(IReadOnlyDictionary<string, string> preferences)
    {
        var recorded = new Dictionary<DisplayToggle, bool>();
        foreach (var toggle in ReferenceGeometryVisibility.DisplayToggles)
        {
            // A value that is missing or not "True"/"False" is left out, so it reads as never
            // recorded rather than as false.
            if (preferences.TryGetValue(KeyOf(toggle), out var value) && bool.TryParse(value, out var state))
            {
                recorded[toggle] = state;
            }
        }

        return recorded;
    }
}
