/*
 * Drives the desktop client's main window and campaign window against the shared test server,
 * calling their members and reading their controls by name rather than clicking on a screen. Data
 * is seeded through the server's API and its modem-incoming endpoint, with texts made unique so
 * rows left by other tests never match. Until polls a condition for up to 20 seconds, because
 * loading and refreshing finish later than the call that starts them. Answering answers modal
 * dialogs from a timer so awaited code can pass through them, and End stops a shown window's
 * timers and tray icon without ending the process.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Text;
using ClosedXML.Excel;
using MiteRa.Desktop;
using Control = System.Windows.Forms.Control;
using Timer = System.Windows.Forms.Timer;

namespace MiteRa.Tests;

// The main window's start, Inbox, Outbox, Campaigns, a campaign's details, the Log, the tray
// and the desktop update, each through the window's own code on Xvfb.
[Collection("server")]
public class WindowTests(ServerFixture server)
{
    /// <summary>
    /// The foreground colour expected on failed rows, compared directly with ListViewItem.ForeColor
    /// in the Outbox and campaign lists.
    /// </summary>
    private static readonly Color Bad = Color.FromArgb(198, 40, 40);

    [Fact]
    public Task StartGreetsLoadsEverythingAndShowsTheStatusLine() => Ui.Run(async () =>
    {
        var api = server.Api();
        var (text, sent) = (Unique("πριν την έναρξη"), Unique("απεσταλμένο"));
        await Incoming(Mobile(), text);
        await api.SendSingle(Mobile(), "", sent);
        // The wait ensures the send is already in the server's message list before the window
        // starts, so the Outbox check sees it at load.
        await Until(async () => (await api.Messages(0)).Any(m => m.Text == sent));
        // Only audit entries with a higher id than this snapshot count, so the client.connect
        // check ignores connects from earlier tests.
        var since = await LastAudit();
        var form = new MainForm(server.Settings);
        form.Show();
        await Until(() => Ui.Get<Timer>(form, "_updateTimer").Enabled);   // the last step of the start

        var s = await api.Status();
        var status = Ui.Get<Label>(form, "_status").Text;
        // The status line opens with the server's own status text, translated, and also carries
        // the contact count.
        Assert.StartsWith(L.Server(s.Text), status);
        Assert.Contains(L.F("{0} contacts", s.Contacts), status);
        Assert.True(Ui.Get<Timer>(form, "_timer").Enabled);
        Assert.True(Ui.Get<ListView>(form, "_contacts").VirtualListSize > 0);
        Assert.Contains(Rows(form, "_inbox"), r => r[4] == text);
        Assert.Equal(L.T("Inbox"), Tabs(form).TabPages[0].Text);   // what was there before the start is not new
        // The campaigns are loaded before the first poll, so an earlier send shows its campaign's name.
        Assert.Equal(L.T("Single message"), Rows(form, "_outbox").Single(r => r[7] == sent)[5]);
        // Starting the window records a client.connect entry in the server's audit log.
        Assert.Contains(await api.Audit(""), a => a.Id > since && a.Action == "client.connect");
        await End(form);
    });

    [Fact]
    public Task PollShowsAnUnreachableServerOnTheStatusLine() => Ui.Run(async () =>
    {
        // Nothing listens on loopback port 1, so Poll's request fails; the form is never shown,
        // and Poll is called directly.
        var form = new MainForm(new ClientSettings { ServerUrl = "http://127.0.0.1:1", ApiKey = "k" });
        await Ui.CallAsync(form, "Poll");
        // Passing "" as the error keeps only the message's fixed prefix, and StartsWith allows
        // whatever error text follows it.
        Assert.StartsWith(L.F("Cannot reach the SMS server at {0}: {1}", "http://127.0.0.1:1", ""), Ui.Get<Label>(form, "_status").Text);
        // The dot panel keeps the colour it was last given in its Tag.
        Assert.Equal(Theme.DotBad, Ui.Get<Panel>(form, "_dot").Tag);
    });

    [Fact]
    public Task InboxCountsNewSmsOnTabTrayAndPopupFindsAndShowsThemAndClearsWhenOpened() => Ui.Run(async () =>
    {
        // This first poll sets the baseline, so only the two messages posted after it count as
        // new.
        var form = new MainForm(server.Settings);
        await Ui.CallAsync(form, "Poll");
        // Both texts carry this short id, so the search below can only match messages from this
        // run.
        var id = Guid.NewGuid().ToString("N")[..8];
        var number = Mobile();
        // The number arrives with a +30 prefix and a space, yet the row found below shows it bare
        // in column 2.
        await Incoming("+30 " + number, $"Καλημέρα Μαρία {id}");
        await Incoming(Mobile(), $"άλλο {id}");
        await Ui.CallAsync(form, "Poll");   // the window is hidden: both are new

        Assert.Equal(L.F("Inbox ({0} new)", 2), Tabs(form).TabPages[0].Text);
        // The tray tooltip carries the same count as the tab.
        Assert.Equal("MiteRa – " + L.NewMessages(2), Ui.Get<NotifyIcon>(form, "_tray").Text);
        // Exactly one popup must be open: both messages are announced together.
        var popup = Application.OpenForms.OfType<NewSmsPopup>().Single();
        Assert.True(popup.Visible);
        Assert.Equal(L.NewMessages(2), Ui.Get<Label>(popup, "_count").Text);
        Ui.Call(popup, "OnClick", EventArgs.Empty);   // a click on the popup opens the Inbox
        // The tab title going back to plain "Inbox" shows the new count was cleared.
        await Until(() => Tabs(form).TabPages[0].Text == L.T("Inbox"));
        Assert.True(form.Visible);
        Assert.Equal(0, Tabs(form).SelectedIndex);
        Assert.Equal("MiteRa", Ui.Get<NotifyIcon>(form, "_tray").Text);
        Assert.True(popup.IsDisposed);

        Ui.Get<TextBox>(form, "_inSearch").Text = $"καλημερα ΜΑΡΙΑ {id.ToUpperInvariant()}";   // case and accents do not matter
        var inbox = Ui.Get<ListView>(form, "_inbox");
        // Only the greeting message contains these words, so exactly one row is left after
        // filtering.
        Assert.Equal(number, Assert.Single(Rows(form, "_inbox"))[2]);
        Pick(inbox.Items[0]);
        var detail = Ui.Get<TextBox>(form, "_inDetail");
        // The detail box fills after the selection, so the test waits for it.
        await Until(() => detail.Text.Contains($"Καλημέρα Μαρία {id}"));
        Assert.Contains($"{number}", detail.Text);
        Assert.Contains(L.State("received"), detail.Text);
        await End(form);
    });

    [Fact]
    public Task OutboxShowsEachSentSmsWithStatusCampaignAndSenderAndItsContent() => Ui.Run(async () =>
    {
        var api = server.Api();
        var (number, ok, bad) = (Mobile(), Unique("Προσφορά"), Unique("λάθος αριθμός"));
        await api.SendSingle(number, "Ούτ Μποξ", ok);
        await api.SendSingle("2101234567", "", bad);   // not a mobile: the modem fails it
        await Until(async () => (await api.Messages(0)).Count(m => m.Text == ok || m.Text == bad) == 2);
        var form = new MainForm(server.Settings);
        // The campaigns are loaded before polling so the campaign column can show "Single message"
        // rather than nothing.
        await Ui.CallAsync(form, "ReloadCampaigns");
        await Ui.CallAsync(form, "Poll");

        var outbox = Ui.Get<ListView>(form, "_outbox").Items.Cast<ListViewItem>().ToList();
        var sent = outbox.Single(i => i.SubItems[7].Text == ok);
        // Columns 2 to 6 hold number, name, state, campaign and sender. The sender is this
        // process's domain and user name.
        Assert.Equal(new[] { number, "Ούτ Μποξ", L.State("sent"), L.T("Single message"), Environment.UserDomainName + "\\" + Environment.UserName },
            new[] { 2, 3, 4, 5, 6 }.Select(c => sent.SubItems[c].Text));
        var failed = outbox.Single(i => i.SubItems[7].Text == bad);
        // The failed send shows the failed state and is drawn in the failure colour.
        Assert.Equal((L.State("failed"), Bad), (failed.SubItems[4].Text, failed.ForeColor));

        Pick(sent);
        var detail = Ui.Get<TextBox>(form, "_outDetail");
        // The message text closes the detail, after the header line checked below.
        await Until(() => detail.Text.EndsWith(ok));
        Assert.Contains($"{number}   Ούτ Μποξ   ·   {L.State("sent")}   ·   {L.T("Single message")}", detail.Text);
        Assert.Null(detail.Tag);   // an SMS has no email to show in the browser
    });

    [Fact]
    public Task OutboxShowsAnEmailsSubjectBodyAndAttachments() => Ui.Run(async () =>
    {
        var api = server.Api();
        // The current email settings are kept so the finally can put them back even if the send
        // throws. Port comes back as a string, hence int.Parse.
        var old = await api.EmailSettings();
        var subject = Unique("Νέα συλλογή");
        try
        {
            // The test only waits for the email to be listed, not delivered, so example hosts are
            // enough.
            await api.SaveEmailSettings(new { mode = "smtp", from = "shop@example.com", fromName = "Shop", host = "smtp.example.com", port = 587, ssl = true });
            await api.SendEmail("", subject, "<p>Γεια <b>σας</b></p><p>Δείτε τις τιμές</p>", "reader@example.com", "Reader", null, null,
                [new EmailFile("τιμές.pdf", "application/pdf", Convert.ToBase64String(Encoding.UTF8.GetBytes("%PDF")))]);
            await Until(async () => (await api.Messages(0)).Any(m => m.Text == subject));
        }
        finally
        {
            await api.SaveEmailSettings(new { mode = old.Mode, from = old.From, fromName = old.FromName, company = old.Company, tenantId = old.Tenant,
                clientId = old.ClientId, saveToSent = old.SaveToSent, host = old.Host, port = int.Parse(old.Port), ssl = old.Ssl, user = old.User });
        }
        var form = new MainForm(server.Settings);
        await Ui.CallAsync(form, "Poll");
        // Email rows show an envelope sign and the subject in the text column.
        var row = Ui.Get<ListView>(form, "_outbox").Items.Cast<ListViewItem>().Single(i => i.SubItems[7].Text == "✉ " + subject);
        Pick(row);
        var detail = Ui.Get<TextBox>(form, "_outDetail");
        await Until(() => detail.Tag is MessageContent);   // kept for «Show the email in the browser»
        // The subject line comes first, then a blank line.
        Assert.Contains($"{L.T("Subject:")} {subject}\r\n\r\n", detail.Text);
        // The HTML body is flattened to text: each paragraph becomes a CRLF line and inline tags
        // such as <b> disappear.
        Assert.Contains("Γεια σας\r\nΔείτε τις τιμές", detail.Text);
        // The attachment names come last.
        Assert.EndsWith(L.F("Attachments: {0}", "τιμές.pdf"), detail.Text);
    });

    [Fact]
    public Task CampaignsHideSinglesRefreshWhileInViewAndCancelThePending() => Ui.Run(async () =>
    {
        var api = server.Api();
        var form = new MainForm(server.Settings);
        var single = Unique("μόνο ένα");
        await api.SendSingle(Mobile(), "", single);
        await Ui.CallAsync(form, "ReloadCampaigns");
        // Single messages are hidden in the Campaigns list by default; column 10 holds the text.
        Assert.DoesNotContain(Rows(form, "_campaigns"), r => r[10] == single);
        // Ticking the box reloads the list, which is why the next line waits.
        Ui.Get<CheckBox>(form, "_showSingles").Checked = true;
        await Until(() => Rows(form, "_campaigns").Any(r => r[10] == single));

        var list = Ui.Get<ListView>(form, "_campaigns");
        // Emptying the list first proves that selecting the tab loads it again.
        list.Items.Clear();
        _ = Tabs(form).Handle;   // as on screen: selecting the tab raises its event
        // Index 5 is the Campaigns tab, as the TabPages[5] lookup below also assumes.
        Tabs(form).SelectedIndex = 5;
        await Until(() => list.Items.Count > 0);   // loaded on showing the tab
        // With 40 recipients, some are still unsent when the cancel comes, as the count check
        // below relies on.
        var name = await NewCampaign(api, 40);
        await Ui.CallAsync(form, "Poll");   // the Campaigns tab is in view: the poll brings the new campaign
        var item = list.Items.Cast<ListViewItem>().Single(i => i.SubItems[2].Text == name);
        Pick(item);
        // The cancel button is found by its text among the buttons of the tab's only
        // FlowLayoutPanel.
        var cancel = Tabs(form).TabPages[5].Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().Single(b => b.Text == L.T("Cancel campaign"));
        // The row's Tag holds its Campaign; its pending count is what the confirmation question
        // must quote.
        var pending = ((Campaign)item.Tag).Pending;
        var said = await Answering(async _ =>
        {
            Ui.Call(cancel, "OnClick", EventArgs.Empty);   // the window is hidden: PerformClick would not click
            await Until(() => Rows(form, "_campaigns").Single(r => r[2] == name)[3] == L.State("cancelled"));
        });
        // Exactly one message box is shown, the confirmation, and Answering answers it with OK.
        Assert.Equal(L.F("Cancel \"{0}\"? {1} unsent message(s) will not be sent.", name, pending), Assert.Single(said));
        var c = (await api.Campaigns()).Single(c => c.Name == name);
        Assert.Equal(0, c.Pending);
        // Fewer than 40 sent or failed shows that the cancel stopped part of the campaign.
        Assert.True(c.Sent + c.Failed < 40);
        Assert.Empty(await Answering(async _ => { Ui.Call(cancel, "OnClick", EventArgs.Empty); await Task.Delay(300); }));   // nothing pending: no question
    });

    [Fact]
    public Task CampaignDetailsShowInfoTextRecipientsFilteredAndSearchedAndCancel() => Ui.Run(async () =>
    {
        var api = server.Api();
        // The landline recipient fails, as in the Outbox test, and the named mobile plus 30 more
        // make 32 rows. The text carries a placeholder and an LF newline.
        var name = await NewCampaign(api, 30, "Γεια σας {Όνομα}\nΠροσφορά", new ListRecipient("Νίκος", "2101234567", null), new ListRecipient("Μαρία Παπά", Mobile(), null));
        var id = (await api.Campaigns()).Single(c => c.Name == name).Id;
        // Waiting for a failure gives the failed filter a row to show.
        await Until(async () => (await api.CampaignDetail(id)).Recipients.Any(r => r.Status == "failed"));
        var form = new CampaignForm(api, id, SystemIcons.Application);
        var list = Ui.Get<ListView>(form, "_list");
        form.Show();
        await Until(() => list.Items.Count == 32);

        Assert.Equal(name, Ui.Get<Label>(form, "_title").Text);
        var info = Ui.Get<TableLayoutPanel>(form, "_info").Controls.Cast<Control>().Select(c => c.Text).ToList();
        // Each info value follows its label among the panel's controls, so the count is at the
        // label's index plus one.
        Assert.Equal("32", info[info.IndexOf(L.T("Recipients:")) + 1]);
        // The LF in the campaign text is shown as CRLF in the text box.
        Assert.Equal("Γεια σας {Όνομα}\r\nΠροσφορά", Ui.Get<TextBox>(form, "_text").Text);
        Assert.Equal(SmsText.Describe("Γεια σας {Όνομα}\nΠροσφορά"), Ui.Get<Label>(form, "_counter").Text);
        Assert.True(Ui.Get<Timer>(form, "_timer").Enabled);   // refreshes itself while some are pending

        var show = Ui.Get<ComboBox>(form, "_show");
        // Only the landline row is left, drawn in the failure colour.
        show.SelectedIndex = 2;   // failed
        Assert.Equal(("2101234567", Bad), (Assert.Single(list.Items.Cast<ListViewItem>()).Text, list.Items[0].ForeColor));
        show.SelectedIndex = 0;
        // A lower-case search without accents still finds exactly one recipient.
        Ui.Get<TextBox>(form, "_search").Text = "μαρια";
        Assert.Equal("Μαρία Παπά", Assert.Single(list.Items.Cast<ListViewItem>()).SubItems[1].Text);

        // Closed while a reload awaits the server: the timer stays off.
        var closed = new CampaignForm(api, id, SystemIcons.Application);
        // Reload is started before the form is disposed and awaited afterwards, so it finishes on
        // a disposed form.
        var reload = Ui.CallAsync(closed, "Reload");
        closed.Dispose();
        await reload;
        Assert.False(Ui.Get<Timer>(closed, "_timer").Enabled);

        var cancel = Ui.Get<Button>(form, "_cancel");
        // The loaded detail is read from the form so the expected question quotes the same pending
        // count.
        var pending = Ui.Get<CampaignDetail>(form, "_data").Campaign.Pending;
        // This form is shown, so PerformClick works here; the disabled button marks the end of the
        // cancel.
        var said = await Answering(async _ => { cancel.PerformClick(); await Until(() => !cancel.Enabled); });
        Assert.Equal(L.F("Cancel \"{0}\"? {1} unsent message(s) will not be sent.", name, pending), Assert.Single(said));
        // Nothing is pending after the cancel, so the refresh timer stops.
        Assert.False(Ui.Get<Timer>(form, "_timer").Enabled);
        // The search is cleared first, or the filter below would still be narrowed to one
        // recipient.
        Ui.Get<TextBox>(form, "_search").Text = "";
        show.SelectedIndex = 4;   // cancelled
        // The list must match the server's count of cancelled recipients.
        Assert.Equal((await api.CampaignDetail(id)).Recipients.Count(r => r.Status == "cancelled"), list.Items.Count);
        Assert.All(list.Items.Cast<ListViewItem>(), i => Assert.Equal(L.State("cancelled"), i.SubItems[2].Text));
        form.Close();

        // A campaign the server does not know: the message, and no refreshing.
        var missing = new CampaignForm(api, -1, SystemIcons.Application);
        // Answering hands its list of messages to the body, which waits until the not-found
        // message has appeared.
        said = await Answering(async shown => { missing.Show(); await Until(() => shown.Count > 0); });
        Assert.Equal(L.Server("Campaign not found."), Assert.Single(said));
        Assert.False(Ui.Get<Timer>(missing, "_timer").Enabled);
        missing.Close();
    });

    [Fact]
    public Task LogSearchesShowsTheDetailAndExportsToExcel() => Ui.Run(async () =>
    {
        var reason = Unique("λόγος");
        await server.Api().Bye(reason);
        var form = new MainForm(server.Settings);
        // The second word of the reason is Unique's random suffix, so the search matches only this
        // run's entry.
        Ui.Get<TextBox>(form, "_aSearch").Text = reason.Split(' ')[1];
        await Until(() => Rows(form, "_audit").Length == 1);   // the search runs after the typing stops
        var audit = Ui.Get<ListView>(form, "_audit");
        var entry = (AuditEntry)audit.Items[0].Tag;
        Pick(audit.Items[0]);
        var detail = Ui.Get<TextBox>(form, "_aDetail").Text;
        // The detail starts with the timestamp, three spaces, the translated action and a CRLF.
        Assert.StartsWith($"{entry.Ts}   {L.Action("client.disconnect")}\r\n", detail);
        // The client reached the server over loopback, so the entry records 127.0.0.1.
        Assert.Contains("IP 127.0.0.1", detail);
        Assert.Contains(reason, detail);

        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xlsx");
        // Answering fills the save dialog with this path, and then collects the confirmation.
        var said = await Answering(_ => Ui.CallAsync(form, "ExportAudit"), file);
        Assert.Equal(L.F("Exported {0} log entries to\n{1}", 1, file), Assert.Single(said));
        using var wb = new XLWorkbook(file);
        var ws = wb.Worksheet(L.T("Log"));
        Assert.Equal(new[] { L.T("Time"), L.T("User"), L.T("Computer"), "IP", L.T("App"), L.T("Action"), L.T("Details") },
            Enumerable.Range(1, 7).Select(c => ws.Cell(1, c).GetString()));
        // The time is written as a real date cell that equals the parsed timestamp.
        Assert.Equal(DateTime.Parse(entry.Ts), ws.Cell(2, 1).GetDateTime());
        Assert.Equal((entry.Machine, "127.0.0.1", L.Action("client.disconnect")), (ws.Cell(2, 3).GetString(), ws.Cell(2, 4).GetString(), ws.Cell(2, 6).GetString()));
        Assert.Contains(reason, ws.Cell(2, 7).GetString());
        // The export holds only the filtered rows: one entry below the header.
        Assert.True(ws.Cell(3, 1).IsEmpty());
        var info = wb.Worksheet(L.T("Info"));
        // The Info sheet records the search text in B2 and the exported count in B3.
        Assert.Equal((reason.Split(' ')[1], 1.0), (info.Cell(2, 2).GetString(), info.Cell(3, 2).GetDouble()));
    });

    [Fact]
    public Task CloseHidesToTheTrayWithOneBalloonAndGoodbyeReachesTheServer() => Ui.Run(async () =>
    {
        var form = new MainForm(server.Settings);
        form.Show();
        // Earlier balloons are closed so the lookup below finds only this run's hint.
        Balloons().ForEach(b => b.Close());
        // Closing only hides the window, which stays alive in the tray.
        form.Close();
        Assert.False(form.Visible);
        Assert.False(form.IsDisposed);
        // Exactly one "still running" hint appears on the first close.
        var hint = Balloons().Single(b => Title(b) == L.T("MiteRa is still running"));
        hint.Close();
        Ui.Call(form, "OpenInbox");   // the tray's Open
        Assert.True(form.Visible);
        form.Close();
        Assert.False(form.Visible);
        Assert.DoesNotContain(Balloons(), b => Title(b) == L.T("MiteRa is still running"));   // once a run

        var since = await LastAudit();
        // The unique reason lets the audit check pick out this goodbye; StartsWith allows for
        // anything the entry adds after it.
        var reason = Unique("app closed (Exit)");
        Ui.Call(form, "SayBye", reason);   // Exit's goodbye, before it ends the process
        Assert.Contains(await server.Api().Audit(""), a => a.Id > since && a.Action == "client.disconnect" && a.Details.StartsWith(reason));
        await End(form);
    });

    [Fact]
    public Task NewerVersionShowsTheButtonAndItsInstallerDownloadsAndStarts() => Ui.Run(async () =>
    {
        var api = server.Api();
        // The server's offered update supplies the version and the installer's name and size.
        var update = await api.DesktopUpdate();
        var form = new MainForm(server.Settings);
        Balloons().ForEach(b => b.Close());
        form.Show();
        var button = Ui.Get<Button>(form, "_update");
        await Until(() => Ui.Get<Timer>(form, "_updateTimer").Enabled);   // the start checked twice: at its first poll and at its end
        Assert.True(button.Visible);
        // The button text is a download arrow, two spaces, then the translated offer.
        Assert.Equal("⬇  " + L.F("New version {0} – install…", update.Version), button.Text);
        // The first announcement comes with a single balloon.
        Assert.Single(Balloons(), b => Title(b) == L.F("MiteRa {0} is available", update.Version));
        Balloons().ForEach(b => b.Close());
        await Ui.CallAsync(form, "CheckForUpdate");   // the four-hourly check: the same version is not announced again
        Assert.DoesNotContain(Balloons(), b => Title(b) == L.F("MiteRa {0} is available", update.Version));
        await End(form);

        // InstallUpdate's download and installer start; its Quit would end this process.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), Path.GetFileName(update.FileName));
        // A fresh folder lets the file keep the installer's own name without clashing with other
        // runs.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var progress = new List<double>();
        // Progress<T> posts its reports asynchronously, so the wait below lets the last report of
        // 1.0 arrive.
        await api.DownloadDesktopInstaller(path, new Progress<double>(progress.Add));
        // The downloaded file must have exactly the size the server announced.
        Assert.Equal(update.Size, new FileInfo(path).Length);
        await Until(() => progress.LastOrDefault() == 1.0);
        var log = Path.Combine(Path.GetDirectoryName(path)!, "msiexec.log");
        // The stub folder lies four levels above the test binaries. Putting it first on PATH makes
        // msiexec.exe resolve to the stub, which writes its arguments to the file named in
        // MSIEXEC_LOG.
        var stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/msiexec"));
        var oldPath = Environment.GetEnvironmentVariable("PATH");
        try
        {
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + oldPath);
            Environment.SetEnvironmentVariable("MSIEXEC_LOG", log);
            Process.Start(new ProcessStartInfo("msiexec.exe", $"/i \"{path}\"") { UseShellExecute = true })?.WaitForExit();
        }
        finally { Environment.SetEnvironmentVariable("PATH", oldPath); Environment.SetEnvironmentVariable("MSIEXEC_LOG", null); }
        await Until(() => File.Exists(log));
        // The quotes around the path are gone from the log once the arguments are parsed.
        Assert.EndsWith("/i " + path, File.ReadAllText(log).Trim());
    });

    // ---- helpers ----

    private static readonly Random Rng = new();
    /// <summary>
    /// Adds a space and the first 8 hex characters of a new Guid, so the text matches only this
    /// call's data.
    /// </summary>
    private static string Unique(string text) => text + " " + Guid.NewGuid().ToString("N")[..8];
    /// <summary>
    /// Random is not thread-safe, hence the lock. The result is 69 followed by 8 digits, for
    /// example 6912345678, a ten-digit mobile.
    /// </summary>
    private static string Mobile() { lock (Rng) return "69" + Rng.Next(10_000_000, 99_999_999); }
    private static TabControl Tabs(MainForm form) => Ui.Get<TabControl>(form, "_tabs");

    /// <summary>Selects a row as a click does; Mono raises SelectedIndexChanged only once the list has its window.</summary>
    private static void Pick(ListViewItem item)
    {
        // Reading Handle forces the list's window to be created, so the selection raises its
        // event.
        _ = item.ListView.Handle;
        item.Selected = true;
    }

    /// <summary>
    /// Each row becomes an array of its subitem texts, with column 0 first.
    /// </summary>
    private static string[][] Rows(object form, string list) => Ui.Get<ListView>(form, list).Items.Cast<ListViewItem>()
        .Select(i => i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray()).ToArray();

    /// <summary>
    /// Posts to the server's modem endpoint as if the modem had just received an SMS.
    /// </summary>
    private async Task Incoming(string number, string text)
    {
        using var http = new HttpClient();
        // The anonymous object serialises to {"number":…,"text":…}.
        var body = System.Text.Json.JsonSerializer.Serialize(new { number, text });
        (await http.PostAsync(server.Url + "/modem/incoming", new StringContent(body, Encoding.UTF8, "application/json"))).EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Takes the single entry the log returns when asked for one. An empty log gives 0, so every
    /// entry counts as later.
    /// </summary>
    private async Task<long> LastAudit() => (await server.Api().Audit("", 1)).FirstOrDefault()?.Id ?? 0;

    /// <summary>An SMS campaign with a unique name to the given recipients and n more mobiles; its name.</summary>
    private static async Task<string> NewCampaign(Api api, int n, string text = "Προσφορά", params ListRecipient[] first)
    {
        var name = Unique("Καμπάνια");
        // The given recipients come first, followed by n mobiles named R0 to R(n-1); list.xlsx is
        // passed as the list's file name.
        await api.SendCampaign(name, text, null, null, first.Concat(Enumerable.Range(0, n).Select(i => new ListRecipient($"R{i}", Mobile(), null))).ToArray(), "list.xlsx");
        return name;
    }

    /// <summary>
    /// Wraps a plain condition so both overloads share the same loop.
    /// </summary>
    private static async Task Until(Func<bool> done) => await Until(() => Task.FromResult(done()));

    private static async Task Until(Func<Task<bool>> done)
    {
        // The condition is checked before each 50 ms pause, so one already true returns at once.
        // After 20 seconds a TimeoutException fails the test.
        for (var end = DateTime.Now.AddSeconds(20); !await done(); await Task.Delay(50))
            if (DateTime.Now > end) throw new TimeoutException();
    }

    /// <summary>Ends a shown window once its start is done, without ending the process: its timers and tray icon go with it.</summary>
    private static async Task End(MainForm form)
    {
        // Waiting for the start to finish keeps any start step from running on a disposed window.
        await Until(() => Ui.Get<Timer>(form, "_updateTimer").Enabled);
        // The timers are stopped by name so none ticks against the disposed window.
        foreach (var timer in new[] { "_timer", "_updateTimer", "_updatePulse" }) Ui.Get<Timer>(form, timer).Stop();
        // The tray icon is disposed as well, so it does not outlive the window.
        Ui.Get<NotifyIcon>(form, "_tray").Dispose();
        form.Dispose();
    }

    /// <summary>
    /// Balloon windows are recognised by type name, and only visible ones count.
    /// </summary>
    private static List<Form> Balloons() => Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "BalloonWindow" && f.Visible).ToList();
    /// <summary>
    /// Title is read by reflection, whether the property is public or not.
    /// </summary>
    private static string Title(Form balloon) => (string)balloon.GetType().GetProperty("Title", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.GetValue(balloon)!;

    /// <summary>Runs body answering its modal dialogs as a person would: a message box with OK, a file dialog with
    /// the file; returns the messages shown.</summary>
    private static async Task<List<string>> Answering(Func<List<string>, Task> body, string? file = null)
    {
        // The messages shown, in the order their dialogs were answered.
        var said = new List<string>();
        // Add returns false for a dialog seen before, so each dialog is answered only once even if
        // it is still open at the next tick.
        var answered = new HashSet<Form>();
        // A Windows Forms timer ticks on the UI thread, so it can answer dialogs while the body's
        // awaited code waits inside them.
        using var timer = new Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            foreach (var dialog in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible && answered.Add(f)).ToList())
            {
                // A dialog with a msgbox_text field is a message box, and its text is recorded.
                // Any other modal dialog is treated as a file dialog, whose editable combo box
                // gets the file name. Then its AcceptButton is clicked.
                if (dialog.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic) is { } text)
                    said.Add((string)text.GetValue(dialog)!);
                else
                    All(dialog).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = file;
                ((Button)dialog.AcceptButton!).PerformClick();
            }
        };
        timer.Start();
        // The list is passed in so the body can wait until a message has been recorded.
        await body(said);
        return said;
    }

    /// <summary>
    /// Walks the control tree depth first, each parent before its children.
    /// </summary>
    private static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(All).Prepend(c);
}
