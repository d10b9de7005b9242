/*
 * Drives the Send tab of the main form against the running server fixture. With builds a fresh,
 * unshown MainForm, and the tests set its private controls and fields by reflection, call its
 * private handlers, and then check both the texts a user would read and what the server stored
 * through Api. Person answers dialogs on a UI timer, so its acts and replies must be queued before
 * the click that opens them. Tags and random mobiles keep one test's campaigns, groups and
 * templates apart on the shared server.
 */
using System.ComponentModel;
using System.Reflection;
using ClosedXML.Excel;
using MiteRa.Desktop;
using Control = System.Windows.Forms.Control;

namespace MiteRa.Tests;

// The Send tab, its dialogs, and the rules they rest on.
[Collection("server")]
public class SendTests(ServerFixture server)
{
    /// <summary>
    /// A single client, built from the fixture's settings, prepares server state and reads back
    /// what the form sent.
    /// </summary>
    private readonly Api api = server.Api();

    [Fact]
    public Task ModemSettingsShowTheSavedOnesKeepThePasswordAndTest() => With(async (form, person) =>
    {
        // Saved first, so the dialog opens showing these values. The password box must come back
        // empty even though the server holds a password.
        await api.SaveGatewaySettings(server.Url, "apps", "secret");
        var user = "user-" + Tag();
        person.Act(async dialog =>
        {
            var boxes = All(dialog).OfType<TextBox>().ToList();   // address, user, password
            Assert.Equal((server.Url, "apps", ""), (boxes[0].Text, boxes[1].Text, boxes[2].Text));
            boxes[1].Text = user;
            // Press waits until the first message box has been heard: the result of the gateway
            // test run by the save.
            await Press(person, dialog, "Save and test", 1);
            dialog.Close();
        });
        await Ui.CallAsync(form, "ShowModemSettings");
        // The changed user was saved, and the third value stays true because the empty password
        // box did not replace the saved password.
        Assert.Equal(new GatewaySettings(server.Url, user, true), await api.GatewaySettings());
        var test = await api.TestGateway();
        Assert.True(test.Ok);
        // The only message the dialog showed is the server's own test message, passed through
        // L.Server.
        Assert.Equal([L.Server(test.Message)], person.Said);
    });

    [Fact]
    public Task EmailSettingsSwitchModeSaveTestAndShowTheSender() => With(async (form, person) =>
    {
        // SMTP settings without a sender address, so ShowChannel cannot offer email and falls back
        // to SMS.
        await api.SaveEmailSettings(new { Mode = "smtp", From = "", Host = "127.0.0.1", Port = 25, Password = "pw" });
        await Ui.CallAsync(form, "ShowChannel");   // not set up: SMS is chosen and the sender line says why
        Assert.True(Radio(form, "_chSms").Checked);
        Assert.Equal(L.T("Email is not set up on the server yet: ") + L.Server("No sender address (from=) in the email settings."), Text(form, "_from"));
        var (from, to) = ($"news-{Tag()}@example.gr", $"me-{Tag()}@example.gr");
        person.Act(async dialog =>
        {
            var boxes = All(dialog).OfType<TextBox>().ToList();   // SMTP's 4, 365's 3, from, name, company, test to
            var panels = All(dialog).OfType<TableLayoutPanel>().ToList();   // SMTP, 365
            // The dialog opens in SMTP mode: its panel is visible, the 365 panel is hidden, and
            // the host and port come from the saved settings.
            Assert.Equal(("127.0.0.1", "25", true, false), (boxes[0].Text, boxes[1].Text, panels[0].Visible, panels[1].Visible));
            All(dialog).OfType<RadioButton>().First().Checked = true;   // Microsoft 365
            Assert.Equal((false, true), (panels[0].Visible, panels[1].Visible));
            // SMTP's four boxes and 365's three come first, so the sender is box 7, its display
            // name box 8 and the test address box 10. The last radio button switches back to SMTP.
            All(dialog).OfType<RadioButton>().Last().Checked = true;
            (boxes[1].Text, boxes[7].Text, boxes[8].Text, boxes[10].Text) = ("2525", from, "Shop", "no address");
            await Press(person, dialog, "Save", 1);
            // The test address contains no @, so the send is refused. The count of two includes
            // the save's message.
            await Press(person, dialog, "Send test email", 2);
            boxes[10].Text = to;
            // A real address this time. The third message is the server's report of the sent test.
            await Press(person, dialog, "Send test email", 3);
            dialog.Close();
        });
        await Ui.CallAsync(form, "ShowEmailSettings");
        Assert.Equal([L.T("The email settings were saved on the server."), L.T("Enter an email address."), L.Server($"Sent from {from} to {to}.")], person.Said);
        var saved = await api.EmailSettings();   // the empty password kept the saved one
        Assert.Equal(("smtp", from, "127.0.0.1", "2525", true), (saved.Mode, saved.From, saved.Host, saved.Port, saved.PasswordSet));
        await Ui.CallAsync(form, "ShowChannel");
        // Once email is set up, the sender line shows the display name followed by the address in
        // angle brackets.
        Assert.Equal($"Shop <{from}>", Text(form, "_from"));
    });

