using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.ComponentDelete;

/// <summary>
/// Deletes an assembly component instance by driving the SolidWorks API directly:
/// <c>Component.Select4</c> then <c>ModelDoc2.Extension.DeleteSelection2</c> — the same two-call
/// sequence the <c>Select_Component</c>/<c>EditDelete</c> macro pair performs, implemented here
/// so the result can be CONFIRMED rather than inferred.
/// </summary>
/// <remarks>
/// <para>
/// The result is not trusted from <c>DeleteSelection2</c>'s return value alone. The component
/// count the assembly reports before and after the delete IS the confirmation: a delete that
/// does not lower it is reported as a silent failure.
/// </para>
/// <para>
/// A component is identified by the display name that <c>AssemblyComponentResolver</c> resolves.
/// A component that belongs to a sub-assembly is refused here, because SolidWorks deletes a
/// component only from the document that owns it.
/// </para>
/// </remarks>
public sealed class ComponentDeleteExecutor : FeatureOperatorBase<ComponentDeleteSpec>
{
    /// <inheritdoc/>
    /// <remarks>Deletes a component; the feature tree does not grow.</remarks>
    protected override GeometricEffect ExpectedEffect => GeometricEffect.None;

    /// <inheritdoc/>
    protected override PreconditionResult CheckPreconditions(
        IModelDoc2? doc, ComponentDeleteSpec spec)
    {
        if (doc is null)
        {
            return PreconditionResult.Fail(
                "No SolidWorks document is currently open.",
                "");
        }

        if (!DocumentContext.IsAssembly(doc))
        {
            return PreconditionResult.Fail(
                FeatureEngineErrors.RequiresAssembly("delete_component"),
                "Open or activate an Assembly file (.sldasm), then retry.");
        }

        return PreconditionResult.Ok();
    }

    /// <inheritdoc/>
    protected override IOperationResult? ValidateSpec(ComponentDeleteSpec spec)
    {
        if (string.IsNullOrWhiteSpace(spec.ComponentPath))
        {
            return OperationResult.ValidationFailed(
                "'componentPath' must be non-empty. Call list_components() to discover instance names.");
        }

        return null;
    }

    /// <inheritdoc/>
    protected override IOperationResult ExecuteCore(IModelDoc2 doc, ComponentDeleteSpec spec)
    {
        var (component, notFound) = AssemblyComponentResolver.ResolveComponent(doc, spec.ComponentPath);
        if (notFound is not null)
        {
            return notFound;
        }

        if (component is null)
        {
            return OperationResult.PreconditionFailed(
                $"Component '{spec.ComponentPath}' could not be resolved.",
                "Call list_components() for the exact instance names, then retry.");
        }

        string actualName = component.Name2 ?? spec.ComponentPath;

        // A component inside a sub-assembly can only be deleted from the document that owns it,
        // so it is refused here with directions to the owning sub-assembly.
        if (AssemblyComponentResolver.OwningSubAssembly(actualName) is { } sub)
        {
            return OperationResult.PreconditionFailed(
                $"'{actualName}' belongs to sub-assembly '{sub}', not to the active assembly. SolidWorks deletes a " +
                "component only from the document that OWNS it, so the active assembly cannot remove this one — this " +
                "is not an in-context reference problem and check_references will not help.",
                $"To remove the whole sub-assembly instance from this assembly, retry with " +
                $"componentPath='{sub}'. To remove only " +
                $"'{AssemblyComponentResolver.LeafInstanceName(actualName)}', open '{sub}' " +
                $"(open_component_part componentPath='{sub}') and delete it there.");
        }

        IAssemblyDoc asm = (IAssemblyDoc)doc;
        // Taken before the selection and delete so the comparison below measures only this delete.
        int? componentsBefore = CountComponents(asm);

        bool deleted;
        try
        {
            // Clearing first keeps DeleteSelection2 from also deleting whatever else was already
            // selected.
            doc.ClearSelection2(true);

            if (!component.Select4(false, null, false))
            {
                return OperationResult.SilentFailure(
                    $"Could not select component '{actualName}' for deletion. " +
                    "It may be suppressed, lightweight, or hidden — resolve/show it and retry.");
            }

            // Option 0 is passed through unchanged; the count comparison below, not this flag,
            // decides success.
            deleted = doc.Extension.DeleteSelection2(0);
        }
        catch (Exception ex)
        {
            return OperationResult.Error(
                $"DeleteSelection2 threw an unexpected COM exception for '{actualName}': {ex.Message}.");
        }

        // The return value alone is not the confirmation; the component count below is.
        if (!deleted)
        {
            return OperationResult.SilentFailure(
                "delete_component: DeleteSelection2 returned false for '" + actualName +
                "'. The component may be referenced by an in-context feature elsewhere, or a PropertyManager page may be open.");
        }

        // Counted with the same call as before so both numbers cover the same levels of the tree.
        int? componentsAfter = CountComponents(asm);

        // ZERO PROOF = SILENT FAILURE, NOT SUCCESS. `CountComponents` returns null when the
        // component list could not be read at all; an unread count must never fall through to
        // the reported-success path.
        if (componentsBefore is null || componentsAfter is null)
        {
            return OperationResult.SilentFailure(
                $"delete_component: DeleteSelection2 reported success for '{actualName}', but the assembly's " +
                $"component list could not be read ({(componentsBefore is null ? "before" : "after")} the delete), " +
                "so nothing here confirms the component is gone. Treat this as UNVERIFIED, not as deleted, and " +
                "check with list_components().");
        }

        // A real delete lowers this count. If it did not drop, the API's `true` is not
        // evidence that the component is actually gone.
        if (componentsAfter >= componentsBefore)
        {
            return OperationResult.SilentFailure(
                $"{"delete_component"} reported success for '{actualName}' but the assembly's component count did not " +
                $"decrease (before={componentsBefore}, after={componentsAfter}). Treat this as NOT deleted " +
                "and verify with list_components().");
        }

        return new OperationResult
        {
            Success = true,
            FeatureName = actualName,
            FeatureCountDelta = 0,
            Warnings =
            [
                $"Any mates that referenced '{actualName}' are now orphaned/removed. Call " +
                "validate_mates to review the assembly's remaining constraint health.",
            ],
            UserFacingMessage = $"Component **{actualName}** has been deleted from the assembly.",
        };
    }

    /// <summary>
    /// Component count across all levels, or <c>null</c> when SolidWorks returns no list or does
    /// not answer at all. Callers MUST treat null as "unread", never as zero — see the zero-proof
    /// guard in <see cref="ExecuteCore"/>.
    /// </summary>
    private static int? CountComponents(IAssemblyDoc asm)
    {
        try
        {
            // GetComponents(false) counts every level, which is why a sub-assembly delete can
            // lower it by more than 1; a non-array answer becomes null, not 0.
            return asm.GetComponents(false) is object[] arr ? arr.Length : null;
        }
        catch
        {
            // Any exception is folded into null so the caller reports the delete as unverified
            // instead of crashing after the delete already ran.
            return null;
        }
    }
}
