/*
 * Teaches StandardBuilder a company standard from patterns built in code, then checks what it
 * learned. Item makes an extracted item at confidence 0.8 with Fixed variability. Reference wraps
 * items under a fingerprint prefixed "sha256:" with part type sheet_metal. Bracket is a full
 * sheet-metal reference that differs only in its scale. The tests show that drawings vote rather
 * than items, that a failed reading is kept apart, that removing a reference keeps the version and
 * active flag, and that a layout view seen in one reference of two is learned as Variable.
 */
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Reference;
using Xunit;

namespace Vellafen.Tests.Drawings;

/// <summary>A company standard learned from the patterns read off its reference drawings (StandardBuilder).</summary>
public class StandardFromReferencesTests
{
    /// <summary>
    /// Every item carries the same confidence and variability, so the learned values depend only on
    /// keys, values and which drawing holds them.
    /// </summary>
    private static ExtractedItem Item(string key, string value) => new() { Key = key, Value = value, Confidence = 0.8, Variability = "Fixed" };

    /// <summary>
    /// The reference name gets ".SLDDRW" and the fingerprint gets "sha256:". Later assertions and
    /// removals match against these strings.
    /// </summary>
    private static ExtractedDrawingPattern Reference(string fingerprint, params ExtractedItem[] items) => new()
    {
        Reference = fingerprint + ".SLDDRW", Fingerprint = "sha256:" + fingerprint, PartType = "sheet_metal", Items = [.. items],
    };

    /// <summary>
    /// Seven items cover standard, units, scale, a general note, a title-block field, a sheet-metal
    /// view and the flat-pattern flag. Only the scale varies between calls.
    /// </summary>
    private static ExtractedDrawingPattern Bracket(string fingerprint, string scale) => Reference(fingerprint,
        Item("standard", "ISO 128"), Item("units", "mm"), Item("sheet.scale", scale), Item("note.general", "BREAK ALL SHARP EDGES"),
        Item("titleblock.fields", "Material"), Item("views.sheet_metal", "front"), Item("flatpattern.required", "true"));

    [Fact]
    public void Two_references_teach_the_standard_and_a_failed_reading_is_listed_not_merged()
    {
        // This pattern holds nothing but the extraction-error item with reason "timeout", and its
        // fingerprint has no "sha256:" prefix.
        var failed = new ExtractedDrawingPattern { Reference = "cc.SLDDRW", Fingerprint = "cc", Items = [Item(ExtractedItem.ExtractionErrorKey, "timeout")] };

        // Two good references plus the failed one are passed in with 0 as the third argument.
        var standard = new StandardBuilder().Build("org", "std", 0, [Bracket("aa", "1:2"), Bracket("bb", "1:2"), failed]);

        // The reference count is 2, not 3: the failed reading is not counted as a source. The
        // first build comes out as version 1 in NeedsReview status.
        Assert.Equal(("NeedsReview", 1, 2), (standard.Status, standard.Version, standard.CreatedFromReferenceCount));
        Assert.Equal("timeout", Assert.Single(standard.FailedReferences).Reason);
        // Both brackets agree on ISO 128, so the value is learned as Fixed.
        Assert.Equal(("ISO 128", "Fixed"), (standard.Common.Standard.Value?.ToString(), standard.Common.Standard.Variability));
        Assert.Equal("mm", standard.Common.Units.Value?.ToString());
        // The shared note appears once, naming both source fingerprints in input order.
        Assert.Equal(["sha256:aa", "sha256:bb"], Assert.Single(standard.Common.Notes).SourceFingerprints);
        // Two drawings that agree on 1:2 bind the scale as Fixed.
        Assert.Equal(("1:2", "Fixed"), (standard.Common.ScalePolicy.Value?.ToString(), standard.Common.ScalePolicy.Variability));
        Assert.True(standard.PartTypeRules["sheet_metal"].FlatPattern.Required);
        // The three rules follow from what was learned: the material field, standard notes, and
        // the sheet-metal flat-pattern flag.
        Assert.Equal(["MustHaveMaterial", "MustHaveStandardNotes", "SheetMetalMustHaveFlatPattern"], standard.QaRules);
        // The summary counts the two good references, not the failed one.
        Assert.Contains("Learned from 2 reference drawing(s).", standard.MarkdownSummary);
    }

