// Stand-in for the hosted VELLAFEN API: the settings the stand-in server starts with
// (port, accounts, the version it offers, the model lineup and prompts it serves).
using System.Text.Json.Nodes;

namespace VellafenCloud;

/// <summary>One account the stand-in signs in. None is built in: they come from a file or a setting.</summary>
public sealed class CloudAccount
{
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    public string Name { get; set; } = "";

    /// <summary>When set, password sign-in asks for this code as a second step (SOFTWARE_TOKEN_MFA).</summary>
    public string? MfaCode { get; set; }
}

public sealed class CloudSettings
{
    /// <summary>The port on 127.0.0.1; 0 picks a free one.</summary>
    public int Port { get; set; }

    public List<CloudAccount> Accounts { get; } = new();

    /// <summary>The version <c>/api/v1/version</c> offers, and the installer file it serves for it.</summary>
    public string? Version { get; set; }
    public string? InstallerPath { get; set; }

    /// <summary>A model lineup document served as is by <c>/api/v1/models</c>.</summary>
    public string? LineupPath { get; set; }

    /// <summary>A folder of prompt files (<c>NAME.md</c> or <c>NAME.txt</c>) served by <c>/api/v1/prompts/{name}</c>.</summary>
    public string? PromptsFolder { get; set; }

    /// <summary>
    /// Reads the settings from the arguments (<c>--port N --accounts FILE --account EMAIL:PASSWORD
    /// --version V --installer FILE --lineup FILE --prompts DIR</c>), each falling back to its
    /// environment variable (<c>VELLAFEN_CLOUD_PORT</c>, <c>VELLAFEN_CLOUD_ACCOUNTS</c>, ...).
    /// </summary>
    public static CloudSettings FromArguments(string[] args)
    {
        var given = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            if (!args[i].StartsWith("--", StringComparison.Ordinal))
                throw new ArgumentException("Expected --name value pairs, got '" + args[i] + "'.");
            var name = args[i].Substring(2);
            if (!given.TryGetValue(name, out var values)) given[name] = values = new List<string>();
            values.Add(args[i + 1]);
        }
        if (args.Length % 2 != 0)
            throw new ArgumentException("The setting '" + args[args.Length - 1] + "' has no value.");

        string? One(string name)
        {
            if (given.TryGetValue(name, out var values)) return values[values.Count - 1];
            var env = Environment.GetEnvironmentVariable("VELLAFEN_CLOUD_" + name.ToUpperInvariant());
            return string.IsNullOrWhiteSpace(env) ? null : env;
        }

        var settings = new CloudSettings
        {
            Port = int.TryParse(One("port"), out var port) ? port : 0,
            Version = One("version"),
            InstallerPath = One("installer"),
            LineupPath = One("lineup"),
            PromptsFolder = One("prompts"),
        };
        if (One("accounts") is { } file)
            settings.Accounts.AddRange(ReadAccountsFile(file));
        var pairs = given.TryGetValue("account", out var listed)
            ? listed
            : One("account") is { } single ? new List<string> { single } : new List<string>();
        foreach (var pair in pairs)
        {
            int colon = pair.IndexOf(':');
            if (colon <= 0) throw new ArgumentException("An account is EMAIL:PASSWORD, got '" + pair + "'.");
            settings.Accounts.Add(new CloudAccount { Email = pair.Substring(0, colon), Password = pair.Substring(colon + 1) });
        }
        return settings;
    }

    /// <summary>Reads <c>{"accounts":[{"email":..,"password":..,"name":..,"mfaCode":..}]}</c>.</summary>
    public static IEnumerable<CloudAccount> ReadAccountsFile(string path)
    {
        var root = JsonNode.Parse(File.ReadAllText(path)) as JsonObject
            ?? throw new InvalidDataException(path + " is not a JSON object.");
        foreach (var node in root["accounts"] as JsonArray ?? new JsonArray())
        {
            if (node is not JsonObject entry) continue;
            var email = (string?)entry["email"];
            var password = (string?)entry["password"];
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password))
                throw new InvalidDataException(path + ": every account needs an email and a password.");
            yield return new CloudAccount
            {
                Email = email!.Trim(),
                Password = password!,
                Name = (string?)entry["name"] ?? "",
                MfaCode = (string?)entry["mfaCode"],
            };
        }
    }
}
