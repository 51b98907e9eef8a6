using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.ExplodedView;

/// <summary>
/// Creates or rebuilds an assembly's exploded view in its active configuration
/// through document level COM API calls.
/// </summary>
public static class ExplodedViewBuilder {
    /// <summary>
    /// A zero-degree rotation is used because the request contains only the
    /// steps, the explode direction, the optional distance, and the reverse
    /// request.
    /// </summary>
    private const double NoRotationRadians = 0.0;

    /// <summary>
    /// No rotation axis is supplied, because every step is a pure translation with a zero rotation
    /// angle.
    /// </summary>
    private const int UnknownRotationAxis = -1;
    /// <summary>
    /// Rotation is not applied, so whether each component turns about its own origin has no effect.
    /// </summary>
    private const bool RotateEachComponentAboutItsOwnOrigin = false;
    /// <summary>
    /// <see cref="ExplodedViewBuildRequest.ReverseDirection" /> supplies the
    /// requested reverse behaviour, so the rotation flag stays false.
    /// </summary>
    private const bool ReverseRotation = false;

    /// <summary>
    /// False keeps each step at exactly the requested distance instead of letting SolidWorks choose
    /// the spacing.
    /// </summary>
    private const bool LetSolidWorksSpaceTheComponents = false;

    /// <summary>
    /// Every failure after the argument checks is returned as an outcome rather than thrown. Only a
    /// null document or request throws.
    /// </summary>
    public static ExplodedViewOutcome Build(IModelDoc2 doc, ExplodedViewBuildRequest request) {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(request);

        if (doc is not IAssemblyDoc assembly) {
            return ExplodedViewOutcome.Failed("the active document is not an assembly");
        }
        IConfiguration? configuration = ReadActiveConfiguration(doc, out string configurationFault);
        if (configuration is null) {
            return ExplodedViewOutcome.Failed(configurationFault);
        }

        // The name scopes the view listing, the count and the readback. Without it none of those
        // calls can be made, so the call refuses.
        string? configurationName = ReadName(configuration);
        if (configurationName is null) {
            return ExplodedViewOutcome.Failed(
                "the active configuration's name could not be read, and every " +
                "exploded-view call is scoped by it");
        }

        // Listing first is what turns "create a view" into "rebuild this one".
        // An enumeration that faults cannot prove a view is absent, so refuse
        // rather than risk leaving two views behind.
        IReadOnlyList<string> before = ViewNames(assembly, configurationName, out string? listFault);
        // An empty list with a fault is not the same as no views. Treating it as empty would
        // create a view alongside one that may already exist.
        if (listFault is not null) {
            return ExplodedViewOutcome.Failed(
                $"the exploded views already in configuration '{configurationName}' could not be listed " +
                $"({listFault}). Creating one now could add a SECOND exploded view, and SolidWorks " +
                "exposes no API that removes one");
        }

        // Activation either reuses the last listed view or creates one. Only an active view can
        // take steps.
        Activation target = ActivateTargetView(assembly, configurationName, before);
        return target switch {
            Activation.Active active => Explode(doc, assembly, configuration, configurationName, active, request),
            Activation.Refused refused => Failed(refused),
            _ => throw new InvalidOperationException("an exploded-view activation of " + target.GetType().Name),
        };

        // The view count is read again here so the report shows the total after a view that was
        // left behind.
        ExplodedViewOutcome Failed(Activation.Refused refused) {
            // A view this call created can no longer be removed once the call
            // is refused, so the outcome names it.
            return refused.CreatedView is { } leftBehind
                ? ExplodedViewOutcome.FailedLeaving(leftBehind, ViewCount(assembly, configurationName), refused.Fault)
                : ExplodedViewOutcome.Failed(refused.Fault);
        }
    }

    private static ExplodedViewOutcome Explode(
        IModelDoc2 doc,
        IAssemblyDoc assembly,
        IConfiguration configuration,
        string configurationName,
        Activation.Active target,
        ExplodedViewBuildRequest request) {
        string viewName = target.ViewName;
        // Existing steps are cleared before new ones are added, so a rebuild replaces the view's
        // steps instead of stacking onto them. Delete failures are collected and the build goes
        // on.
        var failures = new List<string>(ClearExistingSteps(configuration));
        failures.AddRange(AddSteps(doc, configuration, request));
        // The last step's selection would otherwise stay in the document after the build.
        ClearSelection(doc, failures);
        Rebuild(doc, failures);

        // Readback happens after the rebuild, so the exploded state and the steps reflect what the
        // model now shows.
        bool? wasExploded = IsExploded(doc);
        // The state is read again only when the collapse call reports success. Otherwise the
        // earlier reading stands.
        if (request.CollapseWhenDone && wasExploded == true && TryCollapse(assembly, viewName)) {
            wasExploded = IsExploded(doc);
        }

        IReadOnlyList<ExplodeStepReadback> steps = ReadSteps(configuration, failures);
        return new ExplodedViewOutcome(
            viewName,
            target.Created,
            ViewCount(assembly, configurationName),
            steps,
            wasExploded,
            failures,
            Fault: null);
    }