    [Fact]
    public void Drawings_not_items_vote_and_a_scale_binds_only_when_two_drawings_show_it()
    {
        var builder = new StandardBuilder();
        // This one drawing repeats ISO three times. A vote counted by item would let ISO win three
        // to two.
        var oneDrawingSaysItThrice = Reference("aa", Item("standard", "ISO"), Item("standard", "ISO"), Item("standard", "ISO"), Item("sheet.scale", "1:1"));

        // Reference bb says ASME and cc says asme. Grouped without regard to case they are two
        // drawings against one, so ASME wins.
        var standard = builder.Build("org", "std", 1, [oneDrawingSaysItThrice, Reference("bb", Item("standard", "ASME")), Reference("cc", Item("standard", "asme"))]);

        Assert.Equal("ASME", standard.Common.Standard.Value?.ToString());
        // Only one drawing shows a scale, so no scale policy is learned.
        Assert.Null(standard.Common.ScalePolicy);
        // Two drawings that show different scales (1:2 and 1:5) give "varies_by_part_size" instead
        // of a fixed scale.
        Assert.Equal("varies_by_part_size", builder.Build("org", "std", 1, [Bracket("aa", "1:2"), Bracket("bb", "1:5")]).Common.ScalePolicy.Value?.ToString());
    }

    [Fact]
    public void A_reference_forgotten_under_its_other_spelling_leaves_the_standard_and_keeps_it_active()
    {
        var builder = new StandardBuilder();
        // Passing 3 here is meant to survive the removal below.
        var held = builder.Build("org", "std", 3, [Bracket("aa", "1:2"), Bracket("bb", "1:2")]);
        // The active flag is set by hand to check that Without carries it over.
        held.IsActive = true;

        // The reference is named in upper case as "AA". The removal must still find aa.
        var rebuilt = builder.Without(held, ["AA"]);

        // The version stays 3 and the standard stays active. Only the source count drops, to one.
        Assert.Equal((3, 1, true), (rebuilt.Version, rebuilt.CreatedFromReferenceCount, rebuilt.IsActive));
        Assert.Equal(["sha256:bb"], rebuilt.ReferenceFingerprints.Keys);
        // With one drawing left, the 1:2 scale no longer has the two drawings it needs, so the
        // policy is dropped.
        Assert.Null(rebuilt.Common.ScalePolicy);
        // FromWhatItHolds hands back the very same instance for this rebuilt standard.
        Assert.Same(rebuilt, builder.FromWhatItHolds(rebuilt));
    }

    [Fact]
    public void Sections_that_stand_in_one_reference_of_two_are_learned_as_variable()
    {
        static ViewLayoutRule View(string role, string zone) => new() { Role = role, Zone = zone };
        var sectioned = Bracket("aa", "1:2");
        // One reference lists three section views and the other lists none.
        sectioned.Layout = new LayoutPolicy { Views = [View("front", "middle_left"), View("section", "middle_right"), View("section", "middle_right"), View("section", "middle_right")] };
        var plain = Bracket("bb", "1:2");
        plain.Layout = new LayoutPolicy { Views = [View("front", "middle_left")] };

        var standard = new StandardBuilder().Build("org", "std", 0, [sectioned, plain]);

        var section = standard.Common.LayoutPolicy!.Views.Single(view => view.Role == "section");
        // The section role appears in one of the two drawings. Its three entries in that one
        // drawing still count once, which gives 0.5 and Variable.
        Assert.Equal(("Variable", 0.5), (section.Variability, section.Confidence));
    }
}
