using Vellafen.AddIn.Core.Bridge;
using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Standard;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Qa;
using Vellafen.FeatureEngine.Context;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// The lines VELLAFEN says, in rounds or in place of them, while it drives SolidWorks
/// through a batch of drawings.
/// </summary>
static class BatchSaid
{
    /// <summary>The source itself cannot be computed, so there is no drawing to wait for.</summary>
    public static LocalizedText NotPlanned { get; } = new LocalizedText(
        "drawings.batchItemNotPlanned",
        "No drawing plan could be made for it.");

    /// <summary>
    /// A plan was made, but what it plans is not something a drawing of this source
    /// holds — there is no body in it to draw.
    /// </summary>
    public static LocalizedText ShowsNoGeometry { get; } = new LocalizedText(
        "drawings.batchItemShowsNoGeometry", "It has no body to draw.");

    /// <summary>A plan was made, but it could not be carried out as written.</summary>
    public static LocalizedText NotExecutable { get; } = new LocalizedText(
        "drawings.batchItemNotExecutable", "Its drawing plan could not be carried out.");

    /// <summary>SolidWorks was asked and answered No — it refused, whatever the reason.</summary>
    public static LocalizedText NotDrawn { get; } = new LocalizedText(
        "drawings.batchItemNotDrawn", "The drawing could not be made.");

    /// <summary>SolidWorks stopped answering midway.</summary>
    public static LocalizedText StoppedAnswering { get; } = new LocalizedText(
        "drawings.batchItemStoppedAnswering",
        "SolidWorks stopped responding while drawing it, so the batch stopped here.");

    /// <summary>
    /// SolidWorks still had the previous step's work in hand when the next one was
    /// asked for.
    /// </summary>
    public static LocalizedText SolidWorksBusy { get; } = new LocalizedText(
        "drawings.batchItemSolidWorksBusy",
        "SolidWorks had not finished a step of this drawing, so the batch stopped here.");

    /// <summary>
    /// Windows had no graphics resources free for SolidWorks, and the batch cannot ask
    /// for the next drawing of a session that has run out.
    /// </summary>
    public static LocalizedText OutOfGraphicsObjects { get; } = new LocalizedText(
        "drawings.batchItemOutOfGraphicsObjects",
        "SolidWorks was running low on Windows graphics resources, so the batch stopped here.");

    /// <summary>Any other failure.</summary>
    public static LocalizedText Failed { get; } = new LocalizedText(
        "drawings.batchItemFailed", "An unexpected error stopped it.");

    /// <summary>
    /// The line for a drawing that was made but has no saved name yet; it carries no payload.
    /// </summary>
    private const string DraftCreated = "Draft created.";
    /// <summary>
    /// Shared by every list joined into English text here, so all lists read alike.
    /// </summary>
    private const string NameSeparator = ", ";

    /// <summary>The line a run ends on, for stopping on account of the answers.</summary>
    private static LocalizedText StoppedOn(SolidWorksHold hold) => hold switch
    {
        SolidWorksHold.Busy => SolidWorksBusy,
        _ => StoppedAnswering
    };

    /// <summary>The line a run ends on, for stopping on account of the answers themselves.</summary>
    public static LocalizedText StoppedBy(SolidWorksStopException stopped) =>
        stopped switch
        {
            SolidWorksUnansweredException unanswered => StoppedOn(unanswered.Hold),
            SolidWorksOutOfGraphicsObjectsException => OutOfGraphicsObjects,
            _ => Failed
        };

    /// <summary>A drawing kept because its predicted name was already taken.</summary>
    public static LocalizedText Kept(ProvenDrawing drawing)
    {
        // Only the file name reaches the line and its payload, never the folder the drawing sits
        // in.
        var name = Path.GetFileName(drawing.Path);
        return new(
            "drawings.batchItemKept",
            $"`{name}` already exists.",
            LocalizedPayload.FileName(name));
    }

    /// <summary>
    /// A drawing saved under the predicted name, but with part of it that could not be
    /// drawn.
    /// </summary>
    public static LocalizedText Incomplete(string drawing) =>
        new(
            "drawings.batchItemIncomplete",
            $"Saved as `{drawing}`, but part of it could not be drawn.",
            LocalizedPayload.FileName(drawing));

    /// <summary>
    /// A drawing saved under the predicted name, but with views the request asked for
    /// that could not be drawn.
    /// </summary>
    public static LocalizedText ViewsNotDrawn(IReadOnlyList<string> viewKinds) =>
        new(
            "drawings.batchItemViewsNotDrawn",
            $"Could not draw: {GeneratedAnswerWords.ListedViews(viewKinds)}.",
            new JObject { ["viewKinds"] = new JArray(viewKinds) });

