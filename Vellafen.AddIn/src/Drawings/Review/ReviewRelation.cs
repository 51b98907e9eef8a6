using Vellafen.Drawings.Qa;

namespace Vellafen.AddIn.Core.Drawings.Review;


/// <summary>
/// Which part a part drawing's sheets are from, and which standard governs the drawing being reviewed.
/// </summary>
internal sealed record ReviewRelation ( ReferenceRelation Relation, string Reference, string Standard, string PartType, bool AttachedToTheChat );
