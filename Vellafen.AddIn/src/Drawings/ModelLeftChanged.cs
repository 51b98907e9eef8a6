/*
 * Builds the localized notice for a model changed by building its drawing, naming any added
 * configurations, otherwise using a generic "changed" clause.
 */
using Vellafen.AddIn.Core.Bridge;
using Vellafen.Drawings.Execution;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>The notice printed when building a drawing changed a model it views.</summary>
internal static class ModelLeftChanged
{
    private const string ListSeparator = ", ";

    public static LocalizedText Said(ModelChange change)
    {
        var added = string.Join(ListSeparator, change.AddedConfigurations);
        // With no added configurations the join is empty, so the generic clause is chosen and
        // "configuration" is sent as an empty string.
        var clause = added.Length > 0
            ? $"Building the drawing added the configuration `{added}` to `{change.File}`."
            : $"SolidWorks shows `{change.File}` as changed since the drawing was built.";
        var english = clause + " VELLAFEN saved nothing to it; close it without saving to keep the file as it was.";

        var values = new JObject
        {
            ["fileName"] = change.File,
            ["configuration"] = added,
        };
        return new LocalizedText("drawings.modelLeftChanged", english, values);
    }
}
