using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using DiffDesk.Core.Config;

namespace DiffDesk.Core.Updates;

/// <summary>What kind of news an update notice carries: a newer release, or
/// releases that have shipped past a published ratchet.</summary>
public enum UpdateNoticeKind
{
    NewVersion,
    /// <summary>A ratchet for this version family has shipped since this build.</summary>
    Ratchet,
}

/// <summary>The Ratchet service's answer to an update check.</summary>
public sealed class UpdateCheckResult
{
    /// <summary>The newest released version.</summary>
    public string Latest { get; set; } = "";
    public string? DownloadUrl { get; set; }
    public string? ReleaseNotesUrl { get; set; }

    /// <summary>A ratchet for the asked version's family has shipped since that version.</summary>
    public bool Ratchet { get; set; }
}

/// <summary>One notice to show above the tabs. <see cref="Version"/> is the version a NewVersion notice offers.</summary>
public sealed record UpdateNotice(UpdateNoticeKind Kind, string Text, string? ReleaseNotesUrl, bool OfferAddToRatchet, string Version = "");

/// <summary>A web address within a notice's text.</summary>
public sealed record WebLink(int Start, int Length, string Url);

/// <summary>Asks the Ratchet service about newer versions and ratchets, and keeps the user's choices about the notices.</summary>
public sealed class UpdateNoticeModel
{
    /// <summary>
    /// Kept as JSON in updates.json. A missing or unreadable file gives the defaults: messages on,
    /// nothing skipped, no reminder yet.
    /// </summary>
    private sealed class Choices
    {
        public bool MessagesOff { get; set; }
        public string SkippedVersion { get; set; } = "";
        public DateTime ReminderShownUtc { get; set; }
        public bool ReminderOff { get; set; }
        public bool AddedToRatchet { get; set; }
    }

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// The last character may not be punctuation or a closing bracket, so a full stop ending a
    /// sentence stays out of the link.
    /// </summary>
    private static readonly Regex Links = new(@"https?://[^\s<>""]*[^\s<>"".,;:!?)]", RegexOptions.IgnoreCase);
    private readonly string _version;
    private readonly string _file;
    private readonly Choices _choices;

    private UpdateNoticeModel(string version, string file)
    {
        _version = version;
        _file = file;
        try
        {
            // Deserialize returns null for a file holding the JSON literal null, hence the
            // fallback.
            _choices = File.Exists(file) ? JsonSerializer.Deserialize<Choices>(File.ReadAllText(file)) ?? new() : new();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            _choices = new();
        }
    }

    /// <summary>The notices model for this version, with the choices kept in the data folder.</summary>
    public static UpdateNoticeModel ForProduct(string version) => new(version, Path.Combine(Paths.Root, "updates.json"));

    /// <summary>The service's address: DIFFDESK_RATCHET_URL, else Fernwood's own.</summary>
    private static string ServiceUrl => (Environment.GetEnvironmentVariable("DIFFDESK_RATCHET_URL") is { Length: > 0 } url
        ? url : "https://ratchet.fernwood.example").TrimEnd('/');

    public bool MessagesOff => _choices.MessagesOff;

    /// <summary>Turns update messages on or off. With <paramref name="sync"/> the choice is written before this returns,
    /// otherwise in the background.</summary>
    public void SetMessages(bool on, bool sync)
    {
        // The field changes first, so the choice applies at once even if the later save fails.
        _choices.MessagesOff = !on;
        if (sync) Save();
        else _ = Task.Run(Save);
    }

    /// <summary>Asks the service with the version number only. Null when messages are off, the administrator's
    /// DisableUpdateChecks policy is set, or the service can't be reached.</summary>
    public async Task<UpdateCheckResult?> CheckAsync()
    {
        // The policy is read on each call, so setting it stops the next check without a restart,
        // and no request is made.
        if (MessagesOff || PolicyDisablesChecks()) return null;
        try
        {
            // Only the escaped version string goes to the service.
            var json = await Http.GetStringAsync(ServiceUrl + "/api/ratchet/check?version=" + Uri.EscapeDataString(_version));
            return JsonSerializer.Deserialize<UpdateCheckResult>(json, Json);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException)
        {
            // A timeout arrives as TaskCanceledException. Every listed failure gives null, the
            // same answer as messages off, so nothing is shown.
            return null;
        }
    }

