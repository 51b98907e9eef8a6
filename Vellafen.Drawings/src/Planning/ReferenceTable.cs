using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Planning;

/// <summary>
/// Resolved reference table (BOM) for a drawing. Carries the anchor, column set,
/// size and form through to the writer.
/// </summary>
public sealed record ReferenceTable(
	string AnchorType,
	double[] Anchor,
	IReadOnlyList<string> Columns,
	TableSize Size,
	TableForm Form);
