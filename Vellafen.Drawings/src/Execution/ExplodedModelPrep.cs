using Vellafen.Drawings.Contracts;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Operations.ExplodedView;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Arranges a drawing's parts into the exploded view its plan asks for — by driving the
/// assembly's working copy, <b>under the owner's consent</b>, rather than by writing one.
/// </summary>
public static class ExplodedModelPrep
{
    /// <summary>
    /// A null plan, null sheets or null views all count as no exploded view.
    /// </summary>
    public static bool PlanShowsAnExplodedView(DrawingPlan? plan) =>
        plan?.Sheets?.Any(sheet => sheet.Views?.Any(view => view.Exploded) == true) == true;

    /// <summary>
    /// What laying this plan out for the drawing will need from the owner, before anything
    /// explodes: <see cref="AssemblySaveNeed.Nothing"/> when it explodes nothing, the ordinary
    /// <see cref="AssemblySaveNeed.Consent"/> for a saved assembly, or the
    /// <see cref="AssemblySaveNeed.Unsaved"/> that says what in it is still unsaved decides what
    /// they are asked.
    /// </summary>
    /// <param name="swApp">SolidWorks, for the open components inside an unsaved assembly.</param>
    /// <param name="model">The fetched assembly document.</param>
    /// <param name="plan">The plan being laid out.</param>
    /// <param name="hold">Whether the host holds the assembly's working copy writable.</param>
    public static AssemblySaveNeed Need(
        ISldWorks swApp,
        IModelDoc2? model,
        DrawingPlan? plan,
        AssemblyHold hold)
    {
        // Every skip reason collapses to Nothing here, so the owner is never asked. Prepare
        // reports the actual reason later from the same readiness check.
        if (ReadinessOf(model, plan, hold) is not Readiness.Ready ready)
            return AssemblySaveNeed.Nothing;
        // Need only reports what the owner must be asked; nothing is moved or saved here.
        return NeedOf(swApp, ready);
    }

    /// <summary>
    /// How loudly an exploded view the plan asks for goes unexploded, when one does: no
    /// assembly (parts are exploded in an assembly) is silence; anything it cannot do is a note.
    /// Runs before <see cref="AssemblySaveNeed"/> is asked, so the owner is never consented to
    /// saving an assembly for an explode that cannot happen — and <paramref name="exploding"/>
    /// runs just before the move.
    /// </summary>
    public static ExplodedModelPrepResult Prepare(
        ISldWorks swApp, IModelDoc2? model, DrawingPlan? plan,
        AssemblySaveAnswer answer, Action? exploding = null)
    {
        ArgumentNullException.ThrowIfNull(swApp);
        ArgumentNullException.ThrowIfNull(answer);
        // Prepare always checks as if the host holds the assembly open. So a document SolidWorks
        // opened read-only stops here even when Need was asked with another hold.
        return ReadinessOf(model, plan, AssemblyHold.Open) switch
        {
            Readiness.Ready ready => Explode(swApp, ready, answer, exploding),
            Readiness.Skip { Result: var declined } => declined,
            var other => throw new InvalidOperationException("an explode readiness of " + other.GetType().Name),
        };
    }

    /// <summary>
    /// Whether this one can go ahead, and when it cannot exactly why not — decided apart from
    /// either answer it could need, so choosing the answer can never reopen that.
    /// </summary>
    private static Readiness ReadinessOf(IModelDoc2? model, DrawingPlan? plan, AssemblyHold hold)
    {
        // A plan without an exploded view, or a part or drawing instead of an assembly, ends
        // silently as NotNeeded.
        if (!PlanShowsAnExplodedView(plan) || model is not IAssemblyDoc)
            return new Readiness.Skip(ExplodedModelPrepResult.NotNeeded);

        // An assembly that already carries an exploded view is drawn from it as it stands:
        // exploding again would only double it.
        if (ExplodedViewBuilder.CountFor(model) > 0)
            return new Readiness.Skip(DrawnFromTheExplodeItCarries(model));

        var file = AssemblyFile.Of(model);
        if (ProtectedPathGuard.RefusalForDocument(model) is { } protection)
            return Skipped(new AssemblyNote.Protected(file.Name!, protection));

        if (file.Fault is { } read)
            return Skipped(new AssemblyNote.PathUnread(read));
        // Path checks run only after a fault in asking for it has been ruled out, so an unreadable
        // path is never misnamed as an unsaved document.
        if (file.Path is not { } path)
            return Skipped(new AssemblyNote.Unnamed());
        var name = Path.GetFileName(path);

        if (UnwritableBecause(model, path, hold) is { } stuck)
            return Skipped(stuck);

        var read2 = ExplodeCandidateReader.Read(model, []);
        // An explode needs at least two candidates to separate. Zero or one is reported with the
        // count found.
        if (read2.Candidates.Count < 2)
            return Skipped(new AssemblyNote.TooFewComponents(name!, read2.Candidates.Count));
        // Forty is the ceiling, and it is carried into the note: 41 candidates reports 41 against
        // 40.
        if (read2.Candidates.Count > 40)
            return Skipped(new AssemblyNote.TooManyComponents(
                name!, read2.Candidates.Count, 40));
        return new Readiness.Ready(model, path, read2);
    }

