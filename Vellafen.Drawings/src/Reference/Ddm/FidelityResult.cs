using System.Globalization;
using System.Text;
using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Reference.Ddm;

public static class FidelityOutcomes
{
  // drawn close enough to count as the same finding
  public const string Reproduced = "reproduced";

  // drawn, but appearance or placement differs
  public const string Equivalent = "equivalent";

  // drawn, yet clearly unlike the reference
  public const string Mismatched = "mismatched";

  // absent from the candidate entirely
  public const string Missing = "missing";

  // drawn by the candidate without anything in the reference behind it
  public const string Extra = "extra";

  public static bool IsMatch(string outcome)
  {
    // Only these two outcomes count toward Matched. Mismatched items are drawn but still count
    // against recall and precision.
    return outcome == Reproduced || outcome == Equivalent;
  }
}

public sealed class FidelityItem
{
  // the reference member this item stands for
  [JsonPropertyName("key")]
  public string Key { get; init; } = "";

  [JsonPropertyName("outcome")]
  public string Outcome { get; init; } = FidelityOutcomes.Reproduced;

  // what differs, in words for the contributor
  [JsonPropertyName("detail")]
  public string? Detail { get; init; }

  // the way the finding is drawn, when the wording differs from the reference
  [JsonPropertyName("rendering")]
  public string? Rendering { get; set; }

  // displacement of the drawn item from its reference position, in millimetres
  [JsonPropertyName("positionErrorMm")]
  public double? PositionErrorMm { get; set; }

  // agreement in where the item sits; null where the role carries no placement
  [JsonIgnore]
  public double? PlacementScore { get; set; }

  // whether this item is compared for its appearance at all
  [JsonIgnore]
  public bool RenderingCompared { get; set; }

  [JsonIgnore]
  public bool IsMatch => FidelityOutcomes.IsMatch(this.Outcome);

  // key and detail together, for the reports a person reads
  public string Describe()
  {
    return string.IsNullOrEmpty(this.Detail) ? this.Key : this.Key + ": " + this.Detail;
  }
}

public sealed class FidelityClass
{
  [JsonPropertyName("items")]
  public List<FidelityItem> Items { get; } = [];

  // what the reference contains — the recall denominator
  [JsonPropertyName("reference")]
  public int Reference => this.Items.Count(item => item.Outcome != FidelityOutcomes.Extra);

  // what the candidate drew
  [JsonPropertyName("candidate")]
  public int Candidate => this.Items.Count(item => item.Outcome != FidelityOutcomes.Missing);

  [JsonPropertyName("matched")]
  public int Matched => this.Items.Count(item => item.IsMatch);

  [JsonPropertyName("missing")]
  public List<string> Missing => this.Keys(FidelityOutcomes.Missing);

  [JsonPropertyName("extra")]
  public List<string> Extra => this.Keys(FidelityOutcomes.Extra);

  [JsonPropertyName("equivalent")]
  public List<string> Equivalent => this.Descriptions(FidelityOutcomes.Equivalent);

  [JsonPropertyName("mismatched")]
  public List<string> Mismatched => this.Descriptions(FidelityOutcomes.Mismatched);

  // the findings worded differently, with the wording each was drawn in
  [JsonPropertyName("reworded")]
  public List<string> Reworded
  {
    get
    {
      // Every item with a non-empty Rendering is listed here, whatever its outcome.
      return [.. this.Items
          .Where(item => !string.IsNullOrEmpty(item.Rendering))
          .Select(item => item.Key + ": " + item.Rendering)];
    }
  }

  // placement displacement of every item that records one, in millimetres
  [JsonPropertyName("positionErrorsMm")]
  public List<double> PositionErrorsMm
  {
    get
    {
      return [.. this.Items.Where(item => item.PositionErrorMm != null).Select(item => item.PositionErrorMm!.Value)];
    }
  }

  // members whose placement score fell to zero or below
  [JsonIgnore]
  public int Relocated => this.Items.Count(item => item.PlacementScore.HasValue && item.PlacementScore.Value <= 0);