    [Fact]
    public Task OneSmsToANumberTypedAnyHumanWay() => With(async (form, person) =>
    {
        var (number, text) = (Mobile(), "Hello " + Tag());
        Check(form, "_chSms");
        // The number is typed with a 0030 prefix, spaces and a dash, yet the confirmation and the
        // stored recipient show the bare ten digits: 6912345678 is typed as 0030 691 234-5678.
        Box(form, "_number").Text = $"0030 {number[..3]} {number[3..6]}-{number[6..]}";
        Box(form, "_text").Text = text;
        Assert.Equal(SmsText.Describe(text), Text(form, "_counter"));
        // Two messages: the confirmation, answered OK, and the notice that the message was queued.
        await Click(person, Get<Button>(form, "_send"), 2);
        Assert.Equal([L.F("Send this SMS to {0}?\n\n{1}", number, text), L.T("Queued. It appears in the Outbox once the gateway confirms it.")], person.Said);
        Assert.Equal(number, (await Campaign(c => c.Name == "Single message" && c.Text == text)).Recipients.Single().Number);
        // A successful single send clears the message text.
        Assert.Equal("", Box(form, "_text").Text);
    });

    [Fact]
    public Task SmsCampaignToTickedGroups() => With(async (form, person) =>
    {
        var name = "Group " + Tag();
        await api.CreateGroup(name);
        var group = (await api.Groups()).Single(g => g.Name == name);
        // Three active contacts that have a mobile become the group, so the counter and the
        // campaign total both come to three.
        var members = (await api.Contacts(new ContactFilter(Active: true, Reach: "mobile"), 3)).Items;
        await api.AddToGroup(group.Id, members.Select(c => c.Id).ToArray(), null);
        await Ui.CallAsync(form, "ReloadGroups");
        Check(form, "_chSms");
        Check(form, "_toGroups");
        var pick = Get<CheckedListBox>(form, "_groupPick");
        // The new group is ticked at its index in the list, found by its id rather than by its
        // position.
        pick.SetItemChecked(pick.Items.Cast<Group>().ToList().FindIndex(g => g.Id == group.Id), true);
        // The counter updates after the tick without being awaited here, so it is polled.
        await Until(() => Text(form, "_counter").EndsWith(L.F("   ·   up to {0} recipients", 3)));
        (Box(form, "_text").Text, Box(form, "_campaignName").Text) = ("Hi", name);
        await Click(person, Get<Button>(form, "_send"), 2);
        Assert.Equal(L.F("Campaign \"{0}\" queued for {1} recipient(s). Follow it in the Campaigns tab.", name, 3), person.Said.Last());
        Assert.Equal(3, (await Campaign(c => c.Name == name)).Campaign.Total);
    });

    [Fact]
    public Task SmsSendRefusesWhatEachKindOfRecipientLacks() => With(async (form, person) =>
    {
        // Each call runs SendNow and returns the latest message text, so each assertion reads what
        // this attempt said.
        async Task<string> Send() { await Ui.CallAsync(form, "SendNow"); return person.Said.Last(); }
        Check(form, "_chSms");
        Assert.Equal(L.T("Type a message first."), await Send());
        (Box(form, "_text").Text, Box(form, "_number").Text) = ("Hi", "210 123 4567");
        // A landline number is refused, so only numbers starting with 69 pass.
        Assert.Equal(L.T("Enter a Greek mobile number (69…)."), await Send());
        var number = Mobile();
        Box(form, "_number").Text = "+30 " + number;
        // The confirmation is cancelled, so nothing is sent, and the same text is reused for the
        // next checks.
        person.Replies.Enqueue(DialogResult.Cancel);
        Assert.Equal(L.F("Send this SMS to {0}?\n\n{1}", number, "Hi"), await Send());
        Check(form, "_toGroups");
        Assert.Equal(L.T("Tick one or more groups."), await Send());
        Check(form, "_toFile");
        Assert.Equal(L.T("Open the Excel file with the recipients first."), await Send());
        // A list whose only row has an email but no mobile, set directly in place of opening a
        // file.
        Set(form, "_fileList", new RecipientList.Result([new("A", null, "a@x.gr")], [], 0));
        Assert.Equal(L.T("None of the rows in the file has a mobile."), await Send());
        Check(form, "_toFilter");
        Assert.Equal(L.T("Choose the recipients in Contacts, then «Send to all matching…»."), await Send());
        Assert.Equal("Hi", Box(form, "_text").Text);   // nothing was sent, the text stays
    });

    /// <summary>
    /// Each case repeats unit times and appends tail. In GSM, 307 characters exceed two parts of
    /// 153 (306), giving three. In Unicode, 135 exceed two parts of 67 (134), also giving three.
    /// Eighty euro signs count as 160 and still fit one SMS.
    /// </summary>
    [Theory]
    [InlineData("a", 160, "", 160, 1, false)]    // GSM: 160 in one SMS
    [InlineData("a", 306, "a", 307, 3, false)]   // then 153 a part
    [InlineData("€", 80, "", 160, 1, false)]     // an extended GSM character takes two
    [InlineData("ΔΣΩ", 20, "", 60, 1, false)]    // the Greek capitals GSM has stay GSM
    [InlineData("α", 70, "", 70, 1, true)]       // one Greek small letter: Unicode, 70 in one SMS
    [InlineData("α", 134, "€", 135, 3, true)]    // € takes one in Unicode; then 67 a part
    [InlineData("", 0, "", 0, 0, false)]
    public void SmsCounterCountsGsmAndUnicode(string unit, int times, string tail, int chars, int parts, bool unicode) =>
        Assert.Equal((chars, parts, unicode), SmsText.Measure(string.Concat(Enumerable.Repeat(unit, times)) + tail));

