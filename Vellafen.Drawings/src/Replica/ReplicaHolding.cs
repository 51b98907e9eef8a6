namespace Vellafen.Drawings.Replica;

/// <summary>Whether a replica is held, with what of it could not be read and what of it is out of date.</summary>
public sealed record ReplicaHolding(bool Held, IReadOnlyList<string> Unreadable, IReadOnlyList<string> Outdated);
