/*
 * Holds the fixed string values used on the wire for errors: ErrorCodes lists the codes a failure
 * can carry, and ErrorDetailWire lists the names of detail fields that can sit beside a code. Both
 * are static classes of const strings with no behaviour, so the whole contract lies in the exact
 * text of each value. C# copies const values into every assembly that reads them at compile time,
 * so a changed value reaches other assemblies only after they are rebuilt.
 */
namespace Vellafen.Shared;

public static class ErrorCodes
{
    /// <summary>
    /// Key is a field name rather than a code, and its value is the same text as
    /// ModelStreamKinds.Error, so a search for that string will turn up both.
    /// </summary>
    public const string Key = "error";

    /// <summary>
    /// Most codes are lowercase words joined by underscores, such as invalid_json; comparisons must
    /// use the exact value, because two members further down break that pattern.
    /// </summary>
    public const string InvalidJson = "invalid_json";
    public const string ModelNotAllowed = "model_not_allowed";
    public const string LineupVersionRetired = "lineup_version_retired";
    public const string StoreFailed = "store_failed";
    public const string SaveFailed = "save_failed";
    public const string NoOrgOrNotEnterprise = "no_org_or_not_enterprise";
    public const string LimitReached = "limit_reached";
    public const string CreditsRequired = "credits_required";
    public const string PlanForbidden = "plan_forbidden";
    public const string RateLimited = "rate_limited";

    public const string ModelUnavailable = "model_unavailable";

    public const string ModelUnconfigured = "model_unconfigured";

    public const string InvalidModelPin = "invalid_model_pin";

    public const string InvalidModelEndpoint = "invalid_model_endpoint";
    public const string OrgModelEndpointUnavailable = "org_model_endpoint_unavailable";
    public const string InvalidLocalModel = "invalid_local_model";
    public const string LocalModelNotIssued = "local_model_not_issued";

    public const string ModelError = "model_error";
    public const string TurnNotPollable = "turn_not_pollable";
    public const string TurnJobLost = "turn_job_lost";
    public const string InvalidJobId = "invalid_job_id";
    public const string InvalidResultKey = "invalid_result_key";
    public const string FallbackRequiresImage = "fallback_requires_image";
    public const string InvalidFallbackBody = "invalid_fallback_body";
    public const string RagUnavailable = "rag_unavailable";
    public const string IndexFailed = "index_failed";
    public const string SearchFailed = "search_failed";
    public const string SearchRateLimited = "search_rate_limited";
    public const string SearchTimedOut = "search_timed_out";
    public const string SearchBlocked = "search_blocked";
    public const string EmbedFailed = "embed_failed";
    public const string EmbeddingsUnavailable = "embeddings_unavailable";
    public const string ConceptsUnavailable = "concepts_unavailable";
    public const string ConceptsFailed = "concepts_failed";
    public const string ConceptsDeadline = "concepts_deadline";
    public const string ConceptsRefused = "concepts_refused";
    public const string PromptsUnavailable = "prompts_unavailable";
    public const string InvalidFeedback = "invalid_feedback";
    public const string InvalidIdempotencyKey = "invalid_idempotency_key";
    public const string InvalidName = "invalid_name";
    public const string RulesTooLong = "rules_too_long";
    public const string InstructionsTooLong = "instructions_too_long";
    public const string InvalidProtectedPathRule = "invalid_protected_path_rule";
    public const string TooManyProtectedPaths = "too_many_protected_paths";
    public const string NotOrgAdmin = "not_org_admin";
    public const string NoPooledCredits = "no_pooled_credits";
    /// <summary>
    /// The value keeps the camelCase traceId, so it reads traceId_too_long, not traceid_too_long,
    /// and an exact ordinal match needs that capital I.
    /// </summary>
    public const string TraceIdTooLong = "traceId_too_long";
    public const string TraceRefused = "trace_refused";
    public const string NoOrg = "no_org";
    public const string MissingStandardId = "missing_standard_id";
    public const string StandardNotFound = "standard_not_found";
    public const string ArtifactNotFound = "artifact_not_found";
    public const string RuleSetNotFound = "rule_set_not_found";
    public const string RuleNotFound = "rule_not_found";
    public const string RuleSetChanged = "rule_set_changed";
    public const string ReextractionOff = "reextraction_off";
    public const string ReadingsNotFound = "readings_not_found";
    public const string ReferenceNotLearned = "reference_not_learned";
    public const string InvalidReextraction = "invalid_reextraction";
    public const string NoReferenceRecords = "no_reference_records";
    public const string ArtifactContentUnavailable = "artifact_content_unavailable";

    public const string NoActiveTemplate = "no_active_template";
    public const string NotADrawingTemplate = "not_a_drawing_template";

    public const string TemplateAlreadyShipped = "template_already_shipped";

    public const string UnknownMode = "unknown_mode";
    public const string UnknownPartType = "unknown_part_type";
    public const string UnknownReference = "unknown_reference";
    public const string ArtifactNotTypeable = "artifact_not_typeable";
    /// <summary>
    /// This is the only code in upper case with hyphens and an RC- prefix, so anything that
    /// lowercases or reformats codes before matching would miss it.
    /// </summary>
    public const string NoReferenceOfType = "RC-NO-REFERENCE-OF-TYPE";

    /// <summary>
    /// Each code in this class has its own text, and no two members share a value, so a received
    /// string maps back to exactly one constant.
    /// </summary>
    public const string FileTooLarge = "file_too_large";
    public const string UnsupportedType = "unsupported_type";
    public const string FileMissing = "file_missing";
    public const string TooManyStandards = "too_many_standards";
    public const string TooManyReferences = "too_many_references";
}

/// <summary>
/// Detail field names use camelCase, as orgId, recordsRead and recordsSkipped show, unlike the
/// snake_case codes above; Max and Limit are two separate names with separate values.
/// </summary>
public static class ErrorDetailWire
{
    public const string Message = "message";
    public const string Field = "field";
    public const string Max = "max";
    public const string Limit = "limit";
    public const string Allowed = "allowed";
    public const string OrgId = "orgId";
    public const string RecordsRead = "recordsRead";
    public const string RecordsSkipped = "recordsSkipped";
}
