using Vellafen.Drawings.Model;
using Vellafen.FeatureEngine.Context;

namespace Vellafen.Drawings.Execution;

/// Whether exploding an assembly with this many unsaved components for a drawing first needs the user's consent, first stops the drawing outright, or has nothing to stop over.
public abstract record AssemblySaveNeed
{
    /// <summary>
    /// The private constructor closes the hierarchy: only the nested records can derive, so the
    /// switch in AnsweredBy sees every case there is.
    /// </summary>
    private AssemblySaveNeed()
    {
    }

    /// <summary>
    /// A Stopping need always stops, whatever was recorded. Any case not matched below, which is
    /// only NoSave, draws without asking.
    /// </summary>
    public AssemblySaveStep AnsweredBy(AssemblySaveAnswer recorded) => this switch
    {
        Stopping stop => new AssemblySaveStep.Stop(stop),

        Consent within when recorded.Answers(within.AssemblyPath) => new AssemblySaveStep.Draw(recorded),
        Consent within => new AssemblySaveStep.Ask(within.AssemblyPath),

        // A recorded answer only speaks for this question when it also covers every part now missing something to draw against.
        ConsentWithoutParts within when recorded.Answers(within.AssemblyPath) && recorded.OpenedWithout.Covers(within.Missing)
            => new AssemblySaveStep.Draw(recorded),
        ConsentWithoutParts within => new AssemblySaveStep.Ask(within.AssemblyPath, within),

        _ => new AssemblySaveStep.Draw(AssemblySaveAnswer.NotAsked),
    };

    /// <summary>
    /// Only an Unsaved need changes here, and only when every unsaved file touches a missing part.
    /// Then the stop becomes a consent question that carries the missing parts. Everything else
    /// comes back unchanged.
    /// </summary>
    public AssemblySaveNeed Given(MissingParts missing)
        => this is Unsaved unsaved && unsaved.OnlyWhere(missing)
            ? new ConsentWithoutParts(unsaved.AssemblyPath, unsaved.Work, missing)
            : this;

    public static AssemblySaveNeed Nothing { get; } = new NoSave();

    /// The ones that end the work rather than pausing it.
    public abstract record Stopping : AssemblySaveNeed
    {
        public abstract string AssemblyPath { get; init; }
        /// <summary>
        /// This is the file name without its directory, used in the user-facing messages.
        /// </summary>
        private protected string File => Path.GetFileName(AssemblyPath);

        public abstract string Refusal { get; }
        public abstract AssemblyNote AssembledNote { get; }
    }

    public sealed record Unsaved(
        string AssemblyPath,
        UnsavedInAssembly Work) : Stopping
    {
        public IReadOnlyList<IReadOnlyList<string>> PartsOfEachUnsaved { get; init; } = Array.Empty<IReadOnlyList<string>>();

        /// <summary>
        /// Listed names only the unsaved components, not the assembly itself.
        /// </summary>
        public string Listed => AssemblyNote.Listing(Work.Components);

        /// Whether `missing` names at least one part, there is one parts list for each unsaved file, and every one of those lists has at least one part among `missing`.
        public bool OnlyWhere(MissingParts missing)
            => missing.Any
               && PartsOfEachUnsaved.Count == (Convert.ToInt32(Work.Itself) + Work.Components.Count)
               && PartsOfEachUnsaved.All(missing.AnyAmong);

        public override string Refusal
            => $"{AssemblyNote.WhatSavingWrites(File, Work, "this drawing's exploded view")}"
               + " — so nothing was created. Save or discard those changes, then ask again";

        public override AssemblyNote AssembledNote
            => AssemblyNote.Unsaved(File, Work);
    }

    public sealed record Unreadable(string AssemblyPath, string Reason) : Stopping
    {
        public override string Refusal
            => $"The save state of {File} could not be read, and exploding it for this drawing means saving it — so nothing was created. Ask again";

        public override AssemblyNote AssembledNote
            => new AssemblyNote.SaveabilityUnread(File, Reason);
    }

    /// A drawing card's resolution dialog, naming where the consent is being asked from.
    public sealed record Consent(string AssemblyPath) : AssemblySaveNeed;

    /// Like <see cref="Consent" />, but carrying the unsaved work and the parts that are missing something to draw against; see <see cref="Unsaved.OnlyWhere(MissingParts)" />.
    public sealed record ConsentWithoutParts(string AssemblyPath, UnsavedInAssembly Work, MissingParts Missing) : AssemblySaveNeed;

    /// Nothing unsaved was found to hold — exploding outright saves nothing, so there's nothing to ask over.
    private sealed record NoSave : AssemblySaveNeed;
}
