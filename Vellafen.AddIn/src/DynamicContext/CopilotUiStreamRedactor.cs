/*
 * Removes agent protocol content from streamed model text so that only prose reaches the chat
 * display. FilterForUi puts the held-back tail from the previous call in front of the new delta
 * and finishes any pending JSON object first. It then scans the text with a small state machine:
 * inside a fence, VBA or plan block, or after an ACTION_JSON: label, it drops text up to the
 * closing marker. Otherwise it emits prose up to the earliest marker and switches into that
 * marker's state. Characters that might begin a marker go into _carry for the next call.
 * TakeHeldTail releases them at turn end, and Reset clears all state between responses.
 */
using System;
using System.Text;
using System.Text.Json;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Incremental filter with a tail buffer for marker fragments split across streaming deltas.
/// <see cref="FilterForUi"/> is cumulative over deltas for the current model response (JSON, fenced,
/// [PLAN] and VBA markers). <see cref="TakeHeldTail"/> returns a small trailing fragment that was held back
/// because it could still start a marker; when an agent action JSON payload is in progress, nothing is
/// released so a literal <c>[/VBA]</c> string inside JSON cannot strand UI text.
/// </summary>
public sealed class CopilotUiStreamRedactor
{
    /// <summary>
    /// Text from the opening brace of a candidate JSON object that has not yet formed a complete
    /// object. While it is non-empty, FilterForUi feeds each new delta into it before any other
    /// scanning, and nothing from it is ever emitted as JSON.
    /// </summary>
    private readonly StringBuilder _jsonAccum = new();
    /// <summary>
    /// Trailing characters withheld because they could be the first part of a marker. FilterForUi
    /// puts them in front of the next delta, so a marker split as "[VB" + "A]" is still recognised.
    /// </summary>
    private readonly StringBuilder _carry = new();
    private bool _insideVba;
    private bool _insideFenceBody; // between an opening "```" fence and the closing fence
    private bool _fenceHeaderPending; // marker seen but language-tag line extends past this delta
    private bool _afterActionJsonLabel; // "ACTION_JSON:" matched; next good "{" is the action object
    private bool _insidePlanBlock;

    private const string PlanOpenTag = "[PLAN]";
    private const string PlanCloseTag = "[/PLAN]";
    private static string VbaOpenStr => "[VBA]";
    private static string VbaCloseStr => "[/VBA]";
    /// <summary>
    /// Unlike the other markers, the fence is matched ordinally. The bracketed tags and the
    /// ACTION_JSON label are matched case-insensitively.
    /// </summary>
    private static ReadOnlySpan<char> FenceMarker => "```".AsSpan();

    /// <summary>
    /// If incremental filtering is sitting in an internal state where withholding an unclosed marker tail is
    /// wrong (JSON, fences, VBA or plan blocks), return empty. Otherwise return any characters
    /// held only because they could still become the start of a VBA / ACTION_JSON / fence marker (e.g. an
    /// <c>[ACTION]</c> fragment that never turned out to be a real tag). Safe to call at turn end.
    /// </summary>
    public string TakeHeldTail()
    {
        // While a block is open or JSON is pending, the carry is kept rather than cleared, so it
        // can still complete a closing marker. For example, after "Done [AN" the text "Done " was
        // already emitted, and this method returns "[AN".
        if (_insideVba || _insideFenceBody || _insidePlanBlock || _jsonAccum.Length > 0 || _carry.Length == 0)
        {
            return string.Empty;
        }

        var result = _carry.ToString();
        _carry.Clear();
        return result;
    }

    public void Reset()
    {
        // Every flag and both buffers are cleared, so the next response starts scanning as plain
        // prose with nothing held back.
        _insideVba = false;
        _insideFenceBody = false;
        _fenceHeaderPending = false;
        _afterActionJsonLabel = false;
        _insidePlanBlock = false;
        _jsonAccum.Clear();
        _carry.Clear();
    }

