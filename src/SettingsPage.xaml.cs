/*
 * Builds the settings screen from the tracker's current state: the signed-in person, a pending
 * update, the network status with any queued events, and a list of timing facts. Shown resets the
 * two-step disconnect and the at-login checkbox each time the page appears. Refresh redraws
 * everything else from App.Tracker and its Config. The buttons install the pending update, toggle
 * starting with Windows, retry the connection, quit, or disconnect, which stops a running timer
 * before signing out.
 */
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using AllaVio.Core;

namespace AllaVio;

public partial class SettingsPage : UserControl, IPage
{
    /// <summary>
    /// Set by the first click on Disconnect, and only a second click while it is true signs out;
    /// Shown clears it again.
    /// </summary>
    bool confirmDisconnect;

    public SettingsPage() => InitializeComponent();

    public void Shown()
    {
        confirmDisconnect = false;
        DisconnectButton.Content = "Disconnect this laptop";
        // When LP_FAKE is "1" the box shows ticked whatever the real autorun setting is.
        AtLogin.IsChecked = Environment.GetEnvironmentVariable("LP_FAKE") == "1" || Platform.StartsWithWindows;
    }

    public void Refresh()
    {
        var t = App.Tracker;
        var c = t.Config;

        Person.Text = App.PersonName ?? "";
        // Takes the upper-cased first letter of at most two words, so "x y z" gives "XY", and an
        // empty name gives an empty string.
        Initials.Text = new string((App.PersonName ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Take(2).Select(w => char.ToUpperInvariant(w[0])).ToArray());
        Machine.Text = Environment.MachineName;
        // Build 22000 and above is reported as Windows 11, anything lower as Windows 10.
        Version.Text = $"Clockade {Tracker.AppVersion} for Windows · " +
                       (Environment.OSVersion.Version.Build >= 22000 ? "Windows 11" : "Windows 10");

        // The update card appears when there is a newer version.
        UpdateCard.Visibility = Ui.Show(t.Update != null);
        UpdateTitle.Text = "New version " + t.Update?.Version + " is ready";
        // An updater problem message, when there is one, replaces the normal explanation.
        UpdateSub.Text = Updater.Problem ?? "You have " + Tracker.AppVersion +
                         ". It installs itself and opens again; the timer keeps going.";
        UpdateButton.Content = Updater.Label("Update");
        UpdateButton.IsEnabled = !Updater.Busy;

        NetDot.Fill = Ui.Brush(t.Online ? "Green" : "Amber");
        NetTitle.Text = t.Online ? "Connected" : "No internet";
        var queued = t.QueuedEvents;
        // When offline, the queued count picks the wording: 0 says nothing is waiting, 1 is
        // singular, and any other number is written out.
        NetSub.Text = t.Online
            ? "Everything is sent. Last check with Clockade at " + (t.LastBeat is { } b ? Pk.Hm(b) : "—") + "."
            : "Since " + (t.LastBeat is { } a ? Pk.Hm(a) : "a moment ago") + ". " +
              (queued == 1 ? "1 timer event is saved on this laptop" :
               queued == 0 ? "Nothing is waiting" : $"{queued} timer events are saved on this laptop") +
              " and will send itself when you are back online.";
        NetCard.Background = Ui.Brush(t.Online ? "Card" : "AmberSoft");
        NetCard.BorderBrush = Ui.Brush(t.Online ? "CardLine" : "AmberLine");
        RetryButton.Visibility = Ui.Show(!t.Online);

        // Optional rows are built as null and filtered out, so lunch appears only when LunchAuto
        // is set and the timing change only when Change is non-null. With no Config the list
        // source is null. Needed today passes NeededMinutes times 60, so 480 becomes 28800.
        Timing[]? facts = c == null ? null : new List<Timing>
        {
            new("Office", c.Timings.OfficeStart + " to " + c.OfficeEnd),
            c.Timings.LunchAuto ? new Timing("Lunch, by itself", c.Timings.LunchStart + " to " + c.Timings.LunchEnd) : null,
            new("Asr and Isha", $"{c.BreakMinutes("asr")} and {c.BreakMinutes("isha")} min"),
            new("Pause when away for", $"{c.IdleMinutes} min"),
            new("Needed today", Pk.Span(c.NeededMinutes * 60)),
            c.Timings.Change is { } change ? new Timing("Timing change", change) : null,
        }.Where(x => x != null).Select(x => x!).ToArray();
        Timings.ItemsSource = facts;
    }

    async void OnUpdate(object sender, System.Windows.RoutedEventArgs e)
    {
        if (App.Tracker.Update is { } release) await Updater.Install(release);
    }

    void OnAtLogin(object sender, System.Windows.RoutedEventArgs e)
    {
        // Under LP_FAKE the real autorun setting is left alone.
        if (Environment.GetEnvironmentVariable("LP_FAKE") == "1") return;
        Platform.StartsWithWindows = AtLogin.IsChecked == true;
    }

    async void OnRetry(object sender, System.Windows.RoutedEventArgs e) => await App.Tracker.Resuming();

    async void OnDisconnect(object sender, System.Windows.RoutedEventArgs e)
    {
        if (!confirmDisconnect)
        {
            // Disconnecting ends today's timer; make the second click deliberate.
            confirmDisconnect = true;
            DisconnectButton.Content = "Press again to disconnect";
            return;
        }

        // Stop is only tried when the mode is not "off", and an ApiException from it is swallowed
        // so sign-out still happens.
        if (App.Tracker.Mode != "off")
        {
            try { await App.Tracker.Stop(); } catch (ApiException) { }
        }
        App.SignOut("This laptop is disconnected. Connect it again with a new code from My attendance.");
    }

    void OnQuit(object sender, System.Windows.RoutedEventArgs e) => App.Quit();
}
