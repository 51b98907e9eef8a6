/*
 * Carries out the three configuration actions, add, activate and delete, on a SolidWorks part or
 * assembly. ExecuteCore sends each spec to one action method. Each method makes one IModelDoc2
 * change call inside a try block and turns a thrown exception into an error result. After the call
 * it reads the document again, through the configuration-name list or the active configuration,
 * and reports what it found as warnings, a SilentFailure or a mutation receipt. Names are matched
 * without regard to case. Where the document already holds the name, the stored spelling is what
 * gets passed to SolidWorks. The public wrappers run the check logic without a live document.
 */
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.Configuration;

public sealed class ManageConfigurationExecutor : FeatureOperatorBase<ManageConfigurationSpec>
{
    /// <summary>
    /// Passed unchanged as the options argument of AddConfiguration3, so every add uses this same
    /// value.
    /// </summary>
    private const int DefaultAddOptions = 0;

    protected override PreconditionResult CheckPreconditions(IModelDoc2 doc, ManageConfigurationSpec spec)
    {
        // A null document skips this test, which is what lets CheckPreconditionsPublic run without
        // SolidWorks. Any non-null document that is neither a part nor an assembly, such as a
        // drawing, is refused with a recovery hint.
        if (doc is not null && !DocumentContext.IsPart(doc) && !DocumentContext.IsAssembly(doc))
        {
            return PreconditionResult.Fail(
                FeatureEngineErrors.RequiresPartOrAssembly("manage_configuration") +
                " Drawings do not have configurations.",
                "Open or activate a Part or Assembly document, then retry.");
        }

        return PreconditionResult.Ok();
    }

    /// <summary>
    /// Because this passes a null document, the type check is skipped, so under the rules as
    /// written the result is Ok for every spec.
    /// </summary>
    public PreconditionResult CheckPreconditionsPublic(ManageConfigurationSpec spec)
        => CheckPreconditions(null!, spec);

    /// <summary>
    /// A null return means the spec passed, and a non-null result is the failure to report. Only a
    /// null, empty or all-whitespace Name fails here.
    /// </summary>
    protected override IOperationResult? ValidateSpec(ManageConfigurationSpec spec)
    {
        // The normalizer already rejects empty names and names with
        // invalid characters when it builds the spec; this guards specs
        // that reach the executor by another route.
        if (string.IsNullOrWhiteSpace(spec.Name))
        {
            return OperationResult.ValidationFailed(
                "manage_configuration requires a non-empty configuration name.");
        }

        return null;
    }

    public IOperationResult? ValidateSpecPublic(ManageConfigurationSpec spec)
        => ValidateSpec(spec);

    protected override IOperationResult ExecuteCore(IModelDoc2 doc, ManageConfigurationSpec spec)
    {
        // An enum value outside the three named actions, for example one cast from an integer,
        // falls to the last arm and becomes an error result instead of an exception.
        return spec.Action switch
        {
            ConfigurationAction.Add => ExecuteAdd(doc, spec),
            ConfigurationAction.Activate => ExecuteActivate(doc, spec),
            ConfigurationAction.Delete => ExecuteDelete(doc, spec),
            _ => OperationResult.Error($"Unsupported configuration action '{spec.Action}'.", 0)
        };
    }

    // ------------------------------------------------------------------
    // ADD
    // ------------------------------------------------------------------

