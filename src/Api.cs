/*
 * Wraps the desktop client's calls to an HTTP server as typed async methods, and writes audit
 * entries to an Excel workbook. Api builds one HttpClient from ClientSettings, with identity
 * headers fixed at construction. Each public method goes through Get, Post, Send or a direct
 * stream read, and each of these hands the response to Check before touching the body, so a
 * non-2xx reply surfaces as ApiException rather than as a JSON error. Send returns a detached
 * JsonElement that callers either read one count property from or deserialize with the web-style
 * options. AuditExport does not use Api; it takes rows already fetched plus the search text that
 * produced them.
 */
namespace MiteRa.Desktop;

using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

/// <summary>
/// Counts returned by the import endpoint; EmailOnly is an optional parameter with a default of 0.
/// </summary>
public sealed record ImportResult(
    int Rows, int MobilesFound, int Inserted, int Updated, int Deactivated, long PurchaseRows, string Error, int EmailOnly = 0);

/// <summary>
/// Carries only a message, which Check takes from the server's "error" field, the status line, or
/// the fixed API-key text.
/// </summary>
public sealed class ApiException(string message) : Exception(message);

/// <summary>
/// Client for the MiteRa HTTP API.
/// Every request carries this user's identity so the server can tell who asked for what.
/// </summary>
public sealed class Api
{
    /// <summary>
    /// One client per Api instance, so the default headers added in the constructor go on every
    /// request, including the installer download.
    /// </summary>
    private readonly HttpClient _http;

