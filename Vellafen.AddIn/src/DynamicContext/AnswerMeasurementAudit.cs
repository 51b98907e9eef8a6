namespace Vellafen.AddIn.Core.DynamicContext;

using Vellafen.AddIn.Core.Concepts;
using Vellafen.AddIn.Utils;

/// <summary>
/// Reconciles the figures an answer claims with what the host measured, and appends correction notes
/// when the answer and the measurement disagree or when a figure was never measured.
/// </summary>
/// <remarks>
/// A correction is prose appended to the answer: it does not withdraw the turn's work.
/// </remarks>
internal static class AnswerMeasurementAudit {
    private const string CorrectionTag = "**Correction** — ";
    private const string NotMeasuredTag = "**Not measured** — ";
    private const string UnmetTag = "**Unmet** — ";
    private const string NotCheckedTag = "**Not checked** — ";
    private const string NothingChangedNote = "**Nothing in the model changed on this turn** — the work described above was not carried out.";

    /// <summary>
    /// A null context or a blank answer yields an empty audit, so callers never have to check for
    /// null.
    /// </summary>
    internal static AnswerAudit Examine(string answerText, LoopExecutionContext ctx) {
        if (ctx == null || string.IsNullOrWhiteSpace(answerText))
            return new AnswerAudit(System.Array.Empty<MeasurementFinding>(), System.Array.Empty<string>());
        var claims = AnswerClaimReader.Read(answerText);
        var measured = HostMeasurements.From(ctx.Measurements);
        var contradictions = MeasurementReconciler.Reconcile(measured, claims);
        var notes = UnmeasuredClaimNotes(measured, claims).ToList();
        return new AnswerAudit(contradictions, notes);
    }

    /// <summary>
    /// A finding for model-changing writes that failed and left their targets missing, or <c>null</c>
    /// when there are none, when the turn does not route model-changing tools, or during verification.
    /// </summary>
    internal static HostFinding UnresolvedFailureFinding(LoopExecutionContext ctx) {
        var failures = ctx.Ledger.UnresolvedMutationFailures;
        if (failures.Count == 0)
            return null;
        // The failures are checked first because that is the cheaper test; either policy condition
        // alone also suppresses the finding.
        if (!ctx.TurnPolicy.RoutesModelChangingTools || ctx.Phase == AgentPhase.Verification)
            return null;
        return new HostFinding(HostFindingKinds.NotDelivered) {
            Names = failures.TargetsStillMissing,
            Activities = HostFinding.ActivitiesOf(failures.ToolsThatFailedWithoutATarget),
        };
    }

    /// <summary>
    /// The corrected answer text, or the text unchanged when nothing here can be checked. See
    /// <see cref="Compose"/>.
    /// </summary>
    internal static string Correct(string answerText, LoopExecutionContext ctx) =>
        Compose(answerText, ctx).Text;

