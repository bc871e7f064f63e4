using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AllaVio.Core;

/// <summary>
/// The parts of the web server that the client talks to, pretended, so no server is needed and the tests can
/// drive every answer, including the slow and the failing ones. It holds the rules the server would: a half
/// day is half a day, a short leave is counted by its hours, and leave asked with too little notice is still
/// quoted.
/// </summary>
public class FakeServer : HttpMessageHandler
{
    private readonly Func<DateTimeOffset> clock;
    /// <summary>When set, every request fails the way a lost connection does.</summary>
    public bool Offline;
    /// <summary>Idle minutes the server tells the client to count as idle.</summary>
    public int IdleMinutes;
    /// <summary>How often a picture is taken while working.</summary>
    public int ShotEvery;
    /// <summary>Lunch break, Pakistan time, as the server tells the client.</summary>
    public string LunchStart, LunchEnd;
    /// <summary>How many pictures have been uploaded.</summary>
    public int Uploads;
    /// <summary>The newest version in the update record, and the lowest version kept working.</summary>
    public string WindowsVersion, WindowsMin, WindowsUrl;
    /// <summary>How much leave each month carries.</summary>
    public double Allowance;
    /// <summary>What the timer holds: started, stopped, and how, for every day.</summary>
    public List<(DateTimeOffset start, DateTimeOffset? stop, string? by)> Sessions;
    /// <summary>Time added or to be approved, and days of leave asked for.</summary>
    public List<JsonObject> TimeRequests, LeaveRequests;
    /// <summary>What was handed to sync.</summary>
    public List<JsonObject> Synced;
    /// <summary>The reminders for today, exactly as the server reports them.</summary>
    public List<Reminder> Reminders;
    /// <summary>Whether the real-work check is confirmed.</summary>
    public bool RealWork;
    /// <summary>Whether a remote session is on, during which pictures are accepted while the timer is not running.</summary>
    public bool OffShots;
    /// <summary>What the evidence flag sent back is worth.</summary>
    public int RealWorkFlag;
    /// <summary>What was sent as <c>input</c> on each heartbeat.</summary>
    public List<JsonObject> Inputs;
    /// <summary>Every fingerprint sent with a picture.</summary>
    public List<string> Hashes;
    /// <summary>Whether a live feed has been asked for.</summary>
    public bool LiveWanted;
    /// <summary>How many frames have gone up, and when to say stop.</summary>
    public int LiveFrames, LiveStopAfter;
    /// <summary>A recording that has been asked for, and when to say stop.</summary>
    public string? RecordId;
    public int RecordFrames, RecordStopAfter;
    public void AddSampleReminders()
    {
        var day = Pk.Date(clock());
        // This gives the UTC ISO time of a Pakistan clock time on today's date.
        string At(string hhmm) => Pk.At(day, hhmm).UtcDateTime.ToString("o");
        Reminders.Add(new Reminder("scrum", "Morning scrum", "Post your scrum: done yesterday, doing today, anything blocking.", "start", 5, "discord", null, null));
        Reminders.Add(new Reminder("eod", "End-of-day scrum", "What you finished today.", "end", 15, "answer", At("12:30"), null));
    }

