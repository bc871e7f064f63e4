/*
 * Builds a page in code that names the version the tracker requires and offers an install button,
 * an error line and a download link. The click handlers read App.Tracker.Required at click time,
 * not when the page was built. Refresh copies the Updater's Busy, Problem and GaveUp state onto
 * the controls. Nothing is bound to that state, so the page shows a change only after Refresh runs
 * again.
 */
using System.Windows;
using System.Windows.Controls;
using AllaVio.Core;

namespace AllaVio;

/// <summary>Shown, on its own, while the office requires a newer version than this one.</summary>
public class UpdatePage : UserControl, IPage
{
    private readonly TextBlock title = new() { FontSize = 22, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock body = new() { FontSize = 14, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 16) };
    private readonly TextBlock problem = new() { FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) };
    private readonly Button install = new() { HorizontalAlignment = HorizontalAlignment.Left };
    private readonly Button link = new() { Content = "Download it yourself", HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(16, 6, 16, 6), Margin = new Thickness(0, 12, 0, 0) };

    public UpdatePage()
    {
        install.Style = (Style)FindResource("AccentPill");
        // When no release is required, the click does nothing.
        install.Click += async (_, _) => { if (App.Tracker.Required is { } release) await Updater.Install(release); };
        link.Click += (_, _) => { if (App.Tracker.Required?.Url is { } url) Platform.Open(url); };
        problem.Foreground = Ui.Brush("Pink");
        Content = new StackPanel
        {
            Margin = new Thickness(24), MaxWidth = 520, VerticalAlignment = VerticalAlignment.Center,
            Children = { title, body, install, problem, link },
        };
    }

    public void Refresh()
    {
        var required = App.Tracker.Required;
        // A null release leaves the version blank in the title, since interpolation writes null as
        // an empty string.
        title.Text = $"Version {required?.Version} is needed";
        body.Text = $"This version, {Tracker.AppVersion}, is too old to keep your time. Update it to go on.";
        install.Content = Updater.Label("Update now");
        // The button stays off while the Updater reports busy, so a press during an install starts
        // nothing. It is also off when there is nothing to install.
        install.IsEnabled = !Updater.Busy && required is not null;
        problem.Text = Updater.Problem ?? "";
        // The error line takes no space until the Updater has a problem to show.
        problem.Visibility = Ui.Show(Updater.Problem is not null);
        // After three failed tries, the person can fetch it by hand.
        link.Visibility = Ui.Show(Updater.GaveUp && required?.Url is not null);
    }
}
