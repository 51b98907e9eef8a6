using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;

namespace Vellafen.AddIn.Core.DynamicContext
{
    /// <summary>
    /// Stamps a probe result with the identity of the document that answered it and with the frame
    /// of the measurements in it, and reads that identity back from a result.
    /// </summary>
    internal static class ProbeDocumentIdentity
    {
        private const string PayloadKey = "activeDocument";
        private const string FrameKey = "frame";
        private const string FrameUnreadableKey = "frameUnreadable";

        /// <summary>
        /// Returns the payload the host receives. For hierarchy and structural verification probes it
        /// adds <c>activeDocument</c>; for every payload it adds <c>frame</c> unless one is already
        /// there. A payload that is not a JSON object is returned unchanged.
        /// </summary>
        internal static string Stamp(string toolName, string payloadJson, IModelDoc2? doc)
        {
            // Only these probes carry the document identity; every other payload still gets a
            // frame below.
            bool isHierarchy = BuildControlLoop.IsHierarchyVerificationProbe(toolName) ||
                               BuildControlLoop.IsStructuralVerificationProbe(toolName);
            try
            {
                JsonObject? node = JsonNode.Parse(payloadJson) as JsonObject;
                // Arrays, scalars and the JSON literal null are not objects and so cannot take
                // keys; they pass through unchanged.
                if (node == null)
                {
                    return payloadJson;
                }

                if (isHierarchy)
                {
                    // Read after the call: the identity of the document that actually answered, which
                    // is not necessarily the one the model asked about.
                    node[PayloadKey] = new JsonObject
                    {
                        ["title"] = SafeRead(() => doc?.GetTitle()),
                        ["path"] = SafeRead(() => doc?.GetPathName())
                    };
                }

                TryStampFrame(node, doc);
                return node.ToJsonString();
            }
            catch (JsonException)
            {
                // Malformed JSON is returned as is rather than failing a call that has already
                // succeeded.
                return payloadJson;
            }
        }

        private static void TryStampFrame(JsonObject node, IModelDoc2? doc)
        {
            // An existing frame is left alone, so a probe that set its own frame keeps it and a
            // second Stamp call does not overwrite it.
            if (node[FrameKey] != null)
            {
                return;
            }
            try
            {
                node[FrameKey] = FrameFor(node, doc);
            }
            catch (Exception ex)
            {
                // This runs after every tool dispatch, so an exception here would fail calls that have
                // succeeded.
                node[FrameUnreadableKey] = $"the document could not be measured after this call ({ex.GetType().Name}); " +
                    "treat any dimension in this result as unframed";
            }
        }

        /// <summary>
        /// The document frame, or the component frame when the payload itself read a component.
        /// </summary>
        private static JsonNode FrameFor(JsonObject node, IModelDoc2? doc)
        {
            // A componentName that is present but not a JSON string makes GetValue throw;
            // TryStampFrame catches that and adds frameUnreadable instead of a frame.
            string? reading = node["componentName"]?.GetValue<string>();
            string frame = string.IsNullOrWhiteSpace(reading)
                ? MeasurementFrame.ForDocument(doc)
                : MeasurementFrame.ForComponent(reading!);
            return JsonValue.Create(frame)!;
        }

        /// <summary>
        /// The path or title the payload claims, or null when it claims neither.
        /// </summary>
        internal static string? TryRead(JsonElement root)
        {
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty(PayloadKey, out JsonElement identity) ||
                identity.ValueKind != JsonValueKind.Object)
            {
                return null;
            }
            // Path is preferred over title; an empty or whitespace path falls back to title, e.g.
            // path "" and title "Part1" gives "Part1".
            return Field(identity, "path") ?? Field(identity, "title");
        }

        /// <summary>
        /// Compares two document names case-insensitively, ignoring surrounding whitespace; an empty
        /// side on either end counts as a match.
        /// </summary>
        internal static bool NamesTheSameDocument(string read, string claimed)
        {
            // An empty name on either side counts as a match, so a result whose document could not
            // be read (SafeRead gives an empty string) is never rejected as coming from the wrong
            // document.
            return string.IsNullOrWhiteSpace(read)
                || string.IsNullOrWhiteSpace(claimed)
                || string.Equals(read.Trim(), claimed.Trim(),
                                 System.StringComparison.OrdinalIgnoreCase);
        }

        private static string SafeRead(Func<string?> read)
        {
            // A null doc or a throwing API call both become an empty string, so title and path are
            // always strings, never JSON null.
            try { return read() ?? string.Empty; }
            catch { return string.Empty; }
        }

        private static string? Field(JsonElement identity, string name)
        {
            if (!identity.TryGetProperty(name, out JsonElement value) ||
                value.ValueKind != JsonValueKind.String ||
                string.IsNullOrWhiteSpace(value.GetString()))
            {
                return null;
            }
            return value.GetString();
        }
    }
}