    public FakeServer(Func<DateTimeOffset> clock)
    {
        this.clock = clock;
        IdleMinutes = 5;
        ShotEvery = 5;
        LunchStart = "13:30"; LunchEnd = "14:30";
        WindowsVersion = "1.0.0";
        WindowsUrl = "https://downloads.example/apps/app.exe";
        Allowance = 1.5;
        Sessions = new();
        TimeRequests = new();
        LeaveRequests = new();
        Synced = new();
        Reminders = new();
        RealWorkFlag = 15;
        Inputs = new();
        Hashes = new();
        LiveStopAfter = int.MaxValue;
        RecordStopAfter = int.MaxValue;
        mode = "off";
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct)
    {
        if (Offline)
            throw new HttpRequestException("offline");
        // Uploads skip the body parsing and the key check; they are only counted.
        if (req.RequestUri!.Host == "upload.fake")
        {
            Uploads++;
            return new HttpResponseMessage(HttpStatusCode.OK);
        }

        var body = JsonNode.Parse(await req.Content!.ReadAsStringAsync(ct))!.AsObject();
        var action = (string?)body["action"] ?? "";

        if (action == "pair")
            return body["code"]?.GetValue<string>() == "123456"
                ? Ok(new { key = Key, name = "Test Person" })
                : Error(400, "That code is wrong or has expired. Get a new one on My attendance.");

        // Everything after pairing needs the key the laptop was given.
        if (req.Headers.Authorization?.Parameter != Key)
            return Error(401, "Connect this laptop first.");

        var now = clock();
        // The fingerprint is recorded before the running check, so it is kept even for a picture
        // that is then refused.
        if (action == "screenshot" && (string?)body["hash"] is { } h) Hashes.Add(h);

        if (action == "listen")
        {
            // Sits a second while there is nothing to say.
            if (!LiveWanted && RecordId is null) await Task.Delay(TimeSpan.FromSeconds(1), ct);
            object? live = LiveWanted ? new { quality = 500, every = 720 } : null;
            object? record = RecordId is null ? null : new { id = RecordId, endsAt = now.AddMinutes(20).UtcDateTime.ToString("o"), quality = 2, every = 600 };
            return Ok(new { message = (string?)null, live, record });
        }
        if (action == "record-frame")
        {
            // A frame for any other id is not counted and is told the recording is off.
            if ((string?)body["id"] != RecordId) return Ok(new { recording = false });
            RecordFrames++;
            // The recording stops once RecordStopAfter frames have arrived. Its int.MaxValue
            // default means it never stops on its own.
            if (RecordFrames >= RecordStopAfter) RecordId = null;
            return Ok(new { recording = RecordId is not null, quality = 2 });
        }
        if (action == "live-frame")
        {
            LiveFrames++;
            // The live feed stops the same way once LiveStopAfter frames have gone up.
            if (LiveFrames >= LiveStopAfter) LiveWanted = false;
            return Ok(new { live = LiveWanted, quality = 500 });
        }

        return action switch
        {
            "config" => Ok(Config(now)),
            "start" => Ok(Start(now)),
            "stop" => Ok(Stop(now, "you")),
            "break" => Ok(Break(now, (string?)body["kind"] ?? "short")),
            "heartbeat" => Ok(Heartbeat(now, (int?)body["idleSeconds"] ?? 0, body["input"] as JsonObject)),
            "sync" => Ok(Sync(now, body["events"]!.AsArray())),
            // A picture is refused while the timer is not running, unless it says when it was taken or a
            // remote session is on.
            "screenshot" => mode == "running" || body["takenAt"] is not null || OffShots
                ? Ok(new { uploadId = Guid.NewGuid().ToString("n"), url = "https://upload.fake/shot", method = "PUT", headers = new Dictionary<string, string> { ["Content-Type"] = "image/jpeg" } })
                : Error(409, "The timer is not running."),
            "today" => Ok(new { date = Pk.Date(now), rows = Rows(now), totalSeconds = TodaySeconds(now), shift = 440 }),
            "days" => Ok(Days(now)),
            "time-requests" => Ok(new { requests = TimeRequests }),
            "time-request" => AddTime(now, body),
            "missing-gaps" => Ok(Gaps(now, (string?)body["date"] ?? Pk.Date(now))),
            "leave-requests" => Ok(new { requests = LeaveRequests }),
            "leave-days" => Ok(Quote(now, body)),
            "leave-request" => AddLeave(now, body),
            "cancel-request" => Cancel((string?)body["kind"], (string?)body["id"]),
            "reminder-done" => ReminderDone(now, (string?)body["id"], (string?)body["text"]),
            _ => Error(400, "Unknown action."),
        };
    }

