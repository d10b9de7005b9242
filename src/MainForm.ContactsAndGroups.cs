namespace MiteRa.Desktop;

public sealed partial class MainForm : Form
{
    // ---- contacts ----

    // Search box debounce: the timer fires once typing pauses.
    private async void OnContactSearchTick(object? sender, EventArgs e)
    {
        // Stopping first makes the tick fire once per pause instead of repeating every interval
        // while the search is in progress.
        _cDebounce.Stop();
        await Run(ReloadContacts);
    }

    private async void OnShowPurchasesClick(object? sender, EventArgs e) => await Run(ShowPurchases);

    private async void OnDeleteContactsClick(object? sender, EventArgs e) => await Run(DeleteContacts);

    private async void OnEditContactClick(object? sender, EventArgs e) => await Run(EditContact);

    private async void OnStartFilterCampaignClick(object? sender, EventArgs e) => await Run(StartFilterCampaign);

    private async void OnShowOptOutsClick(object? sender, EventArgs e) => await Run(ShowOptOuts);

    private async Task AddSelectedToGroup(Group g)
    {
        var ids = SelectedContacts().Select(c => c.Id).ToArray();
        if (ids.Length == 0)
        {
            Info(L.T("Select one or more contacts first."));
            return;
        }
        var added = await _api.AddToGroup(g.Id, ids, null);
        Info(L.F("Added {0} contact(s) to \"{1}\".", added, g.Name));
    }

    // Adds every contact matching the current filter, not just the visible page.
    private async Task AddFilteredToGroup(Group g)
    {
        if (!Confirm(L.F("Add all {0} contacts shown ({1}) to \"{2}\"?", _contactTotal, DescribeFilter(), g.Name)))
            return;
        // Passing no ids and a filter adds the whole match set, not just the loaded page.
        var added = await _api.AddToGroup(g.Id, null, CurrentFilter());
        Info(L.F("Added {0} contact(s) to \"{1}\".", added, g.Name));
    }

    // Clicking the same column again flips the direction; a new column starts ascending.
    private async void SortContactsBy(int column)
    {
        _cSortDesc = column == _cSortColumn && !_cSortDesc;
        _cSortColumn = column;
        // Reordering changes which rows land on each page, so the view returns to the first page.
        _cPageIndex = 0;
        ShowSortArrow();
        await Run(ReloadContacts);
    }

    // ---- pagination ----

    private async Task GoToPage(int index)
    {
        // PageCount must be at least 1 here, since Math.Clamp throws when the maximum is below the
        // minimum.
        index = Math.Clamp(index, 0, PageCount - 1);
        // Requesting the current page, such as Last while already on the last page, skips the
        // reload.
        if (index == _cPageIndex) return;
        _cPageIndex = index;
        await Run(ReloadContacts);
    }

    private async void OnLastPageClick(object? sender, EventArgs e) => await GoToPage(PageCount - 1);

    // ---- groups ----

    private async Task DeleteSelectedGroup()
    {
        if (_groupList.SelectedItem is not Group g ||
            !Confirm(L.F("Delete group \"{0}\"? Its contacts stay in Contacts.", g.Name)))
            return;
        await _api.DeleteGroup(g.Id);
        await ReloadGroups();
    }

    // Opens the compose tab with only the selected group ticked as SMS recipients.
    private void ComposeToSelectedGroup(object? sender, EventArgs e)
    {
        if (_groupList.SelectedItem is not Group g) return;
        for (int i = 0; i < _groupPick.Items.Count; i++)
            _groupPick.SetItemChecked(i, ((Group)_groupPick.Items[i]).Id == g.Id);
        _chSms.Checked = true;
        _toGroups.Checked = true;
        _tabs.SelectedIndex = 2;
        _text.Focus();
    }

    // Gives the group list its initial width once the split has been laid out at a usable size.
    private static void SetInitialGroupSplit(SplitContainer split)
    {
        // Tag marks that the split has been set, so later resizes keep whatever position the user
        // dragged to.
        if (split.Width > 400 && split.Tag == null)
        {
            split.SplitterDistance = 260;
            split.Tag = 1;
        }
    }
}