  // the share of the reference the candidate matched; precision is the share of its drawings the reference justifies
  [JsonPropertyName("recall")]
  public double Recall => this.Reference == 0 ? 1 : (double)this.Matched / this.Reference;

  [JsonPropertyName("precision")]
  public double Precision => this.Candidate == 0 ? (this.Reference == 0 ? 1 : 0) : (double)this.Matched / this.Candidate;

  // presence: recall and precision as equal shares
  [JsonPropertyName("presence")]
  public double Presence => this.Recall * 0.5 + this.Precision * 0.5;

  // placement: the placement scores of the items that carry one, averaged
  [JsonPropertyName("placement")]
  public double Placement
  {
    get
    {
      var scores = this.PlacementScores();
      // With no placement scores this reads 1, which the table shows as is. Fidelity leaves the
      // term out in that case instead.
      return scores is { Count: > 0 } ? scores.Average() : 1;
    }
  }

  // appearance: the share of compared items drawn as the reference records them
  [JsonPropertyName("rendering")]
  public double Rendering => this.ComparedRenderings() == 0 ? 1 : (double)this.SameRenderings() / this.ComparedRenderings();

  // the class's score: equal shares of presence, placement and appearance, each taken only
  // where the class measured it
  [JsonPropertyName("fidelity")]
  public double Fidelity => this.MeasuredTerms().Average();

  // how far the worst placements fall from their positions
  [JsonPropertyName("positionP95Mm")]
  public double? PositionP95Mm
  {
    get
    {
      var errors = this.PositionErrorsMm;
      return errors is { Count: > 0 } ? Percentile(errors, 0.95) : null;
    }
  }

  [JsonPropertyName("positionRmsMm")]
  public double? PositionRmsMm
  {
    get
    {
      var errors = this.PositionErrorsMm;
      return errors is { Count: > 0 } ? Math.Sqrt(errors.Average(error => error * error)) : null;
    }
  }

  // how many items were compared for their appearance at all
  private int ComparedRenderings()
  {
    return this.Items.Count(item => item.RenderingCompared);
  }

  private int SameRenderings()
  {
    // An item counts as drawn like the reference only when it was compared and carries no
    // Rendering. Setting Rendering to any text, even an empty string, lowers the appearance score.
    return this.Items.Count(item => item.RenderingCompared && item.Rendering == null);
  }

  public FidelityItem Add(string key, string outcome, string? detail = null)
  {
    var item = new FidelityItem { Key = key, Outcome = outcome, Detail = detail };
    this.Items.Add(item);
    return item;
  }

  private List<double> PlacementScores()
  {
    return [.. this.Items.Where(item => item.PlacementScore != null).Select(item => item.PlacementScore!.Value)];
  }

  private List<string> Keys(string outcome)
  {
    return [.. this.Items.Where(item => item.Outcome == outcome).Select(item => item.Key)];
  }

  private List<string> Descriptions(string outcome)
  {
    return [.. this.Items.Where(item => item.Outcome == outcome).Select(item => item.Describe())];
  }

  // the terms measured here — absent where the class carries no placement or no appearance
  private IEnumerable<double> MeasuredTerms()
  {
    yield return this.Presence;
    // Placement and appearance join the average only when some item was measured for them.
    // Otherwise their default of 1 would lift classes that never measured them. Presence always
    // counts, so the average never runs over an empty sequence.
    if (this.PlacementScores().Count > 0)
    {
      yield return this.Placement;
    }

    if (this.ComparedRenderings() > 0)
    {
      yield return this.Rendering;
    }
  }

  // the value at or below which the given share of the sample falls
  private static double Percentile(List<double> values, double p)
  {
    var sorted = values.OrderBy(value => value).ToList();
    // This is a nearest-rank percentile, so it always returns a value from the sample and never
    // interpolates. For 10 errors at p = 0.95, ceil(9.5) - 1 = 9 gives the largest value. The
    // clamp keeps p = 0 on the first element instead of index -1.
    var rank = (int)Math.Ceiling(p * sorted.Count) - 1;
    return sorted[Math.Clamp(rank, 0, sorted.Count - 1)];
  }
}

