using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.Shared;

public static class SketchTreeHelper
{
    /// <summary>
    /// The phrase the ambiguity message emits (see <see cref="ChooseProfileSketch"/>), so an auto-pick
    /// refusal can be told apart from every other failure.
    /// </summary>
    public const string AmbiguousProfileMarker = "free top-level sketches exist";

    public const string OmittedSketchNameRule =
        "an extrude resolves an omitted sketchName only while exactly ONE free sketch exists — two free sketches is an ambiguity it refuses rather than guesses";

    /// <summary>
    /// The type name SolidWorks reports for the origin feature in the FeatureManager.
    /// </summary>
    public const string OriginFeatureTypeName = "OriginProfileFeature";

    /// <summary>
    /// Resolves the profile sketch a feature operation should use: an explicit
    /// <paramref name="requestedName"/> is taken verbatim; an omitted one is accepted only when the
    /// tree holds exactly ONE free sketch, and REFUSED when zero or two-plus exist, because guessing
    /// the wrong one silently corrupts the model, which is worse than failing.
    /// </summary>
    public static ProfileSketchChoice ResolveProfileSketch(
        IModelDoc2 doc,
        string requestedName,
        string toolName,
        string profileNoun)
    {
        // The walk is collected once and the free list is read from that same list.
        var walkCompleted = TryCollectSketchNames(doc, out var freeSketches);

        // An explicit name short-circuits every guard below, so a caller who names a sketch is
        // never refused for ambiguity, even when the walk did not complete.
        if (!string.IsNullOrWhiteSpace(requestedName))
        {
            // The comparison and the returned name both use the stripped form, so "(-) Sketch1"
            // and "Sketch1" resolve to the same sketch.
            var plain = StripSwStatusPrefix(requestedName);

            // An incomplete walk, a name that is there, or a name a feature consumed is taken as given.
            if (!walkCompleted
                || freeSketches.Any(n => string.Equals(n, plain, StringComparison.OrdinalIgnoreCase))
                || TryFindConsumingFeature(doc, plain, out _))
                return new ProfileSketchChoice(plain, AutoPickNote: null, Refusal: null);

            // The name is not there — a create_sketch that already failed in this batch explains why.
            var failedCreate = SketchCreationFailedThisBatch(toolName, profileNoun);
            // This check runs before any recovery, so a sketch that predates the batch is never
            // substituted for one whose create_sketch failed.
            if (failedCreate != null) return failedCreate;

            // Named differently than predicted: recover only when exactly one free sketch exists or
            // exactly one was created in this batch.
            var created = freeSketches.Count == 1
                ? freeSketches[0]
                : ToolBatchScope.SoleSketchCreatedThisBatch(freeSketches);
            // Recovery returns a note instead of a failure, so the step proceeds while the caller
            // still learns which sketch was used.
            if (created is not null)
                return new ProfileSketchChoice(created,
                    $"sketchName '{plain}' is not a sketch in this document — {toolName} used "
                    + $"'{created}'. SolidWorks names a sketch, not the caller, so a name predicted "
                    + "before create_sketch returned does not have to match. Omit sketchName when the "
                    + "sketch is created in the same batch of calls.",
                    Refusal: null);

            // Reached when the walk completed, the name is absent and unconsumed, and neither
            // single-sketch recovery applies.
            return new ProfileSketchChoice(null, null, NoSuchSketch(plain, toolName, profileNoun, freeSketches));
        }

        // An unfinished walk makes the free-sketch list a preview, not a fact: the omitted-name auto
        // pick must not treat it as "exactly one".
        if (!walkCompleted)
            return new ProfileSketchChoice(null, null, OperationResult.PreconditionFailed(
                "The feature-tree walk for this " + profileNoun + " did not complete, so the list of free " +
                "sketches is not trustworthy and an omitted sketchName cannot be resolved safely. Read so " +
                "far: " + (freeSketches.Count == 0 ? "none" : string.Join(", ", freeSketches)) + ".",
                "Pass sketchName=<the exact sketch for THIS " + profileNoun + "> explicitly — " +
                "list_features() lists them, and the '(-)' status prefix is not part of the name."));

        // The walk completed and the name is empty, so ChooseProfileSketch receives a full list
        // and its null-or-whitespace branch is the one taken.
        return ChooseProfileSketch(requestedName, toolName, profileNoun, freeSketches);
    }

