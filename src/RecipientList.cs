using ClosedXML.Excel;

namespace MiteRa.Desktop;

/// <summary>
/// Ad-hoc recipient lists for sending: one message to a list the user prepared in Excel, without
/// putting those people in the contacts. Every row expands to zero or one SMS (mobile) and zero
/// or one email (address) — "Name, mobile, email" becomes both channels, "mobile only" is SMS
/// only, "email only" is mail only. Validation uses the host's own rules, the ones that already
/// work for the contact import.
/// </summary>
public static class RecipientList
{
    /// <summary>Headers are lower-cased before matching — these cover EL 1-1 / ERP habits (Greek and English).</summary>
    private static readonly string[] NameHeads = { "όνομα", "ονομα", "ονοματεπώνυμο", "ονοματεπωνυμο", "επωνυμία", "επωνυμια", "πελάτης", "πελατης", "name", "full name", "customer" };
    private static readonly string[] PhoneHeads = { "κινητό", "κινητο", "τηλέφωνο", "τηλεφωνο", "τηλ.", "τηλ", "κινητό τηλέφωνο", "mobile", "phone", "tel", "telephone", "cell" };
    private static readonly string[] EmailHeads = { "email", "e-mail", "mail", "ηλ. ταχυδρομείο", "διεύθυνση email" };

    /// <summary>What opening a recipient file gives back: the rows to send to, and the lines to show so the user knows what was skipped (never silently).</summary>
    public sealed record Result(
        List<ListRecipient> Rows,
        /// <summary>Lines to show: rows that were dropped, cells that weren't usable.</summary>
        List<string> Problems,
        int Duplicates);

