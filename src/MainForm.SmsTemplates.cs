/*
 * Shows a modal list of saved SMS templates, where one can be deleted or chosen, and puts the
 * chosen template's text into the SMS message box. ReloadSms fills the list and runs before the
 * dialog opens and after each delete. Choose stores the selected row's template in chosen and
 * closes the dialog with OK. Each row already carries the template's full text, so nothing more is
 * fetched after choosing.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace MiteRa.Desktop;

public sealed partial class MainForm
{
    private async Task ShowSmsTemplatesAsync()
    {
        SmsTemplate? chosen = null;

        using Form form = new()
        {
            Text = L.T("SMS templates"),
            StartPosition = FormStartPosition.CenterParent,
            Font = Font,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ClientSize = new System.Drawing.Size(921, 460),
            Icon = Icon,
        };

        ListView list = new()
        {
            View = View.Details,
            FullRowSelect = true,
            HideSelection = false,
            Location = new System.Drawing.Point(14, 14),
            Size = new System.Drawing.Size(895, 392),
            Font = Font,
        };
        list.Columns.Add(L.T("Template"), 240);
        list.Columns.Add(L.T("Text"), 450);
        list.Columns.Add(L.T("Saved"), 140);
        list.Columns.Add(L.T("Writer"), 56);

        async Task ReloadSms()
        {
            List<SmsTemplate> templates = await _api.SmsTemplates();
            list.BeginUpdate();
            list.Items.Clear();
            foreach (SmsTemplate template in templates)
            {
                // OneLine is applied only to the displayed Text column. Tag keeps the template
                // with its text unchanged, and that text is what goes into the message.
                list.Items.Add(new ListViewItem([
                    template.Name,
                    OneLine(template.Text),
                    template.Updated,
                    template.UpdatedBy,
                ])
                {
                    Tag = template,
                });
            }
            list.EndUpdate();
            form.Text = $"{L.T("SMS templates")} ({templates.Count})";
        }

        void Choose()
        {
            SmsTemplate? t = Selected<SmsTemplate>(list);
            if (t is null)
            {
                return;
            }
            chosen = t;
            // Setting DialogResult closes the modal form, so ShowDialog below returns OK with
            // chosen set.
            form.DialogResult = DialogResult.OK;
        }

        Button edit = FormButton(L.T("Edit…"), 14, 412);
        edit.Click += (_, _) => Choose();
        list.DoubleClick += (_, _) => Choose();

        Button delete = FormButton(L.T("Delete"), 651, 412);
        delete.Click += async (_, _) => await Run(async () =>
        {
            SmsTemplate? template = Selected<SmsTemplate>(list);
            if (template is null || !Confirm(L.F("Delete the template «{0}»? This cannot be undone.", template.Name)))
            {
                return;
            }
            await _api.DeleteSmsTemplate(template.Id);
            await ReloadSms();
        });

        Button close = FormButton(L.T("Close"), 851, 412);
        close.DialogResult = DialogResult.Cancel;

        form.AcceptButton = edit;
        form.CancelButton = close;
        form.Controls.Add(list);
        form.Controls.Add(edit);
        form.Controls.Add(delete);
        form.Controls.Add(close);

        await Run(ReloadSms);
        if (form.ShowDialog(this) != DialogResult.OK || chosen is null)
        {
            return;
        }

        // The chosen template is put in the message to be edited, after asking when it would
        // replace other text.
        if (_text.Text.Trim().Length > 0 && _text.Text != chosen.Text
            && !Confirm(L.F("Replace the message with the template «{0}»?", chosen.Name)))
        {
            return;
        }
        // Reached without a prompt when the box is blank or already holds exactly this text, so
        // choosing the same template twice never asks.
        _text.Text = chosen.Text;
        _smsTemplateName = chosen.Name;
        _smsTemplateInfo.Text = L.F("from the template «{0}»", chosen.Name);
        // Focus moves to the message box so editing can start at once.
        _text.Focus();
    }
}
