/*
 * Runs a leave-request page: it draws one month as a calendar from the server's day rows, lets the
 * user pick a leave kind and a date or span, and asks the server for a live quote of what that
 * pick costs before sending it. Month data is cached by "yyyy-MM" key; LoadMonth fills the cache,
 * and DrawCalendar and FillBalance both read from it. The pick lives in from, to and hours, and
 * every change to it redraws the calendar and calls Summary. Summary's reply may set blocked,
 * which gates SendButton and OnSend. The cache is cleared after a send or a withdraw so leave
 * marks and the balance reload.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using AllaVio.Core;
using ToggleButton = System.Windows.Controls.Primitives.ToggleButton;

namespace AllaVio;

public partial class LeavePage : UserControl, IPage
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Cache of month replies keyed "yyyy-MM". A month missing here still draws, with only Sundays
    /// closed and no leave marks.
    /// </summary>
    readonly Dictionary<string, DaysReply> months = new();
    /// <summary>
    /// Always the first of the displayed month. Shown sets it, and the month buttons move it only
    /// by whole months.
    /// </summary>
    DateTime shown;
    /// <summary>
    /// Both are "yyyy-MM-dd" strings, so ordinal comparison orders them by date, even across
    /// months. A null to with a set from means a full-day span still waiting for its last day.
    /// </summary>
    string? from, to;
    /// <summary>
    /// Call counter for Summary, so that replies arriving late are dropped.
    /// </summary>
    int ask;
    /// <summary>
    /// Reason from the last quote that stops sending. When it is null, OnSend goes ahead.
    /// </summary>
    string? blocked;
    /// <summary>
    /// Zero means no hour chip is picked. Short leave cannot be quoted or sent in that state.
    /// </summary>
    int hours;

    bool IsShort => Short.IsChecked == true;
    /// <summary>
    /// Short leave counts as a half day here, so both take a single date.
    /// </summary>
    bool HalfDay => Half.IsChecked == true || IsShort;
    /// <summary>
    /// Sent to the server with both the quote and the request. If Short and Half were both checked,
    /// Short wins.
    /// </summary>
    string Type => IsShort ? "Short Leave" : Half.IsChecked == true ? "Half Day Leave" : "Sick / Casual Leave";

    public LeavePage()
    {
        InitializeComponent();
        for (var d = 1; d <= 7; d++)
        {
            // A for-loop variable is shared by every lambda and ends at 8, so each chip needs its
            // own copy.
            var n = d;
            var b = new ToggleButton
            {
                Style = (Style)FindResource("Chip"), Content = $"{d}h", MinWidth = 50, Padding = new Thickness(12, 0, 12, 0),
                Height = 34, Tag = 17d, Margin = new Thickness(6, 0, 0, 0),
            };
            b.Click += (_, _) =>
            {
                hours = n;
                // Keeps the chips radio-like: only the clicked one stays checked.
                foreach (ToggleButton other in Hours.Children) other.IsChecked = other == b;
                Summary();
            };
            Hours.Children.Add(b);
        }
    }

    public async void Shown()
    {
        var first = Pk.Of(App.Now()).Date;
        shown = new DateTime(first.Year, first.Month, 1);
        // Each visit starts with no days picked, but the chosen kind and hours are kept.
        from = to = null;
        await LoadMonth();
        await LoadMine();
        Summary();
    }

    public void Refresh() { }

    // ----- the month on the calendar

    async Task LoadMonth()
    {
        var key = shown.ToString("yyyy-MM", Inv);
        // Fetches each month once, and only months at or after a fixed key; zero-padded keys make
        // ordinal order match date order. A failed fetch leaves the month uncached, so a later
        // visit tries again.
        if (!months.ContainsKey(key) && string.CompareOrdinal(key, "2026-10") >= 0)
            try { months[key] = await App.Api.Days(key); }
            catch (ApiException) { }
        DrawCalendar();
        FillBalance();
    }

    void DrawCalendar()
    {
        var today = Pk.Date(App.Now());
        MonthName.Text = shown.ToString("MMMM yyyy", Inv);
        PickHint.Text = from == null ? "Pick the days" : !HalfDay && to == null ? "Now pick the last day" : "";
        // Allows going back at most one month. On the 10th, the previous month's 1st is not later
        // than the previous month's 10th, so the button turns off there.
        PrevMonth.IsEnabled = shown > Pk.Of(App.Now()).Date.AddMonths(-1);
        var days = months.TryGetValue(shown.ToString("yyyy-MM", Inv), out var data)
            ? data.Days.ToDictionary(d => d.Date) : new Dictionary<string, DayRow>();

        Cal.Children.Clear();
        // Pads the start so weeks begin on Monday. A month starting on Sunday gives (0+6)%7 = 6
        // blank cells, and one starting on Monday gives 0.
        for (var i = 0; i < ((int)shown.DayOfWeek + 6) % 7; i++) Cal.Children.Add(new Border());
        for (var d = shown; d.Month == shown.Month; d = d.AddDays(1))
        {
            var date = d.ToString("yyyy-MM-dd", Inv);
            // The server row's Working flag decides which days are closed. Without a row, only
            // Sundays are closed, and closed days cannot be tapped.
            var closed = days.TryGetValue(date, out var row) ? !row.Working : d.DayOfWeek == DayOfWeek.Sunday;
            // Highlights from through to, inclusive. While to is null, only from itself is
            // highlighted.
            var picked = from != null && string.CompareOrdinal(date, from) >= 0 && string.CompareOrdinal(date, to ?? from) <= 0;
            var leave = (row?.Leave ?? 0) > 0 || row?.PendingLeave == true;
            var past = string.CompareOrdinal(date, today) < 0;

            var b = new Button
            {
                Style = (Style)FindResource("RowLink"), Height = 34, Margin = new Thickness(2.5), Padding = new Thickness(0),
                Tag = 10d, BorderThickness = new Thickness(date == today ? 1.5 : 0), BorderBrush = date == today ? Ui.Brush("Accent") : null,
                Background = picked ? Ui.Brush("Accent") : leave ? Ui.Brush("GreenSoft") : closed ? Brushes.Transparent : Ui.Brush("Card"),
                HorizontalContentAlignment = HorizontalAlignment.Center, IsEnabled = !closed,
                Content = new TextBlock
                {
                    Text = d.Day.ToString(Inv), FontSize = 13.5, HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    FontWeight = picked || date == today ? FontWeights.Bold : FontWeights.Normal,
                    Foreground = picked ? Brushes.White : leave ? Ui.Brush("GreenText") : closed ? Ui.Brush("Ghost") : past ? Ui.Brush("Faint") : Ui.Brush("Ink"),
                },
            };
            AutomationProperties.SetName(b, d.ToString("dddd d MMMM", Inv));
            b.Click += (_, _) => Tap(date);
            Cal.Children.Add(b);
        }
    }

    /// <summary>A full day, days or a span start a fresh pick. Half a day and short
    /// leave are one date, so each tap is the new one.</summary>
    void Tap(string day)
    {
        // A tap starts a fresh pick for half or short leave, when nothing is picked, when a span
        // is already complete, or when the tap is before from. Otherwise it sets the last day. For
        // example, tapping the 10th and then the 14th picks 10–14, and tapping the 8th next starts
        // over at the 8th.
        if (HalfDay || from == null || to != null || string.CompareOrdinal(day, from) < 0) { from = day; to = HalfDay ? day : null; }
        else to = day;
        DrawCalendar();
        Summary();
    }

    // ----- the summary as you pick

    async void Summary()
    {
        SumSub.Foreground = Ui.Brush("Muted");
        SetBlocked(null);
        // Each call takes a new number, the early returns too. A reply is used only if no later
        // pick has started another call since, so a slow answer can't overwrite a newer summary.
        var mine = ++ask;
        if (from == null)
        {
            SumTitle.Text = "Pick the days on the calendar";
            SumSub.Text = IsShort ? "8 hours is one day of your allowance" : HalfDay ? "A half day is 0.5 of a day" : "Tap the first day, then the last, in any month";
            return;
        }
        // Half and short leave always use from. A full-day span not yet finished is quoted as its
        // first day alone.
        var last = (HalfDay ? from : to ?? from)!;
        var span = from == last ? Pk.DayName(from) : Pk.DayName(from) + " to " + Pk.DayName(last);
        SumTitle.Text = span;
        // No server call is made here. Because ask was already bumped, any quote still in flight
        // is discarded.
        if (IsShort && hours == 0)
        {
            SumSub.Text = "Pick how many hours";
            return;
        }
        SumSub.Text = "Working that out…";
        try
        {
            var q = await App.Api.LeaveDays(Type, from, last, IsShort ? hours : null);
            if (mine != ask) return;
            SumTitle.Text = IsShort
                ? $"{span} · {hours} {(hours == 1 ? "hour" : "hours")} ({TodayPage.Days(q.Days)})"
                : span + " · " + TodayPage.Days(q.Days);
            SumSub.Text = q.Days == 0 ? "Those days are all off already"
                : $"{TodayPage.Days(q.PaidDays, true)} {(q.PaidDays == 1 ? "day" : "days")} free, {TodayPage.Days(q.UnpaidDays, true)} {(q.UnpaidDays == 1 ? "day" : "days")} unpaid";
            // Pink when nothing counts or some of it is unpaid, green when it is all free.
            SumSub.Foreground = Ui.Brush(q.Days == 0 || q.UnpaidDays > 0 ? "Pink" : "GreenText");
            // A clash, or failing that a notice, blocks sending. Late only shows an amber warning.
            SetBlocked(q.Clash ?? q.Notice, q.Late);
        }
        catch (ApiException e)
        {
            // A stale error is ignored just like a stale reply.
            if (mine != ask) return;
            SumSub.Text = e.Problem == ApiProblem.Offline ? "No internet. Connect to work out the days." : e.Message;
            SumSub.Foreground = Ui.Brush("Pink");
        }
    }

    /// <summary>
    /// why blocks sending and shows in pink. warn shows in amber only when why is null, and leaves
    /// sending enabled.
    /// </summary>
    void SetBlocked(string? why, string? warn = null)
    {
        blocked = why;
        Blocked.Text = why ?? warn ?? "";
        Blocked.Foreground = Ui.Brush(why != null ? "Pink" : "AmberText");
        Blocked.Visibility = Ui.Show(why != null || warn != null);
        SendButton.IsEnabled = why == null;
    }

    // ----- the month's balance on the right

    void FillBalance()
    {
        // The balance always shows the current month, not the displayed one, so it stays empty
        // until that month is cached. The first seven characters of "yyyy-MM-dd" form the month
        // key.
        var month = months.TryGetValue(Pk.Date(App.Now())[..7], out var data) ? data : null;
        if (month == null)
        {
            BalanceKicker.Text = "LEAVE";
            BalanceTitle.Text = "Your allowance";
            BalanceSub.Text = "";
            RingLeft.Text = "–";
            RingOf.Text = "";
            Ring.Data = null;
            return;
        }
        var first = DateTime.ParseExact(month.Month + "-01", "yyyy-MM-dd", Inv);
        BalanceKicker.Text = first.ToString("MMMM", Inv).ToUpperInvariant() + " LEAVE";
        RingLeft.Text = TodayPage.Days(month.LeaveLeft, true);
        RingOf.Text = "of " + TodayPage.Days(month.LeaveAllowance, true) + " left";
        // A zero allowance draws an empty ring instead of dividing by zero.
        Ring.Data = Ui.Ring(48, 48, 40, month.LeaveAllowance > 0 ? month.LeaveLeft / month.LeaveAllowance : 0);
        // Free days left take precedence, then unpaid overflow, then the plain "none left" text.
        BalanceTitle.Text = month.LeaveLeft > 0 ? TodayPage.Days(month.LeaveLeft) + " free left"
            : month.LeaveOver > 0 ? TodayPage.Days(month.LeaveOver) + " unpaid" : "No free days left";
        BalanceSub.Text = $"{TodayPage.Days(month.LeaveUsed)} used"
            + (month.PendingLeave > 0 ? ", " + TodayPage.Days(month.PendingLeave) + " waiting" : "")
            + " · resets " + first.AddMonths(1).ToString("d MMM", Inv);
        var parts = month.LeaveParts ?? [];
        // One line per part, and late parts also give their count of mornings. The explanation for
        // absent days is added once if any part is absent.
        UsedWhy.Text = parts.Length == 0 ? "" : string.Join("\n", parts.Select(p =>
            $"{TodayPage.Days(p.Days)} · {p.Label}" + (p.Kind == "late" ? $", {p.Count} mornings" : "") + $": {DayList(p.Dates)}"))
            + (month.LeaveOver > 0 ? $"\n{TodayPage.Days(month.LeaveAllowance)} a month is free, so {TodayPage.Days(month.LeaveOver)} is unpaid." : "")
            + (parts.Any(p => p.Kind == "absent") ? "\nA working day with no time and no leave asked counts as a full day. If you were working, ask for missing time; once approved, the day is taken back." : "");
        UsedWhy.Visibility = Ui.Show(parts.Length > 0);
    }

    /// <summary>
    /// Takes the day numbers from characters 8 onward, and the month name from the first date only.
    /// The 4th and 11th of one month give "4, 11" followed by that month's short name.
    /// </summary>
    static string DayList(string[] dates) => dates.Length == 0 ? ""
        : string.Join(", ", dates.Select(d => int.Parse(d[8..], Inv))) + " " + DateTime.ParseExact(dates[0], "yyyy-MM-dd", Inv).ToString("MMM", Inv);

    async Task LoadMine()
    {
        try
        {
            // Ordering by the "yyyy-MM-dd" strings puts the newest start first, and only 20
            // requests are kept.
            var rows = (await App.Api.LeaveRequests()).Requests.OrderByDescending(r => r.StartDate).Take(20).ToList();
            Mine.ItemsSource = rows.Select(r =>
            {
                var day = DateTime.ParseExact(r.StartDate, "yyyy-MM-dd", Inv);
                // Any status other than approved or rejected shows as waiting, in amber.
                var (state, colour) = r.Status switch { "approved" => ("Approved", "Green"), "rejected" => ("Not approved", "Pink"), _ => ("Waiting", "Amber") };
                var isShort = r.Type.Contains("Short", StringComparison.OrdinalIgnoreCase);
                var typeName = isShort ? "Short leave"
                    : r.Type.Contains("Half", StringComparison.OrdinalIgnoreCase) ? "Half day" : "Sick / Casual";
                var span = r.EndDate != r.StartDate ? Pk.DayName(r.StartDate) + " to " + Pk.DayName(r.EndDate) : Pk.DayName(r.StartDate);
                // Hours are shown only for short leave that has them. Otherwise the days are
                // shown, or 0 when the count is missing.
                var size = isShort && r.Hours is { } h ? $"{h:0.#} {(h == 1 ? "hour" : "hours")}" : TodayPage.Days(r.Days ?? 0);
                var unpaid = r.UnpaidDays ?? 0;
                // No paid/unpaid split is added when the server sent neither value. With no unpaid
                // days, it reads as free.
                var charge = size + (r.PaidDays != null || unpaid != 0 ? unpaid > 0 ? $" · {TodayPage.Days(r.PaidDays ?? 0, true)} free, {TodayPage.Days(unpaid, true)} unpaid" : " · free (paid)" : "");
                var note = string.IsNullOrWhiteSpace(r.AdminNote) ? r.Reason : r.Reason + " · Admin: " + r.AdminNote;
                // The withdraw control is visible only for pending requests.
                return new LeaveLine(r.Id, day.ToString("MMM", Inv).ToUpperInvariant(), day.Day.ToString(Inv), typeName + " · " + span, charge, Ui.Brush(unpaid > 0 ? "Pink" : "Soft"), note, state, Ui.Brush(colour + "Soft"), Ui.Brush(colour == "Pink" ? "Pink" : colour + "Text"), Ui.Show(r.Status == "pending"));
            }).ToList();
            // If the load fails, the previous list and its empty state stay as they were.
            NoneYet.Visibility = Ui.Show(rows.Count == 0);
        }
        catch (ApiException) { }
    }

    // ----- picking

    void OnFull(object sender, RoutedEventArgs e) => Pick(Full);
    void OnHalf(object sender, RoutedEventArgs e) => Pick(Half);
    void OnShort(object sender, RoutedEventArgs e) => Pick(Short);

    void Pick(ToggleButton kind)
    {
        foreach (var b in new[] { Full, Half, Short }) b.IsChecked = b == kind;
        // Switching to half or short leave collapses a span to its first day.
        if (HalfDay) to = from;        // a half day or a short leave is one date, so there's nothing to finish
        HoursRow.Visibility = Ui.Show(IsShort);
        DrawCalendar();
        Summary();
    }

    /// <summary>
    /// Changing the month keeps the current pick, so a span can end in another month.
    /// </summary>
    async void OnPrevMonth(object sender, RoutedEventArgs e) { shown = shown.AddMonths(-1); await LoadMonth(); }
    async void OnNextMonth(object sender, RoutedEventArgs e) { shown = shown.AddMonths(1); await LoadMonth(); }

    async void OnSend(object sender, RoutedEventArgs e)
    {
        if (from == null) { SumSub.Text = "Pick the days first."; SumSub.Foreground = Ui.Brush("Pink"); return; }
        if (IsShort && hours == 0) { SumSub.Text = "Pick how many hours first."; SumSub.Foreground = Ui.Brush("Pink"); return; }
        // Returns silently because SetBlocked already shows the reason.
        if (blocked != null) return;
        // Prevents a double send. The finally block turns sending back on unless the latest quote
        // blocks it.
        SendButton.IsEnabled = false;
        try
        {
            var last = (HalfDay ? from : to ?? from)!;
            var row = await App.Api.AskLeave(Type, from, last, Reason.Text.Trim(), IsShort ? hours : null);
            App.Tray.Tell(new Notice("Leave request sent", Pk.DayName(row.StartDate)
                + (row.EndDate != row.StartDate ? " to " + Pk.DayName(row.EndDate) : "") + ". You'll hear back here and in Clockade."));
            from = to = null;
            hours = 0;
            foreach (ToggleButton b in Hours.Children) b.IsChecked = false;
            Reason.Clear();
            // Clearing the cache makes the fresh request show on the calendar and in the balance.
            months.Clear();
            await LoadMonth();
            await LoadMine();
            Summary();
        }
        catch (ApiException ex)
        {
            SumSub.Text = ex.Problem == ApiProblem.Offline ? "No internet. Try again when you're back online." : ex.Message;
            SumSub.Foreground = Ui.Brush("Pink");
        }
        finally { SendButton.IsEnabled = blocked == null; }
    }

    async void OnWithdraw(object sender, RoutedEventArgs e)
    {
        var b = (Button)sender;
        // Does nothing unless the row holds a LeaveLine and Ui.Sure lets it through.
        if (b.DataContext is not LeaveLine line || !Ui.Sure(b, "Press again to withdraw")) return;
        b.IsEnabled = false;
        // After a cancel, the page refreshes the same way it does after a send.
        try { await App.Api.CancelRequest("leave", line.Id); months.Clear(); await LoadMonth(); await LoadMine(); Summary(); }
        catch (ApiException ex)
        {
            App.Shell.ShowProblem(ex.Problem == ApiProblem.Offline ? "No internet. Try again when you're back online." : ex.Message);
            // The button is re-enabled only on failure; on success the list is rebuilt.
            b.IsEnabled = true;
        }
    }
}
