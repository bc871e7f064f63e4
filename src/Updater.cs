using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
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
            // The version is only what the file says of itself; the signature shows who made it.
            if (!SignedLikeThis(file))
                throw new UpdateProblem("the download isn't signed by the maker of this version");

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

    // Windows must find the file's Authenticode signature intact and trusted, and its signer must
    // be the one that signed this build, so an altered file or another maker's is never started.
    static bool SignedLikeThis(string file)
    {
        var path = Marshal.StringToHGlobalUni(file);
        var info = Marshal.AllocHGlobal(Marshal.SizeOf<TrustFile>());
        try
        {
            Marshal.StructureToPtr(new TrustFile { Size = Marshal.SizeOf<TrustFile>(), Path = path }, info, false);
            // WINTRUST_ACTION_GENERIC_VERIFY_V2, with no UI (2) and one file (1).
            var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
            var data = new TrustData { Size = Marshal.SizeOf<TrustData>(), Ui = 2, Choice = 1, File = info };
            if (WinVerifyTrust(IntPtr.Zero, ref action, ref data) != 0) return false;
            // .NET has no other way to read a file's signer.
#pragma warning disable SYSLIB0057
            return X509Certificate.CreateFromSignedFile(file).Subject
                == X509Certificate.CreateFromSignedFile(Environment.ProcessPath!).Subject;
#pragma warning restore SYSLIB0057
        }
        catch (CryptographicException)
        {
            return false; // this build carries no signature to compare with
        }
        finally
        {
            Marshal.FreeHGlobal(info);
            Marshal.FreeHGlobal(path);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct TrustFile { public int Size; public IntPtr Path, Handle, Subject; }

    [StructLayout(LayoutKind.Sequential)]
    private struct TrustData
    {
        public int Size; public IntPtr Policy, Sip; public int Ui, Revocation, Choice; public IntPtr File;
        public int StateAction; public IntPtr State, Url; public int ProvFlags, UiContext; public IntPtr Settings;
    }

    [DllImport("wintrust.dll")]
    private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);
}
