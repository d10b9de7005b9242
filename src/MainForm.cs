/*
 * Main desktop window for a messaging client that talks to a server through `Api`. It shows tabs
 * for Inbox, Outbox, Compose, Contacts, Groups, Campaigns and Audit, and keeps its own tray icon.
 * The constructor builds the tabs and wires events, and the Shown handler then runs a fixed
 * startup sequence: settings if no API key, a hello, contacts, campaigns, a first poll, groups,
 * then the poll timer, the channel and the update check. The unread count drives the Inbox tab
 * title, the tray tooltip and a badge icon, and it is cleared only when the Inbox is actually
 * being looked at. Closing the window hides it to the tray. Only Quit, or a close for any reason
 * other than the user closing it, ends the app, and each of those sends a goodbye that is limited
 * to two seconds.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using ClosedXML.Excel;

namespace MiteRa.Desktop;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Passed to the `Api` built in the constructor, so both read the same settings object.
    /// </summary>
    private ClientSettings _settings;
    private Api _api;
    /// <summary>
    /// Each tick runs Poll every three seconds. The timer is started only after the first Poll in
    /// the Shown handler has been awaited.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 3000 };
    private readonly List<Message> _messages = [];
    private long _ver;
    private bool _polling;
    private bool _firstPoll = true;
    /// <summary>
    /// Count of arrivals the person has not looked at yet. Any nonzero value shows a badge, and
    /// only MarkReadIfViewing resets it to zero.
    /// </summary>
    private int _unread;
    /// <summary>
    /// Visible from construction on, so the app stays reachable after the window is hidden by
    /// closing it.
    /// </summary>
    private readonly NotifyIcon _tray = new() { Icon = TrayIcon, Text = "MiteRa", Visible = true };
    /// <summary>
    /// Badge icon made for the current unread count and owned by this form. ShowUnread disposes it
    /// when it is replaced, and null means the plain TrayIcon is showing.
    /// </summary>
    private Icon? _badgeIcon;
    private List<Group> _groups = [];

    private readonly Panel _dot = new() { Size = new Size(12, 12), Margin = new Padding(0, 9, 0, 0) };
    private readonly Label _status = new() { AutoSize = true, Padding = new Padding(4, 7, 0, 0) };
    private readonly TabControl _tabs = new() { Dock = DockStyle.Fill, Padding = new Point(14, 5) };

    // Inbox + Outbox
    private readonly ListView _inbox = MakeList(("Code", 95), ("Time", 135), ("From", 120), ("Name", 230), ("Message", 600));
    private readonly ListView _outbox = MakeList(("Code", 95), ("Time", 135), ("To", 110), ("Name", 220), ("Status", 95), ("Campaign", 150), ("By", 170), ("Message", 500));
    private readonly TextBox _inDetail = MakeDetail();
    private readonly TextBox _outDetail = MakeDetail();
    private readonly TextBox _inSearch = new() { Width = 220, PlaceholderText = L.T("search") };
    private readonly TextBox _outSearch = new() { Width = 220, PlaceholderText = L.T("search") };

    // Compose
    private readonly RadioButton _toOne = new() { Text = L.T("One number:"), AutoSize = true, Checked = true };
    private readonly RadioButton _toGroups = new() { Text = L.T("Groups:"), AutoSize = true };
    private readonly RadioButton _toFilter = new() { Text = L.T("Filtered contacts:"), AutoSize = true, Enabled = false };
    private readonly Label _filterInfo = new() { AutoSize = true, MaximumSize = new Size(680, 0), ForeColor = SystemColors.GrayText, Padding = new Padding(0, 4, 0, 0), Text = L.T("use «Send to all matching…» in Contacts") };
    private readonly RadioButton _toFile = new() { Text = L.T("Excel file:"), AutoSize = true };
    private readonly Label _fileInfo = new() { AutoSize = true, MaximumSize = new Size(620, 0), ForeColor = SystemColors.GrayText, Padding = new Padding(8, 7, 0, 0), Text = L.T("no file chosen") };
    private RecipientList.Result? _fileList;
    private string _fileName = "";
    // Campaign recipients filtered in the Contacts form.
    private ContactFilter? _campaignFilter;
    private int _campaignFilterCount;
    private readonly TextBox _number = new() { Width = 160 };
    private readonly Label _numberName = new() { AutoSize = true, ForeColor = SystemColors.GrayText, Padding = new Padding(4, 4, 0, 0) };
    private readonly CheckedListBox _groupPick = new() { Width = 420, Height = 150, CheckOnClick = true, IntegralHeight = false };
    private readonly TextBox _campaignName = new() { Width = 420 };
    private readonly TextBox _text = new() { Multiline = true, Width = 680, Height = 170, ScrollBars = ScrollBars.Vertical, Font = new Font("Segoe UI", 10.5f) };
    private readonly Label _counter = new() { AutoSize = true, ForeColor = SystemColors.GrayText };
    private readonly Button _send = new() { Text = L.T("Send"), Width = 160, Height = 38, Tag = "primary" };

    // Email compose
    private readonly RadioButton _chSms = new() { Text = "SMS", AutoSize = true };
    private readonly RadioButton _chEmail = new() { Text = "Email", AutoSize = true, Checked = true };
    private readonly TextBox _subject = new() { Width = 680 };
    private readonly Label _from = new() { AutoSize = true, Padding = new Padding(0, 4, 0, 0) };
    private readonly HtmlEditor _editor = new() { Width = 980, Height = 440 };
    private readonly ListBox _attachList = new() { Width = 520, Height = 76, IntegralHeight = false };
    private readonly Label _attachInfo = new() { AutoSize = true, ForeColor = SystemColors.GrayText, Padding = new Padding(8, 4, 0, 0) };
    private readonly List<(string Path, long Size)> _attachments = [];
    private readonly List<Control> _smsRows = [], _emailRows = [];
    private readonly Label _templateInfo = new() { AutoSize = true, ForeColor = SystemColors.GrayText, Padding = new Padding(8, 7, 0, 0) };
    private string _templateName = "";
    private readonly Label _smsTemplateInfo = new() { AutoSize = true, ForeColor = SystemColors.GrayText, Padding = new Padding(8, 7, 0, 0) };
    private string _smsTemplateName = "";
    private bool _subjectLast;
    private readonly Button _update = new() { AutoSize = true, Tag = "update", Visible = false };
    /// <summary>
    /// Toggles the update button colour every 900 ms. It is enabled only while that button is
    /// visible.
    /// </summary>
    private readonly System.Windows.Forms.Timer _updatePulse = new() { Interval = 900 };
    /// <summary>
    /// 4 × 60 × 60 × 1000 = 14,400,000 ms, so the update check repeats every four hours once
    /// startup has run the first check.
    /// </summary>
    private readonly System.Windows.Forms.Timer _updateTimer = new() { Interval = 4 * 60 * 60 * 1000 };
    private DesktopUpdate? _available;
    private string _updateNotified = "";
    private string _serverDesktopVersion = "";
    private EmailStatus _emailStatus = new(false, "", "", "", "", 2_800_000);
    // Campaign filter counts split by delivery method, so the mode can follow the recipients.
    private int _campaignFilterEmails;

    // Contacts
    private readonly TextBox _cSearch = new() { Width = 170, PlaceholderText = L.T("name, number, ΑΦΜ, email…") };
    private readonly MultiPick _fCustomerType = FilterBox(170), _fPersonGroup = FilterBox(180), _fPersonCategory = FilterBox(160), _fProfession = FilterBox(180),
                               _fSex = FilterBox(90), _fPersonKind = FilterBox(130), _fRegion = FilterBox(150), _fPrefecture = FilterBox(140),
                               _fCity = FilterBox(140), _fArea = FilterBox(140), _fZip = FilterBox(80),
                               // Purchases
                               _pFamily = FilterBox(170), _pSubfamily = FilterBox(170), _pCategory = FilterBox(170), _pBrand = FilterBox(130),
                               _pRange = FilterBox(170), _pStore = FilterBox(160), _nFamily = FilterBox(170);
    private readonly DateTimePicker _pFrom = DateBox(), _pTo = DateBox(), _lpFrom = DateBox(), _lpTo = DateBox();
    private readonly TextBox _minTotal = new() { Width = 70 }, _minBalance = new() { Width = 70 };
    private readonly ComboBox _fGdpr = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120 };
    private readonly CheckBox _fErpActive = new() { Text = L.T("Active in ERP only"), AutoSize = true, Checked = true, Padding = new Padding(6, 4, 0, 0) };
    private readonly CheckBox _fRemoved = new() { Text = L.T("Show removed from ERP"), AutoSize = true, Padding = new Padding(6, 4, 0, 0) };
    private readonly ListView _contacts = MakeList(("Name", 240), ("Mobile", 95), ("Customer type", 150), ("Group", 150), ("Profession", 140), ("City", 110), ("Area", 110), ("Prefecture", 110), ("Last purchase", 95), ("Purchases", 75), ("Spent €", 80), ("Balance", 100), ("GDPR", 85), ("Email", 170), ("ΑΦΜ", 85), ("Code", 70), ("Source", 80));
    private readonly ComboBox _fSource = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 105 };
    private readonly ComboBox _fReach = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120 };
    private readonly Label _cCount = new() { AutoSize = true, Padding = new Padding(8, 6, 0, 0) };
    private readonly Label _cFooter = new() { AutoSize = true, Padding = new Padding(0, 7, 0, 0) };
    private int _cPageIndex;
    /// <summary>
    /// Rows per contacts page, used by PageCount to turn the total into a page count.
    /// </summary>
    private const int _cPageSize = 5000;
    private readonly Button _cFirst = PagerButton("|◀"), _cPrev = PagerButton("◀"), _cNext = PagerButton("▶"), _cLast = PagerButton("▶|");
    /// <summary>
    /// Starts at a single page; the maximum is a page limit, so it only makes sense once a contact
    /// total is known.
    /// </summary>
    private readonly NumericUpDown _cPageBox = new() { Minimum = 1, Maximum = 1, Width = 70, TextAlign = HorizontalAlignment.Center, Margin = new Padding(4, 4, 4, 0) };
    private readonly Label _cPageOf = new() { AutoSize = true, Padding = new Padding(0, 7, 6, 0) };

    private static Button PagerButton(string t) => new() { Text = t, Width = 40, Height = 28, Margin = new Padding(2, 2, 2, 0) };
    private readonly System.Windows.Forms.Timer _cDebounce = new() { Interval = 400 };
    private readonly Dictionary<string, string> _names = new();

    // Amounts in lists follow the UI language's number format.
    private static CultureInfo Money => CultureInfo.GetCultureInfo(L.Greek ? "el-GR" : "en-US");

    // A compose field button offering every customer field; a chosen field is handed to insert.
    private Button FieldMenuButton(Action<string> insert)
    {
        // Each entry in MessageFields becomes a menu item labelled with the field in braces, and a
        // click passes that same braced text to insert.
        var b = new Button { Text = L.T("Customer field ▾"), AutoSize = true };
        var menu = new ContextMenuStrip();
        foreach (var f in MessageFields)
            menu.Items.Add("{" + f + "}", null, (_, _) => insert("{" + f + "}"));
        menu.Items.Add(new ToolStripSeparator());
        // A help item placed after the separator. It explains the fields instead of inserting one.
        menu.Items.Add(L.T("What are customer fields?"), null, (_, _) => Info(L.T("Customer fields are filled in for each recipient when the message is sent: {Όνομα} becomes the customer's name, {Υπόλοιπο} the current balance (e.g. 1.234,56 €), {Τελευταία αγορά} the date of the last purchase, and so on. They work in SMS, in the email subject and message, and in templates. A field the customer does not have stays empty; for numbers or addresses that are not in the contacts only {Όνομα} (from an Excel list) and the number or address are known.")));
        // Opens the menu just under the button, at its bottom-left corner.
        b.Click += (_, _) => menu.Show(b, new Point(0, b.Height));
        return b;
    }

    // Contacts list paging
    private int PageCount => Math.Max(1, (_contactTotal + _cPageSize - 1) / _cPageSize);
    private int _cSortColumn;
    private bool _cSortDesc;

    private string[]? _cHeaders;
    private void ShowSortArrow()
    {
        // Header texts are captured once, before any arrow is added, so later calls rebuild labels
        // from clean text and never stack arrows.
        _cHeaders ??= _contacts.Columns.Cast<ColumnHeader>().Select(h => h.Text).ToArray();
        for (int i = 0; i < _contacts.Columns.Count; i++)
            _contacts.Columns[i].Text = i == _cSortColumn ? _cHeaders[i] + (_cSortDesc ? " ▼" : " ▲") : _cHeaders[i];
    }

    // Groups
    private readonly ListBox _groupList = new() { Dock = DockStyle.Fill, IntegralHeight = false };
    private readonly ListView _members = MakeList(("Name", 280), ("Mobile", 95), ("Customer type", 150), ("City", 110), ("Last purchase", 95), ("ΑΦΜ", 85));
    private readonly Label _gCount = new() { AutoSize = true, Padding = new Padding(8, 6, 0, 0) };

    // Campaigns
    private readonly ListView _campaigns = MakeList(("#", 45), ("Created", 135), ("Name", 200), ("Status", 95), ("Total", 60), ("Sent", 80), ("Failed", 75), ("Pending", 85), ("Started by", 170), ("IP", 105), ("Message", 400));
    private readonly CheckBox _showSingles = new() { Text = L.T("Show single messages"), AutoSize = true, Padding = new Padding(8, 4, 0, 0) };

    private bool _exiting;
    private bool _hintShown;

    // Audit
    private readonly ListView _audit = MakeList(("Time", 135), ("User", 170), ("Computer", 120), ("IP", 105), ("Action", 150), ("Details", 650));
    private readonly TextBox _aDetail = MakeDetail();
    private readonly TextBox _aSearch = new() { Width = 260, PlaceholderText = L.T("user, computer, IP, number, text…") };
    private readonly System.Windows.Forms.Timer _aDebounce = new() { Interval = 400 };
    private readonly Dictionary<long, string> _campaignNames = new();
    private bool _refillingFacets;
    private string _facetFamily = "\0", _facetSubfamily = "\0";

    private List<Contact> _contactRows = [];
    private int _contactTotal;
    private bool _cPaging;
    private string _testTarget = "";


    /// <summary>
    /// Controls must exist before the tabs are built. Theme.Apply runs after every page is added so
    /// it reaches all of them.
    /// </summary>
    public MainForm(ClientSettings settings)
    {
        _settings = settings;
        _api = new Api(_settings);
        Text = "MiteRa " + Version;
        Icon = AppIcon;
        Font = Theme.Body;
        BackColor = Theme.Page;
        AutoScaleMode = AutoScaleMode.Font;
        Size = new Size(1200, 760);
        MinimumSize = new Size(860, 540);
        StartPosition = FormStartPosition.CenterScreen;

        BuildHeader();
        _tabs.TabPages.Add(BuildMessagesTab(L.T("Inbox"), _inbox, _inDetail, _inSearch, inbox: true));
        _tabs.TabPages.Add(BuildMessagesTab(L.T("Outbox"), _outbox, _outDetail, _outSearch, inbox: false));
        _tabs.TabPages.Add(BuildComposeTab());
        _tabs.TabPages.Add(BuildContactsTab());
        _tabs.TabPages.Add(BuildGroupsTab());
        _tabs.TabPages.Add(BuildCampaignsTab());
        _tabs.TabPages.Add(BuildAuditTab());
        // Every tab carries its Fluent icon glyph in its Tag.
        foreach (var (page, glyph) in _tabs.TabPages.Cast<TabPage>().Zip(new[] { "\uE715", "\uE8BD", "\uE724", "\uE77B", "\uE902", "\uE789", "\uE81C" }))
            page.Tag = glyph;
        Theme.Style(_tabs);
        Theme.Apply(this, DeviceDpi);
        _tabs.SelectedIndex = 3;   // Contacts — the page you open first
        // Marks arrivals read before awaiting OnTabShown, so switching to the Inbox clears the
        // badge at once.
        _tabs.SelectedIndexChanged += async (_, _) => { MarkReadIfViewing(); await OnTabShown(); };
        // ViewingInbox depends on focus and minimized state, so activation and resizing check it
        // again as well as tab changes.
        Activated += (_, _) => MarkReadIfViewing();
        Resize += (_, _) => MarkReadIfViewing();

        // Only a left click opens the Inbox; a right click brings up the context menu assigned
        // below.
        _tray.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) OpenInbox(); };
        var tray = new ContextMenuStrip();
        tray.Items.Add(L.T("Open MiteRa"), null, (_, _) => OpenInbox());
        tray.Items.Add(new ToolStripSeparator());
        tray.Items.Add(L.T("Exit"), null, (_, _) => Quit());
        _tray.ContextMenuStrip = tray;

        _timer.Tick += async (_, _) => await Poll();
        Shown += async (_, _) =>
        {
            // Without an API key the settings dialog comes first, so the calls that follow can use
            // whatever key it leaves in place.
            if (string.IsNullOrEmpty(_settings.ApiKey)) ShowSettings();
            try { await _api.Hello(); } catch { }   // announce the start; later failures are reported normally
            // Each load is awaited in turn, so the steps run strictly one after another.
            await Run(ReloadContacts);
            await Run(ReloadCampaigns);   // loaded before Inbox becomes visible, so campaign names resolve
            await Poll();
            await Run(ReloadGroups);
            // Polling becomes periodic only after the first Poll has been awaited, so a tick
            // cannot start during that first poll.
            _timer.Start();
            await Run(ShowChannel);
            await CheckForUpdate();
            // The four-hour timer is started only after the first check has finished.
            _updateTimer.Start();
        };
        _updateTimer.Tick += async (_, _) => await CheckForUpdate();
        _update.Click += async (_, _) => await Run(InstallUpdate);
        _updatePulse.Tick += (_, _) =>
        {
            if (!_update.Enabled || _update.ClientRectangle.Contains(_update.PointToClient(Cursor.Position))) return; // hovering stays still
            // Alternates between the two update colours on each tick, producing the pulse.
            _update.BackColor = _update.BackColor == Theme.Update ? Theme.UpdatePulse : Theme.Update;
        };
        _update.VisibleChanged += (_, _) =>
        {
            // The pulse runs only while the button is visible.
            _updatePulse.Enabled = _update.Visible;
            // Hiding the button resets its colour, so it cannot be left on the pulse shade.
            if (!_update.Visible) _update.BackColor = Theme.Update;
        };
        _tray.BalloonTipClicked += (_, _) =>
        {
            if (_update.Visible) { OpenInbox(); _update.Focus(); }   // the balloon announces this, so take them to it
        };
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only the user closing the window, outside Quit, is turned into a hide. Other close
        // reasons, such as Windows shutting down, go ahead.
        if (e.CloseReason == CloseReason.UserClosing && !_exiting)
        {
            // Cancelling keeps the process, the poll timer and the tray icon alive.
            e.Cancel = true;
            Hide();
            // The explanatory balloon appears at most once per run.
            if (!_hintShown)
            {
                _hintShown = true;
                _tray.ShowBalloonTip(4000, L.T("MiteRa is still running"),
                    L.T("New SMS still show on the tray icon. Right-click the icon → Exit to quit."), ToolTipIcon.Info);
            }
        }
        base.OnFormClosing(e);
    }

    // User-requested quit. Every other ending — window gone, Windows shutting down — says goodbye
    // on its own, so only a process that died without warning shows up unlabelled.
    private void Quit(string reason = "app closed (Exit)")
    {
        // Set first, so any close handling that runs during exit neither hides the window nor
        // sends a second goodbye.
        _exiting = true;
        SayBye(reason);
        NewSmsPopup.Dismiss();
        _tray.Visible = false;
        // The tray icon is hidden and disposed before Environment.Exit, so it does not linger in
        // the notification area.
        _tray.Dispose();
        Environment.Exit(0);   // close + timers + tray are all done
    }

    // Bounded and best effort: never block shutdown, never let the goodbye fail the exit.
    private void SayBye(string reason)
    {
        // Running Bye on the thread pool keeps the wait from depending on the UI thread.
        // Wait(2000) caps the delay at two seconds and ignores a timeout result, and the catch
        // swallows any exception, including one the wait rethrows.
        try { Task.Run(() => _api.Bye(reason)).Wait(2000); } catch { }
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // A Windows shutdown or sign-out gets its own reason text; any other close sends the plain
        // one.
        if (!_exiting)   // Exit already said goodbye with the user's reason
            SayBye(e.CloseReason == CloseReason.WindowsShutDown
                ? "Windows shutdown / sign-out" : "app closed");
        NewSmsPopup.Dismiss();
        _tray.Visible = false;
        _tray.Dispose();
        base.OnFormClosed(e);
    }

    /// <summary>
    /// All four conditions must hold. For example, a window that is shown but minimized, or one
    /// whose focus is in another app, does not count as viewing.
    /// </summary>
    private bool ViewingInbox => Visible && ContainsFocus && WindowState != FormWindowState.Minimized && _tabs.SelectedIndex == 0;

    // The unread badge clears when the person is actually looking at the arrivals, not merely
    // when a tab is selected.
    private void MarkReadIfViewing()
    {
        // Returns early when nothing is unread or nobody is looking, so the badge is not rebuilt
        // needlessly.
        if (_unread == 0 || !ViewingInbox) return;
        _unread = 0;
        // The new-message popup goes away together with the badge.
        NewSmsPopup.Dismiss();
        ShowUnread();
    }

    public void OpenInbox()
    {
        // Restores a window hidden to the tray or minimized and brings it to the front before
        // choosing the Inbox tab.
        Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
        _tabs.SelectedIndex = 0;
        // Called explicitly because selecting tab 0 when it is already selected raises no
        // SelectedIndexChanged.
        MarkReadIfViewing();
    }

    // ── Tray badge ──────────────────────────────────────

    private void ShowUnread()
    {
        // The tab title carries the count, for example "Inbox (3 new)", and goes back to plain
        // "Inbox" at zero.
        _tabs.TabPages[0].Text = _unread > 0 ? L.F("Inbox ({0} new)", _unread) : L.T("Inbox");
        _tray.Text = _unread > 0 ? "MiteRa – " + L.NewMessages(_unread) : "MiteRa";
        // The new icon is assigned before the old one is disposed, so the tray never holds a
        // disposed icon.
        var old = _badgeIcon;
        // At zero unread no badge is built and the plain TrayIcon is shown instead.
        _badgeIcon = _unread > 0 ? MakeTrayIcon(_unread) : null;
        _tray.Icon = _badgeIcon ?? TrayIcon;
        old?.Dispose();
    }
}
