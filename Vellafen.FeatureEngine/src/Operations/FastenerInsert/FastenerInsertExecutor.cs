using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.FastenerInsert.Sources;
using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.Shared;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.FastenerInsert;

/// <summary>
/// Fills one hole: sizes a screw to the hole, sources it (company → toolbox → parametric), inserts it at the
/// hole mouth, and auto-mates it (concentric shank↔bore + coincident head↔hole-mouth) through the
/// shared assembly-mate pipeline and the confidence-banded face resolver. A concentric mate that cannot be
/// applied rolls the insert back; a coincident seat that cannot be resolved confidently is NOT applied — the
/// screw stays concentric-mated and a warning names exactly what to do. Returns Dispatch's canonical result
/// shape; validation and rollback are owned by the shared pipeline.
///
/// Add-only: the only effects are inserting the screw and (optionally) its two mates — nothing existing is
/// modified or removed. The insert records an inverse restore point.
/// </summary>
public sealed class FastenerInsertExecutor : FeatureOperatorBase<FastenerInsertSpec>
{
    /// <summary>
    /// Passed as AddComponent5's configuration option, which selects the screw file's current
    /// configuration rather than a named one, so the config-name argument after it stays empty.
    /// </summary>
    private const int ConfigOptionCurrentSelected = 0;

    /// <summary>
    /// Generated parametric screws go into this subfolder beside the assembly file, which is why
    /// the assembly must be saved before a source runs.
    /// </summary>
    internal const string GeneratedFastenerFolder = "Vellafen Fasteners";

    /// <summary>
    /// An inserted screw is reported as added material, so the shared pipeline validates it as an
    /// additive change.
    /// </summary>
    protected override GeometricEffect ExpectedEffect => GeometricEffect.AddsMaterial;

    protected override PreconditionResult CheckPreconditions(IModelDoc2 doc, FastenerInsertSpec spec)
    {
        if (doc is null)
            return PreconditionResult.Fail("No SolidWorks document is currently open.", "");
        if (!DocumentContext.IsAssembly(doc))
            return PreconditionResult.Fail(FeatureEngineErrors.RequiresAssembly("insert_fastener"),
                "Open or activate an Assembly (.sldasm), then retry.");
        return PreconditionResult.Ok();
    }

    protected override IOperationResult? ValidateSpec(FastenerInsertSpec spec)
    {
        if (string.IsNullOrWhiteSpace(spec.HoleComponent))
            return OperationResult.ValidationFailed(FeatureEngineErrors.MustBeNonEmpty("holeComponent"));
        if (spec.HoleDiameterMm <= 0)
            return OperationResult.ValidationFailed("holeDiameterMm must be > 0.");
        return null;
    }

