/*
 * Runs a side-by-side comparison window. The user picks, types or drops an original and a revised
 * file, and RunCompareAsync compares them on a worker thread. ShowResult then fills a numbered
 * list of changed places and two read-only panes in which removed and added words are coloured.
 * While it fills the panes it records character offsets in _anchors, so that choosing a list row
 * can scroll both panes to that change. Export saves the last result after edition checks. The
 * License and About tabs, the update notices and the license refreshes all report through the
 * shared status label.
 */
using System.Diagnostics;
using DiffDesk.Core;
using DiffDesk.Core.Config;
using DiffDesk.Core.Diff;
using DiffDesk.Core.Documents;
using DiffDesk.Core.Export;
using DiffDesk.Core.Licensing;
using SGU.Tools.LicensingUI;
using SGU.Tools.WinFormsKit;
using DiffDesk.Core.Updates;

namespace DiffDesk.UI;

/// <summary>Side-by-side compare window. Left file = original, right file = revised.</summary>
internal sealed class MainForm : Form
{
    /// <summary>
    /// Loaded once when the window is built and saved back in FormClosing. Pick changes its
    /// LastFolder while the window is open.
    /// </summary>
    private readonly AppSettings _settings;
    private readonly TabControl _tabs;
    private readonly TextBox _leftPath, _rightPath;
    private readonly CheckBox _ignoreCase, _ignoreSpace;
    private readonly Button _compare;
    private readonly ListView _changes;
    private readonly RichTextBox _leftView, _rightView;
    private readonly Label _summary, _status;
    private readonly FlowLayoutPanel _updates;

    /// <summary>
    /// Assigned in BuildLicenseTab rather than in the constructor, so it cannot be readonly.
    /// </summary>
    private LicensePanel _licensePanel;
    private readonly UpdateNoticeModel _updateModel;
    /// <summary>
    /// Holds the last successful comparison. It is null before the first one and after a
    /// DocumentReadException. An IO or access failure leaves the previous result in place, and
    /// Export refuses to run while this is null.
    /// </summary>
    private CompareResult? _result;
    /// <summary>
    /// Keyed by a change's Number. It holds the character offsets at which that change starts in
    /// the left and right panes, and ShowSelected reads the Left and Right values to scroll both
    /// panes.
    /// </summary>
    private readonly Dictionary<int, (int Left, int Right, int LeftEnd, int RightEnd)> _anchors = new();
    /// <summary>
    /// Starts at construction time, so RefreshLicenseIfDueAsync lets no refresh through until 30
    /// minutes after the window opens.
    /// </summary>
    private DateTime _lastLicenseRefreshUtc = DateTime.UtcNow;

    /// <summary>The Compare tab, the headline of the window.</summary>
    private TabPage _comparePage;
    /// <summary>
    /// Offer switches to this page when the user accepts its prompt.
    /// </summary>
    private TabPage _licensePage;