    [Fact]
    public Task RecipientTemplateSavedFilledReadBackAndSent() => With(async (form, person) =>
    {
        var path = Path.Combine(Path.GetTempPath(), Tag(), "list.xlsx");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The save dialog gets the path from the queued act, and the Cancel reply answers the
        // later question about opening the file in Excel.
        person.Replies.Enqueue(DialogResult.Cancel);   // don't open it in Excel
        person.Act(FileDialog(path));
        await Click(person, Buttons(form, "Download template…")[0], 1);
        Assert.Equal([L.F("The template was saved to\n{0}\n\nOpen it now in Excel?", path)], person.Said);
        var (a, b) = (Mobile(), Mobile());
        // Rows 2 to 5 under the template's headers: a first recipient, a repeat of its mobile, a
        // mobile stored as a number, and a landline.
        using (var book = new XLWorkbook(path))
        {
            var sheet = book.Worksheet(1);
            Fill(sheet, 2, "Ann", a, "ann@example.gr");
            Fill(sheet, 3, "Ann again", a);
            // double.Parse makes the cell numeric, like a number typed into a sheet, so reading a
            // mobile from a number cell is covered.
            Fill(sheet, 4, "Bill", double.Parse(b));
            Fill(sheet, 5, "George", "210 1234567");
            book.Save();
        }
        person.Act(FileDialog(path));
        // Heard counts from the start of the test, so the earlier save question plus this summary
        // make two.
        await Click(person, Buttons(form, "Open Excel…")[0], 2);
        // Two recipients are read, both with a mobile and one with an email. The repeated mobile
        // is skipped and counted, and the landline row is listed as a problem.
        Assert.Equal(L.F("Read «{0}»: {1} recipients ({2} with a mobile, {3} with an email).", "list.xlsx", 2, 2, 1) + "\n"
            + L.F("{0} repeated row(s) were skipped.", 1) + "\n\n" + L.T("Problems:") + "\n"
            + L.F("Row {0}: {1}", 5, L.F("«{0}» is not a Greek mobile (69…)", "210 1234567")) + "\n\n"
            + L.T("The list is used for this send only; it is not added to the contacts."), person.Said.Last());
        // The info line repeats the counts and the number of problem rows.
        Assert.Equal(L.F("{0}: {1} mobiles, {2} emails", "list.xlsx", 2, 1) + "  ·  " + L.F("{0} row(s) with problems", 1), Text(form, "_fileInfo"));
        Check(form, "_chSms");
        var name = "List " + Tag();
        (Box(form, "_campaignName").Text, Box(form, "_text").Text) = (name, "Γεια {Όνομα}");
        // Placeholders make the length vary per recipient, so the counter says so after the
        // recipient count.
        Assert.Equal(SmsText.Describe("Γεια {Όνομα}") + L.F("   ·   {0} recipients", 2) + L.T("   ·   with customer fields: the length changes per recipient"), Text(form, "_counter"));
        await Ui.CallAsync(form, "SendNow");
        // Only the two valid rows become recipients. They are sorted by name so the comparison
        // does not depend on order.
        Assert.Equal([("Ann", a), ("Bill", b)], (await Campaign(c => c.Name == name)).Recipients.Select(r => (r.Name, r.Number)).OrderBy(r => r.Name));
    });

    [Fact]
    public void RecipientListFindsItsColumnsAndReportsProblemsAndRepeats()
    {
        var path = Path.Combine(Path.GetTempPath(), Tag() + ".xlsx");
        using (var book = new XLWorkbook())
        {
            var sheet = book.AddWorksheet("Λίστα");
            Fill(sheet, 2, "E-mail", "Τηλέφωνο", "Πελάτης", "Note");   // under an empty row, in another order and words
            Fill(sheet, 3, "a@x.gr", "+30 691 111 1111", "A");
            Fill(sheet, 4, "b@x.gr", 6911111111d, "B");   // the same mobile, as a number: only the email is new
            Fill(sheet, 5, "A@X.GR", "6911111111", "C");  // nothing new: a repeat
            Fill(sheet, 7, "d@x.gr", "12345", "D");       // after a blank row; a bad mobile, the email is used
            Fill(sheet, 8, "", "", "E");                  // a name only
            Fill(sheet, 9, "not mail", 6922222222d, "F"); // a bad email, the mobile is used
            // A row on a second sheet that must not show up, because only the first sheet is read.
            Fill(book.AddWorksheet("Other"), 1, "G", "6933333333");
            book.SaveAs(path);
        }
        var list = Read(path);
        // Rows keep the file's order. The second row keeps only its email because its mobile was
        // already taken, and the row repeating both is counted in Duplicates.
        Assert.Equal([new("A", "6911111111", "a@x.gr"), new("B", null, "b@x.gr"), new("D", null, "d@x.gr"), new ListRecipient("F", "6922222222", null)], list.Rows);
        // Problem rows are numbered as in the sheet, so the blank row 6 leaves a gap between 5 and
        // 7.
        Assert.Equal([L.F("Row {0}: {1} (the rest of the row is used)", 7, L.F("«{0}» is not a Greek mobile (69…)", "12345")),
            L.F("Row {0}: {1}", 8, L.T("no mobile or email")),
            L.F("Row {0}: {1} (the rest of the row is used)", 9, L.F("«{0}» is not an email address", "not mail"))], list.Problems);
        Assert.Equal(1, list.Duplicates);
        using (var book = new XLWorkbook())
        {
            Fill(book.AddWorksheet("Sheet"), 1, "H", "6944444444", "h@x.gr");   // no headers: the template's columns
            book.SaveAs(path);
        }
        // Without a header row, the first row is read as data in the template's column order.
        Assert.Equal([new ListRecipient("H", "6944444444", "h@x.gr")], Read(path).Rows);
    }