    protected override IOperationResult ExecuteCore(IModelDoc2 doc, FastenerInsertSpec spec)
    {
        var asm = (IAssemblyDoc)doc;
        var swApp = SwApplicationContext.Current;

        // The assembly must be backed by a saved file. Any note about a save made here is
        // surfaced on every success outcome.
        DocumentBacking backing = DocumentFileBacking.Ensure(doc, null, "insert_fastener", ProtectedPathStance.FailClosed);
        // This check runs before any source is asked for a screw: with no directory, the output
        // folder below would be relative, and a parametric screw would have nowhere known to be
        // written.
        if (!backing.Ok)
            return OperationResult.PreconditionFailed(backing.Failure, backing.Resolution ?? string.Empty);

        // Title captured before any doc activation changes focus; used to reactivate the assembly so
        // AddComponent5 inserts into it rather than into whatever part an opened screw stole focus to.
        string? assemblyTitle = TryGetTitle(doc);
        // With no directory this falls back to a bare relative folder name; the backing check
        // above is what keeps that path from being reached on success.
        string outputFolder = Path.Combine(DocumentFileBacking.DirectoryOf(doc) ?? string.Empty,
            GeneratedFastenerFolder);

        var context = new FastenerSourceContext(swApp, doc, spec.HoleDiameterMm, spec.HoleDepthMm,
            spec.CompanyPartPath, outputFolder);
        IFastenerSource[] chain = [new CompanyPartSource(), new ToolboxSource(), new ParametricScrewSource()];
        // Null means no source is pinned and the whole chain is tried in order.
        FastenerSourceKind? pinned = FastenerInsertInputNormalizer.ParseSource(spec.Source);

        // Declined carries one reason per source that refused, so with a pinned source or an empty
        // chain the failure message still says why.
        FastenerSourceSelection selection = FastenerSourceSelector.Provide(chain, context, pinned);
        FastenerProvision? provision = selection.Provision;
        if (provision is null)
        {
            return OperationResult.PreconditionFailed(
                $"insert_fastener: no fastener source could supply a screw for the Ø{spec.HoleDiameterMm:F1} mm " +
                $"hole. {string.Join("; ", selection.Declined)}.",
                "Fix the blocker reported above, or pass companyPartPath (a screw .sldprt or a folder of " +
                "screws) to source the screw from a file instead.");
        }

        string screwFile = provision.ScrewFilePath;
        // A source can report a path it never wrote, so the file is checked here before any change
        // reaches the assembly, and nothing needs rolling back.
        if (!File.Exists(screwFile))
        {
            return OperationResult.Error(
                $"insert_fastener: the {provision.Source} source reported '{screwFile}' but the file is missing.",
                durationMs: 0);
        }

        // The screw is opened before reactivating, because opening it can move focus to the screw
        // part; reversing these two would insert into the wrong document.
        LoadScrewIntoSession(swApp, screwFile);
        ReactivateAssembly(swApp, assemblyTitle);

        // --- Insert ------------------------------------------------------------------------
        IComponent2? inserted;
        try
        {
            // Coordinates come in millimetres and the API takes metres, so 12.5 mm becomes 0.0125.
            inserted = asm.AddComponent5(
                screwFile,
                ConfigOptionCurrentSelected,
                string.Empty, false, string.Empty,
                UnitConvert.MmToMeters(spec.XMm),
                UnitConvert.MmToMeters(spec.YMm),
                UnitConvert.MmToMeters(spec.ZMm));
        }
        catch (Exception ex)
        {
            return OperationResult.Error($"insert_fastener: AddComponent5 threw inserting the screw: {ex.Message}", durationMs: 0);
        }

        if (inserted is null)
        {
            return OperationResult.SilentFailure(
                $"insert_fastener: AddComponent5 returned null for '{Path.GetFileName(screwFile)}'. " +
                "The screw file may be locked or incompatible with this assembly.", durationMs: 0);
        }

        // The name is read once and captured by the restore lambda, so rollback deletes exactly
        // this instance even if a later step fails.
        string screwName = SafeName(inserted);

        // From here on the screw is inserted, so the restore point is captured once (never on the
        // precondition failures above, where nothing was changed). Any later step failing rolls it back
        // and deletes the screw.
        RegisterRestorePoint(
            $"delete the screw '{screwName}' this insert added",
            () => new ComponentDelete.ComponentDeleteExecutor()
                .Execute(doc, new ComponentDelete.ComponentDeleteSpec { ComponentPath = screwName }).Success);

        // What happened on disk before this operator spoke — stamped onto every outcome below.
        // Null when it was already saved.
        var backingNotes = new List<string>();
        if (backing.NewlySavedNote is { } savedNote)
            backingNotes.Add(savedNote);

        // Force the insert to commit and resolve its face world-poses before anything else: the mate
        // resolution below reads the screw's faces, and a mate added against an unrebuilt screw would
        // compute its transform from stale geometry.
        if (!TryRebuild(doc, out string? preRebuildError))
            backingNotes.Add($"Rebuild after inserting the screw failed ({preRebuildError}); its faces may not resolve for mating.");

        // --- Auto-mate: concentric (shank ↔ bore) then coincident (head ↔ mouth) -----------
        int mated = 0;
        if (spec.AddMates)
        {
            (IComponent2? holeComp, IOperationResult? holeError) =
                AssemblyComponentResolver.ResolveComponent(doc, spec.HoleComponent);
            // This is the first failure that follows the insert, so returning here relies on the
            // restore point registered above to remove the screw.
            if (holeError is not null || holeComp is null)
            {
                // The screw was already inserted at a guessed position; without a hole component to mate
                // against it would be left unlocated, so the insert is rolled back.
                return OperationResult.PreconditionFailed(
                    $"insert_fastener sourced the screw but could not resolve hole component " +
                    $"'{spec.HoleComponent}' to mate against, so the screw would be left unlocated. " +
                    "The insert is rolled back.",
                    "Pass the exact holeComponent instance name (from find_holes / list_components), " +
                    "or set addMates=false to place the screw without mating.");
            }

            ConcentricOutcome concentric = TryConcentric(doc, inserted, holeComp, spec);
            if (!concentric.Applied)
            {
                // Without the concentric lock the screw would float, so the insert is rolled back.
                return OperationResult.PreconditionFailed(concentric.Message, concentric.Resolution);
            }

            // Coincident only runs after a successful rebuild, so mated is 2 only when both mates
            // are really in the MateGroup.
            mated++;
            if (TryRebuild(doc, out string? mateRebuildError))
            {
                mated += TryCoincident(doc, inserted, holeComp, backingNotes);
            }
            else
            {
                // The concentric mate computes its transform from face world-poses; seating against
                // those poses before a successful rebuild would be unsound placement, so the coincident
                // step is skipped rather than faked. The concentric mate stands on its own.
                backingNotes.Add($"Rebuild after the concentric mate failed ({mateRebuildError}), so the screw's transform is " +
                    "still pre-mate. The coincident seat was skipped rather than resolved against " +
                    "stale geometry — the screw is concentric-mated only.");
            }
        }

        // --- Outcome -----------------------------------------------------------------------
        string matePhrase = !spec.AddMates ? " (mates skipped)" : mated == 2 ? " and fully mated (concentric + coincident)"
            : mated == 1 ? " and partially mated (1 of 2)" : " but could not be auto-mated";
        // FeatureCountDelta below is 1 + mated, so a fully mated screw reports 3 and an unmated
        // insert reports 1.
        string message = $"{provision.Source} screw **{screwName}** ({provision.Size.Label}) inserted for the " +
            $"Ø{spec.HoleDiameterMm:F1} mm hole in '{spec.HoleComponent}'{matePhrase}. {provision.Note}";

        // 1 screw + one feature per mate that actually applied this call.
        return new OperationResult
        {
            Success = true,
            FeatureName = screwName,
            FeatureCountDelta = 1 + mated,
            UserFacingMessage = message,
            Warnings = backingNotes
        }
        .WithDetail("fastenerSource", provision.Source.ToString())
        .WithDetail("screwSize", provision.Size.Label)
        .WithDetail("matesApplied", mated);
    }

