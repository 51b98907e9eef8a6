/*
 * Maps a SOLIDWORKS document-type integer to a short name and an article-prefixed description
 * through one lookup table covering Part, Assembly and Drawing; unmapped types fall back to
 * Unknown for names and to a phrase built from the enum member for descriptions.
 */
using System.Collections.Generic;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Dispatch;

/// <summary>
/// Canonical names and human descriptions for SOLIDWORKS document types.
/// SOLIDWORKS exposes three concepts: wire value, stable API name, and UI description.
/// </summary>
public static class DocumentTypeNames
{
    public const string Unknown = "Unknown";

    /// <summary>
    /// Keyed by the enum's integer value, so the int and enum overloads share the same entries.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, (string Name, string Description)> Known =
        new Dictionary<int, (string, string)>
        {
            [(int)swDocumentTypes_e.swDocPART] = ("Part", "a Part (.sldprt)"),
            [(int)swDocumentTypes_e.swDocASSEMBLY] = ("Assembly", "an Assembly (.sldasm)"),
            [(int)swDocumentTypes_e.swDocDRAWING] = ("Drawing", "a Drawing (.slddrw)"),
        };

    /// <summary>
    /// For an unmapped integer, this returns false and still sets name to Unknown, so callers can
    /// use it without checking the result.
    /// </summary>
    public static bool TryGetName(int swDocumentType, out string name)
    {
        if (Known.TryGetValue(swDocumentType, out (string Name, string Description) known))
        {
            name = known.Name;
            return true;
        }

        name = Unknown;
        return false;
    }

    public static string Name(int swDocumentType) =>
        TryGetName(swDocumentType, out string name) ? name : Unknown;

    public static string Name(swDocumentTypes_e docType) => Name((int)docType);

    /// <summary>
    /// For an unmapped type, the description comes from the enum text: a member named swDocXYZ
    /// becomes "a XYZ", and an integer that matches no member prints as a number, such as "a 42".
    /// </summary>
    public static string Describe(swDocumentTypes_e docType) =>
        Known.TryGetValue((int)docType, out (string Name, string Description) known)
            ? known.Description
            : $"a {docType.ToString().Replace("swDoc", "")}";
}