    [Fact]
    public Task CustomerFieldsGoIntoTheTextTheSubjectOrTheBody() => With(async (form, _) =>
    {
        var buttons = Buttons(form, "Customer field ▾");   // the SMS text's, the email's
        var (text, subject, editor) = (Box(form, "_text"), Box(form, "_subject"), Get<HtmlEditor>(form, "_editor"));
        text.Text = "Dear you";
        // Selecting "you" (start 5, length 3) makes the picked field replace the selection.
        text.Select(5, 3);
        Pick(buttons[0], "{Όνομα}");
        Assert.Equal("Dear {Όνομα}", text.Text);
        subject.Text = "For ";
        subject.Select(4, 0);
        // With _subjectLast true, the email's field button writes into the subject at its caret.
        // With false it writes into the editor instead.
        Set(form, "_subjectLast", true);
        Pick(buttons[1], "{Πόλη}");
        Assert.Equal("For {Πόλη}", subject.Text);
        await editor.SetHtmlAsync("<p>Balance: </p>");
        Set(form, "_subjectLast", false);
        Pick(buttons[1], "{Υπόλοιπο}");
        // Insertion into the editor completes asynchronously, so its HTML is polled until the
        // field appears.
        await Until(async () => (await editor.GetHtmlAsync()).Contains("{Υπόλοιπο}"));
        Assert.Equal("For {Πόλη}", subject.Text);
    });

    [Fact]
    public Task SmsTemplatesSaveOverATakenNameUseDelete() => With(async (form, person) =>
    {
        var name = "Promo " + Tag();
        await api.SaveSmsTemplate(name, "old");
        Box(form, "_text").Text = "new";
        person.Act(Prompt(name.ToUpperInvariant()));   // a name taken in another case asks first
        // The click is not awaited. Person answers the name prompt and the replace question, and
        // the info label is polled instead.
        Click(Buttons(form, "Save as template…")[0]);
        // The label shows the name as first saved, not the capitalized spelling typed into the
        // prompt.
        await Until(() => Text(form, "_smsTemplateInfo") == L.F("saved as the template «{0}»", name));
        // The existing template's text was replaced by the new message.
        Assert.Equal("new", (await api.SmsTemplates()).Single(t => t.Name == name).Text);
        Box(form, "_text").Text = "typed";
        person.Act(Use(name));   // a message typed is replaced after asking
        Click(Buttons(form, "Open template…")[0]);
        await Until(() => Text(form, "_smsTemplateInfo") == L.F("from the template «{0}»", name));
        Assert.Equal("new", Box(form, "_text").Text);
        person.Act(Delete(name));
        await Ui.CallAsync(form, "ShowSmsTemplates");
        // All three questions, in the order they were asked, each answered OK because Replies was
        // empty.
        Assert.Equal([L.F("A template named «{0}» already exists. Replace it with this message?", name),
            L.F("Replace the message with the template «{0}»?", name), L.F("Delete the template «{0}»?", name)], person.Said);
        Assert.DoesNotContain(await api.SmsTemplates(), t => t.Name == name);
    });

    [Fact]
    public Task EmailToOneAddressWithAnAttachment() => With(async (form, person) =>
    {
        var (to, subject, file) = await EmailReady(form, 3000);
        Ui.Call(form, "ShowAttachments");
        // The info line shows the 3000 bytes against the cap of 2,800,000, both formatted by the
        // form's private FileSize.
        Assert.Equal(L.F("{0} file(s), {1} of {2}", 1, Size(form, 3000), Size(form, 2_800_000)), Text(form, "_attachInfo"));
        await Ui.CallAsync(form, "ReloadContacts");   // the names of the numbers, contacts without a mobile among them
        Box(form, "_number").Text = to;
        Assert.Equal("", Text(form, "_numberName"));   // an address is no known number
        // Two messages: the confirmation listing the attachment, and the queued notice.
        await Click(person, Get<Button>(form, "_send"), 2);
        Assert.Equal([L.F("Send this email to {0}?\n\nSubject: {1}", to, subject) + "\n" + L.F("Attachments: {0}", Path.GetFileName(file)),
            L.T("Queued. It appears in the Outbox once Microsoft 365 accepts it.")], person.Said);
        var detail = await Campaign(c => c.Channel == "email" && c.Text == subject);
        // An email recipient is stored with its address in Number and an empty name.
        Assert.Equal((to, ""), (detail.Recipients.Single().Number, detail.Recipients.Single().Name));
        Assert.Equal([new CampaignFile(Path.GetFileName(file), 3000)], detail.Files!);
        // After queuing, the subject and the attachment list are both cleared.
        Assert.Equal(("", 0), (Box(form, "_subject").Text, Attachments(form).Count));
    });

