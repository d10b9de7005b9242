/*
 * Translates the app's English interface strings into Greek while the Greek switch is on, and
 * leaves them in English when it is off. Plain strings go through a dictionary keyed by the
 * English text, and any key it lacks falls back to the English. Format strings are translated
 * first, then their arguments are filled in. Server codes for states and audit actions get a
 * prefix so they cannot clash with ordinary words. Text the server writes in English is rewritten
 * by ordered regular expressions and replacements, and anything not recognized passes through
 * unchanged.
 */
namespace MiteRa.Desktop;

/// <summary>
/// Interface language: the English strings of the code, shown in Greek when Greek is chosen.
/// </summary>
public static partial class L
{
    /// <summary>
    /// Read on every call rather than cached, so every helper below follows a change of this value
    /// straight away.
    /// </summary>
    public static bool Greek { get; set; } = true;

    /// <summary>The categories a contact can have.</summary>
    private static readonly (string Value, string Shown)[] Categories =
    [
        ("Customer", "Πελάτης"), ("Supplier", "Προμηθευτής"), ("Contact", "Επαφή"), ("Salesman", "Πωλητής"),
    ];

    /// <summary>
    /// Returns the English key itself when Greek is off or the dictionary has no entry for it, so
    /// an untranslated string still shows up in English.
    /// </summary>
    public static string T(string en) => Greek && El.TryGetValue(en, out var g) ? g : en;

    /// <summary>
    /// The template is translated before formatting, so the Greek entry must use the same {n}
    /// placeholders as the English key.
    /// </summary>
    public static string F(string en, params object[] args) => string.Format(T(en), args);

    /// <summary>
    /// Only n == 1 takes the singular; 0 and 3 both take the plural, and in Greek 3 gives "3 νέα
    /// μηνύματα".
    /// </summary>
    public static string NewMessages(int n) => F(n == 1 ? "{0} new message" : "{0} new messages", n);

    /// <summary>A send or campaign state, as shown by the server ("sent", "failed", …).</summary>
    public static string State(string s)
    {
        // The "state:" prefix keeps server states apart from plain words; the dictionary holds
        // both "sent" and "state:sent".
        var t = T("state:" + s);
        // A missing entry comes back from T still carrying the prefix, so the raw server state is
        // shown instead, e.g. "queued" stays "queued".
        return t.StartsWith("state:") ? s : t;
    }

    /// <summary>A contact category: shown in Greek, stored as the English value.</summary>
    public static string Category(string value)
    {
        // With Greek off, the stored value is returned exactly as given, spacing included.
        if (!Greek) return value;
        // Each comma-separated part is trimmed and mapped on its own. A part with no match yields
        // a default tuple whose Shown is null, so ?? keeps the part. "Customer,Salesman" becomes
        // "Πελάτης, Πωλητής".
        return string.Join(", ", value.Split(',').Select(p => p.Trim())
            .Select(p => Categories.FirstOrDefault(c => c.Value == p).Shown ?? p));
    }

    /// <summary>The other way round, for reading the category filter back.</summary>
    public static string CategoryValue(string shown) =>
        Categories.FirstOrDefault(c => c.Shown == shown).Value ?? shown;

