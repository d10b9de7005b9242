/*
 * Shows a modal list of saved email templates, lets the user delete one or pick one, and then
 * loads the picked template into the Email tab's subject, editor and attachment list. The local
 * Reload fills the list and runs before the dialog opens and again after each delete. Choose
 * stores the row in the captured chosen variable and closes the dialog with OK. Only after
 * ShowDialog returns OK is the full template fetched by Id and its files written under local
 * application data.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace MiteRa.Desktop;

public sealed partial class MainForm
{
    private async Task ShowTemplatesAsync()
    {
        // Set only by Choose while the dialog is open and read after ShowDialog returns; it stays
        // null when the dialog is closed any other way.
        EmailTemplateInfo? chosen = null;

        using Form form = new()
        {
            Text = L.T("Email templates"),
            StartPosition = FormStartPosition.CenterParent,
            Font = Font,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ClientSize = new System.Drawing.Size(940, 460),
            Icon = Icon,
        };

        ListView list = new()
        {
            View = View.Details,
            FullRowSelect = true,
            HideSelection = false,
            Location = new System.Drawing.Point(14, 14),
            Size = new System.Drawing.Size(912, 392),
            Font = Font,
        };
        list.Columns.Add(L.T("Template"), 240);
        list.Columns.Add(L.T("Subject"), 270);
        list.Columns.Add(L.T("Files"), 64);
        list.Columns.Add(L.T("Size"), 86);
        list.Columns.Add(L.T("Saved"), 140);
        list.Columns.Add(L.T("Writer"), 112);

        async Task Reload()
        {
            List<EmailTemplateInfo> templates = await _api.Templates();
            list.BeginUpdate();
            list.Items.Clear();
            foreach (EmailTemplateInfo template in templates)
            {
                // Each row keeps its summary object in Tag so Selected can return it. The Files
                // column is blank when there are no files: 0 shows as empty and 3 shows as "3".
                list.Items.Add(new ListViewItem([
                    template.Name,
                    template.Subject,
                    template.Files > 0 ? template.Files.ToString() : "",
                    FileSize(template.Bytes),
                    template.Updated,
                    template.UpdatedBy,
                ])
                {
                    Tag = template,
                });
            }
            list.EndUpdate();
            form.Text = $"{L.T("Email templates")} ({templates.Count})";
        }

        void Choose()
        {
            EmailTemplateInfo? template = Selected<EmailTemplateInfo>(list);
            if (template is null)
            {
                return;
            }

            chosen = template;
            // Setting DialogResult on a modal form closes it, so Edit, Enter or a double-click on
            // a selected row ends ShowDialog with OK.
            form.DialogResult = DialogResult.OK;
        }

        Button edit = FormButton(L.T("Edit…"), 14, 412);
        edit.Click += (_, _) => Choose();
        list.DoubleClick += (_, _) => Choose();

        Button delete = FormButton(L.T("Delete"), 560, 412);
        delete.Click += async (_, _) => await Run(async () =>
        {
            EmailTemplateInfo? template = Selected<EmailTemplateInfo>(list);
            if (template is null || !Confirm(L.F("Delete the template «{0}»? This cannot be undone.", template.Name)))
            {
                return;
            }
            await _api.DeleteTemplate(template.Id);
            // Refreshes the list so the deleted row disappears and the count in the title drops by
            // one.
            await Reload();
        });

        Button close = FormButton(L.T("Close"), 851, 412);
        close.DialogResult = DialogResult.Cancel;

        form.AcceptButton = edit;
        form.CancelButton = close;
        form.Controls.Add(list);
        form.Controls.Add(edit);
        form.Controls.Add(delete);
        form.Controls.Add(close);

        await Run(Reload);
        if (form.ShowDialog(this) != DialogResult.OK || chosen is null)
        {
            return;
        }

        // The chosen template is loaded into the Email tab to be edited: its subject, message and
        // attachments, which are written to a folder of their own.
        bool dirty = _subject.Text.Trim().Length > 0 || _attachments.Count > 0 || !await _editor.IsEmptyAsync();
        // Asks only when something would be lost: a non-blank subject, any attachment or a
        // non-empty editor.
        if (dirty && !Confirm(L.F("Replace the subject, the message and the attachments with the template «{0}»?", chosen.Name)))
        {
            return;
        }
        // The list holds only summaries, so the full template with its file data is fetched here
        // by Id.
        EmailTemplate template = (await _api.Template(chosen.Id))!;
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MiteRa", "templates", template.Id.ToString());
        // Any folder from an earlier load of the same template is deleted with its contents first,
        // so its old files do not stay on disk beside the new ones.
        if (Directory.Exists(dir))
        {
            Directory.Delete(dir, true);
        }
        Directory.CreateDirectory(dir);
        _attachments.Clear();
        foreach (EmailFile file in template.Files)
        {
            // GetFileName keeps only the last segment of the stored name, so each file is written
            // directly inside dir.
            string path = Path.Combine(dir, Path.GetFileName(file.FileName));
            byte[] bytes = Convert.FromBase64String(file.Data);
            File.WriteAllBytes(path, bytes);
            // Each attachment is recorded as its path and byte length before the attachment
            // display is refreshed.
            _attachments.Add((path, bytes.LongLength));
        }
        ShowAttachments();
        _subject.Text = template.Subject;
        await _editor.SetHtmlAsync(template.Html);
        // Remembers which template the message came from and shows that name beside it.
        _templateName = template.Name;
        _templateInfo.Text = L.F("from the template «{0}»", template.Name);
    }
}
