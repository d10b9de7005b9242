namespace MiteRa.Desktop;

/// <summary>One value of a filter field and how many contacts have it.</summary>
public sealed record Facet(string Value, int Count);

/// <summary>What a contact bought of one product line, summed over their receipts.</summary>
public sealed record Purchase(string LastDate, string FirstDate, string Family, string Subfamily, string Category,
    string Brand, string? Range, string Store, int Documents, decimal Amount);

/// <summary>The server's status line; DesktopVersion is the newest desktop build it offers.</summary>
public sealed record Status(string State, string Text, int Contacts, int QueuePending, string? DesktopVersion = null);

/// <summary>One row of an Excel recipient list.</summary>
public sealed record ListRecipient(string Name, string? Number, string? Email);

/// <summary>What was (or was not) bought; a field of several values holds them joined by \n.</summary>
public sealed record PurchaseFilter(string? Family, string? Subfamily, string? Category, string? Brand,
    string? Store, string? From, string? To, string? Range);

/// <summary>Which contacts; every field left null puts no limit.</summary>
public sealed record ContactFilter(string? Search = null, Dictionary<string, string>? Fields = null, bool? ErpActive = null,
    bool? Active = null, string? Source = null, bool? Gdpr = null, string? LastPurchaseFrom = null, string? LastPurchaseTo = null,
    decimal? MinTotal = null, PurchaseFilter? Bought = null, PurchaseFilter? NotBought = null, string? Reach = null,
    decimal? MinBalance = null, string? Number = null);
