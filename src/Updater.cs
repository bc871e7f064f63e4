using System.Diagnostics;
using System.IO;
using System.Net.Http;
using AllaVio.Core;

namespace AllaVio;

public static class Updater
{
    // Where we are with applying a release.
    public enum Step { Idle, Downloading, Restarting, Failed }
    public static Step State { get; private set; } = Step.Idle;

    // What went wrong the last time, in plain English.
    public static string? Problem { get; private set; }

    public static bool Busy => State is Step.Downloading or Step.Restarting;

    // Failed attempts so far.
    public static int Failures { get; private set; }
    public static bool GaveUp => Failures >= 3;

    static readonly Dictionary<string, DateTimeOffset> autoTried = new();

    // One automatic attempt per version every ten minutes.
    public static async Task Auto(AppRelease? r, bool quiet, DateTimeOffset now)
    {
        var version = r?.Version;
        if (version == null || !quiet || Busy) return;
        if (autoTried.TryGetValue(version, out var tried) &&
            now - tried < TimeSpan.FromMinutes(10)) return;
        autoTried[version] = now;
        await Install(r!);
    }

    public static string Label(string idle) => State switch
    {
        Step.Downloading => "Downloading…",
        Step.Restarting => "Restarting…",
        Step.Failed => "Try again",
        _ => idle,
    };

    public static void Failed(string why)
    {
        Failures++;
        State = Step.Failed;
        Problem = $"The update didn't finish: {why}. Clockade {Tracker.AppVersion} is still working.";
    }

    private sealed class UpdateProblem(string m) : Exception(m);

    public static async Task Install(AppRelease r)
    {
        if (Busy) return;
        Problem = null;

        State = Step.Downloading;
        App.Shell.RefreshPage();

        try
        {
            var want = r.Version;
            if (want is null || !Uri.TryCreate(r.Url, UriKind.Absolute, out var url))
                throw new UpdateProblem("Clockade has no download link for this version yet");
            var file = Path.Combine(Path.GetTempPath(), $"Clockade-{want}.exe");

            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) })
            using (var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
            {
                if (!resp.IsSuccessStatusCode)
                    throw new UpdateProblem($"the download answered {(int)resp.StatusCode}");
                await using (var fs = File.Create(file)) await resp.Content.CopyToAsync(fs);
            }

            var got = FileVersionInfo.GetVersionInfo(file).ProductVersion;
            var gotShort = got?.Split('+')[0];
            if (gotShort != want)
                throw new UpdateProblem($"the download is version {gotShort ?? "unknown"}, not {want}");

            State = Step.Restarting;
            App.Shell.RefreshPage();

            await App.Tracker.SendWaiting();

            Process.Start(new ProcessStartInfo(file, "--update") { UseShellExecute = false });

            // reaches here only if the new one didn't
            await Task.Delay(TimeSpan.FromMinutes(1));
            throw new UpdateProblem("the new version didn't start");
        }
        catch (Exception ex)
        {
            bool quiet = ex is UpdateProblem or HttpRequestException
                or TaskCanceledException;
            Failed(quiet
                ? ex.Message.TrimEnd('.')
                : "the download couldn't be saved ("
                  + ex.Message.TrimEnd('.') + ")");
        }
        App.Shell.RefreshPage();
    }
}
