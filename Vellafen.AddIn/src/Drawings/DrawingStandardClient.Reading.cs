namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// The member name the readings answers carry their disposition in.
/// </summary>
public sealed partial class DrawingStandardClient
{
    /// <summary>The answer member that names the backend's disposition of a readings request.</summary>
    private const string ReadingStateMember = "state";
}
