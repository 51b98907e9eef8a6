using System.Globalization;
using Vellafen.Drawings.Contracts.Ddm;

namespace Vellafen.Drawings.Reference.Ddm;

/// <summary>How long each phase of a document-model read took, in the words of a log line.</summary>
public static class DdmReadPhases
{
    /// <summary>"phase=Nms" for each timed phase, longest first; "no phases timed" when none was.</summary>
    public static string Described(IReadOnlyDictionary<string, long>? phasesMs) =>
        phasesMs is not { Count: > 0 }
            ? "no phases timed"
            : string.Join(" ", phasesMs
                .OrderByDescending(phase => phase.Value)
                .ThenBy(phase => phase.Key, StringComparer.Ordinal)
                .Select(phase => phase.Key + "=" + phase.Value.ToString(CultureInfo.InvariantCulture) + "ms"));
}

/// <summary>Whether a document-model read had the models its views draw.</summary>
public static class DdmModelPresence
{
    /// <summary>The first view read while its model was not loaded, which measured nothing of it; null when every
    /// view had its model.</summary>
    public static string? ViewReadWithoutItsModel(DrawingDocumentModel document) =>
        document.Views.FirstOrDefault(view => view.ModelUnloaded == true) is { } view
            ? string.IsNullOrWhiteSpace(view.Name) ? view.Id : view.Name
            : null;
}
