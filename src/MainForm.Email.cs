/*
 * The main window's email-side actions: sending an email to one address or as a campaign, loading
 * and saving the shared email and SMS templates, importing a Word document as the message body,
 * and checking for and installing desktop updates. Sending and saving both read the editor's HTML
 * and the _attachments list of (path, size) pairs. They check the total size, then turn each
 * attachment into a base64 EmailFile before calling _api. Loading a template writes its files into
 * a folder under local app data and refills that same _attachments list, so later sends read those
 * copies. CheckForUpdate fills _available, which InstallUpdate reads, so it must run first.
 */
using Mammoth;

namespace MiteRa.Desktop;

/// <summary>The main window: tabs and the system-tray icon.</summary>
public sealed partial class MainForm : Form
{
    // ---- Send an email tab ----

    private async Task SendEmailNow()
    {
        // The server status is fetched again on every send, and the stored _emailStatus also
        // supplies the size limit that ImportWord uses later.
        _emailStatus = await _api.EmailStatus();
        if (!_emailStatus.Ok) { Info(L.T("Email is not set up on the server yet: ") + L.Server(_emailStatus.Problem ?? "")); return; }
        var subject = _subject.Text.Trim();
        if (subject.Length == 0) { Info(L.T("Type a subject first.")); _subject.Focus(); return; }
        if (await _editor.IsEmptyAsync()) { Info(L.T("Write the message first.")); return; }
        var html = await _editor.GetHtmlAsync();
        // The size estimate adds raw attachment bytes to the UTF-8 length of the HTML, so pictures
        // embedded in the message count too. For example, two 1,000,000-byte files and 300,000
        // bytes of HTML give 2,300,000, which is compared with MaxBytes.
        var bytes = _attachments.Sum(a => a.Size) + System.Text.Encoding.UTF8.GetByteCount(html);
        if (bytes > _emailStatus.MaxBytes)
        { Info(L.F("The attachments and pictures come to {0}; an email can carry up to {1}. Remove some, or share large files as a OneDrive/SharePoint link.", FileSize(bytes), FileSize(_emailStatus.MaxBytes))); return; }
        // Each attachment is read whole into memory here, so a file deleted or locked after it was
        // attached throws out of this method.
        var files = _attachments.Select(a => new EmailFile(Path.GetFileName(a.Path), MimeType(a.Path),
            Convert.ToBase64String(File.ReadAllBytes(a.Path)))).ToList();
        // This note is built once so that either confirmation can list the attachment names. It is
        // empty when nothing is attached.
        var attachedNote = files.Count > 0
            ? "\n" + L.F("Attachments: {0}", string.Join(", ", files.Select(f => f.FileName))) : "";

        var name = _campaignName.Text.Trim();
        int count;
        // For a single recipient the campaign name is optional and is passed as null when left
        // blank.
        if (_toOne.Checked)
        {
            var to = _number.Text.Trim();
            if (!LooksLikeEmail(to)) { Info(L.T("Enter an email address.")); return; }
            if (!Confirm(L.F("Send this email to {0}?\n\nSubject: {1}", to, subject) + attachedNote)) return;
            count = await _api.SendEmail(name.Length > 0 ? name : null, subject, html, to, _numberName.Text, null, null, files);
            Info(L.T("Queued. It appears in the Outbox once Microsoft 365 accepts it."));
        }
        else
        {
            // Exactly one of groupIds, filter and list is filled below, depending on the checked
            // option. The other two stay null in the SendEmail call.
            long[]? groupIds = null; ContactFilter? filter = null; ListRecipient[]? list = null;
            int rows;
            string describe;
            if (_toFile.Checked)
            {
                if (_fileList is null) { Info(L.T("Open the Excel file with the recipients first.")); return; }
                // File rows without an email are dropped, so rows counts only addresses that can
                // be sent to.
                list = _fileList.Rows.Where(r => r.Email is not null).ToArray();
                rows = list.Length;
                describe = L.F("{0} email address(es) from the file «{1}»", rows, _fileName!);
                // A blank campaign name defaults to the file name plus day/month and time, for
                // example "members 05/03 14:20".
                if (name.Length == 0) name = Path.GetFileNameWithoutExtension(_fileName!) + " " + DateTime.Now.ToString("dd/MM HH:mm");
            }
            else if (_toFilter.Checked)
            {
                if (_campaignFilter is null) { Info(L.T("Choose the recipients in Contacts, then «Send to all matching…».")); return; }
                filter = _campaignFilter;
                // The server counts the matching contacts that have an email, so the confirmation
                // can show a real number.
                rows = await _api.CountContacts(filter, "email");
                describe = L.F("{0} email address(es) of the contacts matching: {1}", rows, _filterInfo.Text);
                if (name.Length == 0) name = L.T("Filter") + " " + DateTime.Now.ToString("dd/MM HH:mm");
            }
            else
            {
                var groups = _groupPick.CheckedItems.Cast<Group>().ToList();
                if (groups.Count == 0) { Info(L.T("Tick one or more groups.")); return; }
                groupIds = groups.Select(g => g.Id).ToArray();
                // For groups, rows is the sum of member counts, which is an upper bound: members
                // without an email are still counted, and the text says "up to". The count
                // returned by SendEmail is shown afterwards.
                rows = groups.Sum(g => g.Count);
                describe = L.F("{0}: up to {1} recipients (members without an email are skipped)",
                    string.Join(", ", groups.Select(g => g.Name)), rows);
                if (name.Length == 0) name = string.Join(" + ", groups.Select(g => g.Name)) + " " + DateTime.Now.ToString("dd/MM HH:mm");
            }
            // A zero count stops here, before any confirmation.
            if (rows == 0) { Info(L.T("None of these recipients has an email address.")); return; }
            // The estimate allows 2.5 seconds per email, which is 24 a minute. For example, 100
            // recipients give 250 / 60 = 4.17, rounded up to 5 minutes.
            var minutes = Math.Ceiling(rows * 2.5 / 60);
            if (!Confirm(L.F("Send the email «{0}» to {1}\n(about {2} min: Microsoft 365 takes about 24 emails a minute).",
                    subject, describe, minutes)
                + attachedNote + "\n\n" + L.T("This cannot be undone once sent. Continue?")))
                return;
            // The file name goes to the server only together with a recipient list from that file.
            count = await _api.SendEmail(name, subject, html, null, null, groupIds, filter, files, list, list is null ? null : _fileName);
            Info(L.F("Campaign \"{0}\" queued for {1} email address(es). Follow it in the Campaigns tab.", name, count));
            // Index 5 is the tab the message above calls Campaigns.
            _tabs.SelectedIndex = 5;
        }
        // The draft is cleared only after a successful send, so every early return above keeps it.
        _subject.Clear(); _campaignName.Clear();
        _attachments.Clear(); ShowAttachments();
        _templateInfo.Text = "";
        await _editor.SetHtmlAsync("");
    }

