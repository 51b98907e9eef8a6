/*
 * Classifies feature tree nodes by type name, display name and reference-plane position.
 * IsProtected marks default nodes that must not be deleted, and IsRevertCandidate builds on it to
 * also keep reference geometry from being picked as a step to revert. All lookups ignore case, and
 * null or empty strings simply fail to match.
 */
namespace Vellafen.FeatureEngine.Operations.FeatureDelete;

public static class FeatureDeleteClassifier
{
    public const string RefPlaneTypeName = "RefPlane";
    public const int DefaultReferencePlaneCount = 3;
    /// <summary>
    /// Passing -1 means the plane's position is not known, and such a plane counts as protected.
    /// </summary>
    public const int UnknownRefPlaneOrdinal = -1;

    static readonly HashSet<string> ProtectedTypeNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "OriginProfileFeature", "CoordSys", "CommentsFolder", "SensorFolder", "MaterialFolder",
        "EnvFolder", "HistoryFolder", "SolidBodyFolder", "SurfaceBodyFolder", "EqnFolder",
        "DetailCabinet", "FavoriteFolder", "SelectionSetFolder", "DocsFolder", "InkMarkupFolder",
        "NotesAreaFtrFolder"
    };

    static readonly HashSet<string> NonRevertTypeNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "RefAxis", "RefPoint"
    };

    static readonly HashSet<string> ProtectedNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Front Plane", "Top Plane", "Right Plane", "Origin", "Comments", "Sensors", "Material <not specified>",
        "Lights, Cameras and Scene"
    };

    public static bool IsProtected(string typeName, string name, int refPlaneOrdinal = UnknownRefPlaneOrdinal)
    {
        if (!string.IsNullOrEmpty(typeName) && ProtectedTypeNames.Contains(typeName))
        {
            return true;
        }

        if (string.Equals(typeName, RefPlaneTypeName, StringComparison.OrdinalIgnoreCase))
        {
            // Positions 0, 1 and 2 are protected, so ordinal 3 returns false. Any negative ordinal
            // is also below 3 and counts as protected. A RefPlane returns here and never reaches
            // the name check, so a plane named "Front Plane" at ordinal 5 is not protected.
            return refPlaneOrdinal is UnknownRefPlaneOrdinal || refPlaneOrdinal < DefaultReferencePlaneCount;
        }

        if (!string.IsNullOrEmpty(name) && ProtectedNames.Contains(name))
        {
            return true;
        }

        return false;
    }

    public static bool IsRevertCandidate(string typeName, string name, int refPlaneOrdinal = UnknownRefPlaneOrdinal)
    {
        if (IsProtected(typeName, name, refPlaneOrdinal))
        {
            return false;
        }

        // RefAxis and RefPoint can still be deleted by name, since IsProtected does not list them,
        // but they are never picked as a revert step.
        if (!string.IsNullOrEmpty(typeName) && NonRevertTypeNames.Contains(typeName))
        {
            return false;
        }

        // Any plane that passed IsProtected, such as one at ordinal 3 or higher, is likewise
        // excluded from revert.
        if (string.Equals(typeName, RefPlaneTypeName, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return true;
    }
}