    public Api(ClientSettings s)
    {
        _http = new HttpClient
        {
            BaseAddress = new Uri(s.ServerUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromMinutes(10),   // Import can run long.
        };
        // With an empty key no header is sent, and a 401 reply then gets the fixed message in
        // Check.
        if (!string.IsNullOrEmpty(s.ApiKey)) _http.DefaultRequestHeaders.Add("X-Api-Key", s.ApiKey);
        _http.DefaultRequestHeaders.Add("X-Client-User",
            Uri.EscapeDataString(Environment.UserDomainName + "\\" + Environment.UserName));
        _http.DefaultRequestHeaders.Add("X-Client-Machine", Uri.EscapeDataString(Environment.MachineName));
        // Splitting at '+' drops any build-metadata suffix, so a version of the form
        // "number+suffix" is sent as "MiteRa number".
        _http.DefaultRequestHeaders.Add("X-Client-App",
            Uri.EscapeDataString("MiteRa " + System.Windows.Forms.Application.ProductVersion.Split('+')[0]));
    }

    /// <summary>
    /// Reads the whole body as JSON into T; the null-forgiving operator means a literal JSON null
    /// body comes back as null despite the non-nullable type.
    /// </summary>
    private async Task<T> Get<T>(string url)
    {
        using var r = await _http.GetAsync(url);
        await Check(r);
        return (await r.Content.ReadFromJsonAsync<T>())!;
    }

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching; used wherever a JsonElement
    /// from Send is turned into a typed result.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Sends and parses the body once.</summary>
    private async Task<JsonElement> Send(HttpMethod m, string url, object? body = null)
    {
        // A null body sends a request with no content at all, which DELETE and the parameterless
        // POSTs rely on.
        using var req = new HttpRequestMessage(m, url) { Content = body == null ? null : JsonContent.Create(body) };
        using var r = await _http.SendAsync(req);
        await Check(r);
        // An empty reply yields the default JsonElement; GetProperty on it throws, so only callers
        // that ignore the result can accept an empty body.
        string raw = await r.Content.ReadAsStringAsync();
        // Clone copies the root out of the parsed document so the returned element stands on its
        // own.
        return raw.Length == 0 ? default : JsonDocument.Parse(raw).RootElement.Clone();
    }

    /// <summary>Throws ApiException with the server's own error message when the response isn't 2xx.</summary>
    private static async Task Check(HttpResponseMessage r)
    {
        if (r.IsSuccessStatusCode) return;
        // Fallback text built from the status line, e.g. "404 Not Found", kept when the body
        // carries no usable "error".
        string msg = $"{(int)r.StatusCode} {r.ReasonPhrase}";
        try
        {
            // A non-JSON or empty error body throws JsonException, which is swallowed so the
            // status-line message survives; a null "error" value also keeps it.
            using var j = JsonDocument.Parse(await r.Content.ReadAsStringAsync());
            if (j.RootElement.TryGetProperty("error", out var e)) msg = e.GetString() ?? msg;
        }
        catch (JsonException) { }
        // A 401 overrides whatever the server wrote, pointing the user at the key in Settings.
        if (r.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            msg = "The server rejected the API key (Settings).";
        throw new ApiException(msg);
    }

    /// <summary>
    /// Null becomes an empty string, so a parameter is still sent, e.g. "family=", rather than left
    /// out.
    /// </summary>
    private static string Q(string? s) => Uri.EscapeDataString(s ?? "");

    public Task<Status> Status() => Get<Status>("api/status");
    public Task<List<Message>> Messages(long afterVer) => Get<List<Message>>($"api/messages?afterVer={afterVer}");

    /// <summary>
    /// Posts the filter with paging and sort in one body; the defaults fetch the first 5000 rows
    /// from offset 0, ascending.
    /// </summary>
    public async Task<ContactPage> Contacts(ContactFilter f, int limit = 5000, int offset = 0, string? sort = null, bool desc = false)
        => JsonSerializer.Deserialize<ContactPage>(await Send(HttpMethod.Post, "api/contacts/search", new { filter = f, limit, offset, sort, desc }), Json)!;

    public async Task<int> CountContacts(ContactFilter f, string? channel = null)
    {
        // The channel query parameter is always present (empty when null), and the body is the
        // filter itself, not wrapped.
        var j = await Send(HttpMethod.Post, "api/contacts/count?channel=" + Q(channel), f);
        return j.GetProperty("total").GetInt32();
    }

    public Task<Dictionary<string, List<Facet>>> Facets() => Get<Dictionary<string, List<Facet>>>("api/contacts/facets");

    /// <summary>
    /// Both query parameters are always sent, each escaped and empty when null.
    /// </summary>
    public Task<Dictionary<string, List<Facet>>> PurchaseFacets(string? family, string? subfamily)
        => Get<Dictionary<string, List<Facet>>>("api/purchases/facets?family=" + Q(family) + "&subfamily=" + Q(subfamily));

    public Task<List<Purchase>> Purchases(long contactId) => Get<List<Purchase>>($"api/contacts/{contactId}/purchases");

    /// <summary>
    /// Reply bodies of the contact write calls are parsed by Send but discarded.
    /// </summary>
    public Task AddContact(string number, string? name, string? email) => Send(HttpMethod.Post, "api/contacts", new { number, name, email });
    public Task UpdateContact(long id, string number, string? name, string? email)
        => Send(HttpMethod.Put, $"api/contacts/{id}", new { number, name, email });
    public Task DeleteContact(long id) => Send(HttpMethod.Delete, $"api/contacts/{id}");

    /// <summary>
    /// Posts with no body and reads an ImportResult; the 10-minute client timeout is what lets a
    /// long import finish.
    /// </summary>
    public Task<ImportResult> Import() => Post<ImportResult>("api/import");

    // ---- Groups -------------------------------------------------------------
    public Task<List<Group>> Groups() => Get<List<Group>>("api/groups");
    public Task CreateGroup(string name) => Send(HttpMethod.Post, "api/groups", new { name });
    public Task RenameGroup(long id, string name) => Send(HttpMethod.Post, $"api/groups/{id}/rename", new { name });
    public Task DeleteGroup(long id) => Send(HttpMethod.Delete, $"api/groups/{id}");
    public Task<List<Contact>> Members(long id) => Get<List<Contact>>($"api/groups/{id}/members");

    /// <summary>Add an explicit selection OR everything matching a filter.</summary>
    public async Task<int> AddToGroup(long id, long[]? contactIds, ContactFilter? filter)
    {
        // Both fields are serialized, a null one as JSON null; the reply must be an object with an
        // integer "added".
        var j = await Send(HttpMethod.Post, $"api/groups/{id}/add", new { contactIds, filter });
        return j.GetProperty("added").GetInt32();
    }
    /// <summary>
    /// The member to remove is sent in the body, not the path.
    /// </summary>
    public Task RemoveFromGroup(long groupId, long contactId) => Send(HttpMethod.Post, $"api/groups/{groupId}/remove", new { contactId });

    // ---- Send ---------------------------------------------------------------
    public Task SendSingle(string number, string name, string text)
        => Send(HttpMethod.Post, "api/send", new { number, name, text });

    public async Task<int> SendCampaign(string name, string text, long[]? groupIds, ContactFilter? filter = null,
                                        ListRecipient[]? list = null, string? listName = null)
    {
        // Returns the server's "queued" count; the reply must be a JSON object holding it.
        var j = await Send(HttpMethod.Post, "api/campaign", new { name, text, groupIds, filter, list, listName });
        return j.GetProperty("queued").GetInt32();
    }

    public Task<List<Campaign>> Campaigns() => Get<List<Campaign>>("api/campaigns");

    // ---- Email --------------------------------------------------------------
    /// <summary>Whether the email channel is worth showing at all.</summary>
    public Task<EmailStatus> EmailStatus() => Get<EmailStatus>("api/email/status");
    public Task<List<OptOut>> OptOuts() => Get<List<OptOut>>("api/email/optouts");

    public Task<DesktopUpdate> DesktopUpdate() => Get<DesktopUpdate>("api/desktop/update");

    /// <summary>Streams the installer straight to disk - it needs no parsing.</summary>
    public async Task DownloadDesktopInstaller(string path, IProgress<double>? progress = null)
    {
        // ResponseHeadersRead avoids buffering the installer in memory, and Check runs before
        // File.Create, so an error reply creates no file.
        using var r = await _http.GetAsync("api/desktop/installer", HttpCompletionOption.ResponseHeadersRead);
        await Check(r);
        // Without a Content-Length header total stays 0 and no progress is reported.
        long total = r.Content.Headers.ContentLength ?? 0;
        using var src = await r.Content.ReadAsStreamAsync();
        // File.Create truncates any existing file at path.
        using var dst = File.Create(path);
        var buf = new byte[80 * 1024];
        long done = 0;
        int n;
        while ((n = await src.ReadAsync(buf)) > 0)
        {
            await dst.WriteAsync(buf.AsMemory(0, n));
            done += n;
            // Reports a fraction from 0 to 1, e.g. 40960 of 81920 bytes gives 0.5.
            if (total > 0) progress?.Report((double)done / total);
        }
    }

    /// <summary>The full message as it was sent.</summary>
    public Task<MessageContent> MessageContent(long id) => Get<MessageContent>($"api/messages/{id}/content");

    /// <summary>A contact's own message history.</summary>
    public Task<List<Message>> ContactMessages(long contactId) => Get<List<Message>>($"api/contacts/{contactId}/messages");

    /// <summary>The text and HTML one recipient will be sent, as the server merges it.</summary>
    public async Task<Preview> Preview(long contactId, string? text, string? subject, string? html)
        => JsonSerializer.Deserialize<Preview>(
            await Send(HttpMethod.Post, "api/preview", new { contactId, text, subject, html }), Json)!;

    // ---- Settings -----------------------------------------------------------
    public Task<GatewaySettings> GatewaySettings() => Get<GatewaySettings>("api/settings/gateway");
    public Task SaveGatewaySettings(string? host, string? username, string? password)
        => Send(HttpMethod.Post, "api/settings/gateway", new { host, username, password });
    /// <summary>
    /// Posts with no body; the reply is deserialized into TestResult.
    /// </summary>
    public async Task<TestResult> TestGateway()
        => JsonSerializer.Deserialize<TestResult>(await Send(HttpMethod.Post, "api/settings/gateway/test"), Json)!;

    // ---- Settings: Email ------------------------------------------------------
    public Task<EmailSettings> EmailSettings() => Get<EmailSettings>("api/settings/email");
    /// <summary>
    /// Whatever object is given is serialized as the body unchanged.
    /// </summary>
    public Task SaveEmailSettings(object settings) => Send(HttpMethod.Post, "api/settings/email", settings);
    public async Task<TestResult> TestEmail(string to)
        => JsonSerializer.Deserialize<TestResult>(await Send(HttpMethod.Post, "api/settings/email/test", new { to }), Json)!;

    // ---- SMS templates ------------------------------------------------------
    public Task<List<SmsTemplate>> SmsTemplates() => Get<List<SmsTemplate>>("api/sms/templates");
    public Task SaveSmsTemplate(string name, string text) => Send(HttpMethod.Post, "api/sms/templates", new { name, text });
    public Task DeleteSmsTemplate(long id) => Send(HttpMethod.Delete, $"api/sms/templates/{id}");

    public Task<List<EmailTemplateInfo>> Templates() => Get<List<EmailTemplateInfo>>("api/email/templates");

    /// <summary>The list comes without the full template; one template comes whole.</summary>
    public Task<EmailTemplate?> Template(long id) => Get<EmailTemplate?>($"api/email/templates/{id}");
    /// <summary>
    /// Attachments are materialized into an array here, enumerating the sequence once before
    /// serialization.
    /// </summary>
    public Task SaveTemplate(string name, string subject, string html, IEnumerable<EmailFile> attachments)
        => Send(HttpMethod.Post, "api/email/templates",
                new { name, subject, html, attachments = attachments.ToArray() });
    public Task DeleteTemplate(long id) => Send(HttpMethod.Delete, $"api/email/templates/{id}");
    public Task AddOptOut(string email, string? note) => Send(HttpMethod.Post, "api/email/optouts", new { email, note });
    /// <summary>
    /// The address goes in the query string, escaped by Q.
    /// </summary>
    public Task RemoveOptOut(string email) => Send(HttpMethod.Delete, "api/email/optouts?email=" + Q(email));
    /// <summary>One address per line; the reply lists the ones that were added.</summary>
    public async Task<List<OptOut>> AddOptOuts(string text)
        => JsonSerializer.Deserialize<List<OptOut>>(await Send(HttpMethod.Post, "api/email/optouts/add", new { text }), Json)!;
    public Task RemoveOptOuts(string text) => Send(HttpMethod.Post, "api/email/optouts/remove", new { text });

    /// <summary>
    /// One of "to" / groups / filter / list decides who gets it.
    /// </summary>
    public async Task<int> SendEmail(string name, string subject, string html, string? to, string? toName,
                                     long[]? groupIds, ContactFilter? filter, IEnumerable<EmailFile> attachments,
                                     ListRecipient[]? list = null, string? listName = null)
    {
        // Every recipient field is sent, null ones as JSON null; the result is the server's
        // "queued" count.
        var j = await Send(HttpMethod.Post, "api/email",
            new { name, subject, html, to, toName, groupIds, filter, attachments = attachments.ToArray(),
                  list, listName });
        return j.GetProperty("queued").GetInt32();
    }

    /// <summary>The campaign's HTML as the server builds it.</summary>
    public async Task<string> CampaignHtml(long id)
    {
        // Returned as a raw string with no JSON parsing, unlike Send.
        using var r = await _http.GetAsync($"api/campaigns/{id}/html");
        await Check(r);
        return await r.Content.ReadAsStringAsync();
    }

    public Task CancelCampaign(long id) => Send(HttpMethod.Post, $"api/campaigns/{id}/cancel");
    public Task<CampaignDetail> CampaignDetail(long id) => Get<CampaignDetail>($"api/campaigns/{id}");

    // ---- Session ----
    public Task Hello() => Send(HttpMethod.Post, "api/session/hello");
    public Task Bye(string reason) => Send(HttpMethod.Post, "api/session/bye", new { reason });

    /// <summary>
    /// Search is escaped and sent even when empty; limit defaults to 2000.
    /// </summary>
    public Task<List<AuditEntry>> Audit(string search, int limit = 2000)
        => Get<List<AuditEntry>>($"api/audit?search={Q(search)}&limit={limit}");

    /// <summary>
    /// Like Get but a POST with no content; used by Import.
    /// </summary>
    private async Task<T> Post<T>(string url)
    {
        using var r = await _http.PostAsync(url, content: null);
        await Check(r);
        return (await r.Content.ReadFromJsonAsync<T>())!;
    }
}

/// <summary>
/// Exports the audit entries the admin is looking at, so the file answers the question on screen.
/// </summary>
public static class AuditExport
{
    /// <summary>
    /// Builds two sheets, a data sheet with one row per entry under a header row and an info sheet
    /// describing the export, then saves to path.
    /// </summary>
    public static void Write(string path, IReadOnlyList<AuditEntry> rows, string search)
    {
        using var wb = new ClosedXML.Excel.XLWorkbook();
        // "IP" goes in as literal text, while the sheet name and other headers pass through L.T.
        var ws = wb.Worksheets.Add(L.T("Log"));
        string[] headers = [L.T("Time"), L.T("User"), L.T("Computer"), "IP", L.T("App"), L.T("Action"), L.T("Details")];
        for (int c = 0; c < headers.Length; c++) ws.Cell(1, c + 1).Value = headers[c];

        // Row 1 holds headers, so data starts at 2; after the loop r equals rows.Count + 2.
        int r = 2;
        // Each entry fills columns 1 to 7 in header order; a Ts that DateTime.TryParse rejects
        // under the current culture stays text, so column 1 can mix dates and strings.
        foreach (var e in rows)
        {
            // Write it as a real datetime so the column formats and filters properly in Excel
            // instead of being compared as text.
            if (DateTime.TryParse(e.Ts, out var dt))
                ws.Cell(r, 1).Value = dt;
            else
                ws.Cell(r, 1).Value = e.Ts;
            ws.Cell(r, 2).Value = e.User;
            ws.Cell(r, 3).Value = e.Machine;
            ws.Cell(r, 4).Value = e.Ip;
            ws.Cell(r, 5).Value = e.App;
            ws.Cell(r, 6).Value = L.Action(e.Action);   // translated, same as the grid shows
            ws.Cell(r, 7).Value = L.AuditDetails(e.Details);
            r++;
        }

        // The format touches only date cells, so the text header and any unparsed timestamps are
        // unaffected.
        ws.Column(1).Style.DateFormat.Format = "yyyy-mm-dd hh:mm:ss";

        // Bold header on the brand colour, frozen and filterable.
        var header = ws.Row(1);
        header.Style.Font.Bold = true;
        header.Style.Font.FontColor = ClosedXML.Excel.XLColor.White;
        // Theme.Brand is converted through XLColor.FromColor.
        header.Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.FromColor(Theme.Brand);
        ws.SheetView.FreezeRows(1);
        // The filter covers headers plus data, e.g. 3 entries give A1:G4; with no entries it is
        // not set.
        if (rows.Count > 0) ws.Range(1, 1, rows.Count + 1, headers.Length).SetAutoFilter();

        // Only the first six columns autosize; column 7 gets a fixed width below.
        ws.Columns(1, 6).AdjustToContents();
        ws.Column(7).Width = 100;   // the details are wide and would blow the layout out
        ws.Column(7).Style.Alignment.WrapText = true;

        // What this answers, so the file is self-explaining.
        var info = wb.Worksheets.Add(L.T("Info"));
        // The export time is local DateTime.Now, with the same format as the data column.
        info.Cell(1, 1).Value = L.T("Exported"); info.Cell(1, 2).Value = DateTime.Now;
        info.Cell(1, 2).Style.DateFormat.Format = "yyyy-mm-dd hh:mm:ss";
        // An empty search shows a placeholder so the cell is never blank.
        info.Cell(2, 1).Value = L.T("Search"); info.Cell(2, 2).Value = search.Length > 0 ? search : L.T("(none)");
        info.Cell(3, 1).Value = L.T("Entries"); info.Cell(3, 2).Value = rows.Count;
        info.Cell(4, 1).Value = L.T("By"); info.Cell(4, 2).Value = $"{Environment.UserDomainName}\\{Environment.UserName} @ {Environment.MachineName}";
        info.Column(1).Style.Font.Bold = true;
        info.Columns(1, 2).AdjustToContents();

        wb.SaveAs(path);
    }
}
