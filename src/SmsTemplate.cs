namespace MiteRa.Desktop;

/// <summary>One SMS template.</summary>
public sealed record SmsTemplate(long Id, string Name, string Text, string Updated, string UpdatedBy);
