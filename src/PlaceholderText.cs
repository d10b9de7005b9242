namespace MiteRa.Desktop;

/// <summary>net48's TextBox has no PlaceholderText: a grey label inside the box stands in while it is empty.</summary>
public static class PlaceholderTextExtension
{
    extension(TextBox box)
    {
        public string PlaceholderText
        {
            get => box.Controls.OfType<Label>().FirstOrDefault()?.Text ?? "";
            set
            {
                var hint = new Label { Text = value, AutoSize = true, ForeColor = SystemColors.GrayText, BackColor = SystemColors.Window, Location = new Point(1, 1), Cursor = Cursors.IBeam, Visible = box.TextLength == 0 };
                hint.Click += (_, _) => box.Focus();
                box.TextChanged += (_, _) => hint.Visible = box.TextLength == 0;
                box.Controls.Add(hint);
            }
        }
    }
}
