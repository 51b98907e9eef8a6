namespace Vellafen.Drawings.Reference;

/// <summary>
/// The conventions observed across a company's reference drawings, grouped by the family
/// they belong to.
///
/// <para>A convention is worth learning only when the company's own drawings repeat it. A
/// value has to be backed by more than one drawing before it is reported as shared. A value
/// that holds on a single drawing stays in <see cref="Values"/> but is left out of
/// <see cref="Shared"/>.</para>
///
/// <para><see cref="Unavailable"/> is distinct from an empty set: it says the company has no
/// reference, so a review of a part held against that company reports itself as unable to
/// run rather than as a result in which nothing is shared.</para>
/// </summary>
public sealed class ConventionSet
{
    /// <summary>Nothing, and reason for it: no reference drawings.</summary>
    public static readonly ConventionSet Unavailable = new(false, Array.Empty<ConventionValue>());

    private ConventionSet(bool available, IReadOnlyList<ConventionValue> values)
    {
        Available = available;
        Values = values;
        // Shared is computed once here, from the values as given; it keeps only values backed by
        // at least SharedBy drawings, so a single-drawing value never reaches a check.
        Shared = values
            .Where(value => value.Support >= ConventionSupport.SharedBy)
            .OrderBy(value => IndexOf(value.Family))
            .ToList();
    }

    /// <summary>
    /// Builds an available set from the given values; the shared ones are picked out and put
    /// in family order.
    /// </summary>
    public static ConventionSet Of(IReadOnlyList<ConventionValue> values)
    {
        // Every set built here is marked available, even with an empty list, which keeps it apart
        // from Unavailable.
        return new ConventionSet(true, values);
    }

    /// <summary>False when the company has no reference to read conventions from.</summary>
    public bool Available { get; }

    /// <summary>The conventions of the company named by the reference, shared or not.</summary>
    public IReadOnlyList<ConventionValue> Values { get; }

    /// <summary>
    /// The conventions the company holds to on more than one drawing, in family order. This
    /// is the only list a check takes shared conventions from.
    /// </summary>
    public IReadOnlyList<ConventionValue> Shared { get; }

    /// <summary>
    /// True when the family has exactly one value, shared or not.
    /// </summary>
    public bool HoldsOneValue(string family)
    {
        // Counts entries for the family in Values, not Shared, so one unshared value still makes
        // this true; a family with no values gives false.
        return Values.Count(value => string.Equals(value.Family, family, StringComparison.Ordinal)) == 1;
    }

    /// <summary>
    /// A family missing from ConventionFamilies.Order gets Order.Count, so unknown families sort
    /// after every known one instead of failing.
    /// </summary>
    private static int IndexOf(string family)
    {
        for (var index = 0; index < ConventionFamilies.Order.Count; index += 1)
        {
            if (string.Equals(ConventionFamilies.Order[index], family, StringComparison.Ordinal))
            {
                return index;
            }
        }

        return ConventionFamilies.Order.Count;
    }
}
