// The server stand-in's state, all in memory: contacts and purchases from the ERP, groups, campaigns,
// messages, templates, opt-outs, settings and the log, with the rules that work on them.
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using MiteRa.Desktop;

namespace MiteRa.Server;

public sealed record Row(long ContactId, string Date, string Doc, string Family, string Subfamily, string Category,
    string Brand, string? Range, string Store, decimal Amount);

public sealed class Grp { public long Id; public string Name = "", Created = ""; public List<long> Members = []; }

public sealed class Camp
{
    public long Id; public string Name = "", Text = "", Created = "", By = "", Ip = "", Channel = "sms", Html = "";
    public List<EmailFile> Files = []; public List<Rcpt> Rcpts = []; public bool Cancelled;
}

/// <summary>One recipient of a campaign, with the text (or subject and HTML) merged for them.</summary>
public sealed class Rcpt
{
    public Camp Camp = null!; public Contact? Contact;
    public string To = "", Name = "", Status = "pending", Error = "", Queued = "", SentAt = "", Text = "", Subject = "", Html = "";
    public int Attempts;
}

public sealed class Tpl { public long Id; public string Name = "", Subject = "", Text = "", Updated = "", By = ""; public List<EmailFile> Files = []; }

public static class S
{
    /// <summary>Every request and the two machines' loops take turns through this gate.</summary>
    public static readonly SemaphoreSlim Gate = new(1, 1);
    public static string ErpFile = "", MailDir = "", Installers = "";
    public static List<Contact> Contacts = [];
    public static List<Row> Rows = [];
    public static List<Grp> Groups = [];
    public static List<Camp> Camps = [];
    public static List<Message> Messages = [];
    public static Dictionary<long, (string Html, List<string> Files)> Content = [];
    public static List<Tpl> SmsTpls = [], EmailTpls = [];
    public static List<OptOut> OptOuts = [];
    public static List<AuditEntry> Audit = [];
    public static Dictionary<string, DateTime> Sessions = [];
    public static string GwHost = "", GwUser = "", GwPass = "", ModemState = "warn", ModemText = "Give the modem address.";
    public static EmailSettings Email = new("graph", "", "", "", "", "", false, false, "", "587", true, "", false);
    public static string EmailSecret = "", EmailPassword = "";
    static long _id, _ver;

    public static long Next() => ++_id;
    public static string Now() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
    public static readonly CultureInfo Gr = CultureInfo.GetCultureInfo("el-GR");
    public static readonly StringComparer GrOrder = StringComparer.Create(Gr, true);
    public static bool Same(string a, string b) => string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>As MainForm.Normalize: any human way of writing a Greek mobile to its ten digits 69…, else null.</summary>
    public static string? Normalize(string? s)
    {
        var d = new string((s ?? "").Where(char.IsDigit).ToArray());
        if (d.StartsWith("0030")) d = d[4..];
        else if (d.Length == 12 && d.StartsWith("30")) d = d[2..];
        return d.Length == 10 && d.StartsWith("69") ? d : null;
    }

    public static bool LooksLikeEmail(string s) => Regex.IsMatch(s.Trim(), @"^[^@\s;,<>""]+@[^@\s;,<>""]+\.[A-Za-z]{2,}$");
    public static string FirstEmail(string e) => e.Split(' ', ';', ',')[0].Trim();
    public static Contact? ById(long id) => Contacts.FirstOrDefault(c => c.Id == id);
    public static Contact? ByNumber(string? n) => n is { Length: > 0 } ? Contacts.FirstOrDefault(c => c.Number == n) : null;
    public static Contact? ByEmail(string? e) => e is { Length: > 0 } ? Contacts.FirstOrDefault(c => c.Email.Length > 0 && Same(FirstEmail(c.Email), e)) : null;
    public static Contact? Owner(string channel, string to) => channel == "email" ? ByEmail(to) : ByNumber(Normalize(to) ?? to);
    public static string Key(Contact? c) => c is { Code.Length: > 0 } ? $"[k:{c.Code}]" : "";
    public static OptOut? OptedOut(string email) => email.Length == 0 ? null : OptOuts.FirstOrDefault(o => Same(o.Email, FirstEmail(email)));
    public static Contact Out(Contact c) => c with { EmailOptOut = OptedOut(c.Email)?.Ts ?? "" };

