namespace Vellafen.Drawings.Replica;

using Vellafen.Drawings.Execution;

/// <summary>
/// The part or assembly a reference drawing could be reproduced on.
///
/// Everything the refusal and the match are answered from: the file name, and
/// the configuration and measure of each instance when the drawing's views are
/// read. <see cref="Diagnostics"/> carries every reason a part could not be
/// looked at, and <see cref="HeldOpen"/> the open document that found it.
/// </summary>
/// <param name="ModelFile">
/// The source model's file name, as the reference's views name it.
/// </param>
/// <param name="Configurations">
/// One entry per instance, with repeats: a configuration used twice is two
/// entries.
/// </param>
/// <param name="Measure">
/// The part's size, or <c>null</c> if it could not be measured. A part that
/// cannot be measured cannot be told apart from another of the same name, so
/// an identity comparing against it must refuse.
/// </param>
public sealed record ReplicaTarget(string ModelFile, IReadOnlyList<string> Configurations, ModelMeasure? Measure)
{
	/// <summary>
	/// Why a part could not be read at all, answered once to its caller rather
	/// than repeated for every view of it.
	/// </summary>
	public IReadOnlyList<string> Diagnostics { get; init; } = [];

	/// <summary>
	/// The model that was already open in SolidWorks when the measure was taken,
	/// which the replica run must not close on the way out.
	/// </summary>
	public DrawingHeldOpen? HeldOpen { get; init; }

	/// <summary>A target for a part that could not be read.</summary>
	public static ReplicaTarget Unread(string modelPath, string why) =>
		new(Path.GetFileName(modelPath), [], Measure: null) { Diagnostics = [why] };
}
