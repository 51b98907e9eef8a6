using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Context;

/// <summary>Shared preconditions for feature execution tools.</summary>
public static class DocumentContext
{
    /// <summary>
    /// In an assembly a target component must be named.
    /// </summary>
    public static PreconditionResult RequireComponentPathInAssembly(
        IModelDoc2? doc,
        String toolName,
        String? componentPath,
        String routed)
    {
        // Without a document, or outside an assembly, the check always passes.
        if (doc is not null && IsAssembly(doc) && String.IsNullOrWhiteSpace(componentPath))
        {
            return PreconditionResult.Fail(
                FeatureEngineErrors.RequiresComponentPathInAssembly(toolName, routed),
                "Read componentName from get_selection items[0], or call list_components(), then retry with componentPath='<name>'.");
        }

        return PreconditionResult.Ok();
    }

    /// <summary>
    /// Closes a sketch left open in edit mode, and fails only when it stays open.
    /// </summary>
    /// <returns>
    /// Ok when no sketch is open, when the open one was closed, or when the document could not be read.
    /// </returns>
    public static PreconditionResult RequireNoActiveSketch(IModelDoc2? doc, String toolName)
    {
        // A missing document passes, so this precondition never blocks a tool on its own.
        if (doc is null)
            return PreconditionResult.Ok();

        try
        {
            ISketchManager? sketchMgr = doc.SketchManager;
            if (sketchMgr is null || sketchMgr.ActiveSketch is null)
                return PreconditionResult.Ok();

            // InsertSketch(true) toggles the open sketch closed; the call's result is not
            // relied on, the ActiveSketch property is the real check.
            try { sketchMgr.InsertSketch(true); }
            catch (Exception) { /* reported below if the sketch really did not close */ }

            // The sketch is checked again after the close attempt, so a failed close shows up as a
            // Fail.
            if (sketchMgr.ActiveSketch is null)
                return PreconditionResult.Ok();

            return PreconditionResult.Fail(
                "A sketch is open in edit mode and closing it did not take.",
                FeatureEngineErrors.ExitTheActiveSketch(toolName));
        }
        catch
        {
            // The precondition must answer Ok/Fail, never raise.
            return PreconditionResult.Ok();
        }
    }

    /// <summary>
    /// Compares the document type against the SolidWorks enum value, not against the .NET type of
    /// the object.
    /// </summary>
    public static Boolean IsPart(IModelDoc2 doc) => doc.GetType() == (Int32)swDocumentTypes_e.swDocPART;

    public static Boolean IsAssembly(IModelDoc2 doc) => doc.GetType() == (Int32)swDocumentTypes_e.swDocASSEMBLY;
}
