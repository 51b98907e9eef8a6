/*
 * Turns a fillet name that was not found into a one-sentence hint, naming the closest fillets or,
 * when none are close, listing every fillet.
 */
using Vellafen.FeatureEngine.Context;

namespace Vellafen.FeatureEngine.Operations.FilletEdit;

/// <summary>Suggests fillet names close to one that was not found.</summary>
public static class FilletNameMatcher
{
    /// <summary>
    /// Hands the lookup to FeatureNameSuggestions.Nearest, passing max through; it is three unless
    /// the caller gives another cap.
    /// </summary>
    public static List<string> NearestFilletNames(
        string name,
        IReadOnlyCollection<string> filletNames,
        int max = 3)
        => FeatureNameSuggestions.Nearest(name, filletNames, max);

    /// <summary>
    /// Example: no close names and fillets Fillet1 and Fillet2 give "Available fillets: Fillet1,
    /// Fillet2."; an empty part gets its own sentence instead.
    /// </summary>
    public static string BuildSuggestionSentence(
        IReadOnlyList<string> nearest,
        IReadOnlyCollection<string> allFilletNames)
        => nearest.Count switch
        {
            0 => allFilletNames.Count == 0
                ? "No fillet features exist in this part."
                : "Available fillets: " + string.Join(", ", allFilletNames) + ".",
            1 => $"Did you mean '{nearest[0]}'?",
            _ => "Did you mean one of: " + string.Join(", ", nearest) + "?",
        };
}
