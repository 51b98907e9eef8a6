namespace Vellafen.AddIn.Core.DynamicContext;

using System.Text.Json;
using SolidWorks.Interop.swconst;

/// <summary>
/// The validated form of a <c>get_bom</c> request.
/// </summary>
internal readonly record struct BomRequest(bool IncludeSuppressed, int MaxRows);

/// <summary>
/// The validated form of a <c>check_interference</c> request — its one optional value.
/// </summary>
internal readonly record struct InterferenceRequest(double? MinClearanceMm);

/// <summary>
/// The gate on every tool that needs an <b>assembly</b> document.
/// </summary>
/// <remarks>
/// <para>
/// The BOM and interference tools work only on an assembly, so on any other document they refuse;
/// on a part the refusal also points at the tools that do answer the question for a part.
/// </para>
/// <para>
/// An unreadable document type is a failure of the attempt, not a statement about the document: the
/// detail says SolidWorks did not answer rather than name a document type.
/// </para>
/// </remarks>
internal static class AssemblyProbeRequest {
    private const string BomOnAPartRedirect = "For a part use get_mass_properties (mass, volume, material) and list_bodies.";

    private const string InterferenceOnAPartRedirect = "SolidWorks exposes interference detection only through IAssemblyDoc.InterferenceDetectionManager. " +
        "To answer whether a multi-body part's bodies touch, call get_body_topology and read structure.islandCount: " +
        "1 island means every body is connected, more than 1 means they are separate. get_mass_properties reports solidBodyCount and per-body extents alongside it.";

    public static bool IsAssembly(int docType) =>
        docType == (int)swDocumentTypes_e.swDocASSEMBLY;

    /// <summary>
    /// The refusal for a read document type other than <c>swDocASSEMBLY</c>, or <c>null</c> when it is one.
    /// </summary>
    public static string RefusalText(int? readDocType, string tool) {
        // A read type gives the ordinary wrong-type refusal; a null type is reported as a read
        // failure, not as a wrong document.
        if (readDocType is { } doc) {
            return IsAssembly(doc) ? null : ProbeErrors.RequiresDocumentType(tool, doc, new[] { swDocumentTypes_e.swDocASSEMBLY });
        }

        return "SolidWorks did not answer what kind of document this is, so no tool can say whether it is the " +
               "right kind. This is a read failure, not a wrong document.";
    }

    /// <summary>
    /// The part redirect is attached only when the type was read as a part; an unread type, or any
    /// other type, gets the bare error.
    /// </summary>
    private static string Refused(string error, int? readDocType, string partRedirect) =>
        readDocType != (int)swDocumentTypes_e.swDocPART
            ? JsonSerializer.Serialize(new { error })
            : JsonSerializer.Serialize(new { error, redirect = partRedirect });

    /// <summary>
    /// Validates a <c>get_bom</c> request into a <see cref="BomRequest"/>, or a refusal document.
    /// </summary>
    public static (string Refusal, BomRequest Request) ForBom(int? readDocType, IReadOnlyDictionary<string, object> input) {
        // On refusal the request is left at its default and must not be used.
        if (RefusalText(readDocType, "get_bom") is { } refusal) {
            return (Refused(refusal, readDocType, BomOnAPartRedirect), default);
        }

        // The <c>maxRows</c> bound lives here and nowhere else.
        return (null, new BomRequest(
            ToolInputReader.GetBool(input, "includeSuppressed", true),
            Math.Clamp(ToolInputReader.GetPositiveInt(input, "maxRows", ProbeLimits.BomDefaultMaxRows), 1, ProbeLimits.BomMaxRows)));
    }

    /// <summary>
    /// Validates a <c>check_interference</c> request into an <see cref="InterferenceRequest"/>, or a
    /// refusal document.
    /// </summary>
    public static (string Refusal, InterferenceRequest Request) ForInterference(int? readDocType, IReadOnlyDictionary<string, object> input) {
        if (RefusalText(readDocType, "check_interference") is { } refusal) {
            return (Refused(refusal, readDocType, InterferenceOnAPartRedirect), default);
        }

        // An absent clearance is "no threshold"; a given one must be positive and finite.
        var clearance = ToolInputReader.GetNullableDouble(input, "minClearanceMm");
        // Zero, negative, NaN and infinite values are all refused, and they get no part redirect
        // because the document already passed the gate.
        if (clearance.HasValue && (!double.IsFinite(clearance.Value) || clearance.Value <= 0)) {
            var error = JsonSerializer.Serialize(
                new { error = "minClearanceMm must be a positive, finite number of millimetres." });
            return (error, default);
        }

        return (null, new InterferenceRequest(clearance));
    }
}
