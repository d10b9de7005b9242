/*
 * Three page helpers nested in MainForm handle a test send, the SMS gateway settings and the
 * outgoing email account. Each holds the form controls it reads as public fields, which the owner
 * assigns. Button and open events hand their async work to Owner.Run. The test page fills the
 * chosen preview with one customer's fields and sends it by email, with the owner's attachments,
 * or by SMS. The two settings pages save to the server before asking it to try the saved settings.
 */
namespace MiteRa.Desktop;

public sealed partial class MainForm
{
    /// <summary>The test send: the open preview, filled with one customer's fields, to one address or mobile.</summary>
    private sealed class TestPage
    {
        /// <summary>
        /// Fields initialised with null! must be assigned before any handler runs, while Start,
        /// Current and Who may legitimately stay null.
        /// </summary>
        public MainForm Owner = null!;
        public Contact? Start;
        public TextBox Search = null!;
        public Preview? Current;
        public Contact? Who;
        public TextBox Target = null!;
        /// <summary>
        /// When true, Target is used as an email address for SendEmail. When false, it is
        /// normalised into a mobile number for SendSingle.
        /// </summary>
        public bool Email;
        public Func<Task> Load = null!;

        /// <summary>
        /// Event handlers must be async void to match the delegate, so the awaited work is passed
        /// to Owner.Run instead of being awaited bare.
        /// </summary>
        internal async void SendClick(object? sender, EventArgs e) => await Owner.Run(Send);

        internal async void Opened(object? sender, EventArgs e)
        {
            // The search box is prefilled with the start contact's number, falling back to the
            // name when the number is empty, before Load runs.
            if (Start != null) Search.Text = Start.Number.Length > 0 ? Start.Number : Start.Name;
            await Owner.Run(Load);
        }

        internal async Task Send()
        {
            if (Current == null || Who == null)
            {
                Owner.Info(L.T("Choose a customer first."));
                return;
            }
            string to = Target.Text.Trim();
            if (Email)
            {
                if (!LooksLikeEmail(to))
                {
                    Owner.Info(L.T("Enter an email address."));
                    return;
                }
                // Every attachment is read whole and base64-encoded at send time, so an unreadable
                // file throws here and nothing is sent.
                List<EmailFile> files = Owner._attachments
                    .Select(f => new EmailFile(Path.GetFileName(f.Path), MimeType(f.Path), Convert.ToBase64String(File.ReadAllBytes(f.Path))))
                    .ToList();
                await Owner._api.SendEmail(L.F("Test – {0}", Who.Name), Current.Subject, Current.Html, to, null, null, null, files, null, null);
            }
            else
            {
                // Normalize yields null for input it rejects, which stops the send with a hint
                // instead of calling the API.
                string? mobile = Normalize(to);
                if (mobile == null)
                {
                    Owner.Info(L.T("Enter a Greek mobile (69…)."));
                    return;
                }
                await Owner._api.SendSingle(mobile, L.F("Test – {0}", Who.Name), Current.Text);
            }
            // The trimmed text as typed is remembered, not the normalised mobile, and only after
            // the send call returned without throwing.
            Owner._testTarget = to;
            Owner.Info(L.F("The test was sent to {0}, with the fields of {1}. It appears in the Outbox.", to, Who.Name));
        }
    }

    /// <summary>The SMS gateway settings: saved, then tried by the server.</summary>
    private sealed class GatewayPage
    {
        public MainForm Owner = null!;
        public TextBox Host = null!;
        public TextBox User = null!;
        public TextBox Password = null!;

        internal async void SaveClick(object? sender, EventArgs e) => await Owner.Run(SaveAndTest);

        internal async Task SaveAndTest()
        {
            // An empty password keeps the one the server already has.
            await Owner._api.SaveGatewaySettings(Host.Text.Trim(), User.Text.Trim(), Password.Text.Length > 0 ? Password.Text : null);
            // The test runs after the save completes, so the server tries the values just stored.
            TestResult result = await Owner._api.TestGateway();
            Owner.Info(L.Server(result.Message));
        }
    }

    /// <summary>The outgoing email account: Microsoft 365 or SMTP, saved on the server and tried with a test message.</summary>
    private sealed class EmailSettingsPage
    {
        public MainForm Owner = null!;
        public TableLayoutPanel GraphPanel = null!;
        public RadioButton M365 = null!;
        public TableLayoutPanel SmtpPanel = null!;
        public RadioButton Smtp = null!;
        public Label PrerequisitesBox = null!;
        /// <summary>
        /// These texts are swapped into PrerequisitesBox by ShowMode. They are empty until
        /// assigned.
        /// </summary>
        public string MicrosoftPrerequisites = "";
        public string SmtpPrerequisites = "";
        public TextBox From = null!;
        public TextBox FromName = null!;
        public TextBox Company = null!;
        public TextBox Tenant = null!;
        public TextBox Client = null!;
        public TextBox Secret = null!;
        public CheckBox SaveToSent = null!;
        public TextBox Host = null!;
        public TextBox Port = null!;
        public CheckBox Ssl = null!;
        public TextBox User = null!;
        public TextBox Password = null!;
        public TextBox TestTo = null!;

        /// <summary>
        /// Each panel's visibility follows its own radio button. If neither is checked, both panels
        /// hide and the SMTP text is shown.
        /// </summary>
        internal void ShowMode()
        {
            GraphPanel.Visible = M365.Checked;
            SmtpPanel.Visible = Smtp.Checked;
            PrerequisitesBox.Text = M365.Checked ? MicrosoftPrerequisites : SmtpPrerequisites;
        }

        internal void ModeChanged(object? sender, EventArgs e) => ShowMode();

        internal async Task Save()
        {
            // A port that does not parse as an integer, such as an empty box or "abc", is sent as
            // 587, while "465" is sent as 465. An empty Password becomes null, the same way as the
            // secret.
            await Owner._api.SaveEmailSettings(new
            {
                Mode = M365.Checked ? "graph" : "smtp",
                From = From.Text.Trim(),
                FromName = FromName.Text.Trim(),
                Company = Company.Text.Trim(),
                TenantId = Tenant.Text.Trim(),
                ClientId = Client.Text.Trim(),
                // Empty secrets keep the ones the server already has.
                ClientSecret = Secret.Text.Length > 0 ? Secret.Text : null,
                SaveToSent = SaveToSent.Checked,
                Host = Host.Text.Trim(),
                Port = int.TryParse(Port.Text.Trim(), out int port) ? port : 587,
                Ssl = Ssl.Checked,
                User = User.Text.Trim(),
                Password = Password.Text.Length > 0 ? Password.Text : null,
            });
        }

        internal async void SaveClick(object? sender, EventArgs e) => await Owner.Run(SaveAndReport);

        internal async Task SaveAndReport()
        {
            await Save();
            Owner.Info(L.T("The email settings were saved on the server."));
        }

        internal async void TestClick(object? sender, EventArgs e) => await Owner.Run(SaveAndTest);

        internal async Task SaveAndTest()
        {
            // The address is checked before Save, so a bad test address leaves the server settings
            // untouched. The untrimmed text is checked, but the trimmed text is sent.
            if (!LooksLikeEmail(TestTo.Text))
            {
                Owner.Info(L.T("Enter an email address."));
                return;
            }
            await Save();
            TestResult result = await Owner._api.TestEmail(TestTo.Text.Trim());
            Owner.Info(L.Server(result.Message));
        }
    }
}
