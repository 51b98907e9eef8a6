/*
 * Records the outcome of one drawing tool call: a status, a message, the created and changed
 * handles, and optional layout details. Static factories build a receipt for each outcome by
 * starting from Bare. FromEditResult works out the status and the changed list from a
 * DrawingEditResult. Receipts are immutable records, so Unverified and WithWarnings return copies,
 * and ToEditResult turns a receipt back into a DrawingEditResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Execution.Toolbox;

public sealed record ToolReceipt(ToolStatus Status, string Message, IReadOnlyList<string> Created, IReadOnlyList<string> Changed, DrawingEditRequest? Inverse = null, IReadOnlyList<string>? Warnings = null, IReadOnlyList<string>? Unmeasured = null, IReadOnlyList<string>? ComMembers = null, long ElapsedMs = 0L, ViewLayoutInfo? View = null, NoteLayoutInfo? Note = null, DimensionLayoutInfo? Dimension = null, TableFootprint? TableFootprint = null, SheetPlacement? Placement = null, RevisionDateStamp? RevisionDate = null)
{
	/// <summary>
	/// One shared empty array is used for every list a receipt is built without.
	/// </summary>
	private static readonly string[] Nothing = Array.Empty<string>();

	// A receipt built without these lists carries empty ones.
	public IReadOnlyList<string> Warnings { get; init; } = Warnings ?? Nothing;
	public IReadOnlyList<string> Unmeasured { get; init; } = Unmeasured ?? Nothing;
	public IReadOnlyList<string> ComMembers { get; init; } = ComMembers ?? Nothing;

	/// <summary>
	/// True only for Ok and Incomplete receipts.
	/// </summary>
	public bool Verifiable
	{
		get
		{
			ToolStatus status = Status;
			return status is ToolStatus.Ok or ToolStatus.Incomplete;
		}
	}

	public bool Poisoned => Status == ToolStatus.Poisoned;

	/// <summary>The status of a receipt whose tool did what it was asked.</summary>
	public const ToolStatus Succeeded = ToolStatus.Ok;

	/// <summary>
	/// Ok counts as a change only when a handle was created or changed. Refused and Failed never
	/// count. Any other status, such as Incomplete or Hung, is taken to have touched the drawing.
	/// </summary>
	public bool ChangedTheDrawing
	{
		get
		{
			if (Status != ToolStatus.Ok)
			{
				if (Status is ToolStatus.Refused or ToolStatus.Failed)
				{
					return false;
				}
				return true;
			}
			return Created.Count > 0 || Changed.Count > 0;
		}
	}

	public static ToolReceipt Refused(string message, long elapsedMs = 0L)
	{
		return Bare(ToolStatus.Refused, message) with
		{
			ElapsedMs = elapsedMs
		};
	}

	public static ToolReceipt Failed(string message, long elapsedMs = 0L, IReadOnlyList<string>? comMembers = null)
	{
		return Bare(ToolStatus.Failed, message) with
		{
			ElapsedMs = elapsedMs,
			ComMembers = comMembers ?? Nothing
		};
	}

	/// <summary>
	/// Lists the active sheet as changed and leaves ElapsedMs at zero.
	/// </summary>
	public static ToolReceipt StoppedPartway(string message)
	{
		return Bare(ToolStatus.Incomplete, message) with
		{
			Changed = new string[1] { "sheet:active" }
		};
	}

	/// <summary>
	/// Uses the Poisoned status, which ToEditResult reports with an RC-PLACEMENT-REFUSED prefix.
	/// </summary>
	public static ToolReceipt PlacementRefused(string message, long elapsedMs, IReadOnlyList<string> comMembers)
	{
		return Bare(ToolStatus.Poisoned, message) with
		{
			ElapsedMs = elapsedMs,
			ComMembers = comMembers
		};
	}

	public static ToolReceipt Hung(string message, long elapsedMs)
	{
		return Bare(ToolStatus.Hung, message) with
		{
			ElapsedMs = elapsedMs
		};
	}

	public static ToolReceipt Ok(string createdHandle, string message, long elapsedMs)
	{
		return Bare(ToolStatus.Ok, message) with
		{
			Created = new string[1] { createdHandle },
			ElapsedMs = elapsedMs
		};
	}

	public static ToolReceipt Altered(string changedHandle, string message, long elapsedMs)
	{
		return Bare(ToolStatus.Ok, message) with
		{
			Changed = new string[1] { changedHandle },
			ElapsedMs = elapsedMs
		};
	}

	public static ToolReceipt FromEditResult(DrawingEditResult result, long elapsedMs, IReadOnlyList<string>? created = null, DrawingEditRequest? inverse = null, IReadOnlyList<string>? comMembers = null)
	{
		ToolStatus toolStatus = StatusOf(result);
		// The active sheet goes into Changed only when three things hold: the status is Ok or
		// Incomplete, the result reports a change, and no handles were created. For example,
		// Success false and Changed true with no created list give Incomplete with Changed of
		// sheet:active.
		return new ToolReceipt(toolStatus, result.Message ?? "", created ?? Nothing, TouchedSheet(toolStatus, result) && (created == null || created.Count <= 0) ? new string[1] { "sheet:active" } : Nothing, inverse, result.Warnings, Nothing, comMembers ?? Nothing, elapsedMs, result.View, result.Note, result.Dimension, result.TableFootprint, result.Placement, result.RevisionDate);
	}

	/// <summary>
	/// Keeps the handles, lists and layout details, changing only the status and appending the
	/// reason to the message.
	/// </summary>
	public ToolReceipt Unverified(string reason)
	{
		return this with
		{
			Status = ToolStatus.Unverified,
			Message = Message + " — unverified: " + reason
		};
	}

	/// <summary>
	/// An empty list returns this same instance; otherwise a new list is built, and the original
	/// receipt's warnings stay as they were.
	/// </summary>
	public ToolReceipt WithWarnings(IReadOnlyList<string> more)
	{
		return (more.Count == 0) ? this : (this with
		{
			Warnings = Warnings.Concat(more).ToList()
		});
	}

	/// <summary>
	/// Success holds only for Ok, so an Incomplete receipt reports Success false with Changed true;
	/// Hung and Poisoned messages gain a code prefix.
	/// </summary>
	public DrawingEditResult ToEditResult()
	{
		DrawingEditResult obj = new DrawingEditResult
		{
			Success = (Status == ToolStatus.Ok),
			Rejected = (Status == ToolStatus.Refused),
			Changed = ChangedTheDrawing,
			Message = Status switch
			{
				ToolStatus.Hung => "RC-COM-HUNG: " + Message, 
				ToolStatus.Poisoned => "RC-PLACEMENT-REFUSED: " + Message, 
				_ => Message, 
			},
			View = View,
			Note = Note,
			Dimension = Dimension,
			TableFootprint = TableFootprint,
			Placement = Placement,
			RevisionDate = RevisionDate,
			Warnings = Warnings.ToList()
		};
		return obj;
	}

	private static bool TouchedSheet(ToolStatus status, DrawingEditResult result)
	{
		return (status is ToolStatus.Ok or ToolStatus.Incomplete) && result.Changed;
	}

	/// <summary>
	/// Rejected wins over the other flags. Otherwise Success gives Ok, and a failed result that
	/// still changed something is Incomplete rather than Failed.
	/// </summary>
	private static ToolStatus StatusOf(DrawingEditResult result)
	{
		if (!result.Rejected)
		{
			if (!result.Success)
			{
				if (!result.Changed)
				{
					return ToolStatus.Failed;
				}
				return ToolStatus.Incomplete;
			}
			return ToolStatus.Ok;
		}
		return ToolStatus.Refused;
	}

	/// <summary>
	/// Gives the outcome factories empty lists, zero elapsed time and no layout details; each
	/// caller then sets its own fields with a with expression.
	/// </summary>
	private static ToolReceipt Bare(ToolStatus status, string message)
	{
		return new ToolReceipt(status, message, Nothing, Nothing, null, Nothing, Nothing, Nothing, 0L, null, null, null);
	}
}