    /// <summary>
    /// The refusal for a sketch that does not exist because a <c>create_sketch</c> call earlier in this
    /// batch failed, or null when no such failure was recorded.
    /// </summary>
    private static ProfileSketchChoice? SketchCreationFailedThisBatch(string toolName, string profileNoun)
    {
        // This reads the batch state at call time, so the same step can pass or be refused
        // depending on what ran earlier in the batch.
        var priorFailure = ToolBatchScope.FailedSketchCreationThisBatch;
        return priorFailure is null ? null : new ProfileSketchChoice(null, null, OperationResult.PreconditionFailed(
            $"A create_sketch call earlier in this same batch failed, so the {profileNoun} this step meant " +
            $"to use does not exist: {priorFailure} Every sketch still in the tree predates this batch, and " +
            $"{toolName} will not silently build on one of those instead.",
            $"Fix that create_sketch call and reissue {toolName} — both in one batch is fine — or pass " +
            $"sketchName naming an existing sketch you actually want as the {profileNoun}."));
    }

    /// <summary>
    /// The refusal for a sketch name that does not exist. With free sketches present the message names
    /// the candidates; with none it routes the caller back to <c>create_sketch</c>.
    /// </summary>
    public static OperationResult NoSuchSketch(
        string requestedName,
        string toolName,
        string profileNoun,
        IReadOnlyList<string> freeSketches)
    {
        // With one free sketch the message still reports "1 candidates", since the wording does
        // not change with the count.
        if (freeSketches.Count > 0)
            return OperationResult.PreconditionFailed(
                $"Sketch '{requestedName}' does not exist. Free sketches: {string.Join(", ", freeSketches)}. " +
                $"With {freeSketches.Count} candidates, which one is the {profileNoun} is not decidable here.",
                "Pass sketchName=<one of the names above>. list_features() lists them, and the '(-)' status " +
                "prefix is not part of the name.");

        return OperationResult.PreconditionFailed(
            $"Sketch '{requestedName}' does not exist and the feature tree holds no free sketch to use " +
            $"as the {profileNoun}.",
            $"Call create_sketch for this {profileNoun} first, then {toolName}. Emitting both in one batch " +
            "is fine — omit sketchName and the new sketch resolves itself.");
    }

    /// <summary>
    /// A hint listing the free sketches for every "X is not a sketch" error.
    /// </summary>
    public static string AvailableSketchHint(IModelDoc2 doc)
    {
        // This ignores whether the walk completed, so after an aborted walk the hint lists only
        // the head of the tree.
        var names = CollectSketchNames(doc);
        return names.Count > 0
            ? " Available sketches: " + string.Join(", ", names) + "."
            : " No free top-level sketches found in the feature tree.";
    }

    /// <summary>
    /// The error for a sketch that could not be selected, naming the sketches that actually are free
    /// so the next attempt can succeed.
    /// </summary>
    public static OperationResult SketchSelectionFailed(IModelDoc2 doc, string sketchName)
    {
        var names = CollectSketchNames(doc);
        var followUp = names.Count > 0
            ? " Free sketches: " + string.Join(", ", names) + "."
            : " No free sketches found in the feature tree.";
        // The trailing 0 is passed straight through to OperationResult.Error; its meaning is
        // defined there.
        return OperationResult.Error(
            $"Sketch '{sketchName}' could not be selected.{followUp} " +
            "Call list_features() to confirm sketch names.",
            0);
    }

