/*
 * Shows the stop confirmation: today's seconds are weighed against the goal (440 minutes when
 * there is no config), drawn as a ring and a verdict, with the time from today's first session
 * start to now. If a reminder is due at stop, the dialog swaps to the ask panel, where the
 * reminder is finished before stopping. An API error keeps the dialog open with its controls
 * re-enabled. Every stop path goes through StopNow.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace AllaVio;

/// <summary>The confirmation before stopping the timer: today's total against the goal and an
/// optional note. With a reminder due it becomes the send-first panel.</summary>
public partial class StopDialog : UserControl
{
    readonly Core.Reminder ask;

    public StopDialog()
    {
        InitializeComponent();

        var tracker = App.Tracker;
        var now = App.Now();
        var seconds = tracker.TodaySeconds(now);
        var goal = (tracker.Config?.NeededMinutes ?? 440) * 60;
        var done = seconds >= goal;

        Total.Text = Core.Pk.Clock(seconds).Main;
        Ring.Stroke = Ui.Brush(done ? "Green" : "Accent");
        // Math.Max keeps a zero goal from dividing by zero; 13200 of 26400 seconds fills half the
        // ring.
        Ring.Data = Ui.Ring(56, 56, 48, (double)seconds / Math.Max(1, goal));
        Verdict.Text = done
            ? Core.Pk.Progress(seconds, goal).Caption
            : $"{Core.Pk.Span(goal - seconds)} short of your {Core.Pk.Span(goal)}";
        Verdict.Foreground = Ui.Brush(done ? "GreenText" : "AmberText");

        // Today's first session start wins, then SessionStart; with neither, Detail stays empty.
        var since = tracker.Today?.Sessions.FirstOrDefault()?.Start is string s ? Core.Pk.Parse(s)
                  : tracker.SessionStart;
        Detail.Text = since is { } start ? $"{Core.Pk.Hm(start)} to {Core.Pk.Hm(now)}" : "";

        Note.TextChanged += (_, _) => Hint.Visibility = Ui.Show(Note.Text.Length == 0);

        // Only the first reminder due at this moment is offered.
        ask = tracker.Reminders.FirstOrDefault(r => r.AskAtStop(now));
        if (ask != null)
        {
            // a reminder is due: rewrite the dialog as a send-first prompt
            StopPanel.Visibility = Visibility.Collapsed;
            AskPanel.Visibility = Visibility.Visible;
            AskTitle.Text = $"Send your {ask.Title} first";
            AskMessage.Text = ask.Message;
            // A "done" reminder takes no text, so its box is hidden and null is sent.
            AskBox.Visibility = Ui.Show(ask.Finish != "done");
            AskNote.Visibility = Ui.Show(ask.Finish == "discord");
            AskSend.Content = ask.Finish == "done" ? "Done and stop" : "Send and stop";
            AskText.TextChanged += (_, _) => AskHint.Visibility = Ui.Show(AskText.Text.Length == 0);

            // Escape is only intercepted in ask mode, and it closes the dialog without stopping.
            PreviewKeyDown += (_, k) =>
            {
                if (k.Key != Key.Escape) return;
                k.Handled = true;
                App.Shell.CloseDialog();
            };
        }

        Loaded += (_, _) => (ask == null ? (Control)Note : AskText).Focus();
    }

    async void OnStop(object sender, RoutedEventArgs e)
    {
        // Disabled before the await so a second click can't stop twice.
        StopButton.IsEnabled = false;
        await StopNow(Note.Text.Trim());
    }

    /// <summary>Close the dialog first, then stop the timer with the note.</summary>
    static async Task StopNow(string note)
    {
        // The dialog is closed before the tracker's Stop is run through the shell.
        App.Shell.CloseDialog();
        await App.Shell.Run(() => App.Tracker.Stop(note));
    }

    async void OnSendAndStop(object sender, RoutedEventArgs e)
    {
        AskSend.IsEnabled = AskSkip.IsEnabled = AskText.IsEnabled = false;
        try
        {
            await App.Tracker.FinishReminder(ask.Id, ask.Finish == "done" ? null : AskText.Text.Trim());
        }
        catch (Core.ApiException ex)
        {
            // don't stop timing - they can retry or fix it
            AskError.Text = ex.Message;
            AskError.Visibility = Visibility.Visible;
            AskSend.IsEnabled = AskSkip.IsEnabled = AskText.IsEnabled = true;
            return;
        }
        await StopNow(null);            // the message already went
    }

    async void OnStopWithout(object sender, RoutedEventArgs e)
    {
        AskSend.IsEnabled = AskSkip.IsEnabled = false;
        await StopNow(null);
    }

    /// <summary>
    /// Closes the dialog and leaves the timer running.
    /// </summary>
    void OnKeep(object sender, RoutedEventArgs e) => App.Shell.CloseDialog();
}