    /// <summary>
    /// Appends host-mechanism sentences to the model's answer and returns exactly what was appended,
    /// together with the findings carried beside the notes.
    /// </summary>
    internal static CorrectedAnswer Compose(string answerText, LoopExecutionContext ctx) {
        // A null answer is treated as empty text, so the unchanged text returned is never null.
        var original = answerText ?? string.Empty;
        if (ctx == null || string.IsNullOrWhiteSpace(original))
            return new CorrectedAnswer(original, System.Array.Empty<string>(), System.Array.Empty<HostFinding>());
        var audit = Examine(original, ctx);
        // When the turn routes model-changing tools, no model-changing tool succeeded, and the answer
        // states the work as done, the answer gets a sentence saying nothing changed in the model.
        var evidence = RunFacts.Derive(ctx);
        var notes = new List<string>();
        // The nothing-changed note is raised only outside verification; during verification the
        // run's own checks do the changing, and a completion claim there does not describe this
        // turn's building.
        if (ctx.TurnPolicy.RoutesModelChangingTools && ctx.Phase != AgentPhase.Verification
            && !ChangedTheModel(evidence.Evidence) && EnglishCompletionClaim.Detect(original, out var claim))
        {
            Logger.Warn("[AnswerAudit] the answer reports completed model work, but no model-changing tool "
                        + $"succeeded on this run: \"{claim}\".");
            notes.Add(NothingChangedNote);
        }

        // Only contradicted figures become notes; Render returns an empty string for any other
        // verdict, and the length filter drops those.
        notes.AddRange(audit.Findings.Select(Render).Where(note => note.Length > 0));
        // Carried beside the notes, not through them.
        var findings = new List<HostFinding>();
        var unresolved = UnresolvedFailureFinding(ctx);
        if (unresolved != null)
        {
            Logger.Warn("[AnswerAudit] " + unresolved.Transcript);
            findings.Add(unresolved);
        }

        // Several groups of bodies that do not touch are not one assembled object.
        if (ctx.Measurements.MeasuredBodyIslandCount is > 1 and var islands
            && ctx.Measurements.MeasuredIslandsAreClearanceFits != true)
            notes.Add($"**The {ctx.Measurements.MeasuredSolidBodyCount ?? 0} bodies form {islands} "
                      + $"groups that do not touch** — this is not one assembled object.");
        // This finding is produced only during verification, so it never appears alongside the
        // nothing-changed note, which is skipped in that phase.
        if (VerificationChangedTheModelAfterTheSummary(ctx) is { } postSummaryDrift)
            findings.Add(postSummaryDrift);
        // The parts that landed this turn were taken back out again — so the model's closing message may
        // still describe geometry the document does not have.
        var rolledBack = CommittedFeatureLedger.BuiltThenDiscarded(ctx);
        if (rolledBack is { Count: > 0 })
            notes.Add($"**Built and discarded** — {rolledBack.Count} feature(s) this turn created were taken back out "
                      + $"again and are not in the model: {string.Join(", ", rolledBack)}.");
        var interfering = InterferenceFinding.UnresolvedNote(ctx);
        if (interfering != null)
        {
            Logger.Warn("[AnswerAudit] " + interfering);
            notes.Add(interfering);
        }
        if (BuildControlLoop.FailedRunMutations(ctx).Count > 0)
            notes.Add("**An earlier change did not hold** — check the newest features in the tree before relying on them.");
        // Asked and never carried out.
        findings.AddRange(BuildControlLoop.OutstandingCollateral(ctx));
        // Changes that only partly landed.
        findings.AddRange(BuildControlLoop.PartlyLandedChanges(ctx));
        // Built to a different dimension than the user named.
        if (BuildControlLoop.Substitutions(ctx) is { Count: > 0 } substitutions)
            notes.Add("**Built differently than asked** — " + string.Join(" ", substitutions));
        // Findings the turn ended on.
        foreach (var unfinished in ctx.Ledger.FindingsTheTurnEndedOn)
        {
            Logger.Warn("[AnswerAudit] " + unfinished.Transcript);
            findings.Add(unfinished);
        }
        // Unmeasured-figure notes come after the host's own findings, so a missing measurement
        // never reads ahead of a contradiction or a rollback.
        notes.AddRange(audit.Notes);
        // An acceptance that could not be verified is stated as such, not as a contradiction of the work.
        notes.AddRange(UnverifiedCriteriaNotes(evidence));

        // The returned notes list is exactly what was appended, and it is in the same order, so
        // callers can show or log the additions without diffing the text.
        var correctedText = HostCorrections.AppendTo(original, notes);
        return new CorrectedAnswer(correctedText, notes, findings);
    }

    private static string Render(MeasurementFinding finding) {
        if (finding.Verdict != ClaimVerdict.Contradicted)
            return string.Empty;
        Logger.Warn("[AnswerAudit] " + finding.Detail);
        return CorrectionTag + finding.Statement;
    }

