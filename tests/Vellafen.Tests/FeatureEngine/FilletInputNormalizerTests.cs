/*
 * Feeds create_fillet's input normalizer raw JSON and checks either the radius it turns into
 * metres or the error it returns. The tests cover a unit hint given after the radius, a millimetre
 * key that overrides the hint, an unknown unit, a negative value and a bare radius too small to
 * accept.
 */
using Vellafen.FeatureEngine.Operations.FilletCreate;
using Xunit;

namespace Vellafen.Tests.FeatureEngine;

/// <summary>The rules create_fillet's normalizer applies to a radius before anything is built.</summary>
public class FilletInputNormalizerTests
{
    [Fact]
    public void A_bare_radius_follows_the_unit_hint_even_when_the_hint_comes_later()
    {
        // The unit key comes after the radius, and 0.25 in × 25.4 mm = 6.35 mm, which is 0.00635
        // m.
        var (spec, error) = FilletCreateInputNormalizer.Parse("""{"radius": 0.25, "edgeSelector": "all", "unit": "in"}""");

        Assert.Null(error);
        // Compared to nine decimal places, so rounding in the conversion does not fail the test.
        Assert.Equal(0.00635, spec!.RadiusMeters, 9);
    }

    [Fact]
    public void A_millimetre_key_ignores_the_unit_hint()
    {
        // radiusMm is read as millimetres despite "in": 3 mm gives 0.003 m.
        var (spec, error) = FilletCreateInputNormalizer.Parse("""{"unit": "in", "radiusMm": 3, "edgeSelector": "all"}""");

        Assert.Null(error);
        Assert.Equal(0.003, spec!.RadiusMeters, 9);
    }

    [Fact]
    public void An_unknown_unit_is_refused_by_name()
    {
        // The refusal message names the unknown unit as sent.
        var (spec, error) = FilletCreateInputNormalizer.Parse("""{"radius": 2, "unit": "furlong"}""");

        Assert.Null(spec);
        Assert.Contains("furlong", error!.UserFacingMessage);
    }

    [Fact]
    public void A_negative_radius_is_refused_naming_the_key_and_value_sent()
    {
        // The message quotes both the value and the key it came in under.
        var (spec, error) = FilletCreateInputNormalizer.Parse("""{"radiusMm": -2}""");

        Assert.Null(spec);
        Assert.Contains("got -2 via 'radiusMm'", error!.UserFacingMessage);
    }

    [Fact]
    public void A_bare_radius_read_as_microns_is_refused_as_too_small()
    {
        // A bare 0.005 with no unit hint is refused.
        var (spec, error) = FilletCreateInputNormalizer.Parse("""{"radius": 0.005}""");

        Assert.Null(spec);
        Assert.Contains("implausibly small", error!.UserFacingMessage);
    }
}
