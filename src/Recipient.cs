namespace MiteRa.Desktop;

/// <summary>One imported number and where it can be in a campaign's timeline.</summary>
public sealed record Recipient(string Number, string Name, string Status, int Attempts, string Error, string Queued, string SentAt);
