using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Vellafen.Shared
{
    /// <summary>
    /// Where an endpoint lives and how its secret is referenced. An empty binding is
    /// the environment default, so a lineup that names no hosts behaves as before.
    /// </summary>
    public sealed record EndpointBinding(
        ModelEndpoint Kind,
        string? BaseUrl = null,
        string? SecretName = null)
    {
        /// <summary>
        /// True when nothing is named and the environment says where to go.
        /// </summary>
        public bool IsEnvironmentDefault => BaseUrl is null && SecretName is null;

        /// <summary>
        /// The environment's answer for an endpoint, with nothing overridden.
        /// </summary>
        public static EndpointBinding Default(ModelEndpoint kind)
            => new(kind, null, null);

        /// <summary>
        /// What the binding turns out to be once its choices are made - named in a way
        /// a diagnostic or an equality check can report.
        /// </summary>
        public string Describe()
            => IsEnvironmentDefault
                ? $"{Kind}"
                : $"{Kind} at {BaseUrl}";
    }

    /// <summary>
    /// Which deployment serves the level, and on what.
    /// </summary>
    public sealed record ModelRoute(string Deployment, EndpointBinding Binding)
    {
        /// <summary>
        /// What it is pointed at, named in a way a diagnostic or an equality check can
        /// report - so naming this deployment and reaching it agree on what counts as a
        /// difference.
        /// </summary>
        public string Describe() => $"'{Deployment}' on {Binding.Describe()}";
    }

    /// <summary>
    /// A lineup as loaded - its rows, where it came from, when it was read and the
    /// service rows it declares.
    /// </summary>
    public sealed record LineupSnapshot(
        int Version,
        IReadOnlyList<ModelRegistration> Rows,
        LineupSource Source,
        DateTimeOffset LoadedAt,
        IReadOnlyList<ServiceRegistration> Services)
    {
        /// <summary>
        /// A version of zero marks a lineup that was never stored; stored lineups count up from
        /// FirstStoredVersion, so with source "stored" a zero token such as "stored.0" still parses
        /// but names no stored row.
        /// </summary>
        public const int UnstoredVersion = 0;
        public const int FirstStoredVersion = 1;

        /// <inheritdoc cref="LineupSnapshot(int, IReadOnlyList{ModelRegistration}, LineupSource, DateTimeOffset, IReadOnlyList{ServiceRegistration})"/>
        public LineupSnapshot(
            int version,
            IReadOnlyList<ModelRegistration> rows,
            LineupSource source,
            DateTimeOffset loadedAt)
            : this(version, rows, source, loadedAt, ModelRegistry.DefaultServices)
        { }

        /// <summary>
        /// The row that serves a service, or <c>null</c> when the lineup declares none.
        /// </summary>
        public ServiceRegistration? Serving(ModelService service)
            => Services.FirstOrDefault(row => row.Service == service);

        /// <summary>
        /// As <see cref="Serving"/>, but a miss refuses - the edge needs a row and the
        /// lineup carries none for it.
        /// </summary>
        public ServiceRegistration RequireService(ModelService service)
            => Serving(service) ?? throw new InvalidOperationException(
                $"Lineup {VersionToken} declares no {ModelServices.Token(service)} row, so the edge that needs it has " +
                "no model, no host and no price. Publish the row rather than letting the edge name a deployment of its own: an edge that picks its own model spends outside the registry.");

        /// <summary>
        /// The lineup as the wire names it - its source and the number it stamped - so
        /// a complaint says which lineup and which version it was about rather than
        /// cross-wiring one run's rows against another's code.
        /// </summary>
        public string VersionToken => LineupVersions.Token(Source, Version);

        /// <summary>
        /// Whether a level resolved to a row - the lineup's own answer to the same
        /// question the picker asks.
        /// </summary>
        public bool Serves(ModelTier tier)
            => Rows.Any(row => row.Tier == tier);

        /// <returns>
        /// The row behind a level, or <c>null</c> when the lineup serves no such row -
        /// the miss a caller must answer rather than swallow, because feeding its
        /// symbolic id to the gateway is the refusal the lineup was supposed to make
        /// happen at the wire.
        /// </returns>
        public ModelRegistration? Row(ModelTier tier)
            => Rows.FirstOrDefault(row => row.Tier == tier);

        /// <summary>
        /// The row behind a level or refuses, naming what the lineup does serve.
        /// </summary>
        public ModelRegistration Require(ModelTier tier)
            => Row(tier) ?? throw new InvalidOperationException(
                $"The {tier} level is not served by lineup {VersionToken}, which offers " +
                $"[{string.Join(", ", Rows.Select(row => VellafenModelIds.TierToken(row.Tier)))}]. " +
                "Resolve the level against the lineup the turn was composed on before asking it for a model.");

        /// <summary>
        /// The levels this lineup serves, highest first.
        /// </summary>
        public IReadOnlyList<ModelTier> ServedTiers
            => Rows.Select(row => row.Tier).OrderByDescending(tier => tier).ToArray();
    }

    /// <summary>
    /// The version tokens a lineup carries as a string, and the reading that splits
    /// one back apart - one namer so writing and reading agree on the shape.
    /// </summary>
    public static class LineupVersions
    {
        /// <summary>
        /// Token writes this separator and Parse splits on its last occurrence, so a source token
        /// must never contain it.
        /// </summary>
        private const char Separator = '.';

        /// <summary>
        /// The token for a lineup version - "{source}.{version}" - the form every
        /// consumer writes and reads back as one shape rather than inventing its own.
        /// </summary>
        public static string Token(LineupSource source, int version)
            => $"{Token(source)}{Separator}{version}";

        /// <summary>
        /// The token alone - "compiled" / "bootstrap" / "stored".
        /// </summary>
        public static string Token(LineupSource source)
        {
            // A linear scan over three entries; a source missing from Tokens falls through to the
            // throw rather than producing a blank token.
            foreach (var (kind, token) in Tokens)
            {
                if (kind == source) return token;
            }

            // Both Token and Parse read the same table, so adding a source there is what makes it
            // both writable and readable.
            throw new InvalidOperationException(
                $"Lineup source '{source}' has no wire token, so a turn composed on it could not name the snapshot it " +
                "ran on and every pin check would silently pass. Give each source a token when you add it.");
        }

        /// <returns>
        /// The source and the version a token names, or null when it does not name
        /// both - a token with no recognized source is not "the floor" or "version
        /// zero", it is nothing.
        /// </returns>
        public static (LineupSource Source, int Version)? Parse(string token)
        {
            // A null token is read as empty and whitespace around the token is ignored, so "
            // stored.4 " parses as (Stored, 4) and null falls through to the null result below.
            var normalized = (token ?? string.Empty).Trim();
            // The last separator is taken, so the version is always the final segment and any
            // earlier dots stay part of the source text, which then matches no token and yields
            // null.
            var split = normalized.LastIndexOf(Separator);
            // The split must leave text on both sides: ".3" has no source and "stored." has no
            // version, so both return null rather than defaulting either half.
            if (split <= 0 || split == normalized.Length - 1) return null;

            // A negative count is refused here even if the reader accepts it, so "stored.-1" names
            // nothing rather than a version below the floor.
            if (!NumberTokens.TryReadCount(normalized[(split + 1)..], out var version) || version < 0)
            {
                return null;
            }

            var source = normalized[..split];
            foreach (var (kind, name) in Tokens)
            {
                // Source names compare ignoring case, so "Stored.2" reads back as the same lineup
                // that Token wrote as "stored.2".
                if (!string.Equals(source, name, StringComparison.OrdinalIgnoreCase)) continue;
                return (kind, version);
            }

            return null;
        }

        /// <summary>
        /// Every token must differ case-insensitively from the others, because Parse returns the
        /// first case-insensitive match.
        /// </summary>
        private static readonly (LineupSource Source, string Token)[] Tokens =
        [
            (LineupSource.Compiled, "compiled"),
            (LineupSource.Bootstrap, "bootstrap"),
            (LineupSource.Stored, "stored")
        ];
    }

    /// <summary>
    /// The narrowing of egress a deployment may set. Unset, the registry decides, so
    /// a platform that names no endpoints is exactly as before.
    /// </summary>
    public sealed class AllowedEndpoints
    {
        private readonly ModelEndpoint[]? _permitted;

        /// <summary>
        /// The constructor is private so every instance comes from From or Unrestricted, which
        /// keeps null as the only spelling of "no restriction".
        /// </summary>
        private AllowedEndpoints(ModelEndpoint[]? permitted) => _permitted = permitted;

        /// <summary>
        /// The permitted set from the environment, or no restriction when nothing was named.
        /// </summary>
        public static AllowedEndpoints FromEnvironment()
            => From(Environment.GetEnvironmentVariable("VELLAFEN_ALLOWED_ENDPOINTS"));

        /// <summary>
        /// Parse a knob that allows routing to certain endpoints. A named token that is
        /// not an endpoint throws, because today it names nothing and tomorrow
        /// it would permit something.
        /// </summary>
        public static AllowedEndpoints From(string? configured)
        {
            // Null, empty or whitespace-only configuration means no restriction, not an empty
            // allow-list.
            if (string.IsNullOrWhiteSpace(configured)) return Unrestricted;

            // Commas, semicolons and spaces all separate, empty entries are dropped and duplicates
            // collapse, so "a,,a; b" allows two endpoints.
            var permitted = configured
                .Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries)
                .Select(entry => entry.Trim())
                .Where(entry => entry.Length > 0)
                .Select(ParseOrThrow)
                .Distinct()
                .ToArray();

            // Separators and nothing else are treated as omission rather than as
            // "nothing is allowed".
            return permitted.Length == 0 ? Unrestricted : new AllowedEndpoints(permitted);
        }

        /// <summary>
        /// A null set permits every endpoint; a non-null set is never empty, because From returns
        /// Unrestricted instead of an empty array.
        /// </summary>
        public bool Permits(ModelEndpoint endpoint)
            => _permitted is null || _permitted.Contains(endpoint);

        /// <summary>
        /// What this boundary is, for the diagnostic that reports a refusal.
        /// </summary>
        public string Describe()
            => _permitted is null
                ? "every endpoint the lineup declares"
                : string.Join(", ", _permitted);

        /// <summary>
        /// Hyphens and underscores are stripped before parsing; the thrown message quotes the token
        /// as configured, not the stripped form, so the operator sees what they wrote.
        /// </summary>
        private static ModelEndpoint ParseOrThrow(string token)
        {
            // 'azure-openai' and 'azureopenai' and 'AzureOpenAI' name one thing.
            var normalized = token.Replace("-", string.Empty).Replace("_", string.Empty);
            // TryParse also accepts numeric text such as "7", which IsDefined then refuses unless
            // it is a declared member, so an undeclared number cannot widen egress.
            if (!Enum.TryParse<ModelEndpoint>(normalized, ignoreCase: true, out var endpoint) ||
                !Enum.IsDefined(endpoint))
            {
                throw new InvalidOperationException(
                    $"VELLAFEN_ALLOWED_ENDPOINTS names '{token}', which is not an endpoint this platform " +
                    $"can reach. Use one of: {string.Join(", ", Enum.GetNames<ModelEndpoint>())}.");
            }

            return endpoint;
        }

        /// <summary>
        /// No restriction was named at all.
        /// </summary>
        public static AllowedEndpoints Unrestricted { get; } = new(null);
    }

    /// <summary>
    /// What a deployment said about how fast its tier answered - the first output
    /// token and the pause between them.
    /// </summary>
    public sealed record ServiceLatency(TimeSpan FirstText, TimeSpan TextGap);
}
