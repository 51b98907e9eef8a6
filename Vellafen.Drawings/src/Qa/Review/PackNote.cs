/*
 * Immutable record for one drawing note under review, adding attachments, leader count and
 * format-text flag to the PackElement fields.
 */
using System.Collections.Generic;
using Vellafen.Drawings.Contracts.Ddm;

#nullable enable
namespace Vellafen.Drawings.Qa.Review;

public sealed record class PackNote(
	string Id, string Printed, string SourceId, string ViewId,
	IReadOnlyList<DdmAttachment> Attachments, int LeaderCount, bool IsFormatText,
	string? ViewLabel
) : PackElement(Id, Printed, SourceId, ViewId)
{
	public override PackKind Kind => PackKind.Note;
}
