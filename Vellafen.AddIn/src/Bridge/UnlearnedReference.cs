using Vellafen.AddIn.Core.Drawings;
using Vellafen.Drawings.Contracts;

namespace Vellafen.AddIn.Core.Bridge;

/// <summary>
/// Why a visited file was not learned: a code and an optional detail.
/// </summary>
/// <remarks>
/// For <c>namesake_open</c> the detail is the path of the open namesake and is
/// given as <see cref="NamesakePath"/>; otherwise it is given as
/// <see cref="Said"/>.
/// </remarks>
internal sealed record UnlearnedReference(string Code, string Detail = null)
{
    /// <summary>
    /// One Detail field serves two meanings; exactly one of NamesakePath and Said is non-null for a
    /// given detail.
    /// </summary>
    public string NamesakePath => Code == "namesake_open" ? Detail : null;

    public string Said => Code == "namesake_open" ? null : Detail;

    public static UnlearnedReference Of(FailedReference failure)
    {
        if (failure is not null)
        {
            return new UnlearnedReference(ReferenceRefusalWords.CodeOf(failure), failure.Detail);
        }
        // With no failure to read, the generic "learn_failed" code stands in so the line still
        // carries a reason.
        return new UnlearnedReference("learn_failed");
    }
}