    /// <summary>
    /// Phrases inside the audit details text, which the server writes in English,
    /// translated by pattern in this order.
    /// </summary>
    private static readonly (string Pattern, string Make)[] AuditPhrases =
    {
        ("^first request$", "πρώτη επικοινωνία με τον διακομιστή"),
        ("^app started$", "η εφαρμογή ξεκίνησε"),
        ("app closed \\(Exit\\)", "έξοδος από την εφαρμογή"),
        ("language change \\(restarting\\)", "αλλαγή γλώσσας (επανεκκίνηση)"),
        ("Windows shutdown / sign-out", "τερματισμός ή αποσύνδεση των Windows"),
        ("^app closed", "η εφαρμογή έκλεισε"),
        ("no contact since (\\S+) \\(app closed unexpectedly, PC off or network lost\\)", "καμία επικοινωνία από τις $1 (η εφαρμογή έκλεισε απρόσμενα, ο υπολογιστής έκλεισε ή χάθηκε το δίκτυο)"),
        ("; connected ", " · συνδεδεμένη για "),
        ("service started", "η υπηρεσία ξεκίνησε"),
        ("service stopping", "η υπηρεσία σταματά"),
        ("Connected to (\\S+) · watching for SMS", "συνδέθηκε με την πύλη $1"),
        ("^Disconnected: ", "αποσύνδεση: "),
        ("wrong or missing API key", "λάθος ή χωρίς κλειδί API"),
        (" to (\\d+) recipients", " σε $1 παραλήπτες"),
        (", groups ", ", ομάδες "),
        (", filter ", ", φίλτρο "),
        ("^to ", "προς "),
        ("\\(selected (\\d+)\\)", "(επιλεγμένες $1)"),
        ("\\(filter: ", "(φίλτρο: "),
        ("(\\d+) customers, (\\d+) mobiles, (\\d+) new, (\\d+) updated, (\\d+) deactivated, (\\d+) purchase rows", "$1 πελάτες, $2 κινητά, $3 νέα, $4 ενημερώθηκαν, $5 απενεργοποιήθηκαν, $6 γραμμές αγορών"),
        ("^nightly: ", "νυχτερινή: "),
        ("Connected to modem (\\S+) · watching for SMS", "συνδέθηκε με το modem $1"),
        ("Modem (\\S+) not reachable: ", "το modem $1 δεν απαντά: "),
        ("(\\d+) not sent, (\\d+) already sent", "$1 δεν στάλθηκαν, $2 είχαν ήδη σταλεί"),
        ("Excel list «(.*?)» \\((\\d+) mobiles\\)", "λίστα Excel «$1» ($2 κινητά)"),
        ("Excel list «(.*?)» \\((\\d+) addresses", "λίστα Excel «$1» ($2 διευθύνσεις"),
        (", (\\d+) on the do-not-email list skipped", ", $1 στη λίστα διαγραφών παραλείφθηκαν"),
        ("\\bbalance≥", "υπόλοιπο≥"),
        ("\\) saved: subject ", ") αποθηκεύτηκε: θέμα "),
        ("\\) saved: «", ") αποθηκεύτηκε: «"),
        ("\\) replaced: «", ") αντικαταστάθηκε: «"),
        ("\\) replaced: subject ", ") αντικαταστάθηκε: θέμα "),
        ("^(«.*») \\(#(\\d+)\\) deleted$", "$1 (#$2) διαγράφηκε"),
        ("^downloaded (\\S+\\.msi)$", "λήψη $1"),
    };

    /// <summary>
    /// Each pattern runs on the output of the ones before it. That is why the longer "app closed
    /// (Exit)" phrase comes before the bare "^app closed": once the first has turned the text into
    /// Greek, the second no longer matches.
    /// </summary>
    public static string AuditDetails(string d)
    {
        if (!Greek) return d;
        foreach (var (pattern, repl) in AuditPhrases)
        {
            // Unanchored patterns replace every occurrence, and $1 and similar groups carry
            // numbers and names into the Greek text unchanged.
            d = System.Text.RegularExpressions.Regex.Replace(d, pattern, repl);
        }
        return d;
    }

    /// <summary>An audit action code ("contact.add"), as shown in the Log and its Excel export.</summary>
    public static string Action(string a)
    {
        // Works like State, using the "action:" prefix, so an unknown audit code is shown raw.
        var t = T("action:" + a);
        return t.StartsWith("action:") ? a : t;
    }

    /// <summary>A campaign name the app makes up itself; the names the user typed are left alone.</summary>
    public static string CampaignName(string name) => name == "Single message" ? T("Single message") : name;