    private static IOperationResult ExecuteAdd(IModelDoc2 doc, ManageConfigurationSpec spec)
    {
        // Pre-check for an existing configuration with the same name so
        // a duplicate gets a clean structured refusal with recovery guidance.
        var existing = TryGetConfigurationNames(doc);
        // The comparison ignores case, so a request for "large" is refused when "Large" exists.
        // This matches how the activate and delete paths find names.
        bool already = existing.Any(n => string.Equals(n, spec.Name, StringComparison.OrdinalIgnoreCase));

        if (already)
        {
            return OperationResult.Error(
                $"A configuration named '{spec.Name}' already exists. " +
                $"To switch to it, call " +
                $"manage_configuration(action=\"activate\", name=\"{spec.Name}\").");
        }

        // The new configuration is expected to become the active one.
        // The active config name is verified after the call and a
        // warning is added if it differs.
        object? configObj = null;
        try
        {
            // A missing comment is sent as an empty string rather than null. The alternate
            // configuration name is always empty.
            configObj = doc.AddConfiguration3(
                spec.Name,
                spec.Comment ?? string.Empty,
                string.Empty,                              // alt config name
                DefaultAddOptions);
        }
        catch (Exception ex)
        {
            return OperationResult.Error(
                $"AddConfiguration3 threw an exception: {ex.Message}");
        }

        // The call did not throw but gave nothing back, so this is reported as a SilentFailure
        // rather than an Error.
        if (configObj is null)
        {
            return OperationResult.SilentFailure(
                $"AddConfiguration3 returned no configuration for '{spec.Name}'. " +
                $"The name may already be in use or invalid. " +
                $"Call list_configurations() to inspect, or use action=\"activate\" if it already exists.");
        }

        var activeAfter = TryGetActiveConfigurationName(doc);
        var warnings = new List<string>();
        // An empty active name means the read-back failed, so no warning is raised then. A
        // different non-empty name adds a warning, but the result still succeeds.
        if (!string.IsNullOrEmpty(activeAfter) &&
            !string.Equals(activeAfter, spec.Name, StringComparison.OrdinalIgnoreCase))
        {
            warnings.Add(
                $"Configuration '{spec.Name}' was created but the active " +
                $"configuration is '{activeAfter}'. Call " +
                $"manage_configuration(action=\"activate\") if you need it active.");
        }

        var commentSuffix = string.IsNullOrEmpty(spec.Comment)
            ? ""
            : $" (comment: \"{spec.Comment}\")";

        // The receipt's third value comes from a fresh name listing: spec.Name if the name is now
        // present, otherwise "absent". It therefore equals the expected spec.Name only when the
        // add is visible in the document. In Details, a failed active-name read falls back to the
        // requested name.
        return new OperationResult
        {
            Success = true,
            FeatureName = string.Empty,
            FeatureCountDelta = 0,
            UserFacingMessage =
                $"Configuration **{spec.Name}** added{commentSuffix} and set as the active configuration.",
            Warnings = warnings,
            MutationReceipt = Operations.Shared.ValueReadbackEvidence.Receipt(
                "manage_configuration",
                "configuration",
                [new Operations.Shared.ValueReadback(
                    spec.Name,
                    "absent",
                    TryGetConfigurationNames(doc).Any(n => string.Equals(n, spec.Name, StringComparison.OrdinalIgnoreCase)) ? spec.Name : "absent",
                    spec.Name,
                    MismatchIsContradiction: true)]),
            Details = new Dictionary<string, object?>
            {
                ["action"] = "add",
                ["configuration"] = spec.Name,
                ["activeConfiguration"] = string.IsNullOrEmpty(activeAfter) ? spec.Name : activeAfter
            }
        };
    }

    // ------------------------------------------------------------------
    // ACTIVATE
    // ------------------------------------------------------------------

