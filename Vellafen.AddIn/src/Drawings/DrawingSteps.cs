using Vellafen.AddIn.Core.Bridge;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Model;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
///     Everything a drawing run says while it works, as the words the taskpane holds and speaks.
/// </summary>
///
/// <remarks>
///     <para>
///         Each is a <see cref="LocalizedText" />: a code for the language and this English sentence to fall back on,
///         because nothing here has been through a translator yet. The code is what a reader in another language hears.
///     </para>
/// </remarks>
internal static class DrawingSteps
{
    /// <summary>
    ///     The drawing could not be confirmed as VELLAFEN's own, so a copy of it is edited instead.
    ///     <para>
    ///         Saying which file is being edited is the difference between the person trusting the drawing and
    ///         calling them.
    ///     </para>
    /// </summary>
    public static LocalizedText EditingACopy(Vellafen.Drawings.Execution.DrawingEditStart.Copied copied)
    {
        // Only the file names are shown and sent, so the sentence stays short; the full paths stay
        // with the copied start.
        var original = System.IO.Path.GetFileName(copied.Original);
        var copy = System.IO.Path.GetFileName(copied.Copy);

        // The same two names go out as arguments, so a translated sentence can place them where
        // its own grammar wants.
        var detail = new JObject { ["fileName"] = original, ["copy"] = copy };

        // Both branches share the arguments, and only the code and the fallback differ, so a
        // translation has to cover both codes.
        return copied.CarriesUnsavedChanges
            ? new LocalizedText(
                "drawings.editingACopyWithUnsavedChanges",
                $"VELLAFEN can't confirm it made {original}, so it is editing a copy, {copy}, which includes the changes "
                + $"to {original} that were not yet saved. {original} on disk is unchanged.",
                detail)
            : new LocalizedText(
                "drawings.editingACopy",
                $"VELLAFEN can't confirm it made {original}, so it is editing a copy, {copy}. {original} is unchanged.",
                detail);
    }

    /// <summary>
    ///     A copy to edit could not be started, so the file VELLAFEN can't confirm it made was not edited.
    /// </summary>
    public static LocalizedText CopyNotStarted(Vellafen.Drawings.Execution.DrawingEditStart.NotCopied notCopied)
    {
        // The reason stays as the run gave it; only the file name is cut from its path.
        var original = System.IO.Path.GetFileName(notCopied.Original);

        return new LocalizedText(
            "drawings.copyNotStarted",
            $"VELLAFEN can't confirm it made {original} and could not start a copy to edit, so nothing was edited "
            + $"({notCopied.Reason}).",
            new JObject { ["fileName"] = original, ["detail"] = notCopied.Reason });
    }

    /// <summary>
    ///     SolidWorks has the copy now, but preparing it could not be finished.
    ///     <para>
    ///         Saying that the work stopped before any edit was made matters for the same reason as
    ///         <see cref="CopyNotStarted" />: the model is untouched, and a person reading this should not have to go
    ///         and check.
    ///     </para>
    /// </summary>
    public static LocalizedText CopyNotReady(Vellafen.Drawings.Execution.DrawingEditStart.CopyNotReady notReady)
    {
        // Both names are cut to the file name here, so the JSON arguments carry names and never
        // full paths.
        var original = System.IO.Path.GetFileName(notReady.Original);
        var copy = System.IO.Path.GetFileName(notReady.Copy);

        // The fallback tells the person that SolidWorks has already switched to the copy, so the
        // window they see does not surprise them.
        return new LocalizedText(
            "drawings.copyNotReady",
            $"SolidWorks now shows {copy}, a copy of {original} with any changes you had not saved, but VELLAFEN could "
            + $"not finish preparing it, so nothing was edited. {original} on disk is unchanged ({notReady.Reason}).",
            new JObject { ["fileName"] = original, ["copy"] = copy, ["detail"] = notReady.Reason });
    }

    /// <summary>
    ///     The edit could not start; the reason is the bridge's own sentence.
    /// </summary>
    public static LocalizedText EditNotStarted(Vellafen.Drawings.Execution.DrawingEditStart.NotStarted notStarted) =>
        new("drawings.editFailed", notStarted.Reason, LocalizedPayload.Detail(notStarted.Reason));

    /// <summary>
    ///     Planning with VELLAFEN's built-in defaults for the model type.
    /// </summary>
    /// <remarks>
    ///     Named within the sentence the defaults were taken from, so this phrase never describes a company standard
    ///     VELLAFEN in fact learned.
    /// </remarks>
    public static LocalizedText PlanningWithDefaults(string standard) =>
        string.IsNullOrEmpty(standard)
            ? new LocalizedText("drawings.planningWithDefaults", "Planning with VELLAFEN's defaults for this model type")
            : new LocalizedText("drawings.planningWithDefaults", "Planning with VELLAFEN's " + standard + " defaults for this model type",
                new JObject { ["standard"] = standard });