    private HttpResponseMessage ReminderDone(DateTimeOffset now, string? id, string? text)
    {
        var i = Reminders.FindIndex(r => r.Id == id);
        if (i < 0) return Error(404, "That reminder is not on today's list.");

        // An answer has to be written, unless the reminder is only ticked as done.
        if (Reminders[i].Finish != "done" && (text?.Trim().Length ?? 0) < 3)
            return Error(400, "Write your answer first.");

        // The timer has to be running.
        if (mode != "running") return Error(409, "Start the timer first.");

        Reminders[i] = Reminders[i] with { DoneAt = now.UtcDateTime.ToString("o") };
        return Ok(new { reminders = Reminders });
    }

    private object Config(DateTimeOffset now) => new
    {
        serverTime = now.UtcDateTime.ToString("o"),
        day = Pk.Date(now),
        employee = "Test Person",
        schedule = new { start = "09:00", end = "18:00", lunchStart = LunchStart, lunchEnd = LunchEnd, enabled = true },
        shiftMinutes = 440,
        breaks = Breaks,
        writeReason = WriteReason,
        idleMinutes = IdleMinutes,
        shotEvery = ShotEvery,
        graceSeconds = 60,
        update = new { windows = new { version = WindowsVersion, url = WindowsUrl, min = WindowsMin } },
        countingToday = Pk.Of(now).DayOfWeek != DayOfWeek.Sunday,
        reminders = Reminders,
        timeZone = "Asia/Karachi",
        realWork = new { confirmed = RealWork, flag = RealWorkFlag, active = true },
        remote = OffShots ? new[] { new { startedAt = now.AddHours(-1).UtcDateTime.ToString("o"), endsAt = now.AddHours(1).UtcDateTime.ToString("o") } } : null,
    };

    // The kinds of break the server hands out; when breaks need writing up, a meeting becomes time away for work.
    private static readonly object[] CompanyBreaks = new object[]
    {
        new { kind = "asr", minutes = 20 },
        new { kind = "isha", minutes = 20 },
        new { kind = "short", minutes = 0 },
        new { kind = "r:content-creation", minutes = 180, name = "Content creation", counting = "auto" },
        new { kind = "r:meeting", minutes = 0, name = "Meeting", counting = "approve" },
    };
    private static readonly object[] WrittenBreaks = new object[]
    {
        new { kind = "asr", minutes = 20 },
        new { kind = "isha", minutes = 20 },
        new { kind = "short", minutes = 0 },
        new { kind = "r:content-creation", minutes = 180, name = "Content creation", counting = "auto" },
        new { kind = "r:written", minutes = 0, name = "Away for work", counting = "approve", writeReason = true },
    };
    /// <summary>
    /// This picks which break list is sent: the list with "Away for work" when breaks need writing
    /// up, otherwise the list with the meeting.
    /// </summary>
    private object[] Breaks => WriteReason ? WrittenBreaks : CompanyBreaks;

    // The caps the server carries. Only the two prayers and content creation: nobody is capped on short breaks.
    private static int BreakCap(string kind) => kind switch
    {
        "asr" or "isha" => 20,
        "r:content-creation" => 180,
        _ => 0,
    };

    private const string Key = "fake-device-key";

    // --- the timer ---

    private string mode;
    private DateTimeOffset modeSince; // when the current mode began, so a capped break can run out
    private string? breakKind;        // which kind of break is open, so its cap can be looked up
    private int madeIds;              // request ids handed out, so a withdrawn one's id is never given again
    public bool WriteReason;  // when somebody has switched on breaks that need writing up
    /// <summary>
    /// The day on which lunch was worked through, so the lunch hour no longer counts as lunch that day.
    /// </summary>
    private string? lunchSkipped;

    /// <summary>
    /// Only the last session can be open.
    /// </summary>
    private (DateTimeOffset start, DateTimeOffset? stop, string? by)? Open =>
        Sessions.Count > 0 && Sessions[^1] is { stop: null } ? Sessions[^1] : null;

