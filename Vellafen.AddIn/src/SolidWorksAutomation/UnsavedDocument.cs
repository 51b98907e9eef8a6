using System.Collections.Generic;
using Vellafen.FeatureEngine.Context;

namespace Vellafen.AddIn.Core.SolidWorksAutomation;

/// <summary>
/// One open document with unsaved work: its title, its path (null when it was never saved), and,
/// for a component listed because an unsaved document holds it, the holder's label.
/// </summary>
public sealed record UnsavedDocument(string Title, string? Path, string? HeldBy = null)
{
    /// <summary>The name shown for it: its file name, or its title noted as never saved; a held
    /// component also names its holder.</summary>
    public string Label => HeldBy is null
        ? WorkNotOnDisk.LabelOf(Title, Path)
        : $"{WorkNotOnDisk.LabelOf(Title, Path)} (in {HeldBy})";

    /// <summary>Whether it is listed for unsaved work of its own, not only for being held by an unsaved document.</summary>
    public bool HoldsItsOwnChanges => HeldBy is null;
}

/// <summary>What one open document's save state read as, free of SolidWorks.</summary>
public sealed record OpenDocumentSnapshot(
    string Title,
    string? Path,
    bool NeedsSave,
    bool StateWasReadable,
    IReadOnlyList<string> ComponentPaths)
{
    /// <summary>A document whose state could not be read: not known to need a save, and withholding the all-clear.</summary>
    public static OpenDocumentSnapshot Unreadable(string title) => new(title, null, false, StateWasReadable: false, []);
}

/// <summary>Why an open document did not save where it was asked to.</summary>
public enum DocumentSaveFailure
{
    /// <summary>The file is read-only.</summary>
    ReadOnly,

    /// <summary>The path is one the add-in may not write to.</summary>
    ProtectedPath,

    /// <summary>SolidWorks refused or failed the save.</summary>
    SaveFailed,

    /// <summary>The save was not confirmed before the time given to it ran out.</summary>
    Unconfirmed,
}

public static class DocumentSaveFailureText
{
    /// <summary>The on-machine sentence for a failure.</summary>
    public static string Describe(this DocumentSaveFailure failure) => failure switch
    {
        DocumentSaveFailure.ReadOnly => "the file is read-only",
        DocumentSaveFailure.ProtectedPath => "the file is in a protected folder",
        DocumentSaveFailure.SaveFailed => "SolidWorks could not save it",
        DocumentSaveFailure.Unconfirmed => "the save was not confirmed",
        _ => failure.ToString(),
    };
}
