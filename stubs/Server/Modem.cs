// Stand-in for the SMS modem (a Teltonika TRB140 that the server drives over the network): it sends the pending SMS
// one at a time at a steady pace (a number that is not a Greek mobile 69… fails), answers GET /modem/status with the
// SMS in its memory, and takes an incoming SMS at POST /modem/incoming {"number":"+306912345678","text":"…"}.
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MiteRa.Server;

public sealed record SmsIn(string? Number, string? Text);

public sealed class Modem : BackgroundService
{
    static int _memory;   // the incoming SMS the modem holds

    public static void Map(WebApplication app)
    {
        app.MapGet("/modem/status", () => new { memory = _memory });
        app.MapPost("/modem/incoming", (SmsIn m) =>
        {
            if (string.IsNullOrWhiteSpace(m.Number) || string.IsNullOrEmpty(m.Text)) return Results.BadRequest(new { error = "number and text" });
            Interlocked.Increment(ref _memory);
            S.Incoming(m.Number, m.Text);
            return Results.Ok();
        });
    }

    /// <summary>Asks the modem at the saved address for its status: the SMS in its memory, or why it did not answer.</summary>
    public static async Task<(int Memory, string? Error)> Probe(string host)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            var j = await http.GetFromJsonAsync<JsonElement>((host.Contains("://") ? host : "http://" + host).TrimEnd('/') + "/modem/status");
            return (j.GetProperty("memory").GetInt32(), null);
        }
        catch (Exception e) { return (0, e.Message); }
    }

    /// <summary>The status line follows the link to the modem; a change is logged.</summary>
    public static void Link(string host, string? error)
    {
        var (state, text) = error is null ? ("ok", $"Connected to modem {host} · watching for SMS") : ("error", $"Modem {host} not reachable: {error}");
        if (text == S.ModemText) return;
        (S.ModemState, S.ModemText) = (state, text);
        S.Log(null, error is null ? "gateway.connect" : "gateway.disconnect", text);
    }

    protected override async Task ExecuteAsync(CancellationToken stop)
    {
        string probed = "";
        var nextProbe = DateTime.MinValue;
        while (!stop.IsCancellationRequested)
        {
            await Task.Delay(300, stop);
            var host = S.GwHost;
            if (host.Length > 0 && (host != probed || DateTime.Now > nextProbe))
            {
                (probed, nextProbe) = (host, DateTime.Now.AddSeconds(10));
                var (_, error) = await Probe(host);
                await S.Gate.WaitAsync(stop);
                try { if (host == S.GwHost) Link(host, error); } finally { S.Gate.Release(); }
            }
            await S.Gate.WaitAsync(stop);
            try
            {
                if (S.NextPending("sms") is { } r)
                    S.Done(r, Regex.IsMatch(r.To, @"^69\d{8}$") ? null : "Not a valid Greek mobile (69…).");
            }
            finally { S.Gate.Release(); }
        }
    }
}