    private static IOperationResult ExecuteActivate(IModelDoc2 doc, ManageConfigurationSpec spec)
    {
        bool ok = false;
        try
        {
            // Looks up the stored spelling so ShowConfiguration2 receives the document's exact
            // casing. With Default and Large present, a request for "large" activates "Large".
            // With no match, the request is passed as typed. An exception from either this lookup
            // or the call ends the method with an Error.
            var storedName = TryGetConfigurationNames(doc)
                .FirstOrDefault(n => string.Equals(n, spec.Name, StringComparison.OrdinalIgnoreCase)) ?? spec.Name;
            ok = doc.ShowConfiguration2(storedName);
        }
        catch (Exception ex)
        {
            return OperationResult.Error(
                $"ShowConfiguration2 threw an exception: {ex.Message}");
        }

        if (!ok)
        {
            // Distinguish "does not exist" from "exists but activation was refused",
            // so callers are not directed to recreate configurations that are already there.
            var existingNames = TryGetConfigurationNames(doc);
            // The list is read again only after a false return, to tell a refused activation apart
            // from a missing name.
            bool exists = existingNames.Any(n =>
                string.Equals(n, spec.Name, StringComparison.OrdinalIgnoreCase));

            if (exists)
            {
                // A document-state refusal: do not hand back the list
                // and do not suggest creating it.
                return OperationResult.Error(
                    $"Configuration '{spec.Name}' exists on this document but SolidWorks refused to " +
                    $"activate it (ShowConfiguration2 returned false). That is a document-state " +
                    $"refusal, not a naming problem: close any open sketch or feature edit, make " +
                    $"sure the configuration is not suppressed, then retry. Do NOT add it again — " +
                    $"it is already there.");
            }

            // When the document lists no names, the hint is left out rather than showing an empty
            // list.
            var hint = existingNames.Count > 0
                ? " Available configurations: " + string.Join(", ", existingNames) + "."
                : "";
            return OperationResult.Error(
                $"Configuration '{spec.Name}' does not exist on this document.{hint} " +
                $"Call list_configurations() to confirm the exact name, then retry. " +
                $"To create it instead, use action=\"add\".");
        }

        // Re-read the active configuration. A mismatch is surfaced as a
        // warning rather than failing the operation.
        var activeAfter = TryGetActiveConfigurationName(doc);
        var warnings = new List<string>();
        // As in add, an empty read-back skips the comparison, and a differing name only adds a
        // warning.
        if (!string.IsNullOrEmpty(activeAfter) &&
            !string.Equals(activeAfter, spec.Name, StringComparison.OrdinalIgnoreCase))
        {
            warnings.Add(
                $"ShowConfiguration2 reported success, but the active " +
                $"configuration reads back as '{activeAfter}'.");
        }

        // Unlike add and delete, this receipt passes null as its second value and false for
        // MismatchIsContradiction, which matches the warning-only handling of a mismatch above.
        return new OperationResult
        {
            Success = true,
            MutationReceipt = Operations.Shared.ValueReadbackEvidence.Receipt(
                "manage_configuration",
                "active configuration",
                [new Operations.Shared.ValueReadback(spec.Name, null, activeAfter, spec.Name, MismatchIsContradiction: false)]),
            FeatureName = string.Empty,
            FeatureCountDelta = 0,
            UserFacingMessage = $"Configuration **{spec.Name}** activated.",
            Warnings = warnings,
            Details = new Dictionary<string, object?>
            {
                ["action"] = "activate",
                ["configuration"] = spec.Name,
                ["activeConfiguration"] = string.IsNullOrEmpty(activeAfter) ? spec.Name : activeAfter
            }
        };
    }

    // ------------------------------------------------------------------
    // DELETE
    // ------------------------------------------------------------------

    private static IOperationResult ExecuteDelete(IModelDoc2 doc, ManageConfigurationSpec spec)
    {
        var existingNames = TryGetConfigurationNames(doc);
        // Both reads happen before the delete. The active name read here is also what Details
        // reports afterwards, so it is empty if that read failed.
        var activeName = TryGetActiveConfigurationName(doc);

        // The matched name carries the document's casing, and it is the name passed to
        // DeleteConfiguration2 rather than spec.Name.
        var (matchedName, blockedResult) = EvaluateDeletePreconditions(existingNames, activeName, spec.Name);
        if (blockedResult is not null)
        {
            return blockedResult;
        }

        // EvaluateDeletePreconditions returns a matched name whenever it returns no blocking
        // result; this check exists for compiler null-flow analysis.
        if (matchedName is null)
        {
            return OperationResult.Error("EvaluateDeletePreconditions named neither a configuration to delete nor a reason it could not be deleted, so nothing here knows what was asked for.");
        }

        bool deleted;
        try
        {
            deleted = doc.DeleteConfiguration2(matchedName);
        }
        catch (Exception ex)
        {
            return OperationResult.Error(
                $"DeleteConfiguration2 threw an exception: {ex.Message}");
        }

        if (!deleted)
        {
            // Reaching this point means the checks in EvaluateDeletePreconditions passed, which is
            // why the message rules out the only-configuration and active-configuration causes.
            return OperationResult.SilentFailure(
                $"DeleteConfiguration2 returned false for '{matchedName}'. " +
                $"It is not the active configuration and is not the only " +
                $"remaining one, so this is most likely because another " +
                $"configuration derives from it, a design table references it, " +
                $"or a drawing view/sheet depends on it. " +
                $"Inspect the document (list_configurations, or the " +
                $"ConfigurationManager tree) before retrying.");
        }

        // A true return is not relied on alone. The delete counts as done only if a fresh listing
        // holds no case-insensitive match.
        var stillExists = TryGetConfigurationNames(doc)
            .Any(n => string.Equals(n, matchedName, StringComparison.OrdinalIgnoreCase));

        if (stillExists)
        {
            return OperationResult.SilentFailure(
                $"DeleteConfiguration2 reported success for '{matchedName}', " +
                $"but it still appears in the document's configuration list. " +
                $"Treat the delete as unverified and re-check with list_configurations().");
        }

        return new OperationResult
        {
            Success = true,
            FeatureName = string.Empty,
            FeatureCountDelta = 0,
            UserFacingMessage =
                $"Configuration **{matchedName}** deleted.",
            MutationReceipt = Operations.Shared.ValueReadbackEvidence.Receipt(
                "manage_configuration",
                "configuration",
                [new Operations.Shared.ValueReadback(matchedName, matchedName, "absent", "absent", MismatchIsContradiction: true)]),
            Details = new Dictionary<string, object?>
            {
                ["action"] = "delete",
                ["configuration"] = matchedName,
                ["activeConfiguration"] = activeName
            }
        };
    }

