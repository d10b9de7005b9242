namespace MiteRa.Desktop;

/// <summary>
/// The SMS gateway's current settings, without the password: only the <paramref name="PasswordSet"/> flag.
/// </summary>
public sealed record GatewaySettings(string Host, string Username, bool PasswordSet);
