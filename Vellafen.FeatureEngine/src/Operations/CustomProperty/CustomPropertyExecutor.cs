using System;
using System.Collections.Generic;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.CustomProperty;

/// <summary>
/// Writes a custom property (design-intent metadata) onto a SolidWorks Part or Assembly.
/// </summary>
public sealed class CustomPropertyExecutor : FeatureOperatorBase<CustomPropertySpec>
{
    /// <summary>
    /// The test seam passes a null document, which is why the document-type check is skipped rather
    /// than failing when doc is null.
    /// </summary>
    protected override PreconditionResult CheckPreconditions(IModelDoc2 doc, CustomPropertySpec spec)
    {
        if (doc is not null)
        {
            // Custom properties are written on Parts and Assemblies only. A drawing's title-block
            // fields are managed by the drawing tools, so any other document type is refused.
            var isPart = DocumentContext.IsPart(doc);
            var isAssembly = DocumentContext.IsAssembly(doc);
            if (!isPart && !isAssembly)
            {
                return PreconditionResult.Fail(
                    FeatureEngineErrors.RequiresPartOrAssembly("set_custom_property") +
                    " Drawing title-block fields are managed by the drawing tools.",
                    "Open or activate a Part or Assembly document, then retry.");
            }
        }
        return PreconditionResult.Ok();
    }

    /// <inheritdoc/>
    protected override IOperationResult? ValidateSpec(CustomPropertySpec spec)
    {
        // Whitespace-only names are refused along with empty ones, since a blank field name cannot
        // be looked up on read-back.
        if (string.IsNullOrWhiteSpace(spec.Name))
        {
            return OperationResult.ValidationFailed(
                "set_custom_property: 'name' is required (the custom-property field name).");
        }
        // Some property names are reserved for the drawing's sheet; refuse writing them here.
        var refusal = DrawingAuthorship.RefusalForWritingProperty(spec.Name);
        // Reserved names are checked by name alone, before any document is touched, so they are
        // refused even on a Part or Assembly.
        if (refusal is not null)
        {
            return OperationResult.ValidationFailed(
                $"set_custom_property: {refusal}.");
        }
        return null;
    }

    // ── Integrated-test seams ─────────────────────────────────────────────

    public PreconditionResult CheckPreconditionsPublic(CustomPropertySpec spec) =>
        CheckPreconditions(null!, spec);

    public IOperationResult? ValidateSpecPublic(CustomPropertySpec spec) => ValidateSpec(spec);

    /// <inheritdoc/>
    /// <remarks>
    /// Metadata change, not a modeling action: <c>set_custom_property</c> must NOT rebuild the
    /// model. A custom property has no geometry to recompute.
    /// </remarks>
    protected override IOperationResult RebuildAndCheckErrors(
        IModelDoc2 doc, IOperationResult current,
        System.Collections.Generic.IReadOnlyList<RebuildDiagnostic> errorBaseline,
        DangledDependentBaseline dependencyBaseline)
        => current; // no rebuild for a metadata write

    // ── Core execution ────────────────────────────────────────────────────

    protected override IOperationResult ExecuteCore(IModelDoc2 doc, CustomPropertySpec spec)
    {
        // Resolve the target configuration. Empty/absent → file-wide Custom tab. A name that
        // does not exist → fail fast and list the real ones (PRECONDITION_FAILED, recoverable).
        string requested = spec.Configuration ?? "";
        // An empty string selects the file-wide Custom tab in the property manager, so a null
        // configuration is folded into the same path.
        bool fileWide = string.IsNullOrEmpty(requested);
        if (!fileWide)
        {
            var (resolved, configRefusal) = ResolveConfigName(doc, requested);
            if (configRefusal is not null)
            {
                return configRefusal;
            }
            // The stored spelling replaces the caller's, so a request for "default" writes to the
            // configuration actually named "Default".
            requested = resolved;
        }

        ICustomPropertyManager cpm;
        try
        {
            var extension = doc.Extension;
            if (extension is null)
            {
                return OperationResult.Error(
                    "set_custom_property: the document extension (IModelDocExtension) is unavailable.");
            }
            // The manager is scoped by the name passed here; a file-wide scope and each
            // configuration keep separate values under the same property name.
            cpm = extension.get_CustomPropertyManager(requested);
        }
        catch (Exception ex)
        {
            return OperationResult.Error(
                "set_custom_property: could not open the custom-property manager: " + ex.Message);
        }
        if (cpm is null)
        {
            return OperationResult.Error(
                "set_custom_property: the custom-property manager is unavailable for this scope.");
        }

        string scopeNote = fileWide ? "file-wide" : "configuration '" + requested + "'";

        // Read the prior value (may be absent). Reading an absent property returns null.
        string? before = TryReadValue(cpm, spec.Name);

        if (spec.Delete)
        {
            return DeleteProperty(cpm, spec, scopeNote, before);
        }

        return AddOrUpdateProperty(cpm, spec, scopeNote, before);
    }

