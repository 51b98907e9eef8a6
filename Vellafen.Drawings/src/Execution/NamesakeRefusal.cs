namespace Vellafen.Drawings.Execution;

/// <summary>
/// Why a model or drawing cannot be opened: another open document already holds its file name,
/// and SolidWorks opens no two files of one name at once.
/// </summary>
/// <param name="FileName">The file name both documents share.</param>
/// <param name="OpenPath">The path of the document already open under that name.</param>
public sealed record NamesakeRefusal(string FileName, string OpenPath)
{
    /// <summary>The refusal as a clause a message goes on from.</summary>
    public string Clause => $"another document named {FileName} is already open in SolidWorks ({OpenPath})";

    /// <summary>The load-error bit SolidWorks sets when a different document of the same file name is already open.</summary>
    private const int SameNameAlreadyOpen = 0x10000;

    /// <summary>Whether an open's load errors say a namesake already holds the file name.</summary>
    public static bool Reported(int loadErrors) => (loadErrors & SameNameAlreadyOpen) != 0;
}