    /// <summary>
    /// Redacts agent marker payloads for the chat HUD. Pass each streaming delta of the current model
    /// response in order; multi-line fenced / VBA / plan block state is carried across calls.
    /// </summary>
    public string FilterForUi(string delta)
    {
        // Returns early only when there is no new text and nothing held over. An empty delta with
        // a non-empty carry still runs, so the held characters can be reconsidered.
        if (string.IsNullOrEmpty(delta) && _carry.Length == 0 && _jsonAccum.Length == 0)
        {
            return string.Empty;
        }

        var input = new StringBuilder(_carry.Length + (delta?.Length ?? 0));
        input.Append(_carry);
        if (!string.IsNullOrEmpty(delta))
        {
            input.Append(delta);
        }

        // The carry's contents now sit at the front of input, so it is emptied here. Any new hold
        // found in this call is appended again later.
        _carry.Clear();

        var emit = new StringBuilder();

        // A JSON object from an earlier delta is still open. The new text extends it, and if it is
        // still incomplete, nothing more is emitted this call.
        if (_jsonAccum.Length > 0)
        {
            _jsonAccum.Append(input);
            if (!TryDrainJsonAccum(ref emit, false))
            {
                return emit.ToString();
            }

            // The object was drained. Whatever text followed it becomes the buffer that is scanned
            // below.
            input.Clear();
            input.Append(_jsonAccum);
            _jsonAccum.Clear();
        }

        var workingBuffer = input.ToString();
        var index = 0;

        while (index < workingBuffer.Length)
        {
            // The ACTION_JSON: label was consumed earlier, and whitespace after it is dropped. If
            // the buffer ends here, the flag stays set so the next delta keeps looking for the
            // '{'.
            if (_afterActionJsonLabel)
            {
                while (index < workingBuffer.Length && char.IsWhiteSpace(workingBuffer[index]))
                {
                    index++;
                }

                if (index >= workingBuffer.Length)
                {
                    return emit.ToString();
                }

                if (workingBuffer[index] == '{')
                {
                    _jsonAccum.Clear();
                    _jsonAccum.Append(workingBuffer.AsSpan(index));
                    _afterActionJsonLabel = false;
                    // Passing true makes malformed JSON after a label get cut out as a brace block
                    // instead of being handed back as prose.
                    if (!TryDrainJsonAccum(ref emit, true))
                    {
                        return emit.ToString();
                    }

                    // Text after the consumed object is rescanned from its start.
                    workingBuffer = _jsonAccum.ToString();
                    _jsonAccum.Clear();
                    index = 0;
                }
                else
                {
                    // No object follows the label. The label itself stays dropped, and the
                    // remaining text is scanned normally.
                    _afterActionJsonLabel = false;
                }

                continue;
            }

            // The opening fence's language-tag line ran past the previous delta. The rest of that
            // line is skipped, then one CR, LF or CRLF, before the fence body begins.
            if (_fenceHeaderPending)
            {
                while (index < workingBuffer.Length && workingBuffer[index] is not ('\n' or '\r'))
                {
                    index++;
                }

                if (index >= workingBuffer.Length)
                {
                    return emit.ToString();
                }

                if (workingBuffer[index] == '\r')
                {
                    index++;
                }

                if (index < workingBuffer.Length && workingBuffer[index] == '\n')
                {
                    index++;
                }

                _fenceHeaderPending = false;
                _insideFenceBody = true;
                continue;
            }

            if (_insideFenceBody)
            {
                // Everything up to and including the closing fence is discarded. Text after it
                // goes back through the marker scan.
                var fenceSpan = workingBuffer.AsSpan(index);
                var closeIndex = fenceSpan.IndexOf(FenceMarker, StringComparison.Ordinal);
                if (closeIndex < 0)
                {
                    var holdMax = CountSuffixMatchingMarkerPrefix(fenceSpan, FenceMarker);
                    if (holdMax > 0)
                    {
                        // Only a possible start of the closing fence is held. For example, a body
                        // ending in "x``" holds "``" so that a following "`" completes the marker.
                        // The rest of the body is dropped.
                        _carry.Append(workingBuffer.AsSpan(workingBuffer.Length - holdMax, holdMax));
                    }

                    return emit.ToString();
                }

                index += closeIndex + FenceMarker.Length;
                _insideFenceBody = false;
                continue;
            }

            if (_insideVba)
            {
                // Case-insensitive, so a closing tag written as "[/vba]" also ends the VBA block.
                var closeIndex = workingBuffer.IndexOf(VbaCloseStr, index, StringComparison.OrdinalIgnoreCase);
                if (closeIndex < 0)
                {
                    var holdMax = CountSuffixMatchingMarkerPrefixIgnoreCase(
                        workingBuffer.AsSpan(index),
                        VbaCloseStr.AsSpan());
                    if (holdMax > 0)
                    {
                        _carry.Append(workingBuffer.AsSpan(workingBuffer.Length - holdMax, holdMax));
                    }

                    return emit.ToString();
                }

                index = closeIndex + VbaCloseStr.Length;
                _insideVba = false;
                continue;
            }

            if (_insidePlanBlock)
            {
                // Swallow everything between [PLAN] and [/PLAN] — it is internal-only analyst reasoning
                // and must never reach the chat UI. When no close tag is present, hold trailing bytes that
                // could become the start of one across delta boundaries.
                var closeIdx = workingBuffer.IndexOf(PlanCloseTag, index, StringComparison.OrdinalIgnoreCase);
                if (closeIdx < 0)
                {
                    var holdMax = CountSuffixMatchingMarkerPrefixIgnoreCase(
                        workingBuffer.AsSpan(index),
                        PlanCloseTag.AsSpan());
                    if (holdMax > 0)
                    {
                        _carry.Append(workingBuffer.AsSpan(workingBuffer.Length - holdMax, holdMax));
                    }

                    return emit.ToString();
                }

                // Scanning resumes just past "[/PLAN]". Text after the tag is treated as prose
                // again.
                index = closeIdx + PlanCloseTag.Length;
                _insidePlanBlock = false;
                continue;
            }

            // Each kind of marker is located from the current index. The earliest one decides what
            // the next stretch of text is.
            var jsonLabelIdx =
                workingBuffer.AsSpan(index).IndexOf("ACTION_JSON:".AsSpan(), StringComparison.OrdinalIgnoreCase);
            var actionLabelPos = jsonLabelIdx >= 0 ? index + jsonLabelIdx : -1;
            var actionTagIdx = workingBuffer.IndexOf("[ACTION]", index, StringComparison.OrdinalIgnoreCase);
            var answerTagIdx = workingBuffer.IndexOf("[ANSWER]", index, StringComparison.OrdinalIgnoreCase);
            var planOpenIdx = workingBuffer.IndexOf(PlanOpenTag, index, StringComparison.OrdinalIgnoreCase);
            // Earliest bracketed marker ([ACTION]/[ANSWER]/[PLAN]).
            const int bracketedActionOpenLength = 8; // [ACTION]
            const int bracketedAnswerOpenLength = 8; // [ANSWER]
            var actionFamilyMarkerIdx = -1;
            var actionFamilyMarkerLen = 0;
            // Of the three bracketed tags, the one starting first is chosen, along with its
            // length. Example: in "[ANSWER] ok [ACTION]", [ANSWER] at 0 wins with length 8.
            if (actionTagIdx >= 0 &&
                (actionFamilyMarkerIdx < 0 || actionTagIdx < actionFamilyMarkerIdx))
            {
                actionFamilyMarkerIdx = actionTagIdx;
                actionFamilyMarkerLen = bracketedActionOpenLength;
            }

            if (answerTagIdx >= 0 &&
                (actionFamilyMarkerIdx < 0 || answerTagIdx < actionFamilyMarkerIdx))
            {
                actionFamilyMarkerIdx = answerTagIdx;
                actionFamilyMarkerLen = bracketedAnswerOpenLength;
            }
            
            if (planOpenIdx >= 0 &&
                (actionFamilyMarkerIdx < 0 || planOpenIdx < actionFamilyMarkerIdx))
            {
                actionFamilyMarkerIdx = planOpenIdx;
                actionFamilyMarkerLen = PlanOpenTag.Length;
            }
            
            var boundaryActionIdx = actionFamilyMarkerIdx;
            var boundaryActionMarkerLen = actionFamilyMarkerLen;

            var fenceLineStart = workingBuffer.AsSpan(index).IndexOf(FenceMarker, StringComparison.Ordinal);
            var fenceOpenIdx = fenceLineStart >= 0 ? index + fenceLineStart : -1;
            var vbaOpenIdx = workingBuffer.IndexOf(VbaOpenStr, index, StringComparison.OrdinalIgnoreCase);
            var jsonStartIdx = FindNextJsonObjectStart(workingBuffer, index);
            // At most one of these flags can be true, because each later flag requires all earlier
            // ones to be false. Ties on position go in this order: label, bracketed tag, fence,
            // VBA, bare JSON.
            var jsonLabelWins = actionLabelPos >= 0 &&
                                (boundaryActionIdx < 0 || actionLabelPos <= boundaryActionIdx) &&
                                (fenceOpenIdx < 0 || actionLabelPos <= fenceOpenIdx) &&
                                (vbaOpenIdx < 0 || actionLabelPos <= vbaOpenIdx) &&
                                (jsonStartIdx < 0 || actionLabelPos <= jsonStartIdx);
            var boundaryWins = boundaryActionIdx >= 0 &&
                               !jsonLabelWins &&
                               (fenceOpenIdx < 0 || boundaryActionIdx <= fenceOpenIdx) &&
                               (vbaOpenIdx < 0 || boundaryActionIdx <= vbaOpenIdx) &&
                               (jsonStartIdx < 0 || boundaryActionIdx <= jsonStartIdx);
            var fenceWins = fenceOpenIdx >= 0 &&
                            !jsonLabelWins &&
                            !boundaryWins &&
                            (vbaOpenIdx < 0 || fenceOpenIdx <= vbaOpenIdx) &&
                            (jsonStartIdx < 0 || fenceOpenIdx <= jsonStartIdx);
            var vbaWins = vbaOpenIdx >= 0 &&
                          !jsonLabelWins &&
                          !boundaryWins &&
                          !fenceWins &&
                          (jsonStartIdx < 0 || vbaOpenIdx <= jsonStartIdx);
            var jsonWins = jsonStartIdx >= 0 &&
                           !jsonLabelWins &&
                           !boundaryWins &&
                           !fenceWins &&
                           !vbaWins;

            if (jsonLabelWins)
            {
                // Prose before the label is emitted, and the label text itself is skipped.
                emit.Append(workingBuffer, index, actionLabelPos - index);
                index = actionLabelPos + "ACTION_JSON:".Length;
                _afterActionJsonLabel = true;
                continue;
            }

            if (boundaryWins)
            {
                // Only the tag itself is removed. After [ACTION] or [ANSWER], scanning just
                // continues, so the text following those tags is still emitted.
                emit.Append(workingBuffer, index, boundaryActionIdx - index);
                index = boundaryActionIdx + boundaryActionMarkerLen;

                // Enter plan block only for explicit [PLAN].
                if (boundaryActionIdx == planOpenIdx)
                {
                    _insidePlanBlock = true;
                }

                continue;
            }

            if (fenceWins)
            {
                emit.Append(workingBuffer, index, fenceOpenIdx - index);
                index = fenceOpenIdx + FenceMarker.Length;

                // The opening fence's language tag, such as "vba", is skipped to the end of its
                // line. If the line does not end in this buffer, _fenceHeaderPending carries the
                // skip into the next call.
                while (index < workingBuffer.Length && workingBuffer[index] is not ('\n' or '\r'))
                {
                    index++;
                }

                if (index >= workingBuffer.Length)
                {
                    _fenceHeaderPending = true;
                    return emit.ToString();
                }

                if (workingBuffer[index] == '\r')
                {
                    index++;
                }

                if (index < workingBuffer.Length && workingBuffer[index] == '\n')
                {
                    index++;
                }

                _insideFenceBody = true;
                continue;
            }

            if (vbaWins)
            {
                // Text before "[VBA]" is emitted. Everything from the tag onward is dropped until
                // "[/VBA]".
                emit.Append(workingBuffer, index, vbaOpenIdx - index);
                index = vbaOpenIdx + VbaOpenStr.Length;
                _insideVba = true;
                continue;
            }

            if (jsonWins)
            {
                // No wrapper label — detect a bare {…} object. A stray brace must not strand prose
                // behind a follow-on { or leak the JSON; parse it, then skip past the object and keep scanning.
                emit.Append(workingBuffer, index, jsonStartIdx - index);
                _jsonAccum.Clear();
                _jsonAccum.Append(workingBuffer.AsSpan(jsonStartIdx));
                if (!TryDrainJsonAccum(ref emit))
                {
                    return emit.ToString();
                }

                workingBuffer = _jsonAccum.ToString();
                _jsonAccum.Clear();
                index = 0;
                continue;
            }

            // No marker remains. Everything is emitted except a trailing fragment that could start
            // one. For example, "see [AC" emits "see " and carries "[AC".
            var remainder = workingBuffer.AsSpan(index);
            var holdTail = MaxProtocolSuffixHold(remainder);
            if (holdTail > 0)
            {
                emit.Append(workingBuffer, index, remainder.Length - holdTail);
                _carry.Append(workingBuffer.AsSpan(workingBuffer.Length - holdTail, holdTail));
            }
            else
            {
                emit.Append(workingBuffer, index, workingBuffer.Length - index);
            }

            break;
        }

        return emit.ToString();
    }