    // ---- the audit log ----------------------------------------------------------------------
    public static void Log(HttpContext? x, string action, string details)
    {
        string H(string h) => Uri.UnescapeDataString(x?.Request.Headers[h].ToString() ?? "");
        Audit.Add(new AuditEntry(Next(), Now(), H("X-Client-User"), H("X-Client-Machine"),
            x?.Connection.RemoteIpAddress?.ToString() ?? "", H("X-Client-App"), action, details));
    }
    public static string User(HttpContext x) => Uri.UnescapeDataString(x.Request.Headers["X-Client-User"].ToString());

    // ---- contacts: fields, filter, sort, facets ---------------------------------------------
    public static readonly string[] FacetKeys =
        ["customerType", "personGroup", "personCategory", "profession", "sex", "personKind", "region", "prefecture", "city", "area", "zip"];

    public static string Field(Contact c, string key) => key switch
    {
        "number" => c.Number, "customerType" => c.CustomerType, "personGroup" => c.PersonGroup,
        "personCategory" => c.PersonCategory, "profession" => c.Profession, "sex" => c.Sex, "personKind" => c.PersonKind,
        "region" => c.Region, "prefecture" => c.Prefecture, "city" => c.City, "area" => c.Area, "zip" => c.Zip,
        "email" => c.Email, "afm" => c.Afm, "code" => c.Code, "source" => c.Source, "lastPurchase" => c.LastPurchase,
        "gdpr" => c.GdprDate, _ => c.Name,
    };

    /// <summary>A contact's values of a field; a category holds several, comma-separated.</summary>
    static IEnumerable<string> Parts(Contact c, string key) =>
        key == "personCategory" ? c.PersonCategory.Split(',', StringSplitOptions.TrimEntries) : [Field(c, key)];

    /// <summary>A multi-pick value is several values joined by \n; any of them matches. Null matches all.</summary>
    static bool Has(string? want, string value) => want is null || want.Split('\n').Contains(value);

    static bool Fits(Row r, PurchaseFilter p) =>
        Has(p.Family, r.Family) && Has(p.Subfamily, r.Subfamily) && Has(p.Category, r.Category) && Has(p.Brand, r.Brand)
        && Has(p.Range, r.Range ?? "") && Has(p.Store, r.Store)
        && (p.From is null || string.CompareOrdinal(r.Date, p.From) >= 0) && (p.To is null || string.CompareOrdinal(r.Date, p.To) <= 0);

    static bool Bought(Contact c, PurchaseFilter p) => Rows.Any(r => r.ContactId == c.Id && Fits(r, p));

