using System.Collections.Generic;
using Vellafen.Drawings.Contracts.Program;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Copies concrete annotation settings onto a document, so SolidWorks'
/// arrowheads, line weights, notes and dimension types appear as the
/// event described them. It reports how many copied properties SolidWorks
/// verified and how many it refused.
/// </summary>
internal static class CopiedStyleWriter
{
    /// <summary>Prefix of the dimension-type warning.</summary>
    private const string DimensionTypes = "document style, dimension types: ";

    public static string Write(IModelDoc2 doc, DocumentStyle style, List<string> warnings)
    {
        // Document style is replayed first, and its report supplies the counts in the summary.
        var report = DocumentStyleReplayer.Apply(doc, style, warnings);

        // A warning is added only when a hold is reported.
        if (DimensionTypeStyle.Hold(doc, style) is { } hold) warnings.Add(DimensionTypes + hold.Describe());

        // For example, "annotations: document style → 5 of 6 copied properties verified, 1
        // refused". The refused part is left out when the count is zero.
        return "annotations:" + " document style → "
            + $"{report.Verified} of {report.Applied} copied properties verified"
            + (report.Refused > 0 ? $", {report.Refused} refused" : "");
    }
}
