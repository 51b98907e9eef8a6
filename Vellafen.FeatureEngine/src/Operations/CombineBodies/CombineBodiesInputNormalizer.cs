using System.Text.Json;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.FeatureEngine.Serialization;
namespace Vellafen.FeatureEngine.Operations.CombineBodies;

/// <summary>
/// Normalizes <c>combine_bodies</c> input JSON into a typed <see cref="CombineBodiesSpec"/>,
/// accepting common aliases for the operation and the body names. An unrecognised operation
/// name is rejected as invalid input.
/// </summary>
public static class CombineBodiesInputNormalizer
{
    // Accepted aliases for the body-combine [operation] and for its [mainBodyName]
    // / [toolBodyNames] inputs. An unknown operation is rejected in <see cref="Parse"/>
    // and reaches Execute already validated.
    private static readonly HashSet<string> OperationAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        "operation", "op", "type", "mode", "booleanoperation", "boolean_operation",
    };
    /// <summary>
    /// "body" and "bodyname" map to the main body, while "bodies" maps to the tools; single and
    /// plural keys mean different things.
    /// </summary>
    private static readonly HashSet<string> MainBodyAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        "mainbodyname", "main_body_name", "mainbody", "main_body",
        "targetbodyname", "target_body_name", "targetbody", "target_body",
        "keepbody", "keep_body", "basebody", "base_body",
        "bodyname", "body",
    };
    private static readonly HashSet<string> ToolBodyAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        "toolbodynames", "tool_body_names", "toolbodies", "tool_bodies", "toolbody", "tool_body",
        "bodies", "bodynames", "body_names", "otherbodies", "other_bodies", "consumebodies",
    };

    /// <summary>
    /// Parses a <c>combine_bodies</c> operation name. The SOLIDWORKS vocabulary and the
    /// friendlier synonyms are all accepted and all map onto the same three real operations.
    /// </summary>
    internal static CombineOperation? ParseOperation(string? raw)
    {
        // Blank text returns null, the same as an unknown name; Parse only rejects it when the key
        // was supplied.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }
        // The numeric strings are accepted as aliases exactly as written; any other number is
        // rejected.
        return raw.Trim().ToLowerInvariant() switch
        {
            "add" or "union" or "merge" or "15903" or "join" or "fuse" or "combine" or "0" => CombineOperation.Add,
            "cut" or "minus" or "15902" or "subtract" or "difference" or "remove" or "1" => CombineOperation.Subtract,
            "common" or "15901" or "overlap" or "intersect" or "intersection" or "and" or "2" => CombineOperation.Common,
            _ => null,
        };
    }

    /// <summary>
    /// Parses <c>combine_bodies</c> input into a typed
    /// <see cref="CombineBodiesSpec"/>. The operation defaults to add; subtract and common
    /// require <c>mainBodyName</c>.
    /// </summary>
    public static (CombineBodiesSpec? Spec, OperationResult? Error) Parse(string? inputJson)
    {
        if (string.IsNullOrWhiteSpace(inputJson))
        {
            // Empty input gives the default spec: an add with no named bodies, which unions every
            // body.
            return (new CombineBodiesSpec(), null);
        }
        if (!ToolInputDocument.TryParse(inputJson, "combine_bodies", out var doc, out var malformed))
        {
            return (null, malformed);
        }
        using (doc)
        {
            var root = doc.RootElement;

            CombineOperation? operation = null;
            string? operationRaw = null;
            string? mainBodyName = null;
            var toolBodyNames = new List<string>();
            foreach (var property in OptionalJsonValue.SuppliedProperties(root))
            {
                var key = property.Name;
                // The first matching key wins; later aliases for the same input are ignored once
                // it has a value.
                if (operation is null && OperationAliases.Contains(key))
                {
                    operationRaw = JsonScalarReader.ReadString(property.Value);
                    operation = ParseOperation(operationRaw);
                }
                else if (mainBodyName is null && MainBodyAliases.Contains(key))
                {
                    mainBodyName = DependentReference.Read(property.Value);
                }
                else if (toolBodyNames.Count == 0 && ToolBodyAliases.Contains(key))
                {
                    toolBodyNames.AddRange(ReadNames(property.Value));
                }
            }

            // A supplied but unrecognised operation is rejected instead of falling back to add.
            if (operationRaw is not null && operation is null)
            {
                return (null, OperationResult.ValidationFailed(
                    $"{"combine_bodies"}: operation='{operationRaw}' is not recognised. Use 'add' (union), 'subtract' (cut), or 'common' (intersection)."));
            }

            var op = operation ?? CombineOperation.Add;
            // Subtract and Common are direction-dependent, so the Main body is required
            // for them. Add really does not need one.
            if (op != CombineOperation.Add && string.IsNullOrWhiteSpace(mainBodyName))
            {
                return (null, OperationResult.ValidationFailed(
                    $"{"combine_bodies"}: operation='{op.ToString().ToLowerInvariant()}' needs mainBodyName — the body that is KEPT. Call list_bodies for the exact names."));
            }
            // A Main body repeated among the tools would self-combine a shape with itself.
            if (mainBodyName is not null && toolBodyNames.Contains(mainBodyName, StringComparer.OrdinalIgnoreCase))
            {
                return (null, OperationResult.ValidationFailed(
                    $"{"combine_bodies"}: '{mainBodyName}' is both mainBodyName and a tool body. A body cannot be combined with itself."));
            }
            return (new CombineBodiesSpec { Operation = op, MainBodyName = mainBodyName, ToolBodyNames = toolBodyNames }, null);
        }
    }

    private static IEnumerable<string> ReadNames(JsonElement element)
    {
        // A bare value is accepted as a one-name list.
        if (element.ValueKind != JsonValueKind.Array)
        {
            var single = DependentReference.Read(element);
            if (single is not null)
            {
                yield return single;
            }
            yield break;
        }
        foreach (var item in element.EnumerateArray())
        {
            var name = DependentReference.Read(item);
            // Entries that DependentReference.Read returns as null are skipped silently, so an
            // array may yield fewer names than it has entries.
            if (name is not null)
            {
                yield return name;
            }
        }
    }
}
