/*
 * Tests the Tracker against FakeServer through Rig, which owns a settable clock, idle seconds and
 * input meter. Each test builds a Rig at a set time of day, calls Resuming and usually Start, then
 * moves the clock with After, which ticks once per call. Rig records every JSON request body,
 * notice, away span and still-working ask, so a test can assert on what was sent and shown. The
 * queue file test shares one file between two trackers and deletes it at the end.
 */
using System.Text.Json.Nodes;
using AllaVio.Core;

namespace AllaVio.Core.Tests;

/// <summary>A tracker on FakeServer, with a clock, an idle source and a meter that the test sets.</summary>
sealed class Rig
{
    /// <summary>
    /// The test moves this clock by hand; the server, the host and After all read it through
    /// lambdas, so one assignment shifts time everywhere.
    /// </summary>
    public DateTimeOffset Now;
    /// <summary>
    /// Seconds since the last input, as the host reports them to the tracker on each tick.
    /// </summary>
    public int Idle;
    public readonly RealWorkMeter Meter = new();
    public readonly FakeServer Server;
    public readonly Tracker Tracker;
    /// <summary>
    /// The body of every request that has content, in send order, parsed as a JSON object.
    /// </summary>
    public readonly List<JsonObject> Sent = new();
    public readonly List<Notice> Notices = new();
    public readonly List<(DateTimeOffset From, DateTimeOffset To)> Aways = new();
    public readonly List<bool> Asks = new();

    /// <summary>
    /// Setup runs before pairing, so the server is configured before the first request. With slow,
    /// each call waits 150 ms before FakeServer answers.
    /// </summary>
    public Rig(string hhmm, Action<FakeServer>? setup = null, bool meter = false, string? queueFile = null, bool slow = false)
    {
        Now = Pk.At("2026-12-14", hhmm);
        Server = new FakeServer(() => Now);
        setup?.Invoke(Server);
        var api = new ApiClient(new HttpClient(new Recorder(slow ? new Slow(Server) : Server, Sent)), new Uri("https://api.fake/"));
        api.Pair("123456", "LAPTOP").GetAwaiter().GetResult();
        Tracker = new Tracker(api, new Host(() => Now, () => Idle, () => null, () => false, Meter: meter ? () => Meter : null), queueFile);
        Tracker.Notify += Notices.Add;
        Tracker.Away += (from, to) => Aways.Add((from, to));
        Tracker.StillWorking += Asks.Add;
    }

    public DateTimeOffset At(string hhmm) => Pk.At("2026-12-14", hhmm);

    /// <summary>Moves the clock on and ticks once.</summary>
    public Task After(double minutes)
    {
        Now = Now.AddMinutes(minutes);
        return Tracker.Tick();
    }

    /// <summary>
    /// Returns the latest recorded body whose "action" field matches; Enumerable.Last throws if
    /// there is none.
    /// </summary>
    public JsonObject Last(string action) => Sent.Last(b => (string?)b["action"] == action);

    sealed class Recorder(HttpMessageHandler inner, List<JsonObject> sent) : DelegatingHandler(inner)
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Requests without content are not recorded; the body is read before it is passed on.
            if (request.Content is not null) sent.Add(JsonNode.Parse(await request.Content.ReadAsStringAsync(ct))!.AsObject());
            return await base.SendAsync(request, ct);
        }
    }

    /// <summary>Answers after 150 ms, so that two calls overlap.</summary>
    sealed class Slow(HttpMessageHandler inner) : DelegatingHandler(inner)
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            await Task.Delay(150, ct);
            return await base.SendAsync(request, ct);
        }
    }
}

public class TrackerTests
{
    [Fact]
    public async Task StartRunsTheTimerAndCounts()
    {
        var rig = new Rig("09:00");
        await rig.Tracker.Resuming();
        await rig.Tracker.Start();

        var t = rig.Tracker;
        // Starting sets the mode to running and stamps the session start with the current clock.
        Assert.Equal(("running", rig.Now), (t.Mode, t.SessionStart));
        Assert.Single(t.Today!.Sessions);
        rig.Now = rig.Now.AddMinutes(10);
        // Ten minutes after a 09:00 start gives 600 counted seconds.
        Assert.Equal(600, t.TodaySeconds(rig.Now));
        Assert.True(t.Online);
    }

