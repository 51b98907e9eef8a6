using System.Linq;
using System.Text.Json.Nodes;

namespace Vellafen.Drawings.Contracts.Agent;

/// <summary>
/// A tool's input schema with its <c>$ref</c> detours taken.
///
/// <para>The toolkit emits input schemas that point into a shared schema map, and the copy the
/// client keeps is not joined to that map. Written out as the exporter produced it, such a property
/// is read by the client as "anything". Every local reference is therefore inlined whole before the
/// schema goes in front of the client; a reference that leads back to itself cannot be written out in
/// full and is refused.</para>
/// </summary>
internal static class InlinedSchemaRefs
{
    /// <summary>The pointer a reference names the schema itself by.</summary>
    private const string RootPointer = "#";

    /// <summary>JSON Pointer's own notation for the character that separates its segments.</summary>
    private const char PointerSeparator = '/';

    /// <summary>JSON Pointer's own notation for the separator an object key may not carry.</summary>
    private const string EscapedSeparator = "~1";

    /// <summary>The character the two escapes are themselves spelled with.</summary>
    private const string Tilde = "~";

    /// <summary>JSON Pointer's own notation for that character, which a key may not carry either.</summary>
    private const string EscapedTilde = "~0";

    /// <summary>
    /// A copy of <paramref name="exported"/> with its references taken. A reference that is met again
    /// while it is still being expanded leads back to itself, and is refused with an
    /// <see cref="InvalidOperationException"/>.
    /// </summary>
    public static JsonObject Of(JsonNode exported) =>
        Inline(exported.DeepClone(), exported, new HashSet<string>(StringComparer.Ordinal))
            .AsObject();

    /// <summary>
    /// <paramref name="node"/> with the references it holds taken, the rest of its children inlined in
    /// place. A node that holds none is returned as it stands.
    /// </summary>
    private static JsonNode Inline(JsonNode node, JsonNode root, ISet<string> resolving) => node switch
    {
        JsonObject shape when shape[JsonSchemaKeywords.Ref] is JsonValue pointer =>
            Resolved(shape, pointer.GetValue<string>(), root, resolving),
        JsonObject shape => InlineFields(shape, root, resolving),
        JsonArray items => InlineItems(items, root, resolving),
        _ => node,
    };

    /// <summary>
    /// The target a reference points at, with the references in it taken too and the reference's own
    /// sibling fields laid over it.
    /// </summary>
    private static JsonNode Resolved(JsonObject shape, string pointer, JsonNode root, ISet<string> resolving)
    {
        // The set holds only the pointers on the current path of expansion, so meeting one again
        // here means it contains itself. The same pointer used in two separate places is fine.
        if (!resolving.Add(pointer))
        {
            throw new InvalidOperationException(
                $"the schema pointer {pointer} leads back to itself, so the tool schema cannot be written out in full");
        }
        // The target is read from the untouched export and cloned, because inlining rewrites nodes
        // in place and a node can sit under only one parent.
        var expanded = Target(root, pointer).DeepClone();
        var target = Inline(expanded, root, resolving).AsObject();
        // Removed once expanded, so a later sibling may use the same pointer without being taken
        // for a loop.
        resolving.Remove(pointer);
        // Fields beside the reference win over the target's: a description next to the reference
        // replaces the one in the target.
        foreach (var (name, propertyValue) in shape.Where(field => field.Key != JsonSchemaKeywords.Ref).ToList())
        {
            // Cloned because the value still belongs to the reference object.
            target[name] = propertyValue?.DeepClone();
        }
        return target;
    }

    /// <summary>
    /// The object with the references its fields hold taken. Every field of the object is gone through:
    /// leaving one behind would hand the client a reference it cannot follow in place of the structure
    /// the value is.
    /// </summary>
    private static JsonObject InlineFields(JsonObject shape, JsonNode root, ISet<string> resolving)
    {
        // Snapshot first, because fields are reassigned during the loop.
        foreach (var (name, field) in shape.ToList())
        {
            if (field is null)
            {
                continue;
            }
            var inlined = Inline(field, root, resolving);
            // Only a resolved reference comes back as a new node. Anything else was changed in
            // place and stays where it is.
            if (!ReferenceEquals(inlined, field))
            {
                shape[name] = inlined;
            }
        }
        return shape;
    }

    /// <summary>
    /// The listed values with the references they hold taken, in the list they came from: an answer set
    /// spelled as a choice of references is no better for the client than any other reference.
    /// </summary>
    private static JsonArray InlineItems(JsonArray items, JsonNode root, ISet<string> resolving)
    {
        // Indexed so an element can be swapped for its resolved form.
        for (var index = 0; index < items.Count; index++)
        {
            var element = items[index];
            if (element is null)
            {
                continue;
            }
            var inlined = Inline(element, root, resolving);
            if (!ReferenceEquals(inlined, element))
            {
                items[index] = inlined;
            }
        }
        return items;
    }

    /// <summary>
    /// What <paramref name="pointer"/> names, one segment at a time, escapes undone. A pointer that
    /// names nothing is a schema that does not say what it means, and naming it is better than
    /// shipping the reference back out to a client that cannot follow it.
    /// </summary>
    private static JsonNode Target(JsonNode root, string pointer)
    {
        if (!pointer.StartsWith(RootPointer, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                $"the schema pointer {pointer} is not local to the schema");
        }
        // For '#/$defs/Item' the text after '#' splits to ['$defs', 'Item']. A bare '#' gives no
        // segments and names the root.
        var path = pointer[RootPointer.Length..].Split(PointerSeparator, StringSplitOptions.RemoveEmptyEntries);
        // Segments are unescaped after splitting, so an escaped separator never splits a key:
        // '#/a~1b' names the key 'a/b'. Only object keys are walked.
        return path.Select(Unescaped).Aggregate<string, JsonNode>(
            root,
            (node, segment) => node is JsonObject shape && shape[segment] is { } step
                ? step
                : throw new InvalidOperationException(
                    $"the schema pointer {pointer} names nothing at '{segment}'"));
    }

    /// <summary>JSON Pointer's own unescaping.</summary>
    private static string Unescaped(string segment) => segment
        .Replace(EscapedSeparator, PointerSeparator.ToString(), StringComparison.Ordinal)
        .Replace(EscapedTilde, Tilde, StringComparison.Ordinal);
}