    /// <summary>
    /// A finding when the verification phase changed the document after the model's summary.
    /// </summary>
    /// <remarks>
    /// Names are preferred when the run created any; otherwise the set of tools that changed the
    /// document is cited. Returns nothing when the verification phase changed nothing.
    /// </remarks>
    private static HostFinding VerificationChangedTheModelAfterTheSummary(LoopExecutionContext ctx) {
        if (ctx.Phase != AgentPhase.Verification)
            return null;
        // Names are de-duplicated case-insensitively, so a feature committed twice under "Boss1"
        // and "BOSS1" is cited once.
        var created = ctx.Ledger.CommittedFeaturesThisRun
            .Select(feature => feature.Name)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        var changedTools = ctx.Ledger.ModelChanges.ToolsThatChangedDocuments();
        if (created.Count == 0 && changedTools.Count == 0)
            return null;
        return new HostFinding(HostFindingKinds.ChangedAfterTheAnswer) {
            Names = created,
            Activities = created.Count > 0 ? [] : HostFinding.ActivitiesOf(changedTools),
        };
    }

    /// <summary>
    /// A macro can change the document without registering as a model change, so either signal
    /// counts as work done.
    /// </summary>
    private static bool ChangedTheModel(BuildEvidenceFacts evidence) =>
        evidence.ModelChanged || evidence.MacroMutatedThisRun;

    /// <summary>
    /// Notes for figures the answer gives that no measurement of this turn settled.
    /// </summary>
    private static IEnumerable<string> UnmeasuredClaimNotes(HostMeasurements measured, AnswerClaims claims) {
        // Each note fires only when the measurement is absent and the answer states that kind of
        // figure; a measured value is left to the reconciler instead.
        if (measured.MassKg == null && claims.Masses.Count > 0)
            yield return "**Not measured** — the mass above was not measured from this model's geometry.";
        if (measured.EnvelopeMm == null && (claims.EnvelopeTriplesMm.Count > 0 || claims.AxisLengthsMm.Count > 0))
            yield return "**Not measured** — the overall size above was not measured from this model's geometry.";
        if (measured.SolidBodyCount == null
            && claims.CountsOf(ClaimTopic.SolidBody).Count > 0)
            yield return "**Not measured** — the body count above was not measured from this model.";
        // A part count names a component tree.
        if (measured.ComponentCount == null && measured.UniquePartCount == null
            && claims.CountsOf(ClaimTopic.UniquePart, ClaimTopic.ComponentInstance, ClaimTopic.Part).Count > 0)
            yield return "**Not measured** — the part count above was not measured from this assembly.";
        if (measured.DistancesMm.Count == 0 && claims.ClearancesMm.Count > 0)
            yield return "**Not measured** — no distance was measured between two entities on this turn, so the " +
                         "clearance above does not come from this model's geometry. The situation digest carries the " +
                         "overall envelope, mass, volume, material and body count — never the gap between two things. " +
                         "Call measure_distance on the pair to settle it.";
        if (measured.MaterialName == null && claims.QuotesMoney)
            yield return "**Not measured** — the price above rests on a material that was not read from this document.";
    }

    /// <summary>
    /// Each criterion of the concept acceptance that failed, was contradicted or could not be checked,
    /// as a note — the build itself is never withdrawn.
    /// </summary>
    private static IEnumerable<string> UnverifiedCriteriaNotes(RunFacts facts) {
        var acceptance = facts.ConceptAcceptance;
        // Without a concept acceptance there is nothing to report, and no notes are produced.
        if (acceptance == null) yield break;
        foreach (var missing in acceptance.ReaderFailures.Concat(acceptance.ReaderContradictions))
            yield return UnmetTag + missing;
        // At most one not-checked note is produced, after all failures and contradictions.
        if (acceptance.ReaderUnchecked is { } unchecked_)
            yield return NotCheckedTag + unchecked_;
    }
}
