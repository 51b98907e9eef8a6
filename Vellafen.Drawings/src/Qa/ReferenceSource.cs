using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Replica;

namespace Vellafen.Drawings.Qa;

/// <summary>
/// The company's own practice, and the set of drawings of it that have passed the same check every
/// other drawing carries — the replicas the check draws from when a drawing can only be held to its
/// company. A reference is not a coordinate system any other drawing is built in, and no finding
/// measures a drawing against one: the library is what other work starts from once that standard
/// holds, so the check's business is holding it to that standard — and where it cannot yet it says
/// how far it falls short and what the shortfall is owed to, the same as it does of any other
/// drawing, rather than passing without a word. Pairing the two is what keeps a change to the
/// library from reaching out to drawings already in hand: they were checked against the replicas
/// that were resolved then, and the pairing is what says which replicas.
/// </summary>
public sealed record ReferenceSource(CompanyDrawingStandard Standard, StoredReplica? StoredForItsModel);
