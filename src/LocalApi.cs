using System.Text.Json;
using System.Web;
using ClosedXML.Excel;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Mammoth;

namespace MiteRa.Desktop;

/// <summary>Die E-Mail-Einstellungen in der Form, wie das Frontend sie erwartet.</summary>
public sealed record EmailSettings(
    string Mode, string From, string FromName, string Company, string Tenant,
    string ClientId, bool SecretSet, bool SaveToSent, string Host, string Port,
    bool Ssl, string User, bool PasswordSet);

/// <summary>Ergebnis eines Verbindungstests.</summary>
public sealed record TestResult(bool Ok, string Message);

/// <summary>Vorschau einer Vorlage als Text, Betreff und HTML.</summary>
public sealed record Preview(string Text, string Subject, string Html);

/// <summary>Ergebnis der Auto-Update-Prüfung.</summary>
public sealed record DesktopUpdate(bool Available, string Version, string FileName, long Size);

/// <summary>Eine Zeile des Aktivitätsprotokolls.</summary>
public sealed record AuditEntry(long Id, string Ts, string User, string Machine, string Ip, string App, string Action, string Details);
