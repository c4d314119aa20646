/*
 * Runs the command-line front end: `RunAsync` takes the first argument as the command and hands
 * the remaining arguments to `Compare` or `LicenseAsync`, which parse them with `Parse`. Exit
 * codes follow `Usage`: 0 means identical text, 10 means differences, 5 means a requested export
 * was held back by the edition, and 2 covers usage or read errors. `AppLicense.Initialize` runs
 * before any command, so the `EditionPolicy` checks made inside the commands see the licence
 * state.
 */
using DiffDesk.Core;
using DiffDesk.Core.Config;
using DiffDesk.Core.Diff;
using DiffDesk.Core.Documents;
using DiffDesk.Core.Export;
using DiffDesk.Core.Licensing;

namespace DiffDesk.Cli;

public static class CliApp
{
    public const string Usage = """
        DiffDesk command line

          diffdesk-cli compare <original> <revised> [--ignore-case] [--keep-spacing] [--html <file>] [--csv <file>] [--redline <file.docx>] [--max-changes <n>]
              Compares two files (Word .docx, PDF, Excel .xlsx, text) and prints the changes.
              Exit code 0 = no differences found, 10 = differences found, 5 = a requested export needs a license or the trial,
              2 = bad usage or an unreadable file.
          diffdesk-cli license status | trial <email> | activate <key> <email>

        DiffDesk compares the text it can read; it is a comparison aid, not legal advice. Nothing is uploaded.
        """;

    // Flags that take no value. Every other --option takes the next argument.
    private static readonly HashSet<string> Flags = new(StringComparer.OrdinalIgnoreCase) { "ignore-case", "keep-spacing" };

    /// <summary>
    /// With no arguments the usage text is printed and 2 is returned, but an explicit help request
    /// returns 0. Argument, document-read and file-access errors become exit code 2 here. Any other
    /// exception propagates to the caller.
    /// </summary>
    public static async Task<int> RunAsync(string[] args, TextWriter output, TextWriter error, string version = "0.0.0")
    {
        if (args.Length == 0 || args[0] is "-h" or "--help" or "help")
        {
            output.WriteLine(Usage);
            return args.Length == 0 ? 2 : 0;
        }

        try
        {
            AppLicense.Initialize();
            var command = args[0].ToLowerInvariant();
            return command switch
            {
                "compare" => Compare(args[1..], output, error, version),
                "license" => await LicenseAsync(args[1..], output, error),
                _ => Fail(error, $"Unknown command '{args[0]}'."),
            };
        }
        catch (ArgumentException ex)
        {
            return Fail(error, ex.Message);
        }
        catch (DocumentReadException ex)
        {
            // Only the reader's message is printed, without the help hint that `Fail` adds.
            error.WriteLine(ex.Message);
            return 2;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Fail(error, "DiffDesk cannot read or write a file: " + ex.Message);
        }
    }

    /// <summary>
    /// Every usage error returns 2, so callers can `return Fail(...)` directly.
    /// </summary>
    private static int Fail(TextWriter error, string message)
    {
        error.WriteLine(message);
        error.WriteLine("Run 'diffdesk-cli help' for the commands.");
        return 2;
    }

    // --name value pairs; everything else is a positional argument.
    internal static (Dictionary<string, string> Options, List<string> Positional) Parse(string[] args, params string[] allowed)
    {
        var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var positional = new List<string>();
        for (var i = 0; i < args.Length; i++)
        {
            // A bare "--" ends option parsing, so file names that begin with "--" can follow it.
            if (args[i] == "--")
            {
                positional.AddRange(args[(i + 1)..]);
                break;
            }
            if (!args[i].StartsWith("--", StringComparison.Ordinal))
            {
                positional.Add(args[i]);
                continue;
            }
            // Strips the leading dashes; the name must be in the caller's allowed list or an
            // ArgumentException is thrown, which `RunAsync` turns into exit code 2.
            var name = args[i][2..];
            if (!allowed.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                throw new ArgumentException($"Unknown option --{name}.");
            }
            if (Flags.Contains(name))
            {
                // Flags are stored as "true", and callers test only for their presence with
                // `ContainsKey`.
                options[name] = "true";
                continue;
            }
            if (i + 1 >= args.Length)
            {
                throw new ArgumentException($"Option --{name} needs a value.");
            }
            options[name] = args[++i];
        }
        return (options, positional);
    }