    /// <summary>
    /// The name to bind a feature step to. An explicit name is used as given; an omitted one resolves
    /// to the only free sketch, or, with two-plus free sketches, to the only one created by this same
    /// batch of calls. Anything else is refused as ambiguous.
    /// </summary>
    public static ProfileSketchChoice ChooseProfileSketch(
        string? requestedName,
        string toolName,
        string profileNoun,
        IReadOnlyList<string> freeSketches)
    {
        // An explicit name is not checked against the tree here, so the caller must verify it
        // exists.
        if (!string.IsNullOrWhiteSpace(requestedName))
            return new ProfileSketchChoice(StripSwStatusPrefix(requestedName), null, null);

        // A failed create_sketch in this batch outranks every auto-pick, including the zero-sketch
        // case.
        var priorFailure = SketchCreationFailedThisBatch(toolName, profileNoun);
        if (priorFailure != null) return priorFailure;

        // Zero free sketches returns a choice with no name, no note and no failure, so the caller
        // must treat a null name as "nothing to use" itself.
        if (freeSketches.Count == 0)
            return new ProfileSketchChoice(null, null, null);

        if (freeSketches.Count == 1)
            return new ProfileSketchChoice(freeSketches[0],
                $"sketchName was omitted — {toolName} used '{freeSketches[0]}', the only free sketch in the tree.",
                null);

        // With two or more free sketches, only a sketch this batch created breaks the tie;
        // otherwise the request is refused.
        var soleTouched = ToolBatchScope.SoleSketchCreatedThisBatch(freeSketches);
        if (soleTouched is not null)
            return new ProfileSketchChoice(soleTouched,
                $"sketchName was omitted and {freeSketches.Count} free sketches exist — {toolName} used " +
                $"'{soleTouched}', the only one created by this same batch of calls.",
                null);

        // The message embeds AmbiguousProfileMarker verbatim, so rewording it here breaks callers
        // that detect this refusal by that phrase.
        return new ProfileSketchChoice(null, null, OperationResult.PreconditionFailed(
            $"Ambiguous {profileNoun}: {freeSketches.Count} {AmbiguousProfileMarker} " +
            $"({string.Join(", ", freeSketches)}) and sketchName was omitted. " +
            $"Auto-detect only picks ONE sketch by feature-tree order, which is not reliable when more than " +
            $"one candidate exists.",
            $"Pass sketchName=<the exact sketch for THIS {profileNoun}> explicitly — list_features() " +
            "lists them, and the '(-)' status prefix is not part of the name."));
    }

    /// <summary>
    /// The note for a sketch used in place of the one requested: either a case-only difference, or a
    /// name not in the tree that was replaced by the only free sketch.
    /// </summary>
    public static string? SubstitutedSketchNote(string requestedName, string used, string toolName, string profileNoun)
    {
        // The case-only branch holds only when the stripped request equals the used name ignoring
        // case; any other substitution gets the "only free sketch" wording.
        if (string.Equals(StripSwStatusPrefix(requestedName), used, StringComparison.OrdinalIgnoreCase))
            return $"sketchName '{requestedName}' differs only in case from '{used}'; {toolName} used that one.";

        return $"sketchName '{requestedName}' is not in this tree — it was consumed by an earlier feature, or "
             + $"never existed. '{used}' is the ONLY free sketch, so {toolName} used it. If that is not the "
             + $"{profileNoun} you meant, revert this feature and author the sketch you want.";
    }

    /// <summary>
    /// The message for a sketch name this tree does not hold, listing the free sketches when there are any.
    /// </summary>
    public static string SketchNotInTreeMessage(string requestedName, IReadOnlyList<string> free, string profileNoun)
    {
        return free.Count > 0
            ? $"Sketch '{requestedName}' is not in this tree. Free sketches: {string.Join(", ", free)}. "
              + $"Re-issue with the one that is this {profileNoun}, or author it with create_sketch first."
            : $"Sketch '{requestedName}' is not in this tree, and no free sketch is left — every sketch has "
              + $"been consumed by a feature. Author this {profileNoun} with create_sketch first.";
    }

    /// <summary>
    /// The sketch-selection contract, without SolidWorks on the other end: the name the caller gave wins
    /// whenever it selects; otherwise the tree's free sketches are tried in the order
    /// <see cref="FallbackSketchOrder"/> gives, stopping at the first that selects; and when none do the
    /// failure is <see cref="SketchNotInTreeMessage"/>.
    /// </summary>
    /// <param name="requestedName">The name as the caller gave it, status prefix included or not.</param>
    /// <param name="freeSketches">
    /// The tree's free-sketch names — read only after the requested name fails to select.
    /// </param>
    /// <param name="trySelect">
    /// Selects one sketch by an already-stripped name, returning whether the selection succeeded.
    /// </param>
    public static ProfileSketchChoice SelectNamedSketch(
        string requestedName,
        Func<IReadOnlyList<string>> freeSketches,
        Func<string, bool> trySelect,
        string toolName,
        string profileNoun)
    {
        // The caller's name is tried first and, when it selects, returned with no note, so an
        // exact match is never reported as a substitution.
        var plain = StripSwStatusPrefix(requestedName);

        if (trySelect(plain))
            return new ProfileSketchChoice(plain, null, null);

        // The free list is read lazily, so a tree walk happens only after the requested name has
        // failed to select.
        var free = freeSketches();
        // FallbackSketchOrder yields at most two names: the case-insensitive match, then the sole
        // free sketch.
        foreach (var candidate in FallbackSketchOrder(requestedName, free))
        {
            // A different candidate than the one asked for is a substitution, which is refused while a
            // create_sketch has failed in this batch. Checked before the select, because the select
            // changes the document selection.
            if (!string.Equals(candidate, plain, StringComparison.OrdinalIgnoreCase))
            {
                var guard = SketchCreationFailedThisBatch(toolName, profileNoun);
                if (guard != null) return guard;
            }

            if (trySelect(candidate))
                return new ProfileSketchChoice(candidate, SubstitutedSketchNote(requestedName, candidate, toolName, profileNoun), null);
        }

        // The second argument is an empty string, so this failure carries no follow-up guidance.
        return new ProfileSketchChoice(null, null, OperationResult.PreconditionFailed(
            SketchNotInTreeMessage(requestedName, free, profileNoun), ""));
    }