    // ── Helpers ───────────────────────────────────────────────────────────

    private static IOperationResult DeleteProperty(
        ICustomPropertyManager cpm, CustomPropertySpec spec, string scopeNote, string? before)
    {
        // A missing property is reported as success without calling Delete2, so deleting twice
        // stays a no-op.
        if (before is null)
        {
            return new OperationResult
            {
                Success = true,
                FeatureName = spec.Name,
                FeatureCountDelta = 0,
                UserFacingMessage =
                    $"Custom property '{spec.Name}' was not present ({scopeNote}) — nothing to delete.",
            };
        }
        int delResult;
        try
        {
            delResult = cpm.Delete2(spec.Name);
        }
        catch (Exception ex)
        {
            return OperationResult.Error("set_custom_property: Delete2 threw: " + ex.Message);
        }
        switch (delResult)
        {
            case (int)swCustomInfoDeleteResult_e.swCustomInfoDeleteResult_OK:
                return new OperationResult
                {
                    Success = true,
                    FeatureName = spec.Name,
                    FeatureCountDelta = 0,
                    UserFacingMessage = $"Custom property '{spec.Name}' deleted ({scopeNote}). Previous value: '{before}'.",
                };
            // Delete2 can still report NotPresent if the property vanished between the read and
            // the delete; that is treated the same as the early no-op.
            case (int)swCustomInfoDeleteResult_e.swCustomInfoDeleteResult_NotPresent:
                return new OperationResult
                {
                    Success = true,
                    FeatureName = spec.Name,
                    FeatureCountDelta = 0,
                    UserFacingMessage = $"Custom property '{spec.Name}' was not present ({scopeNote}) — nothing to delete.",
                };
            case (int)swCustomInfoDeleteResult_e.swCustomInfoDeleteResult_LinkedProp:
                return OperationResult.Error(
                    $"Custom property '{spec.Name}' is a linked property and cannot be deleted directly ({scopeNote}). " +
                    "Unlink it in File > Properties, then retry.");
            default:
                return OperationResult.Error(
                    $"set_custom_property: Delete2 returned an unexpected result ({delResult}) for '{spec.Name}'.");
        }
    }

