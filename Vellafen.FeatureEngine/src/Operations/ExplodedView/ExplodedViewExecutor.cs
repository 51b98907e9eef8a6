using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.ExplodedView;

/// <summary>
/// Authors an exploded view on the active assembly: one SolidWorks
/// <i>explode step</i> per component, all along one assembly axis.
///
/// <para>
/// <b>An assembly is the right boundary, and this executor refuses a multibody
/// part.</b> A part has its own exploded views, which this tool does not author.
/// </para>
///
/// <para>
/// <b>Components are explicit instance names, or all top-level components.</b>
/// Names that do not resolve to a top-level component, fewer than two
/// components, or more than forty are refused before anything is authored.
/// </para>
///
/// <para>
/// <b>Success comes only from the read-back.</b> Every step must read back at the
/// distance that was written, the step count must match the layout, and the
/// configuration must report an exploded view. Anything else comes back as a
/// SilentFailure rather than as a view that moved nothing.
/// </para>
///
/// <para>
/// <b>What this does not change.</b> Mates are untouched: an explode step moves a
/// component for a view, and the view can be collapsed from the ConfigurationManager.
/// </para>
/// </summary>
public sealed class ExplodedViewExecutor : FeatureOperatorBase<ExplodedViewSpec>
{
    /// <summary>
    /// <b>None.</b> An exploded view adds no solid, so the base-solid delta is zero.
    /// The configuration must still report the exploded view afterwards, and
    /// <see cref="Verdict"/> asserts it.
    /// </summary>
    protected override GeometricEffect ExpectedEffect => GeometricEffect.None;

    /// <summary>
    /// An exploded view is authored against an <b>assembly</b> document. No
    /// document at all, and any document that is not an assembly, are refused.
    /// </summary>
    protected override PreconditionResult CheckPreconditions(IModelDoc2 doc, ExplodedViewSpec spec)
    {
        // A null document is checked first so the assembly test below never sees null; the second
        // argument is an empty hint because there is nothing to suggest beyond opening a file.
        if (doc is null)
            return PreconditionResult.Fail(
                "No SolidWorks document is currently open.",
                "");
        // Any non-assembly document stops here, including a part, so nothing downstream has to
        // handle a part's own exploded views.
        if (!DocumentContext.IsAssembly(doc))
            return PreconditionResult.Fail(
                FeatureEngineErrors.RequiresAssembly("create_exploded_view"),
                "Open or activate an Assembly file (.sldasm), then retry. A multibody PART has its own exploded views, which this tool does not author.");
        return PreconditionResult.Ok();
    }

