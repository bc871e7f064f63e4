/*
 * Tests the Core rules as pure functions with fixed inputs. These cover Pkistan-time formatting
 * and progress, written-reason checks, leave split wording, break names, lateness verdicts,
 * reminder timing, config rules and the real-work click meter. Config and Utc build the shared
 * inputs, and Utc gives instants in UTC in December 2026.
 */
using AllaVio.Core;

namespace AllaVio.Core.Tests;

public class RuleTests
{
    static DateTimeOffset Utc(int day, int hour, int minute = 0) => new(2026, 12, day, hour, minute, 0, TimeSpan.Zero);

    [Fact]
    public void PkFormatsAtTheEdges()
    {
        // Span shows whole minutes only. Negatives and anything under 60 seconds read 0m, and 3725
        // s is 1 h 2 min 5 s, shown as "1h 02m".
        Assert.Equal("0m", Pk.Span(-5));
        Assert.Equal("0m", Pk.Span(59));
        Assert.Equal("1h 02m", Pk.Span(3725));
        Assert.Equal(("1:02", ":05"), Pk.Clock(3725));
        Assert.Equal(("0:00", ":00"), Pk.Clock(-1));
        // Countdown uses mm:ss below an hour and adds hours from 3600 seconds up; negatives read
        // as zero.
        Assert.Equal("00:00", Pk.Countdown(-3));
        Assert.Equal("59:59", Pk.Countdown(3599));
        Assert.Equal("1:00:00", Pk.Countdown(3600));
    }

    [Fact]
    public void PkProgressClampsAndSaysWhatIsLeft()
    {
        // A zero target gives zero progress instead of a division by zero.
        Assert.Equal((0.0, 0, "0m to go"), Pk.Progress(0, 0));
        // 26399 of 26400 is 99.996%, which shows as 99, so the percent never reaches 100 early.
        Assert.Equal(99, Pk.Progress(26399, 26400).Percent);
        Assert.Equal((1.0, 100, "Day done"), Pk.Progress(26400, 26400));
        // 27000 − 26400 = 600 seconds over the target, shown as "+10m extra".
        Assert.Equal((1.0, 100, "Day done · +10m extra"), Pk.Progress(27000, 26400));
        // 26400 − 22800 = 3600 seconds left, shown as "1h 00m to go".
        Assert.Equal("1h 00m to go", Pk.Progress(22800, 26400).Caption);
    }

    [Fact]
    public void PkIsPakistanTimeWhateverTheMachineZone()
    {
        Pk.Use("Asia/Karachi");
        // Karachi is UTC+5, so 09:00 there is 04:00 UTC.
        Assert.Equal(Utc(14, 4), Pk.At("2026-12-14", "09:00"));
        // 20:00 UTC is already the next day in Pakistan.
        Assert.Equal("2026-12-15", Pk.Date(Utc(14, 20)));
        // 18:59 UTC is 23:59 in Karachi, still the 14th.
        Assert.Equal("2026-12-14", Pk.Date(Utc(14, 18, 59)));
        Assert.Equal("01:00", Pk.Hm(Utc(14, 20)));
        // No offset reads as UTC.
        Assert.Equal(Utc(14, 4), Pk.Parse("2026-12-14T04:00:00"));
    }

    [Fact]
    public void WrittenReasonNeedsTwentyCharactersAndThreeWords()
    {
        Assert.Null(Written.Problem(Written.Example));
        // Three words, but fourteen characters are under the twenty needed.
        Assert.NotNull(Written.Problem("Call with team"));                 // three words, 14 characters
        Assert.NotNull(Written.Problem("Meetingwithdanaaboutthelogo"));    // one long word
        Assert.NotNull(Written.Problem("   Meeting      about   "));       // trimmed, too short
        Assert.NotNull(Written.Problem(null!));
        // Spaces at the ends and runs of spaces between words do not stop a reason that is long
        // enough from passing.
        Assert.Null(Written.Problem("  Planning   with the team  today "));
    }

    [Fact]
    public void LeaveSplitText()
    {
        // With nothing unpaid the text says all free, and with nothing paid it gives the unpaid
        // count.
        Assert.Equal("All free (paid)", LeaveDays.SplitText(0, 0));
        Assert.Equal("All unpaid (2 days)", LeaveDays.SplitText(0, 2));
        Assert.Equal("1 day free, 1 day unpaid", LeaveDays.SplitText(1, 1));
        Assert.Equal("0.5 days free, 1.5 days unpaid", LeaveDays.SplitText(0.5, 1.5));
    }

    /// <summary>
    /// Three break rules: asr allows 20 minutes, short allows none, and r:meeting is a custom rule
    /// with its own title and approve pay.
    /// </summary>
    static ServerConfig Config(RealWorkRule? realWork = null, ShotWindow[]? shots = null) => new(
        "2026-12-14T04:00:00Z", "2026-12-14", "Test Person",
        new Timings("09:00", "18:00", "13:30", "14:30", true), 440,
        [new BreakRule("asr", 20), new BreakRule("short", 0), new BreakRule("r:meeting", 0, "Meeting", "approve")],
        5, 5, 60, RealWork: realWork, OffShots: shots);