    /// <summary>
    /// A drawing saved under the predicted name, but with dimensions that pointed at
    /// nothing a view draws and were taken off the sheet.
    /// </summary>
    public static LocalizedText DimensionsTakenOff(IReadOnlyList<string> sizes) =>
        new(
            "drawings.batchItemDimensionsTakenOff",
            sizes.Count == 1
                ? $"Dimension {sizes[0]} pointed at nothing a view draws and was taken off the sheet. Add it in SolidWorks before release."
                : $"Dimensions {string.Join(NameSeparator, sizes)} pointed at nothing a view draws and were taken off the sheet. Add them in SolidWorks before release.",
            new JObject { ["sizes"] = new JArray(sizes) });

    /// <summary>
    /// Views judged to belong on the sheet but left out of it.
    /// </summary>
    public static LocalizedText ViewsLeftOut(DrawnFact leftOut)
    {
        // The count is added only when leftOut.Count has a value, so a translation can tell "some
        // views" from a known number by whether "count" is present at all.
        var count = leftOut.Count is { } views
            ? new JObject { ["viewKinds"] = new JArray(leftOut.Kinds), ["count"] = views }
            : new JObject { ["viewKinds"] = new JArray(leftOut.Kinds) };
        // The text and the key share one payload, so the key's translation sees the same view
        // kinds the English sentence was built from.
        return new("drawings.batchItemViewsLeftOut", $"{GeneratedAnswerWords.Chosen(leftOut)}.", count);
    }

    /// <summary>
    /// The one line a drawn assembly says about which of its configurations the
    /// drawing was made in.
    /// </summary>
    public static LocalizedText DrawnIn(DrawnConfiguration drawn) =>
        new(
            "drawings.batchItemConfiguration",
            $"Drawn in the configuration `{drawn.Name}`, the one the assembly uses.",
            new JObject { ["configuration"] = drawn.Name });

    /// <summary>
    /// What the pass after the drawing found on the sheet it put together, said in the
    /// reader's language — or why there was nothing to look at.
    /// </summary>
    public static LocalizedText Checked(SheetCheck check)
    {
        // Each kind of check gets its own key, so a skipped check is never read as one that ran
        // and found nothing.
        switch (check)
        {
            // The English line and the payload are both built from the same four counts of the
            // run.
            case SheetCheck.Ran ran:
                return new LocalizedText(
                    "drawings.batchItemChecked",
                    GeneratedAnswerWords.CheckedInBrief(ran.Tidied, ran.Left, ran.ImageJudged, ran.FailedChecks),
                    CheckedArgs(ran));

            // The reason goes into the payload under "reason" so a translation can say why no
            // check ran.
            case SheetCheck.Skipped skipped:
                return new LocalizedText(
                    "drawings.batchItemNotChecked",
                    GeneratedAnswerWords.NotChecked(skipped.Why),
                    new JObject { ["reason"] = skipped.Why });

            // Unreachable for the two known kinds; reached only if a new SheetCheck is added
            // without a line here.
            default:
                // Only Ran and Skipped have a line; any other SheetCheck is a caller error and
                // throws rather than saying nothing.
                throw new ArgumentOutOfRangeException(nameof(check), check.GetType().Name, "a sheet check a batch line can say");
        }
    }

    /// <summary>
    /// Tidied, left and imageJudged are always present; only the failed count is optional.
    /// </summary>
    private static JObject CheckedArgs(SheetCheck.Ran ran)
    {
        var args = new JObject { ["tidied"] = ran.Tidied, ["left"] = ran.Left, ["imageJudged"] = ran.ImageJudged };
        // "failed" is written only when at least one check failed, so its absence means none
        // failed and a translation can drop the clause.
        if (ran.FailedChecks > 0)
            args["failed"] = ran.FailedChecks;
        return args;
    }

    /// <summary>A drawing made, with the name it was saved under when there is one.</summary>
    public static LocalizedText Drawn(string drawing) =>
        string.IsNullOrEmpty(drawing)
            ? new("drawings.batchItemDrawn", DraftCreated, null)
            : new("drawings.batchItemDrawn", $"Saved as `{drawing}`.", LocalizedPayload.FileName(drawing));

