using Vellafen.AddIn.Core.Api;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.AddIn.Utils;
using Vellafen.AddIn.Core.Auth;
using Vellafen.Shared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Vellafen.AddIn.Core.Chat
{
    /// <summary>
    /// Stateless apart from the shared static outbox, so separate instances all feed one queue and
    /// one set of delivery rules.
    /// </summary>
    public sealed class ChatPersistenceService
    {
        /// <summary>
        /// Caps on how many characters of an error body reach the log, so a large HTML or JSON
        /// error page cannot flood it.
        /// </summary>
        private const int CreateErrorLogChars = 300;
        private const int AppendErrorLogChars = 200;

        /// <summary>
        /// Shared by every caller of this class so the whole add-in has one fire-and-forget write queue.
        /// </summary>
        static ChatOutbox _outbox;

        /// <summary>
        /// Persistence runs through the managed backend (see <c>server-managed/src/chat-routes.ts</c>).
        /// </summary>
        static string Base() => VellafenApiBase.RequireBaseUrl();

        /// <summary>
        /// Returns null only for a body that is not valid JSON. A blank body becomes an empty
        /// object, so every flag that ChatWriteAck reads is absent and therefore reads as true.
        /// </summary>
        static JObject Parsed(string body)
        {
            try
            {
                return JObject.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// Sends one authenticated request to the backend and reads its body. <c>null</c> when the client
        /// produced no response at all.
        /// </summary>
        static async Task<(HttpResponseMessage, string)?> SendAuthedAsync(HttpMethod method, string relative, JObject? jsonBody = null)
        {
            // This is a factory rather than a single request, because an HttpRequestMessage can be
            // sent only once. The client can build a fresh request with the same method, URL and
            // body each time it sends.
            Func<HttpRequestMessage> buildRequest = () =>
            {
                // TrimEnd stops a configured base URL ending in '/' from producing '//' before the
                // relative path, which always starts with '/'.
                var request = new HttpRequestMessage(method, Base().TrimEnd('/') + relative);
                if (jsonBody != null)
                    request.Content = new StringContent(jsonBody.ToString(Formatting.None), Encoding.UTF8, "application/json");
                return request;
            };

            // The Interactive timeout applies to every call here, including background outbox
            // deliveries. No caller token is passed, so only that timeout ends a send.
            var resp = await VellafenApiClient.SendAuthedAsync(buildRequest, default, VellafenApiTimeouts.Interactive).ConfigureAwait(false);
            if (resp == null)
                return null;

            // The body is read even on error statuses, because the callers log it or classify it.
            // The caller disposes the response.
            var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            return (resp, body);
        }

        /// <summary>
        /// Removes the attachment files behind the automatic verification-log captures.
        /// </summary>
        /// <remarks>
        /// Best-effort: any failure is logged and reported as <c>0</c>, never thrown.
        /// </remarks>
        /// <returns>How many files were actually removed, or <c>0</c> when the request did not succeed.</returns>
        public async Task<int> DeleteAttachmentsAsync(IEnumerable<string> s3Keys)
        {
            // Null input, blank keys and exact duplicates are dropped before sending. For example,
            // ["a", "a", " "] becomes ["a"], so the count compared below is 1, not 3.
            var keys = s3Keys?.Where(k => !string.IsNullOrWhiteSpace(k)).Distinct(StringComparer.Ordinal).ToList();
            if (keys == null || keys.Count == 0)
                return 0;

            try
            {
                var result = await SendAuthedAsync(HttpMethod.Post, "/api/v1/attachments/delete", new JObject
                {
                    ["s3Keys"] = new JArray(keys),
                }).ConfigureAwait(false);
                if (result == null)
                    return 0;

                var (resp, respBody) = result.Value;
                using (resp)
                {
                    if (!resp.IsSuccessStatusCode)
                        return 0;

                    // A missing or non-numeric "deletedCount" counts as 0 deleted. A partial
                    // delete is still returned as the real count; only the shortfall is logged.
                    var deleted = Parsed(respBody)?["deletedCount"]?.Value<int>() ?? 0;
                    if (deleted < keys.Count)
                        Logger.Warn($"ChatPersistenceService: asked to delete {keys.Count} attachment(s) and the backend " +
                            $"deleted {deleted}.");
                    return deleted;
                }
            }
            catch (Exception ex)
            {
                Logger.Warn($"ChatPersistenceService.DeleteAttachmentsAsync failed: {ex.Message}");
                return 0;
            }
        }

        /// <summary>
        /// Loads the chats the signed-in user owns, newest first.
        /// </summary>
        /// <remarks>
        /// Unlike the one-shot lookups here, an unreachable service <em>throws</em> — the sidebar
        /// shows the empty state, and an empty state is exactly how "your chats vanished" looks. Callers catch it.
        /// </remarks>
        /// <param name="beforeUpdatedAt">Epoch-ms cursor for "load more"; <c>null</c> for the first page.</param>
        public async Task<List<ChatRecord>> ListChatsAsync(long? beforeUpdatedAt = null, int? limit = null)
        {
            // Both cursor values are formatted with the invariant culture, so the query never
            // carries locale digit grouping or separators.
            var query = new List<string>();
            if (beforeUpdatedAt != null)
                query.Add("before=" + beforeUpdatedAt.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            if (limit != null)
                query.Add("limit=" + limit.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // With no arguments this is the bare path with no "?". With both, for example, it
            // becomes "/api/v1/chats?before=1700000000000&limit=50".
            var relative = "/api/v1/chats" + (query.Count > 0 ? "?" + string.Join("&", query) : "");

            var result = await SendAuthedAsync(HttpMethod.Get, relative).ConfigureAwait(false);
            // Throws instead of returning an empty list, so the sidebar can tell "no chats" apart
            // from "service down".
            if (result == null)
                throw new ChatHistoryUnavailableException("No response from the chat service.");

            var (resp, body) = result.Value;
            using (resp)
            {
                if (!resp.IsSuccessStatusCode)
                    throw new ChatHistoryUnavailableException($"{(int)resp.StatusCode} {resp.ReasonPhrase}");
                // A 2xx body that is not a JSON array throws from the deserializer. That exception
                // is not caught here either.
                return ChatResponses.Listed(body);
            }
        }

        /// <summary>
        /// Loads one owned chat, with its messages.
        /// </summary>
        /// <remarks>
        /// <b>Every</b> failure here collapses to <c>null</c>: this backs the one-shot "open this specific
        /// chat" commands, which must not strand anyone on an error page. A caller that needs to tell
        /// "empty" from "broken" should use <see cref="ListChatsAsync"/> instead, which throws.
        /// </remarks>
        public async Task<ChatWithMessages?> GetChatAsync(string? chatId)
        {
            // A blank id returns null without a request, matching the "every failure is null"
            // rule.
            if (string.IsNullOrWhiteSpace(chatId)) return null;
            try
            {
                var result = await SendAuthedAsync(HttpMethod.Get, VellafenRoutes.Chat(chatId!)).ConfigureAwait(false);
                if (result == null) return null;
                var (resp, body) = result.Value;
                using (resp)
                {
                    // Any non-2xx status, 404 included, yields null. Callers cannot tell a missing
                    // chat from a server error.
                    if (resp.StatusCode == HttpStatusCode.NotFound || !resp.IsSuccessStatusCode) return null;
                    // A literal "null" body also deserializes to null.
                    return ChatResponses.One(body);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("ChatPersistenceService.GetChatAsync failed", ex);
                return null;
            }
        }

        /// <summary>
        /// Requests a short-lived signed URL for a private attachment. Called at the moment one is needed —
        /// a signed URL minted when a chat is <em>listed</em> would already have expired before the user
        /// opened it.
        /// </summary>
        public async Task<string?> GetAttachmentUrlAsync(string? s3Key)
        {
            // The key is passed to the route builder as given. Blank keys never reach it.
            if (string.IsNullOrWhiteSpace(s3Key)) return null;
            try
            {
                var result = await SendAuthedAsync(HttpMethod.Get, VellafenRoutes.Attachment(s3Key!)).ConfigureAwait(false);
                if (result == null) return null;
                var (resp, body) = result.Value;
                using (resp)
                {
                    if (!resp.IsSuccessStatusCode) return null;
                    return ChatResponses.AttachmentUrl(body);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("ChatPersistenceService.GetAttachmentUrlAsync failed", ex);
                return null;
            }
        }

        /// <summary>
        /// Resolves a private attachment's bytes — ask the backend for a read URL, then GET that URL.
        /// </summary>
        public async Task<byte[]?> DownloadAttachmentBytesAsync(string? s3Key, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(s3Key))
                return null;
            try
            {
                // This is a second round trip: first the signed URL, then the bytes. A failure in
                // either step returns null, not an exception.
                var url = await GetAttachmentUrlAsync(s3Key).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(url))
                    return null;
                // The deadline combines the Download timeout with the caller's token. Disposing it
                // releases the linked source when the method exits.
                using var deadline = VellafenApiClient.Deadline(VellafenApiTimeouts.Download, cancellationToken);
                using var resp = await VellafenApiClient.GetExternalStreamAsync(url!, deadline.Token).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                    return null;
                // The whole attachment is buffered in memory, and the same deadline also bounds
                // the body read.
                return await resp.Content.ReadAsByteArrayAsync(deadline.Token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.Error("ChatPersistenceService.DownloadAttachmentBytesAsync failed", ex);
                return null;
            }
        }

        /// <summary>
        /// Mints a chat id on the managed backend and persists the first user message. The returned creation
        /// tells the chat whether the server kept what it was handed.
        /// </summary>
        public async Task<ChatCreation?> CreateChatAsync(string? initialQuery)
        {
            try
            {
                var result = await SendAuthedAsync(HttpMethod.Post, "/api/v1/chats", new JObject
                {
                    ["initialQuery"] = initialQuery ?? "",
                }).ConfigureAwait(false);
                if (result == null)
                    return null;

                var (resp, body) = result.Value;
                using (resp)
                {
                    if (!resp.IsSuccessStatusCode)
                    {
                        // The body is logged cut down to CreateErrorLogChars, so status and reason
                        // always appear in full.
                        Logger.Warn($"ChatPersistenceService.CreateChatAsync: {(int)resp.StatusCode} {resp.ReasonPhrase} — {TextTruncation.Ellipsize(body!, CreateErrorLogChars)}");
                        return null;
                    }

                    // A 2xx body that is not a JSON object throws here and is caught below as a
                    // null creation. A body with no usable "chatId" also yields null.
                    return ChatCreation.FromResponse(JObject.Parse(body!));
                }
            }
            catch (Exception ex)
            {
                Logger.Error("ChatPersistenceService.CreateChatAsync failed", ex);
                return null;
            }
        }

        /// <summary>
        /// Hands the shared outbox back any delivery it held off while signed out. A no-op while the
        /// outbox has not been created yet.
        /// </summary>
        public void ResumeHeldWrites()
        {
            // The field is read under the gate, but the resume runs after the lock is released, so
            // delivery work never runs while holding OutboxGate.
            ChatOutbox? outbox;
            lock (OutboxGate)
                outbox = _outbox;
            outbox?.ResumeForTheSignedInUser();
        }

        /// <summary>
        /// The queue every persistence caller shares, created on first use and keyed to the signed-in user.
        /// </summary>
        public ChatOutbox Outbox
        {
            get
            {
                lock (OutboxGate)
                {
                    // Creating it under the lock guarantees a single outbox even when several
                    // threads touch it first at the same moment. The user id is a delegate, so it
                    // is read at delivery time, not fixed at creation.
                    return _outbox ??= new ChatOutbox(DeliverAsync, null, () => UserAuthService.CurrentSub);
                }
            }
        }

        /// <summary>
        /// Queues a message for persistence and returns <b>immediately</b>, without waiting for the write.
        /// </summary>
        /// <remarks>
        /// The caller regains control at once and the write happens behind the scenes through
        /// <see cref="Outbox"/>. The return type is Task-typed so existing <c>await</c> call sites compile
        /// unchanged. Nothing observable from this method distinguishes a delivered write from a failed one.
        /// </remarks>
        /// <returns>A completed task: <c>false</c> when there is no chat id, otherwise <c>true</c> once queued.</returns>
        public Task<bool> AppendMessageAsync(string? chatId, string? role, string? text, List<ChatAttachment>? attachments = null, string? traceId = null, bool? verified = null, JObject? run = null)
        {
            // Only a missing chat id reports false. Every other input is queued, because the
            // result says nothing about delivery.
            if (string.IsNullOrWhiteSpace(chatId))
                return Task.FromResult(false);

            Outbox.Submit(new PendingChatWrite
            {
                ChatId = chatId!,
                Role = role ?? "user",
                Text = text ?? "",
                Attachments = attachments is { Count: > 0 } ? attachments : null,
                TraceId = string.IsNullOrWhiteSpace(traceId) ? null : traceId,
                Verified = verified,
                Run = run is { HasValues: true } ? run : null,
            });

            return Task.FromResult(true);
        }

        /// <summary>
        /// Classifies an append response for the outbox: what to do with the message that was being
        /// delivered, given what the backend said about it.
        /// </summary>
        /// <remarks>
        /// Must stay in step with <c>server-managed/src/chat-routes.ts</c>. A successful response whose
        /// body says nothing was kept is <see cref="ChatWriteOutcome.NotRetained"/>, distinct from
        /// "keep the message and try again".
        /// </remarks>
        public static ChatWriteOutcome AppendOutcome(HttpStatusCode status, string body)
        {
            // These statuses are checked first so they become Rejected and are dropped. Under the
            // generic non-2xx rule below they would be retried without end.
            if (status == HttpStatusCode.BadRequest
                || status == HttpStatusCode.NotFound
                || status == HttpStatusCode.RequestEntityTooLarge)
                return ChatWriteOutcome.Rejected;

            // Every other non-2xx status, 401/403 included, keeps the message for a later delivery attempt.
            if ((int)status < 200 || (int)status >= 300)
                return ChatWriteOutcome.Retry;

            // Reached only on 2xx. An empty body, a malformed body or missing flags all read as
            // Delivered, because absent flags count as true. Only an explicit false gives
            // NotRetained.
            return ChatWriteAck.Of(Parsed(body)).Stored
                ? ChatWriteOutcome.Delivered
                : ChatWriteOutcome.NotRetained;
        }

        /// <summary>
        /// Builds the POST body for one write, carrying the write's identity as <c>writeId</c>.
        /// </summary>
        /// <remarks>
        /// The identity is what lets the server recognise a re-sent message instead of saving it twice.
        /// </remarks>
        internal static JObject AppendBody(PendingChatWrite write)
        {
            // The three base fields are always sent, even when text is empty. The write id is what
            // lets the server spot a repeated delivery.
            var body = new JObject
            {
                ["role"] = write.Role,
                ["text"] = write.Text,
                ["writeId"] = write.Id,
            };

            // These checks repeat the filtering in AppendMessageAsync, so a write that skips that
            // path still gets the same body shape.
            if (write.Attachments is { Count: > 0 })
                body["attachments"] = JArray.FromObject(write.Attachments);
            if (!string.IsNullOrWhiteSpace(write.TraceId))
                body["traceId"] = write.TraceId;
            if (write.Verified != null)
                body["verified"] = write.Verified.Value;
            // Only a run that actually captured something is worth sending.
            if (write.Run != null && write.Run.HasValues)
                body["run"] = write.Run;

            return body;
        }

        static async Task<ChatWriteOutcome> DeliverAsync(PendingChatWrite write, CancellationToken cancellationToken)
        {
            // A write cancelled before sending throws and is not counted as an outcome. After this
            // point the token is no longer observed.
            cancellationToken.ThrowIfCancellationRequested();

            var body = AppendBody(write);

            try
            {
                var result = await SendAuthedAsync(
                    HttpMethod.Post, VellafenRoutes.ChatMessages(write.ChatId), body).ConfigureAwait(false);
                // "No response at all" is treated like a network failure, so the message stays
                // queued.
                if (result == null)
                    return ChatWriteOutcome.Retry;

                var (resp, respBody) = result.Value;
                using (resp)
                {
                    // The log lines below depend on the classification. Only NotRetained and
                    // Rejected are logged; Delivered and Retry pass silently.
                    var outcome = AppendOutcome(resp.StatusCode, respBody);
                    if (outcome == ChatWriteOutcome.NotRetained)
                    {
                        // On a non-temporary chat this is the entire, correct path — say so rather than
                        // logging what looks like a failure.
                        Logger.Info("ChatPersistenceService: chat " + write.ChatId + " accepted the message but stored nothing.");
                    }
                    if (outcome == ChatWriteOutcome.Rejected)
                    {
                        // The body can be null-forgiven here because SendAuthedAsync always reads
                        // a string body before returning a result.
                        Logger.Warn($"ChatPersistenceService append rejected: {(int)resp.StatusCode} — {TextTruncation.Ellipsize(respBody!, AppendErrorLogChars)}");
                    }
                    return outcome;
                }
            }
            catch (Exception ex)
            {
                // Network or auth trouble keeps the message queued for a later delivery attempt.
                Logger.Warn("ChatPersistenceService append failed: " + ex.Message);
                return ChatWriteOutcome.Retry;
            }
        }

        /// <summary>
        /// Renames a chat. Returns <c>false</c> when there is no chat id, the service is unreachable or
        /// refuses, or the title was not stored.
        /// </summary>
        public async Task<bool> UpdateTitleAsync(string? chatId, string? newTitle)
        {
            if (string.IsNullOrWhiteSpace(chatId))
                return false;

            try
            {
                // A null title is sent as an empty string. Whether an empty title is accepted is
                // up to the server.
                var result = await SendAuthedAsync(HttpMethod.Patch, VellafenRoutes.ChatTitle(chatId!), new JObject
                {
                    ["title"] = newTitle ?? "",
                }).ConfigureAwait(false);
                if (result == null)
                    return false;

                var (resp, respBody) = result.Value;
                using (resp)
                {
                    // Both conditions are needed: a 2xx whose body says "retained": false still
                    // returns false. A 2xx with an empty body returns true.
                    return resp.IsSuccessStatusCode && ChatWriteAck.Of(Parsed(respBody)).Stored;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("ChatPersistenceService.UpdateTitleAsync failed", ex);
                return false;
            }
        }

        /// <summary>
        /// Edits a previous user message and drops everything after it, recovering the original text so
        /// it can be restored to the input box.
        /// </summary>
        /// <remarks>
        /// <see cref="EditChatResult.Success"/> is false whenever the message was NOT edited; callers must
        /// not restore the text in that case.
        /// </remarks>
        public async Task<EditChatResult?> EditUserMessageAndTruncateAsync(string? chatId, int messageIndex, string? newText)
        {
            // This single failure value is returned on every early exit and error path, so callers
            // always get Success false instead of null on failure.
            var result = new EditChatResult { Success = false };
            if (string.IsNullOrWhiteSpace(chatId))
                return result;

            try
            {
                var r = await SendAuthedAsync(HttpMethod.Post, VellafenRoutes.ChatEditUserMessage(chatId!), new JObject
                {
                    ["messageIndex"] = messageIndex,
                    ["newText"] = newText ?? "",
                }).ConfigureAwait(false);
                if (r == null)
                    return result;

                var (resp, body) = r.Value;
                using (resp)
                {
                    if (!resp.IsSuccessStatusCode)
                        return result;

                    // A "null" body falls back to the failure value. A malformed body throws and
                    // is caught below, with the same result.
                    return ChatResponses.Edited(body) ?? result;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("ChatPersistenceService.EditUserMessageAndTruncateAsync failed", ex);
                return result;
            }
        }

        /// <summary>
        /// This is a static field initializer, so it is set up before any member uses it, even
        /// though it is declared last.
        /// </summary>
        static readonly object OutboxGate = new object();
    }
}
