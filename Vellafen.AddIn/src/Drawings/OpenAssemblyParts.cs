using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Model;
using Vellafen.FeatureEngine.Context;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>The parts of an open assembly whose component files are not found, for the drawing's
/// notice.</summary>
internal static class OpenAssemblyParts
{
    /// <summary>The budget for reading whether the assembly is open; the notice cannot fail the
    /// draft, so the read has a deadline of its own.</summary>
    private static readonly TimeSpan OpenReadBudget = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Never throws for a missing or closed model; every path that cannot be read gives None.
    /// </summary>
    public static MissingParts Missing(
        ISolidWorksThreadDispatcher thread,
        SolidWorks.Interop.sldworks.ISldWorks swApp,
        Func<string, ModelContextSummary> readModel,
        string modelPath)
    {
        // Only an assembly that is open is read.
        if (!string.IsNullOrEmpty(modelPath)
            && DrawingDocumentKind.IsAssembly(modelPath)
            && IsOpen(thread, swApp, modelPath)
            && readModel(modelPath)?.Geometry is { } geometry)
        {
            return Logged(modelPath, geometry, MissingParts.Among(geometry.Components, ReferencedFileProbe.NotFound));
        }

        return MissingParts.None;
    }

    private static MissingParts Logged(string path, ModelGeometryIndex geometry, MissingParts missing)
    {
        // Counts all components, those without geometry and suppressed ones, so the log shows how
        // the missing count relates to the whole.
        Logger.Info(
            $"[Drawings] '{Path.GetFileName(path)}': {missing.Files.Count} component file(s) not found " +
            $"of {geometry.Components.Count(MissingParts.ShowsNoGeometry)} showing no geometry " +
            $"({geometry.Components.Count(component => component.Suppressed)} suppressed) among {geometry.Components.Count}" +
            (missing.Any ? $"; most from {missing.Location}" : ""));
        return missing;
    }

    private static bool IsOpen(ISolidWorksThreadDispatcher thread, SolidWorks.Interop.sldworks.ISldWorks swApp, string path)
    {
        // Both the timeout and the failure callbacks log and return false, so a slow or failed
        // read never fails the draft.
        return DrawingHostCall.RunWithin(
            thread,
            $"reading whether '{Path.GetFileName(path)}' is open",
            OpenReadBudget,
            () => OpenDocument.At(swApp, path) != null,
            why => Unread(path, why),
            why => Unread(path, why));
    }

    /// <summary>A read the host could not serve counts as not open, so no missing parts are said
    /// this turn.</summary>
    private static bool Unread(string path, string why)
    {
        Logger.Warn($"[Drawings] whether '{Path.GetFileName(path)}' is open could not be read ({why}); " +
        "its missing parts are not said this turn.");
        return false;
    }
}