    /// <summary>
    /// Returns false while the accumulator holds an object that is probably only truncated, so the
    /// caller waits. Returns true once it is drained, leaving in _jsonAccum any text that follows,
    /// which the caller rescans.
    /// </summary>
    private bool TryDrainJsonAccum(ref StringBuilder emit, bool afterLabel = false)
    {
        // Loops so that back-to-back objects are all consumed. For "{\"a\":1}{\"b\":2} done", both
        // objects are removed, then " done" does not start with '{' and is returned for scanning.
        while (_jsonAccum.Length > 0)
        {
            var chunk = _jsonAccum.ToString();
            var trimmed = chunk.TrimStart();
            if (trimmed.Length == 0 || trimmed[0] != '{')
            {
                return true;
            }

            // The scanner works on UTF-8 bytes and is tried with both values of its flag. Either
            // success gives the byte length of a complete root object at the start.
            var utf8 = Encoding.UTF8.GetBytes(chunk);
            if (Utf8JsonRootObjectScanner.TryGetCompleteRootObjectPrefix(
                    new ReadOnlySpan<byte>(utf8),
                    false,
                    out var consumed) ||
                Utf8JsonRootObjectScanner.TryGetCompleteRootObjectPrefix(
                    new ReadOnlySpan<byte>(utf8),
                    true,
                    out consumed))
            {
                // Complete JSON objects are consumed here and discarded — the chat HUD must never show them.
                var byteSpan = utf8.AsSpan(0, consumed);
                // The byte count is turned back into a char count by decoding the slice. Non-ASCII
                // text makes the two counts differ, so the bytes cannot be removed from the
                // StringBuilder directly.
                var jsonSlice = Encoding.UTF8.GetString(byteSpan);
                _jsonAccum.Remove(0, jsonSlice.Length);
                continue;
            }

            if (IsDefinitelyBadJsonNotJustTruncated(chunk))
            {
                if (!afterLabel)
                {
                    var wsSkipped = chunk.Length - trimmed.Length;
                    // Without a preceding label, a brace that does not look like the start of an
                    // object is handed back intact. It is then rescanned and emitted as ordinary
                    // text.
                    if (!LooksLikeJsonObjectAfterOpeningBrace(chunk, wsSkipped + 1))
                    {
                        return true;
                    }
                }

                // When the call succeeds, its out string replaces the accumulator and draining
                // continues. When it fails, the whole accumulator is dropped.
                if (AgentResponseParser.TryRemoveLeadingBalancedBraceObject(chunk, out var without))
                {
                    _jsonAccum.Clear();
                    if (without.Length > 0)
                    {
                        _jsonAccum.Append(without);
                    }
                }
                else
                {
                    _jsonAccum.Clear();
                    return true;
                }

                continue;
            }

            // The text is incomplete but not yet provably broken. It stays in the accumulator for
            // the next delta.
            return false;
        }

        return true;
    }

