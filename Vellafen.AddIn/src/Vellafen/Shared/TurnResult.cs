using System.Security.Cryptography;
using System.Text;

namespace Vellafen.Shared;

/// <summary>
/// What a model turn answered with - its HTTP status, the body that answered it, the model that
/// really answered, and the delay a throttled answer asked the caller to wait out.
///
/// One record, so the answer is written and read back as a single JSON object of the same shape.
/// </summary>
public sealed record ModelTurnAnswer(
    int Status,
    string Body,
    string EffectiveModel,
    TimeSpan? RetryAfter)
{
    public string? TierChange { get; init; }

    public string Write()
    {
        var answer = new Newtonsoft.Json.Linq.JObject
        {
            ["status"] = Status,
            ["effectiveModel"] = EffectiveModel,
            ["retryAfterSeconds"] = RetryAfter is { } wait
                ? (int?)Math.Ceiling(wait.TotalSeconds)
                : null,
            ["body"] = Body,
        };

        // The key is left out entirely when there is no tier change, and Read then sees it as
        // null.
        if (TierChange is not null)
        {
            answer["tierChange"] = TierChange;
        }

        return answer.ToString(Newtonsoft.Json.Formatting.None);
    }

    public static ModelTurnAnswer Read(string json)
    {
        // Only status and body are required. Status must be a JSON integer and body a JSON string;
        // anything else is refused as a FormatException rather than read as defaults.
        if (Newtonsoft.Json.Linq.JToken.Parse(json) is not Newtonsoft.Json.Linq.JObject @object ||
            @object["status"] is not { Type: Newtonsoft.Json.Linq.JTokenType.Integer } ||
            @object["body"] is not { Type: Newtonsoft.Json.Linq.JTokenType.String })
        {
            throw new FormatException("A sealed turn answer names no status or body.");
        }

        return new ModelTurnAnswer(
            @object.Value<int>("status")!,
            Body: @object.Value<string>("body") ?? "",
            EffectiveModel: @object.Value<string>("effectiveModel"),
            RetryAfter: @object["retryAfterSeconds"] is {
                Type: Newtonsoft.Json.Linq.JTokenType.Integer
            }
                ? (TimeSpan?)TimeSpan.FromSeconds((double)@object.Value<int>("retryAfterSeconds")!)
                : null)
        { TierChange = @object.Value<string>("tierChange") };
    }
}

/// <summary>
/// The channel the model turn's answer comes back over - AES-GCM under a key handed to the
/// helper by its caller.
///
/// The nonce travels with the answer; the key is what makes the answer ours to open. GCM's tag
/// is what turns a caller that finds nothing there into one that is told, rather than one that
/// reads an empty string as "the model had nothing to say".
/// </summary>
public static class TurnResultSeal
{
    /// <summary>256 bits - the caller passes these back as the key.</summary>
    public const int KeyBytes = 32;

    private const int NonceBytes = 12;
    private const int TagBytes = 16;

    /// <summary>A fresh key, base64 for a command line. CSPRNG and small.</summary>
    public static string NewKey() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(KeyBytes));

    /// <summary>null, not an exception, when no usable key was given: nothing, or anything that
    /// is not exactly a base64 key of the right size.</summary>
    public static byte[]? ReadKey(string? encoded)
    {
        if (string.IsNullOrWhiteSpace(encoded))
        {
            return null;
        }

        var key = new byte[KeyBytes];
        // The buffer is exactly KeyBytes long, so longer input fails to decode rather than being
        // truncated. The written check then rejects shorter input.
        return Convert.TryFromBase64String(encoded.Trim(), key, out var written)
                && written == KeyBytes
            ? key
            : null;
    }

    /// <summary>
    /// The output is nonce, then ciphertext, then tag, in that order, and Open slices it the same
    /// way. A 2-byte payload seals to 12 + 2 + 16 = 30 bytes before base64.
    /// </summary>
    public static string Seal(byte[] key, string jobId, string payload)
    {
        var clear = Encoding.UTF8.GetBytes(payload);
        var sealed1 = new byte[NonceBytes + clear.Length + TagBytes];
        var nonce = sealed1.AsSpan(0, NonceBytes);
        // A fresh random nonce on every call, because GCM must never reuse a nonce under one key.
        // The per-run key can therefore seal many answers.
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(key, TagBytes);
        aes.Encrypt(
            nonce,
            clear,
            sealed1.AsSpan(NonceBytes, clear.Length),
            sealed1.AsSpan(NonceBytes + clear.Length, TagBytes),
            Encoding.UTF8.GetBytes(jobId));
        // The job id binds the seal to this caller: an answer left from another run fails to open
        // rather than reading in as this turn's.
        return Convert.ToBase64String(sealed1);
    }

    public static string Open(byte[] key, string jobId, string sealedText)
    {
        // A sealed text that is not base64 throws FormatException here, before any length or tag
        // check.
        var bytes = Convert.FromBase64String(sealedText);
        if (bytes.Length < NonceBytes + TagBytes)
        {
            // Not "the model had nothing to say" - that is a sealed, empty payload, and reads back as "".
            throw new CryptographicException("A sealed turn answer is shorter than its nonce and tag.");
        }
        // Ciphertext length equals plaintext length in GCM, so the clear buffer is whatever
        // remains after the nonce and tag. A 28-byte input opens to an empty string.
        var clear = new byte[bytes.Length - NonceBytes - TagBytes];
        using var aes = new AesGcm(key, TagBytes);
        // Decrypt throws CryptographicException on a wrong key, a wrong job id or any altered
        // byte. It never returns partial plaintext.
        aes.Decrypt(
            bytes.AsSpan(0, NonceBytes),
            bytes.AsSpan(NonceBytes, clear.Length),
            bytes.AsSpan(NonceBytes + clear.Length, TagBytes),
            clear,
            Encoding.UTF8.GetBytes(jobId));
        return Encoding.UTF8.GetString(clear);
    }
}

/// <summary>
/// How long a polling caller may keep asking for one request to be answered.
/// </summary>
public static class RequestReadBudget
{
    /// <summary>Polling: the worst a read may spend.</summary>
    public static readonly TimeSpan Deadline = TimeSpan.FromSeconds(12);

    /// <summary>Polling: how long to wait before re-asking once the caller may have missed its
    /// answer - half the deadline, so a second interval still fits after the retry.</summary>
    public static readonly TimeSpan SecondAttemptAfter = TimeSpan.FromSeconds(6);
}
