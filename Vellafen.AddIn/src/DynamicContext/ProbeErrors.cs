using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using SolidWorks.Interop.swconst;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// The not-found and requirement strings every probe answers with, in one place,
/// so a caller matching on a phrase sees one spelling of each concept.
/// </summary>
internal static class ProbeErrors
{
    // ── Shared ───────────────────────────────────────────────────────────────

    public const string NameOrPidRequired = "name or pid is required";
    public const string QueryRequired = "query is required";

    /// <summary>
    /// The unknown-tool answer is full result JSON, not a bare phrase like the constants here.
    /// </summary>
    public static string UnknownTool(string toolName)
    {
        return OperationResult.PreconditionFailed(
            UnknownToolName.Explain(toolName),
            UnknownToolName.Remedy).ToJson();
    }

    public const string ComponentNotFound = "Component not found";
    public const string FeatureNotFound = "Feature not found";
    public const string MateNotFound = "Mate not found";

    /// <summary>
    /// The document type could not be read, so there is nothing to compare the
    /// request against. This is a read failure, distinct from a wrong document.
    /// </summary>
    public const string DocumentTypeUnreadable =
        "SolidWorks did not answer what kind of document this is, so no tool can say whether it is the right kind. "
        + "This is a read failure, not a wrong document.";

    public const string DocumentExtensionUnavailable = "IModelDocExtension is null.";

    public const string NoBodiesInThisPart = "No solid or surface bodies found in this part.";

    public static string InterfaceUnavailable(string comInterface, swDocumentTypes_e docType) =>
        $"SolidWorks reports this document as {DocumentTypeNames.Describe(docType)} but would not hand back "
        + $"its {comInterface} interface, so it cannot be read. This is a COM failure, not a wrong document type.";

    /// <summary>
    /// Names the document the tool NEEDS, independently of the one it HAS.
    /// <paramref name="actualDocType" /> is null when the document type itself
    /// could not be read, in which case only the requirement is stated.
    /// </summary>
    public static string RequiresDocumentType(
        string operation,
        int? actualDocType,
        params swDocumentTypes_e[] allowed)
    {
        // When the type could not be read, only the requirement is stated, with no guess at the
        // actual document.
        if (actualDocType is null) return $"{operation} requires {Accepted(allowed)}.";
        return $"{operation} requires {Accepted(allowed)}. The active document is {Actual(actualDocType.Value)}.";
    }

    private static string Accepted(swDocumentTypes_e[] allowed)
    {
        var names = allowed.Select(DocumentTypeNames.Describe).ToArray();
        // Example: part, assembly and drawing read as "part, assembly or drawing"; an empty list
        // gives "a different document".
        return names.Length switch
        {
            0 => "a different document",
            1 => names[0],
            _ => string.Join(", ", names[..^1]) + " or " + names[^1],
        };
    }

    /// <summary>
    /// An integer outside the known enum names is described generically rather than cast to an
    /// undefined value.
    /// </summary>
    private static string Actual(int docType) =>
        DocumentTypeNames.TryGetName(docType, out _)
            ? DocumentTypeNames.Describe((swDocumentTypes_e)docType)
            : "a document of an unrecognised type";
}
