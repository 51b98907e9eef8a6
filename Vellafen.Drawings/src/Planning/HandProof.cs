using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Planning;

/// <summary>
/// The warrant for a handed note, so a template's hand cannot be dragged onto a model nothing checked.
/// </summary>
public sealed class HandProof
{
   private readonly Lazy<bool> _mirrored;

   /// <param name="sameModel">The model the note is written for; a note for this model fits it like any other.</param>
   /// <param name="mirroredBy">
   /// Names of known counterparts the model mirrors. Read only when the model is not the note's own.</param>
   /// <param name="handed">Whether the model's own drawing names its hands at all.</param>
   public HandProof(bool sameModel, Func<IReadOnlyList<string>> mirroredBy, bool handed)
   {
      // A null lookup would otherwise fail only later, on the first Shown read that needs it.
      ArgumentNullException.ThrowIfNull(mirroredBy);
      SameModel = sameModel;
      Handed = handed;
      // The counterpart list is fetched at most once and only when SameModel is false, since Shown
      // checks SameModel first.
      _mirrored = new(() => mirroredBy().Count > 0);
   }

   /// <summary>Whether someone who looked at the model said the note fits it.</summary>
   public bool SameModel { get; }

   /// <summary>Whether the model's own drawing names its hands at all.</summary>
   public bool Handed { get; }

   /// <summary>Whether the note may be placed: the same model, or a mirror of a known counterpart.</summary>
   public bool Shown => SameModel || _mirrored.Value;

   /// <summary>Why the note was dropped, for the log.</summary>
   public string LeftOutReason => Handed ? "hand" : "unhanded";
}

/// <summary>
/// Right- and left-handed notes, and the warrant a template needs to carry one onto a new part.
/// </summary>
public static class HandednessNotes
{
   /// <summary>Words that name a hand, whole so as not to find one inside another word.</summary>
   private static readonly Regex NamesAHand = new(@"\b(?:LHS?|RHS?|(?:LEFT|RIGHT|OPPOSITE)[\s-]+HAND)\b",
      RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

   /// <summary>A hand at the end of a part's name, optionally followed by digits.</summary>
   private static readonly Regex EndsInAHand = new(@"(?:^|[^A-Za-z])(?:L|R|LH|RH|LHS|RHS|LEFT|RIGHT)\d*$",
      RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

   /// <summary>Whether a note's own text names a hand.</summary>
   public static bool Names(string? text) => text is not null && NamesAHand.IsMatch(text);

   /// <summary>
   /// Whether a model's file name, without its extension, ends in a hand.
   /// </summary>
   public static bool MarksAHand(string? modelFileName)
   {
      // Extension is stripped before matching, so "Bracket_LH.sldprt" ends in LH, while a letter
      // before it, as in "PANEL", does not count as a hand.
      string? file = Supplied.Text(modelFileName);
      return file is not null && EndsInAHand.IsMatch(Path.GetFileNameWithoutExtension(file).Trim());
   }

   /// <summary>
   /// Drops the standard's common notes that name a hand unless the proof shows they fit the model.
   /// Returns the texts dropped, for the log.
   /// </summary>
   public static IReadOnlyList<string> DropUnlessShown(CompanyDrawingStandard standard, HandProof proof)
   {
      ArgumentNullException.ThrowIfNull(standard);
      ArgumentNullException.ThrowIfNull(proof);

      // Nothing is dropped when no note names a hand or the proof shows the notes fit, so the
      // standard is left untouched.
      if (!standard.Common.Notes.Any(note => Names(note.Text)) || proof.Shown)
         return [];

      // Texts are copied before removal because RemoveAll empties the source the log would read
      // from.
      IReadOnlyList<string> dropped = [.. standard.Common.Notes.Where(note => Names(note.Text)).Select(note => note.Text)];
      // This mutates the standard passed in; every handed note goes, not just those later placed.
      standard.Common.Notes.RemoveAll(note => Names(note.Text));
      return dropped;
   }
}
