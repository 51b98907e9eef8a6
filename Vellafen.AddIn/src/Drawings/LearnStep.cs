using Vellafen.AddIn.Core.Bridge;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// What one reference the review clicked on has done with the replacement type. A case per verb the
/// review once printed by itself (<see cref="Reading"/>, <see cref="Learning"/>), or that nothing printed at all
/// (<see cref="SavingTheStandard"/>), so that printing it is spelling out the case.
/// </summary>
public abstract record LearnStep
{
    /// <summary>
    /// The constructor is private, so the nested records are the only cases and a switch over them
    /// is closed.
    /// </summary>
    private LearnStep()
    {
    }

    // What the hand-off says about the step, in the language the page speaks, so the activity
    // bar and the reference card agree on what the engine is doing with the file.
    internal abstract LocalizedText Said { get; }

    // The reference's status.drawing, so the status card's line is the same word as the
    // progress bar's.
    internal abstract string Stage { get; }

    /// <summary>
    /// The activity bar matches a step to a reference card by file name.
    /// </summary>
    internal abstract bool Concerns(string fileName);

    /// <summary>
    /// File names are compared without regard to case, so "Part.SLDPRT" and "part.sldprt" name the
    /// same file.
    /// </summary>
    private static bool Names(string one, string other)
        => string.Equals(one, other, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A v2 file's stored replacement type being carried onto the file.
    /// </summary>
    public sealed record Reading(string Reference, string FileName) : LearnStep
    {
        internal override LocalizedText Said => DrawingSteps.ReadingFile(Reference);
        internal override string Stage => "reading";

        /// <summary>
        /// A reading step concerns only the reference whose file it names.
        /// </summary>
        internal override bool Concerns(string fileName) => Names(FileName, fileName);
    }

    /// <summary>
    /// A v1 file taught its replacement type.
    /// </summary>
    public sealed record Learning(string Reference, string FileName) : LearnStep
    {
        internal override LocalizedText Said => DrawingSteps.LearningFrom(Reference);
        internal override string Stage => "learning";

        internal override bool Concerns(string fileName) => Names(FileName, fileName);
    }

    /// <summary>
    /// Nothing happened to this reference: the standard was saved, and every reference in the
    /// template cares. It has no file.
    /// </summary>
    public static LearnStep Saving { get; } = new SavingTheStandard();
    /// <summary>
    /// A single shared instance, reached through Saving; being private, it cannot be built or
    /// matched by type outside this record.
    /// </summary>
    private sealed record SavingTheStandard : LearnStep
    {
        internal override LocalizedText Said => DrawingSteps.SavingStandard;
        internal override string Stage => "saving";

        // Saving the standard concerns every reference, whatever its file.
        internal override bool Concerns(string fileName) => true;
    }
}
