namespace MiteRa.Desktop;

/// <summary>
/// A box to pick several values of a filter field from a drop-down checklist. Nothing picked
/// limits nothing; Changed is raised when the drop-down closes with a different pick.
/// </summary>
public sealed class MultiPick : Button
{
    private readonly CheckedListBox _list = new() { CheckOnClick = true, BorderStyle = BorderStyle.None, IntegralHeight = false };
    private readonly ToolStripDropDown _drop = new() { Padding = Padding.Empty };
    private string? _opened;

    public event EventHandler? Changed;

    public MultiPick(int width)
    {
        Size = new Size(width, 28);
        TextAlign = ContentAlignment.MiddleLeft;
        _list.Size = new Size(Math.Max(width, 240), 280);
        _drop.Items.Add(new ToolStripControlHost(_list) { Padding = Padding.Empty, AutoSize = false, Size = _list.Size });
        Click += (_, _) => { _opened = Value; _drop.Show(this, 0, Height); };
        _drop.Closed += (_, _) =>
        {
            ShowValue();
            if (Value != _opened) Changed?.Invoke(this, EventArgs.Empty);
        };
        ShowValue();
    }

    /// <summary>The picked values joined by \n, or null when none is picked.</summary>
    public string? Value => _list.CheckedItems.Count == 0 ? null : string.Join("\n", _list.CheckedItems.Cast<string>());

    public int ItemCount => _list.Items.Count;

    /// <summary>Replaces the choices; picked values stay picked, even when no longer offered.</summary>
    public void SetItems(IEnumerable<string> values)
    {
        var picked = _list.CheckedItems.Cast<string>().ToList();
        _list.Items.Clear();
        foreach (var v in values.Union(picked)) _list.Items.Add(v, picked.Contains(v));
        ShowValue();
    }

    /// <summary>Unpicks everything, without raising Changed.</summary>
    public void Clear()
    {
        for (int i = 0; i < _list.Items.Count; i++) _list.SetItemChecked(i, false);
        ShowValue();
    }

    private void ShowValue() => Text = (Value?.Replace("\n", ", ") ?? "") + " ▾";
}
