// Stand-in for the HTTP server that src/Api.cs talks to: every path, body and reply of Api, state in memory.
// Start: dotnet run --project stubs/Server -- --key SECRET [--urls http://127.0.0.1:5091] [--mail DIR] [--erp FILE] [--installers DIR]
using System.Text.Json;
using MiteRa.Desktop;
using MiteRa.Server;
using static MiteRa.Server.S;

// Unlike the real transports named for the hosted services, nothing sent here leaves the machine.
// Email is written as .eml files into the mail folder, and an SMS passes or fails on a pattern
// check of its number alone.
var builder = WebApplication.CreateBuilder(args);
var cfg = builder.Configuration;
var key = cfg["key"] is { Length: > 0 } k ? k : throw new InvalidOperationException("Start the server stand-in with --key API-KEY.");
builder.WebHost.UseUrls(cfg["urls"] ?? "http://127.0.0.1:5091");
builder.Services.AddHostedService<Modem>();
builder.Services.AddHostedService<Mail>();
var app = builder.Build();
var root = AppContext.BaseDirectory;   // the build copies erp-export.json and installers/ there
ErpFile = Path.GetFullPath(cfg["erp"] ?? Path.Combine(root, "erp-export.json"));
MailDir = Path.GetFullPath(cfg["mail"] ?? Path.Combine(Path.GetTempPath(), "server-mail"));
Installers = Path.GetFullPath(cfg["installers"] ?? Path.Combine(root, "installers"));
Directory.CreateDirectory(MailDir);
Log(null, "server.start", "service started");
var nightly = Import();   // the contacts are there from the start, as after the server's nightly import
Log(null, "import", "nightly: " + Report(nightly));
app.Lifetime.ApplicationStopping.Register(() => Log(null, "server.stop", "service stopping"));

// The API key, then one request at a time (the modem and mail loops take the same gate).
app.Use(async (x, next) =>
{
    if (x.Request.Path.StartsWithSegments("/modem/status")) { await next(); return; }
    await Gate.WaitAsync();
    try
    {
        if (x.Request.Path.StartsWithSegments("/api") && x.Request.Headers["X-Api-Key"] != key)
        {
            Log(x, "rejected", $"wrong or missing API key: {x.Request.Method} {x.Request.Path}");
            x.Response.StatusCode = 401;
            await x.Response.WriteAsJsonAsync(new { error = "wrong or missing API key" });
            return;
        }
        await next();
    }
    finally { Gate.Release(); }
});

static string Report(ImportResult r) => r.Error
    ?? $"{r.Rows} customers, {r.MobilesFound} mobiles, {r.Inserted} new, {r.Updated} updated, {r.Deactivated} deactivated, {r.PurchaseRows} purchase rows";
static IResult Err(string error, int status = 400) => Results.Json(new { error }, statusCode: status);
static string Trim(string? s) => s?.Trim() ?? "";
IResult NoContact() => Err("Contact not found.", 404);
IResult NoCampaign() => Err("Campaign not found.", 404);

string Whom(string name, int n, long[]? groupIds, ContactFilter? f, ListRecipient[]? list, string? listName, bool email, int skipped) =>
    $"«{name}» to {n} recipients"
    + (groupIds is { Length: > 0 } ? ", groups " + string.Join(", ", Groups.Where(g => groupIds.Contains(g.Id)).Select(g => g.Name)) : "")
    + (f is not null ? ", filter " + Describe(f) : "")
    + (list is not null ? $", Excel list «{listName}» ({n} {(email ? "addresses" : "mobiles")}" : "")
    + (skipped > 0 ? $", {skipped} on the do-not-email list skipped" : "") + (list is not null ? ")" : "");

// ---- status, session, log -------------------------------------------------------------------
app.MapGet("/api/status", () => new Status(ModemState, ModemText, Contacts.Count(c => c.Active),
    Camps.Sum(c => c.Rcpts.Count(r => r.Status == "pending")), Installer()?.Version.ToString()));
