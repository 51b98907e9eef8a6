/*
 * Measures the clearance between components of an assembly and returns an anonymous result object
 * for the caller to serialize. Run first picks the components, either the ones named in
 * componentNames or the first eligible ones up to a budget. It then marks every pair already
 * reported in interferenceItems as known overlap. Every other pair gets its minimum body-to-body
 * distance measured on transformed body copies, which are cached per component for the length of
 * the call. Each pair becomes a verdict, and the verdicts are summarized into the response. Any
 * failure along the way yields a note with clearanceUnknown set instead of an exception.
 */
using Vellafen.AddIn.Core.SolidWorksAutomation;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Measures clearance between an assembly's components: pairs reported as interfering
/// count as colliding, every other pair gets its minimum separation measured.
/// </summary>
internal static class ComponentClearanceProbe
{
    /// <summary>
    /// Number of components checked when maxComponents is absent; 12 components give 12·11/2 = 66
    /// pairs.
    /// </summary>
    internal const int DefaultClearanceComponents = 12;
    /// <summary>
    /// Upper bound on the maxComponents request, since pair count grows quadratically: 40
    /// components give 780 pairs.
    /// </summary>
    internal const int MaxClearanceComponents = 40;

    internal static object Run(
        IModelDoc2 doc,
        IReadOnlyDictionary<string, object> input,
        double? requiredMm,
        List<Dictionary<string, object>> interferenceItems)
    {
        try
        {
            // notResolvable is set only in the named-component mode, when a name fails to resolve.
            var (components, notResolvable, notChecked, scopeBudget) = CollectClearanceComponents(doc, input);
            if (notResolvable is not null)
            {
                return new { note = notResolvable, requiredMm, clearanceUnknown = true };
            }

            if (components.Count < 2)
            {
                return new
                {
                    note = "Clearance verification needs at least 2 resolvable components (suppressed "
                        + "components are skipped). Pass componentNames to pick the pair(s) to check.",
                    requiredMm,
                    clearanceUnknown = true,
                };
            }

            // Pair keys come from ClearanceEvaluation.PairKey and are compared case-insensitively,
            // so names reported by interference detection match the resolved names regardless of
            // case.
            var knownOverlap = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var unattributed = 0;
            foreach (var item in interferenceItems)
            {
                var pair = item.TryGetValue("components", out var value) ? value as List<string> : null;
                // An interference without at least two named components can't be tied to any pair,
                // so it only counts toward the unattributed total.
                if (pair is null || pair.Count < 2)
                {
                    unattributed++;
                    continue;
                }

                // Every pair within one interference entry counts as overlapping; an entry naming
                // three components adds three keys.
                for (var left = 0; left < pair.Count; left++)
                for (var right = left + 1; right < pair.Count; right++)
                {
                    knownOverlap.Add(ClearanceEvaluation.PairKey(pair[left], pair[right]));
                }
            }
            // A single unnamed interference could involve any pair, so the run stops here without
            // measuring; otherwise an unnamed clash could be cleared by a positive gap on some
            // other pair.
            if (unattributed > 0)
            {
                return new
                {
                    note = "SolidWorks reported " + unattributed + " interference(s) whose components "
                        + "could not be named, so no pair can be cleared. Clearance status is UNKNOWN "
                        + "for this assembly — do not report it as passing.",
                    requiredMm,
                    inCollision = interferenceItems.Count,
                    clearanceUnknown = true,
                };
            }

            // The guard lives until Run returns, so it spans every ClosestDistance call below.
            using var selectionGuard = SelectionPreserver.Capture(doc, SelectionRestorePolicy.IfChanged);

            var verdicts = new List<ClearanceEvaluation.PairVerdict>();
            var separations = new List<MinimumSeparation>();
            // Indexes passed to Of match the positions in components, so the body copies for each
            // component are built at most once across all its pairs.
            var transformed = new TransformedComponentBodies(components.Select(c => c.Component).ToList());
            for (var left = 0; left < components.Count; left++)
            for (var right = left + 1; right < components.Count; right++)
            {
                var nameA = components[left].Name;
                var nameB = components[right].Name;
                var known = knownOverlap.Contains(ClearanceEvaluation.PairKey(nameA, nameB));
                // Known overlapping pairs skip measurement and keep a default separation, which
                // means null distance and null points.
                var separation = known
                    ? default
                    : MeasureMinimumSeparation(doc, transformed.Of(left), transformed.Of(right));
                // separations and verdicts are appended in the same order, so the pair rows below
                // join them by index.
                separations.Add(separation);
                verdicts.Add(ClearanceEvaluation.Evaluate(nameA, nameB, requiredMm, known, separation.Mm));
            }

            var summary = ClearanceEvaluation.Summarize(verdicts);
            return new
            {
                requiredMm,
                componentsChecked = components.Select(c => c.Name).ToList(),
                componentSelectionRequired = notChecked.Count > 0,
                componentsNotChecked = notChecked.Count > 0 ? notChecked : null,
                pairs = verdicts
                    .Select((v, index) => PairRow(v, separations[index]))
                    .ToList(),
                pairCount = summary.CheckedPairs,
                meeting = requiredMm is null ? null : (int?)summary.MeetingPairs,
                failing = requiredMm is null ? null : (int?)summary.FailingPairs,
                indeterminatePairs = summary.IndeterminatePairs,
                allClearanceRequirementsMet = requiredMm is null ? null : (bool?)summary.AllMeet,
                minimumSeparationMm = verdicts
                    .Where(v => v.MeasuredClearanceMm is not null)
                    .Select(v => v.MeasuredClearanceMm)
                    .DefaultIfEmpty(null)
                    .Min(),
                note = Note(requiredMm, summary.IndeterminatePairs, notChecked, scopeBudget, summary.CheckedPairs),
            };
        }
        catch (Exception ex)
        {
            // Reached for anything thrown outside the per-pair measurement, which handles its own
            // failures.
            return new { note = "Clearance verification failed: " + ex.Message, requiredMm, clearanceUnknown = true };
        }
    }