    private void Begin(DateTimeOffset at)
    {
        Sessions.Add((at, null, null));

        // The reminders that wait for the start of work fall due now.
        for (var i = 0; i < Reminders.Count; i++)
            if (Reminders[i] is { Starts: "start", DueAt: null } r)
                Reminders[i] = r with { DueAt = at.UtcDateTime.ToString("o") };
    }

    private void Close(DateTimeOffset at, string by)
    {
        if (Open is not { } open) return;
        // The stop is never earlier than the start, so a stop time from the past gives zero length
        // instead of a negative one.
        Sessions[^1] = (open.start, at < open.start ? open.start : at, by);
    }

    private void SetMode(string m, DateTimeOffset now, string? kind = null)
    {
        // Repeating the same mode keeps the original modeSince, so asking for the same break again
        // does not restart its cap; a break of another kind starts its own.
        if (m != mode || kind != breakKind) modeSince = now;
        mode = m;
        breakKind = kind;
    }

    private object View(DateTimeOffset now, bool resumed = false)
    {
        var session = Open;
        return new
        {
            mode,
            open = session is not null,
            session = session is null ? null : new { id = "s" + Sessions.Count, start = session.Value.start.UtcDateTime.ToString("o") },
            totalSeconds = TodaySeconds(now),
            serverTime = now.UtcDateTime.ToString("o"),
            resumed,
            breakKind = mode == "break" ? breakKind : null,
        };
    }

    private bool InLunch(DateTimeOffset t) =>
        lunchSkipped != Pk.Date(t) && t >= Pk.At(Pk.Date(t), LunchStart) && t < Pk.At(Pk.Date(t), LunchEnd);

    private object Start(DateTimeOffset now)
    {
        // Starting inside the lunch hour marks that day's lunch as worked through. After that,
        // heartbeats stop closing the session for lunch on that day.
        if (InLunch(now))
            lunchSkipped = Pk.Date(now);
        if (Open is null)
            Begin(now);
        SetMode("running", now);
        return View(now);
    }

    private object Stop(DateTimeOffset now, string by)
    {
        Close(now, by);
        SetMode("off", now);
        return View(now);
    }

    private object Break(DateTimeOffset now, string kind)
    {
        Close(now, "break");
        SetMode("break", now, kind);
        return View(now);
    }

    private object Heartbeat(DateTimeOffset now, int idleSeconds, JsonObject? input = null)
    {
        if (input is not null) Inputs.Add((JsonObject)input.DeepClone());
        var quietSince = now.AddSeconds(-idleSeconds);
        // With IdleMinutes at 5, the threshold is 300 seconds.
        var isIdle = idleSeconds >= IdleMinutes * 60;

        if (Open is not null)
        {
            // Lunch wins over idle, and a session that goes quiet too long is closed as idle.
            if (InLunch(now))
            {
                // The session is closed at the lunch start, not at now, so a heartbeat that
                // arrives late in lunch does not count lunch time as work.
                Close(Pk.At(Pk.Date(now), LunchStart), "lunch");
                SetMode("lunch", now);
            }
            else if (isIdle)
            {
                // The session is closed where the quiet began, so the idle stretch is not counted.
                Close(quietSince, "idle");
                SetMode("idle", now);
            }
            return View(now);
        }

        // A capped break that has run its full length is over.
        var expired = mode == "break" && BreakCap(breakKind!) is var cap && cap > 0 && now - modeSince >= TimeSpan.FromMinutes(cap);
        // The timer resumes on its own only after running, idle, a lunch that is over, or a capped
        // break that has expired. Even then it waits until the user is outside lunch and no longer
        // idle.
        var resume = (mode is "running" or "idle" || (mode == "lunch" && !InLunch(now)) || expired)
                     && InLunch(now) is false && isIdle is false;

