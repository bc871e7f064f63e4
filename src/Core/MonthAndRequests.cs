/*
 * Record types carrying a month's day rows and leave totals, plus lists of time and leave
 * requests, for System.Text.Json serialization.
 */
using System.Text.Json.Serialization;

namespace AllaVio.Core;

/// <summary>
/// Only properties marked with JsonPropertyName get a JSON name different from their own; for
/// example, LeaveUsed is written and read as "spent". The trailing optional members default to null
/// when a constructor call leaves them out.
/// </summary>
public record DaysReply(
    string Month,
    [property: JsonPropertyName("firstDate")] string From,
    [property: JsonPropertyName("lastDate")] string To,
    DayRow[] Days,
    [property: JsonPropertyName("allowance")] double LeaveAllowance,
    [property: JsonPropertyName("spent")] double LeaveUsed,
    [property: JsonPropertyName("left")] double LeaveLeft,
    double LeaveOver,
    double PendingLeave,
    [property: JsonPropertyName("shift")] int NeededMinutesPerDay,
    [property: JsonPropertyName("scrum")] LateRule? LateRule = null,
    int? LateCounted = null,
    int? LateFree = null,
    [property: JsonPropertyName("booked")] LeavePart[]? LeaveParts = null);
public record TimeRequestRow(string Id, string Date, string Start, string End, string Reason, string Status, string? AdminNote = null);
public record LeaveRequestRow(
    string Id,
    string Type,
    string StartDate,
    string EndDate,
    double? Days,
    string Reason,
    string Status,
    string? AdminNote = null,
    double? Hours = null,
    double? PaidDays = null,
    double? UnpaidDays = null);
/// <summary>
/// Generic wrapper that gives both request row types one shape: a single Requests array.
/// </summary>
public record RequestList<T>(T[] Requests);