    /// <summary>
    /// Reads the candidate set, lays out the steps, authors them, and hands the
    /// result to the verdict. An unresolved name, too few or too many components
    /// are a <i>precondition failure</i> — nothing was authored.
    /// </summary>
    protected override IOperationResult ExecuteCore(IModelDoc2 doc, ExplodedViewSpec spec)
    {
        // The reader resolves names against top-level components only, so a child of a
        // sub-assembly lands in Unresolved rather than being silently dropped.
        var read = ExplodeCandidateReader.Read(doc, spec.ComponentPaths);
        // Unresolved names are checked before the count checks, so a typo is reported as a typo
        // rather than as too few components.
        if (read.Unresolved.Count > 0)
        {
            return OperationResult.PreconditionFailed(
                $"{"create_exploded_view"} could not resolve {string.Join(", ", read.Unresolved.Select(n => $"'{n}'"))} among this assembly's " +
                $"top-level components ({Describe(read.AvailableInstances)}). A child of a sub-assembly " +
                "cannot carry its own explode step here — a rigid sub-assembly travels as one unit, so name the sub-assembly itself.",
                "Call list_components() for the exact top-level instance names, then retry.");
        }
        // Fewer than two is refused because one component has nothing to be pulled apart from; the
        // hint depends on whether the assembly itself holds at least two instances.
        if (read.Candidates.Count < 2)
        {
            return OperationResult.PreconditionFailed(
                $"An exploded view needs at least two components to pull apart, and this request has {read.Candidates.Count}" +
                (read.Skipped.Count > 0 ? " (skipped: " + string.Join(", ", read.Skipped) + ")" : "") + ".",
                read.AvailableInstances.Count >= 2
                    ? $"Name at least two of {Describe(read.AvailableInstances)}, or omit 'components' to explode every top-level component."
                    : "Insert more components with insert_component first, or unsuppress the ones this assembly already holds.");
        }
        // The upper bound of forty is inclusive: forty candidates are authored, forty-one are
        // refused, and in both cases nothing has been written yet.
        if (read.Candidates.Count > ExplodeLayoutPlanner.MaxComponents)
        {
            return OperationResult.PreconditionFailed(
                $"This assembly holds {read.Candidates.Count} top-level components, and {"create_exploded_view"} authors one explode step per component beyond the " +
                $"first — past {ExplodeLayoutPlanner.MaxComponents} that is a slow SolidWorks operation and " +
                "an unreadable drawing.",
                "Pass 'components' with the parts the exploded view is meant to show — the ones a reader has to identify — and leave the rest assembled.");
        }

        // Layout runs only after every refusal, so a refused request never touches the document.
        var layout = ExplodeLayoutPlanner.Plan(read.Candidates, spec.Direction, spec.SpacingMeters);
        var outcome = ExplodedViewBuilder.Build(doc, new ExplodedViewBuildRequest(
            layout.Steps,
            layout.AxisIndex,
            layout.ReverseDirection,
            read.ComponentsByName));

        // A fault may come after the view was already created, so the message says whether a view
        // now exists; a retry rebuilds it in place.
        if (outcome.Faulted)
        {
            return OperationResult.Error(
                "create_exploded_view" + ": " + outcome.Fault + "." +
                (outcome.ViewWasCreated
                    ? $" This call created '{outcome.ViewName}', which stays in the ConfigurationManager; a retry rebuilds it in place rather than adding another."
                    : ""));
        }

        return Verdict(spec, read, layout, outcome);
    }

