namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// How a file of a given extension enters the application.
/// </summary>
/// <remarks>
/// <para>
/// A caller that names a file of one kind and then observes another kind loaded cannot
/// tell the actual failure from a bad operation, so a mismatch is named once, the same
/// way for every operation that adopts through this seam.
/// </para>
/// <para>
/// Importing a foreign CAD file (IGES and the like) into a sketch is not refused: it is one
/// known door, and refusing it would trade a wrong answer for no answer.
/// </para>
/// </remarks>
public enum CadFileLoad
{
    /// <summary>The file kind loads into no feature of this application.</summary>
    Unsupported,

    /// <summary>The file is this application's own and can be opened natively.</summary>
    OpenNative,

    /// <summary>
    /// A foreign file is reachable through exactly one creation path: it enters as geometry
    /// the application owns, so the product of the load is a sketch, whatever was named.
    /// </summary>
    ImportToPartSketch,
}