    [Fact]
    public Task EmailRefusesWhatIsMissingOrTooLargeAndSendsAListToItsAddresses() => With(async (form, person) =>
    {
        async Task<string> Send() { await Ui.CallAsync(form, "SendNow"); return person.Said.Last(); }
        // A 2,900,000-byte attachment is already over the 2,800,000 cap, so the size check fails
        // once the subject and body are present.
        var (to, subject, _) = await EmailReady(form, 2_900_000);
        var editor = Get<HtmlEditor>(form, "_editor");
        Box(form, "_subject").Text = "";
        Assert.Equal(L.T("Type a subject first."), await Send());
        Box(form, "_subject").Text = subject;
        await editor.SetHtmlAsync("");
        Assert.Equal(L.T("Write the message first."), await Send());
        await editor.SetHtmlAsync("<p>Hello</p>");
        // The size checked is the attachment bytes plus the UTF-8 byte count of the body HTML,
        // which is why the expected text is built from this sum.
        var bytes = 2_900_000 + System.Text.Encoding.UTF8.GetByteCount(await editor.GetHtmlAsync());
        Assert.Equal(L.F("The attachments and pictures come to {0}; an email can carry up to {1}. Remove some, or share large files as a OneDrive/SharePoint link.",
            Size(form, bytes), Size(form, 2_800_000)), await Send());
        // With the attachments gone, the size problem disappears and the address check is reached.
        Attachments(form).Clear();
        Box(form, "_number").Text = "me at example.gr";
        Assert.Equal(L.T("Enter an email address."), await Send());
        Check(form, "_toFile");
        // A list whose only row has a mobile gives no one to email.
        Set(form, "_fileList", new RecipientList.Result([new("A", "6912345678", null)], [], 0));
        Assert.Equal(L.T("None of these recipients has an email address."), await Send());
        // Only the two rows that have an address receive the email, and the mobile-only row is
        // dropped.
        Set(form, "_fileList", new RecipientList.Result([new("A", "6912345678", null), new("B", null, "b" + to), new("C", "6912345679", "c" + to)], [], 0));
        Set(form, "_fileName", "list.xlsx");
        Box(form, "_campaignName").Text = subject;
        await Send();
        Assert.Equal(["b" + to, "c" + to], (await Campaign(c => c.Name == subject)).Recipients.Select(r => r.Number).OrderBy(n => n));
    });

    [Fact]
    public Task EmailTemplatesSaveUseDelete() => With(async (form, person) =>
    {
        // A 100-byte attachment, which is saved with the template and later restored.
        var (_, subject, file) = await EmailReady(form, 100);
        var editor = Get<HtmlEditor>(form, "_editor");
        var html = await editor.GetHtmlAsync();
        var name = "Newsletter " + Tag();
        person.Act(Prompt(name));
        // Index 1 is the email's button; index 0 belongs to the SMS text.
        Click(Buttons(form, "Save as template…")[1]);
        await Until(() => Text(form, "_templateInfo") == L.F("saved as the template «{0}»", name));
        // The server records one file for the template.
        Assert.Equal(1, (await api.Templates()).Single(t => t.Name == name).Files);
        Box(form, "_subject").Text = "";
        Attachments(form).Clear();
        await editor.SetHtmlAsync("");
        person.Act(Use(name));
        Click(Buttons(form, "Open template…")[1]);
        await Until(() => Text(form, "_templateInfo") == L.F("from the template «{0}»", name));
        Assert.Equal((subject, html), (Box(form, "_subject").Text, await editor.GetHtmlAsync()));
        var (path, size) = Attachments(form).Single();
        // The restored attachment keeps the file name and its 100 bytes, both in the list and on
        // disk.
        Assert.Equal((Path.GetFileName(file), 100L, 100L), (Path.GetFileName(path), size, new FileInfo(path).Length));
        person.Act(Delete(name));
        await Ui.CallAsync(form, "ShowTemplates");
        Assert.DoesNotContain(await api.Templates(), t => t.Name == name);
    });

