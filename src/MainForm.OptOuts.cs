/*
 * Shows a modal list of email unsubscribes. The user can add addresses through a second,
 * multi-line dialog or remove the selected rows. The local Reload fills the list and puts the
 * count in the title; it runs before the dialog opens and after each add or remove. Both add and
 * remove send their addresses to the server as one block of text with one address per line, not as
 * one call per address.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace MiteRa.Desktop;

public sealed partial class MainForm
{
    private async Task ShowOptOutsAsync()
    {
        using Form form = new()
        {
            Text = L.T("Email unsubscribes"),
            StartPosition = FormStartPosition.CenterParent,
            Font = Font,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ClientSize = new System.Drawing.Size(999, 494),
            Icon = Icon,
        };

        ListView list = new()
        {
            View = View.Details,
            FullRowSelect = true,
            HideSelection = false,
            Location = new System.Drawing.Point(14, 14),
            Size = new System.Drawing.Size(971, 426),
            Font = Font,
        };
        list.Columns.Add(L.T("Email"), 240);
        list.Columns.Add(L.T("Name"), 156);
        list.Columns.Add(L.T("Since"), 140);
        list.Columns.Add(L.T("From"), 90);
        list.Columns.Add(L.T("Note"), 296);

        async Task Reload()
        {
            List<OptOut> entries = await _api.OptOuts();
            list.BeginUpdate();
            list.Items.Clear();
            foreach (OptOut entry in entries)
            {
                // The From column shows "replied" when the source is "reply" and "by hand" for any
                // other value.
                list.Items.Add(new ListViewItem([
                    entry.Email,
                    entry.Name,
                    entry.Ts,
                    L.T(entry.Source == "reply" ? "replied" : "by hand"),
                    entry.Note,
                ])
                {
                    Tag = entry,
                });
            }
            list.EndUpdate();
            form.Text = $"{L.T("Email unsubscribes")} ({entries.Count})";
        }

        Button add = FormButton(L.T("Add…"), 14, 446);
        add.Click += async (_, _) => await Run(async () =>
        {
            using Form add = new()
            {
                Text = L.T("Add an unsubscriber"),
                StartPosition = FormStartPosition.CenterParent,
                Font = Font,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                ClientSize = new System.Drawing.Size(501, 246),
                Icon = Icon,
            };
            // Several lines: Enter starts a new line instead of pressing Save.
            TextBox input = new()
            {
                Location = new System.Drawing.Point(12, 34),
                Size = new System.Drawing.Size(475, 127),
                Font = Font,
                Multiline = true,
                AcceptsReturn = true,
                ScrollBars = ScrollBars.Vertical,
            };
            Button save = FormButton(L.T("Save"), 258, 202);
            save.DialogResult = DialogResult.OK;
            Button cancel = FormButton(L.T("Cancel"), 349, 202);
            cancel.DialogResult = DialogResult.Cancel;
            add.AcceptButton = save;
            add.CancelButton = cancel;
            add.Controls.AddRange([
                FormLabel(L.T("e-mail address — one per line:"), 12, 12, 475),
                input,
                FormLabel(L.T("Never sent to again, neither by bulk sends nor by test sends."), 12, 170, 475),
                save,
                cancel,
            ]);

            // The add dialog is owned by the unsubscribes dialog, so it opens centred over it;
            // only OK goes on to the server.
            if (add.ShowDialog(form) != DialogResult.OK)
            {
                return;
            }
            // The text is sent as typed, and the count shown afterwards comes from the returned
            // list, not from the number of lines typed.
            List<OptOut> added = await _api.AddOptOuts(input.Text);
            await Reload();
            if (added.Count > 0)
            {
                // The second placeholder handles the plural: 1 gives "1 address added." and 2
                // gives "2 addresses added."
                MessageBox.Show(form, L.F("{0} address{1} added.", added.Count, added.Count == 1 ? "" : "es"), L.T("Done"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        });

        Button remove = FormButton(L.T("Remove"), 188, 446);
        remove.Click += async (_, _) => await Run(async () =>
        {
            StringBuilder emails = new();
            foreach (ListViewItem item in list.SelectedItems)
            {
                // Each selected row's Tag holds its OptOut. Putting one address per line gives the
                // same shape of text that the add dialog sends.
                emails.AppendLine(((OptOut)item.Tag!).Email);
            }
            // With no rows selected, no server call is made.
            if (emails.Length == 0)
            {
                return;
            }
            await _api.RemoveOptOuts(emails.ToString());
            await Reload();
        });

        Button close = FormButton(L.T("Close"), 902, 446);
        close.DialogResult = DialogResult.Cancel;

        form.CancelButton = close;
        form.Controls.Add(list);
        form.Controls.Add(add);
        form.Controls.Add(remove);
        form.Controls.Add(close);

        await Run(Reload);
        // The result is ignored because this dialog changes only the server-side list and returns
        // nothing to the caller.
        form.ShowDialog(this);
    }
}