    /// <summary>
    ///     Which file of a folder a batch is on, carrying the index, the total and the file name.
    /// </summary>
    public static LocalizedText DrawingBatchItem(int index, int total, string file) =>
        new("drawings.drawingBatchItem", $"Drawing {index} of {total}: {file}",
            new JObject { ["index"] = index, ["total"] = total, ["fileName"] = file });

    /// <summary>
    ///     The round of refining the sheet's layout, carrying the round as the count.
    /// </summary>
    public static LocalizedText RefiningLayout(int round) =>
        new("drawings.refiningLayout", $"Refining the layout (round {round})", LocalizedPayload.Count(round));

    /// <summary>The same round, while the model is still being waited on.</summary>
    public static LocalizedText StillRefiningLayout(int round) =>
        new("drawings.stillRefiningLayout", $"Refining the layout (round {round}), still waiting on the model", LocalizedPayload.Count(round));

    /// <summary>The edits did not reach the drawing; the reason is the run's own sentence.</summary>
    public static LocalizedText EditsNotSaved(string reason) =>
        new("drawings.editsNotSaved", "The edits were not saved to the drawing (" + reason + ")", LocalizedPayload.Detail(reason));

    /// <summary>
    ///     The old drawing was replaced, because VELLAFEN made it and it was unchanged since.
    /// </summary>
    public static LocalizedText ReplacedOwnDrawing(string replaced) =>
        new("drawings.replacedOwnDrawing", "Replaced " + replaced + ", which VELLAFEN made earlier and was unchanged since.", LocalizedPayload.FileName(replaced));

    /// <summary>
    ///     The file under the name was kept, because VELLAFEN can't confirm it wrote the file as it is now, and this
    ///     drawing was written under another name.
    /// </summary>
    public static LocalizedText KeptUnprovenDrawing(string kept, string written) =>
        new("drawings.keptUnprovenDrawing",
            kept + " was kept because VELLAFEN can't confirm it wrote the file as it is now. This drawing is " + written + ".",
            new JObject { ["fileName"] = kept, ["copy"] = written });

    /// <summary>The same, when the kept file is the reference this drawing follows.</summary>
    public static LocalizedText KeptLearnedReference(string kept, string written) =>
        new("drawings.keptLearnedReference",
            kept + " was kept because it is the reference this drawing follows. This drawing is " + written + ".",
            new JObject { ["fileName"] = kept, ["copy"] = written });

    /// <summary>The same, when the kept file is open in SolidWorks with unsaved changes.</summary>
    public static LocalizedText KeptOpenDrawing(string kept, string written) =>
        new("drawings.keptOpenDrawing",
            kept + " was kept because it is open in SolidWorks with unsaved changes. This drawing is " + written + ".",
            new JObject { ["fileName"] = kept, ["copy"] = written });

    /// <summary>The same, when the kept file is a copy of the person's drawing that VELLAFEN edited.</summary>
    public static LocalizedText KeptEditCopy(string kept, string written) =>
        new("drawings.keptEditCopy",
            kept + " was kept because it is a copy of your drawing that VELLAFEN edited. This drawing is " + written + ".",
            new JObject { ["fileName"] = kept, ["copy"] = written });

    /// <summary>The same, when the name belonged to another model's drawing of its own.</summary>
    public static LocalizedText KeptAnotherModelsDrawing(string kept, string written) =>
        new("drawings.keptAnotherModelsDrawing",
            kept + " was kept because VELLAFEN made it for another model with the same name. This drawing is " + written + ".",
            new JObject { ["fileName"] = kept, ["copy"] = written });

    /// <summary>
    ///     Every name for the model's drawings is taken in its folder, so nothing is written.
    /// </summary>
    public static LocalizedText FamilyFull(string model, int slots) =>
        new("drawings.familyFull", $"{slots} VELLAFEN drawings of {model} are already in its folder; move some elsewhere and ask again.",
            new JObject { ["fileName"] = model, ["count"] = slots });

