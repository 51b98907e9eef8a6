using System.Text;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// The prose a truncated round produced before its output cap cut it off, held until the
/// round that completes the answer is known — and then stitched onto it, once.
///
/// <para>A conservative-tape round that hits the cap comes back with NO answer; a deep-tape round
/// comes back holding a TRUNCATED one; a conservative round that ALSO shipped salvageable
/// calls comes back with BOTH an empty answer and complete calls. Treating the second case the
/// way the first is treated throws away the half that arrived whole — the intake prose is the
/// whole "Intake: ..." answer the user approves before anything builds.</para>
///
/// <para>Dropping complete calls to preserve that prose is the same mistake in the other
/// direction: nothing downstream re-asks for an already-dispatched call, so the user sees an answer
/// that reads like a finished artefact when the geometry build never ran. That run therefore
/// refuses to mint prose-only recipe credit and
/// <see cref="BedrockToolAgentRunner.AnnotateUnfinishedBuild"/> must name any salvaged plan
/// step as a finding, not as done. The answer KEEPS the prose; the unattended recipe
/// PRODUCT does not.</para>
///
/// <para>One value, threaded by reference through both loops (the tool agent's two-pass
/// converse and the free agent's continuation loop) — so the conservative fallback, the
/// continue pass and the credit gate can never again be pointed at different state.</para>
///
/// <para>The truncated round's whole message is <b>added</b>, not its text: it can carry
/// a <c>toolUseSalvage</c> whose calls have really executed, and the message they join is
/// ASSISTANT-roled by construction — a user message there would declare results the PROVIDER never
/// produced and translate into a GPT <c>function_call_output</c> referencing no call. Callers assert the stitched join could not
/// satisfy <see cref="TurnCredit.Earned"/> on its own, so honouring the extensions here can
/// never earn recipe credit the old text-only assertion had already switched off.</para>
/// </summary>
internal sealed class TruncationCarryOver
{
    /// <summary>
    /// Prose accumulates across every truncated round added before the final one, in arrival order.
    /// </summary>
    private readonly StringBuilder _prefix = new();

    public bool HasCarriedProse => _prefix.Length > 0;

    /// <summary>
    /// The streamed text of the message is appended; nothing else in the message is kept here.
    /// </summary>
    public void Add(ModelMessage truncatedRound) => _prefix.Append(ModelMessageText.AsStreamed(truncatedRound));

    /// <summary>
    /// The COMPLETE answer: everything a truncated round carried over, then the round that
    /// finished the sentence. One call per turn — <c>"A" + "AB"</c> would make every later
    /// credit gate compare prose that never appeared as a contiguous answer.
    /// </summary>
    public string StitchedWith(ModelMessage finalRound)
    {
        // With nothing carried over, the final round's joined text is returned untrimmed and a
        // null text becomes an empty string.
        if (_prefix.Length == 0)
            return ModelMessageText.Joined(finalRound) ?? "";

        // The prefix is cleared after joining, so a second call in the same turn would return the
        // final round alone rather than repeat the carried prose.
        var whole = _prefix + ModelMessageText.AsStreamed(finalRound);
        _prefix.Clear();
        // Trimming applies only on the stitched path.
        return whole.Trim();
    }
}