    [Fact]
    public Task TestSendPreviewsACustomerAndSendsToTheTarget() => With(async (form, person) =>
    {
        // One active contact with a mobile supplies the fields for the merged preview.
        var customer = (await api.Contacts(new ContactFilter(Active: true, Reach: "mobile"), 1)).Items.Single();
        var (tag, target) = (Tag(), Mobile());
        Check(form, "_chSms");
        Box(form, "_text").Text = "Hi {Όνομα} " + tag;
        var merged = $"Hi {customer.Name} {tag}";
        person.Act(async dialog =>
        {
            var boxes = All(dialog).OfType<TextBox>().ToList();   // preview, search, target
            // The heading reads Preview until a customer is loaded, then Preview for that
            // customer's name.
            var head = All(dialog).OfType<Label>().Single(l => l.Text == L.T("Preview") || l.Text.StartsWith(L.F("Preview for {0}", "")));
            await Until(() => head.Text != L.T("Preview"));   // the first match is shown on opening
            // Searching by the customer's number makes that customer the preview.
            boxes[1].Text = customer.Number;
            Button(dialog, "Find").PerformClick();
            await Until(() => head.Text == L.F("Preview for {0}", customer.Name) && boxes[0].Text.StartsWith(merged));
            // The preview is the merged text, a blank line, then a dash followed by the SMS length
            // description.
            Assert.Equal(merged + "\r\n\r\n— " + SmsText.Describe(merged), boxes[0].Text);
            // A bad target is refused first, then the real one is sent.
            boxes[2].Text = "12345";
            await Press(person, dialog, "Send test", 1);
            boxes[2].Text = target;
            await Press(person, dialog, "Send test", 2);
            dialog.Close();
        });
        // Two messages in all: the refusal and the sent notice.
        await Click(person, Buttons(form, "Test…")[0], 2);
        Assert.Equal([L.T("Enter a Greek mobile (69…)."), L.F("The test was sent to {0}, with the fields of {1}. It appears in the Outbox.", target, customer.Name)], person.Said);
        var sent = (await Campaign(c => c.Text == merged)).Recipients.Single();
        // The test message goes to the target under a name that marks it as a test of that
        // customer.
        Assert.Equal((target, L.F("Test – {0}", customer.Name)), (sent.Number, sent.Name));
        var prefilled = ("", true);
        // Captures the target box's text and whether its hint label is visible, then closes the
        // dialog.
        person.Act(dialog =>
        {
            var box = All(dialog).OfType<TextBox>().Last();
            prefilled = (box.Text, box.Controls.OfType<Label>().Single().Visible);
            dialog.Close();
            return Task.CompletedTask;
        });
        await Ui.CallAsync(form, "ShowTestSend");
        Assert.Equal((target, false), prefilled);   // the next test send starts from the last target, with no hint over it
        // The same dialog for email. After switching the channel, the target is an address, and
        // this send is the third message heard.
        var (to, subject, _) = await EmailReady(form, 10);
        person.Act(async dialog =>
        {
            var boxes = All(dialog).OfType<TextBox>().ToList();
            await Until(() => boxes[0].Text.Length > 0);   // the first match is shown on opening
            boxes[2].Text = to;
            await Press(person, dialog, "Send test", 3);
            dialog.Close();
        });
        await Ui.CallAsync(form, "ShowTestSend");
        // Polled until the server lists the message, since the send is queued.
        await Until(async () => (await api.Messages(0)).Any(m => m.Text == subject));   // sent
        var email = (await api.Messages(0)).Single(m => m.Text == subject);
        Assert.Single(System.Text.RegularExpressions.Regex.Matches((await api.MessageContent(email.Id)).Html, "ΔΙΑΓΡΑΦΗ"));   // the preview's unsubscribe line, once
    });

    [Fact]
    public Task MatchingContactsBecomeTheCampaignTargetAndEmailWhenNoneHasAMobile() => With(async (form, person) =>
    {
        // One contact matching these filters supplies the number to search for.
        var customer = (await api.Contacts(new ContactFilter(ErpActive: true, Active: true, Reach: "mobile"), 1)).Items.Single();
        Check(form, "_chSms");
        // Searching by its number narrows the contact filter to this one customer, as the counts
        // below confirm.
        Box(form, "_cSearch").Text = customer.Number;
        await Ui.CallAsync(form, "StartFilterCampaign");
        // The email count is one only when the customer has an address and an empty opt-out value.
        var emails = customer.Email.Length > 0 && customer.EmailOptOut.Length == 0 ? 1 : 0;
        Assert.Equal(L.F("{0} with a mobile, {1} email addresses · {2}", 1, emails, Ui.Call(form, "DescribeFilter")!), Text(form, "_filterInfo"));
        // Starting a filter campaign enables and checks the filter target and selects tab index 2,
        // the tab whose buttons these tests use.
        Assert.Equal((true, true, 2), (Radio(form, "_toFilter").Enabled, Radio(form, "_toFilter").Checked, Get<TabControl>(form, "_tabs").SelectedIndex));
        Assert.EndsWith(L.F("   ·   up to {0} recipients", 1), Text(form, "_counter"));
        var name = "Filter " + Tag();
        (Box(form, "_campaignName").Text, Box(form, "_text").Text) = (name, "Offer");
        await Click(person, Get<Button>(form, "_send"), 2);
        // The campaign goes to exactly the customer that the filter matched.
        Assert.Equal(customer.Number, (await Campaign(c => c.Name == name)).Recipients.Single().Number);
        var page = await api.Contacts(new ContactFilter(ErpActive: true, Active: true, Reach: "email"));
        // A contact with an email, no number and no opt-out value. With no mobile among the
        // matches, the counter switches to email.
        Box(form, "_cSearch").Text = page.Items.First(c => c.Number == "" && c.EmailOptOut == "").Email;
        await Ui.CallAsync(form, "StartFilterCampaign");
        Assert.Equal(L.T("Email · one message per address") + L.F("   ·   up to {0} recipients", 1), Text(form, "_counter"));
    });

