/*
 * Tests ApiClient against a FakeServer reached through the HttpClient handed to it. Both share one
 * clock, the field now, so the server's view of today is fixed at a Monday noon. Each test pairs
 * first, because calls before pairing are refused. Settings on the server, such as flags,
 * allowance, sessions and the offline switch, are made before the calls that read them. xUnit
 * builds a fresh instance for each test, so that server state does not carry over.
 */
using AllaVio.Core;

namespace AllaVio.Core.Tests;

public class ApiClientTests
{
    // Monday 14 December 2026, noon in Pakistan.
    DateTimeOffset now = Pk.At("2026-12-14", "12:00");
    readonly FakeServer server;
    readonly ApiClient api;

    public ApiClientTests()
    {
        // The server reads the clock through the lambda, so a later change to now would reach it.
        server = new FakeServer(() => now);
        api = new ApiClient(new HttpClient(server), new Uri("https://api.fake/"));
    }

    /// <summary>
    /// Returns the thrown ApiException, so a test can check its Problem and Message.
    /// </summary>
    async Task<ApiException> Refused(Func<Task> call) => await Assert.ThrowsAsync<ApiException>(call);

    [Fact]
    public async Task PairKeepsTheKeyForLaterCalls()
    {
        // Before pairing there is no device key, and the client refuses with NotConnected.
        Assert.Equal(ApiProblem.NotConnected, (await Refused(() => api.Config())).Problem);
        var wrong = await Refused(() => api.Pair("000000", "LAPTOP"));
        // A wrong code comes back as a Server problem with the server's message, and no key is
        // kept.
        Assert.Equal(ApiProblem.Server, wrong.Problem);
        Assert.StartsWith("That code is wrong", wrong.Message);
        Assert.Null(api.DeviceKey);

        Assert.Equal("Test Person", await api.Pair("123456", "LAPTOP"));
        Assert.NotNull(api.DeviceKey);
        Assert.Equal("Test Person", (await api.Config()).Name);
    }

    [Fact]
    public async Task ConfigReachesTheRecords()
    {
        // These flags change what the fake config reports, so they are set before the config is
        // fetched.
        server.WriteReason = true;
        server.WindowsMin = "0.9.0";
        server.RealWork = true;
        server.OffShots = true;
        await api.Pair("123456", "LAPTOP");
        var c = await api.Config();

        Assert.Equal("2026-12-14", c.Today);
        Assert.Equal(440, c.NeededMinutes);
        Assert.Equal(("09:00", "18:00", "13:30", true), (c.Timings.OfficeStart, c.Timings.OfficeEnd, c.Timings.LunchStart, c.Timings.LunchAuto));
        Assert.Equal("auto", c.Rule("r:content-creation")!.Pay);
        Assert.True(c.Rule("r:written")!.Write);
        // WindowsMin sets only the minimum; the current version stays at the server's 1.0.0.
        Assert.Equal(("1.0.0", "0.9.0"), (c.AppVersions!.Windows.Version, c.AppVersions.Windows.MinVersion));
        Assert.True(c.RealWorkOn);
        Assert.Equal(15, c.RealWork!.FlagMinutes);
        Assert.True(c.OffShotAllowed(now));
        Assert.True(c.WorkingDay);
        Assert.Equal(5, c.ScreenshotEveryMinutes);
    }

    [Fact]
    public async Task DaysReachTheMonthAndItsRows()
    {
        // One two-hour session, 09:10 to 11:10, gives today's row 7200 seconds and a first start
        // of 09:10.
        server.Sessions.Add((Pk.At("2026-12-14", "09:10"), Pk.At("2026-12-14", "11:10"), "you"));
        await api.Pair("123456", "LAPTOP");
        var month = await api.Days();

        // The month runs from its first day up to today, not to its end.
        Assert.Equal(("2026-12-01", "2026-12-14"), (month.From, month.To));
        Assert.Equal((1.5, 1.0, 0.0, 440), (month.LeaveAllowance, month.LeaveUsed, month.LeaveLeft, month.NeededMinutesPerDay));
        Assert.Equal(("09:00", 5, "09:05", "09:25", "09:20"),
            (month.LateRule!.OfficeStart, month.LateRule.GraceMinutes, month.LateRule.LateAfter, month.LateRule.CountsAfter, month.LateRule.RepeatAfter));
        var part = Assert.Single(month.LeaveParts!);
        Assert.Equal(("leave", 0.5, "2026-12-01"), (part.Kind, part.Days, part.Dates[0]));

        var today = month.Days[^1];
        Assert.Equal(("2026-12-14", 7200, "09:10", "on-time", "09:05"), (today.Date, today.Seconds, today.FirstStart, today.Late, today.LateAfter));
        Assert.StartsWith("In at 09:10", today.Why);
        // Rows start at the 1st, so index 12 is the 13th.
        Assert.False(month.Days[12].Working);   // Sunday the 13th
    }