    // ---- Email templates ----

    private async Task ShowTemplates()
    {
        using var dlg = new Form { Text = L.T("Email templates"), Size = new Size(1000, 520),
            StartPosition = FormStartPosition.CenterParent, Font = Font, MinimizeBox = false,
            ShowInTaskbar = false, Icon = AppIcon };
        // The column order must match the sub-items that Reload adds for each template.
        var list = MakeList(("Name", 260), ("Subject", 300), ("Attachments", 90), ("Size", 80), ("Saved", 135), ("By", 170));
        EmailTemplateInfo? chosen = null;
        var head = new Label { Dock = DockStyle.Top, AutoSize = false, Height = 40, Padding = new Padding(10, 8, 10, 4),
            Text = L.T("Saved emails, shared by all users. Double-click one (or «Use template») to fill in the subject, the message and the attachments.") };
        var bar = Bar();
        var use = new Button { Text = L.T("Use template"), AutoSize = true, Tag = "primary" };
        var delete = new Button { Text = L.T("Delete template"), AutoSize = true };
        bar.Controls.AddRange(new Control[] { use, delete });
        // If nothing is selected, chosen stays null while the dialog still closes with OK. The
        // check after ShowDialog treats that as a cancel.
        use.Click += (_, _) => { chosen = list.SelectedItems.Count > 0 ? (EmailTemplateInfo)list.SelectedItems[0].Tag! : null; dlg.DialogResult = DialogResult.OK; dlg.Close(); };
        list.DoubleClick += (_, _) => use.PerformClick();
        // Deleting keeps the dialog open and refills the list in place.
        delete.Click += async (_, _) =>
        {
            if (list.SelectedItems.Count == 0) return;
            var t = (EmailTemplateInfo)list.SelectedItems[0].Tag!;
            if (!Confirm(L.F("Delete the template «{0}»?", t.Name))) return;
            await _api.DeleteTemplate(t.Id); await Reload();
        };
        dlg.Controls.AddRange(new Control[] { list, bar, head });
        Theme.Apply(dlg, DeviceDpi);

        // This local function is shared by the first fill and the delete handler. BeginUpdate and
        // EndUpdate wrap the server call, so the list does not repaint while it waits.
        async Task Reload()
        {
            list.BeginUpdate();
            var templates = await _api.Templates();
            list.Items.Clear();
            foreach (var t in templates)
                list.Items.Add(new ListViewItem(new[] { t.Name, t.Subject,
                    t.Files == 0 ? "" : t.Files.ToString(), FileSize(t.Bytes),
                    DateOf(t.Updated), t.UpdatedBy ?? "" }) { Tag = t });
            list.EndUpdate();
        }
        // The list is loaded before the dialog opens, so an empty list can be reported without
        // showing an empty window.
        await Reload();
        if (list.Items.Count == 0) { Info(L.T("No templates yet. Write an email and press «Save as template…».")); return; }
        if (dlg.ShowDialog(this) != DialogResult.OK || chosen is null) return;

        // The user is asked only when the subject, the attachments or the editor already hold
        // something that would be overwritten.
        var dirty = _subject.Text.Trim().Length > 0 || _attachments.Count > 0 || !await _editor.IsEmptyAsync();
        if (dirty && !Confirm(L.F("Replace the subject, the message and the attachments with the template «{0}»?", chosen.Name))) return;
        // The listing carries only summary columns, so the full template, with its HTML and file
        // data, is fetched by id.
        var tpl = await _api.Template(chosen.Id);
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MiteRa", "templates", tpl.Id.ToString());
        // The template's folder is recreated each time so files from an earlier load of the same
        // template do not linger.
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        Directory.CreateDirectory(dir);
        // The template's files replace the current attachments rather than being added to them.
        _attachments.Clear();
        foreach (var f in tpl.Files)
        {
            // GetFileName strips any directory part from the stored name, so each file is written
            // directly inside dir.
            var path = Path.Combine(dir, Path.GetFileName(f.FileName));
            var bytes = Convert.FromBase64String(f.Data);
            await File.WriteAllBytesAsync(path, bytes);
            // The size comes from the decoded bytes, which is what the size checks add up.
            _attachments.Add((path, bytes.LongLength));
        }
        ShowAttachments();
        _subject.Text = tpl.Subject;
        await _editor.SetHtmlAsync(tpl.Html);
        // Remembering the name makes SaveTemplate suggest it, so a later save goes back to the
        // same template once the user confirms.
        _templateName = tpl.Name;
        _templateInfo.Text = L.F("from the template «{0}»", tpl.Name);
    }

