using Vellafen.FeatureEngine.Base;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// The rebuild a sheet takes after something has changed it, recorded rather
/// than escaped.
///
/// One rule: try the rebuild, and when the sheet refuses, say that it refused
/// and what the refusal left — never an empty <c>catch {}</c>.
/// </summary>
internal static class DrawingRebuild
{
    /// <summary>
    /// Takes the rebuild a recorded edit owes, recording a refusal instead of
    /// losing it.
    ///
    /// <paramref name="after"/> names the edit the refusal leaves in the sheet
    /// on top, because that is the half of the truth a bare exception message
    /// never carries.
    /// </summary>
    public static void After(IModelDoc2 doc, string after, string consequence, List<string> warnings)
    {
        try
        {
            // Only a lost COM connection escapes; every other failure becomes a warning so that
            // generation can continue.
            doc.EditRebuild3();
        }
        catch (Exception exception) when (!ComConnectionLost.Describes(exception))
        {
            warnings.Add($"the sheet refused to rebuild after {after} ({exception.GetType().Name}: {exception.Message}), so {consequence}");
        }
    }
}