    /// <summary>
    /// The concentric mate's verdict. Carries the caller-ready message rather than a bool because every
    /// refusal has a specific cause and a specific fix, and the screw has already been inserted.
    /// </summary>
    private readonly record struct ConcentricOutcome(bool Applied, string? Message, string? Resolution);

    /// <summary>
    /// Concentric shank↔bore mate. Goes through the shared mate pipeline; the bore is confidence-banded
    /// (ambiguity-dominant), but when the caller supplies an exact face PID it is used directly.
    /// </summary>
    private static ConcentricOutcome TryConcentric(IModelDoc2 doc, IComponent2 screw, IComponent2 holeComp,
        FastenerInsertSpec spec)
    {
        string? screwPid, borePid, reason;
        if (!string.IsNullOrWhiteSpace(spec.HoleFacePid))
        {
            IReadOnlyList<MateFaceCandidate> screwCandidates =
                AssemblyMateFaceWalker.EnumerateCandidates(doc, screw,
                    new MateFaceRole(FaceKind.Cylindrical, "shaft"));
            // Half the measured diameter is the target radius, so a 5.0 mm bore picks the screw
            // cylinder nearest 2.5 mm; that can be the head rather than the shank when the shank
            // is much smaller than the bore.
            screwPid = BestCylinderByRadius(screwCandidates, spec.HoleDiameterMm / 2d);
            borePid = spec.HoleFacePid;
            reason = "concentric to the supplied bore PID";
        }
        else
        {
            AssemblyMateFaceWalker.DescriptorResolution res = AssemblyMateFaceWalker.ResolvePair(
                doc, MateKind.Concentric,
                screw, new MateFaceRole(FaceKind.Cylindrical, "shaft"),
                holeComp, new MateFaceRole(FaceKind.Cylindrical, "bore"));
            // A resolution that was never made falls through to the empty-PID check below; only a
            // resolved but low-confidence or ambiguous pair is refused here with alternatives
            // listed.
            if (res.Resolved && !MateEntityResolver.CanAutoApply(res.Confidence, res.Ambiguous))
            {
                return new ConcentricOutcome(false,
                    $"insert_fastener could not locate the bore for the concentric mate in " +
                    $"'{spec.HoleComponent}' with enough confidence ({res.Confidence:P0}). {res.Reason} " +
                    "No mate was applied and the inserted screw is rolled back." +
                    MateEntityResolver.DescribeAlternatives(res.Alternatives),
                    "Pass holeFacePid (the exact bore-face PID from find_holes) so the screw mates to the " +
                    "intended hole.");
            }

            screwPid = res.Pid1;
            borePid = res.Pid2;
            reason = res.Reason;
        }

        if (string.IsNullOrEmpty(screwPid) || string.IsNullOrEmpty(borePid))
        {
            return new ConcentricOutcome(false,
                $"insert_fastener could not resolve the concentric shank↔bore faces in '{spec.HoleComponent}': " +
                $"{reason}. The inserted screw is rolled back.",
                "Pass holeFacePid (the exact bore-face PID from find_holes), or verify the hole component " +
                "name and diameter.");
        }

        // Names are captured before the call so that MateGroupGrew can tell a newly created mate
        // apart from ones that already existed.
        HashSet<string> before = MateNames(doc);
        MateApplyOutcome outcome = AssemblyMateApplier.ApplyByPids(doc, screwPid, borePid,
            PairMateRequest.Geometric(MateTypeVocabulary.For(MateKind.Concentric).SwType));

        if (!outcome.Success)
        {
            return new ConcentricOutcome(false,
                $"insert_fastener: the concentric shank↔bore mate failed: {outcome.Message} The inserted " +
                "screw is rolled back.",
                "Verify the hole and screw diameters are compatible, or pass holeFacePid for an exact bore target.");
        }

        // Absence, not a thrown exception: AddMate5 can report success while nothing was created.
        if (!MateGroupGrew(doc, before))
        {
            return new ConcentricOutcome(false,
                $"insert_fastener: AddMate5 reported success for the concentric shank↔bore mate but no new " +
                "mate appeared in the MateGroup, so the screw is not constrained to the bore. The inserted " +
                "screw is rolled back.",
                "Run validate_mates to see whether an identical mate already exists or the solver rejected " +
                "this one, then add the concentric mate explicitly with add_mate + entity PIDs.");
        }

        return new ConcentricOutcome(true, null, null);
    }

