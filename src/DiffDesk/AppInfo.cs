namespace DiffDesk.UI;

/// <summary>Facts about this build of the program.</summary>
internal static class AppInfo
{
    /// <summary>The product version, as the command-line program gets it.</summary>
    public static string Version => Core.Logging.AutoTicketLogging.CurrentVersion();
}
