using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace DiffDesk.Core.Logging;

/// <summary>Sends each error the program logs to Fernwood's AutoTicket service, masked.</summary>
public static class AutoTicketLogging
{
    /// <summary>The service's address: DIFFDESK_AUTOTICKET_URL, else Fernwood's own.</summary>
    private static string ServiceUrl => Environment.GetEnvironmentVariable("DIFFDESK_AUTOTICKET_URL") is { Length: > 0 } url
        ? url : "https://autoticket.example";

    /// <summary>Adds the AutoTicket sink for error events to <paramref name="configuration"/>.</summary>
    public static LoggerConfiguration AddAutoTicket(LoggerConfiguration configuration, string appName, string version) =>
        configuration.WriteTo.Sink(new AutoTicketSink(appName, version), LogEventLevel.Error);

    /// <summary>The product version the build set.</summary>
    public static string CurrentVersion() => typeof(AutoTicketLogging).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>Masks passwords, e-mail addresses and the user name in file paths.</summary>
    private static string Mask(string text)
    {
        // Masks the value after a password key, e.g. "pwd: hunter2" becomes "pwd: ***".
        text = Regex.Replace(text, @"(?i)\b(password|passwd|pwd)(\s*[=:]\s*)\S+", "$1$2***");
        text = Regex.Replace(text, @"[\w.+-]+@[\w-]+(\.[\w-]+)+", "***@***");
        // Only the folder right after Users, home or Documents and Settings is masked:
        // C:\Users\jdoe\a.txt becomes C:\Users\***\a.txt.
        return Regex.Replace(text, @"(?i)([\\/](Users|home|Documents and Settings)[\\/])[^\\/\r\n]+", "$1***");
    }

    /// <summary>Posts each report as it comes; the logger's disposal at Log.CloseAndFlush waits for those under way.</summary>
    private sealed class AutoTicketSink(string appName, string version) : ILogEventSink, IDisposable
    {
        /// <summary>
        /// Shared by every sink. Each post gives up after 10 s, inside the 15 s that Dispose waits.
        /// </summary>
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
        private readonly List<Task> _sending = [];

        public void Emit(LogEvent logEvent)
        {
            // The report is built on the logging thread, so the event is read before Emit returns.
            // The message is the template text, so the values filled into it are not sent.
            var report = JsonSerializer.Serialize(new Dictionary<string, string>
            {
                ["app"] = appName,
                ["version"] = version,
                ["level"] = logEvent.Level.ToString(),
                ["message"] = Mask(logEvent.MessageTemplate.Text),
                ["exception"] = logEvent.Exception?.GetType().FullName ?? "",
                ["where"] = Mask(logEvent.Exception?.Message + "\n" + logEvent.Exception?.StackTrace),
            });
            // Emit can run on several threads while Dispose reads the list, hence the lock.
            // Finished tasks stay in the list until disposal.
            lock (_sending)
                _sending.Add(Task.Run(async () =>
                {
                    try
                    {
                        using var content = new StringContent(report, Encoding.UTF8, "application/json");
                        (await Http.PostAsync(ServiceUrl.TrimEnd('/') + "/api/tickets", content)).Dispose();
                    }
                    catch (Exception)
                    {
                        // A report that can't be sent is dropped; the log file still has the error.
                    }
                }));
        }

        public void Dispose()
        {
            // Waits 15 s at most, then returns and leaves unfinished posts. Each task catches its
            // own exceptions, so the wait has none to rethrow.
            lock (_sending) Task.WaitAll([.. _sending], TimeSpan.FromSeconds(15));
        }
    }
}
