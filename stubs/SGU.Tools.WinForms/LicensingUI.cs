// Stand-in for the maker's SGU.Tools.LicensingUI library, which can't be had here: the licence screen
// with only the members DiffDesk uses, working through the licensing client (itself a stand-in that
// refuses every trial and activation).
using SGU.Tools.Licensing;

namespace SGU.Tools.LicensingUI;

/// <summary>The product's own texts for the licence screen.</summary>
public sealed class LicenseScreenOptions
{
    public string MachineNote { get; set; } = "";
    public string Disclosure { get; set; } = "";
}

/// <summary>Hands the licence screen the product's licensing client and texts.</summary>
public sealed class AppLicenseCoreAdapter(LicenseClient core, LicenseScreenOptions options)
{
    public LicenseClient Core => core;
    public LicenseScreenOptions Options => options;
}

/// <summary>The licence state, the machine note and the disclosure, with Start trial and Activate.</summary>
public sealed class LicensePanel : UserControl
{
    /// <summary>Raised when a trial or activation changes the licence.</summary>
    public event EventHandler? LicenseChanged;

    public LicensePanel(AppLicenseCoreAdapter license)
    {
        Label Text(string text, FontStyle style = FontStyle.Regular) =>
            new() { Text = text, AutoSize = true, MaximumSize = new Size(900, 0), Padding = new Padding(0, 6, 0, 6), Font = new Font(Font, style) };
        var state = Text(license.Core.StatusText, FontStyle.Bold);
        var answer = Text("");
        var email = new TextBox { Width = 320, AccessibleName = "E-mail address" };
        var key = new TextBox { Width = 320, AccessibleName = "License key" };
        var trial = new Button { Text = "Start trial", AutoSize = true };
        var activate = new Button { Text = "Activate", AutoSize = true };

        async Task Ask(Func<Task<LicenseAnswer>> request)
        {
            trial.Enabled = activate.Enabled = false;
            answer.Text = "Asking the licensing server...";
            var before = license.Core.IsLicensed;
            var reply = await request();
            answer.Text = reply.Message;
            state.Text = license.Core.StatusText;
            trial.Enabled = activate.Enabled = true;
            if (reply.Ok || before != license.Core.IsLicensed) LicenseChanged?.Invoke(this, EventArgs.Empty);
        }
        trial.Click += async (_, _) => await Ask(() => license.Core.StartTrialAsync(email.Text.Trim()));
        activate.Click += async (_, _) => await Ask(() => license.Core.ActivateAsync(key.Text.Trim(), email.Text.Trim()));

        var layout = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(12) };
        layout.Controls.AddRange(new Control[]
        {
            state, Text(license.Options.MachineNote),
            Text("E-mail address:"), email, trial,
            Text("License key:"), key, activate,
            answer, Text(license.Options.Disclosure),
        });
        Controls.Add(layout);
    }
}
