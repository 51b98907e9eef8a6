using Vellafen.AddIn.Core.Bridge;
using Vellafen.AddIn.Utils;
using Vellafen.Drawings;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Execution.Toolbox;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Qa;
using Vellafen.FeatureEngine.Context;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>The result of checking the drawing sheet after a run.</summary>
internal abstract record SheetCheck
{
    /// <summary>
    /// A private constructor limits the cases to Ran and Skipped.
    /// </summary>
    SheetCheck()
    {
    }

    /// <summary>The check ran.</summary>
    public sealed record Ran(int Tidied, int Left, bool ImageJudged, int FailedChecks) : SheetCheck
    {
        /// <summary>
        /// True when the check tidied anything or left anything behind; FailedChecks and
        /// ImageJudged do not count.
        /// </summary>
        public bool Found => Tidied > 0 || Left > 0;
    }

    /// <summary>The check was not run, and why.</summary>
    public sealed record Skipped(string Why) : SheetCheck;
}

/// <summary>The outcome of carrying out a drawing from its Markdown: the drawing written, the
///  commands that did not go as planned, and any notices.</summary>
internal sealed record DrawingExecution(
    bool Success,
    string DrawingPath,
    string Markdown,
    DrawingOutcome Outcome)
{
    /// <summary>The commands that did not go as planned.</summary>
    public IReadOnlyList<string> NotAsPlanned { get; init; } = [];

    /// <summary>Required commands that were skipped.</summary>
    public IReadOnlyList<string> SkippedRequired { get; init; } = [];

    /// <summary>Why the run stopped early, in the user's language; null when it did not.</summary>
    public LocalizedText? Stop { get; init; }

    /// <summary>A note for an assembly drawing.</summary>
    public AssemblyNote? AssemblyNote { get; init; }

    /// <summary>Notices for the user, in the user's language.</summary>
    public IReadOnlyList<LocalizedText> Notices { get; init; } = [];

    /// <summary>The sheet check — null when none was made.</summary>
    public SheetCheck? Check { get; init; }

    /// <summary>Whether the run succeeded and every command went as planned.</summary>
    public bool Complete => Success && NotAsPlanned.Count == 0;

    /// <summary><see cref="Complete"/>, no required command skipped, and an outcome that
    ///  <see cref="DrawingRevisionSheets.Ready"/> accepts.</summary>
    public bool ReleaseReady =>
        Complete && SkippedRequired.Count == 0 && Outcome is not null && DrawingRevisionSheets.Ready(Outcome);
}