app.MapPost("/api/session/hello", (HttpContext x) =>
{
    Sessions[User(x) + "@" + x.Request.Headers["X-Client-Machine"]] = DateTime.Now;
    Log(x, "client.connect", "app started");
});
app.MapPost("/api/session/bye", (HttpContext x, ReasonBody b) =>
{
    var since = Sessions.Remove(User(x) + "@" + x.Request.Headers["X-Client-Machine"], out var t) ? DateTime.Now - t : (TimeSpan?)null;
    Log(x, "client.disconnect", Trim(b.Reason) + (since is { } d ? $"; connected {(int)d.TotalHours}h {d.Minutes:00}m" : ""));
});
app.MapGet("/api/audit", (string? search, int? limit) => Audit.AsEnumerable().Reverse()
    .Where(a => string.IsNullOrWhiteSpace(search) || new[] { a.User, a.Machine, a.Ip, a.Action, a.Details }
        .Any(v => v.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase)))
    .Take(limit ?? 2000).ToList());

// ---- messages --------------------------------------------------------------------------------
app.MapGet("/api/messages", (long afterVer) => Messages.Where(m => m.Ver > afterVer).OrderBy(m => m.Ver).ToList());
app.MapGet("/api/messages/{id:long}/content", (long id) =>
{
    if (Messages.FirstOrDefault(m => m.Id == id) is not { } m) return Err("Message not found.", 404);
    var (html, files) = Content.GetValueOrDefault(id, ("", []));
    return Results.Ok(new MessageContent(m.Id, Owner(m.Channel, m.Number)?.Code ?? "", m.Ts, m.Direction, m.Channel, m.Number, m.Name,
        m.Text, m.Status, m.Extra, Camps.FirstOrDefault(c => c.Id == m.CampaignId)?.Name ?? "", m.By, html, files));
});

// ---- contacts ----------------------------------------------------------------------------------
app.MapPost("/api/contacts/search", (SearchBody b) =>
{
    var all = Match(b.Filter).ToList();
    return new ContactPage(all.Count, Sort(all, b.Sort, b.Desc).Skip(b.Offset).Take(b.Limit).Select(Out).ToList());
});
app.MapPost("/api/contacts/count", (string? channel, ContactFilter f) => new
{
    total = Match(f).Count(c => channel switch
    {
        "sms" => c.Number.Length > 0, "email" => c.Email.Length > 0 && OptedOut(c.Email) is null, _ => true,
    }),
});
app.MapGet("/api/contacts/facets", Facets);
app.MapGet("/api/purchases/facets", (string? family, string? subfamily) =>
    PurchaseFacets(string.IsNullOrEmpty(family) ? null : family, string.IsNullOrEmpty(subfamily) ? null : subfamily));
app.MapGet("/api/contacts/{id:long}/purchases", (long id) => ById(id) is null ? NoContact() : Results.Ok(Purchases(id)));
app.MapGet("/api/contacts/{id:long}/messages", (long id) => ById(id) is not { } c ? NoContact() : Results.Ok(Messages
    .Where(m => m.Channel == "email" ? c.Email.Length > 0 && Same(m.Number, FirstEmail(c.Email)) : c.Number.Length > 0 && m.Number == c.Number)
    .OrderByDescending(m => m.Id).ToList()));

