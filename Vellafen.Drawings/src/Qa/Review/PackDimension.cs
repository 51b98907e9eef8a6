/*
 * Immutable record for one dimension on a drawing under review, adding its value, tolerance,
 * attachments and feature classes to the shared PackElement fields.
 */
using System;
using System.Collections.Generic;
using Vellafen.Drawings.Contracts.Ddm;

#nullable enable
namespace Vellafen.Drawings.Qa.Review;

public sealed record class PackDimension(
	string Id, string Printed, string SourceId, string ViewId,
	string Type, double? Value, bool IsHoleCallout, string? Tolerance,
	IReadOnlySet<string> FeatureClasses, IReadOnlyList<DdmAttachment> Attachments,
	bool Diametric, string? AttachmentStatus, string? FullName
) : PackElement(Id, Printed, SourceId, ViewId)
{
	public override PackKind Kind => PackKind.Dimension;
	/// <summary>
	/// Any non-null Tolerance marks the dimension as toleranced.
	/// </summary>
	public bool Toleranced => Tolerance is not null;
	public bool Overall { get; init; }
	/// <summary>
	/// Exact, case-sensitive match on Type, so only "angular" counts.
	/// </summary>
	public bool IsAngle => Type == "angular";
}