    public static IEnumerable<Contact> Match(ContactFilter? f)
    {
        IEnumerable<Contact> q = Contacts;
        if (f is null) return q;
        if (f.Search is { Length: > 0 } s)
            q = q.Where(c => Gr.CompareInfo.IndexOf($"{c.Name} {c.Number} {c.Afm} {c.Email} {c.Code}", s,
                CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0);
        foreach (var (k, v) in f.Fields ?? []) q = q.Where(c => Parts(c, k).Any(p => Has(v, p)));
        if (f.ErpActive is bool ea) q = q.Where(c => c.ErpActive == ea);
        if (f.Active is bool a) q = q.Where(c => c.Active == a);
        if (f.Source is { } src) q = q.Where(c => c.Source == src);
        if (f.Gdpr is bool g) q = q.Where(c => c.GdprDate.Length > 0 == g);
        if (f.LastPurchaseFrom is { } lf) q = q.Where(c => c.LastPurchase.Length > 0 && string.CompareOrdinal(c.LastPurchase, lf) >= 0);
        if (f.LastPurchaseTo is { } lt) q = q.Where(c => c.LastPurchase.Length > 0 && string.CompareOrdinal(c.LastPurchase, lt) <= 0);
        if (f.MinTotal is decimal t) q = q.Where(c => c.TotalAmount >= t);
        if (f.MinBalance is decimal b) q = q.Where(c => (c.Balance ?? 0) >= b);
        if (f.Bought is { } bo) q = q.Where(c => Bought(c, bo));
        if (f.NotBought is { } nb) q = q.Where(c => !Bought(c, nb));
        if (f.Reach == "mobile") q = q.Where(c => c.Number.Length > 0);
        if (f.Reach == "email") q = q.Where(c => c.Email.Length > 0);
        if (f.Number is { } n) q = q.Where(c => c.Number == n);
        return q;
    }

    public static IEnumerable<Contact> Sort(IEnumerable<Contact> q, string? sort, bool desc)
    {
        IOrderedEnumerable<Contact> o = sort switch
        {
            "purchases" => desc ? q.OrderByDescending(c => c.Purchases) : q.OrderBy(c => c.Purchases),
            "totalAmount" => desc ? q.OrderByDescending(c => c.TotalAmount) : q.OrderBy(c => c.TotalAmount),
            "balance" => desc ? q.OrderByDescending(c => c.Balance ?? 0) : q.OrderBy(c => c.Balance ?? 0),
            _ => desc ? q.OrderByDescending(c => Field(c, sort ?? "name"), GrOrder) : q.OrderBy(c => Field(c, sort ?? "name"), GrOrder),
        };
        return o.ThenBy(c => c.Id);
    }

    static List<Facet> Tally(IEnumerable<(long Id, string Value)> pairs) =>
        pairs.Where(p => p.Value.Length > 0).GroupBy(p => p.Value).OrderBy(g => g.Key, GrOrder)
            .Select(g => new Facet(g.Key, g.Select(p => p.Id).Distinct().Count())).ToList();

    public static Dictionary<string, List<Facet>> Facets() =>
        FacetKeys.ToDictionary(k => k, k => Tally(Contacts.SelectMany(c => Parts(c, k).Select(v => (c.Id, v)))));

    public static Dictionary<string, List<Facet>> PurchaseFacets(string? family, string? subfamily)
    {
        List<Facet> F(Func<Row, string?> pick, Func<Row, bool> keep) => Tally(Rows.Where(keep).Select(r => (r.ContactId, pick(r) ?? "")));
        return new()
        {
            ["family"] = F(r => r.Family, _ => true),
            ["subfamily"] = F(r => r.Subfamily, r => Has(family, r.Family)),
            ["category"] = F(r => r.Category, r => Has(family, r.Family) && Has(subfamily, r.Subfamily)),
            ["brand"] = F(r => r.Brand, _ => true), ["range"] = F(r => r.Range, _ => true), ["store"] = F(r => r.Store, _ => true),
        };
    }

    public static List<Purchase> Purchases(long id) => Rows.Where(r => r.ContactId == id)
        .GroupBy(r => (r.Family, r.Subfamily, r.Category, r.Brand, r.Range, r.Store))
        .Select(g => new Purchase(g.Max(r => r.Date)!, g.Min(r => r.Date)!, g.Key.Family, g.Key.Subfamily, g.Key.Category,
            g.Key.Brand, g.Key.Range, g.Key.Store, g.Select(r => r.Doc).Distinct().Count(), g.Sum(r => r.Amount)))
        .OrderByDescending(p => p.LastDate).ToList();

    /// <summary>The filter in the log's English words (the client translates "balance≥" and the rest).</summary>
    public static string Describe(ContactFilter? f)
    {
        if (f is null) return "";
        string P(PurchaseFilter p) => string.Join(" ", new[] { p.Family, p.Subfamily, p.Category, p.Brand, p.Range, p.Store }
            .Where(x => x is not null).Select(x => x!.Replace("\n", "/"))) + ((p.From ?? p.To) is null ? "" : $" {p.From}–{p.To}");
        var p = new List<string>();
        if (f.Search is { Length: > 0 }) p.Add($"«{f.Search}»");
        p.AddRange((f.Fields ?? []).Select(kv => $"{kv.Key}={kv.Value.Replace("\n", "/")}"));
        if (f.Source is not null) p.Add("source=" + f.Source);
        if (f.Gdpr is bool g) p.Add(g ? "GDPR" : "no GDPR");
        if ((f.LastPurchaseFrom ?? f.LastPurchaseTo) is not null) p.Add($"last purchase {f.LastPurchaseFrom}–{f.LastPurchaseTo}");
        if (f.MinTotal is { } t) p.Add($"total≥{t}");
        if (f.MinBalance is { } b) p.Add($"balance≥{b}");
        if (f.Bought is { } bo) p.Add("bought " + P(bo));
        if (f.NotBought is { } nb) p.Add("not bought " + P(nb));
        if (f.Reach is not null) p.Add("with " + f.Reach);
        if (f.ErpActive == true) p.Add("active in ERP");
        return p.Count > 0 ? string.Join(", ", p) : "all";
    }

    // ---- customer fields --------------------------------------------------------------------
    static string Money(decimal d) => d.ToString("N2", Gr) + " €";

    /// <summary>Fills {Όνομα}, {Υπόλοιπο} … with the recipient's values; an unknown field stays as written.</summary>
    public static string Merge(string text, Contact? c, string name, string to, bool html)
    {
        var v = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Όνομα"] = name.Length > 0 ? name : c?.Name ?? "", ["Κωδικός"] = c?.Code ?? "", ["ΑΦΜ"] = c?.Afm ?? "",
            ["Κινητό"] = c?.Number ?? (to.Contains('@') ? "" : to), ["Email"] = c?.Email ?? (to.Contains('@') ? to : ""),
            ["Διεύθυνση"] = c?.Address ?? "", ["Πόλη"] = c?.City ?? "", ["Περιοχή"] = c?.Area ?? "", ["ΤΚ"] = c?.Zip ?? "",
            ["Νομός"] = c?.Prefecture ?? "", ["Επάγγελμα"] = c?.Profession ?? "", ["Κατηγορία"] = c?.PersonCategory ?? "",
            ["Υπόλοιπο"] = c?.Balance is decimal b ? Money(b) : "",
            ["Τελευταία αγορά"] = DateTime.TryParse(c?.LastPurchase, out var d) ? d.ToString("dd/MM/yyyy") : "",
            ["Σύνολο αγορών"] = c is { TotalAmount: > 0 } ? Money(c.TotalAmount) : "",
        };
        return Regex.Replace(text, @"\{([^{}]+)\}", m => v.TryGetValue(m.Groups[1].Value, out var s)
            ? (html ? WebUtility.HtmlEncode(s) : s) : m.Value);
    }

