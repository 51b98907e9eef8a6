namespace Vellafen.AddIn.Core.Bridge;

/// <summary>
/// A refusal that carries its machine-readable code into the chat envelope.
/// </summary>
public sealed record CodedRefusal(string HostCode, string Transcript, string? HandoffMode = null);