    /// <summary>
    /// Selects a sketch by name in the target doc; failing that, and when the target is a component's
    /// doc, selects it on the top doc under its component-qualified name (<c>NAME@component</c>).
    /// </summary>
    public static bool TrySelectSketchByName(
        IModelDoc2 topDoc,
        IModelDoc2 targetDoc,
        IComponent2? component,
        string sketchName,
        int mark = 0,
        bool append = false)
    {
        var plain = StripSwStatusPrefix(sketchName);
        try
        {
            // SelectByID2 can throw instead of returning false, so the catch below is what lets
            // the qualified-name retry run.
            if (targetDoc.Extension.SelectByID2(plain, "SKETCH", 0, 0, 0, append, mark, null, 0))
                return true;
        }
        catch { /* fall through to the component-qualified name */ }

        // The qualified retry is skipped when the target is the top doc, since "NAME@component"
        // only means something from the assembly side.
        if (component is not null && topDoc != targetDoc)
        {
            try
            {
                var componentName = component.Name2;
                if (!string.IsNullOrWhiteSpace(componentName))
                {
                    // For example, a sketch named "Sketch2" in component "Part1-1" is selected as
                    // "Sketch2@Part1-1".
                    var qualified = plain + "@" + componentName;
                    if (topDoc.Extension.SelectByID2(qualified, "SKETCH", 0, 0, 0, append, mark, null, 0))
                        return true;
                }
            }
            catch { /* selection not possible */ }
        }

        return false;
    }

    /// <summary>
    /// Picks the sketch a create call produced: the captured name when there is one, otherwise the
    /// first free sketch in the target doc that did not exist before the call, otherwise the last
    /// top-level sketch of the target doc, falling back to the top doc when the two differ.
    /// </summary>
    public static string? ResolveNewSketchName(
        string? capturedName,
        HashSet<string> sketchesBefore,
        IModelDoc2 targetDoc,
        IModelDoc2 topDoc)
    {
        // A name captured from the create call wins over any tree inspection.
        if (!string.IsNullOrWhiteSpace(capturedName))
            return capturedName;

        // Prefer a sketch that was not there before this create call.
        foreach (var name in CollectSketchNames(targetDoc))
            if (!sketchesBefore.Contains(name))
                return name;

        // When no new name turned up, this picks the last free sketch in tree order, which may be
        // one that existed before the call.
        var found = FindLastTopLevelSketch(targetDoc);
        if (!string.IsNullOrWhiteSpace(found))
            return found;

        // Fallback for a sub-component: retry on the top doc before giving up.
        if (topDoc != targetDoc)
            return FindLastTopLevelSketch(topDoc);

        return null;
    }

    /// <summary>
    /// The free sketches to try AFTER <paramref name="requestedName"/> fails to select, in preference
    /// order: the first free sketch whose name equals the request case-insensitively, and — only when
    /// the tree holds exactly ONE free sketch — that sketch.
    /// </summary>
    public static IReadOnlyList<string> FallbackSketchOrder(string requestedName, IReadOnlyList<string> free)
    {
        var plain = StripSwStatusPrefix(requestedName);
        var order = new List<string>(2);

        // The tree's spelling is kept rather than the request's, so the later select uses the
        // exact name SolidWorks reports.
        var exactRequested = free.FirstOrDefault(name => string.Equals(name, plain, StringComparison.OrdinalIgnoreCase));
        if (exactRequested != null) order.Add(exactRequested);

        // A single free sketch is the caller's only plausible target: with several free sketches the
        // actual profile cannot be inferred, and this must keep failing rather than guessing.
        if (free.Count == 1 && !order.Contains(free[0], StringComparer.Ordinal))
            order.Add(free[0]);

        return order;
    }