IResult? CheckContact(ContactBody b, long id, out string number, out string email)
{
    number = b.Number is { Length: > 0 } raw && raw.Trim().Length > 0 ? Normalize(raw) ?? "?" : "";
    email = Trim(b.Email);
    if (number == "?") return Err("Not a valid Greek mobile (69…).");
    if (email.Length > 0 && !LooksLikeEmail(email)) return Err("Not a valid email address.");
    if (number.Length == 0 && email.Length == 0) return Err("Not a valid Greek mobile (69…).");
    var n = number;
    if (n.Length > 0 && Contacts.FirstOrDefault(c => c.Number == n && c.Id != id) is { } d)
        return Err(id == 0 ? $"This number is already in the contacts as «{d.Name}». "
            + (d.Source == "manual" ? "Edit that contact instead." : "ERP contacts are changed in the ERP.")
            : $"This number already belongs to «{d.Name}».", 409);
    return null;
}
app.MapPost("/api/contacts", (HttpContext x, ContactBody b) =>
{
    if (CheckContact(b, 0, out var number, out var email) is { } bad) return bad;
    var c = new Contact(Next(), number, Trim(b.Name), "", "manual", User(x), true, DateTime.Today.ToString("yyyy-MM-dd"), "", email,
        "", "", "", "", "", "", "", "", "", "", "", "", true, "", "", "", 0, 0);
    Contacts.Add(c);
    Log(x, "contact.add", $"{number} «{c.Name}» {email}".Trim());
    return Results.Ok();
});
app.MapPut("/api/contacts/{id:long}", (HttpContext x, long id, ContactBody b) =>
{
    if (ById(id) is not { } old) return NoContact();
    if (old.Source != "manual") return Err("ERP contacts are changed in the ERP.");
    if (CheckContact(b, id, out var number, out var email) is { } bad) return bad;
    Contacts[Contacts.IndexOf(old)] = old with { Number = number, Name = Trim(b.Name), Email = email };
    Log(x, "contact.edit", $"«{old.Name}» {old.Number} {old.Email} → «{Trim(b.Name)}» {number} {email}");
    return Results.Ok();
});
app.MapDelete("/api/contacts/{id:long}", (HttpContext x, long id) =>
{
    if (ById(id) is not { } c) return NoContact();
    if (c.Source != "manual") return Err("ERP contacts are changed in the ERP.");
    Contacts.Remove(c);
    foreach (var g in Groups) g.Members.Remove(id);
    Log(x, "contact.delete", $"«{c.Name}» {c.Number} {c.Email}".Trim());
    return Results.Ok();
});
app.MapPost("/api/import", (HttpContext x) =>
{
    var r = Import();
    Log(x, "import", Report(r));
    return r;
});

// ---- groups ------------------------------------------------------------------------------------
app.MapGet("/api/groups", () => Groups.OrderBy(g => g.Name, GrOrder).Select(g => new Group(g.Id, g.Name, g.Created, g.Members.Count)).ToList());
app.MapPost("/api/groups", (HttpContext x, NameBody b) =>
{
    if (Trim(b.Name).Length == 0) return Err("Give the group a name.");
    Groups.Add(new Grp { Id = Next(), Name = Trim(b.Name), Created = Now() });
    Log(x, "group.create", $"«{Trim(b.Name)}»");
    return Results.Ok();
});
app.MapPost("/api/groups/{id:long}/rename", (HttpContext x, long id, NameBody b) =>
{
    if (Groups.FirstOrDefault(g => g.Id == id) is not { } g) return Err("Group not found.", 404);
    if (Trim(b.Name).Length == 0) return Err("Give the group a name.");
    Log(x, "group.rename", $"«{g.Name}» → «{Trim(b.Name)}»");
    g.Name = Trim(b.Name);
    return Results.Ok();
});
app.MapDelete("/api/groups/{id:long}", (HttpContext x, long id) =>
{
    if (Groups.FirstOrDefault(g => g.Id == id) is not { } g) return Err("Group not found.", 404);
    Groups.Remove(g);
    Log(x, "group.delete", $"«{g.Name}» ({g.Members.Count} members)");
    return Results.Ok();
});
app.MapGet("/api/groups/{id:long}/members", (long id) => Groups.FirstOrDefault(g => g.Id == id) is not { } g ? Err("Group not found.", 404)
    : Results.Ok(Sort(g.Members.Select(ById).OfType<Contact>(), "name", false).Select(Out).ToList()));
app.MapPost("/api/groups/{id:long}/add", (HttpContext x, long id, AddBody b) =>
{
    if (Groups.FirstOrDefault(g => g.Id == id) is not { } g) return Err("Group not found.", 404);
    var ids = b.ContactIds?.Where(i => ById(i) is not null).ToList() ?? Match(b.Filter).Select(c => c.Id).ToList();
    var added = ids.Distinct().Count(i => !g.Members.Contains(i));
    g.Members.AddRange(ids.Distinct().Where(i => !g.Members.Contains(i)).ToList());
    Log(x, "group.add", $"«{g.Name}» +{added} " + (b.ContactIds is not null ? $"(selected {ids.Count})" : $"(filter: {Describe(b.Filter)})"));
    return Results.Ok(new { added });
});
app.MapPost("/api/groups/{id:long}/remove", (HttpContext x, long id, IdBody b) =>
{
    if (Groups.FirstOrDefault(g => g.Id == id) is not { } g) return Err("Group not found.", 404);
    g.Members.Remove(b.ContactId);
    Log(x, "group.remove", $"«{g.Name}» −«{ById(b.ContactId)?.Name}» {ById(b.ContactId)?.Number}");
    return Results.Ok();
});

