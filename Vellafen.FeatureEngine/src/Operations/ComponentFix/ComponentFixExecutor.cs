/*
 * Fixes or floats one assembly component and confirms the result. ExecuteCore resolves the
 * requested name, clears the selection, selects only that component, and calls FixComponent or
 * UnfixComponent, which act on the current selection. It then reads IsFixed() back from the
 * component itself. Success is reported only when that readback equals the requested state, and
 * the result carries a receipt of the value read.
 */
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Vellafen.FeatureEngine.Operations.Shared;

namespace Vellafen.FeatureEngine.Operations.ComponentFix;

/// <summary>
/// Fixes (<see cref="ComponentFixSpec.Fix"/> <c>= true</c>) or floats (<c>false</c>) an
/// assembly component — the reversible, mate-free "ground this part" operation, matching the
/// UI's right-click Fix/Float command. A fixed component is immovable by mate solving and by
/// a drag, but its mates are left intact and still solve for anything downstream of it.
/// </summary>
public sealed class ComponentFixExecutor : FeatureOperatorBase<ComponentFixSpec>
{
    /// <summary>
    /// Fixing or floating moves no geometry and adds no feature, so no geometric change is
    /// expected.
    /// </summary>
    protected override GeometricEffect ExpectedEffect => GeometricEffect.None;

    protected override PreconditionResult CheckPreconditions(
        IModelDoc2? doc, ComponentFixSpec spec)
    {
        if (doc is null)
        {
            return PreconditionResult.Fail(
                "No SolidWorks document is currently open.",
                "");
        }

        if (!DocumentContext.IsAssembly(doc))
        {
            // The tool name comes from the spec, so the message names whichever of fix_component
            // or float_component was called.
            return PreconditionResult.Fail(
                FeatureEngineErrors.RequiresAssembly(spec.ToolName),
                "Open or activate an Assembly file (.sldasm), then retry.");
        }

        return PreconditionResult.Ok();
    }

    protected override IOperationResult? ValidateSpec(ComponentFixSpec spec)
    {
        if (string.IsNullOrWhiteSpace(spec.ComponentPath))
        {
            return OperationResult.ValidationFailed(
                "'componentPath' must be non-empty. Call list_components() to discover instance names.");
        }

        return null;
    }

    protected override IOperationResult ExecuteCore(IModelDoc2 doc, ComponentFixSpec spec)
    {
        // A resolver failure is returned as-is; a null component without one falls through to the
        // generic failure below.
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

        // Name2 can be null, so the requested path stands in and every message still names the
        // component.
        string actualName = component.Name2 ?? spec.ComponentPath;
        IAssemblyDoc asm = (IAssemblyDoc)doc;

        try
        {
            // Clearing first, with a non-appending Select4 after it, leaves exactly this component
            // selected when the fix or float call runs.
            doc.ClearSelection2(true);
            if (!component.Select4(false, null, false))
            {
                return OperationResult.SilentFailure(
                    $"Could not select component '{actualName}' to {(spec.Fix ? "fix" : "float")} it. " +
                    "It may be suppressed, lightweight, or hidden — resolve/show it and retry.");
            }

            // Neither call returns a status, so only the IsFixed() readback below shows whether it
            // took effect.
            if (spec.Fix)
            {
                asm.FixComponent();
            }
            else
            {
                asm.UnfixComponent();
            }
        }
        catch (Exception ex)
        {
            return OperationResult.Error(
                $"{(spec.Fix ? "FixComponent" : "UnfixComponent")} threw an unexpected COM exception for '{actualName}': {ex.Message}.");
        }
        finally
        {
            // This runs on every exit from the try, including an early return and a throw. Its own
            // errors are swallowed so that cleanup never replaces the result already chosen.
            try { doc.ClearSelection2(true); } catch { /* best-effort */ }
        }

        bool fixedNow;
        try
        {
            fixedNow = component.IsFixed();
        }
        catch (Exception ex)
        {
            return OperationResult.Error(
                $"{spec.ToolName} called successfully but IsFixed() " +
                $"threw while verifying the result for '{actualName}': {ex.Message}.");
        }

        // For example, Fix = true with IsFixed() reading false means the call did nothing, so a
        // silent failure is returned instead of success.
        if (fixedNow != spec.Fix)
        {
            return OperationResult.SilentFailure(
                $"{(spec.Fix ? "FixComponent" : "UnfixComponent")} did not change the state of '{actualName}' " +
                $"(read back IsFixed()={fixedNow}, expected {spec.Fix}). The component may already be in the " +
                "requested state, or be constrained by a mate that prevents floating.");
        }

        string stateWord = spec.Fix ? "fixed (immovable)" : "floated (movable)";
        // The receipt pairs the read-back value (fixedNow) with the expected one (spec.Fix) for
        // this component.
        return new OperationResult
        {
            Success = true,
            FeatureName = actualName,
            FeatureCountDelta = 0,
            UserFacingMessage = $"Component **{actualName}** is now {stateWord}.",
            MutationReceipt = ValueReadbackEvidence.Receipt(
                spec.ToolName, "fixed state", new[]
                {
                    new ValueReadback(actualName, null, fixedNow.ToString(), spec.Fix.ToString(), true),
                }),
        };
    }
}
