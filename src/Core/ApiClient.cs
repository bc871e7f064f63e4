using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AllaVio.Core;

/// <summary>
/// The web server's one API address: every call is a POST of <c>{ action, … }</c>, and every call but
/// pair carries the device key. A failed call throws <see cref="ApiException"/>.
/// </summary>
public class ApiClient(HttpClient http, Uri address, string? deviceKey = null)
{
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    /// <summary>Null until this laptop is paired; set to null when it is disconnected.</summary>
    public string? DeviceKey { get; set; } = deviceKey;

    /// <summary>Pairs the laptop with a 6-digit code, keeps the key and gives the person's name.</summary>
    public async Task<string> Pair(string code, string machine)
    {
        var reply = await Post<PairReply>("pair", new { code, machine });
        DeviceKey = reply.Key;
        return reply.Name;
    }

    private record PairReply(string Key, string Name);

    public Task<ServerConfig> Config() => Post<ServerConfig>("config");
    public Task<TimerState> Start() => Post<TimerState>("start");
    public Task<TimerState> Stop(string? note) => Post<TimerState>("stop", new { note });
    public Task<TimerState> Break(string kind, string? note) => Post<TimerState>("break", new { kind, note });
    public Task<TimerState> Heartbeat(int idleSeconds, Dictionary<string, int>? input) => Post<TimerState>("heartbeat", new { idleSeconds, input });
    public Task<TimerState> Sync(IEnumerable<OfflineEvent> events) => Post<TimerState>("sync", new { events });
    public Task<TodayReply> Today() => Post<TodayReply>("today");
    public Task<ReminderList> ReminderDone(string id, string? text) => Post<ReminderList>("reminder-done", new { id, text });

    /// <summary>A month's days, "yyyy-MM"; left out, the current month.</summary>
    public Task<DaysReply> Days(string? month = null) => Post<DaysReply>("days", new { month });

    public Task<LeaveDays> LeaveDays(string type, string startDate, string endDate, int? hours) =>
        Post<LeaveDays>("leave-days", new { type, startDate, endDate, hours });
    public Task<RequestList<LeaveRequestRow>> LeaveRequests() => Post<RequestList<LeaveRequestRow>>("leave-requests");
    public Task<LeaveRequestRow> AskLeave(string type, string startDate, string endDate, string reason, int? hours) =>
        Post<LeaveRequestRow>("leave-request", new { type, startDate, endDate, reason, hours });

    public Task<RequestList<TimeRequestRow>> TimeRequests() => Post<RequestList<TimeRequestRow>>("time-requests");
    public Task<GapsReply> MissingGaps(string date) => Post<GapsReply>("missing-gaps", new { date });
    public Task<TimeRequestRow> AddTime(string date, string start, string end, string reason) =>
        Post<TimeRequestRow>("time-request", new { date, start, end, reason });

    /// <summary>Withdraws a request that still waits; kind is "leave" or "time".</summary>
    public Task<Withdrawn> CancelRequest(string kind, string id) => Post<Withdrawn>("cancel-request", new { kind, id });

    private async Task<T> Post<T>(string action, object? fields = null)
    {
        var body = fields is null ? new JsonObject() : JsonSerializer.SerializeToNode(fields, Web)!.AsObject();
        body["action"] = action;
        using var request = new HttpRequestMessage(HttpMethod.Post, address)
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        if (action != "pair" && DeviceKey is not null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", DeviceKey);

        HttpResponseMessage response;
        try { response = await http.SendAsync(request); }
        // No answer at all: the connection failed or timed out.
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            throw new ApiException(ApiProblem.Offline, "No internet.");
        }

        using (response)
        {
            var text = await response.Content.ReadAsStringAsync();
            if (response.IsSuccessStatusCode)
                return JsonSerializer.Deserialize<T>(text, Web)!;
            var problem = response.StatusCode switch
            {
                HttpStatusCode.Unauthorized => ApiProblem.NotConnected,
                HttpStatusCode.Conflict => ApiProblem.NotYet,
                _ => ApiProblem.Server,
            };
            throw new ApiException(problem, Message(text) ?? $"The server answered {(int)response.StatusCode}.");
        }
    }

    private static string? Message(string text)
    {
        try { return JsonNode.Parse(text)?["message"]?.GetValue<string>(); }
        catch (Exception e) when (e is JsonException or InvalidOperationException) { return null; }
    }
}
