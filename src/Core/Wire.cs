using System.Text.Json.Serialization;

namespace AllaVio.Core;

/// <summary>The current app release for each desktop platform.</summary>
public record AppVersions(AppRelease Windows, AppRelease Mac);

/// <summary>The company settings the server sends down.</summary>
public record ServerConfig(string ServerTime, [property: JsonPropertyName("day")] string Today, [property: JsonPropertyName("employee")] string Name,
    [property: JsonPropertyName("schedule")] Timings Timings, [property: JsonPropertyName("shiftMinutes")] int NeededMinutes, BreakRule[] Breaks,
    int IdleMinutes, [property: JsonPropertyName("shotEvery")] int ScreenshotEveryMinutes, int HeartbeatSeconds,
    [property: JsonPropertyName("update")] AppVersions? AppVersions = null,
    [property: JsonPropertyName("countingToday")] bool? WorkingDay = null,
    Reminder[]? Reminders = null,
    string? TimeZone = null,
    bool? WriteReason = null,
    RealWorkRule? RealWork = null,
    [property: JsonPropertyName("remote")] ShotWindow[]? OffShots = null)
{
    /// <summary>True when now falls inside one of the company's shot windows. No window set = never.</summary>
    public bool OffShotAllowed(DateTimeOffset now) =>
        (OffShots ?? []).Any(w =>
            DateTimeOffset.TryParse(w.From, out var from)
            && DateTimeOffset.TryParse(w.To, out var to)
            && now >= from && now < to);
    /// <summary>0 means this break is turned off for this company.</summary>
    public int BreakMinutes(string kind) =>
        Breaks.FirstOrDefault(b => b.Kind == kind)?.Minutes ?? 0;

    /// <summary>When the company says the work day ends. Falls back to 18:00.</summary>
    public string OfficeEnd => Timings.OfficeEnd ?? "18:00";

    /// <summary>The breaks that count as an answer when someone gets up.</summary>
    public BreakRule[] Reasons => Breaks.Where(b => b.IsReason).ToArray();

    /// <summary>Look one break up by kind. Null when it is not there.</summary>
    public BreakRule? Rule(string kind) => Breaks.FirstOrDefault(b => b.Kind == kind);

    /// <summary>On when the company turned real-work mode on.</summary>
    public bool RealWorkOn => RealWork?.On ?? false;

    /// <summary>Why time stops. Phrased the way the switch is set.</summary>
    public string PausedWhy => RealWorkOn
        ? $"No real work for {IdleMinutes} minutes. Small mouse moves don't count."
        : $"No keyboard or mouse for {IdleMinutes} minutes.";
}

/// <summary>What each kind of break is called. Custom ones read their break rule.</summary>
public static class BreakNames
{
    /// <summary>
    /// The null case has to stay ahead of the "r:" guard, because that guard calls kind.StartsWith
    /// and would throw on a null kind; matched first, null reads as "Short". A kind starting with
    /// "r:" is a custom break and shows its rule's own name. When the config is null, or no rule
    /// has that exact kind, it shows "Away", so "r:x" with no matching rule reads "Away". Any other
    /// kind this switch does not list, such as "lunch", falls through to "Short" rather than
    /// failing.
    /// </summary>
    public static string BreakName(this ServerConfig c, string kind) => kind switch
    {
        "asr" => "Asr",
        "isha" => "Isha",
        "short" or null => "Short",
        _ when kind.StartsWith("r:") => c?.Rule(kind)?.Name ?? "Away",
        _ => "Short",
    };

    /// <summary>The title on the start notice. Custom breaks say their name on its own.</summary>
    public static string BreakTitle(this ServerConfig c, string kind) =>
        kind?.StartsWith("r:") == true ? BreakName(c, kind) : BreakName(c, kind) + " break";
}

/// <summary>One bit of work to say when it is due.</summary>
public record Reminder(
    string Id, string Title, string Message,
    string Starts,          // "start" = at check-in, "end" = at checkout
    int EveryMinutes,       // minutes between nags; at least 1
    string? Finish,
    string? DueAt,          // when it falls due
    string? DoneAt)         // set when finished or given up; then it is gone
{
    /// <summary>True once its "by when" time has passed and it is not done.</summary>
    public bool Due(DateTimeOffset now) => DoneAt == null && DueAt != null && now >= Pk.Parse(DueAt);

    /// <summary>Nag only while running, once due, and no sooner than EveryMinutes after the last one.</summary>
    public bool NagNow(DateTimeOffset now, string mode, DateTimeOffset? lastTold) =>
        mode == "running" && Due(now)
        && (lastTold is null || (now - lastTold) >= TimeSpan.FromMinutes(Math.Max(1, EveryMinutes)));

    /// <summary>The "is it done" nudge at checkout, from two hours before it is due.</summary>
    public bool AskAtStop(DateTimeOffset now) =>
        Starts == "end" && DoneAt == null && DueAt is { }
        && now >= Pk.Parse(DueAt).AddHours(-2);
}

/// <summary>The whole list of reminders.</summary>
public record ReminderList(Reminder[] Reminders);
