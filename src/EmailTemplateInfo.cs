namespace MiteRa.Desktop;

/// <summary>An email content library item.</summary>
public sealed record EmailTemplateInfo(long Id, string Name, string Subject, string Updated, string UpdatedBy, int Files, long Bytes);