public sealed class FidelityReport
{
  [JsonPropertyName("sheets")]
  public FidelityClass Sheets { get; } = new();
  [JsonPropertyName("sheetFormat")]
  public FidelityClass SheetFormat { get; } = new();
  [JsonPropertyName("views")]
  public FidelityClass Views { get; } = new();
  [JsonPropertyName("dimensions")]
  public FidelityClass Dimensions { get; } = new();
  [JsonPropertyName("viewContent")]
  public FidelityClass ViewContent { get; } = new();
  [JsonPropertyName("dimensionText")]
  public FidelityClass DimensionText { get; } = new();
  [JsonPropertyName("holeCallouts")]
  public FidelityClass HoleCallouts { get; } = new();
  [JsonPropertyName("chamferDimensions")]
  public FidelityClass ChamferDimensions { get; } = new();
  [JsonPropertyName("geometricTolerances")]
  public FidelityClass GeometricTolerances { get; } = new();
  [JsonPropertyName("datums")]
  public FidelityClass Datums { get; } = new();
  [JsonPropertyName("surfaceFinishes")]
  public FidelityClass SurfaceFinishes { get; } = new();
  [JsonPropertyName("sheetNotes")]
  public FidelityClass SheetNotes { get; } = new();
  [JsonPropertyName("leaderNotes")]
  public FidelityClass LeaderNotes { get; } = new();
  [JsonPropertyName("balloons")]
  public FidelityClass Balloons { get; } = new();
  [JsonPropertyName("weldSymbols")]
  public FidelityClass WeldSymbols { get; } = new();
  [JsonPropertyName("tables")]
  public FidelityClass Tables { get; } = new();
  [JsonPropertyName("titleBlock")]
  public FidelityClass TitleBlock { get; } = new();
  [JsonPropertyName("preferences")]
  public FidelityClass Preferences { get; } = new();

  // anything that holds the run back outright
  [JsonPropertyName("blocking")]
  public List<string> Blocking { get; } = [];

  [JsonPropertyName("score")]
  public double Score { get; set; }

  // computed rather than stored so it cannot drift from the blocking list
  [JsonPropertyName("reproduced")]
  public bool Reproduced => this.Blocking.Count == 0;

  public IEnumerable<(string Name, FidelityClass Components)> Classes()
  {
    // This order sets the row order of the text table. It differs from the property order and so
    // from the JSON field order.
    yield return ("sheets", this.Sheets);
    yield return ("views", this.Views);
    yield return ("viewContent", this.ViewContent);
    yield return ("dimensions", this.Dimensions);
    yield return ("dimensionText", this.DimensionText);
    yield return ("holeCallouts", this.HoleCallouts);
    yield return ("chamferDimensions", this.ChamferDimensions);
    yield return ("sheetNotes", this.SheetNotes);
    yield return ("leaderNotes", this.LeaderNotes);
    yield return ("balloons", this.Balloons);
    yield return ("weldSymbols", this.WeldSymbols);
    yield return ("geometricTolerances", this.GeometricTolerances);
    yield return ("datums", this.Datums);
    yield return ("surfaceFinishes", this.SurfaceFinishes);
    yield return ("tables", this.Tables);
    yield return ("sheetFormat", this.SheetFormat);
    yield return ("titleBlock", this.TitleBlock);
    yield return ("preferences", this.Preferences);
  }
}