    [Fact]
    public async Task ACappedBreakCountsDownAndEndsByItself()
    {
        var rig = new Rig("10:00");
        await rig.Tracker.Resuming();
        await rig.Tracker.Start();
        rig.Now = rig.At("10:30");
        await rig.Tracker.TakeBreak("asr");

        var t = rig.Tracker;
        // The asr break starts at 10:30 with 1200 seconds left; five minutes on it is 900, and at
        // 25 minutes the count is held at 0 rather than going negative.
        Assert.Equal(("break", "asr", 1200), (t.Mode, t.BreakKind, t.BreakSecondsLeft(rig.Now)));
        Assert.Equal(900, t.BreakSecondsLeft(rig.Now.AddMinutes(5)));
        Assert.Equal(0, t.BreakSecondsLeft(rig.Now.AddMinutes(25)));
        // Five minutes into the break still gives 1800 seconds, the 10:00 to 10:30 run.
        Assert.Equal(1800, t.TodaySeconds(rig.Now.AddMinutes(5)));   // a break doesn't count

        // At 10:51 the 20-minute cap has passed, so the tick ends the break and a new session
        // starts at that moment.
        await rig.After(21);
        Assert.Equal("running", t.Mode);
        Assert.Null(t.BreakSecondsLeft(rig.Now));
        Assert.Equal(rig.Now, t.SessionStart);

        // Going straight to another kind starts that kind's own cap.
        await rig.Tracker.TakeBreak("asr");
        rig.Now = rig.Now.AddMinutes(10);
        await rig.Tracker.TakeBreak("isha");
        // A fresh isha break ten minutes after asr has the full 1200 seconds, so after 11 more
        // minutes it is still running.
        Assert.Equal(1200, t.BreakSecondsLeft(rig.Now));
        await rig.After(11);
        Assert.Equal("break", t.Mode);
    }

    [Fact]
    public async Task ABreakWithAWrittenReasonSendsTheReason()
    {
        // With WriteReason set, the server marks the "r:written" rule as needing a written reason.
        var rig = new Rig("11:00", s => s.WriteReason = true);
        await rig.Tracker.Resuming();
        await rig.Tracker.Start();
        Assert.True(rig.Tracker.Config!.Rule("r:written")!.Write);

        await rig.Tracker.TakeBreak("r:written", Written.Example);
        Assert.Equal(("break", "r:written"), (rig.Tracker.Mode, rig.Tracker.BreakKind));
        // The written text goes out as the "note" of the break request.
        Assert.Equal(Written.Example, (string?)rig.Last("break")["note"]);
        // No cap: the page counts up.
        Assert.Null(rig.Tracker.BreakSecondsLeft(rig.Now));
    }

    [Fact]
    public async Task StopWithANote()
    {
        var rig = new Rig("09:00");
        await rig.Tracker.Resuming();
        await rig.Tracker.Start();
        rig.Now = rig.At("10:00");
        await rig.Tracker.Stop("Done for today");

        var t = rig.Tracker;
        Assert.Equal(("off", null), (t.Mode, t.SessionStart));
        Assert.Equal("Done for today", (string?)rig.Last("stop")["note"]);
        Assert.Equal("you", Assert.Single(t.Today!.Sessions).StoppedBy);
        // Stopped at 10:00, the day stays at 3600 seconds half an hour later.
        Assert.Equal(3600, t.TodaySeconds(rig.Now.AddMinutes(30)));
    }