    /// <summary>
    /// A status line (modem, gateway and contact messages), shown in Greek where it is known.
    /// </summary>
    public static string Server(string text)
    {
        // A null or empty line, or any line while Greek is off, is returned as is.
        if (!Greek || string.IsNullOrEmpty(text)) return text;
        // Exact sentences are looked up first. The regex patterns below only handle lines that
        // carry variable parts.
        if (El.TryGetValue(text, out var g)) return g;
        var m = System.Text.RegularExpressions.Regex.Match(text, "^Connected to the modem (\\S+): (\\d+) SMS in its memory\\.$");
        if (m.Success) return $"Συνδέθηκε με το modem {m.Groups[1].Value}: {m.Groups[2].Value} SMS στη μνήμη του.";
        m = System.Text.RegularExpressions.Regex.Match(text, "^The modem (\\S+) did not answer: (.*)$");
        if (m.Success) return "Το modem " + m.Groups[1].Value + " δεν απάντησε: " + m.Groups[2].Value;
        m = System.Text.RegularExpressions.Regex.Match(text, "^Sent from (\\S+) to (\\S+)\\.$");
        if (m.Success) return $"Το δοκιμαστικό email στάλθηκε από {m.Groups[1].Value} προς {m.Groups[2].Value}.";
        // Must be tested before the gateway pattern at 121. There (.+?) would also match "modem
        // X", and a modem line would then be shown as a gateway (πύλη).
        m = System.Text.RegularExpressions.Regex.Match(text, "^Connected to modem (.+?) · watching for SMS$");
        if (m.Success) return $"Συνδεδεμένο με το modem {m.Groups[1].Value} · αναμονή για SMS";
        m = System.Text.RegularExpressions.Regex.Match(text, "^Modem (\\S+) not reachable: (.*)$");
        if (m.Success) return $"Το modem {m.Groups[1].Value} δεν απαντά: {m.Groups[2].Value}";
        m = System.Text.RegularExpressions.Regex.Match(text, "^Connected to (.+?) · watching for SMS$");
        if (m.Success) return $"Συνδεδεμένο με την πύλη {m.Groups[1].Value} · αναμονή για SMS";
        m = System.Text.RegularExpressions.Regex.Match(text, "^Connecting to (.+?)…$");
        if (m.Success) return $"Σύνδεση με την πύλη {m.Groups[1].Value}…";
        m = System.Text.RegularExpressions.Regex.Match(text, "^This number is already in the contacts as «(.*)»\\. (Edit that contact instead|ERP contacts are changed in the ERP)\\.$");
        // Group 2 can only be one of the two English endings, so testing for "Edit" is enough to
        // pick the matching Greek sentence.
        if (m.Success) return $"Ο αριθμός υπάρχει ήδη στις επαφές ως «{m.Groups[1].Value}». {(m.Groups[2].Value.StartsWith("Edit") ? "Αλλάξτε εκείνη την επαφή." : "Οι αλλαγές στις επαφές του ERP γίνονται στο ERP.")}";
        m = System.Text.RegularExpressions.Regex.Match(text, "^This number already belongs to «(.*)»\\.$");
        if (m.Success) return $"Ο αριθμός ανήκει ήδη στην επαφή «{m.Groups[1].Value}».";
        m = System.Text.RegularExpressions.Regex.Match(text, "^Disconnected: (.*)\\. Retrying…$");
        if (m.Success) return $"Αποσύνδεση από την πύλη: {m.Groups[1].Value}. Νέα προσπάθεια…";
        // A line that matches nothing stays in English.
        return text;
    }

    /// <summary>
    /// The server's campaign-progress text: the SIM span and a few known phrases are translated,
    /// the rest passes through untouched.
    /// </summary>
    public static string Extra(string extra)
    {
        if (!Greek) return extra;
        // The regex turns "Span 3" into "Θύρα SIM 3". The Replace calls after it match exact
        // case-sensitive text, so " unknown:" is only changed where a space comes before it.
        return System.Text.RegularExpressions.Regex.Replace(extra, @"\bSpan (\d+)", "Θύρα SIM $1")
            .Replace("Greek capitals restored", "τα ελληνικά κεφαλαία αποκαταστάθηκαν")
            .Replace("Greek letters rebuilt", "τα ελληνικά γράμματα που χάθηκαν στην πύλη αποκαταστάθηκαν")
            .Replace(" unknown:", " άγνωστα:")
            .Replace("gateway sent:", "η πύλη έστειλε:");
    }
}
