using System.Collections.Generic;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>Everything the chat tool needs to report — and the webview to undo — in one value.</summary>
public sealed record DrawingQaRefineResult(
	DrawingQaPass Final,
	Vellafen.Drawings.Contracts.RefinementReport Report,
	int Rounds,
	int Fixed,
	RefineHalt Halt,
	QaRefineStop Stop,
	IReadOnlyList<string> Diagnostics)
{
	/// <summary>Edits across the whole run.</summary>
	public int EditsApplied => Report.Edits.Count;

	/// <summary>How many rounds had to be re-located (not merely undone).</summary>
	public int RoundsUndone { get; init; }

	/// <summary>How many of those re-locations actually ran the host's undo.</summary>
	public int HostRounds { get; init; }
}