// ---- sending -------------------------------------------------------------------------------
app.MapPost("/api/send", (HttpContext x, SingleBody b) =>
{
    if (string.IsNullOrWhiteSpace(b.Text)) return Err("Message is empty.");
    var number = Normalize(b.Number) ?? Trim(b.Number);
    if (number.Length == 0) return Err("Not a valid Greek mobile (69…).");
    NewCampaign(x, "Single message", b.Text, "sms", [(number, Trim(b.Name), ByNumber(number))]);
    Log(x, "sms.send", $"to {number}: {b.Text}");
    return Results.Ok();
});
app.MapPost("/api/campaign", (HttpContext x, CampaignBody b) =>
{
    if (string.IsNullOrWhiteSpace(b.Text)) return Err("Message is empty.");
    var t = Targets(false, b.GroupIds, b.Filter, b.List);
    if (t.Count == 0) return Err("No recipients.");
    var name = Trim(b.Name) is { Length: > 0 } n ? n : "Campaign " + Now();
    NewCampaign(x, name, b.Text, "sms", t);
    Log(x, "campaign.start", Whom(name, t.Count, b.GroupIds, b.Filter, b.List, b.ListName, false, 0));
    return Results.Ok(new { queued = t.Count });
});
app.MapPost("/api/email", (HttpContext x, EmailBody b) =>
{
    if (EmailProblem() is { Length: > 0 } problem) return Err(problem);
    if (string.IsNullOrWhiteSpace(b.Subject)) return Err("The email has no subject.");
    if (string.IsNullOrWhiteSpace(b.Html)) return Err("The email is empty.");
    var files = (b.Attachments ?? []).ToList();
    try { files.ForEach(f => Convert.FromBase64String(f.Data)); } catch (FormatException) { return Err("An attachment could not be read."); }
    var name = Trim(b.Name) is { Length: > 0 } n ? n : "Single message";
    if (Trim(b.To) is { Length: > 0 } to)
    {
        if (!LooksLikeEmail(to)) return Err("Not a valid email address.");
        if (OptedOut(to) is not null) return Err("This address asked not to receive emails (do-not-email list).");
        NewCampaign(x, name, b.Subject, "email", [(to, Trim(b.ToName), ByEmail(to))], b.Html, files);
        Log(x, "email.send", $"to {to}: «{b.Subject}»");
        return Results.Ok(new { queued = 1 });
    }
    var all = Targets(true, b.GroupIds, b.Filter, b.List);
    var t = all.Where(r => OptedOut(r.To) is null).ToList();
    if (t.Count == 0) return Err(all.Count > 0 && b.List is not null ? "All addresses in the list are on the do-not-email list." : "No recipients with an email address.");
    NewCampaign(x, name, b.Subject, "email", t, b.Html, files);
    Log(x, "campaign.start", Whom(name, t.Count, b.GroupIds, b.Filter, b.List, b.ListName, true, all.Count - t.Count));
    return Results.Ok(new { queued = t.Count });
});
app.MapPost("/api/preview", (PreviewBody b) => ById(b.ContactId) is not { } c ? NoContact() : Results.Ok(new Preview(
    Merge(b.Text ?? "", c, "", c.Number, false), Merge(b.Subject ?? "", c, "", c.Email, false),
    EmailHtml(b.Html ?? "", c, "", FirstEmail(c.Email)))));

