using System.Text.Json.Serialization;

namespace AllaVio.Core;

/// <summary>A work session: its id, start and end, plus how it was ended.</summary>
public record SessionRow(
    string Id, string Start, [property: JsonPropertyName("stop")] string End,
    string? LastBeat = null, [property: JsonPropertyName("by")] string? StoppedBy = null,
    string? BreakKind = null, string? Note = null,
    bool? Offline = null);

/// <summary>Reply of the "today" command: the day's sessions, the seconds worked
/// and the minutes needed.</summary>
public record TodayReply(string Date, [property: JsonPropertyName("rows")] SessionRow[] Sessions, [property: JsonPropertyName("totalSeconds")] int TodaySeconds, [property: JsonPropertyName("shift")] int NeededMinutes);

/// <summary>
/// One day's totals per staff member. Leave and Deducted are fractional so part days can be
/// recorded; LateCounts decides lateness from Late first and only falls back to the numbers when
/// Late is null.
/// </summary>
public record DayRow(
    string Date,
    int Seconds,
    [property: JsonPropertyName("start")] string FirstStart,
    bool Working,
    [property: JsonPropertyName("adj")] double Leave,
    [property: JsonPropertyName("extra")] double Deducted,
    int LateMinutes,
    bool PendingLeave,
    [property: JsonPropertyName("verdict")] string? Late = null,
    [property: JsonPropertyName("note")] string? Why = null,
    [property: JsonPropertyName("arrival")] string? LateAfter = null)
{
    // A row counts as late when marked "counted" or "tonight", or when unmarked
    // and it has both a deduction and late minutes.
    public bool LateCounts => Late is "counted" or "tonight" || (Late is null && Deducted > 0 && LateMinutes > 0);
}

/// <summary>
/// All fields default, so a rule with nothing set has zero grace minutes.
/// </summary>
public record LateRule([property: JsonPropertyName("start")] string? OfficeStart = null, [property: JsonPropertyName("grace")] int GraceMinutes = 0,
                       string? LateAfter = null, [property: JsonPropertyName("normalUntil")] string? CountsAfter = null,
                       [property: JsonPropertyName("lastCall")] string? RepeatAfter = null);
/// <summary>
/// Leave grouped by kind; Days may be fractional, with Count and Dates listing the entries grouped.
/// </summary>
public record LeavePart([property: JsonPropertyName("id")] string Kind, string Label, [property: JsonPropertyName("hours")] double Days, int Count, [property: JsonPropertyName("days")] string[] Dates);
