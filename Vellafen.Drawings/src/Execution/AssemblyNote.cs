using System.Collections.Generic;
using System.Linq;
using Vellafen.FeatureEngine.Context;
namespace Vellafen.Drawings.Execution;
/// <summary>
/// What happened about an assembly's exploded view while a drawing was made, described in prose and marks.
/// </summary>
public abstract record AssemblyNote
{
    /// <summary>The sentence that the views were drawn assembled.</summary>
	private const string ShipsAssembled = "the views show the assembled state.";
    /// <summary>
    /// This has no closing full stop, so each note that uses it ends the sentence itself, either
    /// with "." or with a further clause.
    /// </summary>
    private const string RevertsOnReopen = "returns to the assembled state when the assembly is reopened";
    /// <summary>What a user is told about an exploded view left in the assembly.</summary>
	private const string LeftInTheAssembly = "VELLAFEN cannot remove an exploded view, so it stays in the ConfigurationManager, unsaved, for you to finish or delete.";
    /// <summary>What a listing of files is joined with.</summary>
    private const string ListSeparator = ", ";
    /// <summary>An exploded view, named for a sentence.</summary>
    private const string ExplodedView = "the exploded view";

    /// <summary>The sentence shown to the user.</summary>
    public abstract string Prose { get; }

    /// <summary>The technical detail behind the note, if any.</summary>
    public virtual string? TechnicalDetail => null;

    /// <summary>
    /// The constructor is private, so only the records nested here can derive from AssemblyNote.
    /// The set of notes is closed to the kinds listed in this file.
    /// </summary>
    private AssemblyNote() { }

    /// <summary>The files named, for a note that has to name which work is unsaved.</summary>
    public static string Listing(IEnumerable<string> files) => string.Join(ListSeparator, files);

    /// <summary>What saving a file for some purpose would really save, when its save would cover other files' unsaved work.</summary>
    public static string WhatSavingWrites(string file, UnsavedInAssembly work, string purpose) =>
        work is not { Itself: true } ? $"Saving {file} for {purpose} would also save the unsaved changes in {Listing(work.Components)}"
        : work.Components is { Count: 0 } ? $"{file} has unsaved changes, and {purpose} means saving it"
        : $"{file} has unsaved changes, and saving it for {purpose} would also save the unsaved changes in {Listing(work.Components)}";

    /// <summary>Which note a file's unsaved work means, here or below it.</summary>
    public static AssemblyNote Unsaved(string file, UnsavedInAssembly work) =>
        work is { Itself: false } ? new UnsavedWork(file, work.Components) : new UnsavedChanges(file, work.Components);

    /// <summary>Such a note's tail.</summary>
    private static string NotExploded(string whatSavingWrites) => $"{whatSavingWrites}, so it was not exploded; "
        + "the views show the assembled state. Save or discard those changes, then ask again.";

    /// <summary>A file, named for a sentence.</summary>
    private static string Named(string file) => $"`{file}`";

    /// <summary>A file, or, when there is none, the assembly.</summary>
    private static string NamedOrTheAssembly(string? file) => file is null ? "The assembly" : Named(file);

    /// <summary>How many components, spoken rather than counted.</summary>
    private static string Components(int count) => count == 1 ? "1 component" : $"{count} components";

    /// <summary>The tail a note keeps when the assembly is still shown exploded.</summary>
    private static string StillShownExploded(bool stillExploded, bool saved) => !stillExploded ? ""
        : $" SolidWorks did not collapse it afterwards, so the assembly is still shown exploded{(saved ? " and opens that way next time." : ".")}";

    /// <summary>The assembly has not been saved to a file yet, so its exploded view cannot be saved.</summary>
    public sealed record Unnamed() : AssemblyNote
    {
        /// <summary>
        /// ShipsAssembled starts in lower case, so it always follows a semicolon inside the same
        /// sentence.
        /// </summary>
        public override string Prose => "The assembly has not been saved to a file yet, so its exploded view cannot be saved; "
            + ShipsAssembled;
    }

    /// <summary>The assembly's file could not be read from SolidWorks, so the exploding was let go.</summary>
    public sealed record PathUnread(string Reason) : AssemblyNote
    {
        public override string Prose => "The assembly file could not be read from SolidWorks, so its "
            + $"exploded view cannot be saved; {ShipsAssembled}";
        /// <summary>
        /// This note supplies the read failure as detail. Notes that do not override
        /// TechnicalDetail report null.
        /// </summary>
        public override string TechnicalDetail => Reason;
    }

