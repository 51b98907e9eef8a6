using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.MaterialSet;

/// <summary>
/// Executor for set_material — assigns or changes the material on a Part document.
///
/// WHY THIS IS NEEDED:
/// IPartDoc.SetMaterialPropertyName2() succeeds silently even when the material name is
/// invalid — the model keeps its previous material. This executor therefore verifies
/// every assignment by reading it back.
///
/// DOCUMENT-WIDE SEMANTICS:
/// One material per configuration, applied to EVERY solid body in that configuration.
/// A multi-body part is therefore ALWAYS one material across all bodies, so this tool
/// makes no per-body claim. A part that needs its own material is its own authored part
/// file, set once per part.
///
/// BEFORE vs AFTER STATE CAPTURE:
/// 1. Capture the current material name before applying.
/// 2. Apply the new material.
/// 3. Read back the actual applied name via GetMaterialPropertyName2 and compare.
/// 4. Report success only if the readback name matches the name applied.
/// 5. If the material name is not found in any configured database, return silent_failure.
/// </summary>
public sealed class MaterialSetExecutor : FeatureOperatorBase<MaterialSetSpec>
{
    protected override bool ResultNamesAWalkableFeature => false;

    protected override PreconditionResult CheckPreconditions(IModelDoc2? doc, MaterialSetSpec spec)
    {
        // A null document only comes through the test projection, which checks the spec and
        // nothing about the document.
        if (doc == null)
        {
            return PreconditionResult.Ok();
        }

        var isPart = DocumentContext.IsPart(doc);
        var isAssembly = DocumentContext.IsAssembly(doc);
        if (!isPart && !isAssembly)
        {
            return PreconditionResult.Fail(
                "set_material requires a Part (.sldprt) or Assembly (.sldasm) document. " +
                "Drawing documents are not supported.",
                "Open or activate a Part or Assembly document, then retry set_material.");
        }

        // In an assembly, a component path is required.
        var componentCheck = DocumentContext.RequireComponentPathInAssembly(
            doc, "set_material", spec.ComponentPath, "the material assignment");
        if (!componentCheck.IsMet)
        {
            return componentCheck;
        }

        return PreconditionResult.Ok();
    }

    protected override IOperationResult? ValidateSpec(MaterialSetSpec spec)
    {
        if (string.IsNullOrWhiteSpace(spec.MaterialName))
        {
            return OperationResult.ValidationFailed(
                "materialName is required and must be a non-empty string. " +
                "Example: materialName='6061-T6 (SS)' for Aluminum 6061-T6.");
        }

        return null;
    }

    /// <summary>Public test projection of <see cref="CheckPreconditions"/>.</summary>
    public PreconditionResult CheckPreconditionsPublic(MaterialSetSpec spec)
        => CheckPreconditions(null, spec);

    /// <summary>Public test projection of <see cref="ValidateSpec"/>.</summary>
    public IOperationResult? ValidateSpecPublic(MaterialSetSpec spec)
        => ValidateSpec(spec);

