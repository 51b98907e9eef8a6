using System.Collections.Generic;
using System.Linq;

using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Execution.Toolbox;

/// <summary>
/// Describes one tool: its name, category, declared arguments, time budget and undo behaviour.
/// The record holds no behaviour beyond a few derived answers.
/// </summary>
public sealed record ToolSpec(
	string Name,
	string Description,
	ToolCategory Category,
	EditToolKind Kind,
	ToolHops Hops,
	DrawingEditArgumentContract? ArgumentContract,
	IReadOnlyList<ToolArgument> ArgumentSchema,
	OpContract? Op,
	IReadOnlyList<string> ManifestWrappers,
	int BudgetMs,
	ToolUndo Undo) {

	/// <summary>Whether the tool may be offered as a pick. Unset by default.</summary>
	public bool MayBeTakenAsAPick { get; init; }

	/// <summary>Whether the tool changes the document, which is when it declares an undo.</summary>
	public bool Mutates => Undo != ToolUndo.None;

	/// <summary>Whether a successful call may add a drawing view. Only the view tools may return true.</summary>
	public bool MayAddViews => Category == ToolCategory.View;

	/// <summary>
	/// Whether the declared schema types the named argument as an array. An argument the tool does
	/// not declare is not a list.
	/// </summary>
	public bool IsList(string argument) =>
		ArgumentSchema.Any(declared => declared.Name == argument && declared.Schema.Type == "array");
}