public static class FidelityReportText
{
  // the run's read-out as plain text: the score line, a table of the classes and the listed findings
  public static string Render(FidelityReport report, string reference, string candidate, int listedPerOutcome)
  {
    ArgumentNullException.ThrowIfNull(report);
    var stream = new StringBuilder();
    stream.AppendLine($"{reference} vs {candidate}: score={Fixed(report.Score, 4)} reproduced={(report.Reproduced ? "yes" : "no")}");

    // The first column is padded to the longest class name so the table columns line up.
    var width = report.Classes().Max(c => c.Name.Length);
    stream.AppendLine(Header(width));
    foreach (var (name, cls) in report.Classes())
    {
      stream.AppendLine(Row(name, cls, width));
    }

    // the findings of every class that has any, grouped by outcome
    foreach (var (name, cls) in report.Classes())
    {
      // Classes with no items are left out of the findings, but they still get a row in the table
      // above.
      if (cls.Items.Count == 0)
      {
        continue;
      }

      stream.AppendLine();
      stream.AppendLine($"{name}: {cls.Matched} of {cls.Reference} reproduced, {cls.Candidate} drawn");
      foreach (var group in Ordered(cls))
      {
        foreach (var item in group.Take(listedPerOutcome))
        {
          stream.AppendLine(Line(item));
        }

        // Items beyond the limit are only counted, not listed. A negative listedPerOutcome makes
        // Take list nothing, and the count line then reports more items than the group holds.
        if (group.Count() > listedPerOutcome)
        {
          stream.AppendLine($"  ... {group.Count() - listedPerOutcome} more {group.Key} not listed");
        }
      }
    }

    return stream.ToString();
  }

  private static string Header(int width)
  {
    return $"  {"class".PadRight(width)} {"ref",4} {"cand",4} {"match",5} {"presence",8} {"place",7} {"render",7} {"fidelity",8} {"p95mm",7}";
  }

  private static string Row(string name, FidelityClass cls, int width)
  {
    return $"  {name.PadRight(width)} {cls.Reference,4} {cls.Candidate,4} {cls.Matched,5} {cls.Presence,8:0.000} {cls.Placement,7:0.000} {cls.Rendering,7:0.000} {cls.Fidelity,8:0.000} {(cls.PositionP95Mm is { } p95 ? Fixed(p95, 2) : "-"),7}";
  }

  private static IEnumerable<IGrouping<string, FidelityItem>> Ordered(FidelityClass cls)
  {
    // absent first, then drawn wrongly, then drawn without a reference, then the rest
    return cls.Items.OrderBy(item => item.Key, StringComparer.Ordinal).GroupBy(item => item.Outcome)
      .OrderBy(group => Array.IndexOf(ListedFirst, group.Key));
  }

  private static readonly string[] ListedFirst =
    [FidelityOutcomes.Missing, FidelityOutcomes.Mismatched, FidelityOutcomes.Extra, FidelityOutcomes.Equivalent, FidelityOutcomes.Reproduced];

  private static string Line(FidelityItem item)
  {
    // The drawn wording takes the place of the detail when both exist, so a reworded item's detail
    // is not shown.
    var wording = item.Rendering is { Length: > 0 } drawn ? $"drawn as {drawn}" : item.Detail;
    return $"  {Verdict(item),-11} {Clip(item.Key),-72}{(wording is { Length: > 0 } ? "  " + wording : "")}";
  }

  // a reproduced finding drawn in different words is listed as reworded
  private static string Verdict(FidelityItem item)
  {
    // The table still counts such an item as reproduced. Only this listing relabels it.
    return item.Outcome == FidelityOutcomes.Reproduced && item.Rendering is { Length: > 0 } ? "reworded" : item.Outcome;
  }

  // shortens a long key to the column width, keeping its head and tail
  private static string Clip(string key)
  {
    if (key.Length <= KeyWidth)
    {
      return key;
    }

    // Splits the room left after the ellipsis between head and tail, with the head taking any odd
    // character. For a 100-character key: tail = (72 - 3) / 2 = 34 and head = 72 - 3 - 34 = 35, so
    // 35 + 3 + 34 = 72 characters.
    var tail = (KeyWidth - Ellipsis.Length) / 2;
    return key[..(KeyWidth - Ellipsis.Length - tail)] + Ellipsis + key[^tail..];
  }

  private static string Fixed(double value, int decimals)
  {
    // The invariant culture keeps the decimal point a period whatever the machine locale is.
    return value.ToString("0." + new string('0', decimals), CultureInfo.InvariantCulture);
  }

  private const int KeyWidth = 72;
  private const string Ellipsis = "...";
}
