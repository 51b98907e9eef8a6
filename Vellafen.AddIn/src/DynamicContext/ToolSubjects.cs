using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Vellafen.FeatureEngine.Context;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Reads what a mutating tool's compact input names: the one thing it acts on, as the
/// model wrote it. A feature sentence already says this; a confirmation card or a dialog
/// has to carry it separately, because the action there is a sentence and not a call.
///
/// <para>The value is the entity the contract's prompt tells the model to use — names for
/// tools that take names, handles for tools that take handles. Labels come out unchanged
/// <i>except</i> a face written as an internal handle: those are the composite
/// <c>pid|side|topo</c> identifiers the model hands back from an inventory, and they mean
/// nothing to a person. The side clause carries the intent, so that is what we keep.</para>
///
/// <para>A value that is <i>nothing but</i> such a handle gets dropped rather than shown.
/// The label is cosmetic — the card, the dialog's command word, and the persisted pending
/// all simply omit <c>entity </c> when this comes back null — so a clause built from a raw
/// <c>pid|side|topo</c> would be output the UI had to guard against instead of something it
/// could trust.</para>
/// </summary>
internal static class ToolSubjects
{
    // One bag, not a per-tool table: the schemas are the contract, and a field named
    // `name` means the same thing on every tool that has one. The input's own field is
    // tried first so a tool that lets the two differ is still right.
    private static readonly string[] NameKeys =
    [
        "name", "featureName", "componentName", "componentPath", "mateName",
        "configName", "currentName", "dimensionName", "mainBodyName", "mirrorPlaneName",
        "holeComponent", "tool_id", "pattern_name", "seedFeatureName", "view", "documentName",
    ];

    /// <summary>
    /// Sketch names are read through the label filter like any other entity, so a sketch handed
    /// over as an internal handle yields no sketch clause rather than the handle.
    /// </summary>
    private static readonly string[] SketchKeys = ["sketchName", "profileSketchName"];

    // The input's own field first, then the envelope the face arrived in. In a dispatch the
    // input IS the contract's parsed envelope, so this changes nothing there — and the host
    // path reads the envelope too, since that is the object the hook holds.
    private static readonly string[] FaceKeys = ["openFaceSelector", "faceName", "faceSelector", "facePid"];

    /// <summary>
    /// Any of these is reduced to a display name before it becomes the document clause, so a full
    /// path and a bare title read the same.
    /// </summary>
    private static readonly string[] PathKeys = ["path", "filePath", "documentPath", "directory"];
    private static readonly string[] MaterialKeys = ["materialName", "material"];
    /// <summary>
    /// Counts are taken in this order and the first positive whole value wins; a fractional count
    /// is truncated toward zero when cast.
    /// </summary>
    private static readonly string[] CountKeys = ["instanceCount", "totalInstances", "count"];

    // The thickness keeps the model's own word; the hole dialogs spell it more than one way,
    // and the first positive value among these spellings is the one taken.
    private static readonly string[] ThicknessKeys = ["thicknessMm", "wallThicknessMm"];

