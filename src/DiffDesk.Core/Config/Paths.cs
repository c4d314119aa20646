namespace DiffDesk.Core.Config;

/// <summary>Where the program keeps its data, logs, reports and licence.</summary>
public static class Paths
{
    /// <summary>Data root. Falls back to LocalAppData, which needs no elevation. The
    /// environment override is for tests and portable runs.</summary>
    public static string Root
    {
        get
        {
            // An empty variable counts as unset, so setting it to "" falls back to LocalAppData.
            var env = Environment.GetEnvironmentVariable("DIFFDESK_DATA");
            if (!string.IsNullOrEmpty(env))
                return env;
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SOLMEVIO", "DiffDesk");
        }
    }

    /// <summary>
    /// These are recomputed from Root on every read, so changing DIFFDESK_DATA at run time moves
    /// all of them.
    /// </summary>
    public static string SettingsFile => Path.Combine(Root, "settings.json");
    public static string LogDir => Path.Combine(Root, "Logs");
    public static string ReportDir => Path.Combine(Root, "Reports");

    /// <summary>Machine-wide licence folder. Under CommonApplicationData rather
    /// than the per-user Root so every OS user on the machine shares it.</summary>
    public static string LicenseDir
    {
        get
        {
            // With the override set, the licence sits inside the override folder and is no longer
            // shared machine-wide.
            var env = Environment.GetEnvironmentVariable("DIFFDESK_DATA");
            return !string.IsNullOrEmpty(env)
                ? Path.Combine(env, "License")
                : Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "DiffDesk", "License");
        }
    }

    public static string LicenseFile => Path.Combine(LicenseDir, "license.dat");

    /// <summary>Creates the data, logs, reports and licence folders.</summary>
    public static void EnsureAll()
    {
        // Root comes first, though CreateDirectory also makes missing parents and does nothing for
        // folders that already exist.
        foreach (var d in new[] { Root, LogDir, ReportDir, LicenseDir })
            Directory.CreateDirectory(d);
    }
}
