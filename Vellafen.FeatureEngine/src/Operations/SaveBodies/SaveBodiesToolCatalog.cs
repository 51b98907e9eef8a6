/*
 * Connects save_bodies_to_parts to dispatch. A single SaveBodiesFeatureTool instance reports the
 * name and contract, parses input with SaveBodiesInputNormalizer and runs a new SaveBodiesExecutor
 * for each call. The normalizer walks the top-level JSON properties once in document order and
 * matches each property name, ignoring case, against alias sets. It then builds a SaveBodiesSpec
 * with the directory and prefix trimmed, or returns a validation failure instead of a spec.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.FeatureEngine.Serialization;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.SaveBodies;

/// <summary>
/// The <c>save_bodies_to_parts</c> native dispatch route.
/// </summary>
public sealed class SaveBodiesFeatureTool : NativeFeatureTool<SaveBodiesSpec>
{
    /// <summary>
    /// The constructor is private, so this field is the only instance.
    /// </summary>
    public static readonly SaveBodiesFeatureTool Instance = new();

    private SaveBodiesFeatureTool()
    {
    }

    public override string Name => "save_bodies_to_parts";

    public override NativeToolContract Contract => SaveBodiesContracts.SaveBodiesToParts;

    protected override (SaveBodiesSpec Spec, IOperationResult Error) Parse(string inputJson)
        => SaveBodiesInputNormalizer.Parse(inputJson);

    protected override IOperationResult Execute(IModelDoc2 doc, SaveBodiesSpec spec)
        => new SaveBodiesExecutor().Execute(doc, spec);
}

/// <summary>
/// JSON → <see cref="SaveBodiesSpec"/>. Several spellings are accepted for
/// each key; <c>bodyNames</c> accepts one name or an array of names;
/// <c>partNames</c> is the rename map, body name → file stem (string values
/// only; empty or whitespace entries drop). A missing directory is refused.
/// </summary>
public static class SaveBodiesInputNormalizer
{
    /// <summary>
    /// Each alias set ignores case, so "DIR", "Folder" and "output_directory" all fill the
    /// directory.
    /// </summary>
    private static readonly HashSet<string> DirectoryKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "directory", "dir", "folder", "outputDirectory", "output_directory", "path", "targetFolder",
    };

    private static readonly HashSet<string> BodyNameKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "bodyNames", "body_names", "bodies", "names", "bodyName", "body_name",
    };

    private static readonly HashSet<string> PrefixKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "filePrefix", "file_prefix", "prefix", "namePrefix", "name_prefix",
    };

    private static readonly HashSet<string> PartNameKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "partNames", "part_names", "fileNames", "file_names", "renameTo", "rename_to",
    };

    private static readonly HashSet<string> OverwriteKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "overwrite", "replace", "force",
    };

    /// <summary>
    /// Parses raw input into a validated <see cref="SaveBodiesSpec"/>.
    /// A missing or blank <c>directory</c> is a validation failure.
    /// </summary>
    public static (SaveBodiesSpec Spec, IOperationResult Invalid) Parse(string inputJson)
    {
        // Blank input is refused before JSON parsing is attempted; a parse failure from TryParse
        // is returned as it stands.
        if (string.IsNullOrWhiteSpace(inputJson))
        {
            return (null, OperationResult.ValidationFailed(
                "save_bodies_to_parts received empty input. Required: directory."));
        }

        if (!ToolInputDocument.TryParse(
                inputJson, "save_bodies_to_parts",
                out var document, out var failure))
        {
            return (null, failure);
        }

        using (document)
        {
            var root = document.RootElement;

            string directory = null;
            string prefix = null;
            bool overwrite = false;
            var bodyNames = new List<string>();
            // The map ignores case, so when FileStemFor looks up a body, a key "body1" also
            // applies to "Body1".
            var partNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (var property in root.EnumerateObject())
            {
                var name = property.Name;
                // Only the first directory alias encountered is used. A later one falls through
                // the chain below, matches no other set, and is ignored.
                if (directory == null && DirectoryKeys.Contains(name))
                {
                    directory = JsonScalarReader.ReadString(property.Value);
                    continue;
                }

                // For prefix and overwrite, the last occurrence wins. partNames and bodyNames
                // collect entries from every alias present.
                if (PrefixKeys.Contains(name))
                {
                    prefix = JsonScalarReader.ReadString(property.Value);
                }
                else if (OverwriteKeys.Contains(name))
                {
                    // When TryReadBool yields null, overwrite is false.
                    overwrite = JsonScalarReader.TryReadBool(property.Value) ?? false;
                }
                else if (PartNameKeys.Contains(name))
                {
                    ReadPartNames(property.Value, partNames);
                }
                else if (BodyNameKeys.Contains(name))
                {
                    ReadBodyNames(property.Value, bodyNames);
                }
            }

            if (string.IsNullOrWhiteSpace(directory))
            {
                return (null, OperationResult.ValidationFailed(
                    "save_bodies_to_parts: 'directory' is required — an absolute folder for the part files, " +
                    "e.g. directory='C:\\\\Users\\\\<you>\\\\Documents\\\\dog'."));
            }

            // A blank prefix is stored as null, so FileNameFor adds no "prefix-" part.
            return (new SaveBodiesSpec
            {
                Directory = directory.Trim(),
                BodyNames = bodyNames,
                PartNames = partNames,
                FilePrefix = string.IsNullOrWhiteSpace(prefix) ? null : prefix.Trim(),
                Overwrite = overwrite,
            }, null);
        }
    }

    private static void ReadPartNames(
        JsonElement value,
        IDictionary<string, string> sink)
    {
        // A partNames value that is not a JSON object is ignored as a whole.
        if (value.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        foreach (var property in value.EnumerateObject())
        {
            // Non-string values are dropped. Keys are kept as written, and a later key equal
            // ignoring case replaces an earlier one.
            var name = property.Value.ValueKind == JsonValueKind.String
                ? property.Value.GetString() : null;
            if (!string.IsNullOrWhiteSpace(name))
            {
                sink[property.Name] = name.Trim();
            }
        }
    }

    // Empty entries are dropped; an absent array yields zero elements and
    // the all-bodies default applies.
    private static void ReadBodyNames(JsonElement value, ICollection<string> sink) =>
        JsonScalarReader.UnwrapJsonContainer(value, default, element =>
        {
            // Each element read as a non-empty string is trimmed and added; the callback returns
            // true for every element.
            var one = JsonScalarReader.ReadString(element);
            if (one is { Length: > 0 })
            {
                sink.Add(one.Trim());
            }

            return true;
        });
}