    public IReadOnlyList<UpdateNotice> NoticesFor(UpdateCheckResult? result)
    {
        var notices = new List<UpdateNotice>();
        if (result == null || MessagesOff) return notices;
        // Compared as System.Version, so 1.10.0 is newer than 1.9.0. A version that doesn't parse
        // gives no notice. The skip matches one exact string, so the next release shows again.
        if (Version.TryParse(result.Latest, out var latest) && Version.TryParse(_version, out var current)
            && latest > current && result.Latest != _choices.SkippedVersion)
        {
            notices.Add(new(UpdateNoticeKind.NewVersion,
                $"DiffDesk {result.Latest} is available (this is {_version}). Download it from {result.DownloadUrl ?? "https://www.fernwood.example/diffdesk"}",
                result.ReleaseNotesUrl, false, result.Latest));
        }
        // After "Remind me later" the ratchet notice waits 7 days. ReminderShownUtc defaults to
        // DateTime.MinValue, so the first notice shows at once.
        if (result.Ratchet && !_choices.ReminderOff && DateTime.UtcNow - _choices.ReminderShownUtc >= TimeSpan.FromDays(7))
        {
            notices.Add(new(UpdateNoticeKind.Ratchet,
                $"A ratchet for DiffDesk {_version} has shipped since this version: it keeps this version family patched.",
                null, !_choices.AddedToRatchet));
        }
        return notices;
    }

    /// <summary>Each http or https address in <paramref name="text"/>.</summary>
    public static IEnumerable<WebLink> LinksIn(string text) =>
        Links.Matches(text).Cast<Match>().Select(m => new WebLink(m.Index, m.Length, m.Value));

    /// <summary>
    /// Only absolute http or https addresses pass. Other schemes and relative paths start nothing.
    /// </summary>
    public static bool IsWebLink([NotNullWhen(true)] string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

    public void SkipVersion(UpdateNotice notice)
    {
        // The notice's Version is stored. A notice without one stores "" and so skips no release.
        _choices.SkippedVersion = notice.Version;
        Save();
    }

    /// <summary>Adds this product to Ratchet, so that the ratchets of its version family reach it.</summary>
    public async Task<(bool Ok, string Message)> AddToRatchetAsync()
    {
        try
        {
            using var content = new StringContent(JsonSerializer.Serialize(new { product = "DiffDesk", version = _version }), Encoding.UTF8, "application/json");
            using var response = await Http.PostAsync(ServiceUrl + "/api/ratchet/add", content);
            if (!response.IsSuccessStatusCode) return (false, $"Ratchet did not add DiffDesk ({(int)response.StatusCode}). Try again later.");
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return (false, "Ratchet could not be reached. Try again later.");
        }
        // Marked as added only after a success status, so after a failure the offer shows again.
        _choices.AddedToRatchet = true;
        Save();
        return (true, "DiffDesk was added to Ratchet.");
    }

    /// <summary>Remind me later: the reminder waits a week.</summary>
    public void ReminderShown()
    {
        // Starts the 7-day wait that NoticesFor checks.
        _choices.ReminderShownUtc = DateTime.UtcNow;
        Save();
    }

    public void DontShowReminderAgain()
    {
        _choices.ReminderOff = true;
        Save();
    }

    private void Save()
    {
        // The background SetMessages save and the UI-thread saves share this lock, so one write
        // finishes before the next begins.
        lock (_choices)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
                // Each save writes its own temporary file (8 hex characters of a GUID) and then
                // replaces the kept file with it.
                var tmp = _file + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(_choices));
                AtomicFile.Replace(tmp, _file);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // An unwritable data folder loses the choice, not the program.
            }
        }
    }

    /// <summary>HKLM\SOFTWARE\Policies\Fernwood\DiffDesk, DWORD DisableUpdateChecks = 1. No registry, no policy.</summary>
    private static bool PolicyDisablesChecks()
    {
#pragma warning disable CA1416 // Windows and Mono keep a registry; elsewhere reading it throws, and that is no policy.
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Fernwood\DiffDesk");
            // Only an integer value of exactly 1 disables checks. Other numbers, a string "1" or a
            // missing key leave them on.
            return key?.GetValue("DisableUpdateChecks") is int value && value == 1;
        }
        catch (Exception e) when (e is PlatformNotSupportedException or TypeInitializationException or System.Security.SecurityException or IOException or UnauthorizedAccessException)
        {
            // Any listed failure to read the registry counts as no policy.
            return false;
        }
#pragma warning restore CA1416
    }
}
