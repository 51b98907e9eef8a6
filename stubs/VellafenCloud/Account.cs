// Stand-in for the hosted VELLAFEN API: what the stand-in keeps per account (its plan, settings,
// chats, attachments, rules, standards, indexed documents and the reports it was sent).
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Vellafen.Shared;

namespace VellafenCloud;

internal sealed class Account
{
    public Account(CloudAccount configured)
    {
        Configured = configured;
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(configured.Email.Trim().ToLowerInvariant()));
        Sub = "acct-" + BitConverter.ToString(hash, 0, 8).Replace("-", "").ToLowerInvariant();
    }

    public CloudAccount Configured { get; }
    public string Email => Configured.Email;
    public string Sub { get; }

    /// <summary>Billing stand-in: unpaid (free) until a test sets the plan.</summary>
    public string Plan = Plans.Free;
    public JsonObject Settings = new();
    public string? PreferredModel;
    public string? OrgId;
    public readonly HashSet<string> Devices = new();
    public readonly Dictionary<string, string> RefreshTokens = new();

    /// <summary>Tokens counted by the model endpoints and <c>usage/report</c>.</summary>
    public long Used;

    public readonly Dictionary<string, Chat> Chats = new(StringComparer.Ordinal);
    public readonly Dictionary<string, StoredFile> Attachments = new(StringComparer.Ordinal);
    public readonly Dictionary<string, JsonObject> TextSettings = new(StringComparer.Ordinal);
    public readonly List<StoredFile> CompanyDocs = new();
    public readonly Dictionary<string, Standard> Standards = new(StringComparer.Ordinal);
    public readonly Dictionary<string, List<string>> RagDocs = new(StringComparer.Ordinal);
    public readonly Dictionary<string, List<JsonObject>> Indices = new(StringComparer.Ordinal);
    public readonly Dictionary<string, JsonNode> IndexMappings = new(StringComparer.Ordinal);
    public JsonArray ProtectedPaths = new();
    public readonly List<JsonNode> Telemetry = new();
    public readonly List<JsonNode> Feedback = new();
    public readonly List<JsonNode> Diagnostics = new();
    public readonly List<JsonNode> Traces = new();
}

internal sealed class Chat
{
    public string ChatId = "";
    public string Title = "";
    public string InitialQuery = "";
    public long UpdatedAt;
    public readonly List<JsonObject> Messages = new();

    public JsonObject Row() => new() { ["chatId"] = ChatId, ["title"] = Title, ["updatedAt"] = UpdatedAt };
}

internal sealed class StoredFile
{
    public string Id = "";
    public string Key = "";
    public string FileName = "";
    public string ContentType = "application/octet-stream";
    public byte[] Bytes = Array.Empty<byte>();
    public string Sha256 = "";
    public long UploadedAt;

    /// <summary>Free-form fields the client sent with the file (part type, fingerprint, ...).</summary>
    public JsonObject Fields = new();
}

internal sealed class Standard
{
    public string StandardId = "";
    public string CreatedBy = "";
    public string? IdempotencyKey;
    public long UpdatedAt;

    /// <summary>The standard document as the add-in saved it.</summary>
    public JsonObject Document = new();
    public readonly List<StoredFile> Artifacts = new();
    public readonly List<StoredFile> References = new();
    public readonly List<JsonObject> Readings = new();
    public JsonObject? RuleSet;
    public JsonObject? ActiveTemplate;
}

/// <summary>The plans the billing stand-in knows, and what each allows (the project's own plan table).</summary>
internal static class Plans
{
    public const string Free = "free";
    private static readonly string[] Known = { Free, "student", "standard", "professional", "enterprise", "dev" };

    public static string Normalize(string? plan)
    {
        var wanted = (plan ?? "").Trim().ToLowerInvariant();
        return Array.IndexOf(Known, wanted) >= 0 ? wanted : Free;
    }

    /// <summary>The monthly budget in tokens; null for an unmetered plan.</summary>
    public static long? Budget(string plan) => plan switch
    {
        "student" => 3_500_000L,
        "standard" => 5_000_000L,
        "professional" => 10_000_000L,
        "enterprise" => 35_000_000L,
        "dev" => null,
        _ => 700_000L,
    };

    /// <summary>Every plan runs ask and imagine; agent and drawings go by what the project's plan table grants.</summary>
    public static bool AllowsMode(string plan, string? mode)
    {
        var m = string.IsNullOrWhiteSpace(mode) ? "ask" : mode!.Trim().ToLowerInvariant();
        return m switch
        {
            "ask" or "imagine" => true,
            "drawings" => Drawings(plan),
            _ => Agent(plan),
        };
    }

    public static bool Agent(string plan) => PlanCapabilities.Has(plan, PlanCapability.Agent);
    public static bool Drawings(string plan) => PlanCapabilities.Has(plan, PlanCapability.Drawings);
    public static bool EncryptionChoice(string plan) => PlanCapabilities.Has(plan, PlanCapability.ContentEncryptionChoice);
}
