using System.Text.Json;

namespace DiffDesk.Core.Config;

/// <summary>User preferences. Lives in the data folder, never the install folder.</summary>
public sealed class AppSettings
{
    /// <summary>Treat letters of different case as the same.</summary>
    public bool IgnoreCase { get; set; } = false;

    /// <summary>Treat runs of whitespace as one space before comparing. On by default,
    /// since trailing spaces and double spacing are the noisiest source of false changes.</summary>
    public bool IgnoreWhitespace { get; set; } = true;

    /// <summary>Last folder, reopened next launch.</summary>
    public string LastFolder { get; set; } = "";
}

/// <summary>Reads and writes <see cref="AppSettings"/>. A corrupt file reads as defaults.</summary>
public static class SettingsStore
{
    /// <summary>
    /// The same options serve reading and writing. Property names still match case-sensitively on
    /// read.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>Returns the saved settings, or defaults when there are none or they are unreadable.</summary>
    public static AppSettings Load(string? path = null)
    {
        path ??= Paths.SettingsFile;
        try
        {
            if (!File.Exists(path))
                return new AppSettings();
            // A file holding the JSON literal null deserializes to null, hence the fallback.
            // Properties missing from the file keep their initializer defaults.
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), Options)
                ?? new AppSettings();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            // Settings are a convenience; never let them block startup.
            return new AppSettings();
        }
    }

    /// <summary>Writes the settings JSON.</summary>
    public static void Save(AppSettings settings, string? path = null)
    {
        path ??= Paths.SettingsFile;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The temp file sits beside the target so the move is a rename on one volume. The
            // random suffix keeps concurrent saves from sharing a temp file.
            var tmp = path + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
            try
            {
                File.WriteAllText(tmp, JsonSerializer.Serialize(settings, Options));
                AtomicFile.Replace(tmp, path);
            }
            finally
            {
                // After a successful move the temp no longer exists, so this only removes
                // leftovers from a failed write or move.
                try { if (File.Exists(tmp)) File.Delete(tmp); }
                catch (IOException) { }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // An unwritable data folder loses preferences, not the program.
        }
    }
}