    /// <summary>
    /// True when the manager's active sketch holds at least one entity.
    /// </summary>
    public static bool ActiveSketchHasSegments(ISketchManager sketchMgr)
    {
        try
        {
            // Every read is guarded, so an unreadable manager or sketch reports "no segments"
            // instead of throwing.
            var active = sketchMgr.ActiveSketch;
            if (active == null) return false;

            // A non-empty segments array is the authoritative read; the per-kind counts are a fallback.
            if (active.GetSketchSegments() is Array { Length: > 0 }) return true;

            // Each count that throws counts as zero, so one failing getter cannot hide segments
            // reported by another.
            var lines = 0; var arcs = 0; var ellipses = 0;
            try { lines = active.GetLineCount(); } catch { /* unreadable — contributes nothing */ }
            try { arcs = active.GetArcCount(); } catch { }
            try { ellipses = active.GetEllipseCount(); } catch { }
            return lines + arcs + ellipses > 0;
        }
        catch { return false; }
    }

    /// <summary>
    /// Whether <paramref name="feat"/> is a sketch feature, i.e. its specific feature is an
    /// <see cref="ISketch"/>.
    /// </summary>
    public static bool IsSketchFeature(IFeature? feat)
    {
        if (feat is null) return false;
        try { return feat.GetSpecificFeature2() is ISketch; }
        catch { return false; }
    }

