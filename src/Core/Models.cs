using System;
using System.Text.Json.Serialization;

namespace AllaVio.Core
{
    /// <summary>What the timer is doing now, as the server reports it.</summary>
    public record TimerState(
        string Mode,
        [property: JsonPropertyName("open")] bool Running,
        SessionRef Session,
        [property: JsonPropertyName("totalSeconds")] int TodaySeconds,
        string ServerTime,
        bool? Resumed = null,
        string BreakKind = null,
        string Until = null,
        int? Accepted = null,
        string Reason = null);

    /// <summary>The open work session.</summary>
    public record SessionRef(string Id, string Start);

    /// <summary>Office and lunch hours.</summary>
    public record Timings(
        [property: JsonPropertyName("start")] string OfficeStart,
        [property: JsonPropertyName("end")] string OfficeEnd,
        string LunchStart,
        string LunchEnd,
        [property: JsonPropertyName("enabled")] bool LunchAuto,
        string Change = null);

    /// <summary>A kind of break and how long it may last.</summary>
    public record BreakRule(
        string Kind,
        int Minutes,
        string Name = null,
        [property: JsonPropertyName("counting")] string Pay = null,
        [property: JsonPropertyName("writeReason")] bool? Write = null)
    {
        /// <summary>True for a break that is taken for a stated reason.</summary>
        public bool IsReason => Kind.StartsWith("r:");
    }

    /// <summary>Checks a written break reason.</summary>
    public static class Written
    {
        /// <summary>
        /// This sample passes both rules, with 39 characters and 7 words.
        /// </summary>
        public const string Example = "Meeting with Dana about the client logo";

        /// <summary>Returns what is wrong with the text, or null when it will do.</summary>
        public static string Problem(string text)
        {
            // A null text counts as empty, so it gets the same message instead of throwing.
            string trimmed = (text ?? "").Trim();
            // Both rules must hold on the trimmed text: at least 20 characters and at least three
            // words. A null separator splits on any whitespace, and dropping empty entries keeps
            // runs of spaces from counting as words. For example, "Call with team" has three words
            // but only 14 characters, so it fails.
            if (trimmed.Length < 20 || trimmed.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Length < 3)
            {
                return "Say who with and what about, in a few more words.";
            }
            return null;
        }
    }

    /// <summary>A published version of the app.</summary>
    public record AppRelease(string Version, string Url, [property: JsonPropertyName("min")] string MinVersion = null);

    /// <summary>A span of time in which screenshots are taken.</summary>
    public record ShotWindow([property: JsonPropertyName("startedAt")] string From, [property: JsonPropertyName("endsAt")] string To);
}
