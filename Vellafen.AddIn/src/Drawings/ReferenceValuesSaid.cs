using System.Collections.Generic;
using System.Linq;
using Vellafen.AddIn.Core.Bridge;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// The two things a value reference did that the engine cannot know, as this engine's own English and a structured record of the fields they
/// name for the locale to say — one entry per outcome, naming all of its fields at once.
/// </summary>
internal static class ReferenceValuesSaid
{
    private const string ListSeparator = ", ";

    public static IEnumerable<LocalizedText> Of(ReferenceValuesOutcome? outcome)
    {
        if (outcome == null)
        {
            yield break;
        }

        // Either list alone is enough to produce the left-blank entry.
        if (outcome.LeftBlank.Count > 0 || outcome.UncaptionedLeftBlank.Count > 0)
        {
            yield return LeftBlank(outcome);
        }

        if (outcome.StillPrinted.Count > 0)
        {
            yield return Said("drawings.referenceValuesStillPrinted", outcome.Reference, outcome.StillPrinted,
                $"These title-block cells still print `{outcome.Reference}`’s own values: {Listed(outcome.StillPrinted)}. " +
                "Clear them before you release this drawing.");
        }
    }

    private static LocalizedText LeftBlank(ReferenceValuesOutcome outcome)
    {
        // With only captioned cells: "`A`, `B`; `Ref` fills them with its own values." With
        // uncaptioned cells, those follow "and the cell(s) `Ref` fills with".
        var transcript = "Left blank, because this model has no value of its own: " + (outcome.UncaptionedLeftBlank.Count == 0
            ? Listed(outcome.LeftBlank) + "; `" + outcome.Reference + "` " + (outcome.LeftBlank.Count == 1 ? "fills it with its own value." : "fills them with its own values.")
            : (outcome.LeftBlank.Count == 0 ? "" : Listed(outcome.LeftBlank) + " and ")
              + $"the {(outcome.UncaptionedLeftBlank.Count == 1 ? "cell" : "cells")} `{outcome.Reference}` fills with "
              + Listed(outcome.UncaptionedLeftBlank) + ".");
        // The uncaptioned cells ride along as data of their own, since `fields` names only the captioned ones.
        var text = Said("drawings.referenceValuesLeftBlank", outcome.Reference, outcome.LeftBlank, transcript);
        // This is set even when the list is empty, so "cells" is always present on this entry.
        text.Args["cells"] = new JArray(outcome.UncaptionedLeftBlank);
        return text;
    }

    private static LocalizedText Said(string code, string reference, IReadOnlyList<string> fields, string transcript) =>
        new(code, transcript, new JObject { ["reference"] = reference, ["fields"] = new JArray(fields) });

    private static string Listed(IReadOnlyList<string> fields) => string.Join(ListSeparator, fields.Select(field => $"`{field}`"));
}
