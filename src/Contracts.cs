namespace MiteRa.Desktop;

/// <summary>One individual file stored in an email template.</summary>
public sealed record CampaignFile(string Name, int Size);
/// <summary>The backend's view of the configured email transport.</summary>
public sealed record EmailStatus(
    bool Ok,
    string Mode,
    string From,
    string FromName,
    string Problem,
    int MaxBytes);

/// <summary>A base64 file uploaded into an email template.</summary>
public sealed record EmailFile(string FileName, string ContentType, string Data);
