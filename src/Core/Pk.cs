/*
 * Converts instants into one shared time zone and formats dates, clock times, durations and day
 * progress for display. Use can replace Zone at any time, and Of, Date, Hm and At all read it, so
 * a change applies to every later call. Parse reads a string that has no offset as UTC.
 */
using System.Globalization;

namespace AllaVio.Core;

/// Pakistan clock. Everything the app shows or decides is Pakistan time,
/// whatever clock the machine is on.
public static class Pk
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // Found by "Asia/Karachi" where the system knows that name, by its Windows
    // name otherwise. If neither is on the machine, the fixed UTC+5 rule stands in.
    public static TimeZoneInfo Zone { get; private set; } = Find("Asia/Karachi");

    public static void Use(string id)
    {
        // A null, empty or blank id leaves the current zone in place.
        if (!string.IsNullOrWhiteSpace(id)) Zone = Find(id);
    }

    private static TimeZoneInfo Find(string id)
    {
        try { return TimeZoneInfo.FindSystemTimeZoneById(id); }
        catch (Exception e) when (e is TimeZoneNotFoundException or InvalidTimeZoneException) { }
        try
        {
            if (TimeZoneInfo.TryConvertIanaIdToWindowsId(id, out var win))
                return TimeZoneInfo.FindSystemTimeZoneById(win);
        }
        catch (Exception e) when (e is TimeZoneNotFoundException or InvalidTimeZoneException) { }
        // An unknown id falls back to Karachi once; if Karachi itself is not found, the fixed zone
        // ends the recursion.
        return id != "Asia/Karachi" ? Find("Asia/Karachi") : TimeZoneInfo.CreateCustomTimeZone(id,
            TimeSpan.FromHours(5), "Pakistan", "Pakistan");
    }

    public static DateTimeOffset Of(DateTimeOffset t) => TimeZoneInfo.ConvertTime(t, Zone);
    public static string Date(DateTimeOffset t) => Of(t).ToString("yyyy-MM-dd", Inv);
    public static string Hm(DateTimeOffset t) => Of(t).ToString("HH:mm", Inv);

    public static DateTimeOffset Parse(string iso) =>
        DateTimeOffset.Parse(iso, Inv, DateTimeStyles.AssumeUniversal);

    public static DateTimeOffset At(string date, string hhmm)
    {
        var d = DateTime.ParseExact(date + " " + hhmm, "yyyy-MM-dd HH:mm", Inv);
        // The offset comes from Zone for that wall time, so "09:30" in a UTC+5 zone gives 04:30
        // UTC.
        return new DateTimeOffset(d, Zone.GetUtcOffset(d));
    }
    /// <summary>
    /// Expects "H:MM", so "07:45" gives 465; a string without a colon throws.
    /// </summary>
    public static int Minutes(string hhmm) { var p = hhmm.Split(':'); return int.Parse(p[0], Inv) * 60 + int.Parse(p[1], Inv); }

    /// <summary>
    /// Negative input counts as zero and spare seconds are dropped: 3725 gives 62 minutes, shown as
    /// "1h 02m".
    /// </summary>
    public static string Span(int seconds) { var m = Math.Max(0, seconds) / 60; return m >= 60 ? $"{m / 60}h {m % 60:00}m" : $"{m}m"; }
    public static (string Main, string Tail) Clock(int seconds) { var s = Math.Max(0, seconds); return ($"{s / 3600}:{s / 60 % 60:00}", $":{s % 60:00}"); }
    public static string Countdown(int seconds) { var s = Math.Max(0, seconds); return s < 3600 ? $"{s / 60:00}:{s % 60:00}" : $"{s / 3600}:{s / 60 % 60:00}:{s % 60:00}"; }
    public static (double Ratio, int Percent, string Caption) Progress(int total, int needed)
    {
        // A floor of 1 avoids dividing by zero; total 30600 with needed 28800 gives 1.0, 100 and
        // "Day done · +30m extra".
        needed = Math.Max(1, needed);
        var ratio = Math.Clamp((double)total / needed, 0, 1);
        var caption = total > needed ? "Day done · +" + Span(total - needed) + " extra"
            : total == needed ? "Day done" : Span(needed - total) + " to go";
        return (ratio, (int)(ratio * 100), caption);
    }
    public static string DayName(string date) => DateTime.ParseExact(date, "yyyy-MM-dd", Inv).ToString("ddd d MMM", Inv);
}