    private static Dictionary<string, object> PairRow(
        ClearanceEvaluation.PairVerdict verdict,
        MinimumSeparation separation)
    {
        var row = new Dictionary<string, object>
        {
            ["componentA"] = verdict.ComponentA,
            ["componentB"] = verdict.ComponentB,
            ["clearanceMm"] = verdict.MeasuredClearanceMm,
            ["interfering"] = verdict.Interfering,
            ["indeterminate"] = verdict.Indeterminate,
            ["closestPointAMm"] = separation.PointAMm,
            ["closestPointBMm"] = separation.PointBMm,
        };
        // requiredMm and meets appear in the row only when the verdict carries a required
        // clearance; otherwise the row holds just the measurement.
        if (verdict.RequiredClearanceMm is { } required)
        {
            row["requiredMm"] = required;
            row["meets"] = verdict.Meets;
        }
        return row;
    }

    /// <summary>
    /// Builds the caller-facing caveats, one sentence group per condition, joined with spaces;
    /// returns null when no condition applies.
    /// </summary>
    internal static string? Note(
        double? requiredMm,
        int indeterminatePairs,
        IReadOnlyList<string> skipped,
        int scopeBudget,
        int checkedPairs)
    {
        var notes = new List<string>();
        if (requiredMm is null)
        {
            notes.Add(
                "No minClearanceMm was given, so these are MEASURED separations with no pass/fail "
                + "verdict — clearanceMm is the real gap between the two components.");
        }

        if (indeterminatePairs > 0)
        {
            notes.Add(
                "Some pairs could not be measured — their clearance status is UNKNOWN, not passing. "
                + "Never claim the clearance requirement is met while indeterminate pairs remain.");
        }

        // skipped is non-empty only in budget mode, when eligible components beyond the budget
        // were left out.
        if (skipped.Count > 0)
        {
            notes.Add(
                "Scope was " + scopeBudget + " component(s), so only " + checkedPairs + " pair(s) were "
                + "measured and " + skipped.Count + " component(s) were NOT checked — they are listed "
                + "in componentsNotChecked. This result says NOTHING about those components. To check "
                + "any of them, call this tool again with componentNames naming the specific "
                + "components you care about, a few at a time — the pair count grows with the square "
                + "of the scope, so naming all of them will not come back.");
        }

        return notes.Count > 0 ? string.Join(" ", notes) : null;
    }

