/*
 * Strips customer-entered text from telemetry JSON before it goes to the cloud, unless
 * full-content logging is on. ScrubNode walks the tree and edits objects and arrays in place.
 * Strings under a listed property name are redacted whole, while all other strings only pass
 * through the general log scrubber.
 */
using System.Collections.Generic;
using Vellafen.AddIn.Utils;
using Vellafen.FeatureEngine.Audit;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Drawings
{
    internal static class DrawingTelemetryRedaction
    {
        /// <summary>
        /// Matched case-insensitively, so "PartNumber" and "partnumber" are both redacted.
        /// </summary>
        private static readonly HashSet<string> CustomerText = new(
            new[]
            {
                "purpose",
                "description",
                "reason",
                "text",
                "customNotes",
                "calloutNotes",
                "suppressedNotes",
                "company",
                "drawnBy",
                "partNumber",
                "drawingNumber",
                "material",
                "finish",
                "weight",
                "configName",
                "configuration",
                "modelViewName",
                "name",
                "value",
                "fullName",
                "instruction",
                "userText",
                "note",
                "noteText",
                "title",
                "titleBlock",
                "revision",
                "revisionDescription",
                "label",
                "annotation",
                "sheetName",
                "checkedBy",
                "approvedBy",
                "project",
                "client",
                "comment",
            },
            System.StringComparer.OrdinalIgnoreCase);

        public static JToken? Scrub(JToken? node)
        {
            // With full content enabled the tree is returned untouched, customer text included.
            return TelemetryRedaction.FullContentEnabled ? node : ScrubNode(node);
        }

        private static JToken? ScrubNode(JToken? node)
        {
            switch (node)
            {
                case JObject o:
                    foreach (var property in o.Properties())
                        property.Value = ScrubProperty(property.Name, property.Value);
                    return o;

                case JArray a:
                    for (var i = 0; i < a.Count; i++)
                        a[i] = ScrubNode(a[i]) ?? JValue.CreateNull();
                    return a;

                case JValue v when v.Type == JTokenType.String:
                    return ScrubString(v.Value<string>());

                // Numbers, booleans and nulls pass through unchanged.
                default:
                    return node;
            }
        }

        private static JToken? ScrubProperty(string name, JToken? value)
        {
            // Only string scalars are redacted by name; a numeric "weight" of 2.5, say, stays as
            // 2.5.
            if (value is JValue scalar && scalar.Type == JTokenType.String)
            {
                var text = scalar.Value<string>() ?? "";
                return CustomerText.Contains(name)
                    ? new JValue(TelemetryRedaction.RedactText(text))
                    : ScrubString(text);
            }

            // An array under a listed name has its string elements redacted whole as well.
            if (value is JArray items && CustomerText.Contains(name))
            {
                // Recursing with the same name redacts string elements whole, while object
                // elements fall through to ScrubNode and are judged by their own property names.
                for (var i = 0; i < items.Count; i++)
                    items[i] = ScrubProperty(name, items[i]) ?? JValue.CreateNull();
                return items;
            }

            // Objects, unlisted arrays and non-string scalars continue the normal walk.
            return ScrubNode(value) ?? JValue.CreateNull();
        }

        private static JToken ScrubString(string? text)
        {
            return new JValue(LogRedactor.Scrub(text));
        }
    }
}
