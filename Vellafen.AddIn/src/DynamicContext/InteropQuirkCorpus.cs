using Vellafen.FeatureEngine.Operations.Shared;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// The interop readings whose meaning is known: here, the mate error codes GetErrorCode2 reports, each
/// with its symbolic name. A code the corpus does not know has no entry rather than an invented name.
/// </summary>
internal static class InteropQuirkCorpus
{
    internal sealed record MateErrorCodeEntry(int Code, string SwMateErrorCodeName);

    internal static MateErrorCodeEntry? LookupMateSwMateErrorCode(int errorCode)
    {
        if (errorCode == 0) return null;
        string name = MateHealth.ErrorCodeName(errorCode);
        // ErrorCodeName spells an unknown code by number; that is not a corpus entry.
        return name.StartsWith("errorCode_", System.StringComparison.Ordinal) ? null : new MateErrorCodeEntry(errorCode, name);
    }
}
