/*
 * Enumerates the twelve causes a failed model round is classified under, numbered implicitly from
 * zero by position.
 */
namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>Why a model round failed.</summary>
public enum RoundFault
{
    Cancelled,
    QuotaExhausted,
    NoCredential,
    LineupRetired,
    ImageRejected,
    ContextTooLarge,
    ContentFiltered,
    Refused,
    RateLimited,
    GatewayGaveUp,
    Transient,
    Rejected,
}