// ---- campaigns -----------------------------------------------------------------------------
app.MapGet("/api/campaigns", () => Camps.AsEnumerable().Reverse().Select(View).ToList());
app.MapGet("/api/campaigns/{id:long}", (long id) => Camps.FirstOrDefault(c => c.Id == id) is not { } c ? NoCampaign()
    : Results.Ok(new CampaignDetail(View(c), c.Rcpts.Select(r => new Recipient(r.To, r.Name, r.Status, r.Attempts, r.Error, r.Queued, r.SentAt)).ToList(),
        c.Channel == "email" ? c.Files.Select(f => new CampaignFile(f.FileName, Convert.FromBase64String(f.Data).Length)).ToList() : null)));
app.MapGet("/api/campaigns/{id:long}/html", (long id) => Camps.FirstOrDefault(c => c.Id == id) is not { } c ? NoCampaign()
    : Results.Content(c.Html, "text/html; charset=utf-8"));
app.MapPost("/api/campaigns/{id:long}/cancel", (HttpContext x, long id) =>
{
    if (Camps.FirstOrDefault(c => c.Id == id) is not { } c) return NoCampaign();
    var pending = c.Rcpts.Where(r => r.Status == "pending").ToList();
    pending.ForEach(r => r.Status = "cancelled");
    c.Cancelled |= pending.Count > 0;
    Log(x, "campaign.cancel", $"«{c.Name}» (#{c.Id}): {pending.Count} not sent, {c.Rcpts.Count(r => r.Status is "sent" or "failed")} already sent");
    return Results.Ok();
});

// ---- templates -----------------------------------------------------------------------------
app.MapGet("/api/sms/templates", () => SmsTpls.OrderBy(t => t.Name, GrOrder).Select(t => new SmsTemplate(t.Id, t.Name, t.Text, t.Updated, t.By)).ToList());
app.MapGet("/api/email/templates", () => EmailTpls.OrderBy(t => t.Name, GrOrder).Select(t => new EmailTemplateInfo(t.Id, t.Name, t.Subject,
    t.Updated, t.By, t.Files.Count, System.Text.Encoding.UTF8.GetByteCount(t.Text) + t.Files.Sum(f => (long)Convert.FromBase64String(f.Data).Length))).ToList());
app.MapGet("/api/email/templates/{id:long}", (long id) => EmailTpls.FirstOrDefault(t => t.Id == id) is { } t
    ? new EmailTemplate(t.Id, t.Name, t.Subject, t.Text, t.Files) : null);
IResult SaveTpl(HttpContext x, List<Tpl> list, string action, string? name, string subject, string text, EmailFile[]? files)
{
    name = Trim(name);
    if (name.Length == 0) return Err("Give the template a name.");
    if (name.Length > 100) return Err("The template name is too long.");
    if (text.Trim().Length == 0) return Err(action == "sms.template" ? "Message is empty." : "The email is empty.");
    try { foreach (var f in files ?? []) Convert.FromBase64String(f.Data); } catch (FormatException) { return Err("An attachment could not be read."); }
    var t = list.FirstOrDefault(t => t.Name == name);
    var verb = t is null ? "saved" : "replaced";
    if (t is null) list.Add(t = new Tpl { Id = Next(), Name = name });
    (t.Subject, t.Text, t.Files, t.Updated, t.By) = (subject, text, (files ?? []).ToList(), Now(), User(x));
    Log(x, action, $"«{name}» (#{t.Id}) {verb}: " + (action == "sms.template" ? $"«{text}»" : $"subject «{subject}»"));
    return Results.Ok();
}
IResult DeleteTpl(HttpContext x, List<Tpl> list, string action, long id)
{
    if (list.FirstOrDefault(t => t.Id == id) is not { } t) return Err("Template not found.", 404);
    list.Remove(t);
    Log(x, action, $"«{t.Name}» (#{t.Id}) deleted");
    return Results.Ok();
}
app.MapPost("/api/sms/templates", (HttpContext x, SmsTplBody b) => SaveTpl(x, SmsTpls, "sms.template", b.Name, "", b.Text ?? "", null));
app.MapDelete("/api/sms/templates/{id:long}", (HttpContext x, long id) => DeleteTpl(x, SmsTpls, "sms.template", id));
app.MapPost("/api/email/templates", (HttpContext x, EmailTplBody b) => SaveTpl(x, EmailTpls, "email.template", b.Name, Trim(b.Subject), b.Html ?? "", b.Attachments));
app.MapDelete("/api/email/templates/{id:long}", (HttpContext x, long id) => DeleteTpl(x, EmailTpls, "email.template", id));

