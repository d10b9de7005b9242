/*
 * Positional records for a page of contacts, contact groups, messages and campaigns, compared by
 * value.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace MiteRa.Desktop;

public sealed record ContactPage(int Total, List<Contact> Items);

public sealed record Group(long Id, string Name, string Created, int Count);

/// <summary>
/// By and Channel are optional, so omitting them yields "" and "sms".
/// </summary>
public sealed record Message(
    long Id, long Ver, string Ts, string Direction, string Number, string Name, string Text, string Status,
    long? CampaignId, string Extra, string By = "", string Channel = "sms");

/// <summary>
/// CreatedBy and CreatedIp default to "" and Channel to "sms" when omitted.
/// </summary>
public sealed record Campaign(
    long Id, string Name, string Text, string Created, string Status, int Total, int Sent, int Failed, int Pending,
    string CreatedBy = "", string CreatedIp = "", string Channel = "sms");
