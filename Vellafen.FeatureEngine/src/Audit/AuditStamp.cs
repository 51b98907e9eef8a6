/*
 * Formats timestamps for the audit files after converting them to local time, using the invariant
 * culture so the digits never depend on locale. Day names the daily files, and Moment gives
 * millisecond precision without an offset.
 */
using System;
using System.Globalization;

namespace Vellafen.FeatureEngine.Audit;

public static class AuditStamp
{
    private const string DayFormat = "yyyy-MM-dd";

    private const string MomentFormat = "yyyy-MM-dd HH:mm:ss.fff";

    public static string Day(DateTimeOffset moment) =>
        moment.ToLocalTime().ToString(DayFormat, CultureInfo.InvariantCulture);

    public static string Moment(DateTimeOffset moment) =>
        moment.ToLocalTime().ToString(MomentFormat, CultureInfo.InvariantCulture);
}