    /// <summary>
    ///     The file is already open in SolidWorks, so VELLAFEN does not edit it, and says why by the kind of hold.
    /// </summary>
    public static LocalizedText HeldOpen(DrawingHeldOpen held) =>
        held switch
        {
            DrawingHeldOpen.WithUnsavedChanges => HeldOpen("drawings.saveOrCloseFirst", held),

            // VELLAFEN's own leftover, not a person's open copy: told apart because the cause and the remedy both are.
            DrawingHeldOpen.LeftByAnEarlierRun => HeldOpen("drawings.closeLeftoverFirst", held),
            DrawingHeldOpen.ByANamesake => new LocalizedText("drawings.closeNamesakeFirst", held.Refusal,
                new JObject { ["fileName"] = System.IO.Path.GetFileName(held.Path), ["namesakePath"] = held.Path }),
            _ => throw new System.ArgumentOutOfRangeException(nameof(held), held, "a drawing held open that has no sentence")
        };

    /// <summary>
    /// The refusal sentence comes from the hold itself, and only the file name is attached, so a
    /// language can rebuild it around the name.
    /// </summary>
    private static LocalizedText HeldOpen(string code, DrawingHeldOpen held) =>
        new(code, held.Refusal, LocalizedPayload.FileName(System.IO.Path.GetFileName(held.Path)));

    /// <summary>
    ///     The model is no longer at its path, so no drawing was made and nothing was written.
    /// </summary>
    public static LocalizedText ModelGone(string modelPath) =>
        new("drawings.modelGone",
            $"`{System.IO.Path.GetFileName(modelPath)}` is no longer at `{modelPath}`, so no drawing was made and "
            + "nothing was written. Open the model and ask again.",
            new JObject { ["fileName"] = System.IO.Path.GetFileName(modelPath), ["modelPath"] = modelPath });

    /// <summary>
    ///     Says why the assembly was not drawn: its unsaved changes, in the assembly itself or in its parts, or a save
    ///     state that could not be read.
    /// </summary>
    public static LocalizedText AssemblyNotDrawn(AssemblySaveNeed.Stopping why)
    {
        // The switch covers only the two stopping kinds shown; any other kind throws, so a new
        // kind fails loudly instead of speaking with no sentence.
        return why switch
        {
            AssemblySaveNeed.Unsaved unsaved => new LocalizedText(
                unsaved.Work.Itself ? "drawings.assemblyItselfUnsaved" : "drawings.assemblyHasUnsavedChanges",
                why.Refusal,
                new JObject { ["fileName"] = System.IO.Path.GetFileName(why.AssemblyPath), ["files"] = unsaved.Listed }),
            AssemblySaveNeed.Unreadable => new LocalizedText("drawings.assemblySaveStateUnread",
                why.Refusal, LocalizedPayload.FileName(System.IO.Path.GetFileName(why.AssemblyPath))),
            _ => throw new System.InvalidOperationException("an assembly stop of " + why.GetType().Name)
        };
    }

    /// <summary>
    ///     The parts of an assembly that are missing, counted and named by the folder they are missing from.
    /// </summary>
    public static LocalizedText PartsMissing(MissingParts missing) => new("drawings.partsMissing",
        missing.Files.Count == 1
            ? "1 part of this assembly is missing (" + MissingFrom(missing) + "). Drawings will not show it."
            : $"{missing.Files.Count} parts of this assembly are missing ({MissingFrom(missing)}). Drawings will not show them.",
        MissingArgs(missing));

    /// <summary>
    /// Zero other folders names only the first; one other says "folder" and more say "folders". For
    /// example, 2 gives "from X and 2 other folders".
    /// </summary>
    public static string MissingFrom(MissingParts missing) => missing.OtherLocations == 0
            ? $"from {missing.Location}"
            : $"from {missing.Location} and {missing.OtherLocations} other {(missing.OtherLocations == 1 ? "folder" : "folders")}";

    /// <summary>
    /// The argument "more" is the count of other folders, not a list, so a translation can handle
    /// the plural itself.
    /// </summary>
    private static JObject MissingArgs(MissingParts missing) => new()
    {
        ["count"] = missing.Files.Count,
        ["location"] = missing.Location,
        ["more"] = missing.OtherLocations
    };

    /// <summary>Naming the file by its name and not its path: the path is long and noisy.</summary>
    public static LocalizedText ReadingFile(string file) => new("drawings.readingFile", "Reading " + file, LocalizedPayload.FileName(file));

    /// <summary>
    /// The reference goes in by the name the caller gives, whole, and is also the only argument.
    /// </summary>
    public static LocalizedText LearningFrom(string reference) => new("drawings.learningFromReference", "Learning the standard from " + reference, LocalizedPayload.FileName(reference));

    /// <summary>Says which model is being checked against the stored reference.</summary>
    public static LocalizedText CheckingStoredReference(string model) => new("drawings.checkingStoredReference", "Checking " + model + " against the stored reference", LocalizedPayload.FileName(model));