    /// <summary>The email as one recipient gets it: merged, with the unsubscribe line at the foot (once: a preview's HTML has it).</summary>
    public static string EmailHtml(string html, Contact? c, string name, string to) =>
        Merge(html, c, name, to, true) is var merged && merged.EndsWith(Foot) ? merged : merged + Foot;

    private static string Foot => $"<p style=\"font-size:12px;color:#777\">{WebUtility.HtmlEncode(Email.Company)} · Για να μη λαμβάνετε άλλα email, απαντήστε «ΔΙΑΓΡΑΦΗ».</p>";

    // ---- campaigns and the messages they become ---------------------------------------------
    /// <summary>Groups, filter and list into one recipient per number (or address); contacts no longer active skipped.</summary>
    public static List<(string To, string Name, Contact? C)> Targets(bool email, long[]? groupIds, ContactFilter? filter, ListRecipient[]? list)
    {
        var cs = Groups.Where(g => groupIds?.Contains(g.Id) == true).SelectMany(g => g.Members).Select(ById).OfType<Contact>()
            .Concat(filter is null ? [] : Match(filter));
        var t = cs.Where(c => c.Active).Select(c => (To: email ? FirstEmail(c.Email) : c.Number, c.Name, C: (Contact?)c))
            .Concat((list ?? []).Select(r => (To: ((email ? r.Email : r.Number) ?? "").Trim(), r.Name ?? "", C: email ? ByEmail(r.Email) : ByNumber(r.Number))));
        return t.Where(x => x.To.Length > 0).DistinctBy(x => x.To.ToLowerInvariant()).ToList();
    }

