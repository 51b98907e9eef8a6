using System.Text.Json;
using Vellafen.FeatureEngine.Serialization;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// Reads a component reference out of a raw tool argument.
///
/// <para>Component operations address a child of the open assembly by its path
/// ("Subsystem 1/Bracket-1"). <see cref="Keys"/> are the argument names such a
/// reference may arrive under, and <see cref="Read"/> takes the value as a single
/// identifier.</para>
/// </summary>
public static class ComponentPathReader
{
    /// <summary>The argument names that carry a component reference.</summary>
    internal static readonly HashSet<string> Keys = new(StringComparer.OrdinalIgnoreCase)
    {
        "componentPath",
        "component_path",
        "componentName",
        "component_name",
        "componentRef",
        "component_ref",
        "componentInstance",
        "component_instance",
        "component",
        "instanceName",
        "instance_name",
        "instancePath",
        "instance_path",
        "instance",
        "partPath",
        "part_path",
        "part",
    };

    /// <summary>Whether <paramref name="key"/> is one this reader accepts.</summary>
    public static bool IsKey(string key) => Keys.Contains(key);

    /// <summary>
    /// The component path <paramref name="value"/> carries, trimmed, or <c>null</c>
    /// when it carries none or only whitespace.
    /// </summary>
    public static string? Read(JsonElement value)
    {
        // The reader is trusted for the raw scalar; only blank-or-whitespace is turned into null
        // here, so a path of spaces counts as no reference rather than an empty name.
        var name = JsonScalarReader.ReadIdentifier(value);
        // Trimming happens after the blank test, so " Bracket-1 " becomes "Bracket-1" and never
        // reaches callers with padding.
        return string.IsNullOrWhiteSpace(name) ? null : name.Trim();
    }
}

/// <summary>
/// The argument names a single-axis rotation can be given under, per axis.
/// </summary>
public static class ComponentRotationKeys
{
    /// <summary>
    /// Lookups ignore case, so the all-lowercase spellings such as "rotatexdeg" are already matched
    /// by "rotateXDeg"; listing both changes nothing.
    /// </summary>
    public static readonly HashSet<string> X = new(StringComparer.OrdinalIgnoreCase)
    {
        "rotateXDeg", "rotate_x_deg", "rotatexdeg", "rotateX", "rotate_x", "rx", "rollDeg", "roll",
    };

    /// <summary>
    /// The same key must not appear in two axis sets, or one argument would rotate about two axes.
    /// </summary>
    public static readonly HashSet<string> Y = new(StringComparer.OrdinalIgnoreCase)
    {
        "rotateYDeg", "rotate_y_deg", "rotateydeg", "rotateY", "rotate_y", "ry", "pitchDeg", "pitch",
    };

    /// <summary>
    /// Yaw, pitch and roll map to Z, Y and X respectively; keep that pairing if names are added.
    /// </summary>
    public static readonly HashSet<string> Z = new(StringComparer.OrdinalIgnoreCase)
    {
        "rotateZDeg", "rotate_z_deg", "rotatezdeg", "rotateZ", "rotate_z", "rz", "yawDeg", "yaw",
    };
}
