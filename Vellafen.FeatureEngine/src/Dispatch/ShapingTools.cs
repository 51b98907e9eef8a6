namespace Vellafen.FeatureEngine.Dispatch;

/// <summary>
/// The tools that CHOOSE A FORM for a feature's body rather than adding plain geometry.
///
/// The set is spelled out in one place and only here, so every policy that applies to these
/// tools as a group reads it instead of restating it.
/// </summary>
public static class ShapingTools
{
    /// <summary>
    /// The tool names that decide a body's form, compared case-insensitively.
    /// </summary>
    private static readonly HashSet<string> DecideForm = new(StringComparer.OrdinalIgnoreCase)
    {
        "create_boss_extrude", "create_revolve_boss", "create_loft",        "create_sweep",
        "create_lofted_cut",   "create_swept_cut",    "create_revolve_cut", "create_mirror_feature",
        "create_shell",        "create_draft",        "combine_bodies",     "scale_part"
    };

    /// <summary>True for the tools in the set.</summary>
    public static bool DecidesForm(string? toolName) =>
        !string.IsNullOrWhiteSpace(toolName) && DecideForm.Contains(toolName);

    /// <summary>
    /// The set itself — for readers that must enumerate the entries rather than ask about
    /// one. Read-only; no consumer of <see cref="DecidesForm"/> may take it as permission to
    /// alter the set.
    /// </summary>
    public static IReadOnlyCollection<string> All => DecideForm;
}