    private static int Compare(string[] args, TextWriter output, TextWriter error, string version)
    {
        var (options, positional) = Parse(args, "ignore-case", "keep-spacing", "html", "csv", "redline", "max-changes");
        if (positional.Count != 2)
        {
            return Fail(error, "compare needs exactly two files: the original and the revised one.");
        }
        // The default of 50 applies only when the option is absent. A non-numeric or negative
        // value fails instead of falling back.
        var maxChanges = 50;
        if (options.TryGetValue("max-changes", out var max) && (!int.TryParse(max, out maxChanges) || maxChanges < 0))
        {
            return Fail(error, "--max-changes needs a number of 0 or more.");
        }

        // Case is ignored only with --ignore-case. Spacing is normalised unless --keep-spacing is
        // given, so the second argument is its negation.
        var comparison = new DiffOptions(options.ContainsKey("ignore-case"), !options.ContainsKey("keep-spacing"));
        // Read once before exporting, and reused both for html/csv and for deciding which refusal
        // message to print.
        var paid = EditionPolicy.ExportAllowed();
        // The edition's word limit is passed along with the free-edition message text shown to the
        // user.
        var result = CompareService.Compare(
            positional[0],
            positional[1],
            comparison,
            EditionPolicy.WordLimit(),
            "Free edition: DiffDesk compared the first 2,000 words of each file. Start the 7-day trial or buy a license on the License tab to compare whole files and save reports.");
        var stats = result.Diff.Stats;
        output.WriteLine($"Original: {result.Left.FileName} ({result.Left.Format})   Revised: {result.Right.FileName} ({result.Right.Format})");
        output.WriteLine(result.Diff.Identical
            ? "No differences found in the text DiffDesk could read."
            : $"{stats.Changes} changed place(s): {stats.ParagraphsChanged} edited, {stats.ParagraphsAdded} added, {stats.ParagraphsRemoved} removed; {stats.WordsInserted} word(s) inserted, {stats.WordsDeleted} deleted.");
        foreach (var note in result.Notes)
        {
            output.WriteLine("Note: " + note);
        }
        // `shown++` counts before comparing. With 60 changes and the default 50, items 1–50 print,
        // and the 51st iteration prints "10 more" and stops. With --max-changes 0, only the
        // summary line prints.
        var shown = 0;
        foreach (var item in result.Diff.Changes)
        {
            if (shown++ >= maxChanges)
            {
                output.WriteLine($"... {stats.Changes - maxChanges} more (use --max-changes, or save a report).");
                break;
            }
            output.WriteLine($"#{item.Number} {Reports.Label(item.Kind)} [{item.Location}] {Inline(item)}");
        }
        output.WriteLine(Disclaimer.Text);

        // Despite its name, this flag means an export was requested but refused, and it drives
        // exit code 5.
        var exported = false;
        if (options.TryGetValue("html", out var htmlPath))
        {
            if (paid)
            {
                Reports.Save(htmlPath, Reports.Html(result, version));
                output.WriteLine("Saved " + htmlPath);
            }
            else exported = true;
        }
        if (options.TryGetValue("csv", out var csvPath))
        {
            if (paid)
            {
                Reports.Save(csvPath, Reports.Csv(result));
                output.WriteLine("Saved " + csvPath);
            }
            else exported = true;
        }
        // The redline export has its own permission check separate from html/csv. A paid user
        // without the redline plan gets the plan message. An unpaid user instead gets the general
        // licence message below, and only once, even when several exports were refused.
        if (options.TryGetValue("redline", out var redlinePath))
        {
            if (EditionPolicy.RedlineAllowed())
            {
                RedlineWriter.Write(redlinePath, result);
                output.WriteLine("Saved " + redlinePath);
            }
            else
            {
                if (paid)
                {
                    error.WriteLine("The Word redline export (tracked changes) is part of the redline plan. The 7-day trial includes it; see the License tab.");
                }
                exported = true;
            }
        }
        if (exported && !paid)
        {
            error.WriteLine("Saving a report needs a license or the 7-day trial (License tab). The free edition shows the comparison on screen.");
        }
        // A refused export outranks the diff outcome: exit code 5 hides whether differences were
        // found.
        return exported ? 5 : result.Diff.Identical ? 0 : 10;
    }

    // Text that lost or gained wording is shown inline: [-deleted-] {+inserted+}.
    internal static string Inline(DiffItem item)
    {
        var text = new System.Text.StringBuilder();
        foreach (var word in item.Words)
        {
            text.Append(word.Kind switch
            {
                WordKind.Deleted => "[-" + word.Text + "-]",
                WordKind.Inserted => "{+" + word.Text + "+}",
                _ => word.Text,
            });
        }
        var inline = text.ToString().Replace("\r", " ").Replace("\n", " ");
        return inline.Length <= 300 ? inline : inline[..300] + "...";
    }

    private static async Task<int> LicenseAsync(string[] args, TextWriter output, TextWriter error)
    {
        // With no subcommand this is null and falls to the usage message.
        var sub = args.FirstOrDefault()?.ToLowerInvariant();
        switch (sub)
        {
            case "status":
                output.WriteLine(AppLicense.StatusText());
                output.WriteLine(AppLicense.IsPaidEdition
                    ? (EditionPolicy.RedlineAllowed() ? "Paid features are on, including the Word redline export." : "Paid features are on (Word redline export is not part of this plan).")
                    : $"Free edition: the first {EditionPolicy.FreeWordLimit:N0} words of each file, on screen only.");
                return 0;
            // The arity guards send "trial" with a missing or extra argument to the default branch
            // rather than failing inside the licence calls.
            case "trial" when args.Length == 2:
                {
                    // `output.WriteLine` is passed in so the licensing call can print progress as
                    // it runs. A refusal prints its message without the help hint.
                    var (started, message) = await AppLicense.StartTrialAsync(args[1], output.WriteLine);
                    if (!started)
                    {
                        error.WriteLine(message);
                        return 2;
                    }
                    output.WriteLine(AppLicense.StatusText());
                    return 0;
                }
            case "activate" when args.Length == 3:
                {
                    var (ok, message) = await AppLicense.ActivateAsync(args[1], args[2], output.WriteLine);
                    if (!ok)
                    {
                        error.WriteLine(message);
                        return 2;
                    }
                    output.WriteLine(AppLicense.StatusText());
                    return 0;
                }
            default:
                return Fail(error, "Use: license status | license trial <email> | license activate <key> <email>");
        }
    }
}