    // ---- helpers ----------------------------------------------------------------------------------

    /// <summary>A fresh main window, not shown, and a person answering its dialogs; fails after two minutes.</summary>
    private Task With(Func<MainForm, Person, Task> body) => Ui.Run(async () =>
    {
        using var form = new MainForm(server.Settings);
        _ = form.Handle;   // BeginInvoke needs it
        // Disposing the person after the body rethrows any failure from a dialog act, which fails
        // the test.
        using var person = new Person();
        await body(form, person);
    }).WaitAsync(TimeSpan.FromMinutes(2));

    /// <summary>Email set up; to one address, a subject, a body and an attachment of that size.</summary>
    private async Task<(string To, string Subject, string File)> EmailReady(MainForm form, int attachment)
    {
        // Settings with a sender address, so ShowChannel can offer email before the email channel
        // is checked.
        await api.SaveEmailSettings(new { Mode = "smtp", From = "shop@example.gr", FromName = "Shop", Host = "127.0.0.1", Port = 25 });
        await Ui.CallAsync(form, "ShowChannel");
        Check(form, "_chEmail");
        var tag = Tag();
        Box(form, "_subject").Text = "Offer " + tag;
        await Get<HtmlEditor>(form, "_editor").SetHtmlAsync("<p>Hello {Όνομα}</p>");
        var file = Path.Combine(Path.GetTempPath(), $"terms-{tag}.pdf");
        // A file of that many zero bytes, added to the form's attachment list together with its
        // size.
        File.WriteAllBytes(file, new byte[attachment]);
        Attachments(form).Add((file, attachment));
        return ($"to-{tag}@example.gr", "Offer " + tag, file);
    }

    /// <summary>
    /// Picks exactly one campaign matching the predicate and fetches its detail. Single throws on
    /// none or several, so names and texts must be unique.
    /// </summary>
    private async Task<CampaignDetail> Campaign(Func<Campaign, bool> which) => await api.CampaignDetail((await api.Campaigns()).Single(which).Id);

    /// <summary>Answers each message box with the next of Replies (else OK) and each other dialog with the next act.</summary>
    private sealed class Person : IDisposable
    {
        /// <summary>
        /// Every message box text, in the order the boxes appeared.
        /// </summary>
        public readonly List<string> Said = [];
        public readonly Queue<DialogResult> Replies = new();
        /// <summary>
        /// Acts for dialogs other than message boxes, used in the order those dialogs open.
        /// </summary>
        private readonly Queue<Func<Form, Task>> _acts = new();
        /// <summary>
        /// Forms already handled, so a dialog is answered once even though it stays open across
        /// several ticks.
        /// </summary>
        private readonly HashSet<Form> _seen = [];
        /// <summary>
        /// Enabled at creation, so answering starts as soon as the person exists.
        /// </summary>
        private readonly System.Windows.Forms.Timer _timer = new() { Interval = 50, Enabled = true };
        /// <summary>
        /// The first exception thrown by an act, kept so that Dispose can throw it.
        /// </summary>
        private Exception? _failed;

