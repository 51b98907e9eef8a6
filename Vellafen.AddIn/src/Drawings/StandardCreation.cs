using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// What became of a drawing standard the person asked to create: created, or refused with
/// the reason the service gave.
/// </summary>
public abstract record StandardCreation
{
    /// <summary>
    /// The private constructor keeps Created and Refused as the only kinds, so a match over them
    /// covers every outcome.
    /// </summary>
    private StandardCreation() { }

    /// <param name="StandardId">The identity of the standard that was created.</param>
    public sealed record Created(string StandardId) : StandardCreation;

    /// <summary>
    /// The service refused; the refusal carries the reason and any limit or message it sent.
    /// </summary>
    public sealed record Refused(StandardRefusal Refusal) : StandardCreation;
}
