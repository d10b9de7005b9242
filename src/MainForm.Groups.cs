/*
 * Group editing actions for the main form: removing the selected members from the selected group,
 * creating a group and renaming one. Each action calls ReloadGroups afterwards so the lists match
 * the server. The async void handlers at the end connect these actions to UI events through Run.
 */
namespace MiteRa.Desktop;

public sealed partial class MainForm
{
    private async Task RemoveSelectedMembersFromGroup()
    {
        if (_groupList.SelectedItem is not Group group)
        {
            return;
        }

        // Members are removed with one call each. If a call throws, members already removed stay
        // removed and ReloadGroups is not reached.
        foreach (ListViewItem item in _members.SelectedItems)
        {
            await _api.RemoveFromGroup(group.Id, ((Contact)item.Tag!).Id);
        }

        await ReloadGroups();
    }

    private async Task AddGroup()
    {
        string? name = Prompt(L.T("New group"), L.T("Group name:"), "");
        if (string.IsNullOrEmpty(name))
        {
            return;
        }

        await _api.CreateGroup(name);
        await ReloadGroups();
    }

    private async Task RenameSelectedGroup()
    {
        if (_groupList.SelectedItem is not Group group)
        {
            return;
        }

        string? name = Prompt(L.T("Rename group"), L.T("Group name:"), group.Name);
        // Cancel, an empty name or an unchanged name make no server call.
        if (string.IsNullOrEmpty(name) || name == group.Name)
        {
            return;
        }

        await _api.RenameGroup(group.Id, name);
        await ReloadGroups();
    }

    private async void OnRemoveSelectedMembers(object? sender, EventArgs e) => await Run(RemoveSelectedMembersFromGroup);

    private async void OnAddGroup(object? sender, EventArgs e) => await Run(AddGroup);

    private async void OnRenameGroup(object? sender, EventArgs e) => await Run(RenameSelectedGroup);

    private async void OnReloadMembers(object? sender, EventArgs e) => await Run(ReloadMembers);
}