    /// <summary>
    /// Coincident head-underside ↔ hole-mouth seat on top of the concentric lock. The seat geometry is weaker than the
    /// axis, so its confidence bar is stricter (ambiguity-dominant) — a misdirected seat would drive the
    /// screw along its own axis, which keeps it concentric and undetectable. Failure here keeps the successful
    /// concentric lock and surfaces a precise warning for manual coincident seating.
    /// </summary>
    private static int TryCoincident(IModelDoc2 doc, IComponent2 screw, IComponent2 holeComp, List<string> warnings)
    {
        AssemblyMateFaceWalker.DescriptorResolution res = AssemblyMateFaceWalker.ResolvePair(
            doc, MateKind.Coincident,
            screw, new MateFaceRole(FaceKind.Planar, "head underside"),
            holeComp, new MateFaceRole(FaceKind.Planar, "hole mouth"));

        if (string.IsNullOrEmpty(res.Pid1) || string.IsNullOrEmpty(res.Pid2))
        {
            warnings.Add($"Coincident seat mate not applied (screw is concentric but not seated): {res.Reason}");
            return 0;
        }

        // An empty PID is checked first so its reason is reported as-is, and the confidence bar is
        // applied only to pairs that actually resolved.
        if (!MateEntityResolver.CanAutoApply(res.Confidence, res.Ambiguous))
        {
            warnings.Add($"Coincident seat mate skipped (seat confidence {res.Confidence:P0}): the screw is " +
                $"concentric-mated (located on the hole axis) but not seated to a depth. {res.Reason} " +
                "Add the seat explicitly with add_mate + entity PIDs if a flush seat is required." +
                MateEntityResolver.DescribeAlternatives(res.Alternatives));
            return 0;
        }

        HashSet<string> before = MateNames(doc);
        MateApplyOutcome outcome = AssemblyMateApplier.ApplyByPids(doc, res.Pid1!, res.Pid2!,
            PairMateRequest.Geometric(MateTypeVocabulary.For(MateKind.Coincident).SwType));

        if (!outcome.Success)
        {
            warnings.Add($"Coincident seat mate failed (screw is concentric but not seated): {outcome.Message}");
            return 0;
        }

        // Absence, not a thrown exception: AddMate5 can report success while creating no mate, for
        // instance when the two faces already coincide.
        if (!MateGroupGrew(doc, before))
        {
            warnings.Add("AddMate5 reported success for the coincident seat but no new mate appeared in " +
                "the MateGroup, so the screw is concentric-mated only and is NOT seated to a depth. Run " +
                "validate_mates, then add the seat explicitly with add_mate + entity PIDs if a flush " +
                "seat is required.");
            return 0;
        }

        return 1;
    }

