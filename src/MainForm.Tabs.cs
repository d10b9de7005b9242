/*
 * Builds the Contacts, Groups, Campaigns and Log tab pages of the main window and wires their
 * controls to reload methods. It also holds the polling step that refreshes the status line and
 * the inbox and outbox. On the Contacts page, filter, sort and paging controls all feed
 * ReloadContacts, directly or after a debounce timer. Poll fetches only messages newer than _ver,
 * appends them to _messages and redraws both lists through FillMessages and Fill. OnTabShown picks
 * a reload by tab index, so the order of pages in _tabs must match its cases and the index checked
 * in Poll. Each Build method attaches handlers with += and adds items to shared combo boxes, so
 * each should run once.
 */
namespace MiteRa.Desktop;

/// <summary>
/// The main window.
/// </summary>
public sealed partial class MainForm : Form
{
    /// <summary>
    /// Lays out an action bar, four wrapping filter rows, the virtual contact list and a pager, and
    /// returns the page; the local helpers below only build controls for those rows.
    /// </summary>
    private TabPage BuildContactsTab()
    {
        // Padding of 6 on the left and top offsets the text from the control before it and lowers
        // it to sit nearer the field's text line.
        Label Lbl(string text) => new()
        {
            Text = L.T(text), AutoSize = true, Padding = new Padding(6, 6, 0, 0)
        };

        // WrapContents with GrowAndShrink lets a row flow onto extra lines when the window is
        // narrow and shrink back when it widens.
        FlowLayoutPanel WrapBar() => new()
        {
            Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = true, BackColor = Theme.Strip, Padding = new Padding(10, 6, 10, 0)
        };

        // ??= keeps an accessible name the field already has; otherwise the label text is used
        // with trailing colons removed, so a label that comes out as "Region:" names the field
        // "Region".
        FlowLayoutPanel Pair(string label, Control field)
        {
            // Accessible name for screen readers.
            field.AccessibleName ??= L.T(label).TrimEnd(':');
            // WrapContents is false so a label and its field stay on one line; the outer row can
            // wrap only between pairs.
            FlowLayoutPanel fl = new() { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
            fl.Controls.Add(Lbl(label));
            fl.Controls.Add(field);
            return fl;
        }

        Label Head(string text) => new()
        {
            Text = L.T(text), AutoSize = true, Font = Theme.Heading, ForeColor = Theme.Text,
            Padding = new Padding(0, 4, 8, 0)
        };

        TabPage page = new(L.T("Contacts"));

        // ---------- action bar: the buttons that act on the visible selection ----------
        FlowLayoutPanel bar = Bar();
        Button sync = new() { Text = L.T("Refresh from ERP"), AutoSize = true };
        sync.Click += async (_, _) => await Run(ImportContacts);

        Button add = new() { Text = L.T("Add…"), AutoSize = true };
        add.Click += async (_, _) => await Run(AddContact);

        Button delete = new() { Text = L.T("Delete"), AutoSize = true, Tag = "danger" };
        delete.Click += OnDeleteContactsClick;

        Button edit = new() { Text = L.T("Edit…"), AutoSize = true };
        edit.Click += OnEditContactClick;

        // Index 0 must stay "All", because the clear button resets these combos to index 0.
        _fSource.Items.AddRange([L.T("All"), L.T("ERP"), L.T("Manual")]);
        _fSource.SelectedIndex = 0;
        // The handler is attached after SelectedIndex is set, so the initial selection does not
        // start a reload.
        _fSource.SelectedIndexChanged += async (_, _) => await ReloadContacts();

        _fReach.Items.AddRange([L.T("All"), L.T("With mobile"), L.T("With email")]);
        _fReach.SelectedIndex = 0;
        _fReach.SelectedIndexChanged += async (_, _) => await ReloadContacts();

        Button toGroup = new() { Text = L.T("Add selected to group ▾"), AutoSize = true };
        toGroup.Click += (_, _) => GroupMenu(toGroup, AddSelectedToGroup);

        Button allToGroup = new() { Text = L.T("Add all matching to group ▾"), AutoSize = true };
        allToGroup.Click += (_, _) => GroupMenu(allToGroup, AddFilteredToGroup);

        Button target = new() { Text = L.T("Send to all matching…"), AutoSize = true, Tag = "primary" };
        target.Click += OnStartFilterCampaignClick;

        Button unsubs = new() { Text = L.T("Email unsubscribes…"), AutoSize = true };
        unsubs.Click += OnShowOptOutsClick;

        Button items = new() { Text = L.T("Purchases…"), AutoSize = true };
        items.Click += OnShowPurchasesClick;

        Button msgs = new() { Text = L.T("Messages…"), AutoSize = true };
        msgs.Click += async (_, _) => await Run(ShowContactMessages);

        Button clear = new() { Text = L.T("Clear filters"), AutoSize = true };
        // Changes made inside this handler raise their own change events (text boxes restart the
        // debounce, unchecked boxes reload), and the final ReloadContacts runs even if nothing
        // changed.
        clear.Click += async (_, _) =>
        {
            foreach (MultiPick box in FilterBoxes)
                box.Clear();
            _cSearch.Clear();
            _minTotal.Clear();
            _minBalance.Clear();
            // Date filters are reset by unchecking the picker, not by changing its Value.
            foreach (DateTimePicker date in DateBoxes)
                date.Checked = false;
            _pFamily.Clear();
            _pSubfamily.Clear();
            _pCategory.Clear();
            _pBrand.Clear();
            _pRange.Clear();
            _pStore.Clear();
            _fErpActive.Checked = false;
            _nFamily.Clear();
            _fRemoved.Checked = false;
            _fGdpr.SelectedIndex = 0;
            _fSource.SelectedIndex = 0;
            _fReach.SelectedIndex = 0;
            await ReloadContacts();
        };

        _fGdpr.Items.AddRange([L.T("All"), L.T("Signed"), L.T("Not signed")]);
        _fGdpr.SelectedIndex = 0;
        _fGdpr.SelectedIndexChanged += async (_, _) => await ReloadContacts();

        // Typing restarts the debounce timer, so the list reloads once the operator pauses.
        _cSearch.TextChanged += (_, _) => { _cDebounce.Stop(); _cDebounce.Start(); };
        // The amount boxes share the search debounce: typing "150" restarts the timer three times
        // and produces one reload after the pause.
        _minTotal.TextChanged += (_, _) => { _cDebounce.Stop(); _cDebounce.Start(); };
        _minBalance.TextChanged += (_, _) => { _cDebounce.Stop(); _cDebounce.Start(); };

        // Stopping the timer on its first tick makes it fire once per pause instead of repeating
        // at its interval.
        _cDebounce.Tick += async (_, _) => { _cDebounce.Stop(); await ReloadContacts(); };

        // Checklists and date pickers reload at once, with no debounce.
        foreach (MultiPick box in FilterBoxes)
            box.Changed += async (_, _) => await ReloadContacts();
        foreach (DateTimePicker dp in DateBoxes)
            dp.ValueChanged += async (_, _) => await ReloadContacts();
        // Besides the contact reload wired through FilterBoxes, these two also call
        // ReloadPurchaseFacets.
        _pFamily.Changed += async (_, _) => await ReloadPurchaseFacets(true);
        // These handlers are attached after the FilterBoxes loop, so on each change the contact
        // reload starts before the facet reload.
        _pSubfamily.Changed += async (_, _) => await ReloadPurchaseFacets(true);

        _fErpActive.CheckedChanged += async (_, _) => await ReloadContacts();
        _fRemoved.CheckedChanged += async (_, _) => await ReloadContacts();

        // Double-click shares the Edit button's handler, so both behave the same on the current
        // selection.
        _contacts.DoubleClick += OnEditContactClick;

        // ---------- the filter rows ----------
        // Row 1 is the person, row 2 is where they are, row 3 is what they bought, row 4 the rest.
        FlowLayoutPanel personRow = WrapBar();
        personRow.Controls.AddRange([Head("Customer"), Pair("Search:", _cSearch), Pair("Type:", _fCustomerType),
            Pair("Group:", _fPersonGroup), Pair("Category:", _fPersonCategory), Pair("Profession:", _fProfession),
            Pair("Sex:", _fSex), Pair("Kind:", _fPersonKind)]);

        FlowLayoutPanel whereRow = WrapBar();
        whereRow.Controls.AddRange([Head("Address"), Pair("Region:", _fRegion), Pair("Prefecture:", _fPrefecture),
            Pair("City:", _fCity), Pair("Area:", _fArea), Pair("Postcode:", _fZip),
            Pair("GDPR:", _fGdpr), Pair("Source:", _fSource), Pair("Reach:", _fReach), _fErpActive, _fRemoved]);

        FlowLayoutPanel boughtRow = WrapBar();
        boughtRow.Controls.AddRange([Head("Bought"), Pair("Family:", _pFamily), Pair("Sub-family:", _pSubfamily),
            Pair("Category:", _pCategory), Pair("Brand:", _pBrand), Pair("Range:", _pRange),
            Pair("Store:", _pStore), Pair("from:", _pFrom), Pair("to:", _pTo)]);

        FlowLayoutPanel followRow = WrapBar();
        followRow.Controls.AddRange([Head("Also"), Pair("Did NOT buy family:", _nFamily),
            Pair("Last purchase from:", _lpFrom), Pair("to:", _lpTo),
            Pair("Spent at least €:", _minTotal), Pair("Balance at least €:", _minBalance), clear]);

        bar.WrapContents = true;
        // _cCount is added last so the count appears after all the buttons.
        bar.Controls.AddRange([sync, add, edit, delete, items, msgs, unsubs, toGroup, allToGroup, target, _cCount]);

        _contacts.MultiSelect = true;

        // Number columns are right-aligned.
        foreach (ColumnHeader col in _contacts.Columns)
            if (col.Text == L.T("Purchases") || col.Text == L.T("Spent €") || col.Text == L.T("Balance"))
                col.TextAlign = HorizontalAlignment.Right;

        // In virtual mode the list stores no items; each visible row is built on demand by
        // ContactItem from its index when the control raises RetrieveVirtualItem.
        _contacts.VirtualMode = true;
        _contacts.RetrieveVirtualItem += (_, e) => e.Item = ContactItem(e.ItemIndex);
        // The footer is updated on every selection change, so it reflects the rows selected at
        // that moment.
        _contacts.SelectedIndexChanged += (_, _) => UpdateContactFooter();

        // Click to sort.
        _contacts.ColumnClick += async (_, e) =>
        {
            // Clicking the sorted column flips the direction. A new column starts descending only
            // if it is in SortDefaults: if the Spent column is listed, the first click puts the
            // largest first and a second click reverses it.
            if (e.Column == _cSortColumn)
                _cSortDesc = !_cSortDesc;
            else
            {
                _cSortColumn = e.Column;
                _cSortDesc = SortDefaults.Contains(e.Column);
            }

            // The arrow is redrawn before the reload, so the header shows the new order while the
            // data is loading.
            ShowSortArrow();
            await ReloadContacts();
        };
        // Draws the arrow for the initial sort before any column has been clicked.
        ShowSortArrow();

        // Repaint the rows whose selection changed as a range.
        _contacts.VirtualItemsSelectionRangeChanged += (_, e) =>
            _contacts.RedrawItems(e.StartIndex, e.EndIndex, false);

        // Paging: one page of contacts is loaded at a time.
        FlowLayoutPanel paging = new()
        {
            Dock = DockStyle.Bottom, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = true, FlowDirection = FlowDirection.LeftToRight, BackColor = Theme.Strip,
            Padding = new Padding(10, 2, 10, 4)
        };

        // A gap between the count and the pager.
        _cFooter.Margin = new Padding(0, 0, 30, 0);

        // The footer text sits left of the pager; the inline label is the caption before the page
        // number box.
        paging.Controls.AddRange([_cFooter, _cFirst, _cPrev, new Label { Text = L.T("Page"), AutoSize = true, Padding = new Padding(6, 7, 0, 0) },
            _cPageBox, _cPageOf, _cNext, _cLast]);

        // _cPageIndex is zero-based, so the last page is PageCount - 1.
        _cFirst.Click += async (_, _) => { _cPageIndex = 0; await ReloadContacts(); };
        _cPrev.Click += async (_, _) => { _cPageIndex--; await ReloadContacts(); };
        _cNext.Click += async (_, _) => { _cPageIndex++; await ReloadContacts(); };
        // With 3 pages, Last sets _cPageIndex to 2.
        _cLast.Click += async (_, _) => { _cPageIndex = PageCount - 1; await ReloadContacts(); };

        _cPageBox.ValueChanged += async (_, _) =>
        {
            // The box shows a one-based page while _cPageIndex is zero-based. When the page changes
            // elsewhere and the box is set to match, the values agree and no second reload starts.
            if ((int)_cPageBox.Value != _cPageIndex + 1)
                await GoToPage((int)_cPageBox.Value - 1);
        };

        // Docked controls are laid out from the last one added to the first: personRow takes the
        // very top, then whereRow, boughtRow, followRow and the action bar below it, and paging
        // takes the bottom. _contacts is added first, so it gets laid out last, in the space left
        // over.
        page.Controls.Add(_contacts);
        page.Controls.Add(paging);
        page.Controls.Add(bar);
        page.Controls.Add(followRow);
        page.Controls.Add(boughtRow);
        page.Controls.Add(whereRow);
        page.Controls.Add(personRow);

        return page;
    }

    /// <summary>
    /// Puts the group list on the left and the selected group's members on the right; changing the
    /// group selection runs OnReloadMembers to refill the member list.
    /// </summary>
    private TabPage BuildGroupsTab()
    {
        TabPage page = new(L.T("Groups"));

        FlowLayoutPanel bar = Bar();
        Button create = new() { Text = L.T("New group…"), AutoSize = true };
        create.Click += OnAddGroup;

        Button rename = new() { Text = L.T("Rename…"), AutoSize = true };
        rename.Click += OnRenameGroup;

        Button delete = new() { Text = L.T("Delete group"), AutoSize = true, Tag = "danger" };
        delete.Click += async (_, _) => await Run(DeleteSelectedGroup);

        Button remove = new() { Text = L.T("Remove selected members"), AutoSize = true };
        remove.Click += OnRemoveSelectedMembers;

        Button send = new() { Text = L.T("Send SMS to this group"), AutoSize = true };
        send.Click += ComposeToSelectedGroup;

        bar.Controls.AddRange([create, rename, delete, remove, send, _gCount]);

        // Each list entry is drawn from two strings: a Group shows its name and member count, and
        // any other object shows its ToString with an empty count.
        Theme.StyleGroupList(_groupList, o => o is Group g
            ? (g.Name, g.Count.ToString())
            : (o.ToString() ?? "", ""));
        _groupList.SelectedIndexChanged += OnReloadMembers;

        // MultiSelect lets "Remove selected members" act on several rows at once.
        _members.MultiSelect = true;

        SplitContainer split = new() { Dock = DockStyle.Fill, SplitterWidth = 6 };
        split.Panel1.Controls.Add(_groupList);
        split.Panel2.Controls.Add(_members);

        // Panel1 is the group column; it is clamped so the member grid keeps its minimum width.
        page.Layout += (_, _) =>
        {
            // The list is never narrower than Round(110).
            int listMin = Round(110);
            // Math.Max keeps the upper bound at least listMin, since Math.Clamp throws when min
            // exceeds max. If Round returns its argument, a split 600 wide with Panel2MinSize 25
            // gets 175, but at 120 wide the upper bound 89 is lifted to 110, so the list gets 110.
            int c = Math.Clamp(Round(175),
                listMin, Math.Max(listMin, split.Width - split.Panel2MinSize - split.SplitterWidth));
            // This runs on every layout of the page, so a width set by dragging the splitter is
            // replaced at the next layout.
            split.SplitterDistance = c;
        };

        page.Controls.Add(split);
        page.Controls.Add(bar);
        return page;
    }

    private TabPage BuildCampaignsTab()
    {
        TabPage page = new(L.T("Campaigns"));

        FlowLayoutPanel bar = Bar();
        Button refresh = new() { Text = L.T("Refresh"), AutoSize = true };
        refresh.Click += async (_, _) => await Run(ReloadCampaigns);

        Button cancel = new() { Text = L.T("Cancel campaign"), AutoSize = true, Tag = "danger" };
        cancel.Click += async (_, _) => await Run(async () =>
        {
            // Nothing happens without a selected Campaign or when its Pending count is 0; no
            // prompt is shown in either case.
            if (Selected<Campaign>(_campaigns) is not { Pending: not 0 } c)
                return;
            if (!Confirm(L.F("Cancel \"{0}\"? {1} unsent message(s) will not be sent.", L.CampaignName(c.Name), c.Pending)))
                return;
            // The list is reloaded after the cancel call so the new pending count is shown.
            await _api.CancelCampaign(c.Id);
            await ReloadCampaigns();
        });

        // Toggling the checkbox reloads the campaign list at once.
        _showSingles.CheckedChanged += async (_, _) => await Run(ReloadCampaigns);

        // Double-click opens the campaign's details.
        _campaigns.DoubleClick += async (_, _) =>
        {
            if (Selected<Campaign>(_campaigns) is not { } c)
                return;
            // The using block disposes the modal form once it closes; the list is then reloaded
            // whatever the dialog did.
            using (CampaignForm form = new(_api, c.Id, AppIcon))
                form.ShowDialog(this);
            await Run(ReloadCampaigns);
        };

        bar.Controls.AddRange([refresh, cancel, _showSingles]);
        page.Controls.Add(_campaigns);
        page.Controls.Add(bar);
        return page;
    }

    private TabPage BuildAuditTab()
    {
        TabPage page = new(L.T("Log"));

        FlowLayoutPanel bar = Bar();
        Button refresh = new() { Text = L.T("Refresh"), AutoSize = true };
        refresh.Click += async (_, _) => await Run(ReloadAudit);

        // Exports everything matching the search box, not just the loaded rows.
        Button exp = new() { Text = L.T("Export to Excel…"), AutoSize = true };
        exp.Click += async (_, _) => await Run(ExportAudit);

        bar.Controls.AddRange([
            new Label { Text = L.T("Search:"), AutoSize = true, Padding = new Padding(0, 6, 0, 0) },
            _aSearch, refresh, exp,
            new Label {
            Text = L.T("IP = the computer's network address as seen by the server. User and computer are reported by the app."),
            AutoSize = true, ForeColor = SystemColors.GrayText, Padding = new Padding(10, 6, 0, 0)
            }
        ]);

        // Same debounce pattern as the contact search: each keystroke restarts the timer.
        _aSearch.TextChanged += (_, _) => { _aDebounce.Stop(); _aDebounce.Start(); };
        // The tick stops the timer first so one pause yields one reload.
        _aDebounce.Tick += async (_, _) => { _aDebounce.Stop(); await Run(ReloadAudit); };

        _audit.SelectedIndexChanged += (_, _) =>
        {
            if (Selected<AuditEntry>(_audit) is not { } a)
                return;
            // The detail shows timestamp and action on the first line, then user, machine, IP and
            // app, a blank line, and the full details. The list column shows the details flattened
            // by OneLine.
            _aDetail.Text = $"{a.Ts}   {L.Action(a.Action)}\r\n"
                          + $"{a.User}  @  {a.Machine}   ·   IP {a.Ip}   ·   {a.App}\r\n\r\n"
                          + L.AuditDetails(a.Details);
        };

        // The log on top, the selected entry's detail below.
        SplitContainer split = new() { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterWidth = 6 };
        split.Panel1.Controls.Add(_audit);
        split.Panel2.Controls.Add(_aDetail);
        split.Panel2.Padding = new Padding(10, 8, 10, 8);
        split.Panel2.BackColor = Theme.Panel;

        page.Layout += (_, _) =>
        {
            // Tag is a once-only flag. The first layout with a height over 200 puts the splitter
            // at three quarters (a height of 400 gives 300) and sets Tag, so later layouts keep
            // the user's position. Heights of 200 or less wait for a later layout.
            if (split.Height > 200 && split.Tag == null) { split.SplitterDistance = (int)(split.Height * 0.75); split.Tag = 1; }
        };

        page.Controls.Add(split);
        page.Controls.Add(bar);
        return page;
    }

    /// <summary>
    /// Exports the log entries matching the search box (up to 10 000) to an XLSX workbook.
    /// </summary>
    private async Task ExportAudit()
    {
        // The search text is read before the dialog opens, so the export uses the text as it was
        // when the button was clicked.
        string search = _aSearch.Text.Trim();
        using SaveFileDialog dlg = new()
        {
            Filter = L.T("Excel workbook") + " (*.xlsx)|*.xlsx",
            FileName = $"MiteRa-{L.T("Log")}-{DateTime.Now:yyyy-MM-dd_HHmm}.xlsx",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };

        // Cancelling the dialog exports nothing and makes no request.
        if (dlg.ShowDialog(this) != DialogResult.OK)
            return;

        // The wait cursor is cleared in finally, including when an exception other than
        // IOException leaves this method uncaught.
        UseWaitCursor = true;
        try
        {
            // The cap is 10 000 rows, against 2 000 for the on-screen list in ReloadAudit.
            List<AuditEntry> all = await _api.Audit(search, 10000);
            // Writing the workbook on the thread pool keeps the window responsive; the await
            // returns to the UI thread before Info is shown.
            await Task.Run(() => AuditExport.Write(dlg.FileName, all, search));
            Info(L.F("Exported {0} log entries to\n{1}", all.Count, dlg.FileName));
        }
        catch (IOException e) { Info(L.F("Could not save the file: {0}", e.Message)); }
        finally { UseWaitCursor = false; }
    }

    /// <summary>
    /// Replaces the whole log list with up to 2 000 entries matching the trimmed search text.
    /// </summary>
    private async Task ReloadAudit()
    {
        List<AuditEntry> rows = await _api.Audit(_aSearch.Text.Trim(), 2000);

        // BeginUpdate and EndUpdate suppress repainting while the list is cleared and refilled.
        _audit.BeginUpdate();
        _audit.Items.Clear();
        _audit.Items.AddRange(rows.Select(a => new ListViewItem(
            [a.Ts, a.User, a.Machine, a.Ip, L.Action(a.Action), OneLine(L.AuditDetails(a.Details))])
        {
            // Only entries whose action is "rejected" are coloured Bad; the rest use the normal
            // window text colour.
            Tag = a, ForeColor = a.Action == "rejected" ? Bad : SystemColors.WindowText
        }).ToArray());

        _audit.EndUpdate();
    }

    /// <summary>
    /// Refreshes the status line and fetches the messages newer than <see cref="_ver"/>.
    /// </summary>
    private async Task Poll()
    {
        // Guards against overlapping polls: a call made while another is still awaiting returns at
        // once. The finally block clears the flag, so a failed poll does not block later ones.
        if (_polling)
            return;
        _polling = true;

        try
        {
            Status s = await _api.Status();
            // Any state other than "ok" or "error" shows the warning colour.
            Color c = s.State switch
            {
                "ok" => Theme.DotOk,
                "error" => Theme.DotBad,
                _ => Theme.DotWarn
            };

            SetStatus(c, $"{L.Server(s.Text)}   ·   {L.F("{0} contacts", s.Contacts)}   ·   {(s.QueuePending > 0 ? L.F("{0} waiting to send", s.QueuePending) : L.T("send queue empty"))}");

            // The server reports the current desktop build; a change prompts an update check.
            string? v = s.DesktopVersion;
            // Only a non-null version that differs from the stored one triggers the check; later
            // polls that report the same value do nothing.
            if (v is not null && v != _serverDesktopVersion)
            {
                _serverDesktopVersion = v;
                CheckForUpdate();
            }

            // _ver is a high-water mark: a batch with Ver 41, 42 and 45 sets it to 45, and the
            // next poll asks only for newer messages.
            List<Message> fresh = await _api.Messages(_ver);

            if (fresh.Count > 0)
            {
                _messages.AddRange(fresh);
                _ver = fresh.Max(m => m.Ver);
                // Both lists are rebuilt from all of _messages, not only from the new batch.
                FillMessages();

                // Incoming messages that arrived while the inbox is not in view. The first poll is
                // skipped, as it returns every message already on the server.
                int posted = fresh.Count(m => m.Direction == "in");

                // If the first poll had posted 3 incoming messages, they would not count. On a
                // later poll, 2 incoming messages arriving while another tab is shown raise
                // _unread from 1 to 3.
                if (!_firstPoll && posted > 0 && !ViewingInbox)
                {
                    _unread += posted;
                    ShowUnread();
                    NewSmsPopup.ShowCount(_unread, OpenInbox);
                }
            }

            // This is reached only when the poll succeeds, so a first poll that throws leaves the
            // flag set for the next one.
            _firstPoll = false;

            // Index 5 is the campaigns tab, the same index OnTabShown reloads campaigns for, so
            // counts there refresh with each poll while it is visible.
            if (_tabs.SelectedIndex == 5)
                await ReloadCampaigns();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or ApiException)
        {
            // Only network, timeout and ApiException errors are shown on the status line; any
            // other exception propagates to the caller.
            SetStatus(Theme.DotBad, L.F("Cannot reach the SMS server at {0}: {1}", _settings.ServerUrl, L.Server(ex.Message)));
        }
        finally
        {
            _polling = false;
        }
    }

    /// <summary>Sets the dot colour and the status text. The dot drawing keys off <see cref="Control.Tag"/>.</summary>
    private void SetStatus(Color c, string text)
    {
        // The colour is stored in Tag and the dot is invalidated, so it is redrawn with the new
        // colour.
        _dot.Tag = c;
        _dot.Invalidate();
        _status.Text = text;
    }

    /// <summary>
    /// Email messages get an envelope prefix. Failed outgoing messages are coloured Bad; all other
    /// rows use the default colour.
    /// </summary>
    private void FillMessages()
    {
        Fill(_inbox, _messages.Where(m => m.Direction == "in"), _inSearch.Text,
            m => [CodeOf(m), m.Ts, m.Number, NameOf(m), (m.Channel == "email" ? "✉ " : "") + OneLine(m.Text)]);

        Fill(_outbox, _messages.Where(m => m.Direction == "out"), _outSearch.Text,
            m => [CodeOf(m), m.Ts, m.Number, m.Name, L.State(m.Status), CampaignName(m), m.By, (m.Channel == "email" ? "✉ " : "") + OneLine(m.Text)],
            m => m.Status == "failed" ? Bad : null);
    }

    /// <summary>
    /// Fills the list with the rows matching the search box, newest first, and reselects the row
    /// that was selected before.
    /// </summary>
    private void Fill(ListView list, IEnumerable<Message> rows, string search,
        Func<Message, string[]> cols, Func<Message, Color?>? color = null)
    {
        // Blank or whitespace-only search text disables filtering. Otherwise each message is
        // matched on its code, number, server name, known name and text joined into one string.
        string q = search.Trim();

        if (q.Length > 0)
            rows = rows.Where(m => Matches($"{CodeOf(m)} {m.Number} {m.Name} {NameOf(m)} {m.Text}", q));

        // The selection is read before the list is cleared, so the same message can be reselected
        // by Id after the refill.
        Message? select = Selected<Message>(list);

        list.BeginUpdate();
        list.Items.Clear();

        // Rows are ordered by Id, highest first.
        foreach (Message m in rows.OrderByDescending(m => m.Id))
        {
            ListViewItem item = new(cols(m)) { Tag = m };
            // A null colour function or a null result leaves the item's default colour.
            if (color?.Invoke(m) is { } co)
                item.ForeColor = co;
            list.Items.Add(item);

            // When nothing was selected, select is null and no row matches, so the refilled list
            // has no selection.
            if (m.Id == select?.Id)
                item.Selected = true;
        }

        list.EndUpdate();
    }

    /// <summary>
    /// The campaign's display name, or empty when the message belongs to no campaign.
    /// </summary>
    private string CampaignName(Message m) =>
        m.CampaignId is { } id ? L.CampaignName(_campaignNames.GetValueOrDefault(id, $"#{id}")) : "";

    /// <summary>
    /// The name the server sent with the message, or else the name known for its number.
    /// </summary>
    private string NameOf(Message m) =>
        m.Name.Length > 0 ? m.Name : _names.GetValueOrDefault(Normalize(m.Number) ?? "", "");

    /// <summary>
    /// Each tab index maps to its reload. Contacts reload only while _contactRows is empty, so
    /// returning to that tab keeps the loaded page and filters. Index 2 reloads groups and, when
    /// _chEmail is checked, also starts _editor.
    /// </summary>
    private async Task OnTabShown()
    {
        switch (_tabs.SelectedIndex)
        {
            case 3 when _contactRows.Count == 0:
                await Run(ReloadContacts);
                break;
            case 4:
                await Run(ReloadGroups);
                break;
            case 5:
                await Run(ReloadCampaigns);
                break;
            case 2:
                await Run(ReloadGroups);
                if (_chEmail.Checked)
                    await Run(() => _editor.StartAsync());
                break;
            case 6:
                await Run(ReloadAudit);
                break;
        }
    }

    // The checklist filters, so they can be wired and cleared in one loop.
    private MultiPick[] FilterBoxes => [
        _fCustomerType, _fPersonGroup, _fPersonCategory, _fProfession, _fSex, _fPersonKind,   // Person
        _fRegion, _fPrefecture, _fCity, _fArea, _fZip,                                        // Where
        _pFamily, _pSubfamily, _pCategory, _pBrand, _pRange, _pStore,                         // Bought
        _nFamily                                                                            // Did NOT buy
    ];

    // The date pickers, likewise.
    private DateTimePicker[] DateBoxes => [_pFrom, _pTo, _lpFrom, _lpTo];
}
