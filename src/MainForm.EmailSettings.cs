/*
 * Sets up the main window's shared appearance values, builds the sender-email settings dialog and
 * routes window, tray and timer events. The version string comes from the assembly's informational
 * version attribute, and the status colors, brand color and icons are read once from Theme and the
 * icon makers. ShowEmailSettings loads the stored settings from _api first and then builds three
 * field grids, a text box of prerequisites and a button bar, all prefilled from those settings.
 * OnFirstShown runs the startup sequence in a fixed order. The remaining handlers mark viewed
 * items read, open the inbox or animate the update button.
 */
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace MiteRa.Desktop;

public sealed partial class MainForm : Form
{
    public static readonly Icon AppIcon = MakeIcon(0);

    /// <summary>
    /// Splitting on '+' drops any build metadata, so "1.4.2+abc" becomes "v1.4.2". If the attribute
    /// is missing, the value is "v?".
    /// </summary>
    private static readonly string Version = "v" + (typeof(MainForm).Assembly
        .GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)
        .OfType<AssemblyInformationalVersionAttribute>()
        .FirstOrDefault()?.InformationalVersion ?? "?").Split('+')[0];

    private static readonly Color Ok = Theme.DotOk;

    private static readonly Color Bad = Theme.DotBad;

    private static readonly Color Warn = Theme.DotWarn;

    private static readonly Color Accent = Theme.Brand;

    private static readonly Icon TrayIcon = MakeTrayIcon(0);

    /// <summary>
    /// Greek labels for contact fields.
    /// </summary>
    private static readonly string[] MessageFields =
    [
        "Όνομα", "Κωδικός", "ΑΦΜ", "Κινητό", "Email", "Διεύθυνση", "Πόλη", "Περιοχή", "ΤΚ", "Νομός",
        "Επάγγελμα", "Κατηγορία", "Υπόλοιπο", "Τελευταία αγορά", "Σύνολο αγορών",
    ];

    /// <summary>
    /// Sort keys for contacts.
    /// </summary>
    private static readonly string[] ContactSortKeys =
    [
        "name", "number", "customerType", "personGroup", "profession", "city", "area", "prefecture",
        "lastPurchase", "purchases", "totalAmount", "balance", "gdpr", "email", "afm", "code", "source",
    ];

    /// <summary>
    /// Compares strings using Greek culture rules.
    /// </summary>
    private static readonly CompareInfo GreekCompare = CultureInfo.GetCultureInfo("el-GR").CompareInfo;

    /// <summary>
    /// The settings are awaited before any control exists, so every field starts from the stored
    /// values. The form is disposed when ShowDialog returns.
    /// </summary>
    private async Task ShowEmailSettings()
    {
        var dialog = new EmailSettingsPage { Owner = this };
        var settings = await _api.EmailSettings();
        using var form = new Form
        {
            Text = L.T("Sender email"),
            Size = new Size(760, 700),
            StartPosition = FormStartPosition.CenterParent,
            Font = Font,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = false,
            Icon = AppIcon,
        };

        // Any mode other than exactly "smtp", including null or empty, selects Microsoft 365.
        // Exactly one of the two buttons is checked.
        dialog.M365 = new RadioButton { Text = "Microsoft 365", AutoSize = true, Checked = settings.Mode != "smtp" };
        dialog.Smtp = new RadioButton { Text = "SMTP", AutoSize = true, Checked = settings.Mode == "smtp" };
        var modes = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        modes.Controls.Add(dialog.M365);
        modes.Controls.Add(dialog.Smtp);

        var common = FormGrid();
        dialog.From = new TextBox { Width = 300, Text = settings.From, PlaceholderText = "newsletter@…" };
        dialog.FromName = new TextBox { Width = 300, Text = settings.FromName };
        dialog.Company = new TextBox { Width = 300, Text = settings.Company };
        Field(common, "Send with:", modes);
        Field(common, "Sender address:", dialog.From);
        Field(common, "Sender name:", dialog.FromName);
        Field(common, "Company (unsubscribe line):", dialog.Company);

        dialog.GraphPanel = FormGrid();
        dialog.Tenant = new TextBox { Width = 320, Text = settings.Tenant };
        dialog.Client = new TextBox { Width = 320, Text = settings.ClientId };
        // The saved secret is never loaded into the box. The placeholder says an empty box keeps
        // it. When no secret is set, L.T is called with an empty string.
        dialog.Secret = new TextBox
        {
            Width = 320,
            UseSystemPasswordChar = true,
            PlaceholderText = L.T(settings.SecretSet ? "saved (leave empty to keep it)" : ""),
        };
        dialog.SaveToSent = new CheckBox { Text = L.T("Keep a copy in Sent Items"), AutoSize = true, Checked = settings.SaveToSent };
        Field(dialog.GraphPanel, "Tenant ID:", dialog.Tenant);
        Field(dialog.GraphPanel, "Client ID:", dialog.Client);
        Field(dialog.GraphPanel, "Client secret:", dialog.Secret);
        Field(dialog.GraphPanel, "", dialog.SaveToSent);

        dialog.SmtpPanel = FormGrid();
        dialog.Host = new TextBox { Width = 300, Text = settings.Host };
        dialog.Port = new TextBox { Width = 80, Text = settings.Port };
        dialog.Ssl = new CheckBox { Text = "TLS / SSL", AutoSize = true, Checked = settings.Ssl };
        dialog.User = new TextBox { Width = 300, Text = settings.User };
        // Works like the secret box: the stored password is shown only as a "saved" placeholder.
        dialog.Password = new TextBox
        {
            Width = 300,
            UseSystemPasswordChar = true,
            PlaceholderText = L.T(settings.PasswordSet ? "saved (leave empty to keep it)" : ""),
        };
        Field(dialog.SmtpPanel, "SMTP server:", dialog.Host);
        Field(dialog.SmtpPanel, "Port:", dialog.Port);
        Field(dialog.SmtpPanel, "", dialog.Ssl);
        Field(dialog.SmtpPanel, "User name:", dialog.User);
        Field(dialog.SmtpPanel, "Password:", dialog.Password);

        dialog.MicrosoftPrerequisites = L.T("What is needed for Microsoft 365:") + "\r\n"
            + L.T("• A mailbox for the campaigns, e.g. a shared mailbox newsletter@your-company.gr.") + "\r\n"
            + L.T("• An app in Microsoft Entra with the Mail.Send permission (and Mail.ReadWrite, to read replies and «ΔΙΑΓΡΑΦΗ»), limited to that mailbox only.") + "\r\n"
            + L.T("• Its Tenant ID, Client ID and a Client secret, entered here. SYRALIO sets these up with a script run by a Microsoft 365 administrator.");
        dialog.SmtpPrerequisites = L.T("What is needed for SMTP:") + "\r\n"
            + L.T("• An email account with SMTP: server, port (587 with TLS or 465), user name and password.") + "\r\n"
            + L.T("• A provider that allows bulk sending. With SMTP the replies and «ΔΙΑΓΡΑΦΗ» are not read automatically.");
        // The box starts with the Microsoft 365 text, whatever mode is checked.
        dialog.PrerequisitesBox = Prerequisites(dialog.MicrosoftPrerequisites);

        var bar = Bar();
        bar.Dock = DockStyle.Bottom;
        dialog.TestTo = new TextBox { Width = 240, PlaceholderText = L.T("your email address") };
        var save = new Button { Text = L.T("Save"), AutoSize = true, Tag = "primary" };
        var test = new Button { Text = L.T("Send test email"), AutoSize = true };
        var close = new Button { Text = L.T("Close"), AutoSize = true, DialogResult = DialogResult.Cancel };
        bar.Controls.AddRange(
        [
            save,
            new Label { Text = L.T("Test to:"), AutoSize = true, Padding = new Padding(16, 6, 0, 0) },
            dialog.TestTo,
            test,
            close,
        ]);

        // Only M365 is subscribed. Both radio buttons share one FlowLayoutPanel, so checking
        // either one changes M365's state and fires this handler in both directions.
        dialog.M365.CheckedChanged += dialog.ModeChanged;
        save.Click += dialog.SaveClick;
        test.Click += dialog.TestClick;

        form.Controls.AddRange([dialog.SmtpPanel, dialog.GraphPanel, common, dialog.PrerequisitesBox, bar]);
        form.CancelButton = close;
        // Called after every panel is added and before theming, so the starting mode's layout is
        // in place when the form first shows.
        dialog.ShowMode();
        Theme.Apply(form, DeviceDpi);
        form.ShowDialog(this);
    }

    /// <summary>
    /// Marks items read before the tab-specific refresh is awaited.
    /// </summary>
    private async void OnTabsSelected(object? sender, EventArgs e)
    {
        MarkReadIfViewing();
        await OnTabShown();
    }

    private void OnViewActivated(object? sender, EventArgs e)
    {
        MarkReadIfViewing();
    }

    private void OnViewRestored(object? sender, EventArgs e)
    {
        MarkReadIfViewing();
    }

    private void OnTrayMouseClick(object? sender, MouseEventArgs e)
    {
        // Only a left click opens the inbox. Other buttons do nothing here.
        if (e.Button == MouseButtons.Left)
        {
            OpenInbox();
        }
    }

    private void OnTrayOpen(object? sender, EventArgs e)
    {
        OpenInbox();
    }

    private void OnTrayExit(object? sender, EventArgs e)
    {
        Quit("app closed (Exit)");
    }

    private async void OnTimerTick(object? sender, EventArgs e)
    {
        await Poll();
    }

    /// <summary>
    /// With no API key, the settings dialog opens first. Loading then goes ahead whether or not a
    /// key was entered.
    /// </summary>
    private async void OnFirstShown(object? sender, EventArgs e)
    {
        if (string.IsNullOrEmpty(_settings.ApiKey))
        {
            ShowSettings();
        }

        // A failing Hello call is swallowed, so a server that can't be reached does not stop the
        // startup steps below.
        try
        {
            await _api.Hello();
        }
        catch (Exception)
        {
        }

        // Contacts and campaigns load before the first Poll. The poll timer starts only after that
        // Poll has finished.
        await Run(ReloadContacts);
        await Run(ReloadCampaigns);
        await Poll();
        await Run(ReloadGroups);
        _timer.Start();
        await Run(ShowChannel);
        // The first update check runs before the periodic update timer starts.
        await CheckForUpdate();
        _updateTimer.Start();
    }

    private async void OnUpdateTimerTick(object? sender, EventArgs e)
    {
        await CheckForUpdate();
    }

    private async void OnUpdateClick(object? sender, EventArgs e)
    {
        await Run(InstallUpdate);
    }

    /// <summary>
    /// Swaps between two colors on each tick. The pulse pauses while the button is disabled or the
    /// cursor is over it.
    /// </summary>
    private void OnUpdatePulseTick(object? sender, EventArgs e)
    {
        if (!_update.Enabled || _update.ClientRectangle.Contains(_update.PointToClient(Cursor.Position)))
        {
            return;
        }

        _update.BackColor = _update.BackColor == Theme.Update ? Theme.UpdatePulse : Theme.Update;
    }

    /// <summary>
    /// The pulse timer runs only while the button is visible. Hiding it resets the color, so it
    /// never stays on the pulse shade.
    /// </summary>
    private void OnUpdateVisibleChanged(object? sender, EventArgs e)
    {
        _updatePulse.Enabled = _update.Visible;
        if (!_update.Visible)
        {
            _update.BackColor = Theme.Update;
        }
    }

    private void OnUpdateNoticeClick(object? sender, EventArgs e)
    {
        // A click does nothing unless the update button is showing. Otherwise the inbox opens
        // first and focus then moves to that button.
        if (_update.Visible)
        {
            OpenInbox();
            _update.Focus();
        }
    }

    private sealed partial class EmailSettingsDialog
    {
        /// <summary>
        /// Each control field starts as null! and must be assigned before the class uses it.
        /// </summary>
        public MainForm Main = null!;

        public RadioButton M365 = null!;

        public RadioButton Smtp = null!;

        public TextBox From = null!;

        public TextBox FromName = null!;

        public TextBox Company = null!;

        public TableLayoutPanel MicrosoftGrid = null!;

        public TextBox Tenant = null!;

        public TextBox Client = null!;

        public TextBox Secret = null!;

        public CheckBox SaveToSent = null!;

        public TableLayoutPanel SmtpGrid = null!;

        public TextBox Host = null!;

        public TextBox Port = null!;

        public CheckBox Ssl = null!;

        public TextBox User = null!;

        public TextBox Password = null!;

        /// <summary>
        /// The prerequisite texts default to empty strings, not null.
        /// </summary>
        public string MicrosoftPrerequisites = "";

        public string SmtpPrerequisites = "";

        public Control PrerequisitesBox = null!;

        public TextBox TestTo = null!;
    }
}