    /// <summary>Top-level mate names currently in the assembly's <c>MateGroup</c>, for before/after diffing.</summary>
    private static HashSet<string> MateNames(IModelDoc2 doc) =>
        new(MateTreeWalker.AllMateNames(doc), StringComparer.OrdinalIgnoreCase);

    /// <summary>True when the MateGroup holds at least one mate that did not exist before the call.</summary>
    private static bool MateGroupGrew(IModelDoc2 doc, HashSet<string> before) =>
        MateTreeWalker.AllMateNames(doc).Any(name => !before.Contains(name));

    /// <summary>
    /// Only cylindrical candidates count, and on equal distance the first one listed is kept.
    /// Returns null when no candidate is cylindrical, which the caller reports as unresolved faces.
    /// </summary>
    private static string? BestCylinderByRadius(IReadOnlyList<MateFaceCandidate> candidates, double targetRadiusMm)
    {
        MateFaceCandidate? best = null;
        double bestDelta = double.MaxValue;
        foreach (MateFaceCandidate c in candidates)
        {
            if (c.Kind != FaceKind.Cylindrical) continue;
            double delta = Math.Abs(c.RadiusMm - targetRadiusMm);
            if (delta < bestDelta) { bestDelta = delta; best = c; }
        }

        return best?.FaceId;
    }

    /// <summary>
    /// Opens the screw file silently so it is loaded in the session before AddComponent5 inserts it.
    /// Best-effort — a locked or corrupt file simply fails later, at the insert that needs it.
    /// </summary>
    private static void LoadScrewIntoSession(ISldWorks? swApp, string screwFilePath)
    {
        if (swApp is null)
        {
            return;
        }

        try
        {
            int errors = 0;
            int warnings = 0;
            swApp.OpenDoc6(screwFilePath, (int)swDocumentTypes_e.swDocPART,
                (int)swOpenDocOptions_e.swOpenDocOptions_Silent, string.Empty, ref errors, ref warnings);
        }
        catch
        {
            // Insert reports the missing component if the file genuinely cannot load.
        }
    }

    /// <summary>
    /// Best-effort reactivation of the target assembly. Returns no error: if the activation did not
    /// land, the insert that follows reports what actually went wrong.
    /// </summary>
    private static void ReactivateAssembly(ISldWorks? swApp, string? title)
    {
        if (swApp is null || string.IsNullOrWhiteSpace(title))
        {
            return;
        }

        try
        {
            int errors = 0;
            swApp.ActivateDoc3(title, false, (int)swRebuildOnActivation_e.swUserDecision, ref errors);
        }
        catch
        {
            // Insert reports the wrong-document symptom if this did not land.
        }
    }

    private static bool TryRebuild(IModelDoc2 doc, out string? error)
    {
        try
        {
            // Any exception becomes a false return with its message, so callers can downgrade a
            // failed rebuild to a warning instead of aborting.
            doc.EditRebuild3();
            error = null;
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    private static string SafeName(IComponent2 comp)
    {
        // A name is always returned, because the restore point and result message both need one;
        // "screw" is used when the COM read fails or yields null.
        try { return comp.Name2 ?? "screw"; }
        catch { return "screw"; }
    }

    private static string? TryGetTitle(IModelDoc2 doc)
    {
        // Null makes ReactivateAssembly a no-op instead of failing the operation.
        try { return doc.GetTitle(); }
        catch { return null; }
    }
}
