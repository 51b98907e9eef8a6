/*
 * Stores a chosen concept on a turn's JSON payload and reads it back as acceptance criteria.
 * WriteSelection sets the selected flag along with the title, summary, key specs and, when one is
 * stated, the declaration. ReadCriteria later reads those same keys, so both sides depend on the
 * key names in the constants below.
 */
using Vellafen.AddIn.Core.Api;
using Newtonsoft.Json.Linq;
using System.Linq;

namespace Vellafen.AddIn.Core.Concepts
{
    public static class ConceptTurnPayload
    {
        private const string SelectedKey = "conceptSelected";
        private const string TitleKey = "conceptTitle";
        private const string SummaryKey = "conceptSummary";
        private const string KeySpecsKey = "conceptKeySpecs";
        private const string DeclarationKey = "conceptDeclaration";

        /// <summary>
        /// Overwrites any values already under these keys. When the declaration is unstated, the
        /// declaration key is left untouched.
        /// </summary>
        public static void WriteSelection(JObject payload, ConceptsApiClient.ConceptOption concept)
        {
            payload[SelectedKey] = true;
            payload[TitleKey] = concept.Title;
            payload[SummaryKey] = concept.Summary;
            payload[KeySpecsKey] = new JArray(concept.KeySpecs.ToArray());
            if (concept.Declaration.Stated)
            {
                payload[DeclarationKey] = WriteDeclaration(concept.Declaration);
            }
        }

        public static bool IsSelected(JObject payload)
        {
            // A null payload, a missing key or a null value all give false; only an explicit true
            // counts.
            return payload?[SelectedKey]?.Value<bool?>() == true;
        }

        /// <summary>
        /// Only ever sets the flag: passing false leaves an existing true in place rather than
        /// clearing it.
        /// </summary>
        public static void CarrySelection(JObject payload, bool selected)
        {
            if (selected)
            {
                payload[SelectedKey] = true;
            }
        }

        /// <summary>
        /// Each field may be missing. Title and summary become null, key specs become null when the
        /// entry is not an array, and a missing declaration object becomes
        /// ConceptDeclaration.Unstated.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<ConceptCriterion> ReadCriteria(JObject payload)
        {
            var title = payload?[TitleKey]?.ToString();
            var summary = payload?[SummaryKey]?.ToString();
            var keySpecs = (payload?[KeySpecsKey] as JArray)?.Select(spec => spec.ToString());
            var declaration = payload?[DeclarationKey] as JObject;
            return ConceptAcceptanceCriteria.ParseConcept(title, summary, keySpecs, declaration is null ? ConceptDeclaration.Unstated : ConceptsApiClient.ReadDeclaration(declaration));
        }

        /// <summary>
        /// Materials become objects with part and designation, and envelope values are boxed
        /// through Cast&lt;object&gt; so the JArray accepts them.
        /// </summary>
        internal static JObject WriteDeclaration(ConceptDeclaration declaration)
        {
            return new JObject
            {
                ["partCount"] = declaration.PartCount,
                ["structure"] = declaration.Structure,
                ["form"] = declaration.Form,
                ["parametric"] = declaration.Parametric,
                ["materials"] = new JArray(declaration.Materials
                    .Select(material => (object)new JObject { ["part"] = material.Part, ["designation"] = material.Designation })
                    .ToArray()),
                ["envelopeMm"] = new JArray(declaration.EnvelopeMm.Cast<object>().ToArray()),
                ["massKg"] = declaration.MassKg,
                ["matingInterfaces"] = new JArray(declaration.MatingInterfaces.ToArray())
            };
        }
    }
}
