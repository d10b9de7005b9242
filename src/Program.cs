using System.Diagnostics;

namespace MiteRa.Desktop;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // A language change starts a new copy with --restart PID; it waits for the old one to end.
        if (args.Length == 2 && args[0] == "--restart" && int.TryParse(args[1], out var pid))
            try { Process.GetProcessById(pid).WaitForExit(); } catch (ArgumentException) { }
        var settings = ClientSettings.Load();
        // The language is set before any form is built, so every text is in it.
        L.Greek = settings.Language != "en";
        Application.EnableVisualStyles();
        Application.Run(new MainForm(settings));
    }
}
