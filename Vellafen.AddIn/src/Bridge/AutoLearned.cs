using Vellafen.Drawings.Contracts;

namespace Vellafen.AddIn.Core.Bridge;

/// <summary>
/// What ran the moment a build read the standards folder and found it - the
/// standard the reading taught the Reference the same moment, or why it could
/// not - so the person finds the standard in their Standards list without
/// having taught one.
/// </summary>
/// <remarks>
/// <c>Standard</c> is the record the Reference holds now. <c>StoppedBecause</c>
/// carries the code when nothing was learned.
/// </remarks>
internal sealed record AutoLearned(CompanyDrawingStandard Standard, string StoppedBecause = null)
{
    /// <summary>
    /// Both fields are null, which tells this apart from Stopped, where a code says why nothing was
    /// learned.
    /// </summary>
    public static AutoLearned NotRun { get; } = new AutoLearned(null, null);

    public static AutoLearned Stopped(string code) => new AutoLearned(null, code);
}
