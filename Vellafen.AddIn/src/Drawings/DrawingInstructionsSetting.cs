using System;
using System.Threading;
using System.Threading.Tasks;
using Vellafen.AddIn.Core.Bridge;
using Vellafen.AddIn.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Drawings
{
    /// <summary>
    /// The standing drawing instructions on this machine, and the Bridge's load and save of them.
    /// </summary>
    internal sealed class DrawingInstructionsSetting
    {
        /// <summary>
        /// The panel reads this key; null means success.
        /// </summary>
        private const string ErrorCodeKey = "errorCode";

        private readonly TextSettingCache _standing;

        public DrawingInstructionsSetting(TextSettingCache standing)
        {
            // A null cache would fail only at the first load or save, so it is rejected here.
            _standing = standing ?? throw new ArgumentNullException(nameof(standing));
        }

        /// <summary>
        /// Drops the cached instructions so the next read loads them again.
        /// </summary>
        public void Forget() => _standing.Forget();

        /// <summary>The standing instructions and this chat's own together.</summary>
        public async Task<DrawingInstructions> ForChatAsync(string forThisChat, CancellationToken ct)
            => new DrawingInstructions((await _standing.GetAsync(ct).ConfigureAwait(false)).Text, forThisChat);

        /// <summary>
        /// The Bridge's answer to the panel's drawing-instructions load. When the instructions are
        /// unavailable the packet carries an error code.
        /// </summary>
        public async Task<BridgeEnvelope> LoadedAsync(string requestId, CancellationToken ct)
        {
            var loaded = await _standing.GetAsync(ct).ConfigureAwait(false);
            // The packet is built even when the load is unavailable; the panel then gets the error
            // code along with whatever text the cache returned.
            return Reply(requestId, loaded, loaded.Available ? null : "drawings.instructionsUnavailable");
        }

        /// <summary>
        /// The Bridge's answer to saving what the person typed as the instructions' whole text.
        /// </summary>
        public async Task<BridgeEnvelope> SavedAsync(string requestId, string text)
        {
            // The length is checked before any save is tried, so text that is too long never
            // reaches the cache.
            if (Vellafen.Shared.DrawingInstructionsLimits.Exceeds(text))
            {
                return Reply(requestId, null, "drawings.instructionsTooLong");
            }

            var saved = await SaveAsync(text).ConfigureAwait(false);
            // On a failed save the reply carries empty text and false for sharedWithOrg, not what
            // the person typed.
            return Reply(requestId, saved, saved is null ? "drawings.instructionsNotSaved" : null);
        }

        /// <summary>Null when the save could not be done.</summary>
        private async Task<TextSetting> SaveAsync(string text)
        {
            try
            {
                return await _standing.SaveAsync(text).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // The exception is swallowed and turned into null so the panel gets an error code,
                // not a broken reply.
                Logger.Error($"[Bridge] drawing-instructions save failed: {ex.Message}", ex);
                return null;
            }
        }

        /// <param name="instructions">Null when there is nothing to send; the packet then carries empty text.</param>
        private static BridgeEnvelope Reply(string requestId, TextSetting instructions, string errorCode) =>
            new BridgeEnvelope
            {
                Type = "drawing-instructions",
                RequestId = requestId,
                Payload = new JObject
                {
                    ["text"] = instructions?.Text ?? string.Empty,
                    ["sharedWithOrg"] = instructions?.SharedWithOrg ?? false,
                    [ErrorCodeKey] = errorCode is null ? JValue.CreateNull() : new JValue(errorCode),
                },
            };
    }
}
