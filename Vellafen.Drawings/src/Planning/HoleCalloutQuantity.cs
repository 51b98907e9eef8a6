using System;
using System.Globalization;
using System.Text.RegularExpressions;
using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Planning;

/// <summary>
/// The count a callout states for a run of holes: three holes become <c>3X</c> before the callout, or,
/// where the wording counts in places, <c>(3 PLCS)</c> after it.
/// </summary>
public static class HoleCalloutQuantity
{
   /// <summary>
   /// A wording that states its count in places.
   /// </summary>
   private static readonly Regex PlacesWording = new(@"\b(PLCS|PLACES|PL)\b", RegexOptions.IgnoreCase);

   /// <summary>
   /// A leading count prefix: a number or the instance-count placeholder, followed by an X.
   /// </summary>
   private static readonly Regex LeadingCount = new(@"^\s*(?<count>\d+|<NUM_INST>)\s*[X×]", RegexOptions.IgnoreCase | RegexOptions.Multiline);

   /// <summary>
   /// Where a callout's count statement goes: a prefix before the callout or a suffix after it.
   /// </summary>
   public readonly record struct QuantityMark(string? Prefix, string? Suffix)
   {
      /// <summary>The count the callout states — the mark without its outer spacing.</summary>
      public string Written => (Prefix ?? Suffix ?? "").Trim();

      /// <summary>
      /// Puts the count onto a callout: before it when there is a prefix, otherwise after it.
      /// </summary>
      public string Onto(string own) => Prefix is not null ? Prefix + own : own + Suffix;
   }

   /// <summary>The mark for <paramref name="instances"/> holes, in the places word of the observed wording if it has one.</summary>
   public static QuantityMark QuantityFor(int instances, string? observedWording)
   {
      // Any places word, PL, PLCS or PLACES, switches the mark to a suffix in that same word,
      // upper-cased.
      Match place = PlacesWording.Match(observedWording ?? "");
      // For example 3 holes give "3X " with no places word, or " (3 PLCS)" when the wording says
      // plcs.
      return !place.Success ? new QuantityMark($"{instances}X ", null) : new QuantityMark(null, $" ({instances} {place.Value.ToUpperInvariant()})");
   }

   /// <summary>Whether the company's own callout already states an instance count its own way.</summary>
   public static bool StatesACount(string calloutText) => LeadingCount.IsMatch(calloutText) || PlacesWording.IsMatch(calloutText);

   /// <summary>The instance count a callout's leading prefix states, if it is a number.</summary>
   public static int? CountWritten(string calloutText)
      => int.TryParse(LeadingCount.Match(calloutText).Groups["count"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out int count) ? count : null;
}