    /// <summary>
    /// Order matters: the previous material is captured and a restore point registered before any
    /// assignment, so the restore points at the true prior state.
    /// </summary>
    protected override IOperationResult ExecuteCore(IModelDoc2 doc, MaterialSetSpec spec)
    {
        // Assembly context: resolve the component's part doc without entering edit-part mode.
        // DocumentContext.RequireComponentPathInAssembly (called in CheckPreconditions) has already
        // confirmed that componentPath is non-blank and the target is an assembly. We reach here
        // knowing componentPath is valid for this assembly.
        var targetDoc = doc;
        string? componentLabel = null;
        if (!string.IsNullOrWhiteSpace(spec.ComponentPath) && DocumentContext.IsAssembly(doc))
        {
            // The component's part document is changed directly, without entering edit-part mode
            // in the assembly.
            var (_, resolvedDoc, resolveError) = AssemblyComponentResolver.Resolve(doc, spec.ComponentPath);
            if (resolveError is not null)
            {
                return resolveError;
            }

            if (resolvedDoc is null)
            {
                return OperationResult.Error(
                    $"set_material: component '{spec.ComponentPath}' resolved but returned no model doc.");
            }

            targetDoc = resolvedDoc;
            componentLabel = $" (component: {spec.ComponentPath})";
        }

        // 1. Capture the current material BEFORE applying, so undo can restore it.
        var partDoc = targetDoc as IPartDoc;
        // A component that resolves to a sub-assembly fails here, because only a part document
        // carries a material.
        if (partDoc is null)
        {
            return OperationResult.Error(
                $"set_material: the resolved document is not a Part. " +
                (string.IsNullOrWhiteSpace(spec.ComponentPath)
                    ? "Ensure the active document is a Part (.sldprt)."
                    : $"Component '{spec.ComponentPath}' may be a sub-assembly. " +
                      "Provide the part component instance name instead."));
        }

        string prevMaterial = string.Empty;
        string prevDatabase = string.Empty;
        var hadPrevMaterial = false;
        try
        {
            prevMaterial = partDoc.GetMaterialPropertyName2(spec.ConfigName, out prevDatabase) ?? string.Empty;
            hadPrevMaterial = true;
        }
        catch
        {
            // Capture is best-effort — the mutation still proceeds, it just leaves no means to
            // undo. A receipt may only point at a capability that genuinely captured the prior state, so no
            // restore is registered here rather than one that would quietly restore the wrong thing.
        }

        if (hadPrevMaterial)
        {
            // Restored under the database it was read from rather than guessed at.
            if (!string.IsNullOrWhiteSpace(prevMaterial))
            {
                // The lambda captures the database the material was read from, so undo reapplies
                // it from the same library. It reports success only when the readback matches.
                RegisterRestorePoint($"material back to '{prevMaterial}'", () =>
                {
                    partDoc.SetMaterialPropertyName2(spec.ConfigName, prevDatabase, prevMaterial);
                    return NameMatches(partDoc.GetMaterialPropertyName2(spec.ConfigName, out _) ?? string.Empty, prevMaterial);
                });
            }
            else
            {
                // An empty previous name is restored by setting an empty name and database, and
                // counts as restored only when the readback is blank.
                RegisterRestorePoint("material back to 'no material assigned'", () =>
                {
                    partDoc.SetMaterialPropertyName2(spec.ConfigName, string.Empty, string.Empty);
                    return string.IsNullOrWhiteSpace(partDoc.GetMaterialPropertyName2(spec.ConfigName, out _) ?? string.Empty);
                });
            }
        }

        // The requested name is reconciled with this machine's library first; an exact catalogue name
        // resolves to itself.
        var library = MaterialLibrary.Names(SwApplicationContext.Current);
        // When the library cannot be listed, the resolution is null and the raw MaterialName is
        // tried as given.
        var resolution = library.Count > 0
            ? MaterialNameResolver.Resolve(spec.RequestedName, spec.MaterialName, library)
            : null;

        var applyName = resolution?.Name ?? spec.MaterialName;
        var appliedName = string.Empty;
        var appliedDatabase = string.Empty;
        var applied = false;

        // Apply: for each candidate database, set and verify. SetMaterialPropertyName2 silently no-ops on unknown
        // names, so verification is what separates "applied" from "ignored". A database a name cannot be found in
        // is not an error in itself — another configured database may still hold it.
        foreach (var database in ApplyDatabaseOrder(spec, applyName))
        {
            try
            {
                partDoc.SetMaterialPropertyName2(spec.ConfigName, database, applyName);
            }
            catch (Exception ex)
            {
                // An exception from the setter ends the whole operation; it is not treated as one
                // more database to skip.
                return OperationResult.Error($"SetMaterialPropertyName2 threw an exception: {ex.Message}");
            }

            try
            {
                appliedName = partDoc.GetMaterialPropertyName2(spec.ConfigName, out appliedDatabase) ?? string.Empty;
            }
            catch
            {
                appliedName = string.Empty;
            }

            applied = NameMatches(appliedName, applyName);
            if (applied)
            {
                break;
            }
        }

        // If no database declared this name, SetMaterialPropertyName2 silently no-oped — report the failure.
        if (!applied)
        {
            // An Exact or Substituted resolution means the name is a real catalogue entry, so the
            // failure is reported as refused rather than not found.
            var inLibrary = resolution?.Kind is MaterialMatchKind.Exact or MaterialMatchKind.Substituted;
            return OperationResult.SilentFailure(
                (inLibrary
                    ? $"Material '{applyName}' could not be applied — the requested material is not in effect. "
                    : $"Material '{applyName}' was not found in the SolidWorks material database — the requested material is not in effect. ") +
                BuildMissGuidance(resolution, spec.RequestedName));
        }

        // 5. Build the user-facing message. The material applies to the whole document (or the named
        //    configuration), so the message names the configuration, not a count of bodies.
        var configNote = string.IsNullOrWhiteSpace(spec.ConfigName)
            ? string.Empty
            : $" (configuration: {spec.ConfigName})";

        var prevMaterialDisplay = string.IsNullOrWhiteSpace(prevMaterial)
            ? "No material assigned"
            : prevMaterial;

        var messageBuilder = $"Material set to **{appliedName}** " +
                            $"(from {appliedDatabase ?? spec.Database}){componentLabel ?? string.Empty}{configNote}. " +
                            $"Previous material: {prevMaterialDisplay}.";

        // 6. Observable postcondition: tag the result with a receipt anchoring what was materialised
        //    and whether the material actually changed.
        var mutationId = Guid.NewGuid().ToString("N");
        var receiptTarget = string.IsNullOrWhiteSpace(spec.ComponentPath) ? (string?)null : spec.ComponentPath;
        // Both values compare trimmed names ignoring case. A blank prevMaterial always counts as
        // changed.
        var materialChanged = !NameMatches(prevMaterial, appliedName);
        var materialMatchesRequest = NameMatches(spec.RequestedName, appliedName);

        var receipt = new MutationReceipt
        {
            MutationId = mutationId,
            ToolName = "set_material",
            ClaimedSuccess = true,
            Intent = MutationIntent.Edit,
            ComponentPath = receiptTarget,
            ExpectedFeatureName = appliedName,
            Verification = new VerificationReceipt
            {
                State = VerificationState.VerificationPending,
                Summary = "Pending host evaluation of the material readback.",
                Evidence = new[]
                {
                    new VerificationEvidence
                    {
                        Kind = VerificationEvidenceKind.Readback,
                        Source = "MaterialSetExecutor.GetMaterialPropertyName2",
                        MutationId = mutationId,
                        Target = receiptTarget,
                        Successful = true,
                        Semantic = true,
                        Changed = materialChanged,
                        MatchesExpected = materialMatchesRequest,
                        ContradictsExpected = !materialMatchesRequest,
                        Before = prevMaterial,
                        After = appliedName,
                        Expected = spec.RequestedName,
                        Summary = !materialMatchesRequest
                            ? $"MATERIAL SUBSTITUTED: '{spec.RequestedName}' was asked for and '{appliedName}' " +
                              $"was applied. Every mass, density and centre-of-gravity reading from here describes '{appliedName}', not what was requested."
                            : materialChanged
                                ? $"Material read back as '{appliedName}' (was '{prevMaterialDisplay}')."
                                : $"Material readback confirms '{appliedName}' already held.",
                    },
                },
            },
        };

        // The resolver's substitution wins; otherwise only a change of aluminium alloy series is
        // disclosed.
        var materialSubstitutionNote = resolution?.Kind == MaterialMatchKind.Substituted
            ? $"Note: '{spec.RequestedName}' is not in the material library — applied the closest " +
              $"entry '{appliedName}'. Confirm the substitution before trusting mass properties."
            : BuildSubstitutionNote(spec.RequestedName, appliedName);

        return new OperationResult
        {
            Success = true,
            UserFacingMessage = messageBuilder +
                (materialSubstitutionNote is null ? string.Empty : $" {materialSubstitutionNote}"),
            FeatureName = appliedName,
            FeatureCountDelta = 0,
            MutationReceipt = receipt,
        };
    }

