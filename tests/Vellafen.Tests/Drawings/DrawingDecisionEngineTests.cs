/*
 * Builds ModelContextSummary values whose feature inventory holds chosen hole groups or custom
 * properties, passes each to DrawingDecisionEngine.Decide, and checks the section, hole-callout,
 * thread and process-note decisions it returns. The Part helper gives each test a fresh summary,
 * so properties set in one test never reach another.
 */
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Planning;
using Xunit;

namespace Vellafen.Tests.Drawings;

/// <summary>The inspection decisions a drawing plan starts from, for a model summary built here.</summary>
public class DrawingDecisionEngineTests
{
    /// <summary>
    /// Every argument lands in Inventory.HoleGroups in the given order. With no arguments the
    /// inventory still exists but holds no holes, so in the process-note tests only custom
    /// properties can produce a decision.
    /// </summary>
    private static ModelContextSummary Part(params HoleGroupInfo[] holes) => new()
    {
        Inventory = new FeatureInventory { HoleGroups = [.. holes] },
    };

    [Fact]
    public void A_counterbored_part_gets_a_section_for_its_steps_and_hole_callouts()
    {
        // One through counterbore and one 8 mm blind simple hole: the expected reason counts only
        // 1 stepped group, and the blind hole adds no count of its own.
        var decisions = DrawingDecisionEngine.Decide(Part(
            new HoleGroupInfo { FeatureName = "CBORE1", Kind = "counterbore", IsThrough = true },
            new HoleGroupInfo { FeatureName = "Hole2", Kind = "simple", DepthMm = 8 }));

        Assert.True(decisions.SectionRecommended);
        // The stepped reason stands for the blind hole too, so the group gets one reason.
        Assert.Equal("1 counterbored/countersunk hole group(s) need depth + step shown in section", decisions.SectionReason);
        // The section evidence is expected as the string "inferred" for a decision taken from the
        // hole groups alone.
        Assert.Equal("inferred", decisions.SectionEvidence);
        Assert.True(decisions.HoleCalloutsExpected);
        // Neither group is threaded, so cosmetic threads are not required.
        Assert.False(decisions.CosmeticThreadsRequired);
    }

    [Fact]
    public void A_part_with_no_threaded_hole_never_claims_every_thread_is_a_wizard_hole()
    {
        var model = Part(new HoleGroupInfo { FeatureName = "Hole1", Kind = "simple", IsThrough = true });
        // Read alone, ThreadsOutsideHoleWizard false would suggest every thread is a wizard hole.
        // With no threaded group at all, the claim must still be false rather than vacuously true.
        model.Inventory!.ThreadsOutsideHoleWizard = false;

        var decisions = DrawingDecisionEngine.Decide(model);

        Assert.False(decisions.EveryThreadIsAWizardHole);
        Assert.False(decisions.SectionRecommended);
        Assert.Null(decisions.SectionReason);
    }

    [Fact]
    public void A_finish_the_part_states_becomes_a_process_note_and_a_placeholder_does_not()
    {
        var model = Part();
        // The finish is trimmed and upper-cased under a FINISH label. "n/a" under Coating is a
        // placeholder and gives no note. Description gives none either, even though it mentions
        // zinc, so exactly one note comes out.
        model.CustomProperties["Finish"] = " clear anodize ";
        model.CustomProperties["Coating"] = "n/a";
        model.CustomProperties["Description"] = "zinc bracket";

        var note = Assert.Single(DrawingDecisionEngine.Decide(model).ProcessNotes);

        Assert.Equal("FINISH: CLEAR ANODIZE", note.Note.Text);
    }

    [Fact]
    public void A_heat_treatment_keyed_with_an_underscore_reads_under_heat_treat()
    {
        var model = Part();
        // The key Heat_Treat is read with its underscore as a space, giving the label HEAT TREAT
        // before the upper-cased value.
        model.CustomProperties["Heat_Treat"] = "through harden 40 HRC";

        var note = Assert.Single(DrawingDecisionEngine.Decide(model).ProcessNotes);

        Assert.Equal("HEAT TREAT: THROUGH HARDEN 40 HRC", note.Note.Text);
    }
}
