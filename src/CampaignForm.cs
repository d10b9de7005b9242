/*
 * Loads one campaign's detail from the Api into _data and draws it. Reload fetches, Display
 * rebuilds the info grid, message text and counter, and FillList filters the cached recipients
 * into the list. The Show and Search filters only re-run FillList on _data, with no new request.
 * Reload runs when the form is first shown, on Refresh, on each timer tick and after a cancel. It
 * turns the timer on only while the server reports pending messages, and off after a failed
 * request.
 */
using System.Drawing;
using System.Globalization;
using System.Net.Http;
using System.Windows.Forms;

namespace MiteRa.Desktop;

// Shows one campaign: what it is, who it was sent to, and how it went so far. It can stay
// open while the messages are going out, and refreshes itself every few seconds while there
// is something pending.

public sealed class CampaignForm : Form
{
    private static readonly Color Bad = Theme.DotBad;
    private static readonly Color Accent = Theme.Brand;

    private readonly Api _api;
    private readonly long _id;
    /// <summary>
    /// Ticks every 3 seconds, but only while Reload has enabled it.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 3000 };

    private readonly Label _title = new() { AutoSize = true, Font = new Font("Segoe UI Semibold", 12F), Padding = new Padding(0, 0, 0, 4) };
    private readonly TableLayoutPanel _info = new() { AutoSize = true, ColumnCount = 4, Dock = DockStyle.Top, Padding = new Padding(0, 4, 0, 8) };
    private readonly TextBox _text = new() { Multiline = true, ReadOnly = true, Dock = DockStyle.Top, Height = 70, ScrollBars = ScrollBars.Vertical, BackColor = SystemColors.Window, Font = new Font("Segoe UI", 10F) };
    private readonly Label _counter = new() { AutoSize = true, ForeColor = SystemColors.GrayText, Padding = new Padding(0, 2, 0, 6) };
    private readonly ComboBox _show = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150 };
    private readonly TextBox _search = new() { Width = 200, PlaceholderText = L.T("number or name") };
    private readonly ListView _list = new() { View = View.Details, FullRowSelect = true, HideSelection = false, Dock = DockStyle.Fill, BorderStyle = BorderStyle.None };
    private readonly Button _cancel = new() { Text = L.T("Cancel campaign"), AutoSize = true, Tag = "danger" };

    /// <summary>
    /// Stays null until the first successful Reload, so FillList and CancelNow do nothing before
    /// then.
    /// </summary>
    private CampaignDetail? _data;
    // Mono's Windows Forms has no Control.DeviceDpi; the screen's DPI stands in for it.
    private new int DeviceDpi => (int)Graphics.FromHwnd(IntPtr.Zero).DpiX;

    public CampaignForm(Api api, long id, Icon icon)
    {
        _api = api;
        _id = id;
        Text = L.T("Campaign") + $" #{id}";
        Icon = icon;
        Font = Theme.Body;
        BackColor = Theme.Page;
        AutoScaleMode = AutoScaleMode.Dpi;
        Size = new Size(980, 680);
        MinimumSize = new Size(700, 450);
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;

        foreach (var (name, width) in new[] { ("Mobile", 110), ("Name", 300), ("Status", 110), ("Sent at", 140), ("Attempts", 70), ("Error", 400) })
            _list.Columns.Add(L.T(name), width);
        // FillList matches on the selected index, so this order (All, sent, failed, pending,
        // cancelled) must stay in step with its switch.
        _show.Items.AddRange([L.T("All"), L.State("sent"), L.State("failed"), L.T("Pending"), L.State("cancelled")]);
        _show.SelectedIndex = 0;
        // Changing the filter only re-filters the recipients already loaded and sends no request.
        _show.SelectedIndexChanged += (_, _) => FillList();
        _search.TextChanged += (_, _) => FillList();
        _cancel.Click += async (_, _) => await CancelNow();

        var close = new Button { Text = L.T("Close"), AutoSize = true, DialogResult = DialogResult.Cancel };
        var refresh = new Button { Text = L.T("Refresh"), AutoSize = true };
        refresh.Click += async (_, _) => await Reload();
        CancelButton = close;

        var filter = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 34,
            WrapContents = false,
            Padding = new Padding(0, 2, 0, 0),
        };
        filter.Controls.AddRange([
            new Label { Text = L.T("Show:"), AutoSize = true, Padding = new Padding(0, 6, 0, 0) },
            _show,
            new Label { Text = L.T("Search:"), AutoSize = true, Padding = new Padding(10, 6, 0, 0) },
            _search,
        ]);

        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 52,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(0, 8, 10, 0),
            BackColor = Theme.Strip,
        };
        actions.Controls.AddRange([close, refresh, _cancel]);

        var content = new Panel { Dock = DockStyle.Fill, Padding = new Padding(14, 10, 14, 6) };
        // The Fill-docked list goes in first so it only takes the space left by the top- and
        // bottom-docked controls.
        content.Controls.Add(_list);
        content.Controls.Add(filter);
        content.Controls.Add(_counter);
        content.Controls.Add(_text);
        content.Controls.Add(_info);
        content.Controls.Add(_title);
        _title.Dock = DockStyle.Top;            // after the panel gathered them in, so the title
        _counter.Dock = DockStyle.Top;          // is the top overlay and the list keeps the rest
        Controls.Add(content);
        Controls.Add(actions);

        _timer.Tick += async (_, _) => await Reload();
        // The first load starts once the form is visible, so the window opens before the server
        // answers.
        Shown += async (_, _) => await Reload();
        // Ticks can still arrive after disposal, and Reload's IsDisposed check covers a reply that
        // comes back late.
        FormClosed += (_, _) => _timer.Dispose();

        _title.ForeColor = Accent;
        Theme.Apply(this, DeviceDpi);
    }

    private async Task Reload()
    {
        try
        {
            _data = await _api.CampaignDetail(_id);
            // Closed while the server answered: the disposed timer is left off.
            if (IsDisposed)
                return;
            Display(_data);
            // For example, Pending 3 keeps polling every 3 seconds, and the first reply with
            // Pending 0 stops it.
            _timer.Enabled = _data.Campaign.Pending > 0;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or ApiException)
        {
            // Polling stops on any failure so the warning is not repeated on every tick; Refresh
            // starts it again.
            _timer.Enabled = false;
            MessageBox.Show(this, L.Server(ex.Message), "MiteRa", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void Display(CampaignDetail d)
    {
        var c = d.Campaign;
        _title.Text = L.CampaignName(c.Name);

        _info.SuspendLayout();
        // The grid is emptied and rebuilt on every reload. With four columns, each row of the grid
        // holds two label/value pairs.
        _info.Controls.Clear();
        Row("Created:", c.Created);
        Row("Status:", L.State(c.Status), c.Status == "running" ? Accent : null);
        Row("Started by:", c.CreatedBy.Length > 0 ? c.CreatedBy : "—");
        Row("IP:", c.CreatedIp.Length > 0 ? c.CreatedIp : "—");
        Row("Recipients:", c.Total.ToString());
        // The value turns red as soon as one message has failed.
        Row("Sent / failed / pending:", $"{c.Sent} / {c.Failed} / {c.Pending}", c.Failed > 0 ? Bad : null);
        if (c.Channel == "email")
            Row("Sent as:", "Email");
        _info.ResumeLayout();

        if (c.Channel == "email")
        {
            var files = d.Files ?? [];
            // Each attachment size is divided by 1024 and never shown below 1 KB.
            _text.Text = L.T("Subject:") + " " + c.Text
                + (files.Count > 0 ? "\r\n\r\n" + L.F("Attachments: {0}", string.Join(", ", files.Select(f => $"{f.Name} ({Math.Max(1, f.Size / 1024)} KB)"))) : "");
            _counter.Text = L.T("Email · one message per address");
        }
        else
        {
            // The multiline TextBox needs \r\n to break lines, so bare \n from the server is
            // converted.
            _text.Text = c.Text.Replace("\n", "\r\n");
            _counter.Text = SmsText.Describe(c.Text);
        }
        // Cancelling is only offered while something is still unsent, and each reload updates
        // this.
        _cancel.Enabled = c.Pending > 0;
        FillList();
    }

    private void FillList()
    {
        if (_data is null)
            return;
        var query = _data.Recipients.AsEnumerable();
        query = _show.SelectedIndex switch
        {
            1 => query.Where(r => r.Status == "sent"),
            2 => query.Where(r => r.Status == "failed"),
            3 => query.Where(r => r.Status == "pending"),
            4 => query.Where(r => r.Status == "cancelled"),
            _ => query,
        };
        // A search made only of spaces counts as no search.
        var search = _search.Text.Trim();
        if (search.Length > 0)
            query = query.Where(r => CultureInfo.GetCultureInfo("el-GR").CompareInfo.IndexOf(r.Number + " " + r.Name, search, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0);

        _list.BeginUpdate();
        _list.Items.Clear();
        // Failed rows are red, and pending or cancelled rows are grey.
        _list.Items.AddRange(query.Select(r => new ListViewItem([r.Number, r.Name, L.State(r.Status), r.SentAt, r.Attempts.ToString(), r.Error]) { ForeColor = r.Status == "failed" ? Bad : r.Status is "pending" or "cancelled" ? SystemColors.GrayText : SystemColors.WindowText }).ToArray());
        _list.EndUpdate();
    }

    private async Task CancelNow()
    {
        // Rechecks the last loaded data, so clicking does nothing once nothing is pending.
        if (_data is not { Campaign.Pending: > 0 } data)
            return;
        // The prompt shows the pending count as last loaded, which may be a few seconds old.
        if (MessageBox.Show(this, L.F("Cancel \"{0}\"? {1} unsent message(s) will not be sent.", L.CampaignName(data.Campaign.Name), data.Campaign.Pending), "MiteRa", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
            return;
        try
        {
            await _api.CancelCampaign(_id);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or ApiException)
        {
            MessageBox.Show(this, L.Server(ex.Message), "MiteRa", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        // Reloads whether or not the cancel succeeded, so the form shows the server's real state.
        await Reload();
    }

    /// <summary>
    /// Adds a grey translated label and then its untranslated value. A null color falls back to the
    /// normal text colour.
    /// </summary>
    private void Row(string label, string value, Color? color = null)
    {
        _info.Controls.Add(new Label { Text = L.T(label), AutoSize = true, ForeColor = SystemColors.GrayText, Margin = new Padding(0, 2, 8, 2) });
        _info.Controls.Add(new Label { Text = value, AutoSize = true, ForeColor = color ?? SystemColors.ControlText, Margin = new Padding(0, 2, 30, 2) });
    }
}
