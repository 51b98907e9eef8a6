namespace Vellafen.AddIn.Core.Bridge;

/// <summary>
/// Payload for the renew-lease beat (JS → host). QuietForMs is how long
/// the engineer has been inactive; null means the inactivity is unknown.
/// </summary>
internal sealed record DrawingAlivePayload(long? QuietForMs);
