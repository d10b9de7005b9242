/*
 * Holds the palette and fonts shared by the desktop windows, plus three helpers that restyle
 * WinForms controls. Style and StyleGroupList switch a control to owner drawing and attach a
 * DrawItem handler, so each call on the same control adds another handler and each item is painted
 * once per handler. Apply only recolours buttons that are already in the control tree when it
 * runs, so it has to be called after they are added.
 */
namespace MiteRa.Desktop;

/// <summary>The colours and fonts of every window, and the styling of tabs, buttons and the group list.</summary>
public static class Theme
{
    public static readonly Color Brand = Color.FromArgb(0, 121, 107);
    public static readonly Color Page = Color.FromArgb(250, 250, 250);
    public static readonly Color Strip = Color.FromArgb(236, 239, 241);
    public static readonly Color Text = Color.FromArgb(33, 33, 33);
    public static readonly Color Panel = Color.FromArgb(245, 247, 248);
    public static readonly Color DotOk = Color.FromArgb(46, 125, 50);
    public static readonly Color DotBad = Color.FromArgb(198, 40, 40);
    public static readonly Color DotWarn = Color.FromArgb(249, 168, 37);
    public static readonly Color Update = Color.FromArgb(230, 81, 0);
    public static readonly Color UpdatePulse = Color.FromArgb(255, 152, 0);

    public static readonly Font Body = new("Segoe UI", 9.75f);
    public static readonly Font Heading = new("Segoe UI", 9.75f, FontStyle.Bold);

    // The Windows icon font of the tab glyphs; where it is missing the tabs show their text only.
    private static readonly Font? Glyphs = new Font("Segoe MDL2 Assets", 11f) is { Name: "Segoe MDL2 Assets" } f ? f : null;

    /// <summary>Draws each tab with the glyph in its Tag before its text.</summary>
    public static void Style(TabControl tabs)
    {
        tabs.DrawMode = TabDrawMode.OwnerDrawFixed;
        // Widens every tab so there is room for the 22-pixel glyph column drawn in front of the
        // text; without the icon font the tabs keep their size.
        if (Glyphs is not null) tabs.Padding = new Point(tabs.Padding.X + 12, tabs.Padding.Y);
        tabs.DrawItem += (_, e) =>
        {
            var page = tabs.TabPages[e.Index];
            bool selected = e.Index == tabs.SelectedIndex;
            // Owner drawing paints nothing by itself, so the whole tab is filled first: the page
            // colour for the selected tab, the strip colour for the rest.
            using (var back = new SolidBrush(selected ? Page : Strip)) e.Graphics.FillRectangle(back, e.Bounds);
            var color = selected ? Brand : Text;
            var r = e.Bounds;
            const TextFormatFlags flags = TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix;
            // A page whose Tag is not a string, or a machine without the icon font, gets its text
            // centred across the full tab.
            if (Glyphs is not null && page.Tag is string glyph)
            {
                TextRenderer.DrawText(e.Graphics, glyph, Glyphs, new Rectangle(r.X + 4, r.Y, 22, r.Height), color, flags);
                // The text box starts 22 pixels further right and is 22 narrower. For bounds X=0
                // and Width=100, the glyph sits in 4..26 and the text is centred in 22..100.
                r = new Rectangle(r.X + 22, r.Y, r.Width - 22, r.Height);
            }
            TextRenderer.DrawText(e.Graphics, page.Text, selected ? Heading : tabs.Font, r, color, flags);
        };
    }

    /// <summary>Colours the buttons tagged primary, danger or update, in the control and all it holds.</summary>
    public static void Apply(Control root, int dpi)
    {
        foreach (Control c in root.Controls)
        {
            // Only a Button whose Tag is one of these three strings is changed; any other control
            // is only searched for children.
            if (c is Button b && b.Tag is "primary" or "danger" or "update")
            {
                b.FlatStyle = FlatStyle.Flat;
                b.FlatAppearance.BorderSize = 0;
                // A Tag of "update" falls to the default arm.
                b.BackColor = b.Tag switch { "primary" => Brand, "danger" => DotBad, _ => Update };
                b.ForeColor = Color.White;
                // Scales a 30-pixel minimum height from 96 dpi. At 144 dpi this gives 30*144/96 =
                // 45. At 120 dpi the integer division gives 3600/96 = 37.
                b.MinimumSize = new Size(0, 30 * dpi / 96);
            }
            // Recurses into every child, including the buttons themselves, so buttons inside
            // panels or group boxes are reached too.
            Apply(c, dpi);
        }
    }

    /// <summary>Draws each group as its name with its count on the right.</summary>
    public static void StyleGroupList(ListBox list, Func<object, (string Name, string Count)> parts)
    {
        list.DrawMode = DrawMode.OwnerDrawFixed;
        // Ten pixels taller than the font, so the vertically centred text has about 5 pixels above
        // and below it.
        list.ItemHeight = list.Font.Height + 10;
        list.DrawItem += (_, e) =>
        {
            // DrawItem can arrive with index -1, for example for an empty list, and there is no
            // item to read then.
            if (e.Index < 0) return;
            bool selected = (e.State & DrawItemState.Selected) != 0;
            using (var back = new SolidBrush(selected ? Brand : list.BackColor)) e.Graphics.FillRectangle(back, e.Bounds);
            // The caller decides how an item splits into a name and a count, so the list can hold
            // any object type.
            var (name, count) = parts(list.Items[e.Index]);
            // Insets both strings 8 pixels from each side of the row. The name is left-aligned and
            // cut with an ellipsis; the count is right-aligned in the same box.
            var r = new Rectangle(e.Bounds.X + 8, e.Bounds.Y, e.Bounds.Width - 16, e.Bounds.Height);
            TextRenderer.DrawText(e.Graphics, name, list.Font, r, selected ? Color.White : Text,
                TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            TextRenderer.DrawText(e.Graphics, count, list.Font, r, selected ? Color.White : SystemColors.GrayText,
                TextFormatFlags.VerticalCenter | TextFormatFlags.Right);
        };
    }
}
