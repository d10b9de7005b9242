/*
 * Turns the compose, contact, opt-out and settings controls into calls on the `_api` object and
 * reports each outcome with message boxes. `SendNow` reads the compose fields and picks one of
 * several paths: email, one number, the Excel rows, the saved contact filter, or the checked
 * groups. `StartFilterCampaign` sets `_campaignFilter`, and `SendNow` later reads it, so a filter
 * must be staged from the Contacts tab before a filter campaign can go. The contact add, edit and
 * delete actions only change manual contacts, and they end by reloading or re-searching the list
 * so the change shows. `ShowSettings` either restarts the process or builds a new `Api` and polls
 * again from a reset state. The small helpers at the end build lists, bars and boxes and normalise
 * Greek mobile numbers.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;

namespace MiteRa.Desktop;

/// <summary>The program's window, styled by <see cref="Theme" />.</summary>
public sealed partial class MainForm : Form
{
    /// <summary>Sends what the current compose fields describe: one number, the rows of an Excel file,
    /// every matching contact, or the checked groups. Email goes its own way.</summary>
    private async Task SendNow()
    {
        // The email checkbox overrides every SMS recipient choice, so none of the SMS checks below
        // apply when it is ticked.
        if (_chEmail.Checked)
        {
            await SendEmailNow();
            return;
        }
        // Trimming first means a message of only spaces or newlines counts as empty and is
        // refused.
        var text = _text.Text.Trim();
        if (text.Length == 0)
        {
            Info(L.T("Type a message first."));
            return;
        }
        // The parts this message takes.
        var parts = SmsText.Measure(text).Segments;
        if (_toOne.Checked)
        {
            // `Normalize` returns null for anything that is not a ten-digit 69… number, so the
            // null check also covers an empty box.
            var number = Normalize(_number.Text);
            if (number is null)
            {
                Info(L.T("Enter a Greek mobile number (69…)."));
                return;
            }
            // The typed display name from `_numberName` is only shown in the prompt; the name sent
            // comes from `_names`, looked up by the normalised number, with an empty string when
            // it is unknown.
            if (!Confirm(L.F("Send this SMS to {0}?\n\n{1}",
                number + (_numberName.Text.Length > 0 ? " (" + _numberName.Text + ")" : ""), text)))
                return;
            await _api.SendSingle(number, _names.GetValueOrDefault(number, ""), text);
            Info(L.T("Queued. It appears in the Outbox once the gateway confirms it."));
        }
        else
        {
            // A campaign. The name is optional; a dated default identifies it in the campaigns list.
            string defaultName;
            if (_toFile.Checked)
            {
                if (_fileList is null)
                {
                    Info(L.T("Open the Excel file with the recipients first."));
                    return;
                }
                // Rows whose number could not be read are dropped here, so the count in the prompt
                // is the number of mobiles actually sent to, not the file's row count.
                var numbered = _fileList.Rows.Where(r => r.Number is not null).ToArray();
                if (numbered.Length == 0)
                {
                    Info(L.T("None of the rows in the file has a mobile."));
                    return;
                }
                // The minutes estimate assumes five seconds per recipient, rounded up: 130 mobiles
                // give 650 seconds, and 650/60 ≈ 10.8 becomes 11 min.
                if (!Confirm(L.F("Send to {0} mobiles from the file «{1}»\n"
                    + "({2} SMS each, about {3} min at the modem's rate).\n\n{4}\n\n"
                    + "This cannot be undone once sent. Continue?",
                    numbered.Length, _fileName, parts,
                    Math.Ceiling(numbered.Length * 5.0 / 60), text)))
                    return;
                // The default name is the file name without its extension, followed by day/month
                // and hour:minute, and it is used only when the name box is left blank.
                defaultName = $"{Path.GetFileNameWithoutExtension(_fileName)} {DateTime.Now:dd/MM HH:mm}";
                var name = _campaignName.Text.Trim();
                if (name.Length == 0) name = defaultName;
                // Both null arguments mean no groups and no filter; the numbered rows and the file
                // name carry the recipients. The returned count is what the gateway queued, which
                // may differ from the count shown in the prompt.
                var queued = await _api.SendCampaign(name, text, null, null, numbered, _fileName);
                Info(L.F("Campaign \"{0}\" queued for {1} recipient(s). Follow it in the Campaigns tab.", name, queued));
            }
            else if (_toFilter.Checked)
            {
                if (_campaignFilter is null)
                {
                    Info(L.T("Choose the recipients in Contacts, then «Send to all matching…»."));
                    return;
                }
                // The count is fetched again at send time rather than taken from
                // `_campaignFilterCount`, so the prompt reflects contacts that changed since the
                // filter was staged.
                var count = await _api.CountContacts(_campaignFilter);
                if (!Confirm(L.F("Send to {0} contacts matching: {1}\n"
                    + "({2} SMS each, about {3} min at the modem's rate).\n\n{4}\n\n"
                    + "This cannot be undone once sent. Continue?",
                    count, _filterInfo.Text, parts, Math.Ceiling(count * 5.0 / 60), text)))
                    return;
                defaultName = $"{L.T("Filter")} {DateTime.Now:dd/MM HH:mm}";
                var name = _campaignName.Text.Trim();
                if (name.Length == 0) name = defaultName;
                var queued = await _api.SendCampaign(name, text, null, _campaignFilter);
                Info(L.F("Campaign \"{0}\" queued for {1} recipient(s). Follow it in the Campaigns tab.", name, queued));
            }
            else
            {
                var picked = _groupPick.CheckedItems.Cast<Group>().ToList();
                if (picked.Count == 0)
                {
                    Info(L.T("Tick one or more groups."));
                    return;
                }
                // The number shown is the sum of the group sizes, hence "up to" in the prompt; the
                // queued count reported afterwards comes from the gateway.
                var recipients = picked.Sum(g => g.Count);
                var minutes = Math.Ceiling(recipients * 5.0 / 60);
                if (!Confirm(L.F("Send to {0}: up to {1} recipients ({2} SMS each, about {3} min at the gateway's rate).\n\n{4}\n\nThis cannot be undone once sent. Continue?",
                    string.Join(", ", picked.Select(g => g.Name)), recipients, parts, minutes, text)))
                    return;
                defaultName = $"{string.Join(" + ", picked.Select(g => g.Name))} {DateTime.Now:dd/MM HH:mm}";
                var name = _campaignName.Text.Trim();
                if (name.Length == 0) name = defaultName;
                // Only the group ids are sent; the gateway resolves them to recipients.
                var queued = await _api.SendCampaign(name, text, picked.Select(g => g.Id).ToArray());
                Info(L.F("Campaign \"{0}\" queued for {1} recipient(s). Follow it in the Campaigns tab.", name, queued));
            }
            // Runs after whichever of the three campaign branches queued, and moves to the tab at
            // index 5; the single-SMS path leaves the tab alone.
            _tabs.SelectedIndex = 5;
        }
        // Reached only after a send went through, since every refusal or cancel above returns
        // early; the typed text and campaign name survive a cancelled prompt.
        _text.Clear();
        _campaignName.Clear();
        _smsTemplateInfo.Text = "";
    }

    // --- Import from the ERP ---
    /// <summary>Reads every customer and purchase from the ERP and merges them in.</summary>
    private async Task ImportContacts()
    {
        if (!Confirm(L.T("Read all customers and their purchases from the ERP now (takes a few minutes)? "
            + "New mobiles are added and details are updated.")))
            return;
        // The wait cursor is reset in the finally block, so an exception from `Import` or an early
        // return does not leave it on.
        UseWaitCursor = true;
        try
        {
            var result = await _api.Import();
            // An error reported by the server returns from inside the try, which also skips the
            // reloads below, because nothing new was read.
            if (result.Error is not null)
            {
                Info(L.F("Import failed: {0}", L.Server(result.Error)));
                return;
            }
            // The email-only and no-longer-in-ERP clauses are appended only when their counts are
            // above zero; with no deactivations the sentence ends with a plain period.
            Info(L.F("Read {0} customers and found {1} distinct mobiles (69…).\n"
                + "{2} new, {3} updated", result.Rows, result.MobilesFound, result.Inserted, result.Updated)
                + (result.EmailOnly > 0 ? " · " + L.F("{0} customers without a mobile were added with their email", result.EmailOnly) : "")
                + (result.Deactivated > 0 ? L.F(", {0} no longer in the ERP (kept, but not messaged).", result.Deactivated) : ".")
                + "\n"
                + L.F("{0} purchase-history rows.", result.PurchaseRows));
        }
        finally { UseWaitCursor = false; }
        // Facets are reloaded before contacts so the filter boxes offer the values the import just
        // brought in.
        await ReloadFacets();       // new filter values from the just-read ERP
        await ReloadContacts();
    }

    // --- Manual contacts ---
    /// <summary>Adds a contact by hand.</summary>
    private async Task AddContact()
    {
        var rawNumber = Prompt(L.T("Add contact"),
            L.T("Mobile number (69…), empty for an email-only contact:"), "");
        // A null from `Prompt` means the dialog was cancelled, while an empty string means "no
        // mobile", so the two cases are handled differently.
        if (rawNumber is null) return;
        string? number = null;
        if (rawNumber.Trim().Length > 0)
        {
            number = Normalize(rawNumber);
            if (number is null)
            {
                Info(L.T("Enter a Greek mobile number (69…)."));
                return;
            }
        }
        if (number is not null)
        {
            // Looks for an exact number match among the returned items, so a looser match from the
            // filter is not mistaken for a duplicate.
            var existing = (await _api.Contacts(new ContactFilter(Number: number), 5, 0)).Items
                .FirstOrDefault(c => c.Number == number);
            if (existing is not null)
            {
                Info(L.F(existing.Source == "manual"
                    ? "This number is already in the contacts as «{0}». To change it, use Edit on that contact."
                    : "This number is already in the contacts as «{0}» (from the ERP). Changes to ERP contacts are made in the ERP.",
                    existing.Name));
                // A duplicate is not added; instead the list is re-searched to show the existing
                // contact, whichever source it came from.
                ShowContact(number);        // shows it, via its mobile
                return;
            }
        }
        var rawEmail = Prompt(L.T("Add contact"), L.T("Email (optional):"), "");
        if (rawEmail is null) return;
        rawEmail = rawEmail.Trim();
        // A contact needs at least one way to reach it: if both the mobile and the email are
        // empty, nothing is saved.
        if (number is null && rawEmail.Length == 0)
        {
            Info(L.T("Enter a mobile (69…) or an email address."));
            return;
        }
        if (rawEmail.Length > 0 && !LooksLikeEmail(rawEmail))
        {
            Info(L.T("Enter an email address."));
            return;
        }
        // Cancelling the name prompt still adds the contact, with an empty name; `EditContact`
        // instead aborts on the same cancel.
        var name = Prompt(L.T("Add contact"), L.T("Name:"), "") ?? "";
        await _api.AddContact(number, name, rawEmail.Length > 0 ? rawEmail : null);
        // Searching by the mobile, or by the email when there is no mobile, leaves the new contact
        // visible in the list.
        ShowContact(number ?? rawEmail);
    }

    /// <summary>Clears the contact filters and searches for that mobile or email.</summary>
    private void ShowContact(string number)
    {
        // Every filter is reset so the search text alone decides what the list shows.
        foreach (var box in FilterBoxes) box.Clear();
        foreach (var box in DateBoxes) box.Checked = false;
        _minTotal.Text = "";
        _minBalance.Text = "";
        _fGdpr.SelectedIndex = 0;
        _fSource.SelectedIndex = 0;
        _fErpActive.Checked = false;
        _fRemoved.Checked = true;
        _cSearch.Text = number;
    }

    /// <summary>Edits a manual contact; ERP contacts are changed in the ERP.</summary>
    private async Task EditContact()
    {
        // Editing needs exactly one selected contact; zero or several selected gives the same
        // message.
        if (SelectedContacts() is not { Count: 1 } list) { Info(L.T("Select one contact.")); return; }
        var selected = list[0];
        if (selected.Source != "manual")
        {
            Info(L.T("This contact comes from the ERP. Changes to ERP contacts are made in the ERP."));
            return;
        }
        // The prompts are prefilled with the contact's current values, so pressing OK on every one
        // keeps them unchanged.
        var rawNumber = Prompt(L.T("Edit contact"),
            L.T("Mobile number (69…), empty for an email-only contact:"), selected.Number);
        if (rawNumber is null) return;
        string? number = null;
        if (rawNumber.Trim().Length > 0)
        {
            number = Normalize(rawNumber);
            if (number is null)
            {
                Info(L.T("Enter a Greek mobile number (69…)."));
                return;
            }
        }
        var rawEmail = Prompt(L.T("Edit contact"), L.T("Email (optional):"), selected.Email);
        if (rawEmail is null) return;
        rawEmail = rawEmail.Trim();
        if (number is null && rawEmail.Length == 0)
        {
            Info(L.T("Enter a mobile (69…) or an email address."));
            return;
        }
        if (rawEmail.Length > 0 && !LooksLikeEmail(rawEmail))
        {
            Info(L.T("Enter an email address."));
            return;
        }
        var name = Prompt(L.T("Edit contact"), L.T("Name:"), selected.Name);
        // Unlike adding, a cancel here at the last step discards the whole edit.
        if (name is null) return;
        await _api.UpdateContact(selected.Id, number, name, rawEmail.Length > 0 ? rawEmail : null);
        ShowContact(number ?? rawEmail);
    }

    /// <summary>Deletes manual contacts only — ERP contacts are managed in the ERP.</summary>
    private async Task DeleteContacts()
    {
        var list = SelectedContacts();
        // An empty selection returns silently, with no message.
        if (list.Count == 0) return;
        var manual = list.Where(c => c.Source == "manual").ToList();
        if (manual.Count == 0)
        {
            Info(L.T("ERP contacts cannot be deleted here; they are managed in the ERP."));
            return;
        }
        // The skipped count is the ERP contacts left out of a mixed selection, and it is mentioned
        // in the confirmation.
        var skipped = list.Count - manual.Count;
        if (!Confirm(L.F("Delete {0} manual contact(s)?", manual.Count)
            + (skipped > 0 ? "\n" + L.F("{0} ERP contact(s) in the selection are not deleted.", skipped) : "")))
            return;
        // Deletes one call at a time and reloads once at the end; a failure part-way leaves the
        // earlier deletions in place.
        foreach (var contact in manual)
            await _api.DeleteContact(contact.Id);
        await ReloadContacts();
    }

    /// <summary>Email opt-outs: addresses that get no further campaign emails.</summary>
    private async Task ShowOptOuts()
    {
        // Disposed by `using` once the method returns, after `ShowDialog` has closed.
        using var dialog = new Form
        {
            Text = L.T("Email unsubscribes"),
            Size = new(900, 520),
            StartPosition = FormStartPosition.CenterParent,
            Font = Font,
            MinimizeBox = false,
            ShowInTaskbar = false,
            Icon = AppIcon,
        };
        var list = MakeList(("Email", 250), ("Name", 220), ("Date", 135), ("How", 110), ("Note", 300));
        var help = new Label
        {
            Dock = DockStyle.Top,
            AutoSize = false,
            Height = 52,
            Padding = new(10, 8, 10, 4),
            Text = L.T("These addresses get no more emails. Replies with «ΔΙΑΓΡΑΦΗ» to the sender address "
                + "are added here automatically within a few minutes."),
        };
        var bar = Bar();
        var add = new Button { Text = L.T("Add address…"), AutoSize = true };
        var erase = new Button { Text = L.T("Remove (allow email again)"), AutoSize = true };
        bar.Controls.AddRange(new Control[] { add, erase });
        // `AddOptOutClick` is given a reload callback so the list refreshes after an address is
        // added.
        add.Click += AddOptOutClick(() => LoadOptOuts(list));
        erase.Click += async (_, _) =>
        {
            if (list.SelectedItems.Count == 0)
            {
                Info(L.T("Select one row first."));
                return;
            }
            // The first column holds the email, so the selected row's text is the address to
            // remove.
            var email = list.SelectedItems[0].Text;
            if (!Confirm(L.F("Remove {0}? The address will receive campaign emails again.", email)))
                return;
            await _api.RemoveOptOut(email);
            await LoadOptOuts(list);
        };
        // The fill list is added first, so the top-docked bar and help label take their space
        // before it fills the rest, with the help label above the bar.
        dialog.Controls.AddRange(new Control[] { list, bar, help });
        Theme.Apply(dialog, DeviceDpi);
        // Loaded before `ShowDialog` so the dialog opens already filled.
        await LoadOptOuts(list);
        dialog.ShowDialog(this);
        // Runs after the modal dialog closes, whether or not anything changed.
        await ReloadContacts();     // their opted-out flag has just changed
    }

    /// <summary>Saves the contacts tab's filter as a campaign target and moves to the Send tab.</summary>
    private async Task StartFilterCampaign()
    {
        // Only active contacts are targeted.
        var filter = CurrentFilter() with { Active = true };
        // The SMS and email counts are taken separately; the filter is staged if either is
        // non-zero.
        var filterCount = await _api.CountContacts(filter, "sms");
        var filterEmails = await _api.CountContacts(filter, "email");
        if (filterCount == 0 && filterEmails == 0)
        {
            Info(L.T("No contacts match the filter."));
            return;
        }
        // These fields hold the staged target that `SendNow` reads when the filter option is
        // chosen.
        _campaignFilter = filter;
        _campaignFilterCount = filterCount;
        _campaignFilterEmails = filterEmails;
        _filterInfo.Text = L.F("{0} with a mobile, {1} email addresses · {2}",
            filterCount, filterEmails, DescribeFilter());
        // When no matching contact has a mobile, the email option is ticked so the campaign can
        // still reach them.
        if (filterCount == 0) _chEmail.Checked = true;  // nobody on SMS, an email campaign reaches them
        _filterInfo.ForeColor = Theme.Text;
        _toFilter.Enabled = true;
        _toFilter.Checked = true;
        _tabs.SelectedIndex = 2;
        _text.Focus();
        // Called last, after the filter text and send option are set.
        UpdateCounter();
    }

    /// <summary>The selected contact's purchase history.</summary>
    private async Task ShowPurchases()
    {
        // The pattern accepts any non-empty selection and uses the first selected contact.
        if (SelectedContacts() is not { Count: >= 1 } list) { Info(L.T("Select one contact.")); return; }
        var contact = list[0];
        var purchases = await _api.Purchases(contact.Id);
        using var dialog = new Form
        {
            Text = contact.Name + " · " + contact.Number,
            StartPosition = FormStartPosition.CenterParent,
            Size = new(1150, 560),
            Font = Font,
            Icon = AppIcon,
        };
        var grid = MakeList(
            ("Last", 90), ("First", 90), ("Family", 170), ("Sub-family", 170), ("Category", 170),
            ("Brand", 110), ("Range", 150), ("Store", 150), ("Receipts", 70), ("Amount €", 80));
        // Dates go through `Date`, amounts use two-decimal `N2`, and a missing range becomes an
        // empty cell.
        grid.Items.AddRange(purchases.Select(p => new ListViewItem(new[]
        {
            Date(p.LastDate), Date(p.FirstDate), p.Family, p.Subfamily, p.Category,
            p.Brand, p.Range ?? "", p.Store, p.Documents.ToString(), p.Amount.ToString("N2"),
        })).ToArray());
        // The header joins the contact's details, totals, an optional balance and the GDPR date,
        // or a "no GDPR form" note when that date is empty.
        var head = new Label
        {
            Dock = DockStyle.Top, AutoSize = true, Padding = new(10, 8, 10, 8),
            BackColor = Theme.Strip,
            Text = $"{contact.CustomerType}  ·  {contact.PersonGroup}  ·  {contact.Profession}  ·  "
                + $"{contact.Address}, {contact.City} {contact.Zip}  ·  {contact.Email}\r\n"
                + L.F("{0} purchases, {1} € in total, first {2}, last {3}",
                      contact.Purchases, contact.TotalAmount.ToString("N2"),
                      Date(contact.FirstPurchase), Date(contact.LastPurchase))
                + (contact.Balance is { } balance ? "  ·  " + L.F("balance {0} €", balance.ToString("N2")) : "")
                + (contact.GdprDate.Length > 0 ? "  ·  " + L.F("GDPR form signed {0}", Date(contact.GdprDate)) : "  ·  " + L.T("no GDPR form")),
        };
        // Disabled for email-only contacts, whose number is empty.
        var send = new Button
        {
            Text = L.T("Send SMS…"), AutoSize = true, Dock = DockStyle.Bottom, Tag = "primary",
            Enabled = contact.Number.Length > 0,
        };
        // The dialog is closed before composing, so the compose view is not left behind a modal
        // window.
        send.Click += (_, _) => { dialog.Close(); StartCompose(contact.Number); };
        // Only the first address is used when the field holds several separated by spaces,
        // semicolons or commas; for "a; b" the address is "a".
        var address = contact.Email.Split(' ', ';', ',')[0].Trim();
        // Email is offered only when that first address looks valid and the contact has no opt-out
        // recorded.
        var email = new Button
        {
            Text = contact.EmailOptOut.Length > 0 ? L.T("Unsubscribed from email") : L.T("Send email…"),
            AutoSize = true, Dock = DockStyle.Bottom,
            Enabled = LooksLikeEmail(address) && contact.EmailOptOut.Length == 0,
        };
        email.Click += (_, _) => { dialog.Close(); StartEmail(address, contact.Name); };
        // The grid is added first so it fills what the header label and the bottom buttons leave.
        dialog.Controls.AddRange(new Control[] { grid, head, email, send });
        Theme.Apply(dialog, DeviceDpi);
        dialog.ShowDialog(this);
    }

    /// <summary>The dropdown behind the ▾ buttons: the groups one can add to or remove from.</summary>
    private void GroupMenu(Control anchor, Func<Group, Task> act)
    {
        // Each group is listed with its current member count; choosing one passes that group to
        // `act`.
        var menu = new ContextMenuStrip();
        foreach (var g in _groups)
            menu.Items.Add($"{g.Name}  ({g.Count})", null, GroupClick(g, act));
        // The separator appears only when there are groups to separate from "New group…".
        if (_groups.Count > 0) menu.Items.Add(new ToolStripSeparator());
        // Creating a group hands it to act too, so the contacts are added to the new group.
        menu.Items.Add(L.T("New group…"), null, NewGroupClick(act));
        // Disposed once closed, after the clicked item's handler has run.
        menu.Closed += (_, _) => BeginInvoke(new Action(menu.Dispose));
        // Opens just below the anchor, aligned with its left edge.
        menu.Show(anchor, new Point(0, anchor.Height));
    }

    /// <summary>
    /// Shows a modal settings dialog for server, key and language; on Save it stores the settings
    /// and either restarts for a new language or reconnects to the server.
    /// </summary>
    private void ShowSettings()
    {
        using var dialog = new Form
        {
            Text = L.T("Settings"), FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false, MinimizeBox = false, StartPosition = FormStartPosition.CenterParent,
            ClientSize = new(660, 185), Font = Font,
        };
        var url = new TextBox { Text = _settings.ServerUrl, Location = new(160, 16), Width = 280 };
        var key = new TextBox { Text = _settings.ApiKey, Location = new(160, 50), Width = 280, UseSystemPasswordChar = true };
        var language = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new(160, 84), Width = 160 };
        language.Items.AddRange(new object[] { "Ελληνικά", "English" });
        // Any stored language other than "en" shows Greek.
        language.SelectedIndex = _settings.Language == "en" ? 1 : 0;
        var save = new Button { Text = L.T("Save"), DialogResult = DialogResult.OK, Location = new(436, 138), Width = 110, Tag = "primary" };
        var cancel = new Button { Text = L.T("Cancel"), DialogResult = DialogResult.Cancel, Location = new(554, 138), Width = 90 };
        var modemButton = new Button { Text = L.T("SMS modem…"), Location = new(14, 138), AutoSize = true };
        var emailButton = new Button { Text = L.T("Sender email…"), Location = new(150, 138), AutoSize = true };
        // The modem and sender-email dialogs run through `Run`, so an unreachable server shows a
        // warning instead of an unhandled exception.
        modemButton.Click += async (_, _) => await Run(ShowModemSettings);
        emailButton.Click += async (_, _) => await Run(ShowEmailSettings);
        dialog.Controls.AddRange(new Control[] { modemButton, emailButton });
        dialog.Controls.AddRange(new Control[]
        {
            new Label { Text = L.T("Server (IP or URL):"), Location = new(14, 19), AutoSize = true }, url,
            new Label { Text = L.T("API key:"), Location = new(14, 53), AutoSize = true }, key,
            new Label { Text = L.T("Language:"), Location = new(14, 87), AutoSize = true }, language,
            save, cancel,
        });
        dialog.AcceptButton = save;
        dialog.CancelButton = cancel;
        Theme.Apply(dialog, DeviceDpi);
        // Any result but OK discards every edit, including the language choice.
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        var lang = language.SelectedIndex == 1 ? "en" : "el";
        var langChanged = lang != _settings.Language;
        // A new settings object is built from the boxes, with the URL normalised and the key
        // trimmed, then saved before either branch below.
        _settings = new ClientSettings { ServerUrl = ClientSettings.NormalizeUrl(url.Text), ApiKey = key.Text.Trim(), Language = lang };
        _settings.Save();
        if (langChanged)
        {
            // The language is taken when the program starts, so a changed one restarts it.
            Process.Start(Environment.ProcessPath!, "--restart " + Environment.ProcessId);
            Quit("language change (restarting)");
        }
        else
        {
            // Without a language change, the client reconnects: a new `Api` with the new settings,
            // cleared messages, `_ver` back to 0 and `_firstPoll` set, so the next `Poll` reads
            // from scratch.
            _api = new Api(_settings);
            _messages.Clear();
            _ver = 0;
            _firstPoll = true;
            Poll();
        }
    }

    /// <summary>Runs an action, reporting an unreachable server or a rejected request.</summary>
    private async Task Run(Func<Task> action)
    {
        // Only network, timeout/cancel and API errors become a warning; any other exception still
        // propagates to the caller.
        try { await action(); }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or ApiException)
        {
            MessageBox.Show(this, L.Server(e.Message), "MiteRa", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    // --- Small helpers ---
    /// <summary>Accepts a mobile number written any human way — <c>0030 69…</c>, <c>+30 69…</c>,
    /// <c>69…</c> — and returns it as the ten-digit <c>69…</c> the gateway keys contacts by,
    /// or null when it is not one.</summary>
    private static string? Normalize(string? s)
    {
        // Keeps only the digits, so spaces, dashes and "+" vanish, and a null input becomes an
        // empty string.
        var digits = new string((s ?? "").Where(char.IsDigit).ToArray());
        // "0030 694 123 4567" becomes "00306941234567" and then "6941234567"; "+30 694 123 4567"
        // is 12 digits starting 30 and loses the "30".
        if (digits.StartsWith("0030")) digits = digits[4..];
        else if (digits.Length == 12 && digits.StartsWith("30")) digits = digits[2..];
        // Anything else must already be ten digits starting 69; a landline or a short number
        // returns null.
        if (digits.Length != 10 || !digits.StartsWith("69")) return null;   // mobiles (69) only
        return digits;
    }

    /// <summary>
    /// True only when the user pressed OK; closing the box counts as Cancel.
    /// </summary>
    private bool Confirm(string text) =>
        MessageBox.Show(this, text, "MiteRa", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK;

    /// <summary>Greek-collating, case- and diacritic-insensitive "text contains the text".</summary>
    internal static bool Matches(string text, string query) =>
        GreekCompare.IndexOf(text, query, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0;

    /// <summary>Turns CR and LF into spaces, so the text stays on one line.</summary>
    private static string OneLine(string s) => s.Replace("\r", " ").Replace("\n", " ");

    /// <summary>Removes the «[k:…]» key markers from a text.</summary>
    private static string StripKey(string extra) =>
        Regex.Replace(extra, @"\s*\[k:[^\]]*\]", "");

    /// <summary>
    /// Information box with the same caption as `Confirm` and the warning in `Run`.
    /// </summary>
    private void Info(string text) =>
        MessageBox.Show(this, text, "MiteRa", MessageBoxButtons.OK, MessageBoxIcon.Information);

    /// <summary>The row's item, for a list whose items are entities.</summary>
    private static T? Selected<T>(ListView list) where T : class =>
        list.SelectedItems.Count > 0 ? list.SelectedItems[0].Tag as T : null;

    /// <summary>A filter value box — empty matches everything.</summary>
    private static MultiPick FilterBox(int width) => new MultiPick(width);

    /// <summary>One end of a checked date range; unchecked means no date filter.</summary>
    private static DateTimePicker DateBox() => new()
    {
        Width = 125, Format = DateTimePickerFormat.Short, ShowCheckBox = true, Checked = false,
    };

    /// <summary>
    /// A top-docked strip that sizes to its buttons and keeps them on one row.
    /// </summary>
    private static FlowLayoutPanel Bar() => new()
    {
        Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
        WrapContents = false, BackColor = Theme.Strip, Padding = new(10, 6, 10, 6),
    };

    /// <summary>
    /// Builds a single-selection, full-row detail list whose column headers are translated through
    /// `L.T`.
    /// </summary>
    private static ListView MakeList(params (string Text, int Width)[] columns)
    {
        var list = new ListView
        {
            View = View.Details, FullRowSelect = true, MultiSelect = false,
            HideSelection = false, Dock = DockStyle.Fill, BorderStyle = BorderStyle.None,
        };
        foreach (var (text, width) in columns) list.Columns.Add(L.T(text), width);
        return list;
    }

    /// <summary>
    /// A read-only, scrollable multi-line box in the theme's panel colours, filling its container.
    /// </summary>
    private static TextBox MakeDetail() => new()
    {
        Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical,
        BorderStyle = BorderStyle.None, BackColor = Theme.Panel, ForeColor = Theme.Text,
        Font = new Font("Segoe UI", 10),
    };
}