    // True for malformed JSON unless the parser error points at an unexpected end (keep buffering then).
    private static bool IsDefinitelyBadJsonNotJustTruncated(string chunk)
    {
        if (string.IsNullOrEmpty(chunk))
        {
            return false;
        }

        try
        {
            // A full parse that succeeds counts as not bad. A parse that fails is judged by its
            // error text.
            JsonDocument.Parse(Encoding.UTF8.GetBytes(chunk));
            return false;
        }
        catch (JsonException ex)
        {
            var message = ex.Message ?? string.Empty;
            // An error message containing "end" is read as a truncated object, so buffering
            // continues. For example, "{\"a\":" is expected to fail this way, while other errors
            // mark the chunk as malformed.
            return message.IndexOf("end", StringComparison.OrdinalIgnoreCase) < 0;
        }
    }

    // First '{' whose next significant token could begin a JSON object member or value.
    private static int FindNextJsonObjectStart(string s, int from)
    {
        // Each '{' is checked in order, and only one followed by a plausible object token counts.
        // Example: in "a {b} {\"k\":1}", the brace at 2 is rejected because of 'b', and 6 is
        // returned.
        for (var j = from; j < s.Length; j++)
        {
            if (s[j] != '{')
            {
                continue;
            }

            if (LooksLikeJsonObjectAfterOpeningBrace(s, j + 1))
            {
                return j;
            }
        }

        return -1;
    }