    // Text values — kept verbatim rather than turned into a label. The target of a
    // confirmation is what the model wrote; a material being a "display label" is not a
    // rule about materials, it is this reading treating every other entity as one.
    private static readonly HashSet<string> TypedKeys = new(
        SketchKeys.Concat(FaceKeys).Concat(PathKeys).Concat(MaterialKeys).Append("query"),
        StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns null both for a null input and for an input that yields no clause at all, so callers
    /// test for null rather than for an empty subject.
    /// </summary>
    internal static ToolSubject Of(string toolName, IReadOnlyDictionary<string, object> input)
    {
        if (input is null) return null;

        // The field the contract's prompt tells the model to open with is that tool's
        // subject by convention — though `close_sketch_with_macro` splits it into
        // `sketchName`/`macro`, so this only applies where the whole answer is one field.
        var subject = FirstLabel(input, FaceKeys);
        // The name keys depend on the tool, so the same input can give a different feature label
        // under a different tool name.
        var feature = FirstLabel(input, NameKeysFor(toolName));
        var sketch = FirstLabel(input, SketchKeys);

        // The face a tool acts on is its intent, and on a cut it is the whole of it: "there"
        // vs "a circular face" is a different pocket. It rides the JSON blind — `{ openFaceSelector }`
        // — and no surface could name it. The depth sits next to it because a cut is only safe to
        // commit once both are known: a blow-through pocket is a different feature from a blind one,
        // and which one the model meant is not recoverable from the geometry afterwards.
        var face = FirstLabel(input, FaceKeys);
        // The side is read from the already-filtered face label; a face dropped as an internal
        // handle therefore gives no side either.
        var side = SideOf(face);
        var depth = Positive(input, "depthMm");

        // A cut and a fillet are radii too. The word differs; the value, and the fact that
        // nothing should run until it is known, do not — a radius is what a wrong guess
        // costs you the most than any other parameter here.
        var radius   = Positive(input, "radiusMm");
        var diameter = Positive(input, "diameterMm");

        // Each spelling is checked in order and a zero or negative value under the first key falls
        // through to the next, so wallThicknessMm can win when thicknessMm is 0.
        var thickness = ThicknessKeys.Select(k => Positive(input, k)).FirstOrDefault(v => v is not null);
        var count     = CountKeys.Select(k => PositiveCount(input, k)).FirstOrDefault(v => v is not null);
        var material  = FirstText(input, MaterialKeys);
        var query     = FirstText(input, "query");
        // A document's path names it like a field; the ledger's identity is the title bar,
        // which renders no separators — so the two spell one document identically or the
        // plan card and DocumentWasOpened are matching strings that differ.
        var document  = FirstText(input, PathKeys) is { } path
            ? CadDocumentIdentity.DisplayName(path)
            : null;

        // Every field is nullable, so an input that matched none of the keys produces a record
        // equal to the default one.
        var result = new ToolSubject(feature, sketch, subject, side, depth, radius, diameter, thickness, count, material, query, document);

        // Record equality compares every field, so this is null only when all twelve readings came
        // back empty.
        return result == new ToolSubject() ? null : result;
    }

    private static IEnumerable<string> NameKeysFor(string toolName)
    {
        // An unknown tool or a contract with no primary field falls back to the shared bag alone.
        var schema = AgentToolRegistry.Find(toolName)?.Contract?.PrimaryEntityField;

        // `new`/`delete` name the entity the way every other tool names it, under the
        // convention's own field, so the convention is the whole of it. A
        // tool's own field is its fallback, ahead of the shared bag it may shadow; the typed
        // fields read by their own bag are left out of either ordering.
        return !string.IsNullOrWhiteSpace(schema) && !TypedKeys.Contains(schema)
            ? NameKeys.Prepend(schema)
            : NameKeys;
    }

    private static string FirstText(IReadOnlyDictionary<string, object> input, params string[] keys)
    {
        foreach (var key in keys)
        {
            // A non-string value under a text key is skipped rather than converted, so a numeric
            // material is ignored and the next key is tried.
            if (input.TryGetValue(key, out var value) &&
                value is string s && !string.IsNullOrWhiteSpace(s))
                return s.Trim();
        }

        return null;
    }

    private static string FirstLabel(IReadOnlyDictionary<string, object> input, IEnumerable<string> keys)
    {
        foreach (var key in keys)
        {
            // A key whose value is only an internal handle does not stop the search; the next key
            // in the order still gets its chance.
            if (input.TryGetValue(key, out var value) &&
                value is string s &&
                DisplayLabel(s) is { } label)
                return label;
        }

        return null;
    }

    /// <summary>
    /// A name the model was told to use, or the working name half of a paired handle — or
    /// null when the value is one of our own identifiers and showing it would mean nothing.
    /// </summary>
    private static string DisplayLabel(string entity)
    {
        if (string.IsNullOrWhiteSpace(entity)) return null;

        // A plain name with no paired handle comes back as the target alone; the name half is null
        // in that case.
        var (target, name) = FaceTargetToken.Split(entity.Trim());

        // The working name is what a human can read; the handle is what the call needs.
        // Showing only a handle puts our own identifier between the person and what they
        // approved — and a handle COPIED from a recipe is usually stamped for a document
        // that is not open yet, so it will not even reach the face it names.
        if (!IsInternalEntityRef(target)) return target.Trim();

        // Both halves being internal leaves nothing a person could read, so the clause is dropped.
        return name is not null && !IsInternalEntityRef(name) ? name.Trim() : null;
    }

    private static FaceSide? SideOf(string face)
    {
        // The checks run X before Y before Z, so a normal with several non-zero components is
        // named by its first non-zero axis; a zero vector would land on Back.
        if (!AxisToken.TrySigned(face, out var normal)) return null;

        return normal.X > 0 ? FaceSide.Right
            : normal.X < 0 ? FaceSide.Left
            : normal.Y > 0 ? FaceSide.Top
            : normal.Y < 0 ? FaceSide.Bottom
            : normal.Z > 0 ? FaceSide.Front
            : FaceSide.Back;
    }

    private static double? Positive(IReadOnlyDictionary<string, object> input, string key)
    {
        if (!input.TryGetValue(key, out var value)) return null;

        // Unrecognised types and unparsable strings become NaN, and NaN fails the > 0 test below,
        // so they read as absent.
        var number = value switch
        {
            double d  => d,
            float f   => f,
            decimal m => (double)m,
            long l    => l,
            int i     => i,
            string s  => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var p) ? p : double.NaN,
            _         => double.NaN,
        };

        // Zero and negatives are treated the same as a missing key.
        return number > 0 ? number : null;
    }