    /// <summary>Reads a recipient file (.xlsx) into rows to send to. <paramref name="normalizeMobile"/>
    /// and <paramref name="looksLikeEmail"/> are the host's own rules (the ones that also import
    /// contacts) so a list is only accepted when it would be accepted there too.</summary>
    public static Result Read(string path, Func<string, string?> normalizeMobile, Func<string, bool> looksLikeEmail)
    {
        // FileShare.ReadWrite lets the file be read while another program, such as Excel, still
        // has it open for editing.
        using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var workbook = new XLWorkbook(source);
        // Only the first sheet is read. The template's Instructions sheet comes second, so its
        // text never becomes rows.
        var ws = workbook.Worksheets.First();
        var range = ws.RangeUsed();
        var rows = new List<ListRecipient>();
        var problems = new List<string>();
        int duplicates = 0;
        // An empty sheet gives no rows, no problems and no duplicates.
        if (range is null) return new Result(rows, problems, 0);
        // The first used row is the one checked for headers, and it need not be row 1.
        int first = range.FirstRow().RowNumber(), last = range.LastRow().RowNumber(), lastCol = range.LastColumn().ColumnNumber();

        // Which columns are which: the header row if there is one (the template, or a copied
        // contact export — "Όνομα / Κινητό / Email"), otherwise the positions the template uses.
        var name = 1; var mobile = 2; var email = 3;
        int row = first;
        int nameCol = 0, mobCol = 0, mailCol = 0;
        for (int col = 1; col <= lastCol; col++)
        {
            var head = ws.Cell(first, col).GetFormattedString().Trim().ToLowerInvariant();
            // Headers must match exactly after trimming and lower-casing. Each header cell takes
            // at most one role, and the leftmost match for a role wins.
            if (nameCol == 0 && NameHeads.Contains(head)) nameCol = col;
            else if (mobCol == 0 && PhoneHeads.Contains(head)) mobCol = col;
            else if (mailCol == 0 && EmailHeads.Contains(head)) mailCol = col;
        }
        // Once any header is recognised, the first row is skipped and an unrecognised role stays
        // 0, which reads as empty: headers «Name, Phone» leave every email blank.
        if (nameCol + mobCol + mailCol > 0) { name = nameCol; mobile = mobCol; email = mailCol; row = first + 1; }

        var seenMobiles = new HashSet<string>();
        var seenEmails = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int r = row; r <= last; r++)
        {
            string c(int col) => col > 0 ? ws.Cell(r, col).GetFormattedString().Trim() : "";
            var nm = c(name); var mb = c(mobile); var ml = c(email);
            // Blank rows are skipped without a problem line or a duplicate count.
            if (nm.Length == 0 && mb.Length == 0 && ml.Length == 0) continue;          // blank row
            // Excel stores 6912345678 as a number (no leading zero to lose: GR mobiles start
            // with 6) — for a numeric cell the number's digits are used.
            if (mobile > 0 && ws.Cell(r, mobile).DataType == XLDataType.Number)
                mb = ((long)Math.Round(ws.Cell(r, mobile).GetDouble())).ToString();

            var phone = normalizeMobile(mb);
            var address = looksLikeEmail(ml) ? ml.Trim().ToLowerInvariant() : null;
            var bad = new List<string>();
            // Empty cells are not reported; only a filled cell that fails the host's rule is.
            if (mb.Length > 0 && phone is null) bad.Add(L.F("«{0}» is not a Greek mobile (69…)", mb));
            if (ml.Length > 0 && address is null) bad.Add(L.F("«{0}» is not an email address", ml));
            if (phone is null && address is null)
            {
                // A row with only a name lands here with «no mobile or email».
                problems.Add(L.F("Row {0}: {1}", r, bad.Count > 0 ? string.Join(", ", bad) : L.T("no mobile or email")));
                continue;
            }
            if (bad.Count > 0) problems.Add(L.F("Row {0}: {1} (the rest of the row is used)", r, string.Join(", ", bad)));

            // De-duplicate *within the list* (the same person may be on two EL 1-1 calls): a
            // repeated mobile or email is dropped from the row; a row with nothing new left
            // counts as a duplicate.
            var newMob = phone is not null && seenMobiles.Add(phone);
            // Both Adds run, so a row's new mobile is remembered even when its email is a repeat.
            var newMail = address is not null && seenEmails.Add(address);
            if (!newMob && !newMail) { duplicates++; continue; }
            // A row keeps only its new channels under its own name: rows (A, 6912345678, a@x) then
            // (B, 6912345678, b@x) give B email only.
            rows.Add(new ListRecipient(nm, newMob ? phone : null, newMail ? address : null));
        }
        return new Result(rows, problems, duplicates);
    }

    /// <summary>The template a user fills in: one sheet of rows under «Name / Mobile / Email» —
    /// the same headers the import reads (column order doesn't matter; unknown headers are ignored).</summary>
    public static void WriteTemplate(string path)
    {
        using var workbook = new XLWorkbook();
        var ws = workbook.Worksheets.Add(L.T("Recipients"));

        // The template's own language (the host's current UI language) — «Name / Mobile», not English.
        string[] headers = { L.T("Name"), L.T("Mobile"), "Email" };
        // «Email» stays untranslated; lower-cased, it matches EmailHeads.
        for (int c = 0; c < headers.Length; c++) ws.Cell(1, c + 1).Value = headers[c];
        var head = ws.Range(1, 1, 1, 3);
        head.Style.Font.Bold = true;
        head.Style.Font.FontColor = XLColor.White;
        head.Style.Fill.BackgroundColor = XLColor.FromHtml("#157A4A");
        ws.Column(1).Width = 40;
        ws.Column(2).Width = 18;
        ws.Column(3).Width = 36;
        // Rows 2–5001 (5000 recipients) are preformatted as text. A number typed further down
        // still reads correctly through the numeric-cell branch in Read.
        ws.Range("B2:B5001").Style.NumberFormat.Format = "@";   // mobiles keep any leading-phone zero as text
        ws.SheetView.FreezeRows(1);

        // The how-to, in the app's language (a second sheet, so the first one is pure template).
        var info = workbook.Worksheets.Add(L.T("Instructions"));
        string[] guide = {
            L.T("How to fill in the recipient list"),
            "",
            L.T("1. Fill in the «Recipients» sheet: one person per row, from row 2. Do not change the headings in row 1."),
            L.T("2. Name: optional; shown in the Outbox and the campaign."),
            L.T("3. Mobile: Greek mobile, 10 digits starting with 69 (e.g. 6912345678). Spaces, dashes and +30 are allowed."),
            L.T("4. Email: one address per row."),
            L.T("5. Each row needs a mobile (for SMS) or an email (for email), or both."),
            L.T("6. Save the file and open it in the app: «Send SMS / email» tab → «Excel file» → «Open Excel…»."),
            "",
            L.T("The list is used for one send only: the people are not added to the contacts."),
            L.T("Send only to people who have agreed to receive your messages. Addresses on the do-not-email list are skipped automatically."),
        };
        for (int i = 0; i < guide.Length; i++) info.Cell(i + 1, 1).Value = guide[i];
        info.Cell(1, 1).Style.Font.Bold = true;
        info.Cell(1, 1).Style.Font.FontSize = 13;
        info.Column(1).Width = 110;

        // The Instructions sheet was added last; this makes the file open on the Recipients sheet.
        workbook.Worksheet(1).SetTabActive();
        workbook.SaveAs(path);
    }
}