// ---- email opt-outs ------------------------------------------------------------------------
List<OptOut> AddOptOuts(HttpContext x, IEnumerable<string> emails, string note)
{
    var added = new List<OptOut>();
    foreach (var e in emails.Select(e => e.Trim().ToLowerInvariant()).Where(LooksLikeEmail).Distinct())
        if (OptedOut(e) is null)
        {
            var o = new OptOut(e, Now(), "manual", note, ByEmail(e)?.Name ?? "");
            OptOuts.Add(o);
            added.Add(o);
            Log(x, "email.optout", $"+{e} {note}".Trim());
        }
    return added;
}
void RemoveOptOuts(HttpContext x, IEnumerable<string> emails)
{
    foreach (var e in emails) if (OptedOut(e.Trim()) is { } o) { OptOuts.Remove(o); Log(x, "email.optout", $"−{o.Email}"); }
}
app.MapGet("/api/email/optouts", () => OptOuts.AsEnumerable().Reverse().ToList());
app.MapPost("/api/email/optouts", (HttpContext x, OptOutBody b) =>
    !LooksLikeEmail(Trim(b.Email)) ? Err("Not a valid email address.") : Results.Ok(AddOptOuts(x, [Trim(b.Email)], Trim(b.Note))));
app.MapDelete("/api/email/optouts", (HttpContext x, string? email) => { RemoveOptOuts(x, [Trim(email)]); });
app.MapPost("/api/email/optouts/add", (HttpContext x, TextBody b) => AddOptOuts(x, (b.Text ?? "").Split('\n'), ""));
app.MapPost("/api/email/optouts/remove", (HttpContext x, TextBody b) => { RemoveOptOuts(x, (b.Text ?? "").Split('\n')); });

// ---- settings ------------------------------------------------------------------------------
app.MapGet("/api/settings/gateway", () => new GatewaySettings(GwHost, GwUser, GwPass.Length > 0));
app.MapPost("/api/settings/gateway", (HttpContext x, GatewayBody b) =>
{
    (GwHost, GwUser) = (Trim(b.Host), Trim(b.Username));
    if (b.Password is { Length: > 0 } p) GwPass = p;
    (ModemState, ModemText) = ("warn", GwHost.Length == 0 ? "Give the modem address." : $"Connecting to {GwHost}…");
    Log(x, "settings.gateway", $"host {GwHost}, user {GwUser}" + (b.Password is { Length: > 0 } ? ", new password" : ""));
});
app.MapPost("/api/settings/gateway/test", async (HttpContext x) =>
{
    if (GwHost.Length == 0) return new TestResult(false, "Give the modem address.");
    var (memory, error) = await Modem.Probe(GwHost);
    Modem.Link(GwHost, error);
    Log(x, "settings.gateway", $"test {GwHost}: " + (error ?? "ok"));
    return error is null ? new TestResult(true, $"Connected to the modem {GwHost}: {memory} SMS in its memory.")
        : new TestResult(false, $"The modem {GwHost} did not answer: {error}");
});
app.MapGet("/api/settings/email", () => Email);
app.MapPost("/api/settings/email", (HttpContext x, EmailSettingsBody b) =>
{
    if (b.Mode is not ("graph" or "smtp")) return Err("Choose Microsoft 365 or SMTP.");
    if (Trim(b.From).Length > 0 && !LooksLikeEmail(Trim(b.From))) return Err("Give a valid sender address.");
    if (b.ClientSecret is { Length: > 0 } secret) EmailSecret = secret;
    if (b.Password is { Length: > 0 } password) EmailPassword = password;
    Email = new EmailSettings(b.Mode, Trim(b.From), Trim(b.FromName), Trim(b.Company), Trim(b.TenantId), Trim(b.ClientId),
        EmailSecret.Length > 0, b.SaveToSent, Trim(b.Host), (b.Port ?? 587).ToString(), b.Ssl, Trim(b.User), EmailPassword.Length > 0);
    Log(x, "settings.email", $"{b.Mode}, from {Email.From}" + (b.Mode == "smtp" ? $", {Email.Host}:{Email.Port}" : $", tenant {Email.Tenant}")
        + (b.ClientSecret is { Length: > 0 } || b.Password is { Length: > 0 } ? ", new secret" : ""));
    return Results.Ok();
});
app.MapGet("/api/email/status", () => new EmailStatus(EmailProblem().Length == 0, Email.Mode, Email.From, Email.FromName, EmailProblem(), 2_800_000));
app.MapPost("/api/settings/email/test", (HttpContext x, ToBody b) =>
{
    var to = Trim(b.To);
    if (EmailProblem() is { Length: > 0 } problem) return new TestResult(false, problem);
    if (!LooksLikeEmail(to)) return new TestResult(false, "Not a valid email address.");
    // This test email goes into the mail folder like every other email in this stub. The saved
    // mode, host, port and credentials are not used, whereas the real transport sends through
    // Microsoft 365 or SMTP.
    Mail.Write(to, "", "Δοκιμαστικό email", "<p>Δοκιμαστικό μήνυμα από το πρόγραμμα.</p>", []);
    Log(x, "settings.email", $"test to {to}");
    return new TestResult(true, $"Sent from {Email.From} to {to}.");
});