        if (resume)
        {
            // The new session starts when input was last seen, not at the moment of the heartbeat.
            // For example, 30 idle seconds means it starts 30 seconds back.
            Begin(quietSince);
            SetMode("running", now);
            return View(now, resumed: true);
        }

        return View(now);
    }

    private object Sync(DateTimeOffset now, JsonArray events)
    {
        foreach (var e in events.Select(x => x!.AsObject()))
        {
            Synced.Add(e);
            var at = Pk.Parse((string)e["at"]!);
            var type = (string?)e["type"];
            if (type == "start")
            {
                if (Open is null) Begin(at);
                SetMode("running", now);
            }
            else
            {
                // The event type becomes both the closing reason and the new mode. The one
                // exception is stop, which is recorded as closed by you; stop and sleep both leave
                // the mode off.
                Close(at, type == "stop" ? "you" : type!);
                SetMode(type is "stop" or "sleep" ? "off" : type!, now, type == "break" ? (string?)e["kind"] : null);
            }
        }
        // The view is turned into a node, so accepted can be added to the reply.
        var view = JsonSerializer.SerializeToNode(View(now))!.AsObject();
        view["accepted"] = events.Count;
        return view;
    }

    private int TodaySeconds(DateTimeOffset now) =>
        (int)Sessions.Where(s => Pk.Date(s.start) == Pk.Date(now))
                     .Sum(s => ((s.stop ?? now) - s.start).TotalSeconds);

    /// <summary>
    /// Row ids are numbered within today's sessions, while View numbers the open session against
    /// every session held.
    /// </summary>
    private object[] Rows(DateTimeOffset now) =>
        Sessions.Where(s => Pk.Date(s.start) == Pk.Date(now))
                .Select((s, i) => new { id = "s" + i, start = s.start.UtcDateTime.ToString("o"), stop = s.stop?.UtcDateTime.ToString("o"), by = s.by })
                .ToArray();

    private object Days(DateTimeOffset now)
    {
        var month = Pk.Date(now).Substring(0, 7);
        var first = DateTime.ParseExact(month + "-01", "yyyy-MM-dd", null);
        // The list runs from the first of the month through today inclusive, since Day is 1-based.
        var list = Enumerable.Range(0, Pk.Of(now).Day).Select(i =>
        {
            var d = first.AddDays(i).ToString("yyyy-MM-dd");
            var s = Sessions.Where(x => Pk.Date(x.start) == d).ToList();
            return new
            {
                date = d,
                seconds = (int)s.Sum(x => ((x.stop ?? now) - x.start).TotalSeconds),
                start = s.Count > 0 ? (string?)Pk.Hm(s[0].start) : null,
                working = DayOfWeek.Sunday != first.AddDays(i).DayOfWeek,
                adj = 0d,
                extra = 0d,
                breakSeconds = 0,
                fridayMakeUp = false,
                verdict = s.Count > 0 ? (string?)"on-time" : null,
                note = s.Count > 0 ? (string?)$"In at {Pk.Hm(s[0].start)}: on time (late starts after 09:05: 09:00 plus 5 minutes grace)." : null,
                arrival = "09:05",
            };
        }).ToArray();
        return new
        {
            month,
            firstDate = list[0].date,
            lastDate = list[^1].date,
            days = list,
            allowance = 1.5, carried = 0.5, spent = 1.0, left = 0.0,
            friday = 0.0,
            shift = 440,
            // The morning scrum's window.
            scrum = new { start = "09:00", grace = 5, lateAfter = "09:05", normalUntil = "09:25", lastCall = "09:20" },
            weekendNights = 0,
            nightWeekends = 0,
            // Leave already booked, on the first day of the month.
            booked = new[]
            {
                new { id = "leave", label = "Leave", hours = 0.5, count = 1, days = new[] { list[0].date } },
            },
        };
    }

