using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// One document a build session has worked in, in the one shape every surface speaks.
///
/// An identity carries whichever of its two names the driving call supplied — the path of
/// a document that exists on disk, or the title of one that does not — so a comparison
/// between two spellings of the same document still has the name both of them carry to
/// prove itself. A comparison between a title and a path falls back to the stem both
/// spellings share.
///
/// Record equality is case-sensitive.
/// </summary>
public sealed record BuildDocument(string? Path, string? Title)
{
    /// <summary>
    /// A rooted string counts as a path and anything else as a title; "C:\a\b.sldprt" gives Path,
    /// "Bracket" gives Title.
    /// </summary>
    public static BuildDocument Named(string pathOrTitle) =>
        System.IO.Path.IsPathRooted(pathOrTitle)
            ? new BuildDocument(Path: pathOrTitle, Title: null)
            : new BuildDocument(Path: null, Title: pathOrTitle);

    /// <summary>
    /// Whether the two identities name the same document: two paths compare ignoring case,
    /// and everything else compares by the stem both spellings share.
    /// </summary>
    public bool NamesTheSameDocumentAs(BuildDocument other)
    {
        // Only two paths compare whole; a path against a title or two titles fall back to the
        // stem.
        if (Path is not null && other.Path is not null)
            return string.Equals(Path, other.Path, StringComparison.OrdinalIgnoreCase);
        // An empty stem never matches, so two identities with no name are not the same document.
        var mine = Stem();
        return mine.Length > 0 && string.Equals(mine, other.Stem(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only these extensions are stripped; "Part1.step" keeps its extension as the stem.
    /// </summary>
    private static readonly string[] DocumentExtensions = [".sldprt", ".sldasm", ".slddrw"];

    /// <summary>
    /// Path is preferred to Title when both are set.
    /// </summary>
    private string Stem() => StemOf(Path ?? Title ?? string.Empty);

    /// <summary>The document name <see cref="NamesTheSameDocumentAs"/> keys on.</summary>
    public static string StemOf(string pathOrTitle)
    {
        // "C:\x\Bracket.SLDPRT" and the title "Bracket" both give the stem "Bracket".
        var name = System.IO.Path.GetFileName(pathOrTitle);
        return DocumentExtensions.Any(extension => name.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
            ? System.IO.Path.GetFileNameWithoutExtension(name)
            : name;
    }

    /// <summary>
    /// Whether the path is a part.
    /// </summary>
    public static bool IsAPartFile(string path) =>
        path.EndsWith(".sldprt", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Whether a task's document is spelled as a rooted file path with an extension, rather
    /// than a title an agent supplied.
    /// </summary>
    public static bool IsAFileOnDisk(string document)
    {
        // Path methods can throw ArgumentException on bad characters; such input counts as not a
        // file.
        try
        {
            return !string.IsNullOrWhiteSpace(document)
                && System.IO.Path.IsPathRooted(document)
                && System.IO.Path.HasExtension(document);
        }
        catch (ArgumentException)
        {
            return false;
        }
    }
}

/// <summary>
/// Every document a build session has worked in, in the one shape every surface speaks.
/// </summary>
public sealed class BuildDocuments
{
    /// <summary>The flag a tool result sets when the call succeeded.</summary>
    private const string SuccessField = "success";

    /// <summary>The contract field carrying the mutation receipt — the target the host returned.</summary>
    private const string ReceiptField = "mutationReceipt";

    /// <summary>The receipt field carrying whichever reference the tool was given — either spelling of the part.</summary>
    private const string ReceiptTargetField = "TargetDocument";

    /// <summary>
    /// The tools whose own answer names a document. Every other tool's paths belong to some other
    /// object, so the tool name is the only way to know which one is the document.
    /// </summary>
    internal static readonly IReadOnlySet<string> OpeningTools = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "create_new_document",
        "open_document",
        "open_component_part",
        "activate_document"
    }.ToReadOnlySet();

    /// <summary>
    /// Where each opening tool answers with the path of the document it opened.
    /// </summary>
    private static readonly string[] OpeningPathFields = ["activeDocPath", "partPath"];

    /// <summary>
    /// Each opening tool's answer is checked for these title fields, in this order, when no path
    /// field is found.
    /// </summary>
    private static readonly string[] OpeningTitleFields = ["activeDocTitle", "documentTitle"];

    /// <summary>
    /// A copy taken under the lock, so callers can enumerate it while others call Note.
    /// </summary>
    public IReadOnlyList<BuildDocument> Snapshot
    {
        get
        {
            lock (_gate)
                return [.. _documents];
        }
    }

    /// <summary>
    /// Trimmed and blanked before comparing, so " Bracket " and "Bracket" are one entry; true only
    /// when something new was added.
    /// </summary>
    private bool Note(BuildDocument candidate)
    {
        // Normalize blanks to the unnamed form first, so neither poses as a distinct document,
        // and a document already held under one identity is not registered a second time
        // under the other.
        var document = new BuildDocument(
            string.IsNullOrWhiteSpace(candidate.Path) ? null : candidate.Path.Trim(),
            string.IsNullOrWhiteSpace(candidate.Title) ? null : candidate.Title.Trim());
        // An identity with no names would match nothing, so it is never stored.
        if (document.Path is null && document.Title is null)
            return false;
        // The check and the add share one lock so two threads cannot both add the same document.
        lock (_gate)
        {
            if (_documents.Any(known => known.NamesTheSameDocumentAs(document)))
                return false;
            _documents.Add(document);
            return true;
        }
    }

    /// <summary>
    /// A null handle notes nothing and returns false.
    /// </summary>
    public bool Note(DocHandle? handle) => handle is not null && Note(new BuildDocument(handle.FilePath, handle.DisplayName));

    /// <summary>
    /// The path a successful save answered with.
    /// </summary>
    public static string? SavedPathIn(string resultJson)
    {
        // Null when the call failed or the field is missing or blank.
        return ReadSucceeded(resultJson, root => Text(root, "savedPath"));
    }

    /// <summary>
    /// Same rules as SavedPathIn, for the path the save came from.
    /// </summary>
    public static string? SavedFromIn(string resultJson)
    {
        return ReadSucceeded(resultJson, root => Text(root, "savedFrom"));
    }

    /// <summary>
    /// True if any field added a new document; |= makes every field be tried even after one
    /// succeeds.
    /// </summary>
    public bool NoteFromToolResult(string toolName, string resultJson)
    {
        return ReadSucceeded(resultJson, root =>
        {
            // Any successful tool that answers with savedPath names a document, opening tool or
            // not.
            var noted = Note(new BuildDocument(Text(root, "savedPath"), null));
            if (OpeningTools.Contains(toolName))
            {
                foreach (var field in OpeningPathFields)
                    noted |= Note(new BuildDocument(Text(root, field), null));
                foreach (var field in OpeningTitleFields)
                    noted |= Note(new BuildDocument(null, Text(root, field)));
            }
            // A receipt names the reference the operation was scoped to — either spelling of
            // it — and that names a document as surely as anything the opening tools answer
            // with.
            if (root.TryGetProperty(ReceiptField, out var receipt) && receipt.ValueKind == JsonValueKind.Object)
            {
                // Named decides whether the target is a path or a title by whether it is rooted.
                var target = Text(receipt, ReceiptTargetField);
                if (target is not null)
                    noted |= Note(BuildDocument.Named(target));
            }
            return noted;
        });
    }

    /// <summary>
    /// The document one successful call named, or null when the call named none. Pure: it notes
    /// and acknowledges nothing.
    /// </summary>
    public static BuildDocument? DocumentWorkedIn(string toolName, string resultJson)
    {
        // Unlike NoteFromToolResult, this returns only the first name found and ignores savedPath.
        return ReadSucceeded(resultJson, root =>
        {
            if (OpeningTools.Contains(toolName))
            {
                // The first path field present wins; title fields are read only when no path is
                // present.
                var path = OpeningPathFields.Select(field => Text(root, field)).FirstOrDefault(path => path is not null);
                if (path is null)
                {
                    var title = OpeningTitleFields.Select(field => Text(root, field)).FirstOrDefault(title => title is not null);
                    return title is null ? (BuildDocument?)null : new BuildDocument(null, title);
                }
                // A path is noted without a title.
                return new BuildDocument(path, null);
            }
            // Not an opening tool: a mutation still names its document in a receipt.
            if (root.TryGetProperty(ReceiptField, out var receipt) && receipt.ValueKind == JsonValueKind.Object)
            {
                var target = Text(receipt, ReceiptTargetField);
                if (target is not null)
                    return BuildDocument.Named(target);
            }
            return null;
        });
    }

    /// <summary>
    /// Only a JSON object whose success field is literally true gets read; empty text, bad JSON, a
    /// non-object or a missing flag all give default.
    /// </summary>
    private static T? ReadSucceeded<T>(string resultJson, Func<JsonElement, T?> read)
    {
        if (string.IsNullOrWhiteSpace(resultJson)) return default;
        try
        {
            using var parsed = JsonDocument.Parse(resultJson);
            var root = parsed.RootElement;
            return root.ValueKind == JsonValueKind.Object
                   && root.TryGetProperty(SuccessField, out var ok)
                   && ok.ValueKind == JsonValueKind.True
                ? read(root)
                : default;
        }
        catch (JsonException)
        {
            return default;
        }
    }

    /// <summary>
    /// Matches on path or stem with the same rules as Note.
    /// </summary>
    public bool Contains(DocHandle? handle)
    {
        return handle is not null && Snapshot.Any(
            entry => entry.NamesTheSameDocumentAs(new BuildDocument(
                string.IsNullOrWhiteSpace(handle.FilePath) ? null : handle.FilePath.Trim(),
                string.IsNullOrWhiteSpace(handle.DisplayName) ? null : handle.DisplayName.Trim())));
    }

    /// <summary>
    /// Only entries noted with a path count; a title with the same stem does not show a saved file.
    /// </summary>
    public bool HoldsTheSavedFileOf(DocHandle? handle)
    {
        return !string.IsNullOrWhiteSpace(handle?.FilePath) && Snapshot.Any(entry =>
            entry.Path is not null
            && entry.NamesTheSameDocumentAs(new BuildDocument(handle.FilePath, null)));
    }

    /// <summary>
    /// Puts in the given list as-is, without the trimming or duplicate check Note applies; null
    /// counts as empty.
    /// </summary>
    public void Replace(IEnumerable<BuildDocument> documents)
    {
        lock (_gate)
        {
            _documents.Clear();
            _documents.AddRange(documents ?? []);
        }
    }

    public void Clear()
    {
        lock (_gate)
            _documents.Clear();
    }

    /// <summary>
    /// Blank strings count as missing, so callers never see "" or whitespace.
    /// </summary>
    private static string? Text(JsonElement parent, string field)
    {
        return parent.TryGetProperty(field, out var element)
               && element.ValueKind == JsonValueKind.String
               && !string.IsNullOrWhiteSpace(element.GetString())
            ? element.GetString()
            : null;
    }

    /// <summary>
    /// Guards _documents; every read and write of the list takes it.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<BuildDocument> _documents = [];
}