    /// <summary>Whether <paramref name="feat"/> is the origin feature rather than geometry.</summary>
    public static bool IsOriginFeature(IFeature? feat)
    {
        if (feat is null) return false;
        try { return string.Equals(feat.GetTypeName2(), OriginFeatureTypeName, StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    /// <summary>
    /// Whether a feature in the tree consumed this sketch, i.e. the sketch has child features.
    /// </summary>
    public static bool IsConsumedSketch(IFeature? feat)
    {
        if (feat is null) return false;
        // Any child feature counts as consumption, whatever kind of feature that child is.
        try { return feat.GetChildren() is object[] { Length: > 0 }; }
        catch { return false; }
    }

    /// <summary>
    /// A free sketch: a sketch feature that is not the origin and that nothing consumed.
    /// </summary>
    public static bool IsFreeSketch(IFeature? feat)
        => IsSketchFeature(feat) && !IsOriginFeature(feat) && !IsConsumedSketch(feat);

    /// <summary>
    /// The last free top-level sketch in tree order, or null.
    /// </summary>
    public static string? FindLastTopLevelSketch(IModelDoc2 doc)
    {
        string? last = null;
        try
        {
            var feat = (IFeature?)doc.FirstFeature();
            while (feat is not null)
            {
                // A feature that throws is skipped, so the result is the last readable free sketch
                // and not necessarily the true last one.
                try { if (IsFreeSketch(feat)) last = StripSwStatusPrefix(feat.Name ?? ""); }
                catch { /* skip unreadable features */ }
                feat = (IFeature?)feat.GetNextFeature();
            }
        }
        catch
        {
            // Feature tree walk failed — caller will fall back to whatever name it has.
        }

        return last;
    }

    public static List<string> CollectSketchNames(IModelDoc2 doc)
    {
        TryCollectSketchNames(doc, out var names);
        return names;
    }

    /// <summary>
    /// <see cref="CollectSketchNames"/> together with whether the walk completed. An abort mid-walk
    /// leaves only the head of the tree in the list, so a caller that picks a sketch without being told
    /// one must not treat it as complete. The names gathered so far are still returned for messages.
    /// </summary>
    public static bool TryCollectSketchNames(IModelDoc2 doc, out List<string> names)
    {
        // The list is a fresh one on every call, so its names never leak between calls even when
        // the walk aborts.
        names = [];
        var complete = true;
        try
        {
            var feat = (IFeature?)doc.FirstFeature();
            while (feat is not null)
            {
                try
                {
                    if (IsFreeSketch(feat))
                        names.Add(StripSwStatusPrefix(feat.Name ?? ""));
                }
                catch { complete = false; /* unreadable feature — the walk cannot be called complete */ }

                feat = (IFeature?)feat.GetNextFeature();
            }
        }
        catch { complete = false; /* tree walk aborted — the list is a preview, not a fact */ }

        return complete;
    }

    /// <summary>
    /// Finds the feature whose sub-features hold the sketch named <paramref name="sketchName"/>, when no
    /// standing sketch of that name comes first in the tree. Returns the owner's name, or false when
    /// nothing consumes the name.
    /// </summary>
    public static bool TryFindConsumingFeature(IModelDoc2? doc, string sketchName, out string? ownerFeatureName)
    {
        ownerFeatureName = null;
        if (doc is null || string.IsNullOrWhiteSpace(sketchName)) return false;
        var wanted = StripSwStatusPrefix(sketchName);

        try
        {
            var feat = (IFeature?)doc.FirstFeature();
            while (feat is not null)
            {
                try
                {
                    // The tree is walked in order, so a standing sketch of that name that comes
                    // before any consumer returns false and wins.
                    if (IsSketchFeature(feat))
                    {
                        // A standing sketch of that name is the good case: no consumer check needed.
                        if (string.Equals(StripSwStatusPrefix(feat.Name ?? ""), wanted, StringComparison.OrdinalIgnoreCase))
                            return false;
                    }

                    // This checks sub-features of every feature, sketches included, and returns
                    // the first owner in tree order.
                    if (SubFeatureContainsName(feat, wanted))
                    {
                        ownerFeatureName = StripSwStatusPrefix(feat.Name ?? "");
                        return true;
                    }
                }
                catch { /* skip unreadable features */ }

                feat = (IFeature?)feat.GetNextFeature();
            }
        }
        catch { /* walk not possible — the caller keeps its own fallback */ }

        return false;
    }

    private static bool SubFeatureContainsName(IFeature parent, string target)
    {
        try
        {
            var sub = parent.GetFirstSubFeature() as IFeature;
            while (sub is not null)
            {
                try
                {
                    if (string.Equals(StripSwStatusPrefix(sub.Name ?? ""), target, StringComparison.OrdinalIgnoreCase))
                        return true;
                    // The search recurses through the whole sub-feature tree, not just the direct
                    // children.
                    if (SubFeatureContainsName(sub, target)) return true;
                }
                catch { /* skip unreadable sub-features */ }

                sub = sub.GetNextSubFeature() as IFeature;
            }
        }
        catch { /* sub-feature walk failed */ }
        return false;
    }

    public static string StripSwStatusPrefix(string name)
    {
        var value = (name ?? string.Empty).TrimStart();
        // The prefix is exactly one character inside parentheses followed by a space, e.g. "(-)
        // Sketch1" becomes "Sketch1"; the loop removes repeated prefixes as well.
        while (value.Length >= 4 &&
               value[0] == '(' &&
               value[2] == ')' &&
               value[3] == ' ')
        {
            value = value[4..].TrimStart();
        }

        return value;
    }

    /// <summary>
    /// The names of the construction lines in the named top-level sketch, in segment order. Lines
    /// without a name are skipped; an empty list is returned when the sketch is missing or holds no
    /// named construction lines.
    /// </summary>
    public static List<string> CollectConstructionLineNames(IModelDoc2 doc, string sketchName)
    {
        var names = new List<string>();
        try
        {
            var feat = (IFeature?)doc.FirstFeature();
            ISketch? sketch = null;
            while (feat is not null)
            {
                try
                {
                    if (IsSketchFeature(feat))
                    {
                        var featName = StripSwStatusPrefix(feat.Name ?? "");
                        // The first sketch with that name in tree order is used, whether or not a
                        // feature has consumed it.
                        if (string.Equals(featName, sketchName, StringComparison.OrdinalIgnoreCase))
                        {
                            sketch = feat.GetSpecificFeature2() as ISketch;
                            break;
                        }
                    }
                }
                catch { /* skip unreadable features */ }

                feat = (IFeature?)feat.GetNextFeature();
            }

            if (sketch is null) return names;

            var segments = sketch.GetSketchSegments() as object[];
            if (segments is null) return names;

            foreach (var seg in segments)
            {
                try
                {
                    // Only lines are collected; construction arcs are skipped even when they have
                    // a name.
                    if (seg is not ISketchLine) continue;
                    var segment = seg as ISketchSegment;
                    if (segment is null || !segment.ConstructionGeometry)
                        continue;

                    var name = segment.GetName();
                    if (!string.IsNullOrWhiteSpace(name))
                        names.Add(name);
                }
                catch { /* skip segments whose name we can't read */ }
            }
        }
        catch { /* sketch access failed — return whatever we collected so far */ }

        return names;
    }
}
