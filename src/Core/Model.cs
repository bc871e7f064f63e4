using System.Text.Json.Serialization;

namespace AllaVio.Core;

// How a leave request breaks into paid and unpaid days
public record LeaveDays(double Days, double PaidDays, double UnpaidDays,
    string UnpaidFrom = null, [property: JsonPropertyName("already")] string Notice = null, string Clash = null,
    [property: JsonPropertyName("limit")] int NoticeHours = 24, [property: JsonPropertyName("left")] double LeftThisMonth = 0, string[] Types = null,
    [property: JsonPropertyName("warn")] string Late = null)
{
    /// <summary>
    /// Text for the whole request, built the same way as any split passed to SplitText.
    /// </summary>
    public string Split => SplitText(PaidDays, UnpaidDays);

    /// <summary>
    /// A paid part of zero or less gives "All unpaid" even when unpaid is also zero; unpaid of zero
    /// or less wins first, so 0 and 0 reads "All free (paid)".
    /// </summary>
    public static string SplitText(double paid, double unpaid) =>
        unpaid <= 0 ? "All free (paid)"
        : paid <= 0 ? "All unpaid (" + N(unpaid) + ")"
        : N(paid) + " free, " + N(unpaid) + " unpaid";

    /// <summary>
    /// Rounds to two places with a dot decimal, so 1.005 shows as "1 days" while only an exact 1
    /// takes "day".
    /// </summary>
    internal static string N(double n) =>
        Math.Round(n, 2).ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + (n == 1 ? "day" : "days");
}

// A chunk of unused clock time
public record Gap(string Start, string End, int Minutes);

// The server's answer for the gaps endpoint.
public record GapsReply(string Date, Gap[] Gaps, [property: JsonPropertyName("minutes")] int Room, [property: JsonPropertyName("reason")] string Off = null);

// The server's answer for the withdraw endpoint.
public record Withdrawn(string Id, [property: JsonPropertyName("ok")] bool WasWithdrawn);

// One timer event kept while offline, sent later with sync.
public record OfflineEvent(string Type, string At, string Note = null, string Kind = null);