    [Fact]
    public async Task IdlePausesWithANoticeAndInputResumesWithTheAwaySpan()
    {
        var rig = new Rig("10:00");
        await rig.Tracker.Resuming();
        await rig.Tracker.Start();
        // A first tick at 10:00, before the idle seconds are raised.
        await rig.After(0);

        rig.Idle = 360;
        // At 10:06 with 360 idle seconds, the last input was 10:00, so the pause is counted from
        // there and the day shows 0 seconds.
        await rig.After(6);
        var t = rig.Tracker;
        Assert.Equal("idle", t.Mode);
        Assert.Equal(360, (int?)rig.Last("heartbeat")["idleSeconds"]);
        Assert.Equal(new Notice("Timer paused", t.Config!.PausedWhy), Assert.Single(rig.Notices));
        Assert.Equal(0, t.TodaySeconds(rig.Now));

        rig.Idle = 10;
        // At 10:08 with 10 idle seconds the input came at 10:07:50, so the away span runs from
        // 10:00 to 10:07:50.
        await rig.After(2);
        Assert.Equal("running", t.Mode);
        Assert.Equal((rig.At("10:00"), rig.At("10:07").AddSeconds(50)), Assert.Single(rig.Aways));
    }

    [Fact]
    public async Task LunchBeginsByItself()
    {
        var rig = new Rig("13:00");
        await rig.Tracker.Resuming();
        await rig.Tracker.Start();
        // Started at 13:00, lunch is 1800 seconds away, at 13:30.
        Assert.Equal(1800, rig.Tracker.LunchIn(rig.Now));

        await rig.After(31);
        Assert.Equal("lunch", rig.Tracker.Mode);
        Assert.Null(rig.Tracker.LunchIn(rig.Now));
        Assert.Equal("Lunch has begun", Assert.Single(rig.Notices).Title);
        // Only the 13:00 to 13:30 run counts; the minute into lunch does not.
        Assert.Equal(1800, rig.Tracker.TodaySeconds(rig.Now));
    }