    /// <summary>
    /// How many exploded views this configuration carries, for the readback
    /// when every activation was refused. Zero for anything that is not an
    /// assembly with a readable configuration.
    /// </summary>
    public static int CountFor(IModelDoc2 doc) {
        // Zero is also returned when the configuration or its name cannot be read, so a count of
        // zero does not prove the assembly has no views.
        if (doc is not IAssemblyDoc assembly) {
            return 0;
        }
        IConfiguration? configuration = ReadActiveConfiguration(doc, out _);
        string? configurationName = configuration is null ? null : ReadName(configuration);
        return configurationName is null ? 0 : ViewCount(assembly, configurationName);
    }

    /// <summary>
    /// The view can only be read from the assembly's active configuration. A
    /// stale reference returns null rather than throwing so the call can refuse
    /// cleanly.
    /// </summary>
    private static IConfiguration? ReadActiveConfiguration(IModelDoc2 doc, out string fault) {
        try {
            // A missing manager and a missing active configuration both take the null path, each
            // with its own fault text.
            if (doc.ConfigurationManager?.ActiveConfiguration is { } configuration) {
                fault = "";
                return configuration;
            }
            fault = "the assembly's active configuration could not be read, so an exploded view has nowhere to live";
            return null;
        }
        catch (Exception exception) {
            fault = $"reading the assembly's active configuration threw ({exception.GetType().Name}: {exception.Message})";
            return null;
        }
    }

    /// <summary>
    /// Creates the view when there is none, then shows it. An existing view
    /// is reused, so a second call never adds another one.
    /// </summary>
    private static Activation ActivateTargetView(IAssemblyDoc assembly, string configurationName, IReadOnlyList<string> before) {
        // The last listed name is the one reused, so with several views only that one is rebuilt.
        string? existing = before.LastOrDefault();
        if (existing is not null) {
            return Shown(assembly, existing, created: false);
        }

        try {
            if (!assembly.CreateExplodedView()) {
                return new Activation.Refused(
                    "SolidWorks refused to create an exploded view in this configuration " +
                    "(IAssemblyDoc.CreateExplodedView returned false)");
            }
        }
        catch (Exception exception) {
            return new Activation.Refused(
                $"creating the exploded view threw ({exception.GetType().Name}: {exception.Message})");
        }

        // Nothing reports the new view's name back, so list again and take the
        // last name that was not there before. Fall back to the last name in
        // the list if the list has somehow not grown.
        IReadOnlyList<string> after = ViewNames(assembly, configurationName, out _);
        // Ordinal comparison means names that differ only in case count as new. For example, if
        // the list goes from [A] to [A, B], B is taken. If it stays [A], A is taken.
        string? created = after.Except(before, StringComparer.Ordinal).LastOrDefault() ?? after.LastOrDefault();
        if (created is null) {
            return new Activation.Refused(
                "SolidWorks reported the exploded view was created but the configuration still lists none");
        }
        return Shown(assembly, created, created: true);
    }

    /// <summary>
    /// Activates one view. A view this call created is named in the refusal
    /// so the outcome can report it.
    /// </summary>
    private static Activation Shown(IAssemblyDoc assembly, string viewName, bool created) {
        // Only a view this call created is named in a refusal. A reused view was already there
        // before the call.
        string? createdView = created ? viewName : null;
        try {
            return assembly.ShowExploded2(ToExploded: true, ExplodedViewName: viewName)
                ? new Activation.Active(viewName, created)
                : new Activation.Refused(
                    $"SolidWorks would not activate exploded view '{viewName}', so no step can be added to it",
                    createdView);
        }
        catch (Exception exception) {
            return new Activation.Refused(
                $"activating exploded view '{viewName}' threw ({exception.GetType().Name}: {exception.Message})",
                createdView);
        }
    }