    /// <summary>
    /// The drawing is realised from the model on disk. A carried explode with unsaved work in the
    /// document is therefore reported rather than drawn silently.
    /// </summary>
    private static ExplodedModelPrepResult DrawnFromTheExplodeItCarries(IModelDoc2 model)
    {
        var name = AssemblyFile.Of(model).Name;
        try
        {
            return WorkNotOnDisk.In(model)
                ? ExplodedModelPrepResult.Unavailable(new AssemblyNote.CarriedUnsaved(name!))
                : ExplodedModelPrepResult.NotNeeded;
        }
        catch (Exception e)
        {
            // If the unsaved-work check throws, that becomes a note naming the exception instead
            // of stopping the run.
            return ExplodedModelPrepResult.Unavailable(new AssemblyNote.CarriedUnread(
                name!, e.GetType().Name + ": " + e.Message));
        }
    }

    private static Readiness Skipped(AssemblyNote note) =>
        new Readiness.Skip(ExplodedModelPrepResult.Unavailable(note));

    private static ExplodedModelPrepResult Explode(
        ISldWorks swApp, Readiness.Ready ready, AssemblySaveAnswer answer, Action? exploding)
    {
        var name = Path.GetFileName(ready.AssemblyPath)!;
        // The answer must speak for this very path. Consent given for another file is reported as
        // not asked.
        if (!answer.Answers(ready.AssemblyPath))
            return ExplodedModelPrepResult.Unavailable(new AssemblyNote.NotAsked(name));

        // Decided again here, after the consent — speaking for the assembly and for any unsaved
        // component of it.
        if (NeedOf(swApp, ready).Given(answer.OpenedWithout) is AssemblySaveNeed.Stopping stopping)
            return ExplodedModelPrepResult.Unavailable(stopping.AssembledNote);

        // The callback fires only once consent and the rechecked need have both passed,
        // immediately before anything is laid out or moved.
        exploding?.Invoke();
        var layout = ExplodeLayoutPlanner.Plan(ready.Components.Candidates, null, null);
        var result = ExplodedViewBuilder.Build(
            ready.Assembly,
            new ExplodedViewBuildRequest(
                layout.Steps,
                layout.AxisIndex,
                layout.ReverseDirection,
                ready.Components.ComponentsByName,
                true));

        // SolidWorks has named the view and then failed, so the document holds it half built —
        // said loudly, and not claimed anyone's.
        if (result?.Fault is { } fault && result.ViewWasCreated && result.ViewName is { } halfBuilt)
            return ExplodedModelPrepResult.Unavailable(new AssemblyNote.ExplodeLeftBehind(name, halfBuilt, fault));
        // Anything short of every step landing leaves a view the plan does not show, and a
        // candidate SolidWorks would not move is named rather than said to have moved.
        if (result!.Faulted || result.ViewName is not { } viewName)
            return ExplodedModelPrepResult.Unavailable(
                new AssemblyNote.ExplodeFailed(name, result.Fault ?? "SolidWorks named no exploded view"));
        // A build that named its view but placed fewer steps than planned is reported with both
        // counts, for example 5 of 7, and with the failures SolidWorks gave.
        if (result.Steps.Count != layout.Steps.Count)
            return ExplodedModelPrepResult.Unavailable(new AssemblyNote.PartlyExploded(
                name, viewName, result.Steps.Count, layout.Steps.Count, result.Failures));

        // Worked example: 3 steps with a spacing of 0.025 m reads "3 step(s) along <axis> at 25.0
        // mm each".
        var how = $"{result.Steps.Count} step(s) along {layout.AxisName} at " +
            $"{UnitConvert.MetersToMm(layout.SpacingMeters):F1} mm each, mates untouched";
        // A null from SolidWorks is reported as not exploded.
        var modelExploded = result.ModelIsExploded == true;

        // The move ends here on purpose: the drawing is realised from the model on disk, which a
        // plain Build never writes back, so the explode would otherwise evaporate the instant the
        // run returns — leaving the owner with a drawing that looks exploded and a part that did
        // not change, and nothing said about either.
        if (answer is not AssemblySaveAnswer.Save)
            return new ExplodedModelPrepResult(true, new AssemblyNote.ExplodedNotSaved(
                name, viewName, how, modelExploded));
        // Only an explicit Save answer reaches this point. Any other answer has already returned
        // with the explode kept in memory only.
        var (saved, wouldNot) = SaveTheAssembly(ready.Assembly, ready.AssemblyPath);
        return new ExplodedModelPrepResult(
            true,
            saved
                ? new AssemblyNote.ExplodedAndSaved(name, viewName, how, modelExploded)
                : new AssemblyNote.ExplodedNotSavable(name, viewName, how, wouldNot ?? "the save did not land", modelExploded));
    }

