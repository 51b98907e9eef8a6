namespace Vellafen.AddIn.Core.Usage;

/// <summary>Why the account's capabilities could not be read.</summary>
public enum CapabilityWithholding
{
    SignedOut,
    SessionExpired,
    AccountUnreachable,
}