    /// <summary>
    /// Turns the author-then-read-back pair into an honest verdict: every step
    /// read back and at the written distance, the view holds the steps it was
    /// given, and the configuration confirms the view exists.
    /// </summary>
    private static IOperationResult Verdict(
        ExplodedViewSpec spec,
        ExplodeCandidateSet read,
        ExplodeLayout layout,
        ExplodedViewOutcome outcome)
    {
        var viewName = outcome.ViewName ?? "the exploded view";
        var spacingMm = UnitConvert.MetersToMm(layout.SpacingMeters);
        // Every step gets a measurement; AfterMm stays null when the distance could not be read,
        // and those nulls are excluded from the tolerance check below.
        var measurements = outcome.Steps
            .Select(step => new BatchItemMeasurement(
                TargetName: step.Name,
                BeforeMm: null,
                AfterMm: step.DistanceMeters is { } meters ? UnitConvert.MetersToMm(meters) : null,
                ExpectedMm: spacingMm,
                Verified: true,
                ToleranceMm: null))
            .ToList();
        var unread = outcome.Steps
            .Where(step => step.DistanceMeters is null)
            .Select(step => step.Name)
            .ToList();
        // Unread steps are judged first, because a missing distance cannot be compared with the
        // requested one.
        if (unread.Count > 0)
        {
            return OperationResult.SilentFailure(
                $"{"create_exploded_view"} wrote {layout.Steps.Count} step(s) into '{viewName}', but {string.Join(", ", unread)} could not be read back, so how far " +
                "those components travel is UNVERIFIED — inspect the exploded view in the ConfigurationManager rather than reporting it done." +
                Because(outcome.Failures));
        }
        // Comparing counts catches steps that were written without error but never appeared in the
        // view, or extra ones.
        if (outcome.Steps.Count != layout.Steps.Count)
        {
            return OperationResult.SilentFailure(
                $"{"create_exploded_view"} reported no COM exception, but '{viewName}' holds {outcome.Steps.Count} explode step(s) where {layout.Steps.Count} were written" +
                Because(outcome.Failures) + " The exploded view is NOT what was asked for — do not report it as done. Inspect it in the " +
                "ConfigurationManager before retrying, because SolidWorks offers no API to delete an exploded view and a retry rebuilds this one in place.");
        }
        // Each read-back distance must sit within the millimetre edit tolerance of the written
        // spacing; for example, 25.00 written and 24.50 read back fails whenever the tolerance is
        // under 0.5 mm.
        var misapplied = measurements
            .Where(m => m.AfterMm is double actual
                && Math.Abs(actual - spacingMm) > EditTolerance.For("mm"))
            .ToList();
        if (misapplied.Count > 0)
        {
            return OperationResult.SilentFailure(
                $"{"create_exploded_view"} wrote {spacingMm:F2} mm per step into '{viewName}', but {misapplied.Count} step(s) read back at " +
                $"{string.Join(", ", misapplied.Select(m => $"{m.AfterMm!.Value:F2}"))} mm. SolidWorks changed the " +
                "distance after the write, so the components are not where the request put them." +
                Because(outcome.Failures));
        }
        // The step checks alone can pass with no view registered on the configuration, so the view
        // count is checked last.
        if (outcome.ExplodedViewCount < 1)
        {
            return OperationResult.SilentFailure(
                $"{"create_exploded_view"} added {outcome.Steps.Count} explode step(s) but the " +
                "configuration reports no exploded view, so nothing here is a state the drawing or the ConfigurationManager can show.");
        }

        // Authoring failures that did not stop the view are kept as warnings on the success
        // result, together with unread and skipped candidates.
        var notes = new List<string>(outcome.Failures);
        notes.AddRange(read.Unread);
        if (read.Skipped.Count > 0)
            notes.Add("Left out of the exploded view: " + string.Join(", ", read.Skipped) + ".");
        // A collapsed or unreadable on-screen state is only a warning, because every step already
        // read back at the requested distance.
        if (outcome.ModelIsExploded is false)
            notes.Add($"'{viewName}' holds every step that was asked for, but the assembly reads back collapsed — expand it from the ConfigurationManager to see it.");
        else if (outcome.ModelIsExploded is null)
            notes.Add($"'{viewName}' holds every step that was asked for, but whether the assembly is showing them could not be read back, so the on-screen state is unverified.");

        return new OperationResult
        {
            Success = true,
            FeatureName = viewName,
            FeatureCountDelta = 0,
            Warnings = notes.ToArray(),
            UserFacingMessage = Message(spec, read, layout, outcome, viewName, spacingMm),
            MutationReceipt = BatchReadbackEvidence.Receipt(
                "create_exploded_view", claimedSuccess: true, quantity: "explodeDistance", measurements, unit: "mm"),
        };
    }

    private static string Message(
        ExplodedViewSpec spec,
        ExplodeCandidateSet read,
        ExplodeLayout layout,
        ExplodedViewOutcome outcome,
        string viewName,
        double spacingMm)
    {
        // The axis name is mentioned only when the spacing was derived, since the caller then did
        // not choose it.
        var axis = layout.SpacingDerived
            ? $"{spacingMm:F1} mm per step, derived from the largest component along {layout.AxisName}"
            : $"{spacingMm:F1} mm per step";
        var scope = spec.NamesComponents
            ? $"the {read.Candidates.Count} components you named"
            : $"all {read.Candidates.Count} top-level components";
        return $"Exploded view **{viewName}** {(outcome.ViewWasCreated ? "created" : "rebuilt")} on {scope} — {outcome.Steps.Count} step(s) along {layout.AxisName} at {axis}. Mates are " +
            "untouched; collapse it from the ConfigurationManager, or ask for a drawing to place it on a sheet.";
    }

    /// <summary>Renders a failure list as a trailing clause, or a full stop if it is empty.</summary>
    private static string Because(IReadOnlyList<string> failures)
        => failures.Count == 0 ? "." : ": " + string.Join("; ", failures) + ".";

    private static string Describe(IReadOnlyList<string> instances)
        => instances.Count == 0 ? "none" : string.Join(", ", instances);
}
