using SGU.Tools.Licensing;

namespace DiffDesk.Core.Licensing;

/// <summary>The program's licence: the licensing client for this computer, and what it allows.</summary>
public static class AppLicense
{
    /// <summary>
    /// MinValue makes the first RevalidateIfDueAsync call find a paid licence due, so it is
    /// confirmed once soon after start.
    /// </summary>
    private static DateTime _revalidatedUtc = DateTime.MinValue;

    /// <summary>The licensing client. Set by <see cref="Initialize"/>.</summary>
    public static LicenseClient Core { get; private set; } = null!;

    /// <summary>Raised when a trial, activation or refresh changes the licence.</summary>
    public static event Action? LicenseChanged;

    /// <summary>
    /// Initialize must run first: until then Core is null and reading this throws.
    /// </summary>
    public static bool IsPaidEdition => Core.IsLicensed;

    /// <summary>Opens the licence kept in <see cref="Config.Paths.LicenseFile"/>. Safe to call more than once.</summary>
    public static void Initialize() => Core ??= new LicenseClient("DiffDesk", Config.Paths.LicenseFile);

    public static string StatusText() => Core.StatusText;

    public static Task<(bool Ok, string Message)> StartTrialAsync(string email, Action<string> progress)
    {
        progress("Asking the Fernwood licensing server for a trial...");
        return Answer(Core.StartTrialAsync(email));
    }

    public static Task<(bool Ok, string Message)> ActivateAsync(string key, string email, Action<string> progress)
    {
        progress("Asking the Fernwood licensing server to activate the key...");
        return Answer(Core.ActivateAsync(key, email));
    }

    /// <summary>Asks the licensing server again; true when the edition changed.</summary>
    public static async Task<bool> RefreshAsync()
    {
        // The edition is read before and after revalidating, so LicenseChanged fires only when
        // paid flips, not on every refresh.
        var paid = IsPaidEdition;
        await Core.RevalidateAsync();
        _revalidatedUtc = DateTime.UtcNow;
        if (paid == IsPaidEdition) return false;
        LicenseChanged?.Invoke();
        return true;
    }

    /// <summary>Confirms a licence with the server about every 12 hours.</summary>
    public static async Task RevalidateIfDueAsync()
    {
        // A free edition is not rechecked here; it changes only through a trial, an activation or
        // RefreshAsync.
        if (IsPaidEdition && DateTime.UtcNow - _revalidatedUtc >= TimeSpan.FromHours(12))
            await RefreshAsync();
    }

    /// <summary>
    /// Only a successful trial or activation raises LicenseChanged; a refused one just returns its
    /// message.
    /// </summary>
    private static async Task<(bool Ok, string Message)> Answer(Task<LicenseAnswer> request)
    {
        var answer = await request;
        if (answer.Ok) LicenseChanged?.Invoke();
        return (answer.Ok, answer.Message);
    }
}

/// <summary>What each edition may do.</summary>
public static class EditionPolicy
{
    public const int FreeWordLimit = 2000;

    public static bool ExportAllowed() => AppLicense.IsPaidEdition;

    /// <summary>The Word redline export: the redline plan, or the trial.</summary>
    public static bool RedlineAllowed() => AppLicense.IsPaidEdition && (AppLicense.Core.IsTrial || AppLicense.Core.Plan == "redline");

    /// <summary>Words compared of each file: the free edition's 2,000, no limit when paid.</summary>
    public static int? WordLimit() => AppLicense.IsPaidEdition ? null : FreeWordLimit;
}
