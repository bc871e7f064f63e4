namespace AllaVio.Core;

/// <summary>A work session: its id, start and end, plus how it was ended.</summary>
public record SessionRow(
    string Id, string Start, string End,
    string? LastBeat = null, string? StoppedBy = null,
    string? BreakKind = null, string? Note = null,
    bool? Offline = null);

/// <summary>Reply of the "today" command: the day's sessions, the seconds worked
/// and the minutes needed.</summary>
public record TodayReply(string Date, SessionRow[] Sessions, int TodaySeconds, int NeededMinutes);

/// <summary>
/// One day's totals per staff member. Leave and Deducted are fractional so part days can be
/// recorded; LateCounts decides lateness from Late first and only falls back to the numbers when
/// Late is null.
/// </summary>
public record DayRow(
    string Date,
    int Seconds,
    string FirstStart,
    bool Working,
    double Leave,
    double Deducted,
    int LateMinutes,
    bool PendingLeave,
    string? Late = null,
    string? Why = null,
    string? LateAfter = null)
{
    // A row counts as late when marked "counted" or "tonight", or when unmarked
    // and it has both a deduction and late minutes.
    public bool LateCounts => Late is "counted" or "tonight" || (Late is null && Deducted > 0 && LateMinutes > 0);
}

/// <summary>
/// All fields default, so a rule with nothing set has zero grace minutes.
/// </summary>
public record LateRule(string? OfficeStart = null, int GraceMinutes = 0,
                       string? LateAfter = null, string? CountsAfter = null,
                       string? RepeatAfter = null);
/// <summary>
/// Leave grouped by kind; Days may be fractional, with Count and Dates listing the entries grouped.
/// </summary>
public record LeavePart(string Kind, string Label, double Days, int Count, string[] Dates);
