/*
 * Builds the form's click handlers for the email unsubscribe list and for groups, plus a helper
 * that previews a message for one chosen customer. Each handler factory captures its arguments and
 * returns an async EventHandler whose body is passed to Run. The group handlers reload the groups
 * after creating one and again after handing a group to the supplied action. PreviewPicker keeps
 * the search box, result list, message parts and last rendered preview. Searching fills the list,
 * picking a row renders into current, and opening in the browser reuses current.
 */
namespace MiteRa.Desktop;

public sealed partial class MainForm : Form
{
    // ------------------------------------------------------- email unsubscribes

    /// <summary>Asks for an address and puts it on the email unsubscribes, then refreshes the list.</summary>
    private EventHandler AddOptOutClick(Func<Task> reload) => async (_, _) => await Run(async () =>
    {
        var email = Prompt(L.T("Email unsubscribes"), L.T("Email address:"), "");
        // A null or empty answer ends the handler without any call to the API.
        if (email is null || email.Length == 0) return;
        // The check runs on the untrimmed input, while the trimmed address is what gets stored.
        if (!LooksLikeEmail(email))
        {
            Info(L.T("Enter an email address."));
            return;
        }
        await _api.AddOptOut(email.Trim(), L.T("added in the app"));
        await reload();
    });

    /// <summary>Takes the picked address off the email unsubscribes, after asking, then refreshes the list.</summary>
    private EventHandler AllowOptOutAgainClick(ListView list, Func<Task> reload) => async (_, _) => await Run(async () =>
    {
        var optOut = Selected<OptOut>(list);
        // With no row selected the handler does nothing.
        if (optOut is null) return;
        if (!Confirm(L.F("Allow emails to {0} again? Only do this if the customer asked for it.", optOut.Email))) return;
        await _api.RemoveOptOut(optOut.Email);
        await reload();
    });

    // ------------------------------------------------------------------ groups

    /// <summary>Creates a group by name and hands it straight to <paramref name="act"/>.</summary>
    private EventHandler NewGroupClick(Func<Group, Task> act) => async (_, _) => await Run(async () =>
    {
        var name = Prompt(L.T("New group"), L.T("Group name:"), "");
        if (name is null || name.Length == 0) return;
        await _api.CreateGroup(name);
        await ReloadGroups();
        // The new group is found by exact name in the reloaded list, so if several groups share
        // that name, the first one is handed on.
        var created = _groups.FirstOrDefault(g => g.Name == name);
        if (created is not null)
        {
            await act(created);
            await ReloadGroups();
        }
    });

    /// <summary>Hands one existing group to <paramref name="act"/>.</summary>
    private EventHandler GroupClick(Group group, Func<Group, Task> act) => async (_, _) => await Run(async () =>
    {
        await act(group);
        await ReloadGroups();
    });

    // ----------------------------------------------------------------- preview

    /// <summary>Search for a customer and see the message as that customer receives it.</summary>
    private sealed class PreviewPicker
    {
        /// <summary>
        /// The fields marked null! must be assigned before any handler runs.
        /// </summary>
        public MainForm form = null!;
        public TextBox search = null!;
        public ListView people = null!;
        public Contact? who;
        public string text = "";
        public string subject = "";
        public string html = "";
        public Preview? current;
        public TextBox preview = null!;
        public bool email;
        public Label previewHead = null!;
        public TextBox target = null!;
        public Contact? start;

        /// <summary>The first fifty matches of the search box, with any open balance.</summary>
        internal async Task SearchPeople()
        {
            // Only the trimmed search text and the true flag are set in the filter, and the
            // request asks for 50 rows from offset 0.
            var page = await form._api.Contacts(
                new ContactFilter(search.Text.Trim(), null, null, true, null, null, null, null, null, null, null, null, null),
                50, 0, null, false);
            people.BeginUpdate();
            people.Items.Clear();
            foreach (var c in page.Items)
            {
                // A null or zero balance leaves the cell empty; 12.5 becomes two decimals in the
                // Money format followed by the euro sign.
                var balance = c.Balance is decimal b && b != 0 ? b.ToString("N2", Money) + " €" : "";
                people.Items.Add(new ListViewItem(new[] { c.Name, c.Number, c.Email, c.City, balance }) { Tag = c });
            }
            people.EndUpdate();
            // Selecting the first match leaves a customer picked whenever the search found anyone.
            if (people.Items.Count > 0) people.Items[0].Selected = true;
        }

        /// <summary>Renders the message for the picked customer.</summary>
        internal async Task ShowPreview()
        {
            var c = Selected<Contact>(people);
            if (c is null) return;
            who = c;
            current = await form._api.Preview(c.Id, text, subject, html);
            // Email previews show the subject and the HTML as text. SMS previews swap bare
            // newlines for CRLF so the TextBox breaks lines, then append SmsText's description.
            preview.Text = email
                ? $"{L.T("Subject:")} {current.Subject}\r\n\r\n{HtmlToText(current.Html)}"
                : current.Text.Replace("\n", "\r\n") + "\r\n\r\n— " + SmsText.Describe(current.Text);
            previewHead.Text = L.F("Preview for {0}", c.Name);
        }

        internal async void OnFind(object? sender, EventArgs e) => await form.Run(SearchPeople);

        internal async void OnSearchKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Enter) return;
            // Suppressing the key press keeps Enter from reaching the search box.
            e.SuppressKeyPress = true;
            await form.Run(SearchPeople);
        }

        internal async void OnPersonPicked(object? sender, EventArgs e) => await form.Run(ShowPreview);

        internal void OnOpenInBrowser(object? sender, EventArgs e)
        {
            // Does nothing until a preview has been rendered.
            if (current != null) OpenHtml("preview", current.Subject, current.Html);
        }
    }
}
