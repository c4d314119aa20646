/*
 * Starts the CLI process: it ensures the application directories exist, configures Serilog with an
 * asynchronous daily-rolling file sink in the log directory, runs `CliApp.RunAsync` on the console
 * streams, and flushes the log on exit. A failure to create directories or log files is swallowed,
 * so the commands still run without file logging. Exceptions that `RunAsync` does not handle are
 * logged and become exit code 2.
 */
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Sinks.Async;

namespace DiffDesk.Cli;

internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        try
        {
            Core.Config.Paths.EnsureAll();
            Log.Logger = Core.Logging.AutoTicketLogging.AddAutoTicket(
                    new LoggerConfiguration()
                        .MinimumLevel.Information()
                        .WriteTo.Async(a => a.File(
                            Path.Combine(Core.Config.Paths.LogDir, "DiffDesk-cli-.log"),
                            LogEventLevel.Verbose,
                            "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                            rollingInterval: RollingInterval.Day,
                            retainedFileCountLimit: 14)),
                    "DiffDesk_Cli",
                    Core.Logging.AutoTicketLogging.CurrentVersion())
                .CreateLogger();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        try
        {
            return await CliApp.RunAsync(args, Console.Out, Console.Error, Core.Logging.AutoTicketLogging.CurrentVersion());
        }
        catch (Exception ex)
        {
            Log.Error(ex, "CLI.Command failed");
            Console.Error.WriteLine("DiffDesk stopped because of an unexpected error. It has been reported to SOLMEVIO.");
            return 2;
        }
        finally
        {
            // The async sink buffers events, so this flush is needed for the error logged above to
            // reach the file before the process exits.
            Log.CloseAndFlush();
        }
    }
}
