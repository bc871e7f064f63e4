using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using AllaVio.Core;

namespace AllaVio;

/// <summary>A view that asks to be told when it comes on screen, so it can load fresh.</summary>
public interface IPage
{
    void Refresh();
    void Shown() { }
}

/// <summary>
/// The one window. A coloured strip down the left carries the navigation, and
/// the work page sits to the right of the strip. Closing the window just puts
/// the app in the tray; the timer carries on regardless.
/// </summary>
public partial class MainWindow
{
    // The window's size at full scale; the title bar keeps its height when scaled.
    private const double DesignW = 1240, DesignH = 820, TitleBarH = 36;

    private readonly Dictionary<string, UserControl> pages = new();
    private readonly DispatcherTimer clock = new() { Interval = TimeSpan.FromSeconds(1) };
    private bool toldAboutTray;
    private string current = "";

    public MainWindow()
    {
        InitializeComponent();
        SourceInitialized += (_, _) => Win11Look();
        clock.Tick += (_, _) => RefreshPage();
        // Stop the one-second repaint while hidden in the tray, and refresh at once when shown
        // again.
        IsVisibleChanged += (_, _) => { if (IsVisible) { clock.Start(); RefreshPage(); } else clock.Stop(); };
        FitToScreen();
    }

    /// <summary>Switch to a page by name; the pages use this to move between each other.</summary>
    public void Go(string name)
    {
        // Pages are made once and kept, so a page keeps its state between visits. An unknown name
        // makes a TodayPage but is cached under that unknown name.
        if (!pages.TryGetValue(name, out var page))
        {
            page = name switch
            {
                "signin" => new SignInPage(),
                "setup" => new SetupPage(),
                "week" => new WeekPage(),
                "missing" => new MissingPage(),
                "leave" => new LeavePage(),
                "settings" => new SettingsPage(),
                "update" => new UpdatePage(),
                _ => new TodayPage(),
            };
            pages[name] = page;
        }

        current = name;

        // The first-run and update pages stand alone: no strip, no work page.
        var inside = name != "signin" && name != "setup" && name != "update";
        // Hide the strip, and let the host span both columns so the page gets the full width.
        RailBack.Visibility = RailLine.Visibility = RailPanel.Visibility = Ui.Show(inside);
        Grid.SetColumn(Host, inside ? 1 : 0);
        Grid.SetColumnSpan(Host, inside ? 1 : 2);
        Host.Content = page;

        var nav = name switch
        {
            "week" => NavWeek,
            "missing" => NavMissing,
            "leave" => NavLeave,
            "settings" => NavSettings,
            "today" => NavToday,
            _ => null,
        };
        // Checking the radio button raises OnNav, which skips the switch because current is
        // already set to this name.
        if (nav != null) nav.IsChecked = true;
        // Take the first letter of at most two words, so "ada k lovell" gives "AK". An empty or
        // missing name gives an empty string.
        Initials.Text = string.Concat((App.PersonName ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(w => char.ToUpperInvariant(w[0])));
        BreakLook(false);

        RefreshPage();
        (page as IPage)?.Shown();
    }

    private void OnNav(object sender, RoutedEventArgs e)
    {
        var tag = (string)((FrameworkElement)sender).Tag;
        // Checked also fires when Go sets IsChecked, so a repeat of the current page is ignored
        // here.
        if (tag != current) Go(tag);
    }

    /// <summary>Ask the page on screen to repaint: the state has changed under it.</summary>
    public void RefreshPage()
    {
        // An update is due while this laptop is connected and the office requires one. The clock
        // ticks every second while visible, so the check below runs at that rate and can switch
        // pages on its own.
        var mustUpdate = App.Api?.DeviceKey != null && App.Tracker?.Required != null;

        // The moment the office requires an update, the app shows the update page and waits.
        if (mustUpdate && current is not ("signin" or "update")) { Go("update"); return; }

        // And when there is nothing to hold it open for, it goes home.
        if (!mustUpdate && current == "update") { Go(SetupPage.AllOn ? "today" : "setup"); return; }

        (Host.Content as IPage)?.Refresh();
    }

    /// <summary>Tint the window for a break, or put back the normal ground.</summary>
    public void BreakLook(bool on) => Background = Ui.Brush(on ? "BreakGround" : "Ground");

    public void ShowDialog(UserControl dialog)
    {
        OverlayHost.Content = dialog;
        Overlay.Visibility = Visibility.Visible;
        Host.Effect = new BlurEffect { Radius = 6 };
        Host.Opacity = 0.5;
    }

    public bool DialogOpen => OverlayHost.Content != null;

    public void CloseDialog()
    {
        Overlay.Visibility = Visibility.Hidden;
        OverlayHost.Content = null;
        Host.Effect = null;
        Host.Opacity = 1;
        // The state may have changed while the dialog was open, so repaint the page underneath.
        RefreshPage();
    }

    public void ShowStop() => ShowDialog(new StopDialog());

    public void ShowAway(DateTimeOffset from, DateTimeOffset to)
    {
        Bring();
        ShowDialog(new AwayDialog(from, to));
    }

    public void ShowProblem(string message) => ShowDialog(new ProblemDialog(message));

    /// <summary>Do something that talks to the office, and if it fails, say why in a dialog.</summary>
    public async Task Run(Func<Task> action)
    {
        // Only ApiException is caught and shown; any other exception passes to the caller, and the
        // refresh is then skipped.
        try { await action(); }
        catch (ApiException ex) { ShowProblem(ex.Message); }
        RefreshPage();
    }

    public void Bring()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    private void OnMinimise(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void OnClose(object sender, RoutedEventArgs e) => Close();

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Quitting is the only path that lets the close go ahead.
        if (App.Quitting) return;          // the tray's Quit button said goodbye for real
        e.Cancel = true;                   // anything else - the X, Alt+F4 - only hides the window
        Hide();
        // Tell about the tray only once per run, and only when the tracker's mode is not "off".
        if (!toldAboutTray && App.Tracker.Mode != "off")
        {
            toldAboutTray = true;
            App.Tray.Tell(new Notice("Clockade is still running", "The timer keeps going in the tray. Click the Clockade icon to open it."));
        }
    }

    private void FitToScreen()
    {
        var work = SystemParameters.WorkArea;
        // Use at most 94% of the work area and never grow past design size. On a 1280x720 work
        // area: min(1203/1240, 677/820) gives about 0.83, so about 1029 wide.
        var scale = Math.Min(1.0, Math.Min(work.Width * 0.94 / DesignW, work.Height * 0.94 / DesignH));
        Width = DesignW * scale;
        // The title bar stays 36 high; only the rest scales. At 0.83 the height is 36 + 784*0.83,
        // about 687.
        Height = TitleBarH + (DesignH - TitleBarH) * scale;
    }

    // Rounded corners and a light frame from DWM: Windows 11's own look.
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

    private void Win11Look()
    {
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        int rounded = 2;   // round corners
        int dark = 0;      // no dark mode for the frame
        DwmSetWindowAttribute(hwnd, 33, ref rounded, 4);
        DwmSetWindowAttribute(hwnd, 20, ref dark, 4);
    }
}
