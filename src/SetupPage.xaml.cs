/*
 * Asks a new user to turn on two Windows settings, starting at login and notifications, before the
 * app can be used. Refresh reads both from Platform and shows each row's button or its done mark.
 * Login is switched on in place, while notifications open Windows Settings and rely on a later
 * Refresh to see the change.
 */
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using AllaVio.Core;

namespace AllaVio;

public partial class SetupPage : UserControl, IPage
{
    public SetupPage() => InitializeComponent();

    public static bool AllOn => Platform.StartsWithWindows && Platform.NotificationsOn;

    public void Refresh()
    {
        var login = Platform.StartsWithWindows;
        var notes = Platform.NotificationsOn;

        var first = (App.PersonName ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        Hello.Text = first == null ? "Two things first" : "Hi " + first + ", two things first";
        // With no known name this falls back to "C", so the initials read "C".
        Initials.Text = new string((App.PersonName ?? "C").Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Take(2).Select(w => char.ToUpperInvariant(w[0])).ToArray());

        LoginButton.Visibility = Ui.Show(!login);
        LoginDone.Visibility = Ui.Show(login);
        NotesButton.Visibility = Ui.Show(!notes);
        NotesDone.Visibility = Ui.Show(notes);
        NotesSub.Text = notes ? "For “Start your day”, lunch and away reminders"
                              : "Turn on Notifications in Windows Settings, then come back here";

        LoginRow.BorderBrush = Ui.Brush(login ? "GreenLine" : "CardLine");
        NotesRow.BorderBrush = Ui.Brush(notes ? "GreenLine" : "CardLine");

        // The count of settings that are on drives the Go button, so one on gives "1 of 2 on" and
        // leaves it disabled.
        var on = (login ? 1 : 0) + (notes ? 1 : 0);
        Go.IsEnabled = on == 2;
        Go.Content = on == 2 ? "Start using Clockade" : $"{on} of 2 on";
        Foot.Text = (on == 2 ? "You're all set." : "The button turns on once both are on.") +
                    " · Clockade " + Tracker.AppVersion + " for Windows";
    }

    void OnLogin(object sender, System.Windows.RoutedEventArgs e)
    {
        Platform.StartsWithWindows = true;
        Refresh();
    }

    void OnNotes(object sender, System.Windows.RoutedEventArgs e) => Platform.OpenNotificationSettings();

    void OnGo(object sender, System.Windows.RoutedEventArgs e)
    {
        // Both settings are read again at click time rather than trusting the button's enabled
        // state.
        if (AllOn) App.Shell.Go("today");
    }
}