    private static bool LooksLikeJsonObjectAfterOpeningBrace(string s, int idxAfterBrace)
    {
        var idx = idxAfterBrace;
        while (idx < s.Length && char.IsWhiteSpace(s[idx]))
        {
            idx++;
        }

        // A brace at the very end of the text is accepted, so an object split across deltas is
        // buffered rather than emitted.
        if (idx >= s.Length)
        {
            return true;
        }

        // A quote, closing brace, '[' or '{' after the brace is taken as an object start. Other
        // characters, such as a digit in "{1", reject the brace unless true, false or null
        // follows.
        switch (s[idx])
        {
            case '"':
            case '}':
            case '[':
            case '{':
                return true;
        }

        var span = s.AsSpan(idx);
        if (span.StartsWith("true".AsSpan(), StringComparison.Ordinal) ||
            span.StartsWith("false".AsSpan(), StringComparison.Ordinal) ||
            span.StartsWith("null".AsSpan(), StringComparison.Ordinal))
        {
            return true;
        }

        return false;
    }

    private static int CountSuffixMatchingMarkerPrefix(ReadOnlySpan<char> tail, ReadOnlySpan<char> marker)
    {
        // Tries the longest candidate first and caps it at marker length minus one, because a
        // complete marker would already have been found by the index search. Example: tail "abc``"
        // with "```" gives 2.
        for (var k = Math.Min(tail.Length, marker.Length - 1); k >= 1; k--)
        {
            if (tail[^k..].Equals(marker[..k], StringComparison.Ordinal))
            {
                return k;
            }
        }

        return 0;
    }

