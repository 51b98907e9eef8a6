using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.FeatureEngine.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Bridge;

/// <summary>The <c>findings</c> key on the cloud wire, plus how a turn's findings leave the host. Two consumers split the three things a finding carries: the chat bubble reads <c>code</c>, the argument reads the English, the renderer formats <c>params</c>.</summary>
internal static class HostFindingWire
{
    /// <summary>
    /// The wire key the renderer and the cloud read a turn's findings under. Renaming it changes
    /// what both sides look for.
    /// </summary>
    public const string FindingsKey = "findings";
    public const string NamesKey = "names";
    public const string ActivitiesKey = "activities";
    public const string CountKey = "count";
    public const string TotalKey = "total";
    public const string SubjectKey = "subject";
    public const string ChangedKey = "changed";
    public const string InstancesKey = "instances";
    public const string AlreadyKey = "already";
    public const string FailedKey = "failed";
    public const string PartsKey = "parts";

    /// <summary>Adds the turn's findings onto a reply's payload. Empty leaves the payload as its producer built it.</summary>
    internal static JObject Stamp(JObject payload, IReadOnlyList<HostFinding>? findings)
    {
        // Duplicates are removed before the count check, so the emptiness test counts the findings
        // that will actually travel.
        var carried = Distinct(findings);
        if (carried.Count > 0)
        {
            // The key is set only when there is at least one finding. A turn with none sends a
            // payload without `findings` at all, never an empty array.
            payload[FindingsKey] = new JArray(carried.Select(ToWire));
        }
        return payload;
    }

    /// <summary>The English an LLM reads, so the number that crosses the wire moves no decimal on the way across.</summary>
    internal static string Transcript(string? text, IReadOnlyList<HostFinding>? findings)
        => HostFinding.Transcribe(text, Distinct(findings));

    /// <summary>Carries a terminal reply's findings beside it, so the reply's text and the host's report of what changed travel together.</summary>
    internal static TurnOutcome Carrying(this TurnOutcome outcome, JObject? terminalPayload)
    {
        // A missing key, a non-array value or an empty array all leave the outcome unchanged. This
        // is what keeps `Said` and `HostFacts` from being overwritten with blanks.
        if (terminalPayload?[FindingsKey] is not JArray findings || findings.Count <= 0)
        {
            return outcome;
        }
        // `Said` is replaced by the payload's own text, with an absent text becoming empty, so the
        // reply and its facts always come from the same payload.
        return outcome with { Said = terminalPayload.Value<string>("text") ?? string.Empty, HostFacts = Facts(findings) };
    }

    private static string Facts(JArray findings)
    {
        // Each finding becomes "code params" on one line, with params printed compact. A finding
        // without params prints "{}", and one without a code prints nothing before the space.
        var lines = findings.OfType<JObject>().Select(finding => $"{finding["code"]} {finding["params"]?.ToString(Newtonsoft.Json.Formatting.None) ?? "{}"}");
        return "[TURN OUTCOME] Reported to the user by the host after the answer above, not the assistant's words: " + string.Join("; ", lines);
    }

    /// <summary>One change written twice would read as two, so findings with the same transcript travel once: the first one seen.</summary>
    private static IReadOnlyList<HostFinding> Distinct(IReadOnlyList<HostFinding>? findings)
        => findings!.GroupBy(finding => finding.Transcript, StringComparer.Ordinal).Select(same => same.First()).ToList();

    /// <summary>
    /// Each optional part is written only when present, so the renderer must treat every params key
    /// as optional.
    /// </summary>
    private static JObject ToWire(HostFinding finding)
    {
        var parameters = new JObject();
        if (finding.Names.Count > 0)
        {
            parameters[NamesKey] = new JArray(finding.Names);
        }
        if (finding.Activities.Count > 0)
        {
            parameters[ActivitiesKey] = new JArray(finding.Activities);
        }
        if (finding.Count is { } count)
        {
            parameters[CountKey] = count;
        }
        if (finding.Total is { } total)
        {
            parameters[TotalKey] = total;
        }
        if (!string.IsNullOrWhiteSpace(finding.Detail))
        {
            parameters["detail"] = finding.Detail;
        }
        if (finding.Batch is { } batch)
        {
            // The subject is serialized with System.Text.Json and reparsed, so it nests as a JSON
            // structure inside the params rather than as a quoted string.
            parameters[SubjectKey] = JToken.Parse(JsonSerializer.Serialize(batch.Subject));
            parameters[ChangedKey] = batch.Changed;
            parameters[InstancesKey] = batch.ChangedInstances;
            parameters[AlreadyKey] = batch.AlreadyAsRequested;
            parameters[FailedKey] = batch.Failed;
            parameters[PartsKey] = batch.Parts;
        }

        return new JObject
        {
            ["code"] = finding.Code,
            ["params"] = parameters
        };
    }
}
