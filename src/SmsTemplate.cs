namespace MiteRa.Desktop;

/// <summary>SMS-mall üzrə bir şablon.</summary>
public sealed record SmsTemplate(long Id, string Name, string Text, string Updated, string UpdatedBy);
