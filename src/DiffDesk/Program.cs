/*
 * Starts the Windows Forms program. It creates the data folders and the logger, hooks the handlers
 * for unhandled errors, opens the licence and runs the main window until it closes. If logging
 * setup fails with an I/O or access error, the program still starts. The finally block's
 * CloseAndFlush lets the error-report sink wait for reports still being sent.
 */
using Serilog;
using Serilog.Events;

namespace DiffDesk.UI;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        try
        {
            Core.Config.Paths.EnsureAll();
            // The file sink accepts every level, but the minimum level of Information still holds
            // lower events back. Error events also go to the report sink.
            Log.Logger = Core.Logging.AutoTicketLogging.AddAutoTicket(
                    new LoggerConfiguration()
                        .MinimumLevel.Information()
                        .WriteTo.Async(a => a.File(
                            Path.Combine(Core.Config.Paths.LogDir, "DiffDesk-.log"),
                            LogEventLevel.Verbose,
                            "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                            rollingInterval: RollingInterval.Day,
                            retainedFileCountLimit: 14)),
                    "DiffDesk",
                    AppInfo.Version)
                .CreateLogger();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        // These handlers are hooked before Run, so exceptions on the UI thread and on other
        // threads both reach Unexpected.
        Application.ThreadException += (_, e) => Unexpected(e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Unexpected(e.ExceptionObject as Exception);
        try
        {
            Core.Licensing.AppLicense.Initialize();
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
        }
        catch (Exception ex)
        {
            Unexpected(ex);
        }
        finally
        {
            Log.CloseAndFlush();
        }
    }

    private static void Unexpected(Exception? ex)
    {
        Log.Error(ex, "UI.Unhandled");
        MessageBox.Show("DiffDesk stopped because of an unexpected error. It has been reported to SOLMEVIO.", "DiffDesk",
            MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
}