    [Fact]
    public async Task OfflineStartAndStopAreKeptOnTheLaptopAndSentOnResuming()
    {
        // A file name that no other test uses, so two tests never share a queue.
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("n") + ".json");
        try
        {
            var rig = new Rig("09:00", queueFile: file);
            await rig.Tracker.Resuming();
            rig.Server.Offline = true;
            await rig.Tracker.Start();
            // The start is kept as one queued event, and the tracker reports itself offline.
            Assert.Equal(("running", false, 1), (rig.Tracker.Mode, rig.Tracker.Online, rig.Tracker.QueuedEvents));
            rig.Now = rig.At("10:00");
            await rig.Tracker.Stop("Home");
            // Offline, the stop still ends the session here, giving 3600 seconds and two queued
            // events.
            Assert.Equal(("off", 2, 3600), (rig.Tracker.Mode, rig.Tracker.QueuedEvents, rig.Tracker.TodaySeconds(rig.Now)));

            // The queue is saved on this laptop and read back at start.
            var again = new Tracker(new ApiClient(new HttpClient(rig.Server), new Uri("https://api.fake/"), "fake-device-key"),
                new Host(() => rig.Now, () => 0, () => null, () => false), file);
            // A second tracker on the same file reads both queued events back before any request.
            Assert.Equal(2, again.QueuedEvents);

            rig.Server.Offline = false;
            await again.Resuming();
            // The events reach the server in the order they happened, start before stop.
            Assert.Equal(new[] { "start", "stop" }, rig.Server.Synced.Select(e => (string?)e["type"]));
            Assert.Equal("Home", (string?)rig.Server.Synced[1]["note"]);
            Assert.Equal((0, true, "off", 3600), (again.QueuedEvents, again.Online, again.Mode, again.TodaySeconds(rig.Now)));
            Assert.Equal((rig.At("09:00"), (DateTimeOffset?)rig.At("10:00"), "you"), Assert.Single(rig.Server.Sessions));
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public async Task OfflineTheIdleRuleIsKeptHere()
    {
        var rig = new Rig("09:00");
        await rig.Tracker.Resuming();
        await rig.Tracker.Start();
        rig.Server.Offline = true;

        rig.Idle = 400;
        await rig.After(10);
        // At 09:10 with 400 idle seconds the last input was 09:03:20, so the idle pause is queued
        // and 200 seconds count.
        Assert.Equal(("idle", 1), (rig.Tracker.Mode, rig.Tracker.QueuedEvents));
        Assert.Equal(600 - 400, rig.Tracker.TodaySeconds(rig.Now));
        rig.Idle = 30;
        await rig.After(10);
        // At 09:20 with 30 idle seconds the input came at 09:19:30; the restart is queued as a
        // second event and adds 30 seconds.
        Assert.Equal(("running", 2), (rig.Tracker.Mode, rig.Tracker.QueuedEvents));
        Assert.Equal(200 + 30, rig.Tracker.TodaySeconds(rig.Now));

        // Back online, the next beat sends them first.
        rig.Server.Offline = false;
        rig.Idle = 0;
        await rig.After(1);
        Assert.Equal(0, rig.Tracker.QueuedEvents);
        // The server ends up with 09:00 to 09:03:20 stopped by "idle" and an open session from
        // 09:19:30.
        Assert.Equal([(rig.At("09:00"), rig.At("09:00").AddSeconds(200), "idle"), (rig.At("09:19").AddSeconds(30), null, null)],
            rig.Server.Sessions);
    }

    [Fact]
    public async Task TwoSyncsAtOnceSendEachEventOnce()
    {
        var rig = new Rig("09:00", slow: true);
        var t = rig.Tracker;
        await t.Resuming();
        await t.Start();
        rig.Now = rig.At("09:30");
        // Sleeping stops the timer and queues a sleep event without a request.
        t.Sleeping();

        // On a wake, the clock's beat comes while the wake's sync is still under way.
        await Task.WhenAll(t.SendWaiting(), t.Tick());
        Assert.Equal(["sleep"], rig.Server.Synced.Select(e => (string?)e["type"]));
        Assert.Equal((0, "off"), (t.QueuedEvents, t.Mode));
    }

    [Fact]
    public async Task AfterAnOfflineStartTheSettingsLoadOnceTheServerAnswers()
    {
        var rig = new Rig("09:00", s => s.AddSampleReminders());
        rig.Server.Offline = true;
        await rig.Tracker.Resuming();
        await rig.Tracker.Start();
        // With the server offline at resume, no settings have loaded yet.
        Assert.Null(rig.Tracker.Config);

        rig.Server.Offline = false;
        await rig.After(1);
        var t = rig.Tracker;
        Assert.NotNull(t.Config);
        Assert.Equal("scrum", t.DueReminder(rig.Now)!.Id);
        // The session the server records keeps the 09:00 start made offline.
        Assert.Equal(rig.At("09:00"), Pk.Parse(Assert.Single(t.Today!.Sessions).Start));
    }

    [Fact]
    public async Task SleepStopsTheTimerAndIsSentOnResuming()
    {
        var rig = new Rig("09:00");
        await rig.Tracker.Resuming();
        await rig.Tracker.Start();
        rig.Now = rig.At("09:30");
        rig.Tracker.Sleeping();
        Assert.Equal(("off", 1), (rig.Tracker.Mode, rig.Tracker.QueuedEvents));

        rig.Now = rig.At("11:00");
        await rig.Tracker.Resuming();
        // The server session ends at the 09:30 sleep, not at the 11:00 resume.
        Assert.Equal((rig.At("09:00"), (DateTimeOffset?)rig.At("09:30"), "sleep"), Assert.Single(rig.Server.Sessions));
        Assert.Equal("sleep", rig.Tracker.Today!.Sessions[0].StoppedBy);
    }

    [Fact]
    public async Task AReminderFallsDueAtStartNagsAndIsFinished()
    {
        var rig = new Rig("09:00", s => s.AddSampleReminders());
        await rig.Tracker.Resuming();
        var t = rig.Tracker;
        Assert.Null(t.DueReminder(rig.Now));
        // Before Start, the reminder is not due, and finishing it fails with NotYet.
        Assert.Equal(ApiProblem.NotYet, (await Assert.ThrowsAsync<ApiException>(() => t.FinishReminder("scrum", "Done the login page"))).Problem);

        await t.Start();
        Assert.Equal("scrum", t.DueReminder(rig.Now)!.Id);
        await rig.After(0);
        await rig.After(4);
        // By 09:04 it has nagged once; the 09:05 tick adds a second nag and a second notice.
        Assert.Equal(1, t.Nagged("scrum", rig.Now));
        await rig.After(1);
        Assert.Equal(2, t.Nagged("scrum", rig.Now));
        Assert.Equal(["Morning scrum", "Morning scrum"], rig.Notices.Select(n => n.Title));

        var unwritten = await Assert.ThrowsAsync<ApiException>(() => t.FinishReminder("scrum", " a "));
        // An answer of " a " is refused with this message.
        Assert.Equal("Write your answer first.", unwritten.Message);
        await t.FinishReminder("scrum", "Done the login page, doing the menu");
        Assert.Null(t.DueReminder(rig.Now));
        await rig.After(10);
        // After finishing, ten more minutes bring no new notice.
        Assert.Equal(2, rig.Notices.Count);
    }

    [Fact]
    public async Task TheDayStartNoticeComesOnceFiveMinutesAfterOfficeStart()
    {
        var rig = new Rig("09:04");
        await rig.Tracker.Resuming();
        await rig.After(0);
        // A tick at 09:04 gives no notice.
        Assert.Empty(rig.Notices);
        await rig.After(1);
        await rig.After(1);
        // Ticks at 09:05 and 09:06 give exactly one notice, so it is not repeated.
        Assert.Equal("Start your day", Assert.Single(rig.Notices).Title);
    }

    [Fact]
    public async Task ANewerReleaseIsAnUpdateAndAHigherMinimumIsRequired()
    {
        Assert.Equal("1.0.0", Tracker.AppVersion);
        var rig = new Rig("09:00");
        await rig.Tracker.Resuming();
        Assert.Null(rig.Tracker.Update);

        // A server release of 1.2.0 is newer than the app's 1.0.0, so it is offered as an update;
        // a minimum of 1.0.0 is not above the app, so nothing is required.
        rig.Server.WindowsVersion = "1.2.0";
        rig.Server.WindowsMin = "1.0.0";
        await rig.Tracker.Resuming();
        Assert.Equal("1.2.0", rig.Tracker.Update!.Version);
        Assert.Null(rig.Tracker.Required);

        // Raising the minimum to 1.1.0 puts it above 1.0.0, so the update becomes required.
        rig.Server.WindowsMin = "1.1.0";
        await rig.Tracker.Resuming();
        Assert.Equal("1.2.0", rig.Tracker.Required!.Version);
    }

    [Fact]
    public async Task StillWorkingIsAskedAfterMovesOnlyAndNoPassPausesTheTimer()
    {
        // RealWorkFlag is 4 here, and in this test the ask comes after four minutes of moves
        // alone.
        var rig = new Rig("10:00", s => { s.RealWork = true; s.RealWorkFlag = 4; }, meter: true);
        await rig.Tracker.Resuming();
        await rig.Tracker.Start();
        // A key press at 10:00 is the last real input before the moves.
        rig.Meter.Saw(InputKind.Key, rig.Now);

        async Task MovesFor(int minutes)
        {
            for (var i = 0; i < minutes; i++)
            {
                // Each minute sees one mouse move 30 seconds in, then one tick.
                rig.Meter.Saw(InputKind.Move, rig.Now.AddSeconds(30));
                await rig.After(1);
            }
        }

        await MovesFor(3);
        Assert.Empty(rig.Asks);
        await MovesFor(1);
        // At 10:04, four minutes after the key press, the box is shown once.
        Assert.Equal([true], rig.Asks);
        // The last beat reports the one move seen in that minute.
        Assert.Equal(1, (int?)rig.Last("heartbeat")["input"]!["move"]);

        // A pass counts as real input: the next ask is four minutes on.
        rig.Tracker.StillWorkingPassed();
        await MovesFor(3);
        // The pass at 10:04 resets the count, so three minutes on there is still no new ask.
        Assert.Equal(("running", 1), (rig.Tracker.Mode, rig.Asks.Count));
        await MovesFor(1);
        Assert.Equal([true, true], rig.Asks);

        // No pass within a minute: the box goes, and the beat reports the time since the last real input.
        await MovesFor(1);
        Assert.Equal([true, true, false], rig.Asks);
        // At 10:09 the box closes unanswered; 300 seconds are counted from the 10:04 pass, and the
        // timer goes idle.
        Assert.Equal(300, (int?)rig.Last("heartbeat")["idleSeconds"]);
        Assert.Equal("idle", rig.Tracker.Mode);
    }
}