    // A request is kept as it was sent, with an id, and waits for approval.
    private HttpResponseMessage Add(List<JsonObject> list, JsonObject body)
    {
        // The request is copied by reparsing, so the stored request shares no nodes with the
        // incoming body.
        var r = JsonNode.Parse(body.ToJsonString())!.AsObject();
        r.Remove("action");
        r["id"] = "r" + ++madeIds;
        r["status"] = "pending";
        list.Add(r);
        return Ok(r);
    }

    // Every day but Sunday is a working day.
    private static bool Working(string date) => DateTime.ParseExact(date, "yyyy-MM-dd", null).DayOfWeek != DayOfWeek.Sunday;

    private static IEnumerable<(string day, double portion)> DayList(string type, string start, string? end, double hours)
    {
        // For a half day or a short leave, any end date is ignored.
        var last = OneDay(type) ? start : (end ?? start);
        var list = new List<(string, double)>();
        // Comparing the dates as ordinal strings works because yyyy-MM-dd sorts the same way as
        // the dates do. An end before the start gives an empty list.
        for (var d = DateTime.ParseExact(start, "yyyy-MM-dd", null); string.CompareOrdinal(d.ToString("yyyy-MM-dd"), last) <= 0; d = d.AddDays(1))
            if (Working(d.ToString("yyyy-MM-dd")))
                list.Add((d.ToString("yyyy-MM-dd"), type == "Short Leave" ? hours / 8 : type == "Half Day Leave" ? 0.5 : 1));
        return list;
    }

    private static bool OneDay(string type) => type == "Half Day Leave" || type == "Short Leave";
    private static IEnumerable<(string day, double portion)> DayList(JsonObject r) =>
        DayList((string)r["type"]!, (string)r["startDate"]!, (string?)r["endDate"], (double?)r["hours"] ?? 0);

    private object Quote(DateTimeOffset now, JsonObject b, string? except = null)
    {
        // The word "day" is plural for every total except exactly 1, so 0.5 gives "0.5 days".
        string D(double t) => $"{Math.Round(t, 2)} day{(t == 1 ? "" : "s")}";
        var type = (string?)b["type"] ?? "Sick / Casual Leave";
        var start = (string?)b["startDate"] ?? Pk.Date(now);
        var list = DayList(type, start, (string?)b["endDate"], (double?)b["hours"] ?? 0);

        // The ones already asked for, not counting the one being asked for again.
        var others = LeaveRequests.Where(r => (string?)r["id"] != except && (string?)r["status"] is "pending" or "approved" or "counted").ToList();
        var left = new Dictionary<string, double>();
        // Each month's remaining allowance is worked out once, as the allowance minus every other
        // request's portions that fall in that month, and then cached so the loop below can spend it day
        // by day. For example, with an allowance of 1.5 and another full day already asked for in
        // the same month, 0.5 is left. Asking for two more days then gives 0.5 paid and 1.5
        // unpaid.
        double Left(string month) => left.TryGetValue(month, out var v) ? v : left[month] = Allowance - others.SelectMany(DayList).Where(d => d.day[..7] == month).Sum(d => d.portion);

        double covered = 0, unpaid = 0;
        string? unpaidFrom = null;
        foreach (var (day, portion) in list)
        {
            var month = day[..7];
            // A month that is already overspent has a negative balance, which is clamped to 0 so
            // nothing is covered. A day is never covered for more than its own portion.
            var c = Math.Clamp(Left(month), 0, portion);
            left[month] -= c;
            covered += c;
            // This tolerance keeps floating-point leftovers from turning into a sliver of unpaid
            // leave, for example after the hours / 8 sums of short leaves.
            if (portion - c > 0.0001)
            {
                unpaid += portion - c;
                unpaidFrom ??= day;
            }
        }

        // The notice is measured from 09:00, Pakistan time, on the first unpaid day, and not from
        // the first day asked for.
        var warn = unpaid > 0 && Pk.At(unpaidFrom!, "09:00") - now < TimeSpan.FromHours(24)
            ? $"{D(unpaid)} of this would be unpaid. Unpaid leave should be asked for at least 24 hours before it starts, so it may not be approved. You can still send it."
            : null;

