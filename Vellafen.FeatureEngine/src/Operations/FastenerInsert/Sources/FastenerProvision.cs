using System.Linq;
using System.Text.Json;

namespace Vellafen.FeatureEngine.Operations.FastenerInsert.Sources
{
    // What a source hands the op: the file to insert, sized, and where it came from.
    public sealed record FastenerProvision(
        FastenerSourceKind Source,
        string ScrewFilePath,
        ScrewSize Size,
        double ShankLengthMm,
        string Note);
}