    public static Camp NewCampaign(HttpContext x, string name, string text, string channel, List<(string To, string Name, Contact? C)> targets,
        string html = "", List<EmailFile>? files = null)
    {
        var c = new Camp { Id = Next(), Name = name, Text = text, Created = Now(), By = User(x), Ip = x.Connection.RemoteIpAddress?.ToString() ?? "",
            Channel = channel, Html = html, Files = files ?? [] };
        c.Rcpts = targets.Select(t => new Rcpt
        {
            Camp = c, Contact = t.C, To = t.To, Name = t.Name.Length > 0 ? t.Name : t.C?.Name ?? "", Queued = c.Created,
            Text = channel == "sms" ? Merge(text, t.C, t.Name, t.To, false) : "",
            Subject = channel == "email" ? Merge(text, t.C, t.Name, t.To, false) : "",
            Html = channel == "email" ? EmailHtml(html, t.C, t.Name, t.To) : "",
        }).ToList();
        Camps.Add(c);
        return c;
    }

    public static Campaign View(Camp c)
    {
        int N(string s) => c.Rcpts.Count(r => r.Status == s);
        var pending = N("pending");
        return new Campaign(c.Id, c.Name, c.Text, c.Created, c.Cancelled ? "cancelled" : pending > 0 ? "running" : "done",
            c.Rcpts.Count, N("sent"), N("failed"), pending, c.By, c.Ip, c.Channel);
    }

    /// <summary>The machines take the oldest pending recipient of their channel.</summary>
    public static Rcpt? NextPending(string channel) =>
        Camps.Where(c => c.Channel == channel).SelectMany(c => c.Rcpts).FirstOrDefault(r => r.Status == "pending");

    /// <summary>The machine's answer: the recipient is sent or failed and becomes an outgoing message with the next Ver.</summary>
    public static void Done(Rcpt r, string? error)
    {
        r.Attempts++;
        r.Status = error is null ? "sent" : "failed";
        r.Error = error ?? "";
        r.SentAt = Now();
        var email = r.Camp.Channel == "email";
        var m = new Message(Next(), ++_ver, r.SentAt, "out", r.To, r.Name, email ? r.Subject : r.Text, r.Status, r.Camp.Id,
            string.Join(" ", new[] { r.Error, Key(r.Contact) }.Where(s => s.Length > 0)), r.Camp.By, r.Camp.Channel);
        Messages.Add(m);
        if (email) Content[m.Id] = (r.Html, r.Camp.Files.Select(f => f.FileName).ToList());
    }

    public static void Incoming(string number, string text)
    {
        var n = Normalize(number) ?? number.Trim();
        var c = ByNumber(n);
        Messages.Add(new Message(Next(), ++_ver, Now(), "in", n, c?.Name ?? "", text, "received", null, Key(c)));
    }

