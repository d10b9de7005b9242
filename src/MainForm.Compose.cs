namespace MiteRa.Desktop;

/// <summary>The Send tab: SMS or email to one recipient, groups, a filter or an Excel list; its dialogs.</summary>
public sealed partial class MainForm
{
    /// <summary>
    /// Builds the Send tab. The controls it arranges are fields of the form, so SendNow and the
    /// handlers read them directly.
    /// </summary>
    private TabPage BuildComposeTab()
    {
        var page = new TabPage(L.T("Send SMS / email"));
        // The handlers keep a reference back to this form.
        var handlers = new ComposeHandlers { form = this };

        // The 140-pixel minimum width lines the labels up as one column. The top padding of 6
        // lowers their text to sit level with the boxes beside them.
        Label Lbl(string text) => new() { Text = L.T(text), AutoSize = true, MinimumSize = new Size(140, 0), Padding = new Padding(0, 6, 0, 0) };
        Button Btn(string text, EventHandler click)
        {
            var b = new Button { Text = L.T(text), AutoSize = true };
            b.Click += click;
            return b;
        }
        // No wrapping, so each row's controls stay on one line.
        FlowLayoutPanel Row(params Control[] controls)
        {
            var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 2, 0, 2) };
            row.Controls.AddRange(controls);
            return row;
        }

        // The recipient choices share one parent, so only one of them is checked at a time.
        var recipients = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Margin = new Padding(0, 4, 0, 4) };
        // With two columns the panel fills row by row, so each choice must be followed by its own
        // control. For example, _toOne goes on the left and the number row on its right.
        recipients.Controls.AddRange([
            _toOne, Row(_number, _numberName),
            _toGroups, _groupPick,
            _toFilter, _filterInfo,
            _toFile, Row(Btn("Open Excel…", async (_, _) => await Run(OpenRecipientList)),
                Btn("Download template…", (_, _) => SaveRecipientTemplate()), _fileInfo),
        ]);
        _campaignName.PlaceholderText = L.T("optional, for bulk sends");
        _subject.PlaceholderText = L.T("the subject the recipients see");

        _smsRows.AddRange([
            Row(Lbl("Message:"), FieldMenuButton(f => { _text.SelectedText = f; _text.Focus(); }),
                Btn("Open template…", handlers.OnShowTemplates), Btn("Save as template…", handlers.OnSaveTemplate), _smsTemplateInfo),
            _text,
        ]);
        _emailRows.AddRange([
            Row(Lbl("From:"), _from),
            Row(Lbl("Subject:"), _subject, FieldMenuButton(handlers.InsertPlaceholder)),
            Row(Lbl("Template:"), Btn("Open template…", async (_, _) => await Run(ShowTemplates)),
                Btn("Save as template…", async (_, _) => await Run(SaveTemplate)),
                Btn("Import Word…", async (_, _) => await Run(ImportWord)), _templateInfo),
            _editor,
            Row(Lbl("Attachments:"), _attachList, Btn("Attach files…", (_, _) =>
            {
                using var dlg = new OpenFileDialog { Multiselect = true, Title = L.T("Attach files") };
                if (dlg.ShowDialog(this) == DialogResult.OK) Attach(dlg.FileNames);
            }), Btn("Remove", (_, _) =>
            {
                // Nothing selected gives -1. The list index matches _attachments because
                // ShowAttachments rebuilds the list in the same order.
                if (_attachList.SelectedIndex < 0) return;
                _attachments.RemoveAt(_attachList.SelectedIndex);
                ShowAttachments();
            }), _attachInfo),
        ]);
        void Attach(IEnumerable<string> paths)
        {
            // The size is read once, when the file is attached, so later changes to the file are
            // not reflected. FileInfo.Length throws if the file does not exist.
            foreach (var path in paths) _attachments.Add((path, new FileInfo(path).Length));
            ShowAttachments();
        }
        _attachList.AllowDrop = true;
        // Only dropped files are accepted, and they are shown with the copy cursor.
        _attachList.DragEnter += (_, e) => e.Effect = e.Data!.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        _attachList.DragDrop += (_, e) => Attach((string[])e.Data!.GetData(DataFormats.FileDrop)!);

        var test = Btn("Test…", handlers.OnTestSend);
        _send.Click += handlers.OnSendNow;

        var body = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true,
            Padding = new Padding(14, 10, 14, 10),
        };
        body.Controls.AddRange([Row(Lbl("Send as:"), _chSms, _chEmail), recipients, Row(Lbl("Campaign name:"), _campaignName)]);
        // The rows of both channels are always added. FollowChannel only switches which of them
        // are visible.
        body.Controls.AddRange([.. _smsRows, .. _emailRows]);
        body.Controls.AddRange([_counter, Row(test, _send)]);
        page.Controls.Add(body);

        _chEmail.CheckedChanged += (_, _) => FollowChannel();
        foreach (var r in new[] { _toOne, _toGroups, _toFilter, _toFile }) r.CheckedChanged += (_, _) => UpdateCounter();
        _text.TextChanged += (_, _) => UpdateCounter();
        // ItemCheck comes before the box is ticked, so the count waits until it is.
        _groupPick.ItemCheck += (_, _) => BeginInvoke(new Action(UpdateCounter));
        _groupPick.FormattingEnabled = true;
        _groupPick.Format += GroupFormat;
        // The name shows only when the typed text normalizes to a mobile found in _names. Anything
        // else clears it.
        _number.TextChanged += (_, _) => _numberName.Text = Normalize(_number.Text) is { } n ? _names.GetValueOrDefault(n, "") : "";
        // _subjectLast records whether the subject or the editor had focus last.
        _subject.Enter += (_, _) => _subjectLast = true;
        _editor.Enter += (_, _) => _subjectLast = false;
        // Run once here so the visible rows match the checkboxes before the tab is first shown.
        FollowChannel();
        ShowAttachments();
        return page;
    }

    /// <summary>Shows the rows of the chosen channel, SMS or email.</summary>
    private void FollowChannel()
    {
        foreach (var c in _smsRows) c.Visible = _chSms.Checked;
        foreach (var c in _emailRows) c.Visible = _chEmail.Checked;
        _toOne.Text = L.T(_chEmail.Checked ? "One email:" : "One number:");
        UpdateCounter();
    }

    /// <summary>Reads the server's email status: the sender line, the size limit, and SMS when email is not set up.</summary>
    private async Task ShowChannel()
    {
        _emailStatus = await _api.EmailStatus();
        _from.Text = _emailStatus.Ok
            ? $"{_emailStatus.FromName} <{_emailStatus.From}>"
            : L.T("Email is not set up on the server yet: ") + L.Server(_emailStatus.Problem ?? "");
        // Without a working email setup the channel falls back to SMS.
        if (!_emailStatus.Ok) _chSms.Checked = true;
        FollowChannel();
        ShowAttachments();
        // Not awaited, so the editor starts in the background and this method returns first.
        _ = _editor.StartAsync();
    }

    private void ShowAttachments()
    {
        _attachList.Items.Clear();
        foreach (var a in _attachments) _attachList.Items.Add($"{Path.GetFileName(a.Path)}  ({FileSize(a.Size)})");
        // The limit comes from the server's email status. The total adds up the sizes read when
        // the files were attached.
        _attachInfo.Text = _attachments.Count == 0
            ? L.F("drop files here or use «Attach files…» · up to {0} in all", FileSize(_emailStatus.MaxBytes))
            : L.F("{0} file(s), {1} of {2}", _attachments.Count, FileSize(_attachments.Sum(a => a.Size)), FileSize(_emailStatus.MaxBytes));
    }

    /// <summary>Pick a customer, see the message merged with their fields, and send it to one test address or mobile.</summary>
    private async Task ShowTestSend()
    {
        var email = _chEmail.Checked;
        // The first selected contact, or null when none is selected.
        var start = SelectedContacts().FirstOrDefault();
        // Only the current channel's fields are filled, and the other channel's are empty. The
        // email HTML is read from the editor before the dialog opens.
        var picker = new PreviewPicker
        {
            form = this, email = email, start = start, text = email ? "" : _text.Text,
            subject = email ? _subject.Text : "", html = email ? await _editor.GetHtmlAsync() : "",
            search = new TextBox { Width = 260, PlaceholderText = L.T("name, number, ΑΦΜ, email…") },
            people = MakeList(("Name", 240), ("Mobile", 95), ("Email", 200), ("City", 110), ("Balance", 100)),
            preview = MakeDetail(),
            previewHead = new Label { Dock = DockStyle.Top, AutoSize = false, Height = 30, Padding = new Padding(10, 8, 10, 0), Text = L.T("Preview") },
        };
        var tester = new TestPage
        {
            Owner = this, Email = email, Start = start, Search = picker.search, Load = picker.SearchPeople,
            Target = new TextBox { Width = 240, Text = _testTarget, PlaceholderText = L.T(email ? "your email address" : "your mobile (69…)") },
        };
        picker.target = tester.Target;
        using var dlg = new Form
        {
            Text = L.T("Test the message"), Size = new Size(900, 640), StartPosition = FormStartPosition.CenterParent,
            Font = Font, MinimizeBox = false, ShowInTaskbar = false, Icon = AppIcon,
        };
        var head = new Label
        {
            Dock = DockStyle.Top, AutoSize = false, Height = 52, Padding = new Padding(10, 8, 10, 4),
            Text = L.T("Choose a customer: the message is shown with that customer's fields filled in, and you can send it to your own mobile or email to see it as the customer will."),
        };
        var find = new Button { Text = L.T("Find"), AutoSize = true };
        var bar = Bar();
        bar.Controls.AddRange([new Label { Text = L.T("Customer:"), AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, picker.search, find]);
        picker.people.Dock = DockStyle.Top;
        picker.people.Height = 200;
        var send = new Button { Text = L.T("Send test"), AutoSize = true, Tag = "primary" };
        var browser = new Button { Text = L.T("Show the email in the browser"), AutoSize = true, Visible = email };
        var close = new Button { Text = L.T("Close"), AutoSize = true, DialogResult = DialogResult.Cancel };
        var testBar = Bar();
        testBar.Dock = DockStyle.Bottom;
        testBar.Controls.AddRange([new Label { Text = L.T("Send to:"), AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, tester.Target, send, browser, close]);

        find.Click += picker.OnFind;
        picker.search.KeyDown += picker.OnSearchKeyDown;
        picker.people.SelectedIndexChanged += picker.OnPersonPicked;
        browser.Click += picker.OnOpenInBrowser;
        // The picked customer is copied to the tester on each click, so a send always uses the
        // current pick.
        send.Click += (s, e) => { tester.Current = picker.current; tester.Who = picker.who; tester.SendClick(s, e); };
        dlg.Shown += tester.Opened;
        // The last docked control is laid out first: the bottom bar, then the top rows, then the preview fills.
        dlg.Controls.AddRange([picker.preview, picker.previewHead, picker.people, bar, head, testBar]);
        dlg.CancelButton = close;
        Theme.Apply(dlg, DeviceDpi);
        dlg.ShowDialog(this);
    }

    /// <summary>The SMS modem's address and user; an empty password keeps the saved one.</summary>
    private async Task ShowModemSettings()
    {
        // For the password only PasswordSet comes back, so the field starts empty and its
        // placeholder says whether a password is saved.
        var saved = await _api.GatewaySettings();
        var gateway = new GatewayPage
        {
            Owner = this,
            Host = new TextBox { Width = 300, Text = saved.Host },
            User = new TextBox { Width = 300, Text = saved.Username },
            Password = new TextBox { Width = 300, UseSystemPasswordChar = true, PlaceholderText = saved.PasswordSet ? L.T("saved (leave empty to keep it)") : "" },
        };
        using var form = new Form
        {
            Text = L.T("SMS modem"), Size = new Size(700, 420), StartPosition = FormStartPosition.CenterParent, Font = Font,
            FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, Icon = AppIcon,
        };
        var grid = FormGrid();
        Field(grid, "Modem address (IP):", gateway.Host);
        Field(grid, "User name:", gateway.User);
        Field(grid, "Password:", gateway.Password);
        var needed = Prerequisites(L.T("What is needed:") + "\r\n"
            + L.T("• A Teltonika modem (e.g. TRB140) with a SIM card that has no PIN and an SMS plan.") + "\r\n"
            + L.T("• On the modem (RutOS 7): System → Administration → User settings, a user for the apps whose group may use only the SMS messages (the REST API).") + "\r\n"
            + L.T("• The server must reach the modem's address (same network or VPN).") + "\r\n"
            + L.T("• The same user name and password are entered here. The server keeps them; they are never shown again."));
        var bar = Bar();
        bar.Dock = DockStyle.Bottom;
        var save = new Button { Text = L.T("Save and test"), AutoSize = true, Tag = "primary" };
        var close = new Button { Text = L.T("Close"), AutoSize = true, DialogResult = DialogResult.Cancel };
        bar.Controls.AddRange([save, close]);
        save.Click += gateway.SaveClick;
        // The bar is laid out first at the bottom, then the prerequisites at the top, and the grid
        // goes below them.
        form.Controls.AddRange([grid, needed, bar]);
        form.CancelButton = close;
        Theme.Apply(form, DeviceDpi);
        form.ShowDialog(this);
    }

    /// <summary>A settings dialog's label and field pairs, one pair a row.</summary>
    private static TableLayoutPanel FormGrid() => new()
    {
        Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 2,
        Padding = new Padding(12, 8, 12, 0),
    };

    private static void Field(TableLayoutPanel grid, string label, Control field)
    {
        // Anchored left with neither top nor bottom, the label is centred vertically in its row.
        grid.Controls.Add(new Label { Text = L.T(label), AutoSize = true, Anchor = AnchorStyles.Left });
        grid.Controls.Add(field);
    }

    /// <summary>The "what is needed" text at the top of a settings dialog.</summary>
    private static Label Prerequisites(string text) => new()
    {
        Dock = DockStyle.Top, AutoSize = false, Height = 170, Padding = new Padding(12, 10, 12, 6),
        BackColor = Theme.Strip, Text = text,
    };
}
