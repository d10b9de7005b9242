/*
 * Declares two immutable records, one for a contact's identity, address, ERP and purchase data and
 * one for an email opt-out entry.
 */
namespace MiteRa.Desktop;

/// <summary>
/// Only EmailOptOut and Balance have defaults (empty string and null), so callers may omit them;
/// dates are held as strings.
/// </summary>
public sealed record Contact(long Id, string Number, string Name, string Afm, string Source, string Origin, bool Active,
    string FirstSeen, string Code, string Email, string CustomerType, string PersonGroup, string PersonCategory,
    string Profession, string Sex, string PersonKind, string Address, string City, string Area, string Zip,
    string Prefecture, string Region, bool ErpActive, string GdprDate, string FirstPurchase, string LastPurchase,
    int Purchases, decimal TotalAmount, string EmailOptOut = "", decimal? Balance = null);

public sealed record OptOut(string Email, string Ts, string Source, string Note, string Name);