    /// <summary>Found, with how many were drawn, kept or already found.</summary>
    public static LocalizedText Found(BatchFound found, int total, int kept, bool assemblyDrawn)
    {
        // "total" and "kept" go into the payload as given, so a translation can work out the
        // remaining count the same way the English does.
        var args = new JObject { ["count"] = found.Count, ["total"] = total, ["kept"] = kept, ["kind"] = found.Kind };
        if (found.PartTypes.Count > 0)
            args["partTypes"] = new JArray(found.PartTypes);
        // Empty when nothing was kept, so the sentence ends straight after the drawing count.
        var alreadyHave = kept > 0 ? $"; {kept} already {(kept == 1 ? "has" : "have")} a drawing" : "";
        // Remaining is what is left to draw once kept drawings are set aside, e.g. total 7 with 2
        // kept gives "drawing 5; 2 already have a drawing". If kept exceeds total this goes
        // negative and is shown as is.
        var remaining = total - kept;
        // With the assembly drawn, "drawing 0 with the assembly" is still said, since the assembly
        // itself is drawn; without it, zero remaining becomes "none to draw".
        return assemblyDrawn
            ? new("drawings.batchFoundWithAssembly", $"Found {found.Count} {found.Noun} — drawing {remaining} with the assembly{alreadyHave}.", args)
            : new("drawings.batchFound", $"Found {found.Count} {found.Noun} — {(remaining == 0 ? "none to draw" : $"drawing {remaining}")}{alreadyHave}.", args);
    }

    /// <summary>The row a request for a part type this assembly does not hold is told on.</summary>
    public static LocalizedText NoneOfTheType(IReadOnlyList<string> partTypes) =>
        new(
            "drawings.batchNoneOfTheType",
            $"VELLAFEN found no {BatchFound.NoneOf(partTypes)} in this assembly.",
            new JObject { ["partTypes"] = new JArray(partTypes) });

    /// <summary>
    /// The line a batch says when none of the parts the request named is in the
    /// assembly, with the parts that are.
    /// </summary>
    public static LocalizedText NamedNoMatch(
        IReadOnlyList<string> named, IReadOnlyList<string> available, int more) =>
        new(
            "drawings.batchNamedNoMatch",
            $"None of the named parts matched this assembly ({string.Join(NameSeparator, named)}). " +
            $"Available unique parts: {string.Join(NameSeparator, available)}{(more > 0 ? $" and {more} more" : "")}. " +
            $"Name the part number or file name, or ask for every part.",
            new JObject { ["models"] = new JArray(named), ["parts"] = new JArray(available), ["more"] = more });

    /// <summary>
    /// How many parts were left out of a request for some part types because the
    /// assembly held no readable type for them.
    /// </summary>
    public static LocalizedText TypesUnread(int parts) =>
        new(
            "drawings.batchTypesUnread",
            parts == 1
                ? "Left out 1 part whose type could not be read."
                : $"Left out {parts} parts whose type could not be read.",
            new JObject { ["count"] = parts });

    /// <summary>The one line a batch says when the assembly's components could not be read at all.</summary>
    public static LocalizedText ComponentsUnread(string assembly) =>
        new(
            "drawings.batchComponentsUnread",
            $"VELLAFEN could not read the components of `{assembly}`, so nothing was drawn.",
            LocalizedPayload.FileName(assembly));

    /// <summary>How many distinct components the assembly holds that could not be read.</summary>
    public static LocalizedText ComponentsNotRead(int components) =>
        new(
            "drawings.batchComponentsNotRead",
            components == 1
                ? "Left out 1 component that could not be read."
                : $"Left out {components} components that could not be read.",
            LocalizedPayload.Count(components));

    /// <summary>Part and assembly files resolved before a batch, that could not be drawn.</summary>
    public static IEnumerable<LocalizedText> LeftOut(FolderBatchFileEnumerator.Result enumerated)
    {
        // Each of the three checks below is independent, so one enumeration can yield up to three
        // lines, in a fixed order: folder, then not found, then not models. Yielding nothing means
        // nothing was left out.
        var unread = enumerated.FolderUnread;
        if (unread != null)
            yield return new(
                "drawings.batchFolderUnread",
                $"VELLAFEN could not read the folder `{unread}`.",
                new JObject { ["location"] = unread });
        // The pronoun follows the count, so one file reads "could not find it." and several read
        // "them.".
        if (enumerated.NotFound.Count > 0)
            yield return new(
                "drawings.batchFilesNotFound",
                $"Left out {BatchNames.Of(enumerated.NotFound)}: VELLAFEN could not find {(enumerated.NotFound.Count == 1 ? "it." : "them.")}",
                BatchNames.Listed(enumerated.NotFound));
        if (enumerated.NotModels.Count > 0)
            yield return new(
                "drawings.batchFilesNotModels",
                $"Left out {BatchNames.Of(enumerated.NotModels)}: {(enumerated.NotModels.Count == 1 ? "not a part or assembly file." : "not part or assembly files.")}",
                BatchNames.Listed(enumerated.NotModels));
    }

