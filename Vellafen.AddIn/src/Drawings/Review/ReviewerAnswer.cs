using Vellafen.Drawings.Contracts;

namespace Vellafen.AddIn.Core.Drawings.Review;


/// <summary>
/// What a reviewer call amounted to: the report, or the reason it could not be obtained at all.
/// </summary>
internal sealed record ReviewerAnswer ( ReviewReport? Report, string? Failure )
{
    /// <summary>
    /// A failed answer never carries a report, so callers can read the Failure text alone.
    /// </summary>
    public static ReviewerAnswer Failed ( string failure ) => new ( null, failure );
}