    private async Task SaveTemplate()
    {
        if (await _editor.IsEmptyAsync()) { Info(L.T("Write the message first.")); return; }
        // The suggested name is the last loaded template's name, otherwise the subject.
        var suggested = _templateName.Length > 0 ? _templateName : _subject.Text.Trim();
        var name = Prompt(L.T("Save as template"), L.T("Template name:"), suggested);
        // Prompt returns null on cancel, and an empty name also cancels.
        if (name is null || name.Length == 0) return;
        var templates = await _api.Templates();
        // Names match ignoring case in the current culture. On a match, the existing spelling is
        // kept, so the save replaces that template instead of creating a near-duplicate.
        var existing = templates.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.CurrentCultureIgnoreCase));
        if (existing is not null && !Confirm(L.F("A template named «{0}» already exists. Replace it with this email?", existing.Name))) return;
        var html = await _editor.GetHtmlAsync();
        var bytes = _attachments.Sum(a => a.Size) + System.Text.Encoding.UTF8.GetByteCount(html);
        // This fixed 14,000,000-byte cap applies to templates and does not depend on the server's
        // email MaxBytes.
        if (bytes > 14_000_000)
        { Info(L.F("The template is too large ({0}). Remove some attachments or images.", FileSize(bytes))); return; }
        var files = _attachments.Select(a => new EmailFile(Path.GetFileName(a.Path), MimeType(a.Path),
            Convert.ToBase64String(File.ReadAllBytes(a.Path)))).ToList();
        // With no attachments, an empty file list is saved.
        await _api.SaveTemplate(existing?.Name ?? name, _subject.Text.Trim(), html, files);
        _templateName = existing?.Name ?? name;
        _templateInfo.Text = L.F("saved as the template «{0}»", _templateName);
    }

    // ---- SMS templates ----

    private async Task ShowSmsTemplates()
    {
        using var dlg = new Form { Text = L.T("SMS templates"), Size = new Size(1000, 520),
            StartPosition = FormStartPosition.CenterParent, Font = Font, MinimizeBox = false,
            ShowInTaskbar = false, Icon = AppIcon };
        // The columns match the four values Reload adds for each SMS template.
        var list = MakeList(("Name", 240), ("Message", 480), ("Saved", 135), ("By", 140));
        SmsTemplate? chosen = null;
        var head = new Label { Dock = DockStyle.Top, AutoSize = false, Height = 40, Padding = new Padding(10, 8, 10, 4),
            Text = L.T("Saved SMS texts, shared by all users. Double-click one (or «Use template») to put it in the message.") };
        var bar = Bar();
        var use = new Button { Text = L.T("Use template"), AutoSize = true, Tag = "primary" };
        var delete = new Button { Text = L.T("Delete template"), AutoSize = true };
        bar.Controls.AddRange(new Control[] { use, delete });
        // As in the email dialog, OK with no selection leaves chosen null and is treated as a
        // cancel.
        use.Click += (_, _) => { chosen = list.SelectedItems.Count > 0 ? (SmsTemplate)list.SelectedItems[0].Tag! : null; dlg.DialogResult = DialogResult.OK; dlg.Close(); };
        list.DoubleClick += (_, _) => use.PerformClick();
        delete.Click += async (_, _) =>
        {
            if (list.SelectedItems.Count == 0) return;
            var t = (SmsTemplate)list.SelectedItems[0].Tag!;
            if (!Confirm(L.F("Delete the template «{0}»?", t.Name))) return;
            await _api.DeleteSmsTemplate(t.Id); await Reload();
        };
        dlg.Controls.AddRange(new Control[] { list, bar, head });
        Theme.Apply(dlg, DeviceDpi);

        async Task Reload()
        {
            list.BeginUpdate();
            var templates = await _api.SmsTemplates();
            list.Items.Clear();
            foreach (var t in templates)
                list.Items.Add(new ListViewItem(new[] { t.Name, t.Text, DateOf(t.Updated), t.UpdatedBy ?? "" }) { Tag = t });
            list.EndUpdate();
        }
        await Reload();
        if (list.Items.Count == 0) { Info(L.T("No templates yet. Write a message and press «Save as template…».")); return; }
        if (dlg.ShowDialog(this) != DialogResult.OK || chosen is null) return;

        // The user is asked only when the box holds text that differs from the template's text.
        var current = _text.Text.Trim();
        if (current.Length > 0 && _text.Text != chosen.Text
            && !Confirm(L.F("Replace the message with the template «{0}»?", chosen.Name))) return;
        _text.Text = chosen.Text;
        // Remembering the name makes SaveSmsTemplate suggest it on the next save.
        _smsTemplateName = chosen.Name;
        _smsTemplateInfo.Text = L.F("from the template «{0}»", chosen.Name);
        _text.Focus();
    }

    private async Task SaveSmsTemplate()
    {
        var text = _text.Text.Trim();
        if (text.Length == 0) { Info(L.T("Write the message first.")); _text.Focus(); return; }
        // The suggestion order is the last SMS template name, then the campaign name, then the
        // message collapsed by OneLine.
        var suggested = _smsTemplateName.Length > 0 ? _smsTemplateName
            : _campaignName.Text.Trim() is { Length: > 0 } n ? n : OneLine(text);
        // Long suggestions are cut to their first 60 characters.
        if (suggested.Length > 60) suggested = suggested[..60];
        var name = Prompt(L.T("Save as template"), L.T("Template name:"), suggested);
        if (name is null || name.Length == 0) return;
        var templates = await _api.SmsTemplates();
        var existing = templates.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.CurrentCultureIgnoreCase));
        if (existing is not null && !Confirm(L.F("A template named «{0}» already exists. Replace it with this message?", existing.Name))) return;
        // On a case-insensitive match the existing template's name is reused, so it is
        // overwritten.
        await _api.SaveSmsTemplate(existing?.Name ?? name, text);
        _smsTemplateName = existing?.Name ?? name;
        _smsTemplateInfo.Text = L.F("saved as the template «{0}»", _smsTemplateName);
    }

    // ---- The Word document as the email body ----

    private async Task ImportWord()
    {
        using var dlg = new OpenFileDialog { Filter = L.T("Word document") + " (*.docx)|*.docx",
            Title = L.T("Import Word document") };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // Confirmation is skipped when the editor is empty.
        if (!await _editor.IsEmptyAsync() && !Confirm(L.T("Replace the message in the editor with the Word document?"))) return;
        UseWaitCursor = true;
        string html;
        ISet<string> warnings;
        try
        {
            (html, warnings) = await Task.Run(() =>
            {
                // FileShare.ReadWrite allows reading a document that Word still has open.
                using var stream = new FileStream(dlg.FileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                // The file is copied into memory, and Position is reset to 0 so the converter
                // reads from the start rather than from the end of the copy.
                var copy = new MemoryStream();
                stream.CopyTo(copy);
                copy.Position = 0;
                // The Mammoth style map turns Word underline into u tags and strikethrough into s
                // tags.
                var result = new DocumentConverter()
                    .AddStyleMap("u => u\nstrike => s")
                    .ConvertToHtml(copy);
                return (result.Value, result.Warnings);
            });
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException
                                   or InvalidOperationException or ArgumentException or System.Xml.XmlException)
        {
            Info(L.F("Could not read the file: {0}", ex.Message));
            return;
        }
        finally { UseWaitCursor = false; }
        if (html.Trim().Length == 0) { Info(L.T("The document is empty.")); return; }
        // Plain table tags get a border, padding and collapsed borders so tables keep visible grid
        // lines in the message.
        html = html.Replace("<table>", "<table border=\"1\" cellpadding=\"6\" style=\"border-collapse:collapse\">");
        await _editor.SetHtmlAsync(html);
        // An existing subject is kept; an empty one takes the document's file name.
        if (_subject.Text.Trim().Length == 0)
            _subject.Text = Path.GetFileNameWithoutExtension(dlg.FileName);
        // Clearing _templateName stops a later save from suggesting the template that was loaded
        // before.
        _templateName = "";
        _templateInfo.Text = L.F("from the Word file «{0}»", Path.GetFileName(dlg.FileName));
        var bytes = System.Text.Encoding.UTF8.GetByteCount(html);
        // Before any send has fetched the server status, a 2,800,000-byte limit is assumed. Going
        // over it only warns; the HTML stays in the editor.
        var limit = _emailStatus?.MaxBytes ?? 2_800_000;
        if (bytes > limit)
            Info(L.F("The document's pictures make the message {0}; an email can carry up to {1}. Use smaller pictures (in Word: Compress Pictures) and import it again.", FileSize(bytes), FileSize(limit)));
    }

    // ---- Updates over the air ----

    private static System.Version CurrentVersion =>
        System.Version.TryParse(Application.ProductVersion.Split('+')[0], out var v) ? v : new System.Version(0, 0);

    /// <summary>
    /// If fetching the update info fails, the method returns without touching _available or the
    /// button, so the previous state stays.
    /// </summary>
    private async Task CheckForUpdate()
    {
        DesktopUpdate update;
        try { update = await _api.DesktopUpdate(); }
        catch (Exception) { return; }
        // An update counts as newer only if the server version parses and is strictly greater.
        // CurrentVersion drops any "+" suffix from ProductVersion, so "1.4.0" against 1.3.2 is
        // newer.
        var newer = update.Available && System.Version.TryParse(update.Version, out var v) && v > CurrentVersion;
        _available = newer ? update : null;
        _update.Visible = newer;
        if (!newer) return;
        _update.Text = "⬇  " + L.F("New version {0} – install…", update.Version);
        // The button text refreshes on every check, but _updateNotified limits the balloon to once
        // per version.
        if (_updateNotified == update.Version) return;
        _updateNotified = update.Version;
        _tray.ShowBalloonTip(8000, L.F("MiteRa {0} is available", update.Version),
            L.T("Click «New version» at the top of the window to download and install it."), ToolTipIcon.Info);
    }

    private async Task InstallUpdate()
    {
        var update = _available;
        // _available is null until CheckForUpdate finds a newer version.
        if (update is null) return;
        if (!Confirm(L.F("Install MiteRa {0}? (this PC has {1})\n\nThe installer ({2}) is downloaded from the server, then the app closes and the setup starts. Your settings are kept.",
                update.Version, CurrentVersion.ToString(3), FileSize(update.Size)))) return;
        // GetFileName keeps the download inside the temp folder, whatever path the server's file
        // name contains.
        var path = Path.Combine(Path.GetTempPath(), Path.GetFileName(update.FileName));
        _update.Enabled = false;
        try
        {
            // Progress reports a fraction from 0 to 1, so 0.42 shows "42%".
            await _api.DownloadDesktopInstaller(path, new Progress<double>(p =>
                _update.Text = L.F("Downloading… {0}%", (int)(p * 100))));
        }
        finally { _update.Enabled = true; _update.Text = "⬇  " + L.F("New version {0} – install…", update.Version); }
        // This line is reached only if the download succeeded; a failure propagates from the try
        // after the finally restores the button. The installer is started with msiexec /i and a
        // quoted path, and the app then quits so the setup can replace it.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("msiexec.exe", $"/i \"{path}\"") { UseShellExecute = true });
        Quit("closed to install version " + update.Version);
    }

    /// <summary>
    /// Matching is case-insensitive through ToLowerInvariant, and unknown extensions fall back to
    /// application/octet-stream.
    /// </summary>
    private static string MimeType(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".pdf" => "application/pdf", ".jpg" or ".jpeg" => "image/jpeg", ".png" => "image/png",
        ".gif" => "image/gif", ".doc" => "application/msword",
        ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        ".xls" => "application/vnd.ms-excel",
        ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        ".ppt" => "application/vnd.ms-powerpoint",
        ".pptx" => "application/vnd.openxmlformats-officedocument.presentationml.presentation",
        ".txt" => "text/plain", ".csv" => "text/csv", ".zip" => "application/zip",
        ".htm" or ".html" => "text/html", _ => "application/octet-stream",
    };
}
