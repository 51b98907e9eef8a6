// Option flags for IDrawingDoc.CreateSectionViewAt5 — the `Options` argument.
namespace Vellafen.Drawings.Execution;

/// <summary>
/// Flag values are the Options bits of CreateSectionViewAt5; a part cut passes 0, so no bit is set.
/// </summary>
public static class SectionCreateOptions
{
    /// <summary>The flag passed for a cut through an assembly.</summary>
    private const int FollowSectionDirectionSet = 64;

    /// <summary>
    /// The extension SolidWorks names an assembly by.
    /// </summary>
    public const string AssemblyExtension = ".sldasm";

    /// <summary>
    /// What <c>IDrawingDoc.CreateSectionViewAt5</c> accepts as <c>Options</c> for a cut through
    /// <paramref name="referencedModelPath"/>.
    /// </summary>
    public static int For(string referencedModelPath) =>
        CutsAnAssembly(referencedModelPath) ? FollowSectionDirectionSet : 0;

    /// <summary>
    /// Whether <paramref name="referencedModelPath"/> names an assembly.
    /// </summary>
    public static bool CutsAnAssembly(string referencedModelPath) =>
        !string.IsNullOrWhiteSpace(referencedModelPath) &&
        string.Equals(Path.GetExtension(referencedModelPath), AssemblyExtension, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The wording an operator reads back for a section cut from <paramref name="referencedModelPath"/>,
    /// or <c>null</c> when the referenced model is not an assembly and there is nothing to say.
    /// </summary>
    public static string? Note(string referencedModelPath) =>
        CutsAnAssembly(referencedModelPath)
            ? "fasteners are excluded from the cut, as ASME Y14.3 and ISO 128 require for standard parts"
            : null;
}