    /// <summary>The assembly's file is covered by the protected-path rules, so it is not saved, and so not exploded.</summary>
    public sealed record Protected(string? File, string Rule) : AssemblyNote
    {
        /// <summary>
        /// A null File falls back to "The assembly", so the sentence still starts with a capital.
        /// </summary>
        public override string Prose => $"{NamedOrTheAssembly(File)} is covered by your organisation's protected-path rules, "
            + $"so it cannot be exploded and saved; {ShipsAssembled}";
        public override string TechnicalDetail => Rule;
    }

    /// <summary>The assembly's file is read-only, so it is not saved, and so not exploded.</summary>
    public sealed record ReadOnlyFile(string File) : AssemblyNote
    {
        public override string Prose => $"{Named(File)} is read-only, so it cannot be exploded and saved; "
            + ShipsAssembled;
    }

    /// <summary>The assembly is open read-only in SolidWorks, so it is not saved, and so not exploded.</summary>
    public sealed record OpenReadOnly(string File) : AssemblyNote
    {
        public override string Prose => $"{Named(File)} is open read-only in SolidWorks, so it cannot be exploded and "
            + $"saved; {ShipsAssembled}";
    }

    /// <summary>The assembly has a file, but whether it can be saved could not be read, so it was not exploded.</summary>
    public sealed record SaveabilityUnread(string File, string Reason) : AssemblyNote
    {
        public override string Prose => $"VELLAFEN could not tell whether {Named(File)} can be saved, so it was not exploded; "
            + ShipsAssembled;
        public override string TechnicalDetail => Reason;
    }

    /// <summary>The assembly has too few components to pull apart, so it was not exploded.</summary>
    public sealed record TooFewComponents(string File, int Count) : AssemblyNote
    {
        /// <summary>
        /// Components spells out the singular, so a Count of 1 reads "has 1 component to pull
        /// apart" and 0 reads "has 0 components".
        /// </summary>
        public override string Prose => $"{Named(File)} has {Components(Count)} to pull apart, so it was not exploded; {ShipsAssembled}";
    }

    /// <summary>The assembly is above the size an automatic explode is attempted at, so the views show it assembled.</summary>
    public sealed record TooManyComponents(string File, int Count, int Max) : AssemblyNote
    {
        /// <summary>
        /// ShipsAssembled ends with its own full stop, so the next sentence starts straight after
        /// it with a space. With Count 40 and Max 25 this reads "has 40 top-level components; above
        /// 25, an automatic explode is unreadable, so the views show the assembled state. Ask
        /// VELLAFEN…".
        /// </summary>
        public override string Prose => $"{Named(File)} has {Count} top-level components; above {Max}, an automatic "
            + $"explode is unreadable, so {ShipsAssembled} Ask VELLAFEN to explode the components "
            + "the sheet needs, then ask for the drawing again.";
    }

    /// <summary>Exploding and then saving was not asked for; see Prose for what to do instead.</summary>
    public sealed record NotAsked(string File) : AssemblyNote
    {
        /// <summary>
        /// As above, ShipsAssembled closes its sentence, so the follow-up instruction begins with a
        /// capital after a space.
        /// </summary>
        public override string Prose => $"{Named(File)} has no exploded view, and exploding it means saving it, which "
            + "VELLAFEN does only after you approve it "
            + $"for that file; {ShipsAssembled} Ask for the drawing of {Named(File)} on its own to have it exploded.";
    }

    /// <summary>Saving the file would also save other files' unsaved changes, so nothing was exploded.</summary>
    public sealed record UnsavedWork(string File, IReadOnlyList<string> Files) : AssemblyNote
    {
        /// <summary>
        /// Listed uses the same ", " join as the prose, so ["a.sldprt", "b.sldprt"] gives
        /// "a.sldprt, b.sldprt".
        /// </summary>
        public string Listed => Listing(Files);
        /// <summary>
        /// Itself is always false here, so WhatSavingWrites takes its first branch whatever Files
        /// holds. The sentence always names the other files as what the save would also write.
        /// </summary>
        public override string Prose => NotExploded(WhatSavingWrites(Named(File), new UnsavedInAssembly(false, Files), ExplodedView));
    }

    /// <summary>The file itself has unsaved changes, so nothing was exploded.</summary>
    /// <remarks>Files is what else the save covers: the note says "has unsaved changes, and <c>purpose</c> means saving it" when it is empty.</remarks>
    public sealed record UnsavedChanges(string File, IReadOnlyList<string> Files) : AssemblyNote
    {
        public string Listed => Listing(Files);
        /// <summary>
        /// Itself is always true here. An empty Files gives the shorter "has unsaved changes, and
        /// the exploded view means saving it". Otherwise the listed files are appended to that
        /// sentence.
        /// </summary>
        public override string Prose => NotExploded(WhatSavingWrites(Named(File), new UnsavedInAssembly(true, Files), ExplodedView));
    }

