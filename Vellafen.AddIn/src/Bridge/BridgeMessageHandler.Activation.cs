using SolidWorks.Interop.sldworks;

namespace Vellafen.AddIn.Core.Bridge;

/// <summary>
/// The confirm, activate-by-path and open-by-path steps of <see cref="ActivateExecutionTargetDocument"/>,
/// each over the application and target that call works with.
/// </summary>
public sealed partial class BridgeMessageHandler
{
    /// <summary>What one activation of an execution target works with.</summary>
    private struct ActivationScope
    {
        public SldWorks swApp;
        public MacroExecutionTarget target;
    }

    private static bool TryConfirmActivatedTarget(
        SldWorks swApp, MacroExecutionTarget target, IModelDoc2 document, out TargetDocumentActivationResult result)
    {
        var scope = new ActivationScope { swApp = swApp, target = target };
        return TryAcceptActiveDocument(document, out result, ref scope);
    }

    private static bool TryActivateTargetPath(
        SldWorks swApp, MacroExecutionTarget target, string path, ref IModelDoc2 document,
        out TargetDocumentActivationResult result)
    {
        var scope = new ActivationScope { swApp = swApp, target = target };
        return TryActivateOpenDocument(path, ref document, out result, ref scope);
    }

    private static bool TryOpenTargetPath(
        SldWorks swApp, MacroExecutionTarget target, string path, ref IModelDoc2 document,
        out TargetDocumentActivationResult result)
    {
        var scope = new ActivationScope { swApp = swApp, target = target };
        return TryOpenAndActivateDocument(path, ref document, out result, ref scope);
    }
}