    private static AssemblyNote? UnwritableBecause(IModelDoc2 model, string path, AssemblyHold hold)
    {
        var file = Path.GetFileName(path);
        // The file's attribute on disk is checked whatever the hold is, so a read-only file stops
        // the explode even when the working copy is writable.
        if (ReadOnlyOnDisk(path, file) is { } settled)
            return settled;
        // Only a definite false from the guard lets this pass. An unknown (null) read-only state
        // is treated as opened read-only.
        return hold == AssemblyHold.Open && ReadOnlyDocumentGuard.IsOpenedReadOnly(model) != false
            ? new AssemblyNote.OpenReadOnly(file)
            : null;
    }

    private static AssemblyNote? ReadOnlyOnDisk(string path, string file)
    {
        // A file that cannot be saved is said up front: nothing then moves that could not be kept.
        try
        {
            return new FileInfo(path).IsReadOnly ? new AssemblyNote.ReadOnlyFile(file) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Not established either way — and a failure to read an attribute says the *file* is
            // not readable right now, never that it cannot be written, so it is not given that name.
            return new AssemblyNote.SaveabilityUnread(file, e.GetType().Name + ": " + e.Message);
        }
    }

    private static AssemblySaveNeed NeedOf(ISldWorks swApp, Readiness.Ready ready)
    {
        try
        {
            var opened = WorkNotOnDisk.In(ready.Assembly);
            var unsaved = WorkNotOnDisk.UnsavedComponentsOf(swApp, ready.Assembly);
            // Consent is only the plain answer when neither the assembly nor any open component
            // holds unsaved work. Anything unsaved turns the need into Unsaved.
            return !opened && unsaved.Count == 0
                ? new AssemblySaveNeed.Consent(ready.AssemblyPath)
                : new AssemblySaveNeed.Unsaved(ready.AssemblyPath, new UnsavedInAssembly(
                    opened,
                    [.. unsaved.Select(component => component.Label)]))
                {
                    PartsOfEachUnsaved = [.. (opened ? new[] { ready.Assembly } : Array.Empty<IModelDoc2>())
                        .Concat(unsaved.Select(component => component.Document))
                        .Select(OpenDocuments.ComponentPathsOf)],
                };
        }
        catch (Exception e)
        {
            // A failure to read unsaved state becomes Unreadable rather than throwing, so both
            // Need and Explode always get a need to act on.
            return new AssemblySaveNeed.Unreadable(ready.AssemblyPath, e.GetType().Name + ": " + e.Message);
        }
    }

    /// <summary>
    /// Saves the assembly at <paramref name="path"/>; the save counts when SolidWorks reports it or
    /// when the file changed on disk across it, and otherwise says why it did not land.
    /// </summary>
    private static (bool Saved, string? SaidAgainst) SaveTheAssembly(IModelDoc2 model, string path)
    {
        try
        {
            var before = LastWrite(path);
            int errors = 0, warnings = 0;
            // 1 = silent.
            var ok = model.Save3(1, ref errors, ref warnings);
            // The save counts if Save3 reports success or the timestamp moved. With no file
            // beforehand, before is MinValue, so any file that appears counts as saved.
            return ok || LastWrite(path) > before
                ? (true, null)
                : (false, $"Save3 returned false and '{Path.GetFileName(path)}' did not change on disk " +
                    $"(errors={errors}, warnings={warnings}) — it may be read-only or open elsewhere");
        }
        catch (Exception e)
        {
            return (false, "saving it threw — " + e.GetType().Name + ": " + e.Message);
        }
    }

    /// <summary>When the file was last written — <see cref="DateTime.MinValue"/> when there is no file.</summary>
    private static DateTime LastWrite(string path) =>
        File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;

    private abstract record Readiness
    {
        /// <summary>
        /// The private constructor keeps Skip and Ready as the only kinds of readiness, which the
        /// switch in Prepare relies on.
        /// </summary>
        private Readiness()
        {
        }

        /// <summary>The explode does not go ahead; <see cref="Result"/> says why.</summary>
        public sealed record Skip(ExplodedModelPrepResult Result) : Readiness;

        /// <summary>The explode can go ahead on this assembly and these candidates.</summary>
        public sealed record Ready(IModelDoc2 Assembly, string AssemblyPath, ExplodeCandidateSet Components) : Readiness;
    }

    /// <summary>What the assembly's file is known to be, with the fault instead when it could not be asked.</summary>
    private sealed record AssemblyFile(string? Path, string? Fault)
    {
        public string? Name => Path is null ? null : System.IO.Path.GetFileName(Path);

        /// <summary>Never throws — the assembly is already open, so a failure to ask names itself rather than refusing.</summary>
        public static AssemblyFile Of(IModelDoc2 model)
        {
            try
            {
                var path = model.GetPathName();
                // A blank or whitespace path means the assembly was never saved to a file. It is
                // reported as Unnamed further on.
                return new AssemblyFile(string.IsNullOrWhiteSpace(path) ? null : path, Fault: null);
            }
            catch (Exception e)
            {
                return new AssemblyFile(Path: null, e.GetType().Name + ": " + e.Message);
            }
        }
    }
}
