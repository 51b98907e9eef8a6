using Vellafen.Shared;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// The boundary permission is evaluated against: any operation whose target is a
/// document path must pass here before SolidWorks touches the file.
/// </summary>
public interface IProtectedPathAuthority
{
    /// <summary>The single pure evaluation, with no side effect.</summary>
    ProtectedPathVerdict Evaluate(ProtectedPathTarget target);

    /// <summary>
    /// The calling tool's own container, which SaveAs returns to rather than leaves.
    /// </summary>
    ProtectedPathTarget ActiveDocument();
}
