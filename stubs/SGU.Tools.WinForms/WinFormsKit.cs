// Stand-in for the maker's SGU.Tools.WinFormsKit library, which can't be had here: only the members
// DiffDesk's window uses, in their plainest working form.
namespace SGU.Tools.WinFormsKit;

/// <summary>Fits a window to a screen.</summary>
public static class ScreenFit
{
    /// <summary>The screen under the mouse cursor.</summary>
    public static Screen CursorTarget => Screen.FromPoint(Cursor.Position);

    /// <summary>Sizes <paramref name="form"/> to <paramref name="preferred"/> within the working area of
    /// <paramref name="target"/>, centred on it, no smaller than <paramref name="minimum"/>.</summary>
    public static void Init(Form form, Size preferred, Size minimum, Screen target)
    {
        var area = target.WorkingArea;
        form.MinimumSize = new Size(Math.Min(minimum.Width, area.Width), Math.Min(minimum.Height, area.Height));
        form.StartPosition = FormStartPosition.Manual;
        form.Size = new Size(Math.Min(preferred.Width, area.Width), Math.Min(preferred.Height, area.Height));
        form.Location = new Point(area.Left + (area.Width - form.Width) / 2, area.Top + (area.Height - form.Height) / 2);
    }
}

/// <summary>The maker's theming follows the system's light or dark setting; this stand-in keeps the system colours.</summary>
public static class ThemeManager
{
    public static void Attach(Form form)
    {
    }
}
