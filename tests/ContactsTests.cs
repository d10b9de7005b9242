/*
 * Drives MainForm without showing it: each test runs on the UI thread through Ui.Run, calls the
 * form's private methods and reads its private fields by name, and checks the outcome against the
 * same server through its own Api client. A Person polls for modal dialogs and answers them from a
 * queue of steps, so it must exist before the call that opens them; Job pairs the two and returns
 * what the dialogs said. Typing and picking can start the form's own debounced reloads, so the
 * helpers stop the debounce timer and reload explicitly, waiting first with settle when a box's
 * event may already have started a reload.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json.Nodes;
using MiteRa.Desktop;
using Control = System.Windows.Forms.Control;
using Step = System.Func<System.Windows.Forms.Form, bool>;

namespace MiteRa.Tests;

// Contacts and their filters, the ERP import, manual contacts, a contact's purchases and messages,
// email unsubscribes, groups, and the filter as a campaign target; each through the window's own code on Xvfb.
[Collection("server")]
public class ContactsTests(ServerFixture server)
{
    /// <summary>
    /// Used by the checks that ask the server directly for what the window should show.
    /// </summary>
    private readonly Api api = server.Api();

    [Fact]
    public Task ContactsPageSortsAndCountsInTheFooter() => Ui.Run(async () =>
    {
        var form = await Opened();
        // The expected count uses ErpActive and Active, the filter the newly opened window shows;
        // equal total and row count mean that all of these contacts fit on one page.
        var total = await api.CountContacts(new ContactFilter(ErpActive: true, Active: true));
        Assert.Equal((total, total, L.F("{0} contact(s)", total)), (Total(form), Rows(form).Count, Text(form, "_cCount")));
        // Rows 0 and 2 are selected, so the footer shows the whole range from 1 to total and
        // Selected: 2.
        var list = Select(form, 0, 2);
        Assert.Equal(L.F("Shown: {0}–{1} of {2}   ·   Selected: {3}", 1, total, total, 2), Text(form, "_cFooter"));
        foreach (var desc in new[] { true, false })   // «Spent €» starts high to low; a second click turns it
        {
            // The column's click handler is called directly because the window is never shown;
            // each call flips column 10's direction, and the first call sorts high to low.
            Ui.Call(list, "OnColumnClick", new ColumnClickEventArgs(10));
            // settle waits for any reload the header click started, so the rows checked come from
            // this reload.
            await Reload(form, settle: true);
            var spent = Rows(form).Select(c => c.TotalAmount).ToList();
            Assert.Equal(desc ? spent.OrderByDescending(t => t) : spent.OrderBy(t => t), spent);
            Assert.EndsWith(desc ? " ▼" : " ▲", list.Columns[10].Text);
        }
        // The list items follow Rows: the first item's text is the first contact's name, and the
        // last item's second column holds the last contact's number.
        Assert.Equal((Rows(form)[0].Name, Rows(form)[^1].Number), (list.Items[0].Text, list.Items[total - 1].SubItems[1].Text));
    });

    [Fact]
    public Task EveryFilterBoxNarrowsTheListToWhatItSays() => Ui.Run(async () =>
    {
        var form = await Opened();
        var all = Rows(form);
        // Each contact's purchases are fetched once, up front, so every purchase filter can be
        // checked against them.
        var bought = new Dictionary<long, List<Purchase>>();
        foreach (var c in all) bought[c.Id] = await api.Purchases(c.Id);
        // Ids are compared after sorting, so row order does not matter; an empty expectation
        // fails, so a filter that matches nobody cannot pass just by showing nobody.
        async Task Shows(Func<Contact, bool> expected, bool settle = true)
        {
            await Reload(form, settle);
            var want = all.Where(expected).Select(c => c.Id).OrderBy(i => i).ToList();
            Assert.NotEmpty(want);
            Assert.Equal(want, Rows(form).Select(c => c.Id).OrderBy(i => i));
        }
        foreach (var field in new[] { "CustomerType", "PersonGroup", "PersonCategory", "Profession", "Sex", "PersonKind", "Region", "Prefecture", "City", "Area", "Zip" })
        {
            var picks = Pick(form, "_f" + field, 2);
            // A contact's field can hold several values separated by commas, and the contact
            // matches when any of them is among the two picked values; Pick with 0 then unchecks
            // the box again.
            await Shows(c => ((string)typeof(Contact).GetProperty(field)!.GetValue(c)!).Split(',').Intersect(picks).Any(), false);
            Pick(form, "_f" + field, 0);
        }
        foreach (var (box, of) in new (string, Func<Purchase, string?>)[] { ("_pFamily", p => p.Family), ("_pSubfamily", p => p.Subfamily),
            ("_pCategory", p => p.Category), ("_pBrand", p => p.Brand), ("_pRange", p => p.Range), ("_pStore", p => p.Store), ("_nFamily", p => p.Family) })
        {
            var pick = Pick(form, box, 1)[0];
            // For _nFamily, a did-not-buy box, comparing with false inverts the check: every
            // contact shown must have no purchase of that family, while each other box requires at
            // least one such purchase.
            await Shows(c => bought[c.Id].Any(p => of(p) == pick) == (box != "_nFamily"), false);
            Pick(form, box, 0);
        }
        (Date(form, "_pFrom").Value, Date(form, "_lpFrom").Value, Date(form, "_lpTo").Value) = (new DateTime(2025, 6, 1), new DateTime(2025, 9, 1), new DateTime(2025, 12, 31));
        // The dates are compared as text, which orders yyyy-MM-dd strings the same way as the
        // dates themselves: some purchase last made on or after 1 June 2025, and the contact's
        // last purchase between 1 September and 31 December 2025.
        await Shows(c => bought[c.Id].Any(p => string.CompareOrdinal(p.LastDate, "2025-06-01") >= 0) && c.LastPurchase is var l
            && string.CompareOrdinal(l, "2025-09-01") >= 0 && string.CompareOrdinal(l, "2025-12-31") <= 0);
        // Unchecking a picker drops its date from the filter.
        foreach (var d in new[] { "_pFrom", "_lpFrom", "_lpTo" }) Ui.Get<DateTimePicker>(form, d).Checked = false;
        // The amount is typed with a decimal comma and expected as 2000.5; a search typed without
        // accents or capitals is still expected to find Ιωάννου.
        foreach (var (box, text, expected) in new (string, string, Func<Contact, bool>)[] { ("_minTotal", "2000,5", c => c.TotalAmount >= 2000.5m),
            ("_minBalance", "1000", c => c.Balance >= 1000), ("_cSearch", "ιωαννου", c => c.Name.Contains("Ιωάννου")) })
        {
            Type(form, box, text);
            await Shows(expected, false);
            Type(form, box, "");
        }
        // Index 0 of each combo means no limit and is restored after each case; in the other
        // cases, _fReach 1 requires a mobile and 2 requires an email.
        foreach (var (box, index, expected) in new (string, int, Func<Contact, bool>)[] { ("_fGdpr", 1, c => c.GdprDate.Length > 0),
            ("_fGdpr", 2, c => c.GdprDate == ""), ("_fSource", 1, c => c.Source == "erp"), ("_fReach", 1, c => c.Number != ""), ("_fReach", 2, c => c.Email != "") })
        {
            Ui.Get<ComboBox>(form, box).SelectedIndex = index;
            await Shows(expected);
            Ui.Get<ComboBox>(form, box).SelectedIndex = 0;
        }
        // Unchecking the ERP-active box widens the list to every active contact, including some
        // that are no longer active in the ERP.
        Ui.Get<CheckBox>(form, "_fErpActive").Checked = false;
        await Reload(form, settle: true);
        Assert.Equal(await api.CountContacts(new ContactFilter(Active: true)), Total(form));
        Assert.Contains(Rows(form), c => !c.ErpActive);
    });

    [Fact]
    public Task FilterIsBuiltFromTheBoxesAndDescribedInWords() => Ui.Run(async () =>
    {
        var form = await Opened();
        // The surrounding spaces are expected to be trimmed in the description.
        Type(form, "_cSearch", " Ιωάννου ");
        Pick(form, "_fCity", 0, "Λάρισα", "Πάτρα");
        Pick(form, "_pFamily", 0, "Κλιματισμός");
        Pick(form, "_nFamily", 0, "Μικροσυσκευές");
        (Date(form, "_pFrom").Value, Date(form, "_pTo").Value, Date(form, "_lpTo").Value) = (new DateTime(2024, 1, 1), new DateTime(2024, 12, 31), new DateTime(2025, 12, 31));
        Type(form, "_minTotal", "1000,5");
        Type(form, "_minBalance", "πολλά");   // not an amount: no limit
        (Ui.Get<ComboBox>(form, "_fGdpr").SelectedIndex, Ui.Get<ComboBox>(form, "_fSource").SelectedIndex, Ui.Get<ComboBox>(form, "_fReach").SelectedIndex) = (1, 2, 2);
        // With removed contacts included, the filter leaves Active as null.
        Ui.Get<CheckBox>(form, "_fRemoved").Checked = true;
        // The filter is built straight from the boxes, with no reload in between.
        var f = (ContactFilter)Ui.Call(form, "CurrentFilter")!;
        // The picked cities travel as one value joined by a line break; _fSource index 2 gives
        // manual, and _pTo becomes Bought.To.
        Assert.Equal(("Λάρισα\nΠάτρα", "manual", null, null, "2024-12-31"), (f.Fields!["city"], f.Source, f.Active, f.MinBalance, f.Bought!.To));
        // The parts are joined with a middle dot, and GDPR comes before the purchase parts even
        // though its combo was set after them; the last-purchase range has no start, and neither
        // the unreadable balance nor the removed box adds a part.
        Assert.Equal(string.Join(" · ", "Ιωάννου", "Λάρισα / Πάτρα", L.T("GDPR signed"), L.T("bought") + " Κλιματισμός (01/01/2024–31/12/2024)",
            L.T("did not buy") + " Μικροσυσκευές", L.T("last purchase") + " –31/12/2025", L.F("spent ≥ {0} €", 1000.5m), L.T("active in ERP"),
            L.T("with email")), Ui.Call(form, "DescribeFilter"));
        await Task.Delay(300);   // the boxes' own reloads end
    });

    [Fact]
    public Task ClearFiltersShowsEveryContactAgain() => Ui.Run(async () =>
    {
        var form = await Opened();
        // A date and a city are set so that clearing has something to undo.
        Date(form, "_lpTo").Value = new DateTime(2025, 12, 31);
        Pick(form, "_fCity", 0, "Λάρισα");
        await Reload(form, settle: true);
        Press(form, L.T("Clear filters"));
        await Reload(form, settle: true);
        // Clearing also unchecks the ERP-active box, because the count matches Active alone.
        Assert.Equal(await api.CountContacts(new ContactFilter(Active: true)), Total(form));
        Assert.Equal(L.T("no filter"), Ui.Call(form, "DescribeFilter"));
    });

    [Fact]
    public Task PagingPastTheEndGoesToTheLastPage() => Ui.Run(async () =>
    {
        var form = await Opened();
        var total = Total(form);
        // The page index is private, so reflection sets it to a page past the end.
        var page = typeof(MainForm).GetField("_cPageIndex", BindingFlags.Instance | BindingFlags.NonPublic)!;
        page.SetValue(form, 3);   // the list had more pages before the filter narrowed it
        await Reload(form);
        // The reload clamps the index to page 0, the only page, which the page box shows as 1.
        Assert.Equal((0, total, 1m), ((int)page.GetValue(form)!, Rows(form).Count, Ui.Get<NumericUpDown>(form, "_cPageBox").Value));
        // With a single page, neither arrow can move.
        Assert.False(Ui.Get<Button>(form, "_cNext").Enabled || Ui.Get<Button>(form, "_cPrev").Enabled);
        page.SetValue(form, 3);
        // Page 3 is set again together with a search that matches nobody, and the footer shows an
        // empty range rather than a page past the end.
        Type(form, "_cSearch", "nobody-" + Guid.NewGuid());
        await Reload(form);
        Assert.Equal(L.F("Shown: {0}–{1} of {2}   ·   Selected: {3}", 0, 0, 0, 0), Text(form, "_cFooter"));
    });

    [Fact]
    public async Task RefreshFromTheErpReportsWhatChangedAndKeepsTheGoneGrey()
    {
        // A private server, so the import does not change the shared server's contacts.
        using var erp = new OwnServer();
        var doc = JsonNode.Parse(File.ReadAllText(erp.File))!;
        // The export stores each row as an array under a list of column names; col turns a name
        // into its index.
        Func<string, int> col = doc["columns"]!.AsArray().Select(c => (string)c!).ToList().IndexOf;
        var customers = doc["customers"]!.AsArray();
        var gone = customers.First(c => (string)c![col("mobile")]! == "")!;   // one without a mobile leaves the ERP
        // Its id comes from a search by its code, made before the import drops it.
        var goneId = (await erp.Api.Contacts(new ContactFilter(Search: (string)gone[col("code")]!))).Items.Single().Id;
        await erp.Api.CreateGroup("Πελάτες");
        var group = (await erp.Api.Groups()).Single();
        // The group gets the leaving customer and one customer with a mobile, so its count later
        // shows one grey member.
        await erp.Api.AddToGroup(group.Id, [goneId, (await erp.Api.Contacts(new ContactFilter(Reach: "mobile"), 1)).Items[0].Id], null);
        customers.Remove(gone);
        // A rename, which the import should count as one update.
        customers[0]![col("name")] = "Άλλο Όνομα";
        var fresh = customers[0]!.DeepClone();   // a new customer with an email and no mobile
        (fresh[col("code")], fresh[col("mobile")], fresh[col("email")], fresh[col("purchases")]) = ("Π09999", "", "new@example.gr", new JsonArray());
        customers.Add(fresh);
        var before = await erp.Api.Import();   // the stand-in read the same export at its start
        // Only now is the changed export written, for the window's import to read.
        File.WriteAllText(erp.File, doc.ToJsonString());
        await Ui.Run(async () =>
        {
            var form = new MainForm(erp.Settings);
            // The row count and the distinct mobiles match the first read: one row left and one
            // came, neither with a mobile, and the renamed row keeps its number.
            string Report(int inserted, int updated) =>
                L.F("Read {0} customers and found {1} distinct mobiles (69…).\n{2} new, {3} updated", before.Rows, before.MobilesFound, inserted, updated);
            // The second of the two dialogs is the report: 1 new, 1 updated, 1 added by email, 1
            // no longer in the ERP, and purchase rows fewer by the gone customer's purchases,
            // since the new customer has none.
            Assert.Equal(Report(1, 1) + " · " + L.F("{0} customers without a mobile were added with their email", 1)
                + L.F(", {0} no longer in the ERP (kept, but not messaged).", 1) + "\n"
                + L.F("{0} purchase-history rows.", before.PurchaseRows - gone[col("purchases")]!.AsArray().Count), (await Job(form, "ImportContacts", Ok, Ok))[1]);
            Assert.Equal(2, Rows(form).Count(c => c.Code == "Π09999" || c.Name == "Άλλο Όνομα"));   // the list reloaded
            Assert.DoesNotContain(Rows(form), c => c.Id == goneId);
            // Removed contacts appear only when this box is checked, and they are shown in grey.
            Ui.Get<CheckBox>(form, "_fRemoved").Checked = true;
            await Reload(form, settle: true);
            Assert.Equal(SystemColors.GrayText, Select(form).Items[Rows(form).FindIndex(c => c.Id == goneId)].ForeColor);
            await Ui.CallAsync(form, "ReloadGroups");
            // The only group is selected; its members load after the selection, so the test waits
            // for them.
            Ui.Get<ListBox>(form, "_groupList").SelectedIndex = 0;
            await Until(() => Ui.Get<ListView>(form, "_members").Items.Count == 2);
            Assert.Equal(L.F("{0} member(s) in \"{1}\"", 2, "Πελάτες") + L.F(" · {0} removed from ERP (grey, skipped when sending)", 1), Text(form, "_gCount"));
            Assert.StartsWith(Report(0, 0) + ".\n", (await Job(form, "ImportContacts", Ok, Ok))[1]);   // read again: no change
            File.Delete(erp.File);
            // With the export deleted, the import reports the server's read failure.
            Assert.StartsWith(L.F("Import failed: {0}", $"The ERP export {erp.File} could not be read"), (await Job(form, "ImportContacts", Ok, Ok))[1]);
            File.WriteAllText(erp.File, """{ "columns": [], "customers": [[]] }""");   // a row the server cannot read: it answers 500
            // This time the button itself is pressed, and the second dialog carries the server's
            // status text.
            using var person = new Person(Ok, Ok);
            Press(form, L.T("Refresh from ERP"));
            await Until(() => person.Saw.Count == 2);
            Assert.Equal(L.Server("500 Internal Server Error"), person.Saw[1]);
        });
    }

    [Fact]
    public Task ManualContactsAreAddedEditedAndDeletedAndErpOnesRefused() => Ui.Run(async () =>
    {
        var form = await Opened();
        var erp = await ErpContact();
        // Two fresh numbers: one to add, and one to change it to.
        var (n, n2) = (NewMobile(), NewMobile());
        // The name contains the ERP contact's code, so a later search by that code lists both
        // contacts.
        var name = $"Δοκιμή {erp.Code} {n}";
        // The three prompts take the number, the email and the name; the number is typed with +30
        // and spaces, and the plain number is expected back and in the search box.
        await Job(form, "AddContact", Type($"+30 {n[..3]} {n[3..]}"), Type($"t{n}@example.gr"), Type(name));
        var added = await Find(n);
        Assert.Equal(("manual", name, $"t{n}@example.gr", n), (added.Source, added.Name, added.Email, Text(form, "_cSearch")));   // and shown
        // Adding the same number again stops with a message after the number prompt.
        Assert.Equal(L.F("This number is already in the contacts as «{0}». To change it, use Edit on that contact.", name),
            (await Job(form, "AddContact", Type(n), Ok))[1]);
        Assert.Equal(L.F("This number is already in the contacts as «{0}» (from the ERP). Changes to ERP contacts are made in the ERP.", erp.Name),
            (await Job(form, "AddContact", Type(erp.Number), Ok))[1]);
        Type(form, "_cSearch", n);
        await Reload(form, settle: true);
        Select(form, 0);
        // An empty email clears the address, while the id stays the same.
        await Job(form, "EditContact", Type(n2), Type(""), Type(name + " Β"));
        var edited = await Find(n2);
        Assert.Equal((added.Id, name + " Β", ""), (edited.Id, edited.Name, edited.Email));
        Type(form, "_cSearch", erp.Code);
        await Reload(form, settle: true);
        // The ERP row is found by its source, because the search also lists the manual contact.
        Select(form, Rows(form).FindIndex(c => c.Source == "erp"));
        Assert.Equal([L.T("This contact comes from the ERP. Changes to ERP contacts are made in the ERP.")], await Job(form, "EditContact", Ok));
        // Both rows, one manual and one from the ERP, are selected; only the manual one is
        // deleted.
        Select(form, 0, 1);
        Assert.Equal([L.F("Delete {0} manual contact(s)?", 1) + "\n" + L.F("{0} ERP contact(s) in the selection are not deleted.", 1)],
            await Job(form, "DeleteContacts", Ok));
        Assert.Equal([erp.Id], Rows(form).Select(c => c.Id));
        // The number it was edited to no longer exists on the server.
        Assert.Empty((await api.Contacts(new ContactFilter(Number: n2))).Items);
    });

    [Fact]
    public Task EditToATakenNumberShowsTheServersSentence() => Ui.Run(async () =>
    {
        var form = await Opened();
        var erp = await ErpContact();
        var n = NewMobile();
        await api.AddContact(n, "Edit " + n, null);
        Type(form, "_cSearch", n);
        await Reload(form);
        Select(form, 0);
        // Steps for the number, email and name prompts, then for the error; the button is pressed
        // through its click handler, so the test waits for the fourth dialog.
        using var person = new Person(Type(erp.Number), Type(""), Type("Edit " + n), Ok);
        Press(form, L.T("Edit…"));
        await Until(() => person.Saw.Count == 4);
        Assert.Equal(L.Server($"This number already belongs to «{erp.Name}»."), person.Saw[3]);
        // The manual contact is removed again from the shared server.
        await api.DeleteContact((await Find(n)).Id);
    });

    [Fact]
    public Task PurchasesOfAContactAndSendFromThem() => Ui.Run(async () =>
    {
        var form = await Opened();
        // With no row selected, only a message comes.
        Assert.Equal([L.T("Select one contact.")], await Job(form, "ShowPurchases", Ok));
        // The filter keeps contacts who spent at least 1500 and have a mobile, so the chosen
        // contact has purchases and can receive an SMS.
        Type(form, "_minTotal", "1500");
        Ui.Get<ComboBox>(form, "_fReach").SelectedIndex = 1;
        await Reload(form, settle: true);
        Select(form, 0);
        var c = Rows(form)[0];
        var purchases = await api.Purchases(c.Id);
        // A Dialog step acts on the purchases window itself; clicking Send SMS should leave the
        // contact's number in the composer in one-recipient mode on tab 2.
        var said = await Job(form, "ShowPurchases", Dialog(f =>
        {
            Assert.Equal(purchases.Count, All(f).OfType<ListView>().Single().Items.Count);
            Assert.Contains(L.F("{0} purchases, {1} € in total, first {2}, last {3}", c.Purchases, c.TotalAmount.ToString("N2"),
                DateTime.Parse(c.FirstPurchase).ToString("dd/MM/yyyy"), DateTime.Parse(c.LastPurchase).ToString("dd/MM/yyyy")), All(f).OfType<Label>().Single().Text);
            Assert.Equal(c.Email != "", All(f).OfType<Button>().Single(b => b.Text == L.T("Send email…")).Enabled);
            return Click(L.T("Send SMS…"))(f);
        }));
        // The only dialog seen is the purchases window, titled with the name and the number.
        Assert.Equal([c.Name + " · " + c.Number], said);
        Assert.Equal((c.Number, true, 2), (Text(form, "_number"), On(form, "_toOne"), Tab(form)));
    });

    [Fact]
    public Task MessagesOfAContact() => Ui.Run(async () =>
    {
        var form = await Opened();
        var n = NewMobile();
        await api.AddContact(n, "Μηνύματα " + n, null);
        Type(form, "_cSearch", n);
        await Reload(form);
        Select(form, 0);
        // A newly added contact has no messages yet.
        Assert.Equal([L.T("No SMS or email has been sent to this customer yet.")], await Job(form, "ShowContactMessages", Ok));
        using var http = new HttpClient();
        (await http.PostAsJsonAsync(server.Url + "/modem/incoming", new { number = "+30" + n, text = "Γεια σας " + n })).EnsureSuccessStatusCode();
        // CloseWhen is checked on every tick until the row is marked received and the text box
        // holds the whole text; the first row is selected so that the box shows that message.
        Assert.Equal([L.F("Messages of {0}", "Μηνύματα " + n)], await Job(form, "ShowContactMessages", CloseWhen(f =>
        {
            var list = All(f).OfType<ListView>().Single();
            if (list.SelectedIndices.Count == 0) list.Items[0].Selected = true;
            return list.Items[0].SubItems[1].Text == L.T("received") && All(f).OfType<TextBox>().Single().Text.Contains("Γεια σας " + n);   // in full
        })));
        await api.DeleteContact(Rows(form)[0].Id);
    });

    [Fact]
    public Task EmailUnsubscribesAreListedAddedAndAllowedAgain() => Ui.Run(async () =>
    {
        var form = await Opened();
        var n = NewMobile();
        var email = $"u{n}@example.gr";
        await api.AddContact(n, "Unsub " + n, email);
        Type(form, "_cSearch", n);
        // The closing step fills this with the row's fourth and fifth columns.
        var row = new string[0];
        // Add address… opens a prompt, and the address is typed with a leading space that the row
        // should not show.
        await Job(form, "ShowOptOuts", Click(L.T("Add address…")), Type(" " + email),
            CloseWhen(f => Row(f, email) is { } r && (row = [r.SubItems[3].Text, r.SubItems[4].Text]) is not null));
        Assert.Equal([L.T("by hand"), L.T("added in the app")], row);
        // Once the address is opted out, column 13 of the contact list shows it after ⛔.
        Assert.Equal("⛔ " + email, Ui.Get<ListView>(form, "_contacts").Items[0].SubItems[13].Text);   // the list reloaded
        // The row is selected and Remove clicked, Ok confirms, and the window closes once the row
        // is gone; said[1] is the confirmation.
        var said = await Job(form, "ShowOptOuts", Dialog(f => Row(f, email) is { } r && (r.Selected = true) && Click(L.T("Remove (allow email again)"))(f)), Ok,
            CloseWhen(f => Row(f, email) is null));
        Assert.Equal(L.F("Remove {0}? The address will receive campaign emails again.", email), said[1]);
        Assert.Equal(email, Ui.Get<ListView>(form, "_contacts").Items[0].SubItems[13].Text);
        var (a, b) = ($"a{n}@example.gr", $"b{n}@example.gr");   // one address a line: bad and repeated lines skipped
        // The upper-case address comes back in lower case and the padded one trimmed, while the
        // invalid line and the repeated a are not added.
        Assert.Equal([a, b], (await api.AddOptOuts($"{a.ToUpperInvariant()}\n {b} \nnot an address\n{a}\n")).Select(o => o.Email));
        // An address that is already listed is not added again.
        Assert.Empty(await api.AddOptOuts(a));
        await api.RemoveOptOuts($"{a}\n{b}");
        Assert.DoesNotContain(await api.OptOuts(), o => o.Email == a || o.Email == b);
        await api.DeleteContact((await Find(n)).Id);
    });

    [Fact]
    public Task SelectedAndAllMatchingContactsAreAddedToAGroup() => Ui.Run(async () =>
    {
        var form = await Opened();
        var name = Unique("Ομάδα");
        await api.CreateGroup(name);
        var group = (await api.Groups()).Single(g => g.Name == name);
        // Without a selection, only a message comes.
        Assert.Equal([L.T("Select one or more contacts first.")], await Job(form, "AddSelectedToGroup", [group], Ok));
        Pick(form, "_fCity", 0, "Λάρισα");
        await Reload(form);
        Select(form, 0, 1);
        // The groups are reloaded so that the menu lists the new group with its count.
        await Ui.CallAsync(form, "ReloadGroups");
        var fresh = Unique("Νέα");
        using (var person = new Person(Ok, Type(fresh), Ok))   // the menu's counts follow; «New group…» adds the selection to it
        {
            // Each menu item reads the name, two spaces and the member count; clicking the group
            // adds the two selected rows, and New group… asks for a name and adds them to that new
            // group.
            GroupMenu(form, $"{name}  (0)");
            // GroupMenu opens the menu again on each try, so the count is read fresh each time.
            await Until(() => GroupMenu(form).Contains($"{name}  (2)"));
            GroupMenu(form, L.T("New group…"));
            await Until(() => GroupMenu(form).Contains($"{fresh}  (2)"));
            Assert.Equal([L.F("Added {0} contact(s) to \"{1}\".", 2, name), L.T("New group"), L.F("Added {0} contact(s) to \"{1}\".", 2, fresh)], person.Saw);
        }
        await api.DeleteGroup((await api.Groups()).Single(g => g.Name == fresh).Id);
        // No answers the question, so that single dialog is all that is seen.
        Assert.Single(await Job(form, "AddFilteredToGroup", [group], No));   // asked, cancelled
        // After confirming, the number added is the total shown minus the two contacts already in
        // the group.
        Assert.Equal([L.F("Add all {0} contacts shown ({1}) to \"{2}\"?", Total(form), "Λάρισα · " + L.T("active in ERP"), name),
            L.F("Added {0} contact(s) to \"{1}\".", Total(form) - 2, name)], await Job(form, "AddFilteredToGroup", [group], Ok, Ok));
        // Every row shown is now a member of the group.
        Assert.Equal(Rows(form).Select(c => c.Id).OrderBy(i => i), (await api.Members(group.Id)).Select(c => c.Id).OrderBy(i => i));
        await api.DeleteGroup(group.Id);
    });

    [Fact]
    public Task AllMatchingBecomeTheCampaignTarget() => Ui.Run(async () =>
    {
        var form = await Opened();
        // SMS is chosen first, so the later switch to email can be seen.
        Ui.Get<RadioButton>(form, "_chSms").Checked = true;
        Pick(form, "_fCity", 0, "Πάτρα");
        await Ui.CallAsync(form, "StartFilterCampaign");
        // The target is kept as a filter in a field of its own.
        var filter = Ui.Get<ContactFilter>(form, "_campaignFilter");
        Assert.Equal((true, true, "Πάτρα"), (filter.Active, filter.ErpActive, filter.Fields!["city"]));
        var sms = await api.CountContacts(filter, "sms");
        Assert.Equal(L.F("{0} with a mobile, {1} email addresses · {2}", sms, await api.CountContacts(filter, "email"), "Πάτρα · " + L.T("active in ERP")), Text(form, "_filterInfo"));
        // The campaign is aimed at the filter, on SMS, on tab 2.
        Assert.Equal((true, true, 2), (On(form, "_toFilter"), On(form, "_chSms"), Tab(form)));
        Assert.EndsWith(L.F("   ·   up to {0} recipients", sms), Text(form, "_counter"));
        Pick(form, "_fCity", 0);
        // An ERP contact with an email, no mobile and no opt-out.
        Type(form, "_cSearch", (await api.Contacts(new ContactFilter(Reach: "email", Source: "erp"))).Items.First(c => c.Number == "" && c.EmailOptOut == "").Code);
        await Ui.CallAsync(form, "StartFilterCampaign");   // nobody with a mobile: the email campaign is chosen
        Assert.Equal((0, 1, true), (Ui.Get<int>(form, "_campaignFilterCount"), Ui.Get<int>(form, "_campaignFilterEmails"), On(form, "_chEmail")));
        Type(form, "_cSearch", "nobody-" + Guid.NewGuid());
        Assert.Equal([L.T("No contacts match the filter.")], await Job(form, "StartFilterCampaign", Ok));
        Assert.Equal(1, Ui.Get<int>(form, "_campaignFilterEmails"));   // the target stays as it was
    });

    [Fact]
    public Task GroupsAreMadeRenamedFilledEmptiedAndDeleted() => Ui.Run(async () =>
    {
        var form = new MainForm(server.Settings);
        var name = Unique("Ομάδα");
        var groups = Ui.Get<ListBox>(form, "_groupList");
        var members = Ui.Get<ListView>(form, "_members");
        Group Selected() => (Group)groups.SelectedItem!;
        using var person = new Person(Type("   "), Ok, Type(name), Type(name + "+"), Ok);   // through the bar's buttons
        Press(form, L.T("New group…"));   // a name of spaces: the server's sentence shows
        // Two dialogs come: the prompt and the server's refusal.
        await Until(() => person.Saw.Count == 2);
        Press(form, L.T("New group…"));
        await Until(() => groups.Items.Cast<Group>().Any(x => x.Name == name));
        groups.SelectedItem = groups.Items.Cast<Group>().Single(x => x.Name == name);
        Assert.Equal(0, Selected().Count);
        var three = (await api.Contacts(new ContactFilter(Reach: "mobile"), 3)).Items.Select(c => c.Id).ToArray();
        // AddToGroup returns how many contacts were added: 3, and then 0 for two contacts that are
        // already members.
        Assert.Equal((3, 0), (await api.AddToGroup(Selected().Id, three, null), await api.AddToGroup(Selected().Id, three.Take(2).ToArray(), null)));   // each once
        Press(form, L.T("Rename…"));
        await Until(() => Selected().Name == name + "+");
        Assert.Equal(3, Selected().Count);
        await Until(() => members.Items.Count == 3);
        Assert.Equal(L.F("{0} member(s) in \"{1}\"", 3, name + "+"), Text(form, "_gCount"));
        // Shown gives the list a window so that the selection takes effect.
        Shown(members).Items[0].Selected = true;
        Press(form, L.T("Remove selected members"));
        await Until(() => members.Items.Count == 2);
        Assert.Equal(2, Selected().Count);
        // Called like a click handler with a sender and arguments; it should check the group in
        // the composer's list and switch the composer to groups on tab 2.
        Ui.Call(form, "ComposeToSelectedGroup", null, EventArgs.Empty);
        Assert.Equal([Selected().Id], Ui.Get<CheckedListBox>(form, "_groupPick").CheckedItems.Cast<Group>().Select(x => x.Id));
        Assert.Equal((true, true, 2), (On(form, "_toGroups"), On(form, "_chSms"), Tab(form)));
        var id = Selected().Id;
        Press(form, L.T("Delete group"));
        await Until(() => !groups.Items.Cast<Group>().Any(x => x.Id == id));
        Assert.DoesNotContain(await api.Groups(), x => x.Id == id);
        Assert.Equal([L.T("New group"), L.Server("Give the group a name."), L.T("New group"), L.T("Rename group"),
            L.F("Delete group \"{0}\"? Its contacts stay in Contacts.", name + "+")], person.Saw);
    });

    /// <summary>Answers each modal dialog on top with the next step; an unexpected one fails the test. Saw: messages, titles.</summary>
    private sealed class Person : IDisposable
    {
        /// <summary>
        /// Each dialog's text is recorded once: a message box's private text field where there is
        /// one, otherwise the window title.
        /// </summary>
        public readonly List<string> Saw = [];
        /// <summary>
        /// Only the first failure is kept; Job rethrows it.
        /// </summary>
        public Exception? Error;
        private readonly HashSet<Form> _seen = [];
        /// <summary>
        /// A WinForms timer ticks on the UI thread, so it keeps running while a modal dialog's loop
        /// holds the awaited call.
        /// </summary>
        private readonly System.Windows.Forms.Timer _timer = new() { Interval = 50, Enabled = true };

        public Person(params Step[] steps)
        {
            var queue = new Queue<Step>(steps);
            _timer.Tick += (_, _) =>
            {
                // The last open form that is modal, visible and has no result yet is taken as the
                // one on top, so a form already answered is skipped.
                if (Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible && f.DialogResult == DialogResult.None) is not { } top) return;
                if (_seen.Add(top)) Saw.Add(top.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(top) as string ?? top.Text);
                // A step returns true when it dealt with the dialog, and false leaves the dialog
                // for a later tick, as Ok does on a window without an accept button; a dialog with
                // no step left fails and is closed.
                try { if ((queue.Count > 0 ? queue.Peek() : throw new InvalidOperationException("unexpected dialog"))(top)) queue.Dequeue(); }
                catch (Exception e) { Error ??= e; top.Close(); }
            };
        }

        public void Dispose() => _timer.Dispose();
    }

    private static bool Answer(Form f, bool ok, string? text = null)
    {
        if (f.AcceptButton is null) return false;   // not a message box or prompt
        // The text goes into the first text box, which is the prompt's entry.
        if (text is not null) All(f).OfType<TextBox>().First().Text = text;
        ((Button)(ok ? f.AcceptButton : f.CancelButton ?? f.AcceptButton)).PerformClick();
        return true;
    }
    /// <summary>
    /// Ok and No act only on message boxes and prompts.
    /// </summary>
    private static readonly Step Ok = f => Answer(f, true), No = f => Answer(f, false);
    private static Step Type(string text) => f => Answer(f, true, text);
    /// <summary>
    /// For the app's own windows, which have no accept button.
    /// </summary>
    private static Step Dialog(Func<Form, bool> act) => f => f.AcceptButton is null && act(f);
    /// <summary>
    /// The click is posted with BeginInvoke, so it runs after this tick returns; the step counts as
    /// done at once.
    /// </summary>
    private static Step Click(string button) => Dialog(f => f.BeginInvoke(new Action(All(f).OfType<Button>().Single(b => b.Text == button).PerformClick)) is not null);
    /// <summary>
    /// Waits, tick by tick, until ready holds, then posts the close.
    /// </summary>
    private static Step CloseWhen(Func<Form, bool> ready) => Dialog(f => ready(f) && f.BeginInvoke(new Action(f.Close)) is not null);
    /// <summary>
    /// The row of the dialog's single list whose first column equals the text, or null if there is
    /// none.
    /// </summary>
    private static ListViewItem? Row(Form f, string first) => All(f).OfType<ListView>().Single().Items.Cast<ListViewItem>().FirstOrDefault(i => i.Text == first);

    private static Task<List<string>> Job(MainForm form, string method, params Step[] steps) => Job(form, method, [], steps);
    private static async Task<List<string>> Job(MainForm form, string method, object[] args, params Step[] steps)
    {
        // The Person is created before the call, so the dialogs that the call opens are answered.
        using var person = new Person(steps);
        await Ui.CallAsync(form, method, args);
        Ui.Get<System.Windows.Forms.Timer>(form, "_cDebounce").Stop();   // a search it typed: the test reloads itself
        return person.Error is null ? person.Saw : throw new Exception(string.Join(" | ", person.Saw), person.Error);
    }

    private static async Task Until(Func<bool> ok)
    {
        // Up to 100 tries 50 ms apart, about five seconds, after which the condition must hold.
        for (var i = 0; i < 100 && !ok(); i++) await Task.Delay(50);
        Assert.True(ok());
    }

    /// <summary>
    /// The control itself, then all its descendants, depth first.
    /// </summary>
    private static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(All).Prepend(c);
    /// <summary>A button of the unshown window (PerformClick clicks only one on the screen).</summary>
    private static void Press(MainForm form, string button) => Ui.Call(All(form).OfType<Button>().Single(b => b.Text == button), "OnClick", EventArgs.Empty);

    /// <summary>The items of the menu behind «Add selected to group ▾», clicking the one named.</summary>
    private static List<string> GroupMenu(MainForm form, string? click = null)
    {
        // Pressing the drop button opens the menu; the last ContextMenuStrip in ToolStripManager's
        // private list of strips is taken as that menu.
        Press(form, L.T("Add selected to group ▾"));
        var strips = (List<WeakReference>)typeof(ToolStripManager).GetField("toolstrips", BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null)!;
        var menu = strips.Select(s => s.Target).OfType<ContextMenuStrip>().Last();
        // The menu is closed, the named item is clicked if there is one, and the item texts are
        // read after the click.
        menu.Close();
        menu.Items.Cast<ToolStripItem>().SingleOrDefault(i => i.Text == click)?.PerformClick();
        return menu.Items.Cast<ToolStripItem>().Select(i => i.Text).ToList();
    }

    /// <summary>
    /// A new window whose first contact load has finished.
    /// </summary>
    private Task<MainForm> Opened() => Reload(new MainForm(server.Settings));

    /// <summary>settle: the reloads that the boxes' own events started end first.</summary>
    private static async Task<MainForm> Reload(MainForm form, bool settle = false)
    {
        if (settle) await Task.Delay(250);
        await Ui.CallAsync(form, "ReloadContacts");
        return form;
    }

    /// <summary>
    /// The rows of the current page and the total matching count, read from the form's private
    /// fields.
    /// </summary>
    private static List<Contact> Rows(MainForm form) => Ui.Get<List<Contact>>(form, "_contactRows");
    private static int Total(MainForm form) => Ui.Get<int>(form, "_contactTotal");
    private static string Text(MainForm form, string name) => Ui.Get<Control>(form, name).Text;
    private static bool On(MainForm form, string name) => Ui.Get<RadioButton>(form, name).Checked;
    private static int Tab(MainForm form) => Ui.Get<TabControl>(form, "_tabs").SelectedIndex;

    /// <summary>Mono selects only in a list that has its window (at a screen's size: it scrolls to the first row).</summary>
    private static ListView Shown(ListView list)
    {
        (list.Dock, list.Size) = (DockStyle.None, new Size(1100, 500));
        // Reading Handle creates the list's window.
        _ = list.Handle;
        return list;
    }

    private static ListView Select(MainForm form, params int[] rows)
    {
        var list = Shown(Ui.Get<ListView>(form, "_contacts"));
        // Earlier selections are cleared, so only the rows given end up selected.
        list.SelectedIndices.Clear();
        foreach (var i in rows) list.SelectedIndices.Add(i);
        return list;
    }

    /// <summary>Picks a filter box's first few values, and these.</summary>
    private static string[] Pick(MainForm form, string box, int first, params string[] values)
    {
        var list = Ui.Get<CheckedListBox>(Ui.Get<MultiPick>(form, box), "_list");
        // Item i is checked when it is among the first first items or named in values, and
        // unchecked otherwise, so Pick(box, 0) with no values clears the box.
        for (var i = 0; i < list.Items.Count; i++) list.SetItemChecked(i, i < first || values.Contains((string)list.Items[i]));
        return list.CheckedItems.Cast<string>().ToArray();
    }

    private static DateTimePicker Date(MainForm form, string name)
    {
        var d = Ui.Get<DateTimePicker>(form, name);
        // A picker's value counts only when the picker is checked.
        d.Checked = true;
        return d;
    }

    private static void Type(MainForm form, string box, string text)
    {
        Ui.Get<TextBox>(form, box).Text = text;
        Ui.Get<System.Windows.Forms.Timer>(form, "_cDebounce").Stop();   // the test reloads itself
    }

    private async Task<Contact> ErpContact() => (await api.Contacts(new ContactFilter(Source: "erp", Reach: "mobile"), 1)).Items[0];
    private static string Unique(string name) => name + " " + Guid.NewGuid().ToString("N")[..8];
    /// <summary>
    /// 69 followed by eight zero-padded digits: Next(100_000_000) gives at most 99999999; the
    /// generator is seeded from a new Guid's hash.
    /// </summary>
    private static string NewMobile() => "69" + new Random(Guid.NewGuid().GetHashCode()).Next(100_000_000).ToString("D8");
    /// <summary>
    /// Single: exactly one contact must have the number.
    /// </summary>
    private async Task<Contact> Find(string number) => (await api.Contacts(new ContactFilter(Number: number))).Items.Single();

    /// <summary>A stand-in of the test's own, reading a copy of the ERP export that the test changes.</summary>
    private sealed class OwnServer : IDisposable
    {
        private readonly Process _process;
        /// <summary>
        /// A fresh temp copy for each server, which the test may rewrite or delete.
        /// </summary>
        public string File { get; } = Path.Combine(Path.GetTempPath(), "desktop-erp-" + Guid.NewGuid().ToString("N") + ".json");
        public ClientSettings Settings { get; }
        public Api Api => new(Settings);

        public OwnServer()
        {
            var stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/Server/"));
            System.IO.File.Copy(stubs + "erp-export.json", File);
            // Port 0 lets the system pick a free port, which is read and then released for the
            // server to bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Settings = new() { ServerUrl = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port, ApiKey = ServerFixture.Key, Language = "en" };
            listener.Stop();
            // The server reads the copy as its ERP export and is given a file path beside it for
            // mail.
            _process = Process.Start(new ProcessStartInfo("dotnet", $"\"{stubs}bin/Debug/net10.0/Server.dll\" --urls {Settings.ServerUrl} "
                + $"--key {ServerFixture.Key} --erp \"{File}\" --mail \"{File}.mail\"") { UseShellExecute = false })!;
            // Status is polled every 200 ms, and after 100 failures the last error is thrown.
            for (var i = 0; ; i++)
                try { Api.Status().GetAwaiter().GetResult(); break; }
                catch (Exception) when (i < 100) { Thread.Sleep(200); }
        }

        public void Dispose() { _process.Kill(); _process.WaitForExit(); }
    }
}
