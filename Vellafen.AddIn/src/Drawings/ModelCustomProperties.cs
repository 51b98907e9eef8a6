using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Reference;
using SolidWorks.Interop.sldworks;

namespace Vellafen.AddIn.Core.Drawings
{
    /// <summary>
    /// A model's custom properties, resolved against a drawing view's part
    /// configuration as a note referring to one of them would print it: the
    /// resolved form where one was resolved, else the property's own value.
    /// The configuration's own entry wins where it names a value; otherwise
    /// the model's value stands.
    /// </summary>
    internal static class ModelCustomProperties
    {
        /// <summary>
        /// The custom property values of the model that apply in the given
        /// (possibly blank) configuration: the configuration's own values come
        /// first, and the model's own fill in whatever the configuration did
        /// not name. Blank values, and values that only repeat their own
        /// property's name, are skipped. An empty/absent configuration merely
        /// skips the configuration scope.
        /// </summary>
        public static Dictionary<string, string> Read(IModelDoc2 doc, string configuration)
        {
            // Names compare case-insensitively, so "Weight" in the configuration and "WEIGHT" in
            // the model count as one property, and the configuration's spelling of the key is the
            // one kept.
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Scopes arrive most specific first, and the TryAdd below keeps the first value seen,
            // so reordering this sequence would let model values override configuration values.
            foreach (var scope in ResolutionOrder(configuration))
            {
                foreach (var (name, value) in Scope(doc, scope))
                {
                    // Keep an earlier (more specific) value.
                    result.TryAdd(name, value);
                }
            }
            return result;
        }

        /// <summary>
        /// The scopes to resolve against, most specific first: the
        /// configuration (where one was named), then the model's own
        /// definition (empty scope).
        /// </summary>
        private static IEnumerable<string> ResolutionOrder(string configuration)
        {
            // A whitespace-only configuration name is treated as absent rather than read as a
            // scope.
            if (!string.IsNullOrWhiteSpace(configuration))
                yield return configuration;

            yield return string.Empty;
        }

        /// <summary>
        /// One scope's properties as a note referring to one of them would
        /// print them. A scope the model cannot answer for contributes
        /// nothing.
        /// </summary>
        private static IEnumerable<(string Name, string Value)> Scope(IModelDoc2 doc, string scope)
        {
            // A scope that throws or yields null reads as empty, so an unreadable configuration
            // still leaves the model's own values in the result.
            foreach (var (name, property) in ReadOrNothing(doc, scope)?.Properties ?? new SortedDictionary<string, Vellafen.Drawings.Contracts.Ddm.DdmCustomProperty>())
            {
                string shown = Shown(property);
                // A value that, with punctuation and spacing dropped, equals its property's name
                // is skipped, since it only repeats the field name. For example "$PRP:Material"
                // under "Material" reduces to "PRPMaterial" against "Material" and is kept, while
                // "Part No." under "PartNo" is dropped.
                if (shown == null || string.IsNullOrWhiteSpace(shown) || NamesOnlyItsField(name, shown))
                    continue;

                yield return (name, shown);
            }
        }

        /// <summary>
        /// How a note referring to a property prints it: the resolved form
        /// where one was resolved, else the property's own value.
        /// </summary>
        private static string Shown(Vellafen.Drawings.Contracts.Ddm.DdmCustomProperty property) =>
            string.IsNullOrEmpty(property.Resolved) ? property.Value : property.Resolved;

        /// <summary>
        /// Whether the property's shown value is nothing but its own name,
        /// comparing only letters and digits and ignoring case.
        /// </summary>
        private static bool NamesOnlyItsField(string name, string value) =>
            string.Equals(LettersOf(name), LettersOf(value), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Digits are kept along with letters, so "Rev2" and "Rev 2" match but "Rev2" and "Rev3" do
        /// not.
        /// </summary>
        private static string LettersOf(string text) =>
            new(text.Where(char.IsLetterOrDigit).ToArray());

        /// <summary>
        /// A scope's custom properties, or none at all where reading them
        /// fails.
        /// </summary>
        private static CustomPropertyScopeRead ReadOrNothing(IModelDoc2 doc, string scope)
        {
            try
            {
                return CustomPropertyScope.Read(doc, scope);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
