namespace MiteRa.Desktop;

/// <summary>
/// Character counting for one-off SMS, the way the gateway (and the phone) charges it:
/// 160 characters (GSM-7, all Latin) or 70 (Unicode — a single Greek letter counts the whole
/// message as Unicode), with an extended-GSM character taking 2. A long message is split into
/// 153 (GSM) / 67 (Unicode) per segment. The gateway does the actual splitting — this is only
/// the number shown in the composer before sending (and so no one is surprised by the bill).
/// </summary>
public static class SmsText
{
    /// <summary>Basic GSM 7-bit set (GSM 03.38) — one character = one unit.</summary>
    private const string Gsm7 =
        "@£$¥èéùìòÇ\nØø\rÅåΔ_ΦΓΛΩΠΨΣΘΞ" + "ÆæßÉ !\"#¤%&'()*+,-./0123456789:;<=>?" + "¡ABCDEFGHIJKLMNOPQRSTUVWXYZÄÖÑÜ§¿abcdefghijklmnopqrstuvwxyzäöñüà";

    /// <summary>Extended GSM set — each of these takes 2 units (an escape + the character).</summary>
    private const string Gsm7Ext = "^{}\\[~]|€";

    /// <returns>Units used, segments, and whether the text needs Unicode (70-unit) segments.</returns>
    public static (int Chars, int Segments, bool Unicode) Measure(string text)
    {
        // A single character outside both sets switches the whole message to Unicode, where
        // extended characters no longer cost 2.
        bool unicode = text.Any(ch => !Gsm7.Contains(ch) && !Gsm7Ext.Contains(ch));
        // Unicode counts UTF-16 units, so an emoji (a surrogate pair) counts 2.
        int units = unicode ? text.Length : text.Sum(ch => Gsm7Ext.Contains(ch) ? 2 : 1);
        int single = unicode ? 70 : 160, joined = unicode ? 67 : 153;
        // Empty text is 0 segments. Ceiling division: 161 GSM units → (161+152)/153 = 2; 71
        // Unicode units → (71+66)/67 = 2.
        int segments = units == 0 ? 0 : units <= single ? 1 : (units + joined - 1) / joined;
        return (units, segments, unicode);
    }

    /// <summary>«142 chars · 1 SMS · GSM» for the composer line (the whole string is translated).</summary>
    public static string Describe(string text)
    {
        var (chars, segments, unicode) = Measure(text);
        return L.F(unicode ? "{0} chars · {1} SMS · Unicode (Greek): 70 per SMS" : "{0} chars · {1} SMS · GSM: 160 per SMS", chars, segments);
    }
}
