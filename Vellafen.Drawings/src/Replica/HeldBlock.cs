using Vellafen.Drawings.Contracts.Ddm;

namespace Vellafen.Drawings.Replica;

/// <summary>A block ordered onto a drawn sketch, and the drawn sketch or segment it is to be attached to. A block's
/// reference can only be written in terms of drawn things, so one whose subject did not get drawn is held for the
/// sketch or segment it is attached to.</summary>
internal sealed record HeldBlock(string Owner, string Subject, DdmSketchBlock Block);
