using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using AllaVio.Core;
using Microsoft.Win32;

namespace AllaVio;

/// <summary>The start: the saved connection, the API client, the tracker, the window and the tray.</summary>
public partial class App : Application
{
    // The device key, the name and the server's address, in the user's app-data folder.
    private record Saved(string? Key, string? Name, string? Server);

    private static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AllaVio");
    private static readonly string SettingsFile = Path.Combine(Folder, "settings.json");
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
    private const string DefaultServer = "https://timecard.example/api";

    private static Saved saved = new(null, null, null);

    public static ApiClient Api { get; private set; } = null!;
    public static Tracker Tracker { get; private set; } = null!;
    public static MainWindow Shell { get; private set; } = null!;
    public static Tray Tray { get; private set; } = null!;
    public static string? PersonName => saved.Name;
    public static bool Quitting { get; private set; }

    public static DateTimeOffset Now() => DateTimeOffset.Now;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Directory.CreateDirectory(Folder);
        if (File.Exists(SettingsFile))
            saved = JsonSerializer.Deserialize<Saved>(File.ReadAllText(SettingsFile), Web) ?? saved;

        // LP_FAKE=1 runs against the built-in stand-in server.
        if (Environment.GetEnvironmentVariable("LP_FAKE") == "1")
        {
            var server = new FakeServer(Now);
            server.AddSampleReminders();
            Api = new ApiClient(new HttpClient(server), new Uri("https://api.fake/"), saved.Key);
        }
        else
            Api = new ApiClient(new HttpClient { Timeout = TimeSpan.FromSeconds(30) }, new Uri(saved.Server ?? DefaultServer), saved.Key);

        Tracker = new Tracker(Api, Platform.Host(), Path.Combine(Folder, "queue.json"));
        Tray = new Tray();
        Shell = new MainWindow();
        Tracker.Notify += Tray.Tell;
        Tracker.Away += Shell.ShowAway;
        Tracker.StillWorking += ask => { if (ask) StillWorkingBox.Open(); else StillWorkingBox.Shut(); };

        Shell.Show();
        Shell.Go(Api.DeviceKey is null ? "signin" : SetupPage.AllOn ? "today" : "setup");

        var clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        clock.Tick += async (_, _) =>
        {
            await Tracker.Tick();
            // An update installs itself only while the timer isn't running.
            await Updater.Auto(Tracker.Update, Tracker.Mode != "running", Now());
        };
        clock.Start();

        SystemEvents.PowerModeChanged += (_, p) => Dispatcher.Invoke(() => OnPower(p.Mode));
        await Tracker.Resuming();
    }

    private static async void OnPower(PowerModes mode)
    {
        if (mode == PowerModes.Suspend) Tracker.Sleeping();
        else if (mode == PowerModes.Resume) await Tracker.Resuming();
    }

    public static async Task SignedIn(string name)
    {
        Save(saved with { Key = Api.DeviceKey, Name = name });
        await Tracker.Resuming();
        Shell.Go(SetupPage.AllOn ? "today" : "setup");
    }

    public static void SignOut(string message)
    {
        Api.DeviceKey = null;
        Save(saved with { Key = null, Name = null });
        SignInPage.Message = message;
        Shell.Go("signin");
    }

    public static void Quit()
    {
        Quitting = true;
        Shell.Close();
        Tray.Dispose();
        Current.Shutdown();
    }

    private static void Save(Saved settings)
    {
        saved = settings;
        File.WriteAllText(SettingsFile, JsonSerializer.Serialize(saved, Web));
    }
}
