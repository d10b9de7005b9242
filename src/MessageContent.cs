using System.Collections.Generic;

namespace MiteRa.Desktop;

/// <summary>
/// The full content of one SMS or email of the log.
/// </summary>
public sealed record MessageContent(
    long Id,
    string Code,
    string Ts,
    string Direction,
    string Channel,
    string Number,
    string Name,
    string Text,
    string Status,
    string Extra,
    string Campaign,
    string By,
    string Html,
    List<string> Attachments);
