namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// A batch's five marks for how each item came out, and what each one means
/// where it is written down.
///
/// A mark in an answer without one would force a reader to learn four of
/// them before the fifth means anything, and the word next to the mark is
/// spent saying what the mark is nearest, so a line where every item came
/// out the same way would say that four times.
/// </summary>
internal static class BatchItemMarks
{
	/// <summary>
	/// Cancelled has no meaning of its own in Said, so a cancelled line shows its mark and no
	/// status word.
	/// </summary>
	public const string ReleaseReady = "✓", NeedsReview = "△";
	public const string Kept = "•", Cancelled = "■", NotDrawn = "✗";

	/// What a mark means where the word next to it would not already say it.
	public static string Said(string mark) => mark switch
	{
		ReleaseReady => "Ready for release.",
		NeedsReview => "Needs review.",
		Kept => "Kept.",
		NotDrawn => "Not drawn.",
		_ => "",
	};
}