    /// <summary>
    /// Deletes the explode steps already in the view before adding ours, so the
    /// new steps do not stack on top of them. Steps are deleted by name.
    /// </summary>
    private static IReadOnlyList<string> ClearExistingSteps(IConfiguration configuration) {
        var failures = new List<string>();
        // Steps are walked from last to first, so deleting one does not shift the indexes of the
        // steps still to be visited.
        for (int index = StepCount(configuration) - 1; index >= 0; index--) {
            if (StepName(configuration, index) is not { } name) {
                failures.Add(
                    $"explode step {index + 1} already in this view has no readable name, so it could not be " +
                    "removed and it still moves components");
                // An unnamed step cannot be deleted by name, so it is skipped and reported while
                // the loop goes on.
                continue;
            }
            try {
                if (!configuration.DeleteExplodeStep(name)) {
                    failures.Add($"SolidWorks would not delete the existing explode step '{name}'");
                }
            }
            catch (Exception exception) {
                failures.Add($"deleting the existing explode step '{name}' threw ({exception.GetType().Name}: {exception.Message})");
            }
        }
        return failures;
    }

    private static IReadOnlyList<string> AddSteps(IModelDoc2 doc, IConfiguration configuration, ExplodedViewBuildRequest request) {
        var failures = new List<string>();
        // One error code is shared across all steps. After any step sets it to a nonzero value,
        // each later step is reported as refused unless the call resets it.
        int errorCode = 0;
        for (int index = 0; index < request.Steps.Count; index++) {
            ExplodeStepPlan step = request.Steps[index];
            // Each step starts from an empty selection, so components picked for an earlier step
            // are not carried into this one.
            ClearSelection(doc, failures);
            // Select appends to the selection, so every named component in this step joins a
            // single selection.
            IReadOnlyList<string> unselected = Select(step.ComponentNames, request.ComponentsByName);
            if (unselected.Count > 0) {
                // A step that selected nothing still runs and reports success
                // while moving nothing — say so instead.
                failures.Add($"step {index + 1} could not select {string.Join(", ", unselected)}, so those components stay put");
                // If any name fails, the whole step is skipped, even when the other components
                // were selected.
                continue;
            }
            object? returned;
            try {
                returned = configuration.AddExplodeStep2(
                    step.DistanceMeters,
                    request.AxisIndex,
                    request.ReverseDirection,
                    NoRotationRadians,
                    UnknownRotationAxis,
                    RotateEachComponentAboutItsOwnOrigin,
                    ReverseRotation,
                    LetSolidWorksSpaceTheComponents,
                    ref errorCode);
            }
            catch (Exception exception) {
                failures.Add($"step {index + 1} threw ({exception.GetType().Name}: {exception.Message})");
                continue;
            }
            if (returned is null || errorCode != 0) {
                // A null return counts as a failure even without an error code.
                failures.Add($"step {index + 1} was refused — {ExplodeStepError.Describe(errorCode)}");
            }
        }
        return failures;
    }

    /// <summary>
    /// Selects every named component. Returns the names that could not be
    /// selected — an explode step with nothing selected still runs and reports
    /// success, silently moving nothing.
    /// </summary>
    private static IReadOnlyList<string> Select(
        IReadOnlyList<string> names,
        IReadOnlyDictionary<string, IComponent2> componentsByName) {
        var missed = new List<string>();
        foreach (string name in names) {
            if (!componentsByName.TryGetValue(name, out IComponent2? component)) {
                missed.Add(name);
                continue;
            }
            try {
                // Append adds to the current selection instead of replacing it. Mark 1 tags the
                // selection for the explode call.
                if (!component.Select2(Append: true, Mark: 1)) {
                    missed.Add(name);
                }
            }
            catch (Exception exception) {
                missed.Add($"{name} ({exception.GetType().Name}: {exception.Message})");
            }
        }
        return missed;
    }

    private static IReadOnlyList<ExplodeStepReadback> ReadSteps(IConfiguration configuration, List<string> failures) {
        var steps = new List<ExplodeStepReadback>();
        int count = StepCount(configuration);
        for (int index = 0; index < count; index++) {
            // A step with no readable name is labelled by its 1-based position, for example "step
            // 3".
            string name = StepName(configuration, index) ?? $"step {index + 1}";
            IExplodeStep? step = Step(configuration, index);
            if (step is null) {
                failures.Add($"'{name}' is in the exploded view but could not be read back, so how far it travels is unverified");
                // An unreadable step is still listed, with no distance and zero components, so the
                // readback count matches the configuration.
                steps.Add(new ExplodeStepReadback(name, DistanceMeters: null, ComponentCount: 0));
                continue;
            }
            double? distance = null;
            try {
                // When this throws, the distance stays null, which separates "unread" from a
                // distance of zero.
                distance = step.ExplodeDistance;
            }
            catch (Exception exception) {
                failures.Add($"'{name}' is in the exploded view but its distance could not be read " +
                    $"({exception.GetType().Name}: {exception.Message})");
            }
            int componentCount = 0;
            try {
                // When this throws, the count stays at zero, which cannot be told apart from a
                // step that moves nothing.
                componentCount = step.GetNumOfComponents();
            }
            catch (Exception exception) {
                failures.Add($"'{name}' is in the exploded view but how many components it moves could not be " +
                    $"read ({exception.GetType().Name}: {exception.Message})");
            }
            steps.Add(new ExplodeStepReadback(name, distance, componentCount));
        }
        return steps;
    }

