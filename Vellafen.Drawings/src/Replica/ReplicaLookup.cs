using Vellafen.Drawings.Contracts.Ddm;

namespace Vellafen.Drawings.Replica;

/// <summary>The replica a lookup found, and what could not be read while looking it up.</summary>
public sealed record ReplicaLookup(StoredReplica Found, IReadOnlyList<string> Unreadable);