    /// <summary>
    /// Returns the chosen components, an error text (set only when a requested name fails to
    /// resolve), the eligible components left out, and the scope size used in the note.
    /// </summary>
    private static (List<(IComponent2 Component, string Name)> Components, string? Failure, List<string> NotChecked, int Budget) CollectClearanceComponents(
        IModelDoc2 doc,
        IReadOnlyDictionary<string, object> input)
    {
        var chosen = new List<(IComponent2 Component, string Name)>();
        var notChecked = new List<string>();

        var requestedNames = ToolInputReader.GetStringList(input, "componentNames");
        // Named mode: the budget and the suppression and sub-assembly filters don't apply, and the
        // scope reported is the number of names given.
        if (requestedNames.Count > 0)
        {
            foreach (var name in requestedNames)
            {
                var resolved = LiveDocumentResolver.ResolveComponent(doc, null, name);
                if (resolved?.Component is null)
                {
                    // Stops at the first unresolved name, so later names are never looked up.
                    return (chosen, "Component '" + name + "' was not found — check the name via list_components().", notChecked, requestedNames.Count);
                }

                chosen.Add((resolved.Component, SolidWorksProbeTools.SafeComponentName(resolved.Component)!));
            }

            return (chosen, null, notChecked, requestedNames.Count);
        }

        // For example, maxComponents of 100 becomes 40, 1 becomes 2, and an absent value becomes
        // 12.
        var budget = Math.Clamp(
            ToolInputReader.GetPositiveInt(input, "maxComponents", DefaultClearanceComponents),
            2,
            MaxClearanceComponents);
        if (doc is IAssemblyDoc assembly && assembly.GetComponents(false) is object[] all)
        {
            foreach (var raw in all)
            {
                // Suppressed components and sub-assemblies are skipped silently and don't appear
                // in componentsNotChecked.
                if (raw is not IComponent2 comp
                    || SolidWorksProbeTools.SafeSuppression(comp) == (int)swComponentSuppressionState_e.swComponentSuppressed
                    // A sub-assembly holding children is not the clash test's subject; its
                    // children are listed in the flattened tree on their own.
                    || HoldsChildrenRatherThanGeometry(comp))
                {
                    continue;
                }

                // Components are taken in GetComponents order, so the first budget-many eligible
                // ones are checked and the rest are only listed.
                if (chosen.Count >= budget)
                {
                    notChecked.Add(SolidWorksProbeTools.SafeComponentName(comp)!);
                    continue;
                }

                chosen.Add((comp, SolidWorksProbeTools.SafeComponentName(comp)!));
            }
        }

        return (chosen, null, notChecked, budget);
    }

    /// <summary>
    /// True when a component has children of its own, i.e. it is a sub-assembly rather
    /// than a piece of geometry to measure.
    /// </summary>
    private static bool HoldsChildrenRatherThanGeometry(IComponent2 comp)
    {
        try
        {
            return comp.IGetChildrenCount() > 0;
        }
        catch (Exception)
        {
            // If the child count can't be read, the component is treated as geometry and stays in
            // scope.
            return false;
        }
    }

    /// <summary>
    /// Distance and closest points in millimetres; the default value, with all members null, stands
    /// for a pair that was not measured.
    /// </summary>
    internal readonly record struct MinimumSeparation(
        double? Mm,
        double[]? PointAMm,
        double[]? PointBMm);

    /// <summary>
    /// Per-call component-body memo. The sweep covers the whole pair matrix of the same
    /// assembly, so each component's bodies are copied and transformed once, not per pair.
    /// </summary>
    internal sealed class TransformedComponentBodies
    {
        private readonly IReadOnlyList<IComponent2> _components;
        private readonly IReadOnlyList<IBody2>[] _copies;

