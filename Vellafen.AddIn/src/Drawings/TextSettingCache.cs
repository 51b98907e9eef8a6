using System.Threading;
using System.Threading.Tasks;
using Vellafen.Drawings.Contracts;

namespace Vellafen.AddIn.Core.Drawings
{
    /// <summary>
    /// The account's shared Notes/ToC text, read at most once every few minutes rather than once per
    /// drawing — and a read that arrived without one never reads as "saved as blank space".
    ///
    /// <para>
    /// Writes go through here as well, so a saved text is immediately what the console shows and
    /// what the next learned drawing carries.
    /// </para>
    /// </summary>
    public sealed class TextSettingCache
    {
        /// <summary>How long a successful read is trusted before the next one asks again.</summary>
        private static readonly TimeSpan Ttl = TimeSpan.FromMinutes(5);

        private readonly TextSettingClient _client;
        private readonly object _gate = new();
        private TextSetting? _cached;
        private DateTime _cachedAtUtc = DateTime.MinValue;

        /// <summary>
        /// Bumped on everything that invalidates what was cached, so a read that was started
        /// before the invalidation cannot write its text back once it completes. Keeping the
        /// cache open is a convenience; showing one account's text to the next is not.
        /// </summary>
        private int _account;

        public TextSettingCache(TextSettingClient client)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
        }

        /// <summary>
        /// Drops what was cached, so the account's next read is asked of the service afresh.
        /// </summary>
        public void Forget()
        {
            lock (_gate)
            {
                _account++;
                _cached = null;
                _cachedAtUtc = DateTime.MinValue;
            }
        }

        public async Task<TextSetting> GetAsync(CancellationToken ct)
        {
            // The account is captured before any await, so a Forget that runs during the read
            // makes this call return Unavailable rather than the previous account's text.
            int account = CurrentAccount();
            if (IsStale())
            {
                // Two callers that both find the cache stale will each read the service; the last
                // result to arrive is the one kept.
                TextSetting fetched = await _client.GetAsync(ct).ConfigureAwait(false);
                Remember(fetched, account);
            }

            lock (_gate)
            {
                // When nothing is cached, for example after a Remember skipped a null, the result
                // is Unavailable, never None.
                return account == _account ? _cached ?? TextSetting.Unavailable : TextSetting.Unavailable;
            }
        }

        /// <summary>
        /// Saves the text and makes it what the console shows.
        /// </summary>
        public async Task<TextSetting> SaveAsync(string text)
        {
            int account = CurrentAccount();
            // The save ignores cancellation. Its result is cached only if no Forget happened
            // meanwhile, but it is returned either way.
            TextSetting saved = await _client.SaveAsync(text, default).ConfigureAwait(false);
            Remember(saved, account);
            return saved;
        }

        private int CurrentAccount()
        {
            lock (_gate)
            {
                return _account;
            }
        }

        private bool IsStale()
        {
            lock (_gate)
            {
                // MinValue makes the first read and the read after a Forget always stale.
                return DateTime.UtcNow - _cachedAtUtc >= Ttl;
            }
        }

        private void Remember(TextSetting setting, int account)
        {
            // A null result leaves the previous text and its timestamp in place, so the next call
            // asks the service again only once that text has expired.
            if (setting == null) return;
            lock (_gate)
            {
                if (account != _account) return;
                _cached = setting;
                _cachedAtUtc = DateTime.UtcNow;
            }
        }
    }

    /// <summary>What the account saved and the account's switch, as the console reads them.</summary>
    public sealed record TextSetting(string Text, bool SharedWithOrg, bool Available = true)
    {
        /// <summary>Read and nothing saved: the text is blank and the switch is off, which is a state.</summary>
        public static readonly TextSetting None = new(string.Empty, false);

        /// <summary>Not read. The console shows this rather than "None".</summary>
        public static readonly TextSetting Unavailable = new(string.Empty, false, Available: false);
    }
}