    /// <summary>SolidWorks could not explode the assembly, so the views show it assembled.</summary>
    public sealed record ExplodeFailed(string File, string Reason) : AssemblyNote
    {
        /// <summary>
        /// This note writes out the assembled-state clause inline rather than using ShipsAssembled,
        /// so it ends with a single full stop and nothing follows it.
        /// </summary>
        public override string Prose => $"SolidWorks could not explode {Named(File)}, so the views show the assembled state.";
        public override string TechnicalDetail => Reason;
    }

    /// <summary>SolidWorks created an exploded view but the explode steps could not be added, so the view is left behind.</summary>
    public sealed record ExplodeLeftBehind(string File, string View, string Reason) : AssemblyNote
    {
        /// <summary>
        /// LeftInTheAssembly is a complete sentence, so it follows a full stop rather than a
        /// semicolon.
        /// </summary>
        public override string Prose => $"SolidWorks created the exploded view {Named(View)} in {Named(File)} but did not let "
            + $"VELLAFEN add the explode steps to it. {LeftInTheAssembly}";
        public override string TechnicalDetail => Reason;
    }

    /// <summary>The assembly has unsaved changes, so the exploded view on this sheet may exist only in this session.</summary>
    public sealed record CarriedUnsaved(string? File) : AssemblyNote
    {
        /// <summary>
        /// File may be null here, in which case the sentence opens with "The assembly".
        /// </summary>
        public override string Prose => $"{NamedOrTheAssembly(File)} has unsaved changes, so the exploded view on this sheet may "
            + $"exist only in this session: it {RevertsOnReopen}, unless you save the assembly in SolidWorks.";
    }

    /// <summary>The save state of an assembly whose exploded view this sheet carries could not be read.</summary>
    public sealed record CarriedUnread(string? File, string Reason) : AssemblyNote
    {
        public override string Prose => $"{NamedOrTheAssembly(File)} has an exploded view whose save state could not be read; if it is not saved, the "
            + $"view {RevertsOnReopen}.";
        public override string TechnicalDetail => Reason;
    }

    /// <summary>The exploded view was created but holds only some of the explode steps the sheet needs.</summary>
    public sealed record PartlyExploded(string File, string View, int Made, int Needed, IReadOnlyList<string> Failures) : AssemblyNote
    {
        public override string Prose => $"{Named(View)} was created in {Named(File)} but holds only {Made} of the {Needed} explode steps the "
            + $"sheet needs. {LeftInTheAssembly}";
        /// <summary>
        /// Failures are joined with "; ". An empty list gives an empty detail rather than null.
        /// </summary>
        public override string TechnicalDetail => string.Join("; ", Failures);
    }

    /// <summary>The assembly was saved with the exploded view this sheet needs, as the user chose.</summary>
    public sealed record ExplodedAndSaved(string File, string View, string Layout, bool StillExploded) : AssemblyNote
    {
        /// <summary>
        /// StillShownExploded returns either "" or text starting with a space, so it is appended
        /// straight after "as you chose." with no separator. saved: true adds that the assembly
        /// also opens exploded next time.
        /// </summary>
        public override string Prose => $"{Named(File)} was saved with the exploded view {Named(View)} this sheet needs," +
            $" as you chose.{StillShownExploded(StillExploded, saved: true)}";
        public override string TechnicalDetail => Layout;
    }

    /// <summary>The assembly was exploded, but the file could not be saved.</summary>
    public sealed record ExplodedNotSavable(string File, string View, string Layout, string Reason, bool StillExploded) : AssemblyNote
    {
        /// <summary>
        /// saved: false is passed because the file was not written, so the tail ends after "still
        /// shown exploded." and makes no claim about reopening.
        /// </summary>
        public override string Prose => $"{Named(File)} could not be saved, so the exploded view {Named(View)} on this sheet "
            + $"{RevertsOnReopen}; save the assembly in SolidWorks.{StillShownExploded(StillExploded, saved: false)}";
        /// <summary>
        /// Reason comes first and Layout second, joined by "; ". A Reason "locked" and Layout "L1"
        /// give "locked; L1".
        /// </summary>
        public override string TechnicalDetail => Reason + "; " + Layout;
    }

    /// <summary>The assembly was exploded, but the user chose not to save it.</summary>
    public sealed record ExplodedNotSaved(string File, string View, string Layout, bool StillExploded) : AssemblyNote
    {
        /// <summary>
        /// saved: false here too, since the user declined the save.
        /// </summary>
        public override string Prose => $"{Named(File)} was not saved, as you chose, so the exploded view {Named(View)} on this sheet "
            + $"{RevertsOnReopen}, "
            + $"unless you save the assembly in SolidWorks.{StillShownExploded(StillExploded, saved: false)}";
        public override string TechnicalDetail => Layout;
    }
}
