/*
 * Checks that ExtractedPatternParser finds the JSON object inside a fenced block in a prose reply
 * and still parses it despite a trailing comma. It also checks that
 * PatternAccumulator.UnionByFingerprint keeps an existing usable pattern when a later reading of
 * the same fingerprint failed, while still adding patterns with new fingerprints.
 */
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Reference;
using Xunit;

namespace Vellafen.Tests.Drawings;

/// <summary>Learning from references: a model's reply parsed into a drawing pattern, and readings folded together.</summary>
public class LearningFromReferencesTests
{
    [Fact]
    public void A_model_reply_parses_into_a_pattern_and_a_failed_reading_never_displaces_a_usable_one()
    {
        var reply = "Here is what the sheet shows:\n```json\n{\"fingerprint\":\"a\",\"items\":[{\"key\":\"units\",\"value\":\"mm\",\"confidence\":0.9},]}\n```";
        var parsed = ExtractedPatternParser.Parse(reply);
        Assert.NotNull(parsed);
        Assert.Equal("a", parsed.Fingerprint);
        Assert.False(PatternAccumulator.IsFailed(parsed));

        var failed = new ExtractedDrawingPattern
        {
            Fingerprint = "a",
            Items = [new ExtractedItem { Key = ExtractedItem.ExtractionErrorKey, Value = "timeout" }],
        };
        var fresh = new ExtractedDrawingPattern { Fingerprint = "b", Items = [new ExtractedItem { Key = "scale", Value = "1:2", Confidence = 0.8 }] };

        // Fingerprint a already has a usable pattern, so its failed reading is dropped; b is new
        // and is appended after it.
        var union = PatternAccumulator.UnionByFingerprint([parsed], [failed, fresh]);

        Assert.Equal([parsed, fresh], union);
        Assert.True(PatternAccumulator.IsFailed(failed));
    }
}