    private static int CountSuffixMatchingMarkerPrefixIgnoreCase(
        ReadOnlySpan<char> tail,
        ReadOnlySpan<char> marker)
    {
        var tailSuffixCount = tail.Length;
        for (var k = Math.Min(tailSuffixCount, marker.Length - 1); k >= 1; k--)
        {
            // This is the case-insensitive version of the suffix match. Example: tail "text [/vb"
            // with "[/VBA]" fails at k=5 and matches at k=4, so four characters are held.
            if (tail[(tailSuffixCount - k)..].Equals(marker[..k], StringComparison.OrdinalIgnoreCase))
            {
                return k;
            }
        }

        return 0;
    }

    private static int MaxProtocolSuffixHold(ReadOnlySpan<char> tail)
    {
        // Returns the longest suffix that could begin any protocol marker. That includes closing
        // tags, so a stray partial "[/VBA" or "[/PLAN" in prose is also held back.
        return Math.Max(
            Math.Max(
                Math.Max(
                    Math.Max(
                        Math.Max(
                            Math.Max(
                                Math.Max(
                                    CountSuffixMatchingMarkerPrefix(tail, FenceMarker),
                                    CountSuffixMatchingMarkerPrefixIgnoreCase(tail, VbaOpenStr.AsSpan())),
                                CountSuffixMatchingMarkerPrefixIgnoreCase(tail, VbaCloseStr.AsSpan())),
                            CountSuffixMatchingMarkerPrefixIgnoreCase(tail, "ACTION_JSON:".AsSpan())),
                        CountSuffixMatchingMarkerPrefixIgnoreCase(tail, "[ACTION]".AsSpan())),
                    CountSuffixMatchingMarkerPrefixIgnoreCase(tail, "[ANSWER]".AsSpan())),
                CountSuffixMatchingMarkerPrefixIgnoreCase(tail, PlanOpenTag.AsSpan())),
            CountSuffixMatchingMarkerPrefixIgnoreCase(tail, PlanCloseTag.AsSpan()));
    }
}
