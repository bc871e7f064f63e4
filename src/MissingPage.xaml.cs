using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using AllaVio.Core;

namespace AllaVio;

/// <summary>
///     The Missing page: pick a recent working day, see what the timer saw and which gaps are
///     left, and send a missing stretch of time in. Nothing here counts until an admin
///     approves it.
/// </summary>
public partial class MissingPage : UserControl, IPage
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // The chips can reach back across a month boundary, so days are fetched per month and kept.
    private readonly Dictionary<string, DaysReply> months = new();
    private string day = Pk.Date(App.Now());
    private string? drawn;                 // what the Lane was last drawn from, to skip needless work
    private GapsReply? gaps;               // the picked day's gaps, for Send to submit
    private int askGaps;                   // so a late answer for a day already left behind is thrown away

    public MissingPage()
    {
        InitializeComponent();

        // A typed value changes the Lane's preview and whether Send will offer to count.
        From.TextChanged += (_, _) => Draw(force: true);
        To.TextChanged += (_, _) => Draw(force: true);
        SizeChanged += (_, _) => Draw(force: true);
    }

    public async void Shown()
    {
        day = Pk.Date(App.Now());
        var now = Pk.Of(App.Now());

        // This month and, when the chips reach into it, the one before; months before 2026-10 aren't asked for.
        foreach (var m in new[] { now.AddDays(-8), now }.Select(d => d.ToString("yyyy-MM", Inv)).Distinct()
            .Where(m => string.CompareOrdinal(m, "2026-10") >= 0))
        {
            // A month that fails to load is left out, and its days fall back to the weekday rule
            // in BuildChips.
            try { months[m] = await App.Api.Days(m); }
            catch (ApiException) { }
        }

        BuildChips();
        Draw(force: true);
        await LoadGaps();
        await LoadMine();
    }

    public void Refresh() => Draw();

    /// <summary>
    ///     The ribbon of days worth offering: up to six working days from the last three
    ///     weeks, today always among them. Days the server doesn't know count as working
    ///     unless they fall on a Sunday.
    /// </summary>
    private void BuildChips()
    {
        var today = Pk.Date(App.Now());
        var all = months.Values.SelectMany(m => m.Days).ToDictionary(d => d.Date);
        var picked = new List<string>();

        // The walk stops at six days or 21 days back, whichever comes first. Inserting at the
        // front keeps the chips oldest to newest.
        for (var d = Pk.Of(App.Now()).Date; picked.Count < 6 && d > Pk.Of(App.Now()).Date.AddDays(-21); d = d.AddDays(-1))
        {
            var key = d.ToString("yyyy-MM-dd", Inv);
            // A server row decides whether a day is working. Today is always kept, even on a
            // Sunday or a day off.
            if ((all.TryGetValue(key, out var row) ? row.Working : d.DayOfWeek != DayOfWeek.Sunday)
                || key == today)
                picked.Insert(0, key);
        }

        DayChips.Children.Clear();
        foreach (var d in picked)
        {
            var date = DateTime.ParseExact(d, "yyyy-MM-dd", Inv);
            var chip = new ToggleButton
            {
                Style = (Style)FindResource("Chip"), Height = 64, Tag = 16d, Padding = new Thickness(0),
                Margin = new Thickness(0, 0, 8, 0), IsChecked = d == day, HorizontalContentAlignment = HorizontalAlignment.Center,
            };
            chip.Content = new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = d == today ? "Today" : date.ToString("ddd", Inv), FontSize = 11.5, FontWeight = FontWeights.SemiBold,
                        Foreground = Ui.Brush("Muted"), HorizontalAlignment = HorizontalAlignment.Center },
                    new TextBlock { Text = date.Day.ToString(Inv), FontSize = 19, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center },
                },
            };
            AutomationProperties.SetName(chip, date.ToString("dddd d MMMM", Inv));
            chip.Click += (_, _) =>
            {
                day = d;
                foreach (ToggleButton b in DayChips.Children) b.IsChecked = b == chip;

                // A different day is a different conversation: start it fresh.
                From.Clear();
                To.Clear();
                Draw(force: true);
                _ = LoadGaps();
            };
            DayChips.Children.Add(chip);
        }
    }

    /// <summary>
    ///     Loads the picked day's gaps and offers each as a chip that fills in its times.
    ///     The note under them says whether anything is missing and how much can be asked for.
    /// </summary>
    private async Task LoadGaps()
    {
        var mine = ++askGaps;
        // The day is captured before the await, so the request and its reply stay tied to the day
        // picked at call time even if the user picks another chip meanwhile.
        var date = day;
        gaps = null;
        GapChips.Children.Clear();
        GapNote.Text = "Checking that day…";
        GapNote.Foreground = Ui.Brush("Muted");
        // Send stays off until this day's gaps arrive, so it can't submit against the previous
        // day's reply.
        SendButton.IsEnabled = false;

        GapsReply asked;
        try { asked = await App.Api.MissingGaps(date); }
        catch (ApiException e) { asked = new GapsReply(date, Array.Empty<Gap>(), 0, e.Problem == ApiProblem.Offline ? "No internet. Connect to see that day's gaps." : e.Message); }

        // A newer LoadGaps call bumped askGaps while this one awaited, so this reply belongs to a
        // day no longer shown and must not overwrite its chips or note.
        if (mine != askGaps) return;              // a later day already answered
        gaps = asked;

        // No gap chips are offered when the server sends a reason (Off) or has no room left, so
        // the note explains instead.
        foreach (var gap in asked.Off == null && asked.Room > 0 ? asked.Gaps : Array.Empty<Gap>())
        {
            var chip = new ToggleButton
            {
                Style = (Style)FindResource("Chip"), Height = 34, Tag = 17d, Padding = new Thickness(14, 0, 14, 0),
                Margin = new Thickness(0, 0, 6, 6), FontSize = 13,
                Content = $"{gap.Start}–{gap.End} · {Pk.Span(gap.Minutes * 60)}",
                DataContext = gap,
            };
            chip.Click += (_, _) =>
            {
                From.Text = gap.Start;
                To.Text = gap.End;
            };
            GapChips.Children.Add(chip);
        }

        var missing = asked.Gaps.Sum(x => x.Minutes);
        // The server's Off message wins over the computed notes. A gap total above Room means only
        // part of it can be asked for. For example, 90 gap minutes with 60 of room shows "at most"
        // 60 minutes' worth.
        GapNote.Text = asked.Off
            ?? (asked.Gaps.Length == 0 || asked.Room == 0
                ? "Nothing is missing on that day."
                : missing > asked.Room
                    ? "Leave that day: at most " + Pk.Span(asked.Room * 60) + " can be asked for."
                    : "Pick a gap, then trim it if you worked less.");
        GapNote.Foreground = Ui.Brush(asked.Off != null ? "Pink" : "Muted");
        SendButton.IsEnabled = CanSend;
        Draw(force: true);
    }

    /// <summary>Send is offered only while the picked day has gaps and room left to ask for.</summary>
    private bool CanSend => gaps is { Off: null, Room: > 0, Gaps.Length: > 0 };

    /// <summary>What's typed, as minutes of the day: 11:32, 11.32 or 1132.</summary>
    private static int? Minutes(string text)
    {
        var t = text.Trim().Replace('.', ':');
        // Four digits with no colon are read as hhmm, so "1132" becomes "11:32"; a dot is treated
        // as a colon first, so "11.32" ends the same way.
        if (t.Length == 4 && !t.Contains(':')) t = t[..2] + ":" + t[2..];
        // The 24-hour bound rejects 24:00 and anything later, so a result is always a minute
        // within one day.
        return TimeSpan.TryParseExact(t, @"h\:mm", Inv, out var span) && span.TotalMinutes < 24 * 60
            ? (int)span.TotalMinutes : null;
    }

    private static string Hm(int m) => $"{m / 60:00}:{m % 60:00}";

    /// <summary>
    ///     Draws the picked day's lane: office hours, lunch, today's timer sessions and the
    ///     times being added, with the summary beside it. For an earlier day the summary
    ///     gives the recorded total and, if known, when that day started.
    /// </summary>
    private void Draw(bool force = false)
    {
        var now = App.Now();
        // The stamp includes the current minute and the lane width, so a plain Refresh redraws
        // once the clock moves on a minute and otherwise skips the work.
        var stamp = $"{day}|{From.Text}|{To.Text}|{Pk.Hm(now)}|{Lane.ActualWidth}";
        if (!force && stamp == drawn) return;
        drawn = stamp;

        var cfg = App.Tracker.Config;
        var dayFrom = Pk.Minutes(cfg?.Timings.OfficeStart ?? "09:00");
        var dayTo = Pk.Minutes(cfg?.OfficeEnd ?? "18:00");
        var picked = Minutes(From.Text);
        var pickedTo = Minutes(To.Text);
        var today = day == Pk.Date(now);
        // The first seven characters of a yyyy-MM-dd day are its yyyy-MM month key; Math.Min keeps
        // a shorter string from throwing.
        var row = months.TryGetValue(day[..Math.Min(7, day.Length)], out var m) ? m.Days.FirstOrDefault(x => x.Date == day) : null;

        var sessions = new List<(int A, int B)>();
        if (today)
            foreach (var s in App.Tracker.Today?.Sessions ?? Array.Empty<SessionRow>())
            {
                var a = Pk.Of(Pk.Parse(s.Start));
                var b = Pk.Of(s.End != null ? Pk.Parse(s.End) : now);
                // A session running past midnight gives an end earlier than its start, and Block
                // then skips it because to <= f.
                sessions.Add(((int)a.TimeOfDay.TotalMinutes, (int)b.TimeOfDay.TotalMinutes));
            }
        // The lane widens to take in sessions and typed times outside office hours. With office
        // hours 09:00–18:00 and From typed as 08:30, the lane starts at 08:30.
        dayFrom = Math.Min(dayFrom, sessions.Select(s => s.A).Append(picked ?? dayFrom).Min());
        dayTo = Math.Max(dayTo, sessions.Select(s => s.B).Append(pickedTo ?? dayTo).Max());

        // Today's total comes from the live tracker. An earlier day uses the stored row, or zero
        // when its month wasn't loaded.
        var worked = today ? App.Tracker.TodaySeconds(now) : row?.Seconds ?? 0;
        DaySummary.Text = (today ? "Today" : DateTime.ParseExact(day, "yyyy-MM-dd", Inv).ToString("dddd", Inv))
            + " on the timer: " + Pk.Span(worked) + (!today && row?.FirstStart is { } first ? " · in at " + first : "");

        LaneStart.Text = Hm(dayFrom);
        LaneEnd.Text = Hm(dayTo);
        Lane.Children.Clear();
        var w = Lane.ActualWidth;
        void Block(int f, int to, Brush brush, bool glow = false)
        {
            // Nothing is drawn before layout gives the canvas a width; SizeChanged forces a redraw
            // once it has one.
            if (w <= 0 || to <= f) return;
            // Math.Max(1, …) keeps a zero-length day from dividing by zero. On a 600 px lane
            // spanning 540 minutes, a 17-minute block starts at its offset times 600/540 and is
            // about 18.9 px wide.
            var x = w * (f - dayFrom) / Math.Max(1, dayTo - dayFrom);
            var block = new System.Windows.Shapes.Rectangle
            {
                Width = Math.Max(3, w * (to - f) / Math.Max(1, dayTo - dayFrom)), Height = 30,
                RadiusX = 6, RadiusY = 6, Fill = brush,
            };
            if (glow) block.Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = Color.FromRgb(201, 189, 255), BlurRadius = 14, ShadowDepth = 0, Opacity = 0.9 };
            Canvas.SetLeft(block, x);
            Lane.Children.Add(block);
        }

        Lane.Children.Add(new System.Windows.Shapes.Rectangle { Width = w, Height = 30, RadiusX = 8, RadiusY = 8, Fill = Ui.Brush("Fill") });
        if (cfg is { Timings.LunchAuto: true })
            Block(Pk.Minutes(cfg.Timings.LunchStart), Pk.Minutes(cfg.Timings.LunchEnd), new SolidColorBrush(Color.FromArgb(64, 255, 196, 107)));
        foreach (var (a, b) in sessions) Block(a, b, new SolidColorBrush(Color.FromArgb(140, 123, 92, 255)));

        var adding = picked is { } start && pickedTo is { } end && end > start;
        foreach (ToggleButton chip in GapChips.Children)
            chip.IsChecked = adding && chip.DataContext is Gap g && picked >= Pk.Minutes(g.Start) && pickedTo <= Pk.Minutes(g.End);

        if (adding) Block(picked!.Value, pickedTo!.Value, Ui.Brush("AccentText"), glow: true);
        var dates = DateTime.ParseExact(day, "yyyy-MM-dd", Inv).ToString("ddd d MMM", Inv);
        if (adding)
        {
            Adding.Text = "+ " + Pk.Span((pickedTo!.Value - picked!.Value) * 60) + " you're adding";
            SumTitle.Text = Pk.Span((pickedTo!.Value - picked!.Value) * 60) + " on " + dates;
            SumSub.Text = "Counts once it's approved in Clockade";
            SumSub.Foreground = Ui.Brush("Soft");
        }
        else
        {
            Adding.Text = "";
            SumTitle.Text = "Pick the times on " + dates;
            SumSub.Text = "Type them like 11:32 and 11:49";
            SumSub.ClearValue(TextBlock.ForegroundProperty);
        }
    }

    // --- Your asks -----------------------------------------------

    private async Task LoadMine()
    {
        try
        {
            var rows = (await App.Api.TimeRequests()).Requests
                .OrderByDescending(r => r.Date).ThenByDescending(r => r.Start).Take(20).Select(Line).ToList();
            Mine.ItemsSource = rows;
            NoneYet.Visibility = Ui.Show(rows.Count == 0);
        }
        catch (ApiException) { }
    }

    /// <summary>
    ///     How an ask reads in the list: its day and length, its times and reason, its
    ///     status, any note from the admin, and whether it can still be withdrawn.
    /// </summary>
    private static RequestLine Line(TimeRequestRow r)
    {
        // Any status other than the three named ones, pending included, reads as Waiting. Only
        // pending offers Withdraw.
        var (label, tone) = r.Status switch { "approved" => ("Approved", "Green"), "counted" => ("Counted", "Green"),
            "rejected" => ("Not approved", "Pink"), _ => ("Waiting", "Amber") };
        // An unreadable start or end counts as minute zero in this length.
        var minutes = (Minutes(r.End) ?? 0) - (Minutes(r.Start) ?? 0);
        return new RequestLine(r.Id, Pk.DayName(r.Date) + " · " + Pk.Span(minutes * 60), r.Start + "–" + r.End, r.Reason,
            label, Ui.Brush(tone + "Soft"), Ui.Brush(tone == "Pink" ? "Pink" : tone + "Text"),
            "Admin: " + r.AdminNote, Ui.Show(!string.IsNullOrWhiteSpace(r.AdminNote)), Ui.Show(r.Status == "pending"));
    }

    // --- Send ----------------------------------------------------

    private async void OnSend(object sender, RoutedEventArgs e)
    {
        var from = Minutes(From.Text);
        var to = Minutes(To.Text);
        if (from == null || to == null) { Problem("Give the time you started and stopped, like 11:32."); return; }
        // The times are checked first, so a bad entry gets a message even when sending isn't
        // available. Otherwise the method returns quietly.
        if (!CanSend) return;

        SendButton.IsEnabled = false;
        try
        {
            // The times are re-sent in Hm form, so "1132" goes out as "11:32".
            await App.Api.AddTime(day, Hm(from.Value), Hm(to.Value), Reason.Text.Trim());
            App.Tray.Tell(new Notice("Sent for approval", $"{Hm(from.Value)} to {Hm(to.Value)} on {Pk.DayName(day)}."));
            From.Clear();
            To.Clear();
            Reason.Clear();
            await LoadMine();
            // Gaps reload after the list, so the gap that was just asked for drops out of the
            // offered chips.
            await LoadGaps();   // what was just sent leaves the list
        }
        catch (ApiException ex) { Problem(ex.Problem == ApiProblem.Offline ? "No internet. Try again when you're back online." : ex.Message); }
        finally { SendButton.IsEnabled = CanSend; }
    }

    private async void OnWithdraw(object sender, RoutedEventArgs e)
    {
        // Nothing is withdrawn unless Ui.Sure returns true for this button.
        if (sender is not Button b || b.DataContext is not RequestLine line || !Ui.Sure(b, "Press again to withdraw")) return;
        b.IsEnabled = false;
        try { await App.Api.CancelRequest("time", line.Id); await LoadMine(); await LoadGaps(); }
        catch (ApiException ex) { App.Shell.ShowProblem(ex.Problem == ApiProblem.Offline ? "No internet. Try again when you're back online." : ex.Message); b.IsEnabled = true; }
    }

    private void Problem(string message) { SumSub.Text = message; SumSub.Foreground = Ui.Brush("Pink"); }
}
