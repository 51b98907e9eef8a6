using System.Collections.Generic;
using Newtonsoft.Json;

namespace Vellafen.AddIn.Core.Registry
{
    /// <summary>
    /// Default generic registry tool definition — verified API signatures, examples, and guidance.
    /// Distinct from workflow YAML <c>ToolDefinition</c> in <c>Core.Tooling.Toolbox.Models</c>.
    /// In JSON, use <c>api_by_year</c> + higher <c>solidworks.api_year</c> for version-specific rows
    /// (e.g. 2026+); <c>2020</c> stays the default BasicMacro line.
    /// </summary>
    public class ToolDefinition
    {
        [JsonProperty("tool_id")]
        public string ToolId { get; set; }

        [JsonProperty("ui_label")]
        public string UiLabel { get; set; }

        [JsonProperty("category")]
        public string Category { get; set; }

        [JsonProperty("solidworks")]
        public SolidWorksInfo SolidWorks { get; set; }

        [JsonProperty("purpose")]
        public PurposeInfo Purpose { get; set; }

        [JsonProperty("preconditions")]
        public PreconditionsInfo Preconditions { get; set; }

        [JsonProperty("api")]
        public ApiInfo Api { get; set; }

        [JsonProperty("validation")]
        public ValidationInfo Validation { get; set; }

        [JsonProperty("examples")]
        public List<ExampleInfo> Examples { get; set; }

        [JsonProperty("error_handling")]
        public ErrorHandlingInfo ErrorHandling { get; set; }

        /// <summary>
        /// Optional ordered map of documentation year → override slice (api_year 2026, 2027, …).
        /// Default line stays <c>2020</c> BasicMacro until callers resolve a higher year explicitly.
        /// </summary>
        [JsonProperty("api_by_year")]
        public Dictionary<string, ToolDefinitionYearSlice> ApiByYear { get; set; }
    }

    /// <summary>
    /// Shallow overrides merged onto the base <see cref="ToolDefinition"/> when resolving tools for a
    /// specific documentation year (<c>solidworks.api_year</c>). Omitted keys inherit from the base objects.
    /// </summary>
    public sealed class ToolDefinitionYearSlice
    {
        [JsonProperty("solidworks")]
        public SolidWorksInfo SolidWorks { get; set; }

        [JsonProperty("api")]
        public ApiInfo Api { get; set; }

        [JsonProperty("preconditions")]
        public PreconditionsInfo Preconditions { get; set; }

        [JsonProperty("validation")]
        public ValidationInfo Validation { get; set; }

        [JsonProperty("purpose")]
        public PurposeInfo Purpose { get; set; }

        [JsonProperty("error_handling")]
        public ErrorHandlingInfo ErrorHandling { get; set; }

        [JsonProperty("examples")]
        public List<ExampleInfo> Examples { get; set; }
    }

    /// <summary>
    /// DocTypes may be null when doc_type is missing or null, and DocType is then null too.
    /// </summary>
    public class SolidWorksInfo
    {
        // ``doc_type`` is canonical in tool JSON; STEP_IO and similar tools
        // legitimately target multiple document types (PART+ASSEMBLY or
        // PART+ASSEMBLY+DRAWING), so the parser has to accept both shapes
        // without failing the whole registry load over one stylistic choice.
        // See ``StringOrArrayConverter`` for the wire-format details.
        [JsonProperty("doc_type")]
        [JsonConverter(typeof(StringOrArrayConverter))]
        public List<string> DocTypes { get; set; }

        // Convenience projection — retrieval code matches against the first
        // entry only; multi-doc filtering is layered on top of DocTypes
        // where the caller already wants "any of these".
        [JsonIgnore]
        public string DocType => DocTypes == null ? null : System.Linq.Enumerable.FirstOrDefault(DocTypes);

        /// <summary>
        /// A missing api_year deserialises to 0, which then becomes the fallback bucket year for
        /// non-numeric api_by_year keys.
        /// </summary>
        [JsonProperty("api_year")]
        public int ApiYear { get; set; }

        /// <summary>
        /// Document units model for examples and inference: <c>meters_canonical</c> (authoring model coordinates in
        /// meters for geometry/simulation probes; meter-length dimension display) vs <c>documents_own_units</c>.
        /// </summary>
        [JsonProperty("units")]
        public string Units { get; set; }

        [JsonProperty("min_version")]
        public string MinVersion { get; set; }
    }

    public class PurposeInfo
    {
        [JsonProperty("one_liner")]
        public string OneLiner { get; set; }

        [JsonProperty("typical_use")]
        public List<string> TypicalUse { get; set; }
    }

    public class PreconditionsInfo
    {
        [JsonProperty("must_be_true")]
        public List<string> MustBeTrue { get; set; }

        [JsonProperty("recommended_checks")]
        public List<string> RecommendedChecks { get; set; }
    }

    public class ApiInfo
    {
        [JsonProperty("canonical_method")]
        public string CanonicalMethod { get; set; }

        [JsonProperty("call_signature")]
        public string CallSignature { get; set; }

        [JsonProperty("property_signature")]
        public string PropertySignature { get; set; }

        /// <summary>
        /// Defaults to false when absent, so only rows marked true in JSON count as verified.
        /// </summary>
        [JsonProperty("verified")]
        public bool Verified { get; set; }

        [JsonProperty("verified_date")]
        public string VerifiedDate { get; set; }

        [JsonProperty("verified_source")]
        public string VerifiedSource { get; set; }

        [JsonProperty("default_call_vector")]
        public List<object> DefaultCallVector { get; set; }

        [JsonProperty("parameter_mapping")]
        public Dictionary<string, ParameterMapping> ParameterMapping { get; set; }

        [JsonProperty("vba_example")]
        public string VbaExample { get; set; }

        [JsonProperty("note")]
        public string Note { get; set; }
    }

    public class ParameterMapping
    {
        [JsonProperty("index")]
        public int Index { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("enum")]
        public List<int> Enum { get; set; }

        [JsonProperty("enum_labels")]
        public List<string> EnumLabels { get; set; }

        /// <summary>
        /// Nullable so that a missing bound can be told apart from an explicit zero.
        /// </summary>
        [JsonProperty("min")]
        public double? Min { get; set; }

        [JsonProperty("max")]
        public double? Max { get; set; }
    }

    public class ValidationInfo
    {
        [JsonProperty("signature_checks")]
        public List<string> SignatureChecks { get; set; }

        [JsonProperty("precondition_checks")]
        public List<string> PreconditionChecks { get; set; }

        [JsonProperty("parameter_ranges")]
        public Dictionary<string, ParameterRange> ParameterRanges { get; set; }
    }

    public class ParameterRange
    {
        /// <summary>
        /// Unlike ParameterMapping, these bounds are non-nullable, so a missing min or max reads as
        /// 0.
        /// </summary>
        [JsonProperty("min")]
        public double Min { get; set; }

        [JsonProperty("max")]
        public double Max { get; set; }

        [JsonProperty("unit")]
        public string Unit { get; set; }
    }

    public class ExampleInfo
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("vba_code")]
        public string VbaCode { get; set; }

        /// <summary>
        /// Values keep whatever shape the JSON gave them and are printed with their default
        /// ToString.
        /// </summary>
        [JsonProperty("inputs")]
        public Dictionary<string, object> Inputs { get; set; }
    }

    public class ErrorHandlingInfo
    {
        [JsonProperty("common_errors")]
        public List<CommonError> CommonErrors { get; set; }
    }

    public class CommonError
    {
        [JsonProperty("error")]
        public string Error { get; set; }

        [JsonProperty("fix")]
        public string Fix { get; set; }
    }
}