    private static IExplodeStep? Step(IConfiguration configuration, int index) {
        try {
            // An entry that is not an IExplodeStep is treated the same as one that cannot be read.
            return configuration.GetExplodeStep(index) as IExplodeStep;
        }
        catch (Exception) {
            return null;
        }
    }

    private static string? StepName(IConfiguration configuration, int index) {
        IExplodeStep? step = Step(configuration, index);
        if (step is null) {
            return null;
        }
        try {
            // A blank name is treated as unreadable, so the caller skips deleting that step.
            return string.IsNullOrWhiteSpace(step.Name) ? null : step.Name;
        }
        catch (Exception) {
            return null;
        }
    }

    private static int StepCount(IConfiguration configuration) {
        try {
            return configuration.GetNumberOfExplodeSteps();
        }
        catch (Exception) {
            // A count that cannot be read counts as zero steps. Clearing then removes nothing and
            // the readback lists nothing.
            return 0;
        }
    }

    /// <remarks>
    /// Blank entries are dropped.
    /// </remarks>
    private static IReadOnlyList<string> ViewNames(IAssemblyDoc assembly, string configurationName, out string? fault) {
        try {
            fault = null;
            // A return value that is not an object array counts as no views, not as a fault.
            return assembly.GetExplodedViewNames2(configurationName) is object[] names
                ? names.OfType<string>().Where(name => !string.IsNullOrWhiteSpace(name)).ToList()
                : new List<string>();
        }
        catch (Exception exception) {
            fault = exception.GetType().Name + ": " + exception.Message;
            return Array.Empty<string>();
        }
    }

    private static int ViewCount(IAssemblyDoc assembly, string configurationName) {
        try {
            return assembly.GetExplodedViewCount2(configurationName);
        }
        catch (Exception) {
            // When the count call throws, the count falls back to the number of listed names.
            // Blank names are left out of that number, and a listing that faults gives zero.
            return ViewNames(assembly, configurationName, out _).Count;
        }
    }

    private static string? ReadName(IConfiguration configuration) {
        try {
            return configuration.Name;
        }
        catch (Exception) {
            return null;
        }
    }

    private static bool? IsExploded(IModelDoc2 doc) {
        try {
            // Null means the state could not be read, which differs from false, meaning not
            // exploded.
            return doc.Extension.IsExploded(out _);
        }
        catch (Exception) {
            return null;
        }
    }

    /// <summary>
    /// A refusal here is acceptable: <see cref="IsExploded"/> decides whether
    /// the outcome records the view as collapsed or still exploded.
    /// </summary>
    private static bool TryCollapse(IAssemblyDoc assembly, string viewName) {
        try {
            return assembly.ShowExploded2(ToExploded: false, ExplodedViewName: viewName);
        }
        catch (Exception) {
            return false;
        }
    }

    private static void ClearSelection(IModelDoc2 doc, List<string> failures) {
        try {
            doc.ClearSelection2(true);
        }
        catch (Exception exception) {
            failures.Add($"the selection could not be cleared ({exception.GetType().Name}: {exception.Message}), so a step " +
                "may have moved components it was never given");
        }
    }

    private static void Rebuild(IModelDoc2 doc, List<string> failures) {
        try {
            doc.EditRebuild3();
        }
        catch (Exception exception) {
            failures.Add($"the rebuild after the explode steps threw ({exception.GetType().Name}: {exception.Message}), so " +
                "what the exploded view shows is unverified");
        }
    }

    /// <summary>
    /// The outcome of putting an exploded view on screen for editing. A closed
    /// set on purpose: the private constructor keeps any other shape out.
    /// </summary>
    private abstract record Activation {
        /// <summary>
        /// A private constructor means only the nested Active and Refused records can derive from
        /// this type, so a match on them covers every case.
        /// </summary>
        private Activation() {
        }

        /// <summary>The view is on screen and editable.</summary>
        public sealed record Active(string ViewName, bool Created) : Activation;

        /// <summary>
        /// No supported call produced a displayed view. <paramref name="CreatedView" />
        /// names a view this call created before the failure, because it cannot
        /// be removed again and the report has to own that up.
        /// </summary>
        public sealed record Refused(string Fault, string? CreatedView = null) : Activation;
    }
}
