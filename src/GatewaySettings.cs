namespace MiteRa.Desktop;

/// <summary>
/// Telefon gateway-i üzrə cari SMS ayarı (şifrəsiz; yalnız <paramref name="PasswordSet"/> bayrağı ilə).
/// </summary>
public sealed record GatewaySettings(string Host, string Username, bool PasswordSet);