        // The first of these days that is already asked for.
        var taken = others.SelectMany(DayList).Select(d => d.day).ToHashSet();
        // When no day clashes, the default tuple has a null day, so already stays null.
        var alreadyAsked = list.FirstOrDefault(d => taken.Contains(d.day)).day;
        return new
        {
            days = Math.Round(covered + unpaid, 3),
            paidDays = Math.Round(covered, 3),
            unpaidDays = Math.Round(unpaid, 3),
            unpaidFrom,
            clash = (string?)null,
            warn,
            already = alreadyAsked != null ? "You already asked for leave on " + Pk.DayName(alreadyAsked) + "." : null,
            limit = 24,
            left = Math.Max(0, Left(Pk.Date(now).Substring(0, 7))),
            types = new[] { "Sick / Casual Leave", "Half Day Leave", "Short Leave" },
        };
    }

    private HttpResponseMessage AddLeave(DateTimeOffset now, JsonObject body)
    {
        // A fresh quote. A half day or a short leave ends on the day it starts.
        var quote = JsonSerializer.SerializeToNode(Quote(now, body))!.AsObject();
        // A total of 0 days comes from a range that holds only Sundays or ends before it starts.
        if ((double)quote["days"]! == 0) return Error(400, "Those days are all off already.");
        if (quote["clash"] is { } clash) return Error(400, (string)clash!);

        var r = JsonNode.Parse(body.ToJsonString())!.AsObject();
        r.Remove("action");
        r["id"] = "l" + ++madeIds;
        r["status"] = "pending";
        // The stored end date is made explicit, so a half day, a short leave or a request sent
        // without an end always has an end equal to its start.
        r["endDate"] = OneDay((string)r["type"]!) ? r["startDate"]!.DeepClone() : (r["endDate"] ?? r["startDate"])!.DeepClone();
        foreach (var k in new[] { "days", "paidDays", "unpaidDays" }) r[k] = quote[k]!.DeepClone();
        LeaveRequests.Add(r);
        return Ok(r);
    }

    private HttpResponseMessage Cancel(string? kind, string? id)
    {
        var list = kind == "leave" ? LeaveRequests : kind == "time" ? TimeRequests : null;
        if (list is null || id is null) return Error(400, "Say which request.");
        var r = list.FirstOrDefault(x => (string?)x["id"] == id);
        if (r is null) return Error(404, "That request is not yours.");
        // Approved or counted requests stay in place; only a pending one can be withdrawn.
        if ((string)r["status"]! != "pending") return Error(409, "Only a request that is still waiting can be withdrawn.");
        list.Remove(r);
        return Ok(new { id, ok = true });
    }

    private static int Min(string hhmm) => Pk.Minutes(hhmm);
    /// <summary>
    /// Hm turns minutes into a clock time, so 570 becomes "09:30".
    /// </summary>
    private static string Hm(int m) => $"{m / 60:00}:{m % 60:00}";

    private object Gaps(DateTimeOffset now, string date)
    {
        object None(string why) => new { date, gaps = Array.Empty<object>(), minutes = 0, reason = why };
        if (string.CompareOrdinal(date, Pk.Date(now)) > 0) return None("That day has not happened yet.");
        if (!Working(date)) return None("That was not a working day.");

        // Up to the end of the working day, or up to now if the day is today.
        var end = date == Pk.Date(now) ? Math.Min(18 * 60, Pk.Of(now).Hour * 60 + Pk.Of(now).Minute) : 18 * 60;