        public Person() => _timer.Tick += (_, _) =>
        {
            foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible && _seen.Add(f)).ToList())
                if (f.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic) is { } text)
                {
                    Said.Add((string)text.GetValue(f)!);
                    // An empty Replies queue means OK. Otherwise the next reply decides, and
                    // anything but OK takes the cancel button.
                    var button = (Button)(Replies.Count == 0 || Replies.Dequeue() == DialogResult.OK ? f.AcceptButton : f.CancelButton)!;
                    // The click is posted to the dialog rather than made inside the tick, so it
                    // runs after this pass over the open forms has finished.
                    f.BeginInvoke(new Action(button.PerformClick));
                }
                else
                    f.BeginInvoke(new Action(async () =>
                    {
                        // Dequeue throws when no act is queued, which also lands in the catch and
                        // closes the dialog.
                        try { await _acts.Dequeue()(f); }
                        catch (Exception e) { _failed ??= e; f.Close(); }   // the test then fails on Dispose
                    }));
        };

        public void Act(Func<Form, Task> act) => _acts.Enqueue(act);
        /// <summary>
        /// The count is cumulative over the whole test, so callers pass the total number of
        /// messages expected so far.
        /// </summary>
        public Task Heard(int count) => Until(() => Said.Count >= count);

        public void Dispose()
        {
            _timer.Dispose();
            if (_failed is not null) throw new InvalidOperationException("A dialog was not answered as planned.", _failed);
        }
    }

    // A button of the window (not shown: through OnClick) or of a dialog, then the message boxes it brings.
    private static Task Click(Person person, Button button, int heard) { Click(button); return person.Heard(heard); }
    private static void Click(Button button) => Ui.Call(button, "OnClick", EventArgs.Empty);
    private static Task Press(Person person, Form dialog, string button, int heard) { Button(dialog, button).PerformClick(); return person.Heard(heard); }
    /// <summary>
    /// Only buttons on tab index 2 are searched, matched by their localized text and returned in
    /// control order.
    /// </summary>
    private static Button[] Buttons(MainForm form, string text) =>
        All(Get<TabControl>(form, "_tabs").TabPages[2]).OfType<Button>().Where(b => b.Text == L.T(text)).ToArray();

    /// <summary>
    /// A file dialog takes the path in its first editable combo box.
    /// </summary>
    private static Func<Form, Task> FileDialog(string path) => Type(path, d => All(d).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown));
    private static Func<Form, Task> Prompt(string answer) => Type(answer, d => All(d).OfType<TextBox>().Single());
    /// <summary>
    /// Fills the chosen box and presses the accept button, without waiting for anything after.
    /// </summary>
    private static Func<Form, Task> Type(string text, Func<Form, Control> box) => dialog =>
    {
        box(dialog).Text = text;
        ((Button)dialog.AcceptButton!).PerformClick();
        return Task.CompletedTask;
    };

    /// <summary>In a templates dialog, uses the template of that name, or deletes it and closes the dialog.</summary>
    private static Func<Form, Task> Use(string name) => Template(name, "Use template");
    private static Func<Form, Task> Delete(string name) => Template(name, "Delete template");
    private static Func<Form, Task> Template(string name, string button) => async dialog =>
    {
        var list = All(dialog).OfType<ListView>().Single();
        list.Items.Cast<ListViewItem>().Single(i => i.Text == name).Selected = true;
        Button(dialog, button).PerformClick();
        // After Use the act ends at once. After Delete it waits until the item leaves the list,
        // then closes the dialog.
        if (button == "Use template") return;
        await Until(() => !list.Items.Cast<ListViewItem>().Any(i => i.Text == name));
        dialog.Close();
    };

    /// <summary>Clicks an item of the menu that a customer-field button opens.</summary>
    private static void Pick(Button button, string item)
    {
        // Finds the static key under which Control stores its Click handlers. Both field names are
        // accepted because the name differs between WinForms implementations.
        var key = typeof(Control).GetFields(BindingFlags.Static | BindingFlags.NonPublic).Single(f => f.Name is "ClickEvent" or "EventClick").GetValue(null);
        // The button's own event list gives the Click delegate. Its target object carries a public
        // field named menu, whose items are searched by text.
        var click = ((EventHandlerList)typeof(Component).GetProperty("Events", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(button)!)[key]!;
        ((ContextMenuStrip)click.Target!.GetType().GetField("menu")!.GetValue(click.Target)!).Items.Cast<ToolStripItem>().Single(i => i.Text == item).PerformClick();
    }

    private static void Fill(IXLWorksheet sheet, int row, params object[] values)
    {
        // A double becomes a numeric cell and everything else is cast to string, so only strings
        // and doubles may be passed.
        for (var i = 0; i < values.Length; i++) sheet.Cell(row, i + 1).Value = values[i] is double d ? d : (string)values[i];
    }

    /// <summary>Reads a list with the program's own rules for a mobile and an address, as OpenRecipientList does.</summary>
    private static RecipientList.Result Read(string path) => RecipientList.Read(path, Rule<string?>("Normalize"), Rule<bool>("LooksLikeEmail"));
    /// <summary>
    /// Binds MainForm's private static method of that name as a delegate, so Read applies the
    /// program's own checks.
    /// </summary>
    private static Func<string, T> Rule<T>(string name) =>
        (Func<string, T>)Delegate.CreateDelegate(typeof(Func<string, T>), typeof(MainForm).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic)!);

    private static async Task Until(Func<Task<bool>> done)
    {
        // Polls every 100 ms and throws after 300 failed checks, roughly 30 seconds.
        for (var i = 0; !await done(); i++)
            if (i < 300) await Task.Delay(100);
            else throw new TimeoutException();
    }

    private static Task Until(Func<bool> done) => Until(() => Task.FromResult(done()));
    private static string Size(MainForm form, long bytes) => (string)Ui.Call(form, "FileSize", bytes)!;
    private static List<(string Path, long Size)> Attachments(MainForm form) => Get<List<(string Path, long Size)>>(form, "_attachments");
    private static T Get<T>(object target, string name) => Ui.Get<T>(target, name);
    private static TextBox Box(MainForm form, string name) => Get<TextBox>(form, name);
    private static RadioButton Radio(MainForm form, string name) => Get<RadioButton>(form, name);
    private static void Check(MainForm form, string name) => Radio(form, name).Checked = true;
    private static string Text(MainForm form, string name) => Get<Label>(form, name).Text;
    /// <summary>
    /// Sets a private instance field directly, skipping the dialog or file reading that would
    /// normally fill it.
    /// </summary>
    private static void Set(object target, string name, object? value) =>
        target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(target, value);
    private static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(All).Prepend(c);
    private static Button Button(Control c, string text) => All(c).OfType<Button>().First(b => b.Text == L.T(text));
    /// <summary>
    /// Eight hex characters of a new GUID, enough to keep names apart between tests and runs.
    /// </summary>
    private static string Tag() => Guid.NewGuid().ToString("N")[..8];
    /// <summary>
    /// Sixty-nine followed by eight zero-padded digits: Next(0, 100_000_000) returning 4321 gives
    /// 6900004321.
    /// </summary>
    private static string Mobile() => "69" + new Random(Guid.NewGuid().GetHashCode()).Next(0, 100_000_000).ToString("D8");
}
