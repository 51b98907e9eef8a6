using Vellafen.Drawings.Execution;

namespace Vellafen.Drawings.Qa;

/// <summary>Day-first / month-first / year-first classification of a date pattern.</summary>
public static class DateOrders
{
    /// <summary>The verdicts, as words.</summary>
    public const string DayFirst = "day_first";
    /// <summary>
    /// Month-first is the fallback when neither year-first nor day-first is found.
    /// </summary>
    public const string MonthFirst = "month_first";
    /// <summary>
    /// Year-first is tested before day-first, so a pattern matching both classifies as year-first.
    /// </summary>
    public const string YearFirst = "year_first";

    /// <summary>The order a date pattern declares: year-first, else day-first, else month-first.</summary>
    public static string Of(string pattern) =>
        DrawingDateFormat.YearFirst(pattern) ? YearFirst
        : DrawingDateFormat.DayFirst(pattern) ? DayFirst
        : MonthFirst;
}