    /// <summary>
    /// This shares the argument shape of LearningFrom, so both codes accept one fileName.
    /// </summary>
    public static LocalizedText DrawingFrom(string reference) => new("drawings.drawingFromReference", "Drawing from " + reference, LocalizedPayload.FileName(reference));

    /// <summary>
    /// The model is named by what the caller passes; this method does not cut a path down to its
    /// name.
    /// </summary>
    public static LocalizedText ReadingComponents(string model) => new("drawings.readingComponents", "Reading components of " + model, LocalizedPayload.FileName(model));

    /// <summary>
    /// It has the same shape as ReadingComponents, with one fileName argument.
    /// </summary>
    public static LocalizedText ListingParts(string model) => new("drawings.listingParts", "Listing parts in " + model, LocalizedPayload.FileName(model));

    /// <summary>A count, not a list of names.</summary>
    public static LocalizedText FoundParts(int count)
    {
        // The plural is chosen in English only; the count argument lets a translation choose its
        // own form, and 0 reads "0 unique parts".
        string code = "drawings.foundParts";
        return new LocalizedText(code, $"Found {count} unique {(count == 1 ? "part" : "parts")}", LocalizedPayload.Count(count));
    }

    /// <summary>An honest count: the work looks for every model the folder holds, and what it finds may not be one SolidWorks can open here.</summary>
    public static LocalizedText BatchModelFiles(int count)
    {
        // One gives "file" and any other count, zero included, gives "files".
        string code = "drawings.batchModelFiles";
        return new LocalizedText(code, $"{count} model {(count == 1 ? "file" : "files")} to draw", LocalizedPayload.Count(count));
    }

    /// <summary>
    /// The count shows in the fallback and in the arguments, with no singular form.
    /// </summary>
    public static LocalizedText RunningOperations(int count) => new("drawings.runningOperations", $"Running operations ({count})", LocalizedPayload.Count(count));

    /// <summary>
    /// This is a fixed instance, shared by every run, and it carries no arguments.
    /// </summary>
    public static LocalizedText LearningStandard { get; } = new("drawings.learningStandard", "Learning your drawing standard from the attached references");

    /// <summary>The closing counterpart of <see cref="LearningStandard" />, under a code of its own.</summary>
    public static LocalizedText FinishingLearningStandard { get; } = new("drawings.finishingLearningStandard", "Finishing learning your drawing standard from the attached references");

    /// <summary>
    /// Fixed messages like this one carry only a code and an English fallback.
    /// </summary>
    public static LocalizedText SavingStandard { get; } = new("drawings.savingStandard", "Saving your drawing standard");

    /// <summary>
    /// The stages below are single shared instances, built once when the class is first used.
    /// </summary>
    public static LocalizedText DrawingSheet { get; } = new("drawings.drawingSheet", "Drawing the sheet");

    /// <summary>The named counterparts to <see cref="DrawingSheet" /> for the views, tables, notes and dimensions.</summary>
    public static LocalizedText DrawingViews { get; } = new("drawings.drawingViews", "Drawing the views");

    /// <summary>
    /// This one is the counterpart of DrawingSheet for the tables.
    /// </summary>
    public static LocalizedText DrawingTables { get; } = new("drawings.drawingTables", "Drawing the tables");

    /// <summary>
    /// The property is named DrawingNotes but reads "Adding"; the code follows the property name,
    /// not the sentence.
    /// </summary>
    public static LocalizedText DrawingNotes { get; } = new("drawings.drawingNotes", "Adding the notes");

    /// <summary>
    /// As with DrawingNotes, the code is built from the property name.
    /// </summary>
    public static LocalizedText DrawingDimensions { get; } = new("drawings.drawingDimensions", "Adding the dimensions");

    /// <summary>
    /// This one is said between sheets, not once per run.
    /// </summary>
    public static LocalizedText AddingNextSheet { get; } = new("drawings.addingNextSheet", "Adding the next sheet");

    /// <summary>
    /// This is a stage of its own, said before SavingDrawing.
    /// </summary>
    public static LocalizedText SettlingDrawing { get; } = new("drawings.settlingDrawing", "Settling the drawing");

    /// <summary>
    /// This is the save step, with no file named in it.
    /// </summary>
    public static LocalizedText SavingDrawing { get; } = new("drawings.savingDrawing", "Saving the drawing");

    /// <summary>
    /// This is said before BatchModelFiles gives the count.
    /// </summary>
    public static LocalizedText CollectingBatch { get; } = new("drawings.collectingBatch", "Collecting parts and assemblies for the batch");

