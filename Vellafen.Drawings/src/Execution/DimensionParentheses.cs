using SolidWorks.Interop.sldworks;
using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Execution;

// IDisplayDimension.ShowParenthesis: whether the dimension's text is shown inside parentheses.
// Read/write through the shared guarded bridge, so a failing COM call is reported through
// the ComRead result rather than escaping.
internal static class DimensionParentheses
{
    /// <summary>
    /// Member name passed to ComRead.Attempt for both read and write.
    /// </summary>
    public const string Member = "IDisplayDimension.ShowParenthesis";

    public static ComRead<bool> Read(IDisplayDimension display) =>
        ComRead.Attempt(Member, () => display.ShowParenthesis);

    /// <summary>
    /// Defaults to true, so a call without the flag adds parentheses; on success the result carries
    /// true, not the value read back from the dimension.
    /// </summary>
    public static ComRead<bool> Write(IDisplayDimension display, bool inParentheses = true) =>
        ComRead.Attempt(Member, () => { display.ShowParenthesis = inParentheses; return true; });
}