        var sessions = Sessions.Where(x => Pk.Date(x.start) == date).ToList();
        var recorded = sessions
            .Select(x => (a: Min(Pk.Hm(x.start)), b: (int)Math.Ceiling(((x.stop ?? now) - Pk.At(date, "00:00")).TotalMinutes)))
            .Concat(sessions.Zip(sessions.Skip(1)).Where(p => p.First.by == "break")
                            .Select(p => (a: Min(Pk.Hm(p.First.stop!.Value)), b: (int)Math.Ceiling((p.Second.start - Pk.At(date, "00:00")).TotalMinutes))))
            .Append((a: Min(LunchStart), b: Min(LunchEnd)))
            .Concat(TimeRequests.Where(r => (string)r["date"]! == date && ((string)r["status"] is "pending" or "approved" or "counted"))
                                .Select(r => (a: Min((string)r["start"]!), b: Min((string)r["end"]!))))
            .OrderBy(r => r.a);

        var gaps = new List<(int start, int end)>();
        var until = 9 * 60;
        foreach (var (a, b) in recorded)
        {
            // This is a sweep that starts at 09:00. until only ever grows, so overlapping ranges
            // merge. For example, sessions 09:00–10:00 and 09:30–10:30 followed by lunch at 13:30
            // leave the gap 10:30–13:30.
            if (a > until && until < end) gaps.Add((until, Math.Min(a, end)));
            until = Math.Max(until, b);
        }
        if (until < end) gaps.Add((until, end));

        var list = gaps.Where(x => x.end > x.start).Select(x => new { start = Hm(x.start), end = Hm(x.end), minutes = x.end - x.start }).ToList();
        return new { date, gaps = list, minutes = list.Sum(x => x.minutes), reason = (string?)null };
    }

    private HttpResponseMessage AddTime(DateTimeOffset now, JsonObject body)
    {
        // A fresh look at the day, and the time is cut down to a gap, so a range over the time on the timer,
        // over lunch or over a break is counted only for the part that is genuinely missing.
        var day = JsonSerializer.SerializeToNode(Gaps(now, (string?)body["date"] ?? ""))!.AsObject();
        if (day["reason"] is { } off) return Error(400, (string)off!);
        var gaps = day["gaps"]!.AsArray().Select(x => (start: (string)x!["start"]!, end: (string)x["end"]!)).ToList();

        var from = Min((string)body["start"]!);
        var to = Min((string)body["end"]!);
        if (to <= from) return Error(400, "The end time must be after the start time.");

        // The longest stretch of the asked time that IS missing.
        var kept = gaps.Select(x => (a: Math.Max(from, Min(x.start)), b: Math.Min(to, Min(x.end))))
                       .Where(x => x.b > x.a).OrderByDescending(x => x.b - x.a).FirstOrDefault();

        // When nothing overlaps, FirstOrDefault gives (0, 0), which fails this test.
        if (kept.b <= kept.a)
            return Error(400, gaps.Count == 0
                ? "Nothing is missing on that day: it is all on the timer, on a break, at lunch, on leave or already asked for."
                : "Pick a time inside one gap the timer missed: " + string.Join(", ", gaps.Select(x => x.start + "–" + x.end)) + ".");

        (from, to) = kept;
        // The request body is rewritten before it is stored, so the saved request holds the
        // trimmed times.
        body["start"] = Hm(from);
        body["end"] = Hm(to);
        var r = Add(TimeRequests, body);

        // Content creation is counted on the spot.
        if ((string?)body["kind"] == "r:content-creation")
        {
            // Add has just appended this request, so [^1] is this request.
            TimeRequests[^1]["status"] = "counted";
            return Ok(TimeRequests[^1]);
        }
        return r;
    }

    private static HttpResponseMessage Ok(object o)
    {
        var response = new HttpResponseMessage(HttpStatusCode.OK);
        // Web defaults write camelCase names. A JsonNode is written out exactly as it is.
        response.Content = new StringContent(o is JsonNode n ? n.ToJsonString() : JsonSerializer.Serialize(o, new JsonSerializerOptions(JsonSerializerDefaults.Web)), Encoding.UTF8, "application/json");
        return response;
    }

    private static HttpResponseMessage Error(int status, string message) =>
        new((HttpStatusCode)status) { Content = new StringContent(JsonSerializer.Serialize(new { message }), Encoding.UTF8, "application/json") };
}