        internal TransformedComponentBodies(IReadOnlyList<IComponent2> components)
        {
            _components = components;
            _copies = new IReadOnlyList<IBody2>[components.Count];
        }

        /// <summary>
        /// Builds the copies lazily on first request; an empty result is cached as well, so a
        /// component whose bodies failed isn't retried for later pairs.
        /// </summary>
        internal IReadOnlyList<IBody2> Of(int index)
            => _copies[index] ??= TransformedSolidBodyCopies(_components[index]);
    }

    private static MinimumSeparation MeasureMinimumSeparation(
        IModelDoc2 doc,
        IReadOnlyList<IBody2> bodiesA,
        IReadOnlyList<IBody2> bodiesB)
    {
        // A component with no usable bodies leaves every pair it belongs to unmeasured rather than
        // reporting zero.
        if (bodiesA.Count == 0 || bodiesB.Count == 0)
        {
            return default;
        }

        try
        {
            var best = double.PositiveInfinity;
            double[]? bestA = null;
            double[]? bestB = null;
            // Tries every body of A against every body of B and keeps the smallest valid distance
            // and its two points.
            foreach (var bodyA in bodiesA)
            foreach (var bodyB in bodiesB)
            {
                object? pointA = null;
                object? pointB = null;
                double meters;
                try
                {
                    meters = doc.ClosestDistance(bodyA, bodyB, out pointA, out pointB);
                }
                catch
                {
                    // One unmeasurable body pair leaves the whole component pair unmeasured,
                    // since the skipped body pair could hold the smallest gap.
                    return default;
                }

                // Non-finite or negative distances are ignored; if none is valid, best stays
                // infinite and the pair is returned unmeasured.
                if (double.IsFinite(meters) && meters >= 0 && meters < best)
                {
                    best = meters;
                    bestA = SolidWorksProbeTools.ClosestPointMm(pointA);
                    bestB = SolidWorksProbeTools.ClosestPointMm(pointB);
                }
            }

            return double.IsFinite(best)
                ? new MinimumSeparation(UnitConvert.MetersToMm(best), bestA, bestB)
                : default;
        }
        catch
        {
            return default;
        }
    }

    /// <summary>
    /// A component's solid bodies, copied and moved into the assembly's coordinate system
    /// with the component's transform.
    /// </summary>
    private static IReadOnlyList<IBody2> TransformedSolidBodyCopies(IComponent2 comp)
    {
        var copies = new List<IBody2>();
        try
        {
            // A null transform leaves the copies in component coordinates and keeps them as they
            // are.
            var transform = comp.Transform2;
            foreach (var body in SolidBodiesOf(comp))
            {
                // Copies whose transform can't be applied are dropped, so only bodies placed in
                // assembly space are measured.
                if (body.Copy() is IBody2 copy && (transform is null || copy.ApplyTransform(transform)))
                {
                    copies.Add(copy);
                }
            }
        }
        catch
        {
            // Any exception discards the copies gathered so far, so a partial body set is never
            // measured.
            return Array.Empty<IBody2>();
        }

        return copies;
    }

    private const string ComponentSolidBodiesMember = "GetBodies2";

    /// <summary>
    /// The component's solid bodies, read through GetBodies2 invoked by name. GetBody only
    /// returns one body and serves as the fallback.
    /// </summary>
    private static IReadOnlyList<IBody2> SolidBodiesOf(IComponent2 comp)
    {
        try
        {
            // GetBodies2 is called with the argument 0 through late binding.
            var created = (comp.GetType().InvokeMember(
                ComponentSolidBodiesMember,
                System.Reflection.BindingFlags.InvokeMethod,
                null,
                comp,
                new object[] { 0 }));
            // The array result is used only when it holds more than one entry; a single-body or
            // empty result goes to the GetBody fallback.
            if (created is object[] raw && raw.Length > 1)
            {
                return raw.OfType<IBody2>().ToList();
            }
        }
        catch
        {
        }

        try
        {
            if (comp.GetBody() is IBody2 body)
            {
                return new[] { body };
            }
        }
        catch
        {
        }

        return Array.Empty<IBody2>();
    }
}
