namespace Vellafen.Drawings.Execution;

/// <summary>
/// The exact model files a folder draw detail acts on, decided before a single view is touched.
///
/// An empty folder names no files; the folder itself is the selection. An explicitly named file
/// may lie outside it, since a site lists a source by hand.
/// </summary>
public static class FolderBatchFileEnumerator
{
    private static readonly string[] ModelExtensions = [".sldprt", ".sldasm"];

    /// <summary>
    /// The model files a draw acts on — every <c>.sldprt</c>/<c>.sldasm</c> directly in
    /// <paramref name="folderPath"/> (and its sub-folders when asked), then every explicitly
    /// named <paramref name="explicitFiles"/>, de-duplicated.
    /// </summary>
    public static Result Resolve(string folderPath, IReadOnlyList<string> explicitFiles, bool recursive)
    {
        var result = new Result();
        // Paths are compared ignoring case, so "A.SLDPRT" and "a.sldprt" count once; the first
        // spelling accepted is the one kept.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Only the first occurrence of a path is added, so folder files keep their sorted order
        // and a repeated explicit file adds nothing.
        void Accept(string path)
        {
            if (seen.Add(path)) result.ModelPaths.Add(path);
        }

        // A blank folder is not an error: only the explicit files are then read.
        if (!string.IsNullOrWhiteSpace(folderPath))
        {
            if (!Directory.Exists(folderPath))
            {
                result.FolderUnread = folderPath;
                result.Diagnostics.Add($"folder not found: {folderPath}");
            }
            else
            {
                var option = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
                IEnumerable<string> found;
                // The listing is read in full here, so a failure part-way through iterating is
                // caught as well as errors raised when the call is made.
                try { found = Directory.EnumerateFiles(folderPath, "*.*", option).ToList(); }
                catch (Exception ex)
                {
                    result.FolderUnread = folderPath;
                    result.Diagnostics.Add($"folder read failed: {ex.Message}");
                    // After a failed read the folder contributes nothing, but explicit files are
                    // still resolved.
                    found = Array.Empty<string>();
                }
                // Sorting ignoring case gives the same draw order on every run whatever order the
                // file system returns.
                foreach (var path in found
                             .Where(IsModel)
                             .Where(f => !IsLockOrTemp(f))     // SolidWorks lock files ("~$part.sldprt")
                             .OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                    Accept(path);
            }
        }

        if (explicitFiles is not null)
            foreach (var path in explicitFiles)
            {
                if (string.IsNullOrWhiteSpace(path)) continue;
                // A non-model is skipped before the existence check, so a missing ".pdf" is
                // reported as a non-model, not as not found.
                if (!IsModel(path)) { result.NotModels.Add(Path.GetFileName(path)); result.Diagnostics.Add($"not a Part or Assembly, so it was not read: {Path.GetFileName(path)}"); continue; }
                if (!File.Exists(path)) { result.NotFound.Add(Path.GetFileName(path)); result.Diagnostics.Add($"file not found: {Path.GetFileName(path)}"); continue; }
                // Explicit files are not filtered for a leading "~", unlike folder files.
                Accept(path);
            }

        return result;
    }

    private static bool IsModel(string path) =>
        ModelExtensions.Contains((Path.GetExtension(path) ?? "").ToLowerInvariant());

    private static bool IsLockOrTemp(string path)
    {
        var name = Path.GetFileName(path) ?? "";
        // The "~" test already covers "~$", so any name starting with "~" is dropped.
        return name.StartsWith("~$", StringComparison.Ordinal) || name.StartsWith("~", StringComparison.Ordinal);
    }

    /// <summary>What a folder resolved to, with the diagnostics a site reads before trusting the draw.</summary>
    public sealed class Result
    {
        public List<string> ModelPaths { get; } = new();
        public List<string> Diagnostics { get; } = new();
        public List<string> NotModels { get; } = new();
        public List<string> NotFound { get; } = new();
        public string FolderUnread { get; set; }

        public string Summarize()
        {
            var parts = $"{ModelPaths.Count} model file(s) to draw";
            if (NotFound.Count > 0) parts += $", {NotFound.Count} not found";
            if (NotModels.Count > 0) parts += $", {NotModels.Count} non-model skipped";
            return parts;
        }
    }
}
