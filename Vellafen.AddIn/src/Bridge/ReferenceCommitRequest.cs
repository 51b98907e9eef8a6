using System.Collections.Generic;
using System.Linq;
using Vellafen.AddIn.Core.Drawings;
using Vellafen.Drawings.Contracts.Standard;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Bridge;

/// <summary>
/// What the panel hands over for a chosen answer set.
/// </summary>
/// <param name="NewStandardName">Present only when the user typed a name for a new standard.</param>
internal sealed record ReferenceCommitRequest(
    string StandardId,
    string PlanId,
    IReadOnlyList<ReferenceAnswer> Answers)
{
    public string? NewStandardName { get; init; }

    /// <summary>
    /// Terms default to what was picked when the payload leaves them out.
    /// </summary>
    public LearnTerms Terms { get; init; } = LearnTerms.AsPicked;

    /// <summary>
    /// <c>null</c> on anything malformed.
    /// </summary>
    public static ReferenceCommitRequest? Of(JObject? payload)
    {
        // The standard id is trimmed, so an id of only whitespace counts as missing; the plan id
        // is not trimmed.
        var standardId = payload?["standardId"]?.ToString().Trim();
        if (string.IsNullOrEmpty(standardId)
            || payload?["planId"]?.ToString() is not { Length: > 0 } planId
            || payload["answers"] is not JArray entries) return null;

        var answers = entries.Select(AnswerOf).ToList();
        // One malformed answer rejects the whole request rather than committing a partial answer
        // set.
        if (!answers.All(answer => answer != null)) return null;

        return new ReferenceCommitRequest(standardId, planId, answers.OfType<ReferenceAnswer>().ToList())
        {
            NewStandardName = payload["name"] as JValue is { Type: JTokenType.String } name
                ? name.ToString()
                : null,
            Terms = LearnTermsWire.Of(payload)
        };
    }

    /// <summary>
    /// Part type and action must both be present and known; the option id alone may be absent.
    /// </summary>
    private static ReferenceAnswer? AnswerOf(JToken entry)
    {
        if (entry is not JObject answer
            || answer["partType"]?.ToString() is not { } partType
            || !RuleScopes.IsPartType(partType)
            || answer["action"]?.ToString() is not { } action
            || !ReferenceAnswerActions.IsKnown(action)) return null;

        return new ReferenceAnswer(partType, OptionIdOf(answer), action);
    }

    /// <summary>Absent, a <c>null</c>, and a non-string all mean "this question has no named answer".</summary>
    private static string? OptionIdOf(JObject answer) =>
        answer["optionId"] is JValue { Type: JTokenType.String } id ? id.ToString() : null;
}

/// <summary>
/// What the panel hands over after answering the type question.
/// </summary>
internal sealed record ReferenceTypeAnswersRequest(
    string StandardId,
    string PlanId,
    IReadOnlyList<ReferenceTypeAnswer> Answers)
{
    /// <summary>
    /// <c>null</c> on anything malformed.
    /// </summary>
    public static ReferenceTypeAnswersRequest? Of(JObject? payload)
    {
        var standardId = payload?["standardId"]?.ToString().Trim();
        if (string.IsNullOrEmpty(standardId)
            || payload?["planId"]?.ToString() is not { Length: > 0 } planId
            || payload["answers"] is not JArray entries) return null;

        var answers = entries.Select(AnswerOf).ToList();
        if (!answers.All(answer => answer != null)) return null;
        return new ReferenceTypeAnswersRequest(standardId, planId, answers.OfType<ReferenceTypeAnswer>().ToList());
    }

    /// <remarks>
    /// An answer needs a string option id. A missing or <c>null</c> part type is accepted as none;
    /// any other non-string part type, or an unknown one, makes the answer malformed.
    /// </remarks>
    private static ReferenceTypeAnswer? AnswerOf(JToken entry)
    {
        // The option id must be a JSON string; a number or a null makes the answer malformed.
        if (entry is not JObject answer || answer["optionId"] is not JValue { Type: JTokenType.String } id) return null;

        var partToken = answer["partType"];
        // Only a string or an explicit null is allowed here, so an object, array or number is
        // rejected instead of being read as none.
        if (partToken != null && partToken is not JValue { Type: JTokenType.String or JTokenType.Null }) return null;

        var partType = partToken is JValue { Type: JTokenType.String } root ? root.ToString() : null;
        if (partType != null && !RuleScopes.IsPartType(partType)) return null;

        return new ReferenceTypeAnswer(id.ToString(), partType);
    }
}
