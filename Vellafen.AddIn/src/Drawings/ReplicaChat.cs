using System.IO;
using Vellafen.AddIn.Core.Bridge;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Replica;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// The chat texts and notices a drawing recreation gives.
/// </summary>
internal static class ReplicaChat
{
    /// <summary>What the listing names in a sentence before it stops naming each one.</summary>
    private const int NamedElements = 5;

    private const string NameSeparator = ", ";
    private const string MoreElements = "…";

    /// <summary>The phase whose elements are counted but not named.</summary>
    private const string UnnamedPhase = "sheet";

    /// <summary>A reference whose copy was deleted because the standard no longer holds a replica for its model.</summary>
    public static LocalizedText Withdrawn(string model) => new("drawings.replicaWithdrawn",
        $"Deleted the stored reference drawing of {model}: your drawing standard no longer holds its reference",
        LocalizedPayload.FileName(model));

    /// <summary>A candidate with nothing to recreate from on this machine.</summary>
    public static LocalizedText NotStored(string model) => new("drawings.replicaNotStored",
        $"No reference drawing of {model} is stored on this computer, so it is drafted from your drawing standard",
        LocalizedPayload.FileName(model));

    public static LocalizedText NotAttached(string model) => new("drawings.replicaNotAttached",
        $"None of the attached reference drawings is stored for {model}, so it is drafted from your drawing standard", LocalizedPayload.FileName(model));

    /// <summary>When the drawing instructions had no part to play in what was made.</summary>
    public static LocalizedText IgnoresInstructions() => new("drawings.replicaIgnoresInstructions",
        "Your drawing instructions were not applied: this drawing follows the model's own reference drawing.");

    /// <summary>A recreation declined because a file no longer answers to the model it was indexed against.</summary>
    public static LocalizedText Refused(string reference, string model) => new("drawings.replicaRefused",
        $"{reference} was not recreated: VELLAFEN could not confirm {model} is the model it draws, so it is drafted from your drawing standard",
        new JObject { ["fileName"] = model, ["reference"] = reference });

    /// <summary>
    /// The refusal is kept as the notice's reason after a colon; the chat text itself shows only
    /// the short reason.
    /// </summary>
    public static ReplicaNotice NotAdded(string reference, string refused) =>
        Unused("drawings.unusedReferenceNotAdded", reference, "it was not added to your drawing standard", refused);

    public static ReplicaNotice NotLearned(string reference, string why) =>
        Unused("drawings.unusedReferenceNotLearned", reference, "nothing was learned from it", why);

    /// <summary>
    /// Passes no extra cause, so the reason is the fixed sentence alone.
    /// </summary>
    public static ReplicaNotice NotADrawing(string reference) =>
        Unused("drawings.unusedReferenceNotADrawing", reference, "only a SolidWorks drawing can be recreated");

    public static ReplicaNotice NoCopy(string reference) =>
        Unused("drawings.unusedReferenceNoCopy", reference,
            "no copy of it to recreate is stored on this machine; attach it again to keep one");

    /// <summary>An unused reference that draws some other model than the ones the user asked about.</summary>
    public static ReplicaNotice DrawsAnotherModel(string reference, string model, int models)
    {
        // The same reason fills the notice and follows the backticked reference in the chat text,
        // so both read alike.
        var reason = $"it draws `{model}`, which is not one of the {Counted.Of(models, "model")} asked for";

        return new ReplicaNotice(reason, new LocalizedText("drawings.unusedReferenceDrawsAnotherModel",
            $"`{reference}`: {reason}",
            new JObject { ["fileName"] = reference, ["model"] = model, ["count"] = models }));
    }

    /// <summary>
    /// An empty or null cause leaves the reason bare, so no trailing ": " ever appears.
    /// </summary>
    private static ReplicaNotice Unused(string code, string reference, string reason, string? why = null) =>
        new(why is { Length: > 0 } ? reason + ": " + why : reason,
            new LocalizedText(code, $"`{reference}`: {reason}", LocalizedPayload.FileName(reference)));

    /// <summary>What ended a run before every sheet was remade.</summary>
    public static LocalizedText Stopped(ReplicaStop stop) => stop.Sheet is { } sheet
        ? new LocalizedText("drawings.replicaStoppedOnSheet",
            $"The drawing stopped on sheet {sheet} of {stop.Sheets} while {ReplicaStages.Doing(stop.Stage)}. {KeptOnceFinished(stop)}",
            new JObject { ["index"] = sheet, ["total"] = stop.Sheets, ["kind"] = stop.Stage, ["fileName"] = stop.KeptAs })
        : new LocalizedText("drawings.replicaStoppedFinishing",
            $"The drawing stopped while it was being finished. {KeptOnceFinished(stop)}", LocalizedPayload.FileName(stop.KeptAs));

    /// <summary>The closing clause that names the file the stopped run saves.</summary>
    private static string KeptOnceFinished(ReplicaStop stop) =>
        $"What it built is saved as `{stop.KeptAs}` once SolidWorks finishes that step.";

    /// <summary>Each deviation of a run, as the chat shows it.</summary>
    public static IReadOnlyList<LocalizedText> Deviations(ReplicaResult result) =>
        ReplicaSummary.Deviations(result).Select(Deviation).ToList();

