namespace MiteRa.Desktop;

/// <summary>The email settings in the form the front end expects.</summary>
public sealed record EmailSettings(
    string Mode, string From, string FromName, string Company, string Tenant,
    string ClientId, bool SecretSet, bool SaveToSent, string Host, string Port,
    bool Ssl, string User, bool PasswordSet);

/// <summary>The result of a connection test.</summary>
public sealed record TestResult(bool Ok, string Message);

/// <summary>A preview of a template as text, subject and HTML.</summary>
public sealed record Preview(string Text, string Subject, string Html);

/// <summary>The result of the update check.</summary>
public sealed record DesktopUpdate(bool Available, string Version, string FileName, long Size);

/// <summary>One line of the activity log.</summary>
public sealed record AuditEntry(long Id, string Ts, string User, string Machine, string Ip, string App, string Action, string Details);