    /// <summary>The models the batch never got to.</summary>
    public static LocalizedText NotReached(IReadOnlyCollection<string> models) =>
        new("drawings.batchUnattempted", $"Not reached: {BatchNames.All(models)}.", BatchNames.Every(models));

    /// <summary>Models the batch left out, with the reason.</summary>
    public static LocalizedText ComponentsLeftOut(ComponentDisposition why, IReadOnlyCollection<string> models)
    {
        // The reason goes into the payload as its own key alongside the names, while the English
        // sentence uses the readable wording of the same reason.
        var names = BatchNames.Listed(models);
        names["reason"] = LeftOutReasons.Of(why);
        return new("drawings.batchLeftOut", $"Not drawn — {LeftOutReasons.Said(why)}: {BatchNames.Of(models)}.", names);
    }

    /// <summary>The notice for shared parts — shown once, not per file.</summary>
    public static LocalizedText SharedBy(IReadOnlyCollection<string> models) =>
        new("drawings.batchSharedNotice", $"For each of {BatchNames.Of(models)}:", BatchNames.Listed(models));

    /// <summary>The line a batch says when it drew with VELLAFEN's defaults.</summary>
    public static LocalizedText Defaults(string standard, DefaultsBecause because, IReadOnlyCollection<string> models)
    {
        var names = BatchNames.Every(models);
        names["standard"] = standard;
        // A declined prompt means the reader chose the defaults, so no reason or remedy is given
        // and the payload carries no "reason".
        if (because == DefaultsBecause.Declined)
            return new("drawings.batchChosenDefaults", $"_Drawn with VELLAFEN's {standard} defaults, as you chose: {BatchNames.All(models)}._", names);
        // Every other cause adds a reason key and ends with a remedy, so the reader learns how to
        // avoid the defaults next time.
        names["reason"] = DefaultsReasons.Of(because);
        return new("drawings.batchDefaults", $"_Drawn with VELLAFEN's {standard} defaults because {DefaultsReasons.Said(because)}: {BatchNames.All(models)}. {DefaultsReasons.Remedy(because)}_", names);
    }

    /// <summary>The line a batch says when it followed a reference design rather than VELLAFEN's own standard.</summary>
    public static LocalizedText FromReference(string reference, IReadOnlyCollection<string> models)
    {
        // The reference goes both into the underscored line and, under "reference", into the
        // payload built from the same models.
        var names = BatchNames.Every(models);
        names["reference"] = reference;
        return new("drawings.batchFromReference", $"_Drawn from your reference {reference}: {BatchNames.All(models)}._", names);
    }

    /// <summary>The line a batch says when the reader chose not to draw the models.</summary>
    public static LocalizedText Declined(IReadOnlyCollection<string> models) =>
        new("drawings.batchDeclined", $"_Not drawn, as you chose: {BatchNames.All(models)}._", BatchNames.Every(models));

    /// <summary>
    /// Shared instance, the same object for every cancelled item.
    /// </summary>
    public static LocalizedText Cancelled { get; } = new("drawings.batchItemCancelled", "Cancelled.");

    /// <summary>
    /// Shown once for a batch rather than per kept drawing; the per-item line is Kept.
    /// </summary>
    public static LocalizedText KeptNote { get; } = new(
        "drawings.batchKeptNote", "_Existing drawings were kept. To redraw one, ask for it again._");

    /// <summary>
    /// Said when the request names no part and leaves out the assembly, so there is nothing to plan
    /// at all.
    /// </summary>
    public static LocalizedText NothingToDraw { get; } = new(
        "drawings.batchNothingToDraw", "Nothing to draw — name at least one part, or include the assembly.");
}

/// <summary>What a batch is about to do, for the reader to decide on.</summary>
abstract record BatchStarting
{
    /// <summary>
    /// The private constructor means only the nested records can derive, so Draws, Answered and
    /// Asks are the only cases a switch must handle.
    /// </summary>
    private BatchStarting() { }

    /// <summary>The batch draws.</summary>
    public sealed record Draws(BatchToDraw Drawn) : BatchStarting;

    /// <summary>Draws nothing, with the answer given instead.</summary>
    public sealed record Answered(BatchAnswer Answer) : BatchStarting;

    /// <summary>It would replace drawings, and so asks the reader first.</summary>
    public sealed record Asks(BatchOverwrites? Overwrites) : BatchStarting;
}
