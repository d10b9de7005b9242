// Stand-in for the mail transport (Microsoft 365 or SMTP): it sends the pending emails one at a time at a steady
// pace by writing each merged message, with its attachments, as an .eml file into the mail folder (--mail DIR).
using System.Net.Mail;
using System.Text;
using MiteRa.Desktop;

namespace MiteRa.Server;

public sealed class Mail : BackgroundService
{
    public static void Write(string to, string name, string subject, string html, IEnumerable<EmailFile> files)
    {
        using var smtp = new SmtpClient { DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory, PickupDirectoryLocation = S.MailDir };
        using var m = new MailMessage(new MailAddress(S.Email.From, S.Email.FromName), new MailAddress(to, name))
        {
            Subject = subject, Body = html, IsBodyHtml = true, SubjectEncoding = Encoding.UTF8, BodyEncoding = Encoding.UTF8,
        };
        foreach (var f in files)
            m.Attachments.Add(new Attachment(new MemoryStream(Convert.FromBase64String(f.Data)), f.FileName, f.ContentType));
        smtp.Send(m);
    }

    protected override async Task ExecuteAsync(CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            await Task.Delay(300, stop);
            await S.Gate.WaitAsync(stop);
            try
            {
                if (S.NextPending("email") is not { } r) continue;
                string? error = null;
                try { Write(r.To, r.Name, r.Subject, r.Html, r.Camp.Files); }
                catch (FormatException) { error = "Not a valid email address."; }
                catch (Exception e) { error = e.Message; }
                S.Done(r, error);
            }
            finally { S.Gate.Release(); }
        }
    }
}