    /// <summary>The answer a recreation gives, followed by its build-name notices and the notices passed in.</summary>
    /// <remarks>
    /// A name built for the temporary copy may still stand in the saved sheet, which is why its own notice joins
    /// every answer a recreation gives.
    /// </remarks>
    public static LocalizedText Answer(ReplicaResult result, string referenceFile,
        IReadOnlyList<LocalizedText> notices, bool asked)
    {
        // Approximate and missed are summed across every phase, so a renderer gets one total of
        // each beside the per-phase tallies.
        var tallies = ReplicaSummary.Tallies(result);
        var payload = new JObject
        {
            ["fileName"] = Path.GetFileName(result.DrawingPath ?? string.Empty),
            ["reference"] = referenceFile,
            ["elements"] = new JArray(tallies.Select(Tally)),
            ["approximate"] = tallies.Sum(tally => tally.Approximate),
            ["missed"] = tallies.Sum(tally => tally.Missed),
        };

        // The unchecked fields are added only when the result carries them, so a renderer must
        // treat them as optional.
        if (result.Unchecked is { } unchecked_)
        {
            payload["uncheckedViews"] = unchecked_.Views;
            payload["uncheckedSheets"] = new JArray(unchecked_.Sheets);
            payload["sheetCount"] = unchecked_.SheetCount;
        }

        // asked picks the wording: a recreation the user asked for reads as recreated, one picked
        // on its own reads as drawn from the reference. Both carry the same payload.
        var answer = asked
            ? new LocalizedText("drawings.replicaRecreated", ReplicaSummary.For(result, referenceFile), payload)
            : new LocalizedText("drawings.drawnFromReference", ReplicaSummary.Drawn(result, referenceFile), payload);

        // Build-name notices come before the notices passed in, so a warning about the saved file
        // is never pushed below other notices.
        return answer.FollowedBy([.. BuildNameShown(result), .. notices]);
    }

    /// <summary>Tells the user that a stored reading predates the current reader, naming what it may lack.</summary>
    public static IEnumerable<LocalizedText> PredatesTheReader(StoredReplica replica)
    {
        var lacks = replica.Identity.Lacks;

        // A reading that lacks nothing, or names no lack list at all, gives no notice.
        if (lacks is not { Count: > 0 })
            yield break;

        var reference = replica.Reference.File;

        // Each lacked family gets its plain-language name here; an unnamed family makes FamilyName
        // throw, so a new family needs a case there.
        yield return new LocalizedText("drawings.replicaPredatesReader",
            $"The stored reading of `{reference}` predates the current reader and may lack {string.Join(NameSeparator, lacks.Select(FamilyName))}. Attach it again to read it fresh.",
            new JObject { ["reference"] = reference, ["families"] = new JArray(lacks) });
    }

    /// <summary>
    /// Throws rather than showing the raw key, so a family without wording surfaces as an error
    /// instead of an unreadable sentence.
    /// </summary>
    private static string FamilyName(string family) => family switch
    {
        "viewBodies" => "view bodies",
        "sketchBlocks" => "sketch blocks",
        "holeCalloutDefinitions" => "hole-callout definitions",
        _ => throw new InvalidOperationException($"the read family '{family}' has no name to say"),
    };

    /// <summary>
    /// Notices for a drawing that still prints the name of its temporary build copy, or that could not be saved
    /// again after its rebuild.
    /// </summary>
    private static IEnumerable<LocalizedText> BuildNameShown(ReplicaResult result)
    {
        var drawing = Path.GetFileName(result.DrawingPath ?? string.Empty);
        // The count of places still printing the build name is shown as is; zero yields no notice.
        var shown = result.StillPrintsItsBuildName.Count;

        if (shown > 0)
        {
            yield return new LocalizedText("drawings.replicaPrintsBuildName",
                $"`{drawing}` still prints the name of its temporary build copy in {shown} place(s); rebuild and save it in " +
                "SolidWorks before you release it.",
                new JObject { ["fileName"] = drawing, ["count"] = shown });
        }

        // This notice is independent of the count above, so a drawing can yield both.
        if (result.NotSavedAfterItsRebuild is not null)
        {
            yield return new LocalizedText("drawings.replicaNotSavedAfterRebuild",
                $"`{drawing}` was rebuilt after it was saved but could not be saved again, so the file may print the name of " +
                "its temporary build copy until you rebuild and save it in SolidWorks.", LocalizedPayload.FileName(drawing));
        }
    }

    private static JObject Tally(ReplicaTally tally) => new()
    {
        ["kind"] = tally.Phase,
        ["drawn"] = tally.Drawn,
        ["total"] = tally.Total,
    };

    /// <summary>
    /// What the chat shows: the sentence the user reads and the fields a renderer may name — the kind of element,
    /// the count, and when a phase names its elements, a few of them.
    /// </summary>
    private static LocalizedText Deviation(ReplicaDeviation deviation)
    {
        // The count travels with the phase so a renderer can name it.
        var data = new JObject { ["kind"] = deviation.Phase, ["count"] = deviation.Elements.Count };
        // For example, phase "note", status "missed" and three elements read "note missed: 3",
        // then the names in brackets.
        var answer = $"{deviation.Phase} {deviation.Status}: {deviation.Elements.Count}";

        // Sheets are only counted: their elements are not named, so no detail field is sent for
        // them.
        if (deviation.Phase != UnnamedPhase)
        {
            var names = Names(deviation.Elements);
            data["detail"] = names;
            answer += $" ({names})";
        }

        // Any status other than "missed" is reported under the approximate code.
        return new LocalizedText(deviation.Status == "missed" ? "drawings.replicaMissed" : "drawings.replicaApproximate", answer, data);
    }

    /// <summary>The first few names of a phase, with an ellipsis on the end when there were more than it names.</summary>
    private static string Names(IReadOnlyList<string> elements)
    {
        // With seven names the first five are joined and "…" is added as a sixth item, giving "a,
        // b, c, d, e, …"; five or fewer are all named with no ellipsis.
        var named = elements.Count <= NamedElements
            ? elements.AsEnumerable()
            : elements.Take(NamedElements).Append(MoreElements);

        return string.Join(NameSeparator, named);
    }
}