    /// <summary>
    /// The order in which to try databases when assigning a material.
    /// </summary>
    /// <remarks>
    /// The caller's database comes first, then the database the library says holds the name, then an empty
    /// database name so SOLIDWORKS probes its own defaults, and then every other configured database.
    /// Each database is tried once.
    /// </remarks>
    private static IEnumerable<string> ApplyDatabaseOrder(MaterialSetSpec spec, string nameToApply)
    {
        // Duplicates are dropped ignoring case, so the same database is never set twice. Null
        // candidates are skipped.
        var tried = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var candidate in Candidates(spec, nameToApply))
        {
            if (candidate != null && tried.Add(candidate))
            {
                yield return candidate;
            }
        }
    }

    private static IEnumerable<string> Candidates(MaterialSetSpec spec, string nameToApply)
    {
        if (!string.IsNullOrEmpty(spec.Database))
        {
            yield return spec.Database;
        }

        // This may yield null when no database is known for the name; ApplyDatabaseOrder drops it.
        yield return MaterialLibrary.DatabaseFor(SwApplicationContext.Current, nameToApply);

        // Empty name lets SOLIDWORKS probe its own default list.
        yield return string.Empty;

        // Then every database actually configured — a user whose material lives in a library neither
        // name points at is still reachable.
        foreach (var database in MaterialLibrary.Databases(SwApplicationContext.Current))
        {
            yield return database;
        }
    }

    private static bool NameMatches(string actual, string expected) =>
        !string.IsNullOrWhiteSpace(actual)
        && string.Equals(actual.Trim(), expected.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>Discloses an alloy substitution (e.g. 5052 requested but 6061 applied) on the result.</summary>
    internal static string? BuildSubstitutionNote(string requestedName, string appliedName)
    {
        // A note is produced only when both names parse as aluminium alloys and their series
        // differ. Otherwise the result is null.
        if (!MaterialSetInputNormalizer.TryParseAluminiumAlloy(requestedName, out var requestedSeries, out _)
            || !MaterialSetInputNormalizer.TryParseAluminiumAlloy(appliedName, out var appliedSeries, out _)
            || requestedSeries == appliedSeries)
        {
            return null;
        }

        return $"Note: requested {requestedName.Trim()}, applied {appliedName.Trim()} — different alloy.";
    }

    /// <summary>
    /// Guidance for a name that never landed — and, importantly, never implies the user's files are in a library
    /// that does not exist.
    /// </summary>
    private static string BuildMissGuidance(MaterialResolution? resolution, string requestedName)
    {
        // A real entry that cannot be applied as a part material is its own situation, and gets checked
        // before the spelling suggestions: the name IS a valid catalogue name, so "pick the nearest real
        // entry" would point back at the entry that failed to apply.
        var known = MaterialLibrary.KnownButNotApplicable(SwApplicationContext.Current, requestedName);
        // This check runs before the resolution is used, because a known entry that only carries
        // density would otherwise be sent back as its own suggestion.
        if (known is { } absent)
        {
            var file = System.IO.Path.GetFileName(absent.Database);
            // An empty file name falls back to the generic phrase, so the message never names a
            // blank file.
            return $"'{absent.Name}' is in {(file.Length > 0 ? $"'{file}'" : "a sustainability library")} " +
                $"on this machine, but that entry carries only a density — it has no elastic modulus, so " +
                $"SolidWorks will not apply it as a part material. No arguments make it apply, and no tool " +
                $"can add the missing properties. Pick a material from the library list in your instructions " +
                $"— every name there has been checked as applicable — and say in your answer which you " +
                $"substituted and why.";
        }

        if (resolution?.Kind is MaterialMatchKind.Exact or MaterialMatchKind.Substituted)
        {
            var found = resolution.Name ?? requestedName;
            return
                $"'{found}' IS present in this machine's material library, so the name is not the problem — " +
                "SolidWorks refused to apply it. Retry is unlikely to help with the same arguments. Check that " +
                "the target document/configuration accepts a material (a part, not an assembly or a " +
                "surface-only body), and that no PropertyManager page is open. If it keeps failing, set the " +
                "material once in the SolidWorks UI to confirm the library entry is usable.";
        }

        // Ambiguous and NotFound both carry candidates but get different wording: ambiguous
        // entries are presented as equal choices.
        if (resolution is not null && resolution.Candidates.Count > 0)
        {
            var list = string.Join(", ", resolution.Candidates.Select(c => $"'{c}'"));

            // The nearest entries are named as the whole answer, so the caller retries with one of them
            // instead of searching elsewhere for the library.
            if (resolution.Kind != MaterialMatchKind.Ambiguous)
            {
                return $"Closest entries in this machine's material library: {list}. " +
                    "Those are exact library names and this list is the whole answer — do not go looking for the library " +
                    "elsewhere. No tool can create a material, so retry set_material with the nearest one and say in your " +
                    "answer which you substituted and why.";
            }

            return $"These library entries match equally well: {list}. " +
                "Retry set_material with whichever is intended — they are exact library names.";
        }

        // No library could be enumerated, so no list of alternatives is possible, and the fallback must not
        // invite a search of the disk for library files.
        var unlistedHint = MaterialSetInputNormalizer.BuildUnlistedAlloyHint(requestedName);
        // This fallback is reached when no library or no candidates were available; the alloy hint
        // is used when one exists.
        return unlistedHint.Length > 0
            ? unlistedHint
            : "The material library could not be read to suggest alternatives. Retry with an exact name " +
              "from this machine's SolidWorks material database.";
    }
}
