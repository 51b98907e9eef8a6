using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Vellafen.AddIn.Core.Drawings;
using Vellafen.Drawings.Reference;

namespace Vellafen.AddIn.Core.Bridge;

/// <summary>
/// What a drawing chat says about the references attached to it: one sentence per file it did not
/// use and why, and what it learned. <see cref="StopsTheTurn"/> is true when the attachments leave
/// the turn nothing to go on, so the reply is the turn's answer.
/// </summary>
internal sealed record ChatReferenceReply(IReadOnlyList<LocalizedText> Sentences, bool StopsTheTurn)
{
    /// <summary>The refusal codes of the files not used, one per file.</summary>
    public IReadOnlyList<string> NotUsedBecause { get; init; } = Array.Empty<string>();

    /// <summary>The sentences as one reply, or null when there is nothing to say.</summary>
    public LocalizedText? Said => Sentences.Count == 0 ? null : Sentences[0].FollowedBy(Sentences.Skip(1).ToList());

    /// <summary>Before any learn: the files refused when they were attached. Refused files stop the turn, which says why.</summary>
    public static ChatReferenceReply BeforeLearning(IReadOnlyList<RefusedReference> refused) =>
        new(refused.Select(NotUsed).ToList(), refused.Count > 0)
        {
            NotUsedBecause = refused.Select(file => file.Reason).ToList(),
        };

    /// <summary>
    /// After the chat's learn: the refusals at attach time, each reference that taught nothing and why,
    /// what cannot be recreated when a recreation was asked for, and what was learned. A learn that
    /// taught nothing stops the turn.
    /// </summary>
    public static ChatReferenceReply AfterLearning(
        IReadOnlyList<RefusedReference> refusedAtPick,
        AttachedReferenceLearnResult audit,
        IReadOnlyDictionary<string, ReplicaGap> gapsByFingerprint,
        bool askedToRecreate)
    {
        var sentences = refusedAtPick.Select(NotUsed).ToList();
        var codes = refusedAtPick.Select(file => file.Reason).ToList();

        foreach (var outcome in audit.References.Where(outcome => !outcome.Learned))
        {
            var unlearned = UnlearnedReference.Of(outcome.Failure);
            codes.Add(unlearned.Code);
            sentences.Add(new LocalizedText(
                "drawings.referenceNotLearned",
                $"{outcome.Reference.DisplayName} was not learned: {unlearned.Said ?? ReferenceRefusalWords.For(unlearned.Code)}",
                new JObject { ["fileName"] = outcome.Reference.DisplayName, ["reason"] = unlearned.Code }));
        }

        if (askedToRecreate)
        {
            foreach (var outcome in audit.References.Where(outcome => outcome.Learned))
            {
                var gap = gapsByFingerprint.TryGetValue(outcome.Reference.Fingerprint ?? string.Empty, out var found)
                    ? found
                    : ReplicaGap.None;
                if (gap != ReplicaGap.None) sentences.Add(NotRecreatable(outcome.Reference.DisplayName, gap));
            }
        }

        if (audit.Learned.Count > 0) sentences.Add(LearnedForThisChat(audit.Learned));

        return new ChatReferenceReply(sentences, audit.NothingLearned) { NotUsedBecause = codes };
    }

    /// <summary>The note that the named files teach this chat's drawings.</summary>
    public static LocalizedText LearnedForThisChat(IEnumerable<string> fileNames)
    {
        var names = fileNames.ToList();
        return new LocalizedText(
            "drawings.learnedForThisChat",
            $"Learned the drawing style of {string.Join(", ", names)} for this chat.",
            new JObject { ["files"] = new JArray(names) });
    }

    private static LocalizedText NotUsed(RefusedReference file)
    {
        var name = Path.GetFileName(file.Path);
        return new LocalizedText(
            "drawings.referenceNotUsed",
            $"{name} was not used: {ReferenceRefusalWords.For(file.Reason)}",
            new JObject { ["fileName"] = name, ["reason"] = file.Reason });
    }

    private static LocalizedText NotRecreatable(string name, ReplicaGap gap) => new(
        "drawings.referenceNotRecreatable",
        gap switch
        {
            ReplicaGap.Pdf => $"{name} is a PDF, so its drawing can be followed but not recreated.",
            ReplicaGap.PartNotFound => $"The part {name} was drawn of was not found, so its drawing cannot be recreated.",
            _ => $"{name} was learned without a record of its sheets, so its drawing cannot be recreated.",
        },
        new JObject { ["fileName"] = name, ["gap"] = gap.ToString() });
}
