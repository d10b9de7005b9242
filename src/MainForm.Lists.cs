/*
 * Part of the main window that turns the filter controls into a contact query, pages the contact
 * results through a virtual list, and keeps the group, member and campaign lists in step with the
 * server. Filter changes go through Requery, which resets the page and restarts a debounce timer;
 * ReloadContacts then reads CurrentFilter and fetches one page. ReloadFacets and
 * ReloadPurchaseFacets refill the choice boxes while _refillingFacets is set, so those refills do
 * not start a query. The compose helpers, the recipient counter and the workbook reader share
 * _fileList and the channel and list radio buttons.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MiteRa.Desktop;

public sealed partial class MainForm
{
    /// <summary>Every field box with the facet name it draws its choices from.</summary>
    private (MultiPick Box, string Facet)[] FieldBoxes => new[]
    {
        (_fCustomerType, "customerType"), (_fPersonGroup, "personGroup"),
        (_fPersonCategory, "personCategory"), (_fProfession, "profession"),
        (_fSex, "sex"), (_fPersonKind, "personKind"),
        (_fRegion, "region"), (_fPrefecture, "prefecture"), (_fCity, "city"),
        (_fArea, "area"), (_fZip, "zip"),
    };

    /// <summary>Runs the list again. Waits a little so that several clicks on a
    /// filter (or a fast round of list keystrokes) make one round trip and not many.</summary>
    private void Requery()
    {
        // While ReloadFacets or ReloadPurchaseFacets is refilling the boxes, changes caused by
        // that refill do not start a query.
        if (_refillingFacets) return;
        // A changed filter can hold fewer rows, so the list starts again from the first page.
        _cPageIndex = 0;
        // Stopping before starting restarts the interval, so only the last change within it sends
        // a query.
        _cDebounce.Stop();
        _cDebounce.Start();
    }

    private static string? FilterValue(MultiPick cb) => cb.Value;

    /// <summary>
    /// An unchecked picker means no limit on that side; a checked one gives an ISO date such as
    /// 2024-03-07.
    /// </summary>
    private static string? DateValue(DateTimePicker d) => d.Checked ? d.Value.ToString("yyyy-MM-dd") : null;

    /// <summary>
    /// Builds the query from the controls, with null meaning no limit for each part. Amounts accept
    /// a comma or a dot: "12,5" becomes 12.5, and text that does not parse, including empty text,
    /// gives null. The source box maps index 1 to "erp", 2 to "manual" and 0 to null. The removed
    /// box gives null when checked and true when unchecked.
    /// </summary>
    private ContactFilter CurrentFilter()
    {
        // Only boxes with a value are kept, keyed by facet name. An empty dictionary is sent as
        // null.
        var fields = FieldBoxes
            .Where(f => FilterValue(f.Box) is not null)
            .ToDictionary(f => f.Facet, f => FilterValue(f.Box)!);
        var purchase = new PurchaseFilter(
            FilterValue(_pFamily), FilterValue(_pSubfamily), FilterValue(_pCategory), FilterValue(_pBrand),
            FilterValue(_pStore), DateValue(_pFrom), DateValue(_pTo), FilterValue(_pRange));
        // The "did not buy" filter carries only a family; every other field stays null.
        var notBought = FilterValue(_nFamily) is { } notBoughtFamily
            ? new PurchaseFilter(notBoughtFamily, null, null, null, null, null, null, null) : null;
        return new ContactFilter(
            _cSearch.Text.Trim(),
            fields.Count > 0 ? fields : null,
            _fErpActive.Checked ? true : null,
            _fRemoved.Checked ? null : true,
            _fSource.SelectedIndex switch { 1 => "erp", 2 => "manual", _ => null },
            _fGdpr.SelectedIndex switch { 1 => true, 2 => false, _ => null },
            DateValue(_lpFrom),
            DateValue(_lpTo),
            decimal.TryParse(_minTotal.Text.Trim().Replace(',', '.'), NumberStyles.Number,
                CultureInfo.InvariantCulture, out var minTotal) ? minTotal : null,
            new[] { purchase.Family, purchase.Subfamily, purchase.Category, purchase.Brand, purchase.Range, purchase.Store, purchase.From, purchase.To }
                .Any(x => x is not null) ? purchase : null,
            notBought,
            _fReach.SelectedIndex switch { 1 => "mobile", 2 => "email", _ => null },
            decimal.TryParse(_minBalance.Text.Trim().Replace(',', '.'), NumberStyles.Number,
                CultureInfo.InvariantCulture, out var minBalance) ? minBalance : null);
    }

    /// <summary>
    /// Builds the one-line summary of the current filter, with parts joined by " · ". For example,
    /// search text abc with GDPR signed gives "abc · GDPR signed" in the chosen language. With no
    /// part set it gives the "no filter" text.
    /// </summary>
    private string DescribeFilter()
    {
        var f = CurrentFilter();
        var parts = new List<string>();
        if (!string.IsNullOrEmpty(f.Search)) parts.Add(f.Search);
        if (f.Fields is not null) parts.AddRange(f.Fields.Values.Select(Many));
        if (f.Gdpr is { } signed) parts.Add(L.T(signed ? "GDPR signed" : "no GDPR form"));
        if (f.Bought is { } b)
            parts.Add(L.T("bought") + " " + string.Join(" ", new[] { b.Family, b.Subfamily, b.Category, b.Brand, b.Range, b.Store }.Where(x => x is not null).Select(x => Many(x!)))
                      + (b.From is not null || b.To is not null ? $" ({Date(b.From)}–{Date(b.To)})" : ""));
        if (f.NotBought is { } nb) parts.Add(L.T("did not buy") + " " + Many(nb.Family ?? ""));
        if (f.LastPurchaseFrom is not null || f.LastPurchaseTo is not null)
            parts.Add(L.T("last purchase") + " " + Date(f.LastPurchaseFrom) + "–" + Date(f.LastPurchaseTo));
        if (f.MinTotal is { } total) parts.Add(L.F("spent ≥ {0} €", total));
        if (f.MinBalance is { } balance) parts.Add(L.F("balance ≥ {0} €", balance));
        if (f.ErpActive == true) parts.Add(L.T("active in ERP"));
        if (f.Reach is not null) parts.Add(L.T(f.Reach == "email" ? "with email" : "with mobile"));
        return parts.Count > 0 ? string.Join(" · ", parts) : L.T("no filter");
    }

    /// <summary>Several picked values come joined by line breaks; they are shown
    /// on one line, separated by slashes.</summary>
    private static string Many(string v) => v.Replace("\n", " / ");

    /// <summary>ISO "2026-01-31" → "31/01/2026" for the desk. Unparseable → as it came.</summary>
    private static string Date(string? iso) =>
        DateTime.TryParseExact(iso, "yyyy-MM-dd", null, DateTimeStyles.None, out var d)
            ? d.ToString("dd/MM/yyyy") : iso ?? "";

    /// <summary>
    /// A facet that is absent from the response leaves the box with no items rather than failing.
    /// </summary>
    private static void Refill(MultiPick cb, IEnumerable<Facet>? values) =>
        cb.SetItems((values ?? Array.Empty<Facet>()).Select(f => f.Value));

    /// <summary>
    /// Fetches every field facet and fills each box listed in FieldBoxes. It then refills all the
    /// purchase boxes. The flag is cleared in finally, so a failing refill cannot leave queries
    /// blocked.
    /// </summary>
    private async Task ReloadFacets()
    {
        var facets = await _api.Facets();
        _refillingFacets = true;
        try
        {
            foreach (var (box, facet) in FieldBoxes)
                Refill(box, facets.GetValueOrDefault(facet));
        }
        finally { _refillingFacets = false; }

        // narrowOnly false refills every purchase box, not just the subfamily and category boxes.
        await ReloadPurchaseFacets(narrowOnly: false);
    }

    /// <summary>The purchase filter: picking a family or subfamily narrows the
    /// subfamily and type boxes to what goes with it. The other boxes keep their
    /// items, so that changing a limit does not clear a choice made in one of them.</summary>
    private async Task ReloadPurchaseFacets(bool narrowOnly)
    {
        var family = FilterValue(_pFamily);
        var sub = FilterValue(_pSubfamily);
        // Skips the round trip when the family and subfamily are the same as at the last fetch.
        if (narrowOnly && family == _facetFamily && sub == _facetSubfamily) return;
        // The pair is recorded before the await, so a second call made meanwhile with the same
        // pair returns early.
        _facetFamily = family;
        _facetSubfamily = sub;

        var f = await _api.PurchaseFacets(family, sub);
        _refillingFacets = true;
        try
        {
            Refill(_pSubfamily, f.GetValueOrDefault("subfamily"));
            Refill(_pCategory, f.GetValueOrDefault("category"));
            if (!narrowOnly)
            {
                Refill(_pFamily, f.GetValueOrDefault("family"));
                Refill(_nFamily, f.GetValueOrDefault("family"));
                Refill(_pBrand, f.GetValueOrDefault("brand"));
                // The brand box's container is hidden when the server returns no brands.
                if (_pBrand.Parent is { } p) p.Visible = f.GetValueOrDefault("brand") is { Count: > 0 };
                Refill(_pRange, f.GetValueOrDefault("range"));
                Refill(_pStore, f.GetValueOrDefault("store"));
            }
        }
        finally { _refillingFacets = false; }
    }

    // --------------------------------------------------------------------
    // The data

    private async Task ReloadContacts()
    {
        // An empty customer-type box is taken to mean the facets were never loaded, so they are
        // fetched before the first query.
        if (_fCustomerType.ItemCount == 0) await ReloadFacets();
        var filter = CurrentFilter();
        // The sort column index picks the server sort key from ContactSortKeys.
        var sort = ContactSortKeys[_cSortColumn];
        // The offset is the page index times the page size: page index 2 with size 1,000 asks for
        // rows from offset 2,000.
        var page = await _api.Contacts(filter, _cPageSize, _cPageIndex * _cPageSize, sort, _cSortDesc);
        // An empty page past the first means the filter narrowed and the page index now
        // points past the end. Jump to the last page: total 2,500 and page size 1,000 give
        // (2,499)/1,000 = 2, the third page, rows 2,001–2,500; a total of 0 gives the first.
        if (page.Items.Count == 0 && _cPageIndex > 0)
        {
            // The result narrowed and the page fell past its end: back to the last page.
            _cPageIndex = (page.Total - 1) / _cPageSize;
            page = await _api.Contacts(filter, _cPageSize, _cPageIndex * _cPageSize, sort, _cSortDesc);
        }
        // _names gathers the name for each number seen on any page. Entries are only added or
        // overwritten here.
        foreach (var c in page.Items) _names[c.Number] = c.Name;
        // Old selected indices would point at different contacts on the new page, so they are
        // cleared.
        _contacts.SelectedIndices.Clear();
        _contactTotal = page.Total;
        // When the new page is shorter, the virtual size is cut before the rows are swapped. This
        // keeps the control from claiming more rows than the new list holds.
        if (page.Items.Count < _contacts.VirtualListSize) _contacts.VirtualListSize = page.Items.Count;
        _contactRows = page.Items;
        _contacts.VirtualListSize = _contactRows.Count;
        _contacts.Invalidate();
        _cCount.Text = L.F("{0} contact(s)", page.Total);
        // Each new page is scrolled back to its first row.
        if (_contactRows.Count > 0) _contacts.EnsureVisible(0);
        UpdatePager();
        UpdateContactFooter();
    }

    private void UpdatePager()
    {
        _cPaging = true;                                // the box setter raises Changed
        // The page box's range is set before its value, so the value always lies within the new
        // maximum.
        _cPageBox.Maximum = PageCount;
        _cPageBox.Value = _cPageIndex + 1;
        _cPaging = false;
        _cPageOf.Text = L.F("of {0}", Count(PageCount));
        // First and Previous are enabled only after the first page; Next and Last only before the
        // last page.
        _cFirst.Enabled = _cPrev.Enabled = _cPageIndex > 0;
        _cNext.Enabled = _cLast.Enabled = _cPageIndex < PageCount - 1;
    }

    /// <summary>Shown: 1–1000 of 34,012 — when the list is bigger than its screen the
    /// operator must know that a send will use more rows than he can see.</summary>
    private void UpdateContactFooter()
    {
        // With page index 2 and size 1,000, the first shown row is 2,001. An empty page shows 0.
        var from = _contactRows.Count == 0 ? 0 : _cPageIndex * _cPageSize + 1;
        _cFooter.Text = L.F("Shown: {0}–{1} of {2}   ·   Selected: {3}",
            Count(from), Count(_cPageIndex * _cPageSize + _contactRows.Count),
            Count(_contactTotal), Count(_contacts.SelectedIndices.Count));
    }

    /// <summary>
    /// Formats with thousands grouping in the UI language: 34012 gives "34.012" in Greek and
    /// "34,012" in English.
    /// </summary>
    private static string Count(int n) => n.ToString("N0", CultureInfo.GetCultureInfo(L.Greek ? "el-GR" : "en-US"));

    /// <summary>
    /// Supplies rows to the virtual list on demand. The strings follow the column order, and Tag
    /// keeps the contact for later actions.
    /// </summary>
    private ListViewItem ContactItem(int index)
    {
        if (index >= _contactRows.Count)                 // a new page is loading: show a blank row
            return new ListViewItem(Enumerable.Repeat("", _contacts.Columns.Count).ToArray());
        var c = _contactRows[index];
        var item = new ListViewItem(new[]
        {
            c.Name, c.Number, c.CustomerType,
            c.PersonGroup, c.Profession, c.City, c.Area, c.Prefecture,
            Date(c.LastPurchase),
            c.Purchases > 0 ? c.Purchases.ToString() : "",
            c.TotalAmount > 0 ? c.TotalAmount.ToString("N0", Money) : "",
            c.Balance is { } b && b != 0 ? b.ToString("N2", Money) + " €" : "",
            Date(c.GdprDate),
            c.EmailOptOut.Length > 0 ? "⛔ " + c.Email : c.Email,
            c.Afm, c.Code,
            L.T(c.Source == "manual" ? "Manual" : "ERP"),
        }) { Tag = c };
        // Contacts inactive here or in the ERP are drawn in grey.
        if (!c.Active || !c.ErpActive) item.ForeColor = SystemColors.GrayText;
        return item;
    }

    /// <summary>
    /// Indices beyond the loaded rows are dropped, so a selection made during a page change returns
    /// only real contacts.
    /// </summary>
    private List<Contact> SelectedContacts() => _contacts.SelectedIndices.Cast<int>()
        .Where(i => i < _contactRows.Count).Select(i => _contactRows[i]).ToList();

    /// <summary>
    /// Reloads the groups and rebuilds both lists. It keeps the selected group and the checked
    /// groups by id across the rebuild.
    /// </summary>
    private async Task ReloadGroups()
    {
        _groups = await _api.Groups();
        var sel = (_groupList.SelectedItem as Group)?.Id;
        var checkedIds = _groupPick.CheckedItems.Cast<Group>().Select(g => g.Id).ToHashSet();
        _groupList.BeginUpdate();
        _groupList.Items.Clear();
        foreach (var g in _groups) _groupList.Items.Add(g);
        _groupList.EndUpdate();
        var i = _groups.FindIndex(g => g.Id == sel);
        // When the previously selected group is gone, nothing is selected after the clear.
        // ReloadMembers then empties the member list and its count.
        if (i >= 0) _groupList.SelectedIndex = i;
        else await ReloadMembers();
        _groupPick.Items.Clear();
        foreach (var g in _groups) _groupPick.Items.Add(g, checkedIds.Contains(g.Id));
        // Group sizes may have changed, so the recipient counter is refreshed.
        UpdateCounter();
    }

    /// <summary>
    /// Format handler that shows each group as its name followed by its member count in brackets.
    /// </summary>
    private static void GroupFormat(object? s, ListControlConvertEventArgs e)
    {
        if (e.ListItem is Group g) e.Value = $"{g.Name}  ({g.Count})";
    }

    private async Task ReloadMembers()
    {
        // Members are cleared first, so the list is empty when no group is selected or before the
        // fetch returns.
        _members.Items.Clear();
        if (_groupList.SelectedItem is not Group g) { _gCount.Text = ""; return; }
        var members = await _api.Members(g.Id);
        _members.BeginUpdate();
        foreach (var m in members)
            _members.Items.Add(new ListViewItem(new[] { m.Name, m.Number, m.CustomerType, m.City, Date(m.LastPurchase), m.Afm })
            { Tag = m, ForeColor = m.Active ? SystemColors.WindowText : SystemColors.GrayText });
        _members.EndUpdate();
        // Inactive members are counted separately and reported in grey, as skipped when sending.
        var removed = members.Count(c => !c.Active);
        _gCount.Text = L.F("{0} member(s) in \"{1}\"", members.Count, g.Name)
            + (removed > 0 ? L.F(" · {0} removed from ERP (grey, skipped when sending)", removed) : "");
    }

    /// <summary>
    /// Refreshes the campaign list and keeps the selected campaign by id. The id-to-name map
    /// gathers every campaign fetched, including hidden ones.
    /// </summary>
    private async Task ReloadCampaigns()
    {
        var campaigns = await _api.Campaigns();
        foreach (var c in campaigns) _campaignNames[c.Id] = c.Name;
        var sel = Selected<Campaign>(_campaigns)?.Id;
        _campaigns.BeginUpdate();
        _campaigns.Items.Clear();
        foreach (var c in campaigns)
        {
            // Sends to a single number are campaigns too; the list keeps them
            // hidden unless the operator asks to see them.
            if (!_showSingles.Checked && c.Name == "Single message") continue;
            var item = new ListViewItem(new[]
            {
                c.Id.ToString(), c.Created, (c.Channel == "email" ? "✉ " : "") + L.CampaignName(c.Name), L.State(c.Status),
                c.Total.ToString(), c.Sent.ToString(), c.Failed.ToString(), c.Pending.ToString(), c.CreatedBy, c.CreatedIp,
                OneLine(c.Text),
            }) { Tag = c };
            // Running campaigns are drawn in the accent colour.
            if (c.Status == "running") item.ForeColor = Accent;
            _campaigns.Items.Add(item);
            if (c.Id == sel) item.Selected = true;
        }
        _campaigns.EndUpdate();
    }

    /// <summary>Starts a new message to the given number and moves to the large text box.</summary>
    private void StartCompose(string number)
    {
        _chSms.Checked = true;
        _toOne.Checked = true;
        _number.Text = number;
        // Tab index 2 is the tab that holds the message fields.
        _tabs.SelectedIndex = 2;
        _text.Focus();
    }

    /// <summary>
    /// An email message is answered by email to the same address and name; anything else becomes an
    /// SMS to its number.
    /// </summary>
    private void Reply(Message m)
    {
        if (m.Channel == "email") { StartEmail(m.Number, NameOf(m)); return; }
        StartCompose(m.Number);
    }

    /// <summary>The same as StartCompose, for email: the address and the name in the same fields.</summary>
    private void StartEmail(string address, string name)
    {
        _chEmail.Checked = true;
        _toOne.Checked = true;
        _number.Text = address;
        _numberName.Text = name;
        _tabs.SelectedIndex = 2;
        _subject.Focus();
    }

    /// <summary>Under the message text box: the live SMS counter while the message is
    /// an SMS campaign, the recipient count for whichever list is checked.</summary>
    private void UpdateCounter()
    {
        // Email has no per-message size or cost: each message goes to one address.
        var email = _chEmail.Checked;
        // For SMS, the line starts with SmsText.Describe of the text as typed.
        var t = email ? L.T("Email · one message per address") : SmsText.Describe(_text.Text);
        if (_toGroups.Checked)
        {
            var checkedGroups = _groupPick.CheckedItems.Cast<Group>().ToList();
            // Adds up the counts of the checked groups: groups of 120 and 80 give "up to 200".
            t += checkedGroups.Count == 0
                ? L.T("   ·   no group selected")
                : L.F("   ·   up to {0} recipients", checkedGroups.Sum(g => g.Count));
        }
        else if (_toFilter.Checked)
        {
            // The filter count used depends on the channel: email addresses for email, otherwise
            // the SMS figure.
            t += L.F("   ·   up to {0} recipients", email ? _campaignFilterEmails : _campaignFilterCount);
        }
        else if (_toFile.Checked)
        {
            t += _fileList is null ? L.T("   ·   no file chosen") : L.F("   ·   {0} recipients", ListCount(email));
        }

        // A placeholder is any message field name in braces, matched without regard to case. Its
        // value differs per recipient, so the length shown is not final.
        if (!email && MessageFields.Any(f => _text.Text.Contains("{" + f + "}", StringComparison.OrdinalIgnoreCase)))
            t += L.T("   ·   with customer fields: the length changes per recipient");

        _counter.Text = t;
    }

    /// <summary>
    /// Counts the workbook rows that have an address for the channel: an email for email, a number
    /// for SMS. No file loaded gives 0.
    /// </summary>
    private int ListCount(bool email)
    {
        var r = _fileList;
        return r is null ? 0 : r.Rows.Count(x => email ? x.Email is not null : x.Number is not null);
    }

    /// <summary>Reads a workbook and checks it; what is returned is what the send uses
    /// when it returns. No rows are written, not even as a copy.</summary>
    private async Task OpenRecipientList()
    {
        using var dlg = new OpenFileDialog { Filter = L.T("Excel workbook") + " (*.xlsx)|*.xlsx", Title = L.T("Open recipient list") };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        // The wait cursor stays on while reading and is reset in finally, whether the read
        // succeeds or fails.
        UseWaitCursor = true;
        RecipientList.Result r;
        try
        {
            // Reads on a pool thread so the window stays responsive. Numbers go through Normalize
            // and addresses are checked with LooksLikeEmail.
            r = await Task.Run(() => RecipientList.Read(dlg.FileName, Normalize, LooksLikeEmail));
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or ArgumentException or InvalidOperationException)
        {
            Info(L.F("Could not read the file: {0}", ex.Message));
            return;
        }
        finally { UseWaitCursor = false; }

        // The new list replaces any earlier one and becomes the selected recipient source.
        _fileList = r;
        _fileName = Path.GetFileName(dlg.FileName);
        var sms = r.Rows.Count(x => x.Number is not null);
        var email = r.Rows.Count(x => x.Email is not null);
        _fileInfo.Text = L.F("{0}: {1} mobiles, {2} emails", _fileName, sms, email)
                         + (r.Problems.Count > 0 ? "  ·  " + L.F("{0} row(s) with problems", r.Problems.Count) : "");
        // The file line turns to the Bad colour when any row has a problem.
        _fileInfo.ForeColor = r.Problems.Count > 0 ? Bad : Theme.Text;
        _toFile.Checked = true;
        UpdateCounter();

        var report = L.F("Read «{0}»: {1} recipients ({2} with a mobile, {3} with an email).", _fileName, r.Rows.Count, sms, email);
        if (r.Duplicates > 0) report += "\n" + L.F("{0} repeated row(s) were skipped.", r.Duplicates);
        // At most 15 problems are listed. With 20 problems, 15 are shown followed by "… and 5
        // more".
        if (r.Problems.Count > 0)
            report += "\n\n" + L.T("Problems:") + "\n" + string.Join("\n", r.Problems.Take(15))
                      + (r.Problems.Count > 15 ? "\n" + L.F("… and {0} more", r.Problems.Count - 15) : "");
        report += "\n\n" + L.T("The list is used for this send only; it is not added to the contacts.");
        Info(report);
    }

    /// <summary>
    /// Writes an empty recipient workbook where the operator chooses. It then offers to open it
    /// with the program the system uses for .xlsx files.
    /// </summary>
    private void SaveRecipientTemplate()
    {
        using var dlg = new SaveFileDialog
        {
            Filter = L.T("Excel workbook") + " (*.xlsx)|*.xlsx",
            FileName = L.T("Recipients") + ".xlsx",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            RecipientList.WriteTemplate(dlg.FileName);
            if (Confirm(L.F("The template was saved to\n{0}\n\nOpen it now in Excel?", dlg.FileName)))
                Process.Start(new ProcessStartInfo(dlg.FileName) { UseShellExecute = true });
        }
        catch (IOException ex) { Info(L.F("Could not save the file: {0}", ex.Message)); }
    }

    /// <summary>Loose check for an address: something@something.something, no spaces or separators.</summary>
    private static bool LooksLikeEmail(string s) =>
        System.Text.RegularExpressions.Regex.IsMatch(s.Trim(), @"^[^@\s;,<>""]+@[^@\s;,<>""]+\.[A-Za-z]{2,}$");
}
