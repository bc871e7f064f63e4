/*
 * Paints the day view of the time tracker: greeting, status pill, large clock, day dial, four
 * stats, an "up next" card, a Monday-to-Saturday bar chart, a leave ring and a due-reminder card.
 * The constructor builds the stat cells and week bars once and keeps them in arrays. Refresh reads
 * the tracker's mode, today's seconds and config, repaints the header and clock, then runs
 * DrawDial, FillStats, FillNext, FillWeek and FillReminder in that order. Month day totals are
 * cached in fields and reloaded at most every five minutes, and FillWeek reads them. The button
 * handlers pass work to App.Shell or the tracker.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using AllaVio.Core;

namespace AllaVio;

public partial class TodayPage : UserControl, IPage
{
    /// <summary>
    /// Dates are formatted and parsed with the invariant culture, so the output does not change
    /// with the user's locale.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Built once and shared by every break reason whose Pay is "auto" in the break menu.
    /// </summary>
    static readonly Geometry VideoIcon = Ui.Geo("M3 7a2 2 0 0 1 2-2h9a2 2 0 0 1 2 2v10a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2zM16 10l5-3v10l-5-3");

    /// <summary>
    /// month holds the current month's day totals. lastMonth holds the month that contains this
    /// week's Monday when that differs from month, and is null otherwise. FillWeek checks month
    /// first and then lastMonth.
    /// </summary>
    DaysReply? month, lastMonth;
    /// <summary>
    /// Id of the reminder whose title, message and text box were last filled. FillReminder compares
    /// against it so it does not wipe text the user has typed.
    /// </summary>
    string? shownReminder;
    /// <summary>
    /// Indexes follow the labels built in the constructor: 0 started, 1 breaks, 2 away, 3 percent
    /// of today.
    /// </summary>
    readonly TextBlock[] statValues = new TextBlock[4];
    /// <summary>
    /// Index i is Monday plus i days, so index 5 is Saturday.
    /// </summary>
    readonly (Border rect, TextBlock label)[] bars = new (Border, TextBlock)[6];
    /// <summary>
    /// Time of the last LoadMonth attempt. It is set before the request, so a failed load also
    /// waits five minutes before the next try.
    /// </summary>
    DateTimeOffset monthAt = DateTimeOffset.MinValue;

    public TodayPage()
    {
        InitializeComponent();

        string[] labels = ["Started", "Breaks", "Away", "Of today"];
        for (int i = 0; i < 4; i++)
        {
            var v = new TextBlock { FontSize = 20, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("Ink", HeroBox), HorizontalAlignment = HorizontalAlignment.Center };
            var l = new TextBlock { FontSize = 12, Foreground = Ui.Brush("Muted", HeroBox), HorizontalAlignment = HorizontalAlignment.Center, Text = labels[i], Margin = new Thickness(0, 4, 0, 0) };
            Stats.Children.Add(new StackPanel { Margin = new Thickness(17, 0, 17, 0), Children = { v, l } });
            statValues[i] = v;
        }

        string[] initial = ["M", "T", "W", "T", "F", "S"];
        for (int i = 0; i < 6; i++)
        {
            // The fill starts at zero height and is sized by FillWeek as a share of the 76-pixel
            // track. Bottom alignment makes it grow upward.
            var rect = new Border { CornerRadius = new CornerRadius(7), VerticalAlignment = VerticalAlignment.Bottom, Height = 0 };
            var track = new Border { CornerRadius = new CornerRadius(7), Background = Ui.Brush("Fill"), Height = 76, Child = rect };
            var label = new TextBlock { Text = initial[i], FontSize = 11, Foreground = Ui.Brush("Muted"), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 7, 0, 0) };
            // The 4.5 margin is applied only to inner sides, so the first and last bars sit flush
            // with the panel edges and each gap between bars is 9.
            WeekBars.Children.Add(new StackPanel { Margin = new Thickness(i == 0 ? 0 : 4.5, 0, i == 5 ? 0 : 4.5, 0), VerticalAlignment = VerticalAlignment.Bottom, Children = { track, label } });
            bars[i] = (rect, label);
        }

        // force: true skips the five-minute check, so the month is fetched again every time Loaded
        // fires.
        Loaded += async (_, _) => await LoadMonth(force: true);
        // The hint shows only while the reminder box is empty, acting as placeholder text.
        RemText.TextChanged += (_, _) => RemHint.Visibility = Ui.Show(RemText.Text.Length == 0);
    }

    Tracker T => App.Tracker;
    Brush H(string key) => Ui.Brush(key, HeroBox);

    // ----- full repaint -----

    public async void Refresh()
    {
        DateTimeOffset now = App.Now();
        var config = T.Config;
        DateTimeOffset pkNow = Pk.Of(now);
        string mode = T.Mode;
        int total = T.TodaySeconds(now);
        // Needed time in seconds. With no config it defaults to 440 minutes, which is 26,400
        // seconds.
        int needed = (config?.NeededMinutes ?? 440) * 60;
        // Only the first word of the name is used. If neither name is set, the greeting ends with
        // an empty name.
        string first = (config?.Name ?? App.PersonName ?? "").Split(' ')[0];
        bool onBreak = mode == "break" || mode == "lunch";
        // Fresh means the day has not begun yet. It is distinct from "off" after some time was
        // already logged, which is shown as Stopped.
        bool fresh = mode == "off" && total == 0;
        string title = BreakNames.BreakTitle(config, T.BreakKind);

        DateText.Text = pkNow.ToString("dddd, d MMMM", Inv);
        // The boundaries are checked in order: hour 11 gives morning, 16 gives afternoon, and 17
        // or later gives evening.
        string part = pkNow.Hour < 12 ? "morning" : pkNow.Hour < 17 ? "afternoon" : "evening";
        Hello.Text = mode == "lunch" ? $"Enjoy your lunch, {first}"
            : mode == "break" ? $"{title}, {first}"
            : $"Good {part}, {first}";

        App.Shell.BreakLook(onBreak);
        Glow0.Color = onBreak ? Color.FromArgb(64, 0xFF, 0xAA, 0x46) : Color.FromArgb(92, 0x7B, 0x5C, 0xFF);
        Glow1.Color = onBreak ? Color.FromArgb(18, 0xFF, 0xAA, 0x46) : Color.FromArgb(24, 0x6C, 0x4C, 0xF0);
        Glow.Opacity = fresh ? 0.6 : 1;

        (string text, string tone) = !T.Online ? ("Offline · saving here", "Amber") : mode switch
        {
            "running" => ("Working", "Green"),
            "break" => ("On a break", "Amber"),
            "lunch" => ("Lunch", "Amber"),
            "idle" => ("Paused, you're away", "Amber"),
            _ => fresh ? ("Not started", "Muted") : ("Stopped", "Muted"),
        };
        // Tone picks a family of brush keys. "Muted" maps to fixed neutral keys, while any other
        // tone gets a suffix appended, so "Green" becomes "GreenText", "GreenSoft" and
        // "GreenLine". Being offline overrides every mode.
        PillText.Text = text;
        PillText.Foreground = H(tone == "Muted" ? "Soft" : tone + "Text");
        PillDot.Fill = H(tone == "Muted" ? "Faint" : tone);
        Pill.Background = H(tone == "Muted" ? "Fill" : tone + "Soft");
        Pill.BorderBrush = H(tone == "Muted" ? "CardLine" : tone + "Line");

        // These defaults are reset on every Refresh because the branches below may change them:
        // the break branch sets its own clock colour, and a met target turns Sub green.
        ClockMain.Foreground = H(fresh ? "Faint" : "Ink");
        ClockSec.Foreground = H(fresh ? "Ghost" : "Faint");
        Kicker.Foreground = H(onBreak ? "Amber" : "Muted");
        Sub.Foreground = H("Soft");

        if (onBreak)
        {
            // A null left means no countdown applies, so the clock shows the seconds elapsed since
            // ModeSince instead.
            var left = T.BreakSecondsLeft(now);
            int elapsed = (int)(now - T.ModeSince).TotalSeconds;
            Kicker.Text = mode == "lunch" ? "LUNCH" : title.ToUpperInvariant();
            ClockMain.Text = Pk.Countdown(left ?? elapsed);
            ClockMain.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0xE7, 0xC2));
            ClockSec.Text = "";
            string? kind = T.BreakKind;
            // Allowed minutes fall back to 0 when there is no break kind or no config.
            int allowed = kind is not null ? config?.BreakMinutes(kind) ?? 0 : 0;
            Sub.Text = mode == "lunch" ? $"The timer starts again at {config?.Timings.LunchEnd}"
                : left is null ? $"Since {Pk.Hm(T.ModeSince)} · press I'm back when you are"
                : $"of {allowed} min · timer starts again at {Pk.Hm(T.ModeSince.AddMinutes(allowed))}";
        }
        else
        {
            (ClockMain.Text, ClockSec.Text) = Pk.Clock(total);
            Kicker.Text = mode == "idle" ? "PAUSED, YOU'RE AWAY"
                : fresh ? "NOT STARTED"
                : mode == "off" ? "STOPPED" : "ON THE CLOCK";
            // The first match wins. A fresh day before office start names the start time, a fresh
            // day after it prompts for Start, idle with RealWorkOn shows the config's PausedWhy,
            // and every other case shows the progress caption.
            Sub.Text = fresh && config != null && pkNow.TimeOfDay < TimeSpan.FromMinutes(Pk.Minutes(config.Timings.OfficeStart))
                ? $"Office starts at {config.Timings.OfficeStart}"
                : fresh ? "Press Start when you begin"
                : mode == "idle" && config?.RealWorkOn == true ? config.PausedWhy
                : Pk.Progress(total, needed).Caption;
            // The caption turns green once the target is met, for example 26,400 of 26,400
            // seconds, but not on a fresh day.
            if (total >= needed && !fresh)
                Sub.Foreground = H("GreenText");
        }

        // Buttons: Start only when off, break/stop only while running or paused.
        StartButton.Visibility = Ui.Show(mode == "off");
        StartText.Text = fresh ? "Start my day" : "Start again";
        // Stop and Break share one visibility value.
        StopButton.Visibility = BreakButton.Visibility = Ui.Show(mode == "running" || mode == "idle");
        BackButton.Visibility = Ui.Show(onBreak);
        BackText.Text = mode == "lunch" ? "Back to work early" : "I'm back";

        DrawDial(now, mode, fresh);
        FillStats(now, total, needed);
        FillNext(now, total, needed);
        FillWeek(now, total);
        FillReminder(now);

        OfflineBanner.Visibility = Ui.Show(!T.Online);
        OfflineText.Text = $"No internet since {(T.LastBeat is { } lb ? Pk.Hm(lb) : "a moment ago")}. Your time is kept on this laptop and sends itself when you're back online.";

        // LoadMonth is awaited only after FillWeek has already painted, so newly fetched month
        // data appears on the next Refresh.
        if (now - monthAt > TimeSpan.FromMinutes(5))
            await LoadMonth();
    }

    // ----- dial geometry -----

    static int MinuteOf(DateTimeOffset t) { var x = Pk.Of(t); return x.Hour * 60 + x.Minute; }

    /// <summary>
    /// Every arc and the knob are placed in minutes since midnight, taken through MinuteOf.
    /// </summary>
    void DrawDial(DateTimeOffset now, string mode, bool notStarted)
    {
        var config = T.Config;
        int nowMin = MinuteOf(now);
        if (config != null)
        {
            DayDial.DayStart = Pk.Minutes(config.Timings.OfficeStart);
            DayDial.DayEnd = Pk.Minutes(config.OfficeEnd);
            DayDial.StartLabel = config.Timings.OfficeStart.TrimStart('0');
            DayDial.EndLabel = config.OfficeEnd;
            // The lunch band is drawn only when lunch starts automatically; otherwise it is null.
            DayDial.Lunch = config.Timings.LunchAuto ? (Pk.Minutes(config.Timings.LunchStart), Pk.Minutes(config.Timings.LunchEnd)) : null;
        }
        DayDial.LunchFaint = notStarted;

        var dim = H("Accent");
        var arcs = new List<Arc>();
        bool anyOpen = false;
        // Sessions are used only when the tracker's day record has today's date, so a record left
        // over from another day draws nothing.
        var sessions = T.Today?.Date == Pk.Date(now) ? T.Today.Sessions : [];
        foreach (var s in sessions)
        {
            // A closed session ends at its End. An open session ends now while running; otherwise
            // it ends at its last beat, or at its start if it never had a beat.
            int b = s.End is not null ? MinuteOf(Pk.Parse(s.End))
                : mode == "running" ? nowMin : MinuteOf(Pk.Parse(s.LastBeat ?? s.Start));
            // Records whether an open session already covers the time currently running.
            anyOpen |= s.End is null;
            arcs.Add(new Arc(MinuteOf(Pk.Parse(s.Start)), b, dim, arcs.Count == 0));
        }
        // When the mode is running but no open session is recorded, an arc from SessionStart to
        // now still shows the current work.
        if (mode == "running" && !anyOpen && T.SessionStart is { } st)
            arcs.Add(new Arc(MinuteOf(st), nowMin, dim, arcs.Count == 0));

        // Break and lunch time is drawn as an amber arc from ModeSince to now.
        if (mode is "break" or "lunch")
            arcs.Add(new Arc(MinuteOf(T.ModeSince), nowMin, H("Amber"), false));

        DayDial.Arcs = arcs;
        // No knob is drawn before the day starts.
        DayDial.Knob = notStarted ? null : nowMin;
        DayDial.KnobRing = H(mode is "break" or "lunch" ? "Amber" : mode == "off" ? "Faint" : "Ink");
        // The dial's Dim flag follows whether the break menu is open at the moment of drawing.
        DayDial.Dim = BreakMenu.IsOpen;
        DayDial.Redraw();
    }

    // ----- stats & next-up -----

    void FillStats(DateTimeOffset now, int total, int needed)
    {
        var sessions = T.Today?.Date == Pk.Date(now) ? T.Today.Sessions : [];
        int breaks = 0, away = 0;
        // Each gap between consecutive sessions is sorted by the earlier session's StoppedBy. For
        // example, a session ending 13:00 stopped by "lunch" followed by one starting 13:45 adds
        // 2,700 seconds to breaks. Gaps with any other reason count toward neither total.
        for (int i = 0; i + 1 < sessions.Length; i++)
        {
            // An open session has no End, so no gap can be measured from it.
            if (sessions[i].End is null) continue;
            int gap = (int)(Pk.Parse(sessions[i + 1].Start) - Pk.Parse(sessions[i].End!)).TotalSeconds;
            string? why = sessions[i].StoppedBy;
            if (why == "break" || why == "lunch") breaks += gap;
            else if (why is "idle" or "sleep" or "no heartbeat") away += gap;
        }
        // The current mode's span so far is added on top of the gaps between finished sessions.
        int live = (int)(now - T.ModeSince).TotalSeconds;
        if (T.Mode is "break" or "lunch") breaks += live;
        if (T.Mode == "idle") away += live;

        // Shows the first session's start. With no sessions it falls back to SessionStart, or a
        // dash if that is also unset.
        statValues[0].Text = sessions.Length == 0
            ? (T.SessionStart is { } ss ? Pk.Hm(ss) : "—")
            : Pk.Hm(Pk.Parse(sessions[0].Start));
        statValues[1].Text = Pk.Span(breaks);
        statValues[2].Text = Pk.Span(away);
        statValues[3].Text = $"{Pk.Progress(total, needed).Percent}%";
    }

    void FillNext(DateTimeOffset now, int total, int needed)
    {
        var config = T.Config;
        // Without config, a placeholder is shown and the kicker keeps its previous text.
        if (config is null)
        {
            NextTitle.Text = "Getting today's timings…";
            NextSub.Text = "";
            return;
        }

        DateTimeOffset nextStart = Pk.At(Pk.Date(now), config.Timings.OfficeStart);
        NextKicker.Text = "UP NEXT";
        // Branches are checked in order: away, before office start, target met, lunch ahead,
        // non-working day, and time remaining.
        if (T.Mode is "break" or "lunch")
        {
            NextKicker.Text = "WHILE YOU'RE AWAY";
            // Pay is looked up only for breaks, so lunch always gets the "Nothing is counted"
            // title.
            string? pay = T.Mode == "break" ? config.Rule(T.BreakKind)?.Pay : null;
            NextTitle.Text = pay switch
            {
                "auto" => "Counted as work",
                "approve" => "Sent for approval",
                _ => "Nothing is counted",
            };
            NextSub.Text = T.Mode == "lunch"
                ? $"Lunch runs {config.Timings.LunchStart} to {config.Timings.LunchEnd} for everyone and starts by itself."
                : pay == "auto" ? "The time away counts as work when you press I'm back."
                : pay == "approve" ? "When you press I'm back, the time away goes to your admin to approve."
                : "Press I'm back to start the timer sooner.";
        }
        else if (T.Mode == "off" && total == 0 && now < nextStart)
        {
            NextTitle.Text = $"Office starts in {Pk.Span((int)(nextStart - now).TotalSeconds)}";
            // This text only names office start plus five minutes; nothing is scheduled here.
            NextSub.Text = $"You'll get a reminder at {Pk.Hm(nextStart.AddMinutes(5))} if the timer isn't on";
        }
        else if (total >= needed)
        {
            // For example, a total of 27,000 seconds against 26,400 needed shows the 600-second
            // surplus.
            NextTitle.Text = total > needed ? $"Day done · +{Pk.Span(total - needed)} extra" : "Your day is done";
            NextSub.Text = $"{Pk.Span(needed)} reached. Stop the timer when you finish.";
        }
        else if (T.LunchIn(now) is { } wait)
        {
            NextTitle.Text = $"Lunch in {Pk.Span(wait)}";
            NextSub.Text = $"{config.Timings.LunchStart} to {config.Timings.LunchEnd} · starts by itself";
        }
        else if (config.WorkingDay == false)
        {
            NextTitle.Text = "Not a working day";
            NextSub.Text = "Time you put on the timer today still counts.";
        }
        else
        {
            NextTitle.Text = $"{Pk.Span(needed - total)} to your {Pk.Span(needed)}";
            NextSub.Text = $"Office ends at {config.OfficeEnd}";
        }
    }

    void FillReminder(DateTimeOffset now)
    {
        var due = T.DueReminder(now);
        ReminderCard.Visibility = Ui.Show(due is not null);
        // The dial shrinks to 0.78 scale while a reminder card is showing.
        DialScale.ScaleX = DialScale.ScaleY = due is not null ? 0.78 : 1;
        if (due is null) { shownReminder = null; return; }

        int nags = T.Nagged(due.Id, now);
        // This line is rewritten on every Refresh so the nag count stays current. The fields below
        // are filled only once per reminder id.
        RemWhen.Text = $"Due since {Pk.Of(Pk.Parse(due.DueAt)).ToString("H:mm", Inv)}{(nags > 0 ? $" · reminder {nags}" : "")} · asks every {due.EveryMinutes} min";
        if (shownReminder == due.Id) return;      // don't rewrite the box the user is typing in
        shownReminder = due.Id;
        RemTitle.Text = due.Title;
        RemMessage.Text = due.Message;
        RemText.Text = "";
        RemError.Visibility = Visibility.Collapsed;
        // Reminders of the "done" kind have no text box; the "discord" kind also shows a note.
        RemBox.Visibility = Ui.Show(due.Finish != "done");
        RemNote.Visibility = Ui.Show(due.Finish == "discord");
        RemSend.Content = due.Finish switch { "done" => "Done", "discord" => "Send to Discord", _ => "Send" };
    }

    async void OnReminderSend(object sender, RoutedEventArgs e)
    {
        // The due reminder is looked up again at click time, not taken from what is displayed. If
        // none is due, nothing happens.
        var due = T.DueReminder(App.Now());
        if (due is null) return;
        // Input is disabled during the call to block a second send, and re-enabled after either
        // success or an ApiException.
        RemSend.IsEnabled = RemText.IsEnabled = false;
        try
        {
            // A "done" reminder sends null instead of the typed text.
            await T.FinishReminder(due.Id, due.Finish == "done" ? null : RemText.Text.Trim());
            // Clearing the id makes the next Refresh refill the card, even if the same id is due
            // again.
            shownReminder = null;
        }
        catch (ApiException x)
        {
            RemError.Text = x.Message;
            RemError.Visibility = Visibility.Visible;
        }
        RemSend.IsEnabled = RemText.IsEnabled = true;
        Refresh();
    }

    // ----- week / leave -----

    async Task LoadMonth(bool force = false)
    {
        DateTimeOffset now = App.Now();
        // Unless forced, the load is skipped when the last attempt was under five minutes ago.
        if (!force && now - monthAt < TimeSpan.FromMinutes(5)) return;
        monthAt = now;
        try
        {
            month = await App.Api.Days();
            string mon = Monday(now);
            // When this week's Monday falls in an earlier month than month.Month (for example,
            // today is the 2nd and Monday was the 28th), that month is fetched too, so the whole
            // week can be filled.
            lastMonth = mon[..7] != month.Month ? await App.Api.Days(mon[..7]) : null;
        }
        catch (ApiException) { }
    }

    static string Monday(DateTimeOffset now)
    {
        var d = Pk.Of(now).Date;
        // (DayOfWeek + 6) % 7 gives the number of days since Monday: Sunday (0) gives 6, Monday
        // gives 0, Wednesday gives 2.
        return d.AddDays(-(((int)d.DayOfWeek + 6) % 7)).ToString("yyyy-MM-dd", Inv);
    }

    void FillWeek(DateTimeOffset now, int liveToday)
    {
        string today = Pk.Date(now);
        var monday = DateTime.ParseExact(Monday(now), "yyyy-MM-dd", Inv);
        // Math.Max(1, ...) prevents division by zero when the needed minutes are zero.
        int needed = Math.Max(1, (month?.NeededMinutesPerDay ?? T.Config?.NeededMinutes ?? 440) * 60);

        int week = 0;
        for (int i = 0; i < 6; i++)
        {
            string date = monday.AddDays(i).ToString("yyyy-MM-dd", Inv);
            // Today uses the live seconds passed in. Other days come from month, then lastMonth,
            // then 0.
            int seconds = date == today ? liveToday
                : month?.Days.FirstOrDefault(d => d.Date == date)?.Seconds
                  ?? lastMonth?.Days.FirstOrDefault(d => d.Date == date)?.Seconds ?? 0;
            week += seconds;
            // For example, 13,200 of 26,400 seconds gives a 38-pixel bar. Any day at or over the
            // target is capped at 76.
            bars[i].rect.Height = 76 * Math.Min(1.0, (double)seconds / needed);
            bars[i].rect.Background = date == today ? Ui.Brush("Accent") : new SolidColorBrush(Color.FromRgb(0xB9, 0xA9, 0xF7));
            bars[i].label.Foreground = Ui.Brush(date == today ? "Ink" : "Muted");
        }
        WeekTotal.Text = Pk.Span(week);

        // With no month data, the leave card is reset and the method returns; the week bars have
        // already been drawn.
        if (month is null) { LeaveTitle.Text = "Leave this month"; LeaveSub.Text = ""; LeaveRing.Data = null; return; }
        LeaveTitle.Text = $"{Days(month.LeaveLeft)} of leave left";
        LeaveSub.Text = month.LeaveOver > 0 ? $"{Days(month.LeaveOver)} over this month" : $"of {Days(month.LeaveAllowance, bare: true)} this month";
        // The fraction is leave left over allowance, falling back to 0 when the allowance is not
        // positive.
        LeaveRing.Data = Ui.Ring(27, 27, 22, month.LeaveAllowance > 0 ? month.LeaveLeft / month.LeaveAllowance : 0);
    }

    /// <summary>
    /// "0.##" keeps up to two decimals, so 1.5 becomes "1.5 days" and 1 becomes "1 day". bare drops
    /// the unit.
    /// </summary>
    public static string Days(double d, bool bare = false) => bare
        ? d.ToString("0.##", Inv)
        : $"{d.ToString("0.##", Inv)} {(d == 1 ? "day" : "days")}";

    // ----- actions -----

    async void OnStart(object sender, RoutedEventArgs e)
    {
        // Starting is blocked until SetupPage.AllOn holds; the user is sent to the setup page
        // instead.
        if (!SetupPage.AllOn) { App.Shell.Go("setup"); return; }
        await App.Shell.Run(() => T.Start());
    }

    void OnStop(object sender, RoutedEventArgs e) => App.Shell.ShowStop();

    void OnBreakMenu(object sender, RoutedEventArgs e)
    {
        var config = T.Config;
        // Three fixed break kinds come first, then the config's reasons. Prayer breaks default to
        // 20 minutes without config, and Short shows "up to" only for a positive limit.
        BreakList.ItemsSource = (BreakItem[])[
            new("asr", "Asr prayer", $"{config?.BreakMinutes("asr") ?? 20} min",
                Ui.Geo("M12 3v2M12 19v2M3 12h2M19 12h2M5.6 5.6l1.4 1.4M17 17l1.4 1.4M5.6 18.4L7 17M17 7l1.4-1.4M8 12a4 4 0 0 1 8 0")),
            new("isha", "Isha prayer", $"{config?.BreakMinutes("isha") ?? 20} min",
                Ui.Geo("M20 14.5A8 8 0 1 1 9.5 4a6.5 6.5 0 0 0 10.5 10.5z")),
            new("short", "Short break", config?.BreakMinutes("short") is { } m and > 0 ? $"up to {m} min" : "until you're back",
                Ui.Geo("M5 10h12v4a5 5 0 0 1-5 5h-2a5 5 0 0 1-5-5zM17 11h1.5a2.5 2.5 0 0 1 0 5H17M9 3v3M13 3v3")),
            .. (config?.Reasons ?? []).Select(r => new BreakItem(r.Kind, r.Name ?? "Away", ReasonLength(r),
                    r.Pay == "auto" ? VideoIcon : r.Pay == "approve" ? Ui.Geo("M9 11l3 3 8-8M20 12v6a2 2 0 0 1-2 2H6a2 2 0 0 1-2-2V6a2 2 0 0 1 2-2h9")
                    : Ui.Geo("M12 3a9 9 0 1 0 0 18 9 9 0 0 0 0-18zM12 7v5l3 2"))),
        ];
        // The "paid reasons do" wording appears only when at least one reason is paid
        // automatically.
        string rules = config is { Reasons: var reasons } && reasons.Any(r => r.Pay == "auto") ? "Breaks don't count as work, paid reasons do." : "Breaks don't count as work.";
        BreakFoot.Text = config?.Timings is { LunchAuto: true } ? $"Lunch starts by itself at {config.Timings.LunchStart}. {rules}" : rules;
        BreakMenu.IsOpen = true;
    }

    /// <summary>
    /// Builds the menu's subtitle from the reason's Pay and Minutes, or from Write for approval
    /// reasons.
    /// </summary>
    public static string ReasonLength(BreakRule r) => r.Pay switch
    {
        "auto" => r.Minutes > 0 ? $"paid · up to {r.Minutes} min" : "paid · until you're back",
        "approve" => r.Write == true ? "write why · for approval" : "sent for approval",
        _ => "not paid",
    };

    async void OnBreakPick(object sender, RoutedEventArgs e)
    {
        BreakMenu.IsOpen = false;
        // The clicked row's DataContext carries the BreakItem; any other sender is ignored.
        if (((FrameworkElement)sender).DataContext is not BreakItem b) return;
        var config = T.Config;
        // Reasons that require Write open WhyDialog with the kind instead of starting the break
        // directly.
        if (config?.Rule(b.Kind)?.Write == true)
            App.Shell.ShowDialog(new WhyDialog(b.Kind));
        else
            await App.Shell.Run(() => T.TakeBreak(b.Kind));
    }

    void OnLeave(object sender, RoutedEventArgs e) => App.Shell.Go("leave");
    void OnMissing(object sender, RoutedEventArgs e) => App.Shell.Go("missing");
}