    private static IOperationResult AddOrUpdateProperty(
        ICustomPropertyManager cpm, CustomPropertySpec spec, string scopeNote, string? before)
    {
        int typeCode = (int)spec.Type;
        int addResult;
        try
        {
            // 2 = replace existing (count as changed).
            addResult = cpm.Add3(spec.Name, typeCode, spec.Value, (int)swCustomPropertyAddOption_e.swCustomPropertyReplaceValue);
        }
        catch (Exception ex)
        {
            return OperationResult.Error("set_custom_property: Add3 threw: " + ex.Message);
        }

        // If the existing property has a different type, delete it and re-add (DeleteAndAdd).
        if (addResult == (int)swCustomInfoAddResult_e.swCustomInfoAddResult_MismatchAgainstExistingType)
        {
            try
            {
                // 1 = delete existing first.
                addResult = cpm.Add3(spec.Name, typeCode, spec.Value, (int)swCustomPropertyAddOption_e.swCustomPropertyDeleteAndAdd);
            }
            catch (Exception ex)
            {
                return OperationResult.Error("set_custom_property: Add3 (DeleteAndAdd) threw: " + ex.Message);
            }
        }

        // This check follows the retry, so a value that fails to parse as the requested type is
        // reported as a validation error whether or not the first Add3 mismatched.
        if (addResult == (int)swCustomInfoAddResult_e.swCustomInfoAddResult_MismatchAgainstSpecifiedType)
        {
            return OperationResult.ValidationFailed(
                $"set_custom_property: value '{spec.Value}' does not match type '{spec.Type}' for '{spec.Name}'. " +
                "Use type='text' to store it verbatim, or supply a value that matches the type.");
        }

        // If Add3 failed, try Set2 directly.
        if (addResult == (int)swCustomInfoAddResult_e.swCustomInfoAddResult_GenericFail)
        {
            // Set2 keeps the existing type and only changes the value; any nonzero result is
            // treated as failure.
            try
            {
                int setResult = cpm.Set2(spec.Name, spec.Value);
                if (setResult != 0)
                {
                    return OperationResult.Error(
                        $"set_custom_property: could not set '{spec.Name}' (Add3 failed, Set2 result {setResult}).");
                }
            }
            catch (Exception ex)
            {
                return OperationResult.Error("set_custom_property: Add3 failed and the Set2 fallback threw: " + ex.Message);
            }
        }

        // Read back to confirm it persisted.
        string? after = TryReadValue(cpm, spec.Name);
        // Read-back is the only proof of the write: a null here means Get6 found nothing or threw,
        // and is reported as a silent failure rather than an error.
        if (after is null)
        {
            return OperationResult.SilentFailure(
                $"set_custom_property: '{spec.Name}' reported success but is not present on read-back ({scopeNote}). " +
                "The write did not persist.");
        }

        var warnings = new List<string>();
        // Both sides are trimmed and compared ordinally, so only differences inside the text raise
        // the warning; for example a date or linked value may read back resolved, which is not a
        // failure.
        if (!string.Equals(after.Trim(), spec.Value.Trim(), StringComparison.Ordinal))
        {
            warnings.Add(
                $"SolidWorks resolved the stored value to '{after}' (requested '{spec.Value}'). " +
                "This is normal for linked, numeric, or date-typed properties.");
        }
        string verb = before is null ? "added" : "updated";
        string prior = before is null ? "" : " Previous value: '" + before + "'.";
        return new OperationResult
        {
            Success = true,
            FeatureName = spec.Name,
            FeatureCountDelta = 0,
            UserFacingMessage =
                $"Custom property '{spec.Name}' {verb} = '{spec.Value}' (type {spec.Type}, {scopeNote}).{prior}",
            Warnings = warnings,
            MutationReceipt = ValueReadbackEvidence.Receipt(
                "set_custom_property", "value",
                new Shared.ValueReadback(spec.Name, before, after, spec.Value, false)),
        };
    }

    /// <summary>
    /// Reads a custom property value, returning <c>null</c> when it is absent.
    /// Get6 returns 1 (<c>swCustomInfoGetResult_NotPresent</c>) when the property does not exist.
    /// </summary>
    private static string? TryReadValue(ICustomPropertyManager cpm, string name)
    {
        try
        {
            string valOut;
            string resolved;
            bool wasResolved;
            bool linkToProperty;
            // The false argument asks Get6 not to use a cached value, so read-back reflects what
            // was just written.
            int result = cpm.Get6(name, false, out valOut, out resolved, out wasResolved, out linkToProperty);
            if (result == (int)swCustomInfoGetResult_e.swCustomInfoGetResult_NotPresent)
            {
                return null;
            }
            // Prefer the resolved value (param expansion); fall back to the raw value.
            return string.IsNullOrEmpty(resolved) ? valOut : resolved;
        }
        catch
        {
            // Any exception is folded into "absent", which makes a throwing read after a write
            // surface as SILENT_FAILURE.
            return null;
        }
    }

    /// <summary>
    /// Resolves a requested configuration name case-insensitively against the document's
    /// configurations, returning the actual stored name. Returns a fail if it does not exist,
    /// listing the available names.
    /// </summary>
    private static (string resolved, IOperationResult? refusal) ResolveConfigName(IModelDoc2 doc, string requested)
    {
        var configs = ConfigurationNameReader.Read(doc);
        // An empty list means the names could not be read, so the requested name is passed through
        // and the manager decides.
        if (configs.Count == 0)
        {
            // If we cannot enumerate, trust the requested name and let the manager decide.
            return (requested, null);
        }
        foreach (var c in configs)
        {
            // The first case-insensitive match wins; if two configurations differ only by case,
            // the earlier one in the list is used.
            if (string.Equals(c, requested, StringComparison.OrdinalIgnoreCase))
            {
                return (c, null);
            }
        }
        return (requested, OperationResult.PreconditionFailed(
            $"Configuration '{requested}' does not exist in this document. Available: {string.Join(", ", configs)}.",
            "Pass an existing configuration name, or omit 'configuration' to set a file-wide property."));
    }
}