    /// <summary>
    /// Evaluates the deletion preconditions for a configuration based on
    /// the current document state. Returns a blocking result when the
    /// deletion cannot be performed, and the matched configuration name
    /// otherwise.
    /// </summary>
    private static (string? MatchedConfigurationName, IOperationResult? BlockingResult) EvaluateDeletePreconditions(
        IReadOnlyList<string> existingConfigurations,
        string activeConfiguration,
        string requestedName)
    {
        // FirstOrDefault keeps the first case-insensitive match, so the document's own spelling is
        // returned for use in the delete call.
        var matchedName = existingConfigurations
            .FirstOrDefault(n => string.Equals(n, requestedName, StringComparison.OrdinalIgnoreCase));

        if (matchedName is null)
        {
            var hint = existingConfigurations.Count > 0
                ? " Available configurations: " + string.Join(", ", existingConfigurations) + "."
                : "";
            return (null, OperationResult.PreconditionFailed(
                $"Configuration '{requestedName}' was not found." + hint,
                resolution: "Call list_configurations() to confirm the exact name, then retry."));
        }

        // The found check runs first, so a missing name on a one-configuration document reports
        // "not found". With only "Default" present, a request for "default" is matched and then
        // blocked here.
        if (existingConfigurations.Count <= 1)
        {
            return (null, OperationResult.PreconditionFailed(
                $"Cannot delete '{matchedName}' — it is the document's only " +
                $"remaining configuration. Every SolidWorks document must " +
                $"retain at least one configuration.",
                resolution: "Add another configuration first, e.g. " +
                              "manage_configuration(action=\"add\", name=\"...\"), " +
                              "then retry delete."));
        }

        // An empty active name, which means the read failed, skips this check and lets the delete
        // go on to SolidWorks. Example: with Default and Large present and Default active, a
        // request for "LARGE" passes all three checks and returns ("Large", null).
        if (!string.IsNullOrEmpty(activeConfiguration) &&
            string.Equals(activeConfiguration, matchedName, StringComparison.OrdinalIgnoreCase))
        {
            return (null, OperationResult.PreconditionFailed(
                $"Cannot delete '{matchedName}' — it is the active " +
                $"configuration. SolidWorks requires a different " +
                $"configuration to be active before this one can be deleted.",
                resolution: "Activate another configuration first, e.g. " +
                              "manage_configuration(action=\"activate\", name=\"<other configuration>\"), " +
                              "then retry manage_configuration(action=\"delete\", name=\"" + matchedName + "\")."));
        }

        return (matchedName, null);
    }

    /// <summary>
    /// Public wrapper for testing the deletion precondition logic without
    /// a live SolidWorks document.
    /// </summary>
    public static (string? MatchedConfigurationName, IOperationResult? BlockingResult) EvaluateDeletePreconditionsPublic(
        IReadOnlyList<string> existingConfigurations,
        string activeConfiguration,
        string requestedName)
        => EvaluateDeletePreconditions(existingConfigurations, activeConfiguration, requestedName);

    // ------------------------------------------------------------------
    // SolidWorks helpers — defensive against COM exceptions
    // ------------------------------------------------------------------

    /// <summary>
    /// Reads the active configuration name from the document via the
    /// SolidWorks COM API. Returns an empty string on any failure.
    /// </summary>
    private static string TryGetActiveConfigurationName(IModelDoc2 doc)
    {
        // A null manager, a null active configuration or any exception all give an empty string.
        // Callers treat empty as unknown and skip name comparisons on it.
        try
        {
            var manager = doc.ConfigurationManager;
            var active = manager?.ActiveConfiguration;
            return active?.Name ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Enumerates configuration names via <c>ConfigurationNameReader.Read</c>.
    /// </summary>
    private static IReadOnlyList<string> TryGetConfigurationNames(IModelDoc2 doc)
        => Operations.Shared.ConfigurationNameReader.Read(doc);
}