// ---- desktop update ------------------------------------------------------------------------
app.MapGet("/api/desktop/update", () => Installer() is { } i
    ? new DesktopUpdate(true, i.Version.ToString(), i.File.Name, i.File.Length) : new DesktopUpdate(false, "", "", 0));
app.MapGet("/api/desktop/installer", (HttpContext x) =>
{
    if (Installer() is not { } i) return Err("The server has no desktop installer.", 404);
    Log(x, "desktop.update", $"downloaded {i.File.Name}");
    return Results.File(i.File.FullName, "application/octet-stream", i.File.Name);
});

Modem.Map(app);
app.Run();

record NameBody(string? Name);
record ReasonBody(string? Reason);
record TextBody(string? Text);
record ToBody(string? To);
record IdBody(long ContactId);
record ContactBody(string? Number, string? Name, string? Email);
record SearchBody(ContactFilter? Filter, int Limit = 5000, int Offset = 0, string? Sort = null, bool Desc = false);
record AddBody(long[]? ContactIds, ContactFilter? Filter);
record SingleBody(string? Number, string? Name, string? Text);
record CampaignBody(string? Name, string? Text, long[]? GroupIds, ContactFilter? Filter, ListRecipient[]? List, string? ListName);
record EmailBody(string? Name, string? Subject, string? Html, string? To, string? ToName, long[]? GroupIds, ContactFilter? Filter,
    EmailFile[]? Attachments, ListRecipient[]? List, string? ListName);
record PreviewBody(long ContactId, string? Text, string? Subject, string? Html);
record GatewayBody(string? Host, string? Username, string? Password);
record EmailSettingsBody(string? Mode, string? From, string? FromName, string? Company, string? TenantId, string? ClientId, string? ClientSecret,
    bool SaveToSent, string? Host, int? Port, bool Ssl, string? User, string? Password);
record SmsTplBody(string? Name, string? Text);
record OptOutBody(string? Email, string? Note);
record EmailTplBody(string? Name, string? Subject, string? Html, EmailFile[]? Attachments);

// The records of src/LocalApi.cs and src/Api.cs, which the stand-in can't compile with (they sit beside WinForms code).
namespace MiteRa.Desktop
{
    public sealed record EmailSettings(string Mode, string From, string FromName, string Company, string Tenant,
        string ClientId, bool SecretSet, bool SaveToSent, string Host, string Port, bool Ssl, string User, bool PasswordSet);
    public sealed record TestResult(bool Ok, string Message);
    public sealed record Preview(string Text, string Subject, string Html);
    public sealed record DesktopUpdate(bool Available, string Version, string FileName, long Size);
    public sealed record AuditEntry(long Id, string Ts, string User, string Machine, string Ip, string App, string Action, string Details);
    public sealed record ImportResult(int Rows, int MobilesFound, int Inserted, int Updated, int Deactivated, long PurchaseRows, string? Error, int EmailOnly = 0);
}
