using Vellafen.FeatureEngine.Base;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Face role of a mate descriptor: the face kind it requires (none for "any")
/// and the descriptor text it was parsed from.
/// </summary>
public sealed record MateFaceRole(FaceKind? RequiredKind, string Raw)
{
    public const string Cylindrical = "cylindrical";
    public const string Planar = "planar";
    public const string Conical = "conical";

    public static readonly MateFaceRole Any = new(null, "any");

    /// <summary>
    /// These three spellings must match the Cylindrical, Planar and Conical constants, which Parse
    /// compares against.
    /// </summary>
    public static readonly IReadOnlyList<string> Vocabulary = new[] { "cylindrical", "planar", "conical" };

    /// <summary>Quoted, comma-separated list of the accepted roles.</summary>
    public static string RoleList => string.Join(", ", Vocabulary.Select(role => "\"" + role + "\""));

    public static string Guidance =>
        "\"cylindrical\" for a shaft, bore or pin, \"planar\" for a flat seat or shoulder, \"conical\" for a drafted boss, taper or countersink";

    /// <summary>Parses a role descriptor (case-insensitive); blank means <see cref="Any"/>.</summary>
    public static MateFaceRole Parse(string? descriptor)
    {
        if (string.IsNullOrWhiteSpace(descriptor))
            return Any;

        // The comparison uses the trimmed text, but the role keeps the untrimmed descriptor as
        // Raw.
        var trimmed = descriptor.Trim();
        if (string.Equals(trimmed, Cylindrical, StringComparison.OrdinalIgnoreCase))
            return new MateFaceRole(FaceKind.Cylindrical, descriptor);
        if (string.Equals(trimmed, Planar, StringComparison.OrdinalIgnoreCase))
            return new MateFaceRole(FaceKind.Planar, descriptor);
        if (string.Equals(trimmed, Conical, StringComparison.OrdinalIgnoreCase))
            return new MateFaceRole(FaceKind.Conical, descriptor);

        // Unrecognised text gives a null RequiredKind, so it matches like Any but keeps its own
        // Raw text. Validation has to happen before this point.
        return new MateFaceRole(null, descriptor);
    }
}