    // ---- the ERP import ---------------------------------------------------------------------
    public static ImportResult Import()
    {
        List<string> cols;
        List<JsonElement> customers;
        try
        {
            var root = JsonDocument.Parse(File.ReadAllText(ErpFile)).RootElement;
            cols = root.GetProperty("columns").EnumerateArray().Select(c => c.GetString()!).ToList();
            customers = root.GetProperty("customers").EnumerateArray().ToList();
        }
        catch (Exception e) { return new ImportResult(0, 0, 0, 0, 0, 0, $"The ERP export {ErpFile} could not be read: {e.Message}"); }
        int rows = 0, inserted = 0, updated = 0, deactivated = 0, emailOnly = 0;
        long purchaseRows = 0;
        var seen = new HashSet<string>();
        var mobiles = new HashSet<string>();
        foreach (var e in customers)
        {
            rows++;
            JsonElement V(string col) => e[cols.IndexOf(col)];
            string T(string col) => V(col).ValueKind == JsonValueKind.String ? V(col).GetString()!.Trim() : "";
            var code = T("code");
            var mobile = Normalize(T("mobile"));
            var email = T("email").ToLowerInvariant();
            var lines = V("purchases").EnumerateArray().Select(p => new Row(0, p[0].GetString()!, p[1].GetString()!, p[2].GetString()!,
                p[3].GetString()!, p[4].GetString()!, p[5].GetString()!, p[6].GetString(), p[7].GetString()!, p[8].GetDecimal())).ToList();
            purchaseRows += lines.Count;
            if (mobile is not null) mobiles.Add(mobile);
            if (mobile is null && email.Length == 0) continue;       // nothing to reach them by
            seen.Add(code);
            var i = Contacts.FindIndex(c => c.Source == "erp" && c.Code == code);
            var old = i >= 0 ? Contacts[i] : null;
            var c = new Contact(old?.Id ?? Next(), mobile ?? "", T("name"), T("afm"), "erp", "ERP", true,
                old?.FirstSeen ?? DateTime.Today.ToString("yyyy-MM-dd"), code, email, T("type"), T("group"), T("category"),
                T("profession"), T("sex"), T("kind"), T("address"), T("city"), T("area"), T("zip"), T("prefecture"), T("region"),
                V("active").GetBoolean(), T("gdpr"), lines.Count > 0 ? lines.Min(l => l.Date)! : "", lines.Count > 0 ? lines.Max(l => l.Date)! : "",
                lines.Select(l => l.Doc).Distinct().Count(), lines.Sum(l => l.Amount), "",
                V("balance").ValueKind == JsonValueKind.Number ? V("balance").GetDecimal() : null);
            Rows.RemoveAll(r => r.ContactId == c.Id);
            Rows.AddRange(lines.Select(l => l with { ContactId = c.Id }));
            if (old is null) { Contacts.Add(c); inserted++; if (mobile is null) emailOnly++; }
            else if (old != c) { Contacts[i] = c; updated++; }
        }
        for (int i = 0; i < Contacts.Count; i++)
            if (Contacts[i] is { Source: "erp", Active: true } c && !seen.Contains(c.Code)) { Contacts[i] = c with { Active = false }; deactivated++; }
        return new ImportResult(rows, mobiles.Count, inserted, updated, deactivated, purchaseRows, null, emailOnly);
    }

    // ---- email settings and the installer folder --------------------------------------------
    public static string EmailProblem() =>
        Email.From.Length == 0 ? "No sender address (from=) in the email settings."
        : Email.Mode == "smtp" ? (Email.Host.Length == 0 ? "The SMTP server is not set up yet." : "")
        : Email.Tenant.Length == 0 || Email.ClientId.Length == 0 || EmailSecret.Length == 0
            ? "The Microsoft 365 app (tenant, client_id, client_secret) is not set up yet." : "";

    /// <summary>The newest installer in the folder, by the version in its name (Desktop-1.1.0.msi).</summary>
    public static (Version Version, FileInfo File)? Installer() => !Directory.Exists(Installers) ? null
        : new DirectoryInfo(Installers).GetFiles("*.msi")
            .Select(f => (m: Regex.Match(f.Name, @"(\d+(?:\.\d+){1,3})\.msi$", RegexOptions.IgnoreCase), f))
            .Where(x => x.m.Success).Select(x => (Version.Parse(x.m.Groups[1].Value), x.f))
            .OrderByDescending(x => x.Item1).Cast<(Version, FileInfo)?>().FirstOrDefault();
}
