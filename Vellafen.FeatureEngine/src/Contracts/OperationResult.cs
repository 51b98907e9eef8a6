/*
 * Carries an operation's outcome, error tag, messages, warnings, receipts and free-form details,
 * and writes it as compact camelCase JSON. Factory methods build the success and failure shapes.
 * The With methods return with-copies; WithDetail and WithMutationReceipt also copy the Details
 * dictionary, so the earlier instance keeps its own. ToJson serializes through one shared options
 * object. That object's resolver modifier, DropNothingToSay, drops empty lists, a zero delta, a
 * non-positive duration and Errors that only echo a failure's message, while Details entries land
 * on the JSON root. From adapts any IOperationResult to this record.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Vellafen.FeatureEngine.Base;

namespace Vellafen.FeatureEngine.Contracts;

public sealed record OperationResult : IOperationResult
{
    public bool Success { get; init; }
    /// <summary>
    /// Left out while it holds the enum's default value; RunDispositionJson.Read looks for the same
    /// "disposition" name and returns ToolOutcome when it is absent.
    /// </summary>
    [JsonPropertyName("disposition")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public RunDisposition Disposition { get; init; }
    /// <summary>
    /// FeatureName, FeatureCountDelta, UserFacingMessage, Warnings and MutationReceipt have
    /// setters, so they can change on an existing instance, including one that From handed back
    /// unchanged.
    /// </summary>
    public string? FeatureName { get; set; }
    public int FeatureCountDelta { get; set; }
    public string? ErrorType { get; init; }
    public string? UserFacingMessage { get; set; }
    public string? Resolution { get; init; }
    public bool? RequiresHumanAction { get; init; }
    public IReadOnlyList<string> Warnings { get; set; } = Array.Empty<string>();
    public IReadOnlyList<string> Substitutions { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Errors { get; init; } = Array.Empty<string>();
    public long DurationMs { get; init; }
    public MutationReceipt? MutationReceipt { get; set; }
    /// <summary>
    /// Used both as the JSON name below and in SilentWhenEmpty, so the empty-list rule matches the
    /// serialized name.
    /// </summary>
    public const string RetainedForRepairKey = "retainedForRepair";
    [JsonPropertyName(RetainedForRepairKey)]
    public IReadOnlyList<string> RetainedForRepair { get; init; } = Array.Empty<string>();
    [JsonIgnore] public string? CollateralSummary { get; init; }
    /// <summary>
    /// Keys for Details entries; because Details is extension data, each entry becomes a top-level
    /// JSON property, as in "rollback": {...}.
    /// </summary>
    public const string VerificationDetailKey = "verification";
    public const string RollbackDetailKey = "rollback";
    public const string RestoreDetailKey = "restore";

    /// <summary>
    /// The details go in <c>[JsonExtensionData]</c> on purpose: every tool sends its payload under
    /// its own name, so a wrapper nesting them in a <c>"details"</c> envelope would break those
    /// contracts. <c>ToJson</c> serializes a non-null <c>[JsonExtensionData]</c> dictionary merged
    /// onto the object root.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, object?>? Details { get; set; }

    /// <summary>
    /// Omits what says nothing: an empty <c>Warnings</c>, <c>Substitutions</c> or
    /// <c>retainedForRepair</c>, a <c>featureCountDelta</c> of zero, a <c>durationMs</c> that is not
    /// positive, and <c>Errors</c> that only repeat the message. Property names map through
    /// CamelCase, so they are matched case-insensitively here.
    /// </summary>
    private static void DropNothingToSay(JsonTypeInfo typeInfo)
    {
        // The modifier runs for every type the resolver describes, nested receipts included, so
        // the guard keeps it to OperationResult's own properties.
        if (typeInfo.Type != typeof(OperationResult))
        {
            return;
        }

        foreach (JsonPropertyInfo property in typeInfo.Properties)
        {
            // property.Name is already the camelCase JSON name, such as "featureCountDelta", so
            // Names compares it with the member name case-insensitively.
            if (Names(property, nameof(FeatureCountDelta)))
            {
                property.ShouldSerialize = static (_, value) => value is int delta && delta != 0;
            }
            else if (Names(property, nameof(DurationMs)))
            {
                // The factories leave durationMs at 0 unless given one, so a result nobody timed
                // writes no durationMs.
                property.ShouldSerialize = static (_, value) => value is long elapsed && elapsed > 0;
            }
            else if (Names(property, nameof(Errors)))
            {
                // Needs the owning result as well as the list, since whether Errors only repeats
                // the message depends on Success and UserFacingMessage.
                property.ShouldSerialize = static (owner, value) => ErrorsSayMoreThanTheMessage(owner, value);
            }
            else if (Array.Exists(SilentWhenEmpty, member => Names(property, member)))
            {
                // A null list also fails the property pattern, so null and empty lists are both
                // omitted.
                property.ShouldSerialize = static (_, value) => value is IReadOnlyList<string> { Count: > 0 };
            }
        }
    }

    /// <summary>
    /// Returns true when Errors should be written, and an empty or null list never is. Error("Disk
    /// full") gives Errors ["Disk full"], which matches the message of a failed result, so it is
    /// dropped. ConnectionLost's entry carries the hex HResult and differs from its message, so it
    /// stays. A successful result keeps even a single entry.
    /// </summary>
    private static bool ErrorsSayMoreThanTheMessage(object? owner, object? value)
    {
        if (value is not IReadOnlyList<string> { Count: > 0 } errors)
        {
            return false;
        }

        // `Errors` is nearly always the failure message echoed. Suppress only when the single entry IS
        // the primary `UserFacingMessage` of a failed result — genuinely redundant.
        return errors.Count != 1 || owner is not OperationResult result || result.Success
            || !string.Equals(errors[0], result.UserFacingMessage, StringComparison.Ordinal);
    }

    private static bool Names(JsonPropertyInfo property, string member) =>
        string.Equals(property.Name, member, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reads the rollback entry back out of Details; a missing key or a value of another type gives
    /// null rather than an exception.
    /// </summary>
    [JsonIgnore]
    public RollbackReceipt? RollbackReceipt =>
        Details is not null && Details.TryGetValue(RollbackDetailKey, out object? rollback)
            ? rollback as RollbackReceipt
            : null;

    /// <summary>
    /// Stored under the "rollback" key, so RollbackReceipt finds it and ToJson writes it at the
    /// root.
    /// </summary>
    public OperationResult WithRollbackReceipt(RollbackReceipt rollback) =>
        WithDetail(RollbackDetailKey, rollback);

    /// <summary>
    /// The DropNothingToSay modifier runs when the type's metadata is first resolved during
    /// serialization, after SilentWhenEmpty below is initialized. WhenWritingNull also drops null
    /// strings, receipts, RequiresHumanAction and Details.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false,
        TypeInfoResolver = new DefaultJsonTypeInfoResolver
        {
            Modifiers = { DropNothingToSay },
        },
    };

    // Lists that are left out of the JSON while they are empty.
    private static readonly string[] SilentWhenEmpty =
        ["Warnings", "Substitutions", RetainedForRepairKey];

    public string ToJson() => JsonSerializer.Serialize(this, _jsonOptions);

    public static OperationResult From(IOperationResult source)
    {
        // An OperationResult comes back as the same instance, not a copy, so setting its mutable
        // members also changes the caller's object.
        if (source is OperationResult typed)
        {
            return typed;
        }

        // Other implementations are copied member by member; Details and CollateralSummary are not
        // carried over and start null.
        return new OperationResult
        {
            Success = source.Success,
            Disposition = source.Disposition,
            FeatureName = source.FeatureName,
            FeatureCountDelta = source.FeatureCountDelta,
            ErrorType = source.ErrorType,
            UserFacingMessage = source.UserFacingMessage,
            Resolution = source.Resolution,
            RequiresHumanAction = source.RequiresHumanAction,
            Warnings = source.Warnings,
            Substitutions = source.Substitutions,
            Errors = source.Errors,
            DurationMs = source.DurationMs,
            MutationReceipt = source.MutationReceipt,
            RetainedForRepair = source.RetainedForRepair,
        };
    }

    public OperationResult WithDetail(string key, object? value, string? warning = null)
    {
        // The dictionary is copied because a with-copy alone would share this instance's Details
        // reference, and an existing key is overwritten. A blank warning is ignored; otherwise it
        // is appended, so Warnings ["a"] with warning "b" becomes ["a", "b"].
        var details = Details is null
            ? new Dictionary<string, object?>()
            : new Dictionary<string, object?>(Details);
        details[key] = value;
        return this with
        {
            Details = details,
            Warnings = string.IsNullOrWhiteSpace(warning)
                ? Warnings
                : [.. Warnings, warning],
        };
    }

    /// <summary>
    /// A null or empty list returns this same instance; otherwise the extra warnings follow the
    /// existing ones in order.
    /// </summary>
    public OperationResult WithWarnings(IReadOnlyList<string>? extra) =>
        extra is { Count: > 0 }
            ? this with { Warnings = [.. Warnings, .. extra] }
            : this;

    /// <summary>
    /// Details is copied so the new result and this one do not share one mutable dictionary.
    /// </summary>
    public OperationResult WithMutationReceipt(MutationReceipt? receipt) =>
        this with
        {
            Details = Details is null ? null : new Dictionary<string, object?>(Details),
            MutationReceipt = receipt,
        };

    /// <summary>
    /// With the default delta and duration of 0, ToJson writes neither.
    /// </summary>
    public static OperationResult Ok(
        string featureName,
        int featureCountDelta = 0,
        long durationMs = 0) => new()
    {
        Success = true,
        FeatureName = featureName,
        FeatureCountDelta = featureCountDelta,
        DurationMs = durationMs
    };

    public static OperationResult OkWithWarnings(string featureName, IReadOnlyList<string> warnings, int featureCountDelta = 0, long durationMs = 0) => new()
    {
        Success = true,
        FeatureName = featureName,
        FeatureCountDelta = featureCountDelta,
        Warnings = warnings,
        DurationMs = durationMs
    };

    /// <summary>
    /// Errors repeats the message, so ToJson leaves Errors out for this failure.
    /// </summary>
    public static OperationResult SilentFailure(
        string message,
        long durationMs = 0) => new()
        {
            Success = false,
            ErrorType = "SILENT_FAILURE",
            UserFacingMessage = message,
            Errors = new[] { message },
            DurationMs = durationMs
        };

    /// <summary>
    /// Only an exception that ComConnectionLost.Describes accepts keeps its HResult and message in
    /// the result; any other becomes Error(failureMessage) with no exception text.
    /// </summary>
    public static OperationResult FromException(Exception ex, string failureMessage)
    {
        if (!ComConnectionLost.Describes(ex))
            return Error(failureMessage);

        return ConnectionLost(ex);
    }

    /// <summary>
    /// Errors holds the HResult as eight hex digits plus the exception message; for example, an
    /// HResult of -1 gives "0xFFFFFFFF ...". Because that differs from the fixed message, Errors is
    /// written.
    /// </summary>
    private static OperationResult ConnectionLost(Exception ex) => new()
    {
        Success = false,
        Disposition = RunDisposition.ConnectionLost,
        ErrorType = "COM_CONNECTION_LOST",
        UserFacingMessage = "Lost the connection to SolidWorks — it may have been closed or stopped responding. Reopen your model and try again.",
        Errors = new[] { $"0x{ex.HResult:X8} {ex.Message}" },
    };

    public static OperationResult Cancelled(string toolName)
    {
        // The same text fills UserFacingMessage and Errors, so ToJson omits Errors.
        string message = FeatureEngineErrors.StoppedBeforeStarting(toolName);
        return new()
        {
            Success = false,
            Disposition = RunDisposition.Cancelled,
            ErrorType = "CANCELLED",
            UserFacingMessage = message,
            Errors = new[] { message }
        };
    }

    public static OperationResult Error(string message, long durationMs = 0) => new()
    {
        Success = false,
        ErrorType = "ERROR",
        UserFacingMessage = message,
        Errors = new[] { message },
        DurationMs = durationMs
    };

    /// <summary>
    /// An empty resolution becomes null and is omitted; a whitespace-only one is kept, whereas
    /// TargetFailure maps any blank text to null.
    /// </summary>
    public static OperationResult PreconditionFailed(string userFacingMessage, string resolution = "") => new()
    {
        Success = false,
        ErrorType = "PRECONDITION_FAILED",
        UserFacingMessage = userFacingMessage,
        Resolution = string.IsNullOrEmpty(resolution) ? null : resolution,
        Errors = new[] { userFacingMessage }
    };

    /// <summary>
    /// <c>UNSUPPORTED</c>, for an intent a tool's argument vocabulary cannot express. Not
    /// <c>INVALID_ARGUMENT</c>: an agent that garbled an id retries correctly, an agent told its whole
    /// intent has no lever does not.
    /// </summary>
    public static OperationResult NoLever(string userFacingMessage, string resolution = "")
        => PreconditionFailed(userFacingMessage, resolution) with { ErrorType = "UNSUPPORTED" };

    /// <summary>
    /// A precondition failure that no retry with different arguments can reach; only a person can
    /// resolve it.
    /// </summary>
    public static OperationResult NeedsHumanAction(
        string userFacingMessage,
        string resolution = "")
        => PreconditionFailed(userFacingMessage, resolution) with { RequiresHumanAction = true };

    /// <summary>
    /// "VALIDATION_FAILED" is also in DurableTargetErrorTypes, so TargetFailure can produce the
    /// same tag with a Resolution attached.
    /// </summary>
    public static OperationResult ValidationFailed(string message) => new()
    {
        Success = false,
        ErrorType = "VALIDATION_FAILED",
        UserFacingMessage = message,
        Errors = new[] { message }
    };

    /// <summary>
    /// Stable JSON error tags for durable-target failures — the closed set
    /// <see cref="TargetFailure"/> accepts; any other tag is rejected at run time.
    /// </summary>
    public static readonly IReadOnlySet<string> DurableTargetErrorTypes = new HashSet<string>(StringComparer.Ordinal)
    {
        "TARGET_CONTEXT_CHANGED",
        "TARGET_STALE",
        "TARGET_AMBIGUOUS",
        "VALIDATION_FAILED"
    }.ToReadOnlySet();

    /// <summary>A durable-target precondition failure with a stable, typed tag.</summary>
    public static OperationResult TargetFailure(string errorType, string message, string resolution = "")
    {
        // The set compares ordinally, so case matters: "target_stale" throws
        // ArgumentOutOfRangeException.
        if (!DurableTargetErrorTypes.Contains(errorType))
        {
            throw new ArgumentOutOfRangeException(nameof(errorType), errorType,
                "Unsupported durable-target error type.");
        }

        return new()
        {
            Success = false,
            ErrorType = errorType,
            UserFacingMessage = message,
            Resolution = string.IsNullOrWhiteSpace(resolution) ? null : resolution,
            Errors = new[] { message },
        };
    }
}
