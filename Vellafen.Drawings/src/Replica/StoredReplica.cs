using Vellafen.Drawings.Contracts.Ddm;

namespace Vellafen.Drawings.Replica;

/// <summary>
/// A stored replica: the drawing it was written from, the identity it is held under, the format of each sheet it writes,
/// the fingerprint its stored mark carries and the directory it is held in.
/// </summary>
public sealed record StoredReplica(DrawingDocumentModel Reference,
                                   ReplicaIdentity Identity,
                                   IReadOnlyDictionary<int, string> SheetFormats,
                                   string Fingerprint,
                                   string Directory);