    private static int? PositiveCount(IReadOnlyDictionary<string, object> input, string key)
    {
        var count = Positive(input, key);

        // Values above int.MaxValue are dropped rather than clamped; 3.9 becomes 3, and 0.5
        // becomes 0 after passing the positive test.
        return count is null || count > int.MaxValue ? null : (int)count.Value;
    }

    // Everything the host shape never reaches is withheld — a pair of lengths with no
    // parens (`5mm,0mm`) is the sketch form that carries NO topological reference at all
    // and SOLIDWORKS answers it with an internal error, even though it is five clean
    // characters for a person.
    //
    // The bar is semantic, not graphic: a working NAME is whatever a person can remember,
    // including one with spaces in it, but a topology-qualified ENTITY handle — a pid with
    // a `moFaceRef` payload behind it — is SOLIDWORKS-only and has no meaning outside the
    // session that minted it. Every `cadHostPidN` zone id shipped to date came out of that
    // payload (long once, 8-25 since), so "too long for a confirmation card" is the actual
    // bar; the previous test was written for a pid handle and never met a payload one.
    internal static bool IsInternalEntityRef(string value)
    {
        // An empty value counts as internal so callers drop it instead of showing a blank label.
        if (string.IsNullOrWhiteSpace(value)) return true;
        var v = value.Trim();

        // A real name has the occasional space and brackets; base64 bytes of a
        // pid|side|topo triple look like neither.
        if (TopologyHandles.IsHandle(v)) return true;
        // A 49-character run with no space is treated as a handle even when it is letters only.
        if (v.Length > 48 && !v.Contains(' ')) return true;
        if (v.Contains("moFaceRef", StringComparison.OrdinalIgnoreCase)  ||
            v.Contains("moFR_", StringComparison.OrdinalIgnoreCase)      ||
            v.Contains("moEndFace", StringComparison.OrdinalIgnoreCase)  ||
            v.Contains("moFromSkt", StringComparison.OrdinalIgnoreCase)  ||
            v.Contains("AAAA", StringComparison.Ordinal))
            return true;
        // The length floor of 32 plus a required '+', '/' or '=' keeps ordinary feature names like
        // TwoMm_Center_Hole-1 from matching the character class alone.
        return v.Length >= 32 && v.IndexOfAny(Base64PayloadPunctuation) >= 0 &&
               Regex.IsMatch(v, "^[A-Za-z0-9+/=_-]+$");
    }

    // Base64's own punctuation, and nothing else a name would carry. `_` and `-` are
    // deliberately absent — `TwoMm_Center_Hole-1` is a real feature name and must not
    // be caught by this across ALL lengths.
    private static readonly char[] Base64PayloadPunctuation = ['+', '/', '='];
}

/// <summary>
/// What an empty answer means. A referenceSummary walk stops at its cap and says so; a walk
/// that loops every edge every time to count them is as much an inventory as that one and
/// should say whether it finished — otherwise exhaustion reads as "nothing was found".
/// </summary>
public static class TopologyNote
{
    /// <summary>
    /// Sharp edges are reported first and still mention truncation; otherwise truncation outranks
    /// unclassified edges, which outrank the zero-edge and all-tangent cases.
    /// </summary>
    public static string Describe(int sharpCount, int unknownCount, int totalEdges, bool truncated)
    {
        if (sharpCount > 0)
        {
            return $"Found {sharpCount} edge(s) measured as sharp and safe to target for a new fillet or chamfer." +
                   Unclassified(unknownCount) +
                   (truncated ? " The walk was truncated, so there may be more." : "");
        }

        if (truncated)
        {
            return $"No sharp edge was found in the {totalEdges} edge(s) scanned, but this walk was truncated, " +
                   "so it is not evidence that dress-up work is complete. Narrow the query to a specific body or face rather than concluding from this inventory.";
        }

        if (unknownCount > 0)
        {
            return $"No sharp edge was confirmed, but {unknownCount} of {totalEdges} edge(s) could not be " +
                   "classified because the angle between their adjacent faces could not be read. This is not evidence that dress-up work is complete — target an edge directly if you need one.";
        }

        // Only reached when nothing was truncated or unclassified, so zero here means the body
        // genuinely reported no edges.
        if (totalEdges == 0) return "This body reported no edges to classify.";

        return $"All {totalEdges} edge(s) measured as tangent, so there is no sharp edge to fillet or chamfer.";
    }

    // The count that actually changes what the model should claim. `45 tangent, 26 unmeasured`
    // is not the same finding as `45 tangent, 0 unmeasured`, and absorbing the difference
    // into the first number is what let an incomplete measurement read as a complete one.
    private static string Unclassified(int unknownCount) =>
        unknownCount <= 0 ? ""
        : $" A further {unknownCount} edge(s) could not be classified and may also be sharp.";
}
