namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// The activate call redirects name, so the agent can return to the job's
/// document once a side task is finished.
/// </summary>
internal static class ActivateDocumentCall
{
    /// <summary>Path when known, title otherwise — path is the unambiguous form.</summary>
    internal static string For(string path, string title) => !string.IsNullOrWhiteSpace(path)
        ? $"activate_document(documentPath='{path}')"
        : $"activate_document(documentName='{title}')";

    /// <summary>
    /// Spliced into the insert-or-mate refusal once an empty assembly has been
    /// auto-activated, naming the way back to the displaced document.
    /// </summary>
    internal static string DisplacedNote(string displacedTitle, bool displacedIsAnEmptyAssembly) =>
        displacedIsAnEmptyAssembly
            // The displaced assembly is where the rest of the job lives; the correct
            // return is into it.
            ? $" NOTE: '{displacedTitle}' is an EMPTY assembly, still open and unchanged. When this build is a " +
              "multi-part product it is the top-level assembly: save it into the project folder and insert and " +
              $"mate each part into it — return with {For(null, displacedTitle)}."
            : $" NOTE: '{displacedTitle}' is no longer active and was NOT modified. If the request was about that " +
              $"document, return with {For(null, displacedTitle)} before continuing.";
}