    /// <summary>
    /// Creates the shared controls first, because the Build*Tab methods place these same instances
    /// into their layouts. It then sizes the window, wires drag and drop, builds the three tabs and
    /// hooks load, close and timer events.
    /// </summary>
    public MainForm()
    {
        _settings = SettingsStore.Load();
        _tabs = new TabControl { Dock = DockStyle.Fill };
        _leftPath = new TextBox { Dock = DockStyle.Fill, AccessibleName = "Original file" };
        _rightPath = new TextBox { Dock = DockStyle.Fill, AccessibleName = "Revised file" };
        _ignoreCase = new CheckBox { Text = "Ignore upper/lower case", AutoSize = true };
        // This default is overwritten from the stored settings before the tab is built.
        _ignoreSpace = new CheckBox { Text = "Ignore extra spaces and line breaks", AutoSize = true, Checked = true };
        _compare = new Button { Text = "Compare", AutoSize = true, AccessibleName = "Compare" };
        _changes = new ListView
        {
            Dock = DockStyle.Fill,
            View = View.Details,
            FullRowSelect = true,
            HideSelection = false,
            MultiSelect = false,
            AccessibleName = "List of changes",
        };
        _leftView = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, BorderStyle = BorderStyle.FixedSingle, AccessibleName = "Original text" };
        _rightView = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, BorderStyle = BorderStyle.FixedSingle, AccessibleName = "Revised text" };
        _summary = new Label { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(6, 4, 6, 4), MaximumSize = new Size(960, 0) };
        _status = new Label { Dock = DockStyle.Fill, AutoSize = false, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(6, 0, 0, 0) };
        _updates = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, Visible = false };
        // Created here because BuildAboutTab reads MessagesOff when it sets up its checkbox.
        _updateModel = UpdateNoticeModel.ForProduct(AppInfo.Version);

        Text = "DiffDesk - compare two documents";
        // ProcessPath can be null, so the form falls back to Application.ExecutablePath to find
        // the icon.
        Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? Application.ExecutablePath);
        AutoScaleMode = AutoScaleMode.Dpi;
        ScreenFit.Init(this, new Size(1100, 720), new Size(800, 560), ScreenFit.CursorTarget);

        AllowDrop = true;
        // Only a file drop shows the copy cursor; any other dragged data is refused.
        DragEnter += (_, e) => e.Effect = e.Data?.GetDataPresent(DataFormats.FileDrop) == true ? DragDropEffects.Copy : DragDropEffects.None;
        DragDrop += (_, e) => { if (e.Data?.GetData(DataFormats.FileDrop) is string[] files) DropFiles(files); };

        // The stored options are applied to the checkboxes before the tabs are built and before
        // any comparison reads them.
        _ignoreCase.Checked = _settings.IgnoreCase;
        _ignoreSpace.Checked = _settings.IgnoreWhitespace;
        BuildCompareTab();
        BuildLicenseTab();
        BuildAboutTab();

        // WinForms lays out docked controls starting with the last one added. The bottom bar
        // therefore takes its 30 pixels first, the update strip takes the top, and the tab control
        // fills the rest.
        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 30 };
        bottom.Controls.Add(_status);
        Controls.Add(_tabs);
        Controls.Add(_updates);
        Controls.Add(bottom);

        // BeginInvoke posts RefreshEdition to the form's UI thread, so this event can be raised
        // from any thread without touching the status label off that thread.
        AppLicense.LicenseChanged += () => BeginInvoke(new Action(RefreshEdition));
        // Shows the edition first, then checks for updates, then revalidates the license. Each
        // awaited step finishes before the next one starts.
        Load += async (_, _) => { RefreshEdition(); await CheckForUpdateAsync(); await RevalidateAsync(); };
        ThemeManager.Attach(this);
        // Copies both checkbox states into the settings and saves them, so the next session starts
        // with the same options.
        FormClosing += (_, _) => { _settings.IgnoreCase = _ignoreCase.Checked; _settings.IgnoreWhitespace = _ignoreSpace.Checked; SettingsStore.Save(_settings); };

        // 30 × 60 × 1000 = 1,800,000 ms, which is one tick every 30 minutes.
        var revalidate = new System.Windows.Forms.Timer { Interval = 30 * 60 * 1000 };
        revalidate.Tick += async (_, _) =>
        {
            // A backstop for an entitlement purchased while the app was already open.
            await RefreshLicenseIfDueAsync();
        };
        revalidate.Start();

    }

    /// <summary>
    /// Builds the Compare page. The page's children are added with the split container first, so
    /// with reverse docking the path rows sit on top, the export row below them, then the summary,
    /// the notice at the bottom and the split filling the middle.
    /// </summary>
    private void BuildCompareTab()
    {
        _comparePage = new TabPage("Compare");

        // Pick or type the two paths.
        var top = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 3, Padding = new Padding(6) };
        // The label column and the browse column size to their content, and the middle column
        // takes all remaining width for the path box.
        top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        // Each call adds three controls, which fill exactly one row of the three-column table:
        // label, path box, browse button.
        void PathRow(string label, TextBox box, Action<string> set)
        {
            var browse = new Button { Text = "Browse...", AutoSize = true, AccessibleName = "Browse for " + label.ToLowerInvariant() + " file" };
            // A cancelled dialog returns null and leaves the path box as it was.
            browse.Click += (_, _) => { var p = Pick(label); if (p != null) set(p); };
            top.Controls.Add(new Label { Text = label + ":", AutoSize = true, Anchor = AnchorStyles.Left, Padding = new Padding(0, 6, 6, 0) });
            top.Controls.Add(box);
            top.Controls.Add(browse);
        }
        PathRow("Original", _leftPath, f => _leftPath.Text = f);
        PathRow("Revised", _rightPath, f => _rightPath.Text = f);
        var options = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
        options.Controls.Add(_ignoreCase);
        options.Controls.Add(_ignoreSpace);
        options.Controls.Add(_compare);
        // The options row spans all three columns, so it gets a row of its own under the two path
        // rows.
        top.SetColumnSpan(options, 3);
        top.Controls.Add(options);
        // The lambda awaits the task so that the handler continues on the UI thread after the
        // comparison.
        _compare.Click += async (_, _) => await RunCompareAsync();

        // Export row.
        var save = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(4) };
        // Adds a button to the export row that runs the given action on click.
        void RowButton(string text, Action act)
        {
            var b = new Button { Text = text, AutoSize = true };
            b.Click += (_, _) => act();
            save.Controls.Add(b);
        }
        RowButton("Save report (HTML)...", () => Export("html"));
        RowButton("Save list (CSV)...", () => Export("csv"));
        RowButton("Save Word redline...", () => Export("redline"));
        RowButton("Previous change", () => Step(-1));
        RowButton("Next change", () => Step(1));

        // Middle: changed-places list above the two texts.
        _changes.Columns.AddRange(new[]
        {
            new ColumnHeader { Text = "#", Width = 40 },
            new ColumnHeader { Text = "Change", Width = 70 },
            new ColumnHeader { Text = "Where", Width = 130 },
            new ColumnHeader { Text = "Text", Width = 300 },
        });
        // Fires when ShowResult or Step selects a row, and when the user clicks one, so all three
        // paths scroll the panes through ShowSelected.
        _changes.SelectedIndexChanged += (_, _) => ShowSelected();

        var leftLabel = new Label { Text = "Original", AutoSize = true, Font = new Font(Font, FontStyle.Bold) };
        var rightLabel = new Label { Text = "Revised", AutoSize = true, Font = new Font(Font, FontStyle.Bold) };
        foreach (var box in new[] { _leftView, _rightView })
        {
            // Both panes get the same font and wrapping, so the paragraphs appended to each line
            // up as nearly as the text allows.
            box.Font = new Font("Segoe UI", 10f);
            box.WordWrap = true;
            box.DetectUrls = false;
        }
        var textGrid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2 };
        textGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        textGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        textGrid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        textGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        textGrid.Controls.Add(leftLabel, 0, 0);
        textGrid.Controls.Add(rightLabel, 1, 0);
        textGrid.Controls.Add(_leftView, 0, 1);
        textGrid.Controls.Add(_rightView, 1, 1);

        // FixedPanel.Panel1 keeps the list's height fixed when the window is resized and gives the
        // extra space to the text panes.
        var split = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Horizontal,
            FixedPanel = FixedPanel.Panel1,
        };
        split.Panel1.Controls.Add(_changes);
        split.Panel2.Controls.Add(textGrid);
        split.HandleCreated += (_, _) =>
        {
            // The list gets a third of the height, clamped to 120–380 pixels. For example, a
            // height of 900 gives 300, 300 gives 100 and then 120, and 1500 gives 500 and then
            // 380.
            try { split.SplitterDistance = Math.Max(120, Math.Min(380, split.Height / 3)); }
            catch (ArgumentException) { } // window too short for the panels; the default distance stays
        };
        // Mono creates the handle before the split has its size: set the distance once it has one.
        split.SizeChanged += (_, _) => { if (split.Panel1.Height < 1 && split.Height > 160) split.SplitterDistance = Math.Max(120, Math.Min(380, split.Height / 3)); };

        var notice = new Label
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            Padding = new Padding(8, 4, 8, 4),
            MaximumSize = new Size(1060, 0),
            Text = Disclaimer.Text + " Nothing is uploaded.",
        };
        // Caps the notice width at the page width, with 300 pixels as the floor.
        _comparePage.Resize += (_, _) => notice.MaximumSize = new Size(Math.Max(300, _comparePage.ClientSize.Width), 0);
        // Runs after the width cap above, so the height is measured at the new width and the
        // wrapped text gets as many lines as it needs.
        _comparePage.Resize += (_, _) => { notice.AutoSize = false; notice.Height = notice.GetPreferredSize(new Size(notice.Width, 0)).Height; }; // Mono sizes it to one line
        _comparePage.Controls.Add(split);
        _comparePage.Controls.Add(notice);
        _comparePage.Controls.Add(_summary);
        _comparePage.Controls.Add(save);
        _comparePage.Controls.Add(top);
        _tabs.TabPages.Add(_comparePage);
    }

    /// <summary>
    /// Returns the chosen path, or null if the dialog is cancelled. On success it records the
    /// folder so the next dialog opens there.
    /// </summary>
    private string? Pick(string which)
    {
        using var dlg = new OpenFileDialog
        {
            Title = "Choose the " + which.ToLowerInvariant() + " file",
            Filter = "Documents (Word, PDF, Excel, text)|*.docx;*.pdf;*.xlsx;*.txt;*.md;*.csv;*.log;*.json;*.xml;*.html;*.sql|All files|*.*",
            InitialDirectory = Directory.Exists(_settings.LastFolder) ? _settings.LastFolder : "",
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return null;
        _settings.LastFolder = Path.GetDirectoryName(dlg.FileName) ?? "";
        return dlg.FileName;
    }

    /// <summary>Dropped files fill Original first, then Revised (two files = compare right away).</summary>
    private void DropFiles(string[] files)
    {
        // Paths that are not existing files, such as dropped folders, are removed before any slot
        // is filled.
        files = files.Where(f => File.Exists(f)).ToArray();
        if (files.Length == 0) return;
        _tabs.SelectedTab = _comparePage;
        // With two or more files the first two fill both slots and any others are ignored. A
        // single file goes to Original if that box is empty, and to Revised otherwise.
        if (files.Length >= 2)
        {
            _leftPath.Text = files[0];
            _rightPath.Text = files[1];
        }
        else if (_leftPath.Text.Length == 0) _leftPath.Text = files[0];
        else _rightPath.Text = files[0];
        // Example: dropping one file on an empty window fills Original only, so no comparison
        // starts. Dropping a second file fills Revised and starts the comparison without awaiting
        // it.
        if (_leftPath.Text.Length > 0 && _rightPath.Text.Length > 0) _ = RunCompareAsync();
    }

    /// <summary>
    /// Checks the two paths, runs CompareService.Compare off the UI thread, then shows the result
    /// or reports the failure. The Compare button stays disabled until the run ends.
    /// </summary>
    private async Task RunCompareAsync()
    {
        if (_leftPath.Text.Trim().Length == 0 || _rightPath.Text.Trim().Length == 0)
        {
            SetStatus("Choose both files first (or drop them on this window).");
            return;
        }
        var options = new DiffOptions(IgnoreCase: _ignoreCase.Checked, IgnoreWhitespace: _ignoreSpace.Checked);
        // Surrounding double quotes, which pasted paths often carry, are stripped after the
        // whitespace.
        var left = _leftPath.Text.Trim().Trim('"');
        var right = _rightPath.Text.Trim().Trim('"');
        // The edition's word limit is read on the UI thread before the work moves to the thread
        // pool.
        var limit = EditionPolicy.WordLimit();
        // Disabling the button stops a second comparison from starting while one is running; the
        // finally block enables it again on every path.
        _compare.Enabled = false;
        UseWaitCursor = true;
        SetStatus("Comparing...");
        try
        {
            // Task.Run keeps the window responsive during the comparison, and the await returns to
            // the UI thread before ShowResult touches any controls.
            _result = await Task.Run(() => CompareService.Compare(left, right, options, limit,
                "Free edition: DiffDesk compared the first 2,000 words of each file. Start the 7-day trial or buy a license on the License tab to compare whole files and save reports."));
            ShowResult(_result);
            SetStatus(_result.Diff.Identical
                ? "Done: no differences found."
                : $"Done: {_result.Diff.Stats.Changes} changed place(s).");
        }
        catch (DocumentReadException e)
        {
            // The previous result is dropped, so Export cannot save a report from files other than
            // the ones just chosen.
            _result = null;
            SetStatus(e.Message);
            MessageBox.Show(this, e.Message, "DiffDesk", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors are caught here; any other exception leaves this method.
            Serilog.Log.Warning(e, "Compare: file access");
            SetStatus("A file could not be read: " + e.Message);
        }
        finally
        {
            _compare.Enabled = true;
            UseWaitCursor = false;
        }
    }

    /// <summary>
    /// Rebuilds the summary, the change list and both panes from one result. The list's Tag items
    /// and the anchor offsets must come from the same result for ShowSelected to find its place.
    /// </summary>
    private void ShowResult(CompareResult r)
    {
        var s = r.Diff.Stats;
        // Example: for 3 changes made up of 1 edited, 1 added and 1 removed paragraph, with 5
        // words inserted and 2 deleted, the first line reads "3 changed place(s): 1 edited, 1
        // added, 1 removed; 5 word(s) inserted, 2 deleted." Each note follows on its own line.
        _summary.Text = (r.Diff.Identical
            ? "No differences found in the text DiffDesk could read."
            : $"{s.Changes} changed place(s): {s.ParagraphsChanged} edited, {s.ParagraphsAdded} added, {s.ParagraphsRemoved} removed; {s.WordsInserted} word(s) inserted, {s.WordsDeleted} deleted.")
            + (r.Notes.Count > 0 ? "\r\n" + string.Join("\r\n", r.Notes.Select(n => "Note: " + n)) : "");

        // List of changed places.
        _changes.BeginUpdate();
        // Items are refilled between BeginUpdate and EndUpdate, so the list redraws once rather
        // than after each row.
        _changes.Items.Clear();
        foreach (var item in r.Diff.Changes)
        {
            _changes.Items.Add(new ListViewItem(new[]
            {
                item.Number.ToString(),
                Reports.Label(item.Kind),
                item.Location,
                Preview(item),
            }) { Tag = item });
        }
        _changes.EndUpdate();

        // Side-by-side texts with the changed words coloured.
        _anchors.Clear();
        // Both panes are emptied, so every offset recorded below counts from 0 in the new text.
        _leftView.Clear();
        _rightView.Clear();
        _leftView.SuspendLayout();
        _rightView.SuspendLayout();
        var removedColor = Color.FromArgb(252, 217, 217);
        var addedColor = Color.FromArgb(211, 245, 223);
        foreach (var item in r.Diff.Items)
        {
            // These are the pane lengths before this item is appended, which is where the item
            // starts in each pane.
            var l0 = _leftView.TextLength;
            var r0 = _rightView.TextLength;
            switch (item.Kind)
            {
                case ChangeKind.Equal:
                    Append(_leftView, item.LeftText);
                    Append(_rightView, item.RightText);
                    break;
                case ChangeKind.Removed:
                    Append(_leftView, item.LeftText, removedColor);
                    // An empty append still adds the paragraph break, so both panes advance by the
                    // same break for every item.
                    Append(_rightView, "");
                    break;
                case ChangeKind.Added:
                    Append(_leftView, "");
                    Append(_rightView, item.RightText, addedColor);
                    break;
                default: // replaced
                    // Deleted words go only to the left pane and inserted words only to the right,
                    // each tinted. Equal words go to both panes untinted.
                    foreach (var w in item.Words)
                    {
                        if (w.Kind != WordKind.Inserted)
                            Append(_leftView, w.Text, w.Kind == WordKind.Deleted ? removedColor : null, newline: false);
                        if (w.Kind != WordKind.Deleted)
                            Append(_rightView, w.Text, w.Kind == WordKind.Inserted ? addedColor : null, newline: false);
                    }
                    // The words were appended with newline false, so the paragraph break for the
                    // whole replaced item is added once here.
                    _leftView.AppendText("\n\n");
                    _rightView.AppendText("\n\n");
                    break;
            }
            // Only items with a positive Number get an anchor. ShowSelected looks an anchor up by
            // the Number of the selected row.
            if (item.Number > 0) _anchors[item.Number] = (l0, r0, 0, 0);
        }
        _leftView.ResumeLayout();
        _rightView.ResumeLayout();
        // Start both panes at the top.
        _leftView.Select(0, 0);
        _rightView.Select(0, 0);

        // Selecting the first row raises SelectedIndexChanged, which scrolls both panes to the
        // first change.
        if (_changes.Items.Count > 0) _changes.Items[0].Selected = true;
    }

    /// <summary>
    /// Appends the text plus a paragraph break, unless newline is false. If a colour is given and
    /// the text is not empty, it tints just the new span. Example: with 10 characters already in
    /// the box and text "abc", characters 10–13 are selected and coloured; then the caret moves to
    /// the end and its colour is reset to ForeColor, so text appended later is not tinted.
    /// </summary>
    private static void Append(RichTextBox box, string text, Color? back = null, bool newline = true)
    {
        var start = box.TextLength;
        box.AppendText(newline ? text + "\n\n" : text);
        if (back.HasValue && text.Length > 0)
        {
            box.Select(start, text.Length);
            box.SelectionBackColor = back.Value;
            box.SelectionColor = ControlPaint.Dark(back.Value); // Mono draws no back colour; a dark shade of it colours the words
        }
        box.Select(box.TextLength, 0);
        box.SelectionColor = box.ForeColor;
    }

    /// <summary>
    /// Builds the list's one-line Text column. Removed and added items show their own text. A
    /// replaced item shows only its changed words, each with a sign. Example: words Equal "The ",
    /// Deleted "cat ", Inserted "dog " give "- cat  + dog  ".
    /// </summary>
    private static string Preview(DiffItem i)
    {
        var text = i.Kind == ChangeKind.Removed ? i.LeftText
            : i.Kind == ChangeKind.Added ? i.RightText
            : string.Concat(i.Words.Where(w => w.Kind != WordKind.Equal).Select(w => (w.Kind == WordKind.Inserted ? "+ " : "- ") + w.Text.Trim() + "  "));
        // Line breaks become spaces so the preview fits on one list row.
        text = text.Replace("\r", " ").Replace("\n", " ");
        // Text longer than 160 characters keeps its first 160 and gains "..." at the end.
        return text.Length <= 160 ? text : text[..160] + "...";
    }

    /// <summary>
    /// Scrolls both panes to the selected change's anchors. It returns without doing anything when
    /// no row is selected, when the row's Tag is not a DiffItem, or when that Number has no anchor.
    /// </summary>
    private void ShowSelected()
    {
        if (_changes.SelectedItems.Count == 0 || _changes.SelectedItems[0].Tag is not DiffItem item) return;
        if (!_anchors.TryGetValue(item.Number, out var a)) return;
        _leftView.Select(a.Left, 0);
        _leftView.ScrollToCaret();
        _rightView.Select(a.Right, 0);
        _rightView.ScrollToCaret();
    }

    /// <summary>
    /// Moves the selection by delta within the list bounds. Example: with no selection, +1 gives -1
    /// + 1 = 0, the first row, and -1 gives -2, clamped to 0. On the last row, +1 stays on the last
    /// row.
    /// </summary>
    private void Step(int delta)
    {
        if (_changes.Items.Count == 0) return;
        var i = Math.Clamp((_changes.SelectedIndices.Count > 0 ? _changes.SelectedIndices[0] : -1) + delta, 0, _changes.Items.Count - 1);
        _changes.Items[i].Selected = true;
        _changes.Items[i].EnsureVisible();
    }

    /// <summary>
    /// Saves the last result as an HTML report, a CSV list or a Word redline. It checks the result,
    /// the general export right and the redline right in that order before showing the save dialog.
    /// </summary>
    private void Export(string kind)
    {
        if (_result == null) { SetStatus("Compare two files first."); return; }

        // The general export check comes first, so without the right to export, a redline request
        // gets this message and not the redline one.
        if (!EditionPolicy.ExportAllowed())
        {
            Offer("Saving a report needs a license or the 7-day trial (License tab). The free edition shows the comparison on screen.");
            return;
        }
        if (kind == "redline" && !EditionPolicy.RedlineAllowed())
        {
            Offer("The Word redline export (tracked changes) is part of the redline plan. The 7-day trial includes it; see the License tab.");
            return;
        }

        // Any kind other than "html" or "csv" is treated as the Word redline.
        var (filter, ext) = kind switch
        {
            "html" => ("Web page (*.html)|*.html", ".html"),
            "csv" => ("CSV list (*.csv)|*.csv", ".csv"),
            _ => ("Word document (*.docx)|*.docx", ".docx"),
        };
        using var dlg = new SaveFileDialog
        {
            Filter = filter,
            DefaultExt = ext.TrimStart('.'),
            AddExtension = true,
            OverwritePrompt = true,
            FileName = "DiffDesk-" + Path.GetFileNameWithoutExtension(_result.Right.FileName) +
                (kind == "redline" ? "-redline" : "-changes"),
            InitialDirectory = Directory.Exists(_settings.LastFolder) ? _settings.LastFolder : Paths.ReportDir,
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            switch (kind)
            {
                case "html": Reports.Save(dlg.FileName, Reports.Html(_result, AppInfo.Version)); break;
                case "csv": Reports.Save(dlg.FileName, Reports.Csv(_result)); break;
                default: RedlineWriter.Write(dlg.FileName, _result); break;
            }
            SetStatus("Saved " + dlg.FileName);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            SetStatus("Could not save: " + e.Message);
            MessageBox.Show(this, "The file could not be saved (is it open in another program?):\r\n" + e.Message,
                "DiffDesk", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Puts the message in the status bar and asks whether to open the License tab; the tab changes
    /// only if the user answers Yes.
    /// </summary>
    private void Offer(string text)
    {
        SetStatus(text);
        if (MessageBox.Show(this, text + "\r\n\r\nOpen the License tab now?", "DiffDesk",
            MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
            _tabs.SelectedTab = _licensePage;
    }

    /// <summary>
    /// Places the shared LicensePanel on its own tab, passing the license core and the texts it
    /// displays.
    /// </summary>
    private void BuildLicenseTab()
    {
        _licensePage = new TabPage("License");
        _licensePanel = new LicensePanel(new AppLicenseCoreAdapter(AppLicense.Core, new LicenseScreenOptions
        {
            MachineNote = "A license covers the Windows computer that runs DiffDesk. It is bound to the first computer that activates it.",
            Disclosure = "What DiffDesk sends off this computer: to the Fernwood licensing server, when you start a trial, activate a key, or about every 12 hours to confirm the license is still valid: the license key, your email address (trial and activation), a hashed machine id, the product name and version. When DiffDesk itself fails, the error (its message and where in the program it happened, with passwords, e-mail addresses and the Windows user name in file paths masked; the error text can still name a file DiffDesk was reading) is sent to Fernwood's AutoTicket service (autoticket.example) so the bug gets fixed; this is always on and cannot be switched off. The update check asks Fernwood's Ratchet service whether a newer version exists (the version number only); an administrator's DisableUpdateChecks policy turns that off. Nothing else leaves this computer: DiffDesk reads only the two files you choose, compares them on this computer, and writes reports only where you save them. Your documents, their text and the comparison results are never sent to Fernwood and are never written to the error log.",
        })) { Dock = DockStyle.Fill };
        // Changes made in the panel update the status bar straight away; they do not wait for the
        // AppLicense event.
        _licensePanel.LicenseChanged += (_, _) => RefreshEdition();
        _licensePage.Controls.Add(_licensePanel);
        _tabs.TabPages.Add(_licensePage);
    }

    /// <summary>
    /// Builds the read-only About text and a checkbox that turns update messages on or off.
    /// </summary>
    private void BuildAboutTab()
    {
        var page = new TabPage("About");
        var text = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            BorderStyle = BorderStyle.None,
            TabStop = false,
        };
        // No selection when the box gets focus.
        text.Enter += (_, _) => text.Select(0, 0);
        text.Text = "DiffDesk " + AppInfo.Version + "\r\n\r\nDiffDesk compares two versions of a document and shows every change, side by side and in one list. It reads Word (.docx), PDF, Excel (.xlsx) and text files, works offline, and can save a change report (web page or CSV) and a Word file with tracked changes.\r\n\r\n" + Disclaimer.Text + "\r\n\r\nWhat DiffDesk sends off this computer: to the Fernwood licensing server, when you start a trial, activate a key, or about every 12 hours to confirm the license is still valid: the license key, your email address (trial and activation), a hashed machine id, the product name and version. When DiffDesk itself fails, the error (its message and where in the program it happened, with passwords, e-mail addresses and the Windows user name in file paths masked; the error text can still name a file DiffDesk was reading) is sent to Fernwood's AutoTicket service (autoticket.example) so the bug gets fixed; this is always on and cannot be switched off. The update check asks Fernwood's Ratchet service whether a newer version exists (the version number only); an administrator's DisableUpdateChecks policy turns that off. Nothing else leaves this computer: DiffDesk reads only the two files you choose, compares them on this computer, and writes reports only where you save them. Your documents, their text and the comparison results are never sent to Fernwood and are never written to the error log.\r\n\r\nPrivacy: https://www.fernwood.example/privacy\r\nSupport: https://support.fernwood.example/d/help\r\n\r\n(c) Fernwood Software, LLC";
        // The checkbox shows the opposite of MessagesOff, so checked means messages are shown.
        var messages = new CheckBox { Text = "Show update messages", AutoSize = true, Dock = DockStyle.Bottom, Checked = !_updateModel.MessagesOff, Padding = new Padding(8) };
        messages.CheckedChanged += (_, _) => _updateModel.SetMessages(messages.Checked, sync: false);
        page.Controls.Add(text);
        page.Controls.Add(messages);
        _tabs.TabPages.Add(page);

    }

    /// <summary>
    /// Writes the current edition into the status bar. Paid text mentions redline only when
    /// RedlineAllowed is true. Free text formats FreeWordLimit with N0, which adds group
    /// separators.
    /// </summary>
    private void RefreshEdition()
    {
        var paid = AppLicense.IsPaidEdition;
        SetStatus(paid
            ? "License active: whole files, reports" + (EditionPolicy.RedlineAllowed() ? " and Word redline." : ".")
            : $"Free edition: the first {EditionPolicy.FreeWordLimit:N0} words of each file, on screen only.");
    }

    private void SetStatus(string text) => _status.Text = text;

    /// <summary>
    /// Called by the timer. It asks AppLicense to refresh at most once per 30 minutes and updates
    /// the status only when RefreshAsync returns true.
    /// </summary>
    private async Task RefreshLicenseIfDueAsync()
    {
        // The timestamp is set before the call, so a failed refresh also waits the full 30 minutes
        // before the next attempt.
        if (DateTime.UtcNow - _lastLicenseRefreshUtc < TimeSpan.FromMinutes(30)) return;
        _lastLicenseRefreshUtc = DateTime.UtcNow;
        try
        {
            // Any exception is logged as a warning and is not passed back to the timer handler.
            if (await AppLicense.RefreshAsync()) RefreshEdition();
        }
        catch (Exception e)
        {
            Serilog.Log.Warning(e, "License refresh failed");
        }
    }

    /// <summary>
    /// Runs once on load. Any failure is logged, and the edition shown before the call stays on
    /// screen.
    /// </summary>
    private async Task RevalidateAsync()
    {
        try
        {
            await AppLicense.RevalidateIfDueAsync();
            RefreshEdition();
        }
        catch (Exception e)
        {
            Serilog.Log.Warning(e, "License revalidation failed");
        }
    }
    /// <summary>
    /// Runs once on load. Only cancellation is caught, and it leaves the update strip as it was.
    /// </summary>
    private async Task CheckForUpdateAsync()
    {
        try
        {
            var result = await _updateModel.CheckAsync();
            ShowNotices(_updateModel.NoticesFor(result));
        }
        catch (OperationCanceledException)
        {
        }
    }
    /// <summary>
    /// Replaces the update strip's contents with one row per notice, each holding the notice text,
    /// its links and its buttons. The strip is visible only while it has rows.
    /// </summary>
    private void ShowNotices(IReadOnlyList<UpdateNotice> notices)
    {
        _updates.Controls.Clear();
        foreach (var notice in notices)
        {
            // The row and the link width follow the window width at build time, with 300 pixels as
            // the floor, so long notices wrap.
            var row = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, MaximumSize = new Size(Math.Max(300, ClientSize.Width - 30), 0) };
            var link = new LinkLabel { Text = notice.Text, AutoSize = true, MaximumSize = new Size(Math.Max(300, ClientSize.Width - 40), 0) };
            // Clears the LinkLabel's default link over the whole text, so that only the URL spans
            // found in the text are clickable.
            link.Links.Clear();
            foreach (var part in UpdateNoticeModel.LinksIn(notice.Text))
                link.Links.Add(part.Start, part.Length, part.Url);
            link.LinkClicked += (_, e) => OpenUrl(e.Link?.LinkData as string);
            row.Controls.Add(link);
            // Adds a button that runs its action, removes its own row by disposing it, and hides
            // the strip once no rows are left.
            void Button(string label, Action action)
            {
                var b = new Button { Text = label, AutoSize = true };
                b.Click += (_, _) => { action(); row.Dispose(); _updates.Visible = _updates.Controls.Count > 0; };
                row.Controls.Add(b);
            }
            if (notice.Kind == UpdateNoticeKind.NewVersion)
            {
                if (notice.ReleaseNotesUrl != null) Button("Release notes", () => OpenUrl(notice.ReleaseNotesUrl));
                Button("Skip this version", () => _updateModel.SkipVersion(notice));
                Button("Don't show update messages", () => _updateModel.SetMessages(false, sync: false));
            }
            else
            {
                if (notice.OfferAddToRatchet)
                {
                    var add = new Button { Text = "Add to Ratchet", AutoSize = true };
                    // The button is disabled while the request runs. On success the row is
                    // removed; otherwise the button is enabled again for a retry.
                    add.Click += async (_, _) =>
                    {
                        add.Enabled = false;
                        var (ok, message) = await _updateModel.AddToRatchetAsync();
                        SetStatus(message);
                        if (ok) row.Dispose(); else add.Enabled = true;
                    };
                    row.Controls.Add(add);
                }
                Button("Remind me later", () => _updateModel.ReminderShown());
                Button("Don't show again", () => _updateModel.DontShowReminderAgain());
            }
            _updates.Controls.Add(row);
        }
        _updates.Visible = _updates.Controls.Count > 0;
    }
    /// <summary>
    /// Opens the URL in the shell only if IsWebLink accepts it. A Win32Exception, raised for
    /// example when no program handles the link, is ignored.
    /// </summary>
    private static void OpenUrl(string? url)
    {
        if (!UpdateNoticeModel.IsWebLink(url)) return;
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception)
        {
        }
    }

}