    [Fact]
    public async Task MissingTimeIsAskedForAndWithdrawn()
    {
        server.Sessions.Add((Pk.At("2026-12-14", "09:00"), Pk.At("2026-12-14", "10:00"), "you"));
        await api.Pair("123456", "LAPTOP");

        var gaps = await api.MissingGaps("2026-12-14");
        // The one-hour session ends at 10:00, and the clock is at 12:00, which leaves a gap from
        // 10:00 to 12:00: 120 minutes of room.
        Assert.Equal(120, gaps.Room);
        Assert.Equal(("10:00", "12:00"), (gaps.Gaps[0].Start, gaps.Gaps[0].End));
        Assert.Equal("That day has not happened yet.", (await api.MissingGaps("2026-12-15")).Off);

        // The asked time is trimmed to the gap.
        var asked = await api.AddTime("2026-12-14", "09:30", "11:00", "Forgot to start");
        // The 09:30 to 10:00 part was already worked, so only 10:00 to 11:00 is kept, and it waits
        // as pending.
        Assert.Equal(("10:00", "11:00", "pending"), (asked.Start, asked.End, asked.Status));
        // A day that has not come gives the server's own reason.
        Assert.Equal("That day has not happened yet.", (await Refused(() => api.AddTime("2026-12-15", "10:00", "11:00", "x"))).Message);
        // The 13th is a Sunday, so the server refuses it as not a working day.
        Assert.Equal("That was not a working day.", (await Refused(() => api.AddTime("2026-12-13", "10:00", "11:00", "x"))).Message);

        Assert.Equal(asked.Id, Assert.Single((await api.TimeRequests()).Requests).Id);
        Assert.True((await api.CancelRequest("time", asked.Id)).WasWithdrawn);
        Assert.Empty((await api.TimeRequests()).Requests);

        // A withdrawal frees no id, so a new ask never shares one with an ask still stored.
        var first = await api.AddTime("2026-12-14", "10:00", "10:30", "x");
        var second = await api.AddTime("2026-12-14", "10:30", "11:00", "x");
        await api.CancelRequest("time", first.Id);
        // The first ask was withdrawn, yet the new ask still gets an id different from the second
        // one.
        Assert.NotEqual(second.Id, (await api.AddTime("2026-12-14", "10:00", "10:30", "x")).Id);
    }

    [Fact]
    public async Task LeaveIsQuotedAskedForAndWithdrawnWhileItWaits()
    {
        // Half a day of allowance makes a three-day ask split between paid and unpaid days.
        server.Allowance = 0.5;
        await api.Pair("123456", "LAPTOP");

        // From tomorrow, less than 24 hours before the first unpaid day.
        var quote = await api.LeaveDays("Sick / Casual Leave", "2026-12-15", "2026-12-17", null);
        // The 15th to the 17th is 3 days. The 0.5 allowance covers half a day, which leaves 2.5
        // days unpaid.
        Assert.Equal((3.0, 0.5, 2.5), (quote.Days, quote.PaidDays, quote.UnpaidDays));
        Assert.Equal("0.5 days free, 2.5 days unpaid", quote.Split);
        Assert.NotNull(quote.Late);
        Assert.Null(quote.Notice);
        Assert.Equal(24, quote.NoticeHours);
        Assert.Equal(0.5, (await api.LeaveDays("Short Leave", "2026-12-21", "2026-12-22", 4)).PaidDays);

        var row = await api.AskLeave("Sick / Casual Leave", "2026-12-15", "2026-12-17", "Flu", null);
        Assert.Equal(("pending", 3.0, "2026-12-17"), (row.Status, row.Days, row.EndDate));
        // The 15th is already inside the pending ask, so a quote for that day carries a notice.
        Assert.Equal("You already asked for leave on Tue 15 Dec.", (await api.LeaveDays("Half Day Leave", "2026-12-15", "2026-12-15", null)).Notice);
        Assert.Equal(row.Id, Assert.Single((await api.LeaveRequests()).Requests).Id);
        var kept = await api.AskLeave("Half Day Leave", "2026-12-21", "2026-12-21", "Dentist", null);
        Assert.True((await api.CancelRequest("leave", row.Id)).WasWithdrawn);

        var again = await api.AskLeave("Half Day Leave", "2026-12-16", "2026-12-18", "Doctor", null);
        // Half Day Leave asked across three days is stored as one half day ending on its start
        // date.
        Assert.Equal(("2026-12-16", 0.5), (again.EndDate, again.Days));
        Assert.NotEqual(kept.Id, again.Id);
        // Marking the last stored request approved makes withdrawing it fail with NotYet.
        server.LeaveRequests[^1]["status"] = "approved";
        Assert.Equal(ApiProblem.NotYet, (await Refused(() => api.CancelRequest("leave", again.Id))).Problem);
        // The 20th is a Sunday, so a one-day ask has no working day to take.
        Assert.Equal("Those days are all off already.", (await Refused(() => api.AskLeave("Sick / Casual Leave", "2026-12-20", "2026-12-20", "x", null))).Message);
    }

    [Fact]
    public async Task NoAnswerIsOffline()
    {
        await api.Pair("123456", "LAPTOP");
        // With the server switched off, the call fails as Offline with a fixed message.
        server.Offline = true;
        var e = await Refused(() => api.Today());
        Assert.Equal((ApiProblem.Offline, "No internet."), (e.Problem, e.Message));
    }
}