    /// <summary>
    /// This is the SolidWorks placement step, kept apart from PlanningViews.
    /// </summary>
    public static LocalizedText PlacingViews { get; } = new("drawings.placingViews", "Placing views in SolidWorks");

    /// <summary>
    /// CheckingConformance is the wider form of this step.
    /// </summary>
    public static LocalizedText CheckingLayout { get; } = new("drawings.checkingLayout", "Checking layout and dimensions");

    /// <summary>The same stage once the company standard is being measured too.</summary>
    public static LocalizedText CheckingConformance { get; } = new("drawings.checkingConformance", "Checking layout, dimensions, and standard conformance");

    /// <summary>The named step that builds a model from an attached drawing, so a person sees what the call is waiting on.</summary>
    public static LocalizedText BuildingFromAttachedDrawing { get; } = new("drawings.buildingFromAttachedDrawing", "Building the model from the attached drawing");

    /// <summary>The same step when nothing was attached.</summary>
    public static LocalizedText BuildingFromDrawing { get; } = new("drawings.buildingFromDrawing", "Building the model from the drawing");

    /// <summary>
    /// This is the read that comes before building from a drawing.
    /// </summary>
    public static LocalizedText ReadingDrawing { get; } = new("drawings.readingDrawing", "Reading the drawing");

    /// <summary>
    /// This is the check after the building is done.
    /// </summary>
    public static LocalizedText CheckingResult { get; } = new("drawings.checkingResult", "Checking the result");

    /// <summary>
    /// This is said while the stored standard is loaded.
    /// </summary>
    public static LocalizedText LoadingStandard { get; } = new("drawings.loadingStandard", "Loading your company drawing standard");

    /// <summary>
    ///     Named for what it does rather than by the reference it runs on: the phase reads the model type of each of
    ///     the standard's references from its model.
    /// </summary>
    public static LocalizedText TypingReferencesFromTheirModels { get; } = new("drawings.typingReferencesFromTheirModels", "Reading the model types of your standard's references from their models");

    /// <summary>
    /// This is the learned-standard counterpart of PlanningWithDefaults.
    /// </summary>
    public static LocalizedText ApplyingLearnedStandard { get; } = new("drawings.applyingLearnedStandard", "Applying your learned drawing standard");

    /// <summary>
    /// This is planning with no standard named in it.
    /// </summary>
    public static LocalizedText PlanningViews { get; } = new("drawings.planningViews", "Planning views and sheet layout");

    /// <summary>
    /// This is the read of the sheet's contents, kept apart from CapturingSheet's image.
    /// </summary>
    public static LocalizedText ReadingSheetContents { get; } = new("drawings.readingSheetContents", "Reading the views, dimensions and notes off the sheet");

    /// <summary>
    /// This is the image capture that the geometry reading depends on.
    /// </summary>
    public static LocalizedText CapturingSheet { get; } = new("drawings.capturingSheet", "Capturing the sheet so the geometry can be read");

    /// <summary>
    /// FinalLayoutInspection is the last pass of this step.
    /// </summary>
    public static LocalizedText InspectingLayout { get; } = new("drawings.inspectingLayout", "Inspecting the generated layout");

    /// <summary>
    /// This is the closing inspection of the layout.
    /// </summary>
    public static LocalizedText FinalLayoutInspection { get; } = new("drawings.finalLayoutInspection", "Final layout inspection");

    /// <summary>
    /// This is a correction step for views that overlap on the sheet.
    /// </summary>
    public static LocalizedText SeparatingViews { get; } = new("drawings.separatingViews", "Separating the views");

    /// <summary>
    /// This is a correction step for annotations that crowd each other.
    /// </summary>
    public static LocalizedText SpacingAnnotations { get; } = new("drawings.spacingAnnotations", "Spacing the annotations");

    /// <summary>
    /// This is the review read, which takes in the title block too.
    /// </summary>
    public static LocalizedText ReadingReviewSheet { get; } = new("drawings.readingReviewSheet", "Reading the sheet, views, dimensions, and title block");

    /// <summary>The sheet image reviewed against the measurements, where <see cref="CapturingSheet" /> is the step that read the geometry.</summary>
    public static LocalizedText ReviewingSheetImage { get; } = new("drawings.reviewingSheetImage", "Reviewing the sheet image against the measurements");

    /// <summary>
    /// This tells the person that the replace answer they gave no longer holds, so nothing was
    /// overwritten.
    /// </summary>
    public static LocalizedText OverwriteStale { get; } = new("drawings.overwriteStale", "The model changed after you were asked about replacing its drawing, so nothing was replaced. Ask again to draw it as it is now.");
}
