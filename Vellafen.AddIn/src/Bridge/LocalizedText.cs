using Vellafen.AddIn.Core.DynamicContext;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Bridge;

/// <summary>A reply addressed to the user's screen and the model's context at once. The <see cref="Transcript"/> is the English an LLM reads; the <see cref="Code"/> is what the screen shows instead, through <c>payload.code</c>. The two are kept side by side rather than one derived from the other.</summary>
public sealed record LocalizedText(string Code, string Transcript, JObject? Args = null)
{
    /// <summary>The separator between a reply and the notices that follow it.</summary>
    private const string SentenceSeparator = " ";

    /// <summary>The separator between the two replies a combined reply joins.</summary>
    private const string ParagraphSeparator = "\n\n";

    /// <summary>Stamps this reply's code and arguments onto <paramref name="payload"/>.</summary>
    internal JObject StampOnto(JObject? payload) => LocalizedPayload.Stamp(payload, Code, Args);

    /// <summary>This reply as a clause, for composing with a sibling rather than standing on its own.</summary>
    internal JObject AsSentence() => LocalizedPayload.Text(Code, Transcript, Args);

    /// <summary>Joins this reply with the caller's own <paramref name="answer"/> under <paramref name="code"/>, keeping this reply under <paramref name="argument"/> and the answer under <c>answer</c> as separate fields.</summary>
    internal LocalizedText Leading(string code, string argument, LocalizedText answer)
        => new(
            code,
            Transcript + ParagraphSeparator + answer.Transcript,
            new JObject { [argument] = AsSentence(), ["answer"] = answer.AsSentence() });

    /// <summary>This reply followed by its notices in order. The notices accumulate under one <c>notices</c> field, in the order given, across repeated calls, each nested as its own clause rather than flattened into this reply's arguments.</summary>
    internal LocalizedText FollowedBy(IReadOnlyList<LocalizedText> notices)
    {
        // The arguments are deep-cloned so the original reply's Args is never mutated by the
        // appended notices.
        var args = Args is null ? new JObject() : (JObject)Args.DeepClone();
        // Notices from earlier calls are kept and the new ones appended. Calling with [A] and then
        // [B] gives notices [A, B].
        var clauses = args["notices"] as JArray ?? new JArray();
        args["notices"] = new JArray(clauses.Concat(notices.Select(notice => notice.AsSentence())));
        return this with
        {
            Transcript = string.Join(SentenceSeparator, notices.Select(notice => notice.Transcript).Prepend(Transcript)),
            Args = args
        };
    }
}