    [Fact]
    public void BreakNamesReadCustomRules()
    {
        var c = Config();
        Assert.Equal("Meeting", c.BreakName("r:meeting"));
        Assert.Equal("Meeting", c.BreakTitle("r:meeting"));
        // An unknown rule, or even a null config, falls back to "Away".
        Assert.Equal("Away", c.BreakName("r:unknown"));
        Assert.Equal("Away", ((ServerConfig)null!).BreakName("r:meeting"));
        Assert.Equal("Short", c.BreakName(null!));
        Assert.Equal("Short break", c.BreakTitle(null!));
        Assert.Equal("Asr break", c.BreakTitle("asr"));
        // A null kind and "lunch" are both named as the short break.
        Assert.Equal("Short", c.BreakName("lunch"));
    }

    [Fact]
    public void LateCountsFromTheVerdictFirst()
    {
        // Arguments are the late verdict, the days deducted and the minutes late.
        DayRow Row(string? late, double deducted, int lateMinutes) => new("2026-12-14", 0, "09:30", true, 0, deducted, lateMinutes, false, late);
        Assert.True(Row("counted", 0, 0).LateCounts);
        Assert.True(Row("tonight", 0, 0).LateCounts);
        // A verdict decides first: "on-time" is not counted even with a deduction and 20 minutes
        // late.
        Assert.False(Row("on-time", 1, 20).LateCounts);
        // With no verdict, a row counts only when it is both late and deducted.
        Assert.True(Row(null, 0.5, 20).LateCounts);
        Assert.False(Row(null, 0, 20).LateCounts);
        Assert.False(Row(null, 0.5, 0).LateCounts);
    }

    [Fact]
    public void RemindersFallDueNagAndAskAtStop()
    {
        var due = new Reminder("eod", "End of day", "What you finished", "end", 5, "answer", "2026-12-14T07:30:00Z", null);
        // A reminder falls due at its DueAt, here 07:30 UTC, and not a minute before.
        Assert.False(due.Due(Utc(14, 7, 29)));
        Assert.True(due.Due(Utc(14, 7, 30)));
        // A reminder that is done, or one without a DueAt, is never due.
        Assert.False((due with { DoneAt = "2026-12-14T07:31:00Z" }).Due(Utc(14, 8)));
        Assert.False((due with { DueAt = null }).Due(Utc(14, 8)));

        Assert.True(due.NagNow(Utc(14, 8), "running", null));
        // Nagging happens only while the timer is running, not on a break.
        Assert.False(due.NagNow(Utc(14, 8), "break", null));
        Assert.False(due.NagNow(Utc(14, 8, 4), "running", Utc(14, 8)));
        // With every 5 minutes and a last nag at 08:00, the next nag comes at 08:05, not at 08:04.
        Assert.True(due.NagNow(Utc(14, 8, 5), "running", Utc(14, 8)));
        // Every 0 still waits a minute.
        Assert.False((due with { EveryMinutes = 0 }).NagNow(Utc(14, 8, 0).AddSeconds(59), "running", Utc(14, 8)));

        Assert.False(due.AskAtStop(Utc(14, 5, 29)));
        // For a reminder that starts at "end", asking at a stop begins at 05:30 UTC, two hours
        // before DueAt.
        Assert.True(due.AskAtStop(Utc(14, 5, 30)));
        Assert.False((due with { Starts = "start" }).AskAtStop(Utc(14, 8)));
    }

    [Fact]
    public void ServerConfigRules()
    {
        var c = Config();
        Assert.Equal(20, c.BreakMinutes("asr"));
        // A break with no rule gets 0 minutes, and Rule answers null for it.
        Assert.Equal(0, c.BreakMinutes("isha"));
        Assert.Null(c.Rule("isha"));
        Assert.Equal("approve", c.Rule("r:meeting")!.Pay);
        Assert.Equal("No keyboard or mouse for 5 minutes.", c.PausedWhy);
        Assert.Equal("No real work for 5 minutes. Small mouse moves don't count.", Config(new RealWorkRule(true)).PausedWhy);
        Assert.StartsWith("No keyboard", Config(new RealWorkRule(false)).PausedWhy);

        Assert.False(c.OffShotAllowed(Utc(14, 5)));
        var shots = Config(shots: [new ShotWindow("2026-12-14T04:00:00Z", "2026-12-14T06:00:00Z")]);
        Assert.True(shots.OffShotAllowed(Utc(14, 4)));
        // The window includes its start and leaves out its end, so 06:00 UTC is already outside.
        Assert.False(shots.OffShotAllowed(Utc(14, 6)));
    }

    [Fact]
    public void MeterCountsOnlyARecentRealClick()
    {
        var meter = new RealWorkMeter();
        var at = Utc(14, 5);
        meter.Saw(InputKind.Key, at);
        meter.Saw(InputKind.Move, at);
        // Keys and moves never count as real work; only a click does.
        Assert.False(meter.ClickedWithin(at, 1.5));
        meter.Saw(InputKind.Click, at);
        Assert.True(meter.ClickedWithin(at.AddSeconds(1.5), 1.5));
        // The window is 1.5 seconds inclusive: 1.5 s after the click counts and 1.6 s does not. A
        // time before the click does not count either.
        Assert.False(meter.ClickedWithin(at.AddSeconds(1.6), 1.5));
        Assert.False(meter.ClickedWithin(at.AddSeconds(-1), 1.5));
    }
}
