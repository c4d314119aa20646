/*
 * Runs the command-line app in-process with captured output and error writers, and checks its exit
 * codes and texts. It expects 10 when changes are found and 0 for identical files, 5 when exports
 * are refused, 2 for usage errors and refused licence requests, and the usage text for help. The
 * last test checks that a logged error reaches a local HTTP listener with its secrets masked.
 */
using System.Net;
using System.Net.Sockets;
using DiffDesk.Cli;
using DiffDesk.Core.Logging;
using Serilog;

namespace DiffDesk.Tests;

public class CliTests
{
    private static async Task<(int Code, string Output, string Error)> Run(params string[] args)
    {
        // Reads TestFiles.Dir so that its getter runs before the app is called.
        _ = TestFiles.Dir;
        var (output, error) = (new StringWriter(), new StringWriter());
        var code = await CliApp.RunAsync(args, output, error, "1.0.0");
        return (code, output.ToString(), error.ToString());
    }

    [Fact]
    public async Task Compare_prints_numbered_changes_inline_and_exits_10_or_0()
    {
        var original = TestFiles.Make("cli-original", "txt", "The quick brown fox", "Same line");
        var revised = TestFiles.Make("cli-revised", "txt", "The quick red fox", "Same line");

        var (code, output, _) = await Run("compare", original, revised);
        Assert.Equal(10, code);
        Assert.Contains("Original: cli-original.txt (Text)   Revised: cli-revised.txt (Text)", output);
        // A deleted word is shown as "[-word -]" and an inserted one as "{+word +}", each with its
        // trailing space.
        Assert.Contains("#1 Edited [line 1] The quick [-brown -]{+red +}fox", output);
        Assert.Equal(0, (await Run("compare", original, original, "--max-changes", "0")).Code);
    }

    [Fact]
    public async Task Exports_need_a_license()
    {
        var file = TestFiles.Make("cli-export", "txt", "text");
        var html = Path.Combine(TestFiles.Dir, "report.html");

        // Both an HTML report and a redline are asked for in the free edition. The app exits with
        // 5, and the HTML file is not written.
        var (code, _, error) = await Run("compare", file, file, "--html", html, "--redline", html + ".docx");
        Assert.Equal(5, code);
        Assert.Contains("Saving a report needs a license or the 7-day trial", error);
        Assert.False(File.Exists(html));
    }

    [Fact]
    public async Task License_status_shows_the_free_edition_and_the_server_refuses_a_trial()
    {
        var (code, output, _) = await Run("license", "status");
        Assert.Equal(0, code);
        Assert.Contains("free edition", output);

        (code, output, var error) = await Run("license", "trial", "me@example.org");
        // A refused trial exits with 2. The progress line goes to the output and the server's
        // refusal to the error writer.
        Assert.Equal(2, code);
        Assert.Contains("Asking the Fernwood licensing server", output);
        Assert.Contains("turned the request down", error);
        Assert.Equal(2, (await Run("license", "activate", "KEY", "me@example.org")).Code);
    }

    [Theory]
    [InlineData("Unknown command 'merge'.", "merge")]
    [InlineData("Unknown option --fast.", "compare", "a", "b", "--fast")]
    [InlineData("Option --html needs a value.", "compare", "a", "b", "--html")]
    [InlineData("--max-changes needs a number of 0 or more.", "compare", "a", "b", "--max-changes", "-1")]
    [InlineData("compare needs exactly two files", "compare", "a")]
    [InlineData("was not found", "compare", "missing-a.txt", "missing-b.txt")]
    public async Task Usage_errors_say_so_and_exit_2(string message, params string[] args)
    {
        var (code, _, error) = await Run(args);
        Assert.Equal(2, code);
        Assert.Contains(message, error);
    }

    [Fact]
    public async Task Help_prints_the_usage()
    {
        // With no arguments the app prints the usage and exits with 2, while "--help" exits with
        // 0.
        Assert.Equal((2, CliApp.Usage), ((await Run()).Code, (await Run()).Output.Trim()));
        Assert.Equal(0, (await Run("--help")).Code);
    }

    [Fact]
    public async Task An_error_reaches_AutoTicket_masked()
    {
        // Binding to port 0 gets a free loopback port, which is released and then handed to the
        // HttpListener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // The sink reads this variable each time it posts, so setting it before logging sends the
        // report to this listener.
        Environment.SetEnvironmentVariable("DIFFDESK_AUTOTICKET_URL", $"http://127.0.0.1:{port}");
        var received = listener.GetContextAsync();

        var logger = AutoTicketLogging.AddAutoTicket(new LoggerConfiguration(), "DiffDesk_Test", "1.0.0").CreateLogger();
        // Information is below the sink's Error level, so the only request the listener sees is
        // the error report.
        logger.Information("not an error, not sent");
        logger.Error(new IOException("password=hunter2 for bob@example.com in /home/alice/contract.docx"), "CLI.Command failed");
        // Dispose blocks until the post finishes, or for up to 15 seconds. The post cannot finish
        // until this test answers it below, so Dispose runs on another task.
        var flushed = Task.Run(((IDisposable)logger).Dispose);

        var context = await received.WaitAsync(TimeSpan.FromSeconds(10));
        var report = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
        // Closing the response completes the post, which lets the pending Dispose return.
        context.Response.Close();
        await flushed;
        Assert.Equal("/api/tickets", context.Request.Url!.AbsolutePath);
        Assert.Contains("\"app\":\"DiffDesk_Test\"", report);
        Assert.Contains("CLI.Command failed", report);
        Assert.Contains("System.IO.IOException", report);
        // The password value, the e-mail address and the folder after "/home/" are each replaced
        // with "***".
        Assert.Contains("password=*** for ***@*** in /home/***/contract.docx", report);
        Assert.DoesNotContain("hunter2", report);
    }
}
