/*
 * Collects source videos into a naturally sorted list, gathers the naming and encoding options
 * into a Settings object, and hands both to Engine, which builds a plan of clips and, for START,
 * encodes them. Settings go through a JSON file: ApplySettings fills the controls in the
 * constructor, and ReadSettings takes a snapshot before each batch and on close. Engine exists
 * only after Startup has prepared FFmpeg, so RunWork refuses to run until ready is set. While a
 * batch runs, busy blocks a second batch and, through ProcessingInputFilter, freezes the settings
 * the batch copied. After startup, an automatic update check keeps any newer release for the
 * Updates dialog.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace WelsaVio
{
    /// <summary>
    /// The main window: videos, naming and split settings, and the batch that Engine runs. With
    /// preview set it only builds the window, so tests and --render-preview touch no file, tool or
    /// website.
    /// </summary>
    public sealed class MainForm : Form
    {
        /// <summary>
        /// Set only here. When true, the constructor skips the settings file, the message filter,
        /// the Startup handler and the save on close, and RunWork skips its save.
        /// </summary>
        readonly bool preview;
        /// <summary>
        /// Full paths of the queued videos. AddVideos keeps them free of case-insensitive
        /// duplicates and in NaturalCompare order; the list box shows only their file names.
        /// </summary>
        readonly List<string> sources = new List<string>();
        /// <summary>
        /// Taken from UpdateForm so both windows use one palette.
        /// </summary>
        static readonly Color bg = UpdateForm.bg, field = UpdateForm.field, gold = UpdateForm.gold, ink = UpdateForm.ink;
        readonly UpdatePreferences preferences;
        /// <summary>
        /// Null until the automatic check in Startup finds a version newer than AppRelease.Current;
        /// CreateUpdateDialog passes it to every Updates dialog.
        /// </summary>
        ReleaseInfo release;
        /// <summary>
        /// Null until Startup has prepared FFmpeg. Cancel and the closing handler reach it only
        /// while busy, and RunWork sets busy only after ready.
        /// </summary>
        Engine engine;
        /// <summary>
        /// Set once, right after engine is created; RunWork checks it so no batch starts before
        /// FFmpeg exists.
        /// </summary>
        bool ready;
        /// <summary>
        /// Changed only by RunWork on the UI thread. processingFilter reads it through its lambda
        /// on every message, and the closing handler reads it too.
        /// </summary>
        bool busy;
        TextBox output, show, sample, template, log;
        NumericUpDown parts, intro, outro, firstEpisode, firstPart, quality;
        CheckBox color, enhance, continuous, folders;
        ComboBox ratio, preset;
        Button chooseOutputButton, updatesButton, start, cancel, previewButton;
        Label outputTitle, summary, status;
        ListBox queue;
        ThemedProgress progress;
        ProcessingInputFilter processingFilter;

        public MainForm(bool preview)
        {
            this.preview = preview;
            Text = "WelsaVio Splitter " + AppRelease.Version;
            ClientSize = new Size(960, 780);
            MinimumSize = new Size(900, 760);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = bg;
            ForeColor = ink;
            Font = new Font("Segoe UI", 10f);
            // Build must run first: the filter, ApplySettings, SetBusy and UpdateQueue all use the
            // controls it creates.
            Build();
            // Only the settings that a running batch has copied are locked; the output folder,
            // Cancel and the updates button stay usable.
            processingFilter = new ProcessingInputFilter(() => busy, parts, intro, outro, firstEpisode, firstPart, quality, color, enhance, continuous, folders, ratio, preset);
            // Preview uses default preferences, so no file is read and AutomaticChecks is whatever
            // the defaults say.
            preferences = preview ? new UpdatePreferences() : UpdatePreferences.Load();
            // Each assignment in ApplySettings can raise TextChanged or ValueChanged and so call
            // UpdateQueue; the queue is still empty here, so that only sets the "No videos yet"
            // summary.
            ApplySettings(preview ? new Settings() : LoadSettings());
            // Sets the initial states of the buttons and the read-only fields, plus the output
            // title text.
            SetBusy(false);
            UpdateQueue();
            if (preview) return;
            // Registered for the whole application, so it sees messages for every window; it acts
            // only while busy and only on the locked controls.
            Application.AddMessageFilter(processingFilter);
            // Runs on Shown so the window is painted before the receipt, FFmpeg preparation and
            // the update check.
            Shown += Startup;
            FormClosing += delegate
            {
                // Closing mid-batch stops FFmpeg, so no encode outlives the window.
                if (busy) engine.Cancel();
                // The settings are saved on every close, including one that an update or a
                // cancelled batch causes.
                SaveSettings(ReadSettings());
            };
        }

        Label TextLabel(string text, Color color)
        {
            return new Label { Text = text, AutoSize = true, ForeColor = color, Anchor = AnchorStyles.Left, Margin = new Padding(0, 0, 8, 0) };
        }

        /// <summary>
        /// Uses UpdateForm's themed button with a fixed minimum width and a height of 35, so the
        /// buttons in each row line up.
        /// </summary>
        static Button ActionButton(string text, bool primary, int width, EventHandler action)
        {
            var button = UpdateForm.ActionButton(text, primary, action);
            button.MinimumSize = new Size(width, 35);
            return button;
        }

        /// <summary>
        /// A multiline field is a read-only log view with a vertical scrollbar; a single-line field
        /// is editable.
        /// </summary>
        TextBox Field(bool multiline)
        {
            return new TextBox { Multiline = multiline, ReadOnly = multiline, ScrollBars = multiline ? ScrollBars.Vertical : ScrollBars.None, Dock = DockStyle.Fill, BackColor = field, ForeColor = ink, BorderStyle = BorderStyle.FixedSingle };
        }

        /// <summary>
        /// Boxes with decimals step by 0.5, so the intro and outro trims move in half seconds;
        /// integer boxes step by 1.
        /// </summary>
        NumericUpDown Number(decimal minimum, decimal maximum, int decimals)
        {
            return new NumericUpDown { Minimum = minimum, Maximum = maximum, DecimalPlaces = decimals, Increment = decimals > 0 ? 0.5m : 1, Dock = DockStyle.Fill, BackColor = field, ForeColor = ink, BorderStyle = BorderStyle.FixedSingle };
        }

        /// <summary>
        /// DropDownList accepts only the listed items, so SelectedItem is always one of them or
        /// null; ReadSettings casts it to string.
        /// </summary>
        ComboBox Choice(params string[] items)
        {
            var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, Dock = DockStyle.Fill, BackColor = field, ForeColor = ink };
            box.Items.AddRange(items);
            return box;
        }

        CheckBox Option(string text)
        {
            return new CheckBox { Text = text, AutoSize = true, ForeColor = ink, Anchor = AnchorStyles.Left };
        }

        /// <summary>
        /// The nine rows, top to bottom, are the title, the button bar, the output label, the
        /// output box, the body (which takes all spare height), status, progress, log and actions.
        /// The eight absolute heights plus the one percent row match RowCount.
        /// </summary>
        void Build()
        {
            var layout = new TableLayoutPanel { ColumnCount = 1, RowCount = 9, Dock = DockStyle.Fill, Padding = new Padding(22, 18, 22, 18) };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            foreach (var height in new[] { 40, 45, 26, 31 })
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            foreach (var height in new[] { 29, 24, 120, 45 })
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            var title = TextLabel("WELSAVIO SPLITTER", gold);
            title.Font = new Font("Segoe UI Semibold", 16f);
            layout.Controls.Add(title, 0, 0);
            var top = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = new Padding(0) };
            chooseOutputButton = ActionButton("SELECT OUTPUT FOLDER", true, 220, delegate { ChooseOutput(); });
            updatesButton = ActionButton("CHECK FOR UPDATES", false, 220, delegate { ShowUpdates(); });
            top.Controls.Add(chooseOutputButton);
            top.Controls.Add(updatesButton);
            layout.Controls.Add(top, 0, 1);
            outputTitle = TextLabel("", gold);
            layout.Controls.Add(outputTitle, 0, 2);
            output = Field(false);
            layout.Controls.Add(output, 0, 3);

            var body = new TableLayoutPanel { ColumnCount = 2, RowCount = 1, Dock = DockStyle.Fill, Margin = new Padding(0, 10, 0, 6) };
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42));
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58));
            body.Controls.Add(BuildVideos(), 0, 0);
            body.Controls.Add(BuildSettings(), 1, 0);
            layout.Controls.Add(body, 0, 4);

            status = TextLabel("Preparing…", ink);
            status.AutoSize = false;
            status.Dock = DockStyle.Fill;
            status.AutoEllipsis = true;
            layout.Controls.Add(status, 0, 5);
            // A maximum of 1000 gives the bar per-mille resolution; RunWork's fill callback scales
            // the batch fraction to 0..1000.
            progress = new ThemedProgress { Maximum = 1000, Dock = DockStyle.Fill, Margin = new Padding(0, 3, 0, 6) };
            layout.Controls.Add(progress, 0, 6);
            log = Field(true);
            log.BorderStyle = BorderStyle.None;
            log.Margin = new Padding(0, 0, 0, 9);
            layout.Controls.Add(log, 0, 7);
            var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = new Padding(0) };
            // Both buttons share RunWork; its busy and ready checks turn extra clicks into no-ops.
            start = ActionButton("START", true, 140, async delegate { await RunWork(true); });
            previewButton = ActionButton("PREVIEW NAMES", false, 140, async delegate { await RunWork(false); });
            // Cancel is enabled only while busy, so engine exists here. The "Cancelling…" text
            // stays until RunWork's catch replaces it.
            cancel = ActionButton("CANCEL", false, 140, delegate { engine.Cancel(); status.Text = "Cancelling…"; });
            actions.Controls.Add(start);
            actions.Controls.Add(previewButton);
            actions.Controls.Add(cancel);
            layout.Controls.Add(actions, 0, 8);
            Controls.Add(layout);
        }

        Control BuildVideos()
        {
            var panel = new TableLayoutPanel { ColumnCount = 1, RowCount = 4, Dock = DockStyle.Fill, Margin = new Padding(0, 0, 16, 0) };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 45));
            panel.Controls.Add(TextLabel("VIDEOS", gold), 0, 0);
            queue = new ListBox { Dock = DockStyle.Fill, BackColor = field, ForeColor = ink, BorderStyle = BorderStyle.None, IntegralHeight = false };
            panel.Controls.Add(queue, 0, 1);
            summary = TextLabel("", ink);
            summary.AutoSize = false;
            summary.Dock = DockStyle.Fill;
            panel.Controls.Add(summary, 0, 2);
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = new Padding(0) };
            buttons.Controls.Add(ActionButton("ADD VIDEOS", false, 120, delegate { AddVideos(); }));
            // Clearing during a batch does not affect it, because RunWork works on a copy of
            // sources.
            buttons.Controls.Add(ActionButton("CLEAR", false, 95, delegate { sources.Clear(); UpdateQueue(); }));
            panel.Controls.Add(buttons, 0, 3);
            return panel;
        }

        /// <summary>
        /// A four-column grid of label, field, label, field. Row 0 is the header, rows 1 to 3 hold
        /// the three full-width text boxes, rows 4 to 7 the paired number and choice cells, and
        /// rows 8 and 9 the check boxes, which makes ten rows.
        /// </summary>
        Control BuildSettings()
        {
            var grid = new TableLayoutPanel { ColumnCount = 4, RowCount = 10, Dock = DockStyle.Fill, Margin = new Padding(0) };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            for (int line = 0; line < 10; line++)
                grid.RowStyles.Add(new RowStyle(SizeType.Absolute, line == 0 ? 26 : 34));
            grid.Controls.Add(TextLabel("NAMING AND SETTINGS", gold), 0, 0);
            // The header label was just added at column 0, row 0; it is stretched across all four
            // columns.
            grid.SetColumnSpan(grid.GetControlFromPosition(0, 0), 4);
            show = Field(false);
            sample = Field(false);
            template = Field(false);
            // A sample such as "My Show - E01 - Part01.mp4" becomes the template and the starting
            // numbers, so users name parts by example instead of learning tokens.
            sample.TextChanged += delegate { FromSample(); };
            // row ends at 4 after the three text rows, where the number cells start.
            var row = 1;
            foreach (var pair in new[] { Tuple.Create("Show name", show), Tuple.Create("Sample file name", sample), Tuple.Create("Name template", template) })
            {
                grid.Controls.Add(TextLabel(pair.Item1, ink), 0, row);
                grid.Controls.Add(pair.Item2, 1, row);
                grid.SetColumnSpan(pair.Item2, 3);
                row++;
            }
            parts = Number(1, 999, 0);
            quality = Number(0, 51, 0);
            intro = Number(0, 36000, 1);
            outro = Number(0, 36000, 1);
            firstEpisode = Number(1, 999999, 0);
            firstPart = Number(1, 999999, 0);
            preset = Choice("ultrafast", "superfast", "veryfast", "faster", "fast", "medium", "slow", "slower", "veryslow");
            ratio = Choice("Original", "16:9", "9:16", "1:1", "4:3", "21:9");
            var cells = new Control[] { TextLabel("Parts per video", ink), parts, TextLabel("Quality (CRF)", ink), quality,
                TextLabel("Intro trim (s)", ink), intro, TextLabel("Outro trim (s)", ink), outro,
                TextLabel("First episode", ink), firstEpisode, TextLabel("First part", ink), firstPart,
                TextLabel("Preset", ink), preset, TextLabel("Ratio", ink), ratio };
            // Cell i goes to column i % 4 and row row + i / 4. For example, cell 5 (the intro box)
            // lands at column 1, row 5, and the 16 cells fill rows 4 to 7.
            for (int i = 0; i < cells.Length; i++)
                grid.Controls.Add(cells[i], i % 4, row + i / 4);
            // 16 / 4 moves row to 8 for the check boxes.
            row += cells.Length / 4;
            color = Option("AutoColor");
            enhance = Option("Enhance (denoise + sharpen)");
            continuous = Option("Continuous part numbers");
            folders = Option("Folder for each episode");
            foreach (var option in new[] { color, enhance, continuous, folders })
            {
                // color goes to (0, 8), enhance to (2, 8), continuous to (0, 9) and folders to (2,
                // 9); each spans two columns.
                grid.Controls.Add(option, option == color || option == continuous ? 0 : 2, option == color || option == enhance ? row : row + 1);
                grid.SetColumnSpan(option, 2);
            }
            // The summary shows the first planned name, so every naming input refreshes it.
            foreach (var box in new[] { show, template })
                box.TextChanged += delegate { UpdateQueue(); };
            foreach (var number in new[] { parts, firstEpisode, firstPart })
                number.ValueChanged += delegate { UpdateQueue(); };
            continuous.CheckedChanged += delegate { UpdateQueue(); };
            return grid;
        }

        /// <summary>
        /// Computed on each use from UpdatePaths.SettingsRoot.
        /// </summary>
        static string SettingsPath { get { return Path.Combine(UpdatePaths.SettingsRoot, "settings.json"); } }

        /// <summary>
        /// The ?? covers a file whose JSON is null. Exceptions other than the three caught types
        /// propagate to the constructor.
        /// </summary>
        static Settings LoadSettings()
        {
            try
            {
                // As with the update preferences, a missing, empty or unreadable file gives the
                // defaults.
                if (File.Exists(SettingsPath))
                    return new JavaScriptSerializer().Deserialize<Settings>(File.ReadAllText(SettingsPath)) ?? new Settings();
            }
            catch (IOException) { }
            catch (ArgumentException) { }
            catch (InvalidOperationException) { }
            return new Settings();
        }

        /// <summary>
        /// Creates the settings folder if needed and writes the snapshot as UTF-8 JSON.
        /// </summary>
        static void SaveSettings(Settings settings)
        {
            // A settings folder that can't be written must not stop a batch or block closing.
            try
            {
                Directory.CreateDirectory(UpdatePaths.SettingsRoot);
                File.WriteAllText(SettingsPath, new JavaScriptSerializer().Serialize(settings), System.Text.Encoding.UTF8);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// The value is clamped into the box's range. For example, Parts 0 in the file becomes 1,
        /// and Quality 80 becomes 51.
        /// </summary>
        static decimal Within(NumericUpDown box, double value)
        {
            // Hand-edited settings may hold values the box refuses, which would throw.
            return Math.Max(box.Minimum, Math.Min(box.Maximum, (decimal)value));
        }

        /// <summary>
        /// A value that is not in the list gives IndexOf -1, which becomes index 0, so an unknown
        /// preset selects "ultrafast".
        /// </summary>
        static void Select(ComboBox box, string value)
        {
            box.SelectedIndex = Math.Max(0, box.Items.IndexOf(value));
        }

        /// <summary>
        /// The sample name is not stored, so loading never runs FromSample or overwrites the saved
        /// template.
        /// </summary>
        void ApplySettings(Settings s)
        {
            output.Text = s.Output;
            show.Text = s.Show;
            template.Text = s.Template;
            parts.Value = Within(parts, s.Parts);
            quality.Value = Within(quality, s.Quality);
            intro.Value = Within(intro, s.Intro);
            outro.Value = Within(outro, s.Outro);
            firstEpisode.Value = Within(firstEpisode, s.FirstEpisode);
            firstPart.Value = Within(firstPart, s.FirstPart);
            Select(preset, s.Preset);
            Select(ratio, s.Ratio);
            color.Checked = s.AutoColor;
            enhance.Checked = s.Enhance;
            continuous.Checked = s.ContinuousParts;
            folders.Checked = s.EpisodeFolders;
        }

        /// <summary>
        /// A snapshot that RunWork hands to a background thread. Output is trimmed but Show and
        /// Template are kept as typed. EpisodeCount is at least 1, even with an empty queue.
        /// </summary>
        Settings ReadSettings()
        {
            return new Settings
            {
                Output = output.Text.Trim(),
                Show = show.Text,
                Template = template.Text,
                Parts = (int)parts.Value,
                Quality = (int)quality.Value,
                Intro = (double)intro.Value,
                Outro = (double)outro.Value,
                FirstEpisode = (int)firstEpisode.Value,
                FirstPart = (int)firstPart.Value,
                Preset = (string)preset.SelectedItem,
                Ratio = (string)ratio.SelectedItem,
                AutoColor = color.Checked,
                Enhance = enhance.Checked,
                ContinuousParts = continuous.Checked,
                EpisodeFolders = folders.Checked,
                EpisodeCount = Math.Max(1, sources.Count)
            };
        }

        /// <summary>
        /// Naming.FromSample returns the template and the episode and part numbers found in the
        /// sample. Setting them fires UpdateQueue, and Within clamps a number such as episode 0 up
        /// to 1. An empty sample leaves the template as it was, and a sample Naming rejects shows
        /// its message in status.
        /// </summary>
        void FromSample()
        {
            if (sample.Text.Trim().Length == 0) return;
            try
            {
                int episode, part;
                template.Text = Naming.FromSample(sample.Text, out episode, out part);
                firstEpisode.Value = Within(firstEpisode, episode);
                firstPart.Value = Within(firstPart, part);
                status.Text = "Template taken from the sample name.";
            }
            catch (ArgumentException ex) { status.Text = ex.Message; }
        }

        /// <summary>
        /// Orders names as people number episodes: digit runs compare by value, so Episode 2 comes
        /// before Episode 10; other characters compare without case.
        /// </summary>
        static int NaturalCompare(string a, string b)
        {
            // i and j move separately, because digit runs of different lengths, such as "02" and
            // "2", are consumed as one step each.
            int i = 0, j = 0;
            while (i < a.Length && j < b.Length)
            {
                int order;
                if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
                {
                    int startA = i, startB = j;
                    while (i < a.Length && char.IsDigit(a[i])) i++;
                    while (j < b.Length && char.IsDigit(b[j])) j++;
                    // Without leading zeros the longer run is the larger number, so runs of any
                    // length compare without overflow.
                    string x = a.Substring(startA, i - startA).TrimStart('0'), y = b.Substring(startB, j - startB).TrimStart('0');
                    order = x.Length != y.Length ? x.Length.CompareTo(y.Length) : string.CompareOrdinal(x, y);
                }
                else
                {
                    // Case is folded per character, so "a" and "A" tie and the loop moves on.
                    order = char.ToUpperInvariant(a[i]).CompareTo(char.ToUpperInvariant(b[j]));
                    i++;
                    j++;
                }
                if (order != 0) return order;
            }
            // When one name runs out first, the one with less text left sorts first; for example,
            // "Part" comes before "Part 2".
            int rest = (a.Length - i).CompareTo(b.Length - j);
            // Names equal in this order, such as E1 and E01, still get a fixed order.
            return rest != 0 ? rest : string.CompareOrdinal(a, b);
        }

        /// <summary>
        /// New files that match an existing path, ignoring case, are skipped. The whole list is
        /// then sorted again, so new episodes slot in among the earlier ones.
        /// </summary>
        void AddVideos()
        {
            using (var dialog = new OpenFileDialog { Multiselect = true, Title = "Add episode videos", Filter = "Videos|*.mp4;*.mkv;*.mov;*.avi;*.m4v;*.webm;*.ts;*.wmv;*.flv|All files|*.*" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                foreach (var file in dialog.FileNames)
                    if (!sources.Contains(file, StringComparer.OrdinalIgnoreCase)) sources.Add(file);
                sources.Sort(NaturalCompare);
                UpdateQueue();
            }
        }

        /// <summary>
        /// The dialog opens at the current output text and works during a batch; RunWork's snapshot
        /// keeps the running batch on its old folder.
        /// </summary>
        void ChooseOutput()
        {
            using (var dialog = new FolderBrowserDialog { Description = "Folder for the split parts", SelectedPath = output.Text })
                if (dialog.ShowDialog(this) == DialogResult.OK) output.Text = dialog.SelectedPath;
        }

        /// <summary>
        /// Rebuilds the list from sources and renders the first planned name from a fresh
        /// ReadSettings. For example, 3 videos with 4 parts show "3 videos × 4 parts = 12 clips". A
        /// naming error from Naming.Render replaces the name with its message.
        /// </summary>
        void UpdateQueue()
        {
            queue.Items.Clear();
            foreach (var file in sources) queue.Items.Add(Path.GetFileName(file));
            if (sources.Count == 0) { summary.Text = "No videos yet. Add the episodes to split."; return; }
            var s = ReadSettings();
            string first;
            try { first = Naming.Render(s, sources[0], s.FirstEpisode, s.FirstPart, 1); }
            catch (ArgumentException ex) { first = ex.Message; }
            summary.Text = sources.Count + " videos × " + s.Parts + " parts = " + (sources.Count * s.Parts) + " clips\r\nFirst: " + first;
        }

        /// <summary>
        /// Start and Preview are the opposite of Cancel, so only one kind of action is open at a
        /// time.
        /// </summary>
        void SetBusy(bool value)
        {
            start.Enabled = previewButton.Enabled = !value;
            cancel.Enabled = value;
            // Read-only rather than disabled keeps the text in the normal theme while locked; the
            // other settings stay enabled for the same reason and processingFilter holds their
            // input.
            sample.ReadOnly = template.ReadOnly = value;
            outputTitle.Text = value ? "OUTPUT FOLDER — a change applies to the NEXT batch" : "OUTPUT FOLDER";
        }

        /// <summary>
        /// The plan and the encode run on a worker thread. The Progress objects are created here,
        /// on the UI thread, so their callbacks update status, log and the bar on that thread.
        /// </summary>
        async Task RunWork(bool split)
        {
            if (busy) return;
            if (!ready) { status.Text = "FFmpeg is still being prepared. Please wait a moment."; return; }
            // The batch works on copies, so a folder or setting changed meanwhile waits for the
            // next batch.
            var files = sources.ToList();
            var settings = ReadSettings();
            busy = true;
            SetBusy(true);
            // This is reset before each batch, so a Cancel pressed for an earlier batch does not
            // stop this one.
            engine.Cancelled = false;
            progress.Value = 0;
            log.Clear();
            // Only a real split outside preview saves settings; Preview names writes nothing.
            if (!preview && split) SaveSettings(settings);
            var state = new Progress<string>(text => status.Text = text);
            var lines = new Progress<string>(line => log.AppendText(line + "\r\n"));
            var fill = new Progress<int>(value => progress.Value = value);
            // This is set on the worker thread and read after the await, once the task has
            // finished.
            int count = 0;
            try
            {
                await Task.Run(() =>
                {
                    var plan = engine.BuildPlan(files, settings, ((IProgress<string>)state).Report);
                    count = plan.Clips.Count;
                    // For Preview names, only the planned destinations are written to the log;
                    // Execute is never called.
                    if (!split)
                    {
                        foreach (var clip in plan.Clips) ((IProgress<string>)lines).Report(clip.Destination);
                        return;
                    }
                    ((IProgress<string>)state).Report("Splitting " + count + " parts…");
                    // The bar spans every clip of the batch; each clip adds its encoded fraction.
                    engine.Execute(plan, settings, (done, clip, fraction) => ((IProgress<int>)fill).Report((int)((done + fraction) * 1000 / count)), ((IProgress<string>)lines).Report);
                });
                // Runs only if the task finished without throwing.
                status.Text = split ? "Done: " + count + " parts saved." : "Preview: " + count + " files would be written. Nothing was encoded.";
            }
            catch (OperationCanceledException) { status.Text = "Cancelled. Finished parts are kept; the unfinished part was removed."; }
            catch (Exception ex) { status.Text = "Failed: " + ex.Message.Split('\r', '\n')[0]; log.AppendText(ex.Message + "\r\n"); }
            finally
            {
                // Runs on every path, so the buttons and locked settings always come back.
                busy = false;
                SetBusy(false);
            }
        }

        /// <summary>
        /// The dialog gets the shared preferences and any release that Startup has already found.
        /// </summary>
        UpdateForm CreateUpdateDialog()
        {
            return new UpdateForm(preferences, release, true);
        }

        /// <summary>
        /// The dialog is modal; after it, an update that has started makes the window close, which
        /// runs the closing handler.
        /// </summary>
        void ShowUpdates()
        {
            using (var dialog = CreateUpdateDialog())
            {
                dialog.ShowDialog(this);
                // The helper waits for this program to close before it replaces the executable.
                if (dialog.UpdateStarted) Close();
            }
        }

        /// <summary>
        /// An async void event handler, so every step catches its own exceptions. The order is the
        /// receipt, then FFmpeg preparation, then the update check, which runs even if preparation
        /// failed.
        /// </summary>
        async void Startup(object sender, EventArgs e)
        {
            // After an update the helper waits for this receipt before it keeps the new version.
            try { UpdateClient.AcknowledgeStartup(Program.StartupReceipt, Program.StartupNonce); }
            catch (Exception ex) { log.AppendText(ex.Message + "\r\n"); }
            try
            {
                var state = new Progress<string>(text => status.Text = text);
                // RuntimeTools.Prepare runs on a worker thread and returns the folder holding
                // ffmpeg.exe and ffprobe.exe.
                string dir = await Task.Run(() => RuntimeTools.Prepare(((IProgress<string>)state).Report));
                engine = new Engine(Path.Combine(dir, "ffmpeg.exe"), Path.Combine(dir, "ffprobe.exe"));
                ready = true;
                status.Text = "Ready. Add videos, choose the output folder and press START.";
            }
            catch (Exception ex) { status.Text = ex.Message; }
            if (!preferences.AutomaticChecks) return;
            try
            {
                var found = await new UpdateClient().Check(preferences.FeedUrl, CancellationToken.None);
                // A release that is not newer than the running version is dropped, and release
                // stays as it was.
                if (found.Number <= AppRelease.Current) return;
                release = found;
                status.Text = "New version available: " + found.version + ". Open CHECK FOR UPDATES to install it.";
            }
            // An automatic check that fails stays quiet; the Updates dialog shows the reason.
            catch (Exception) { }
        }

        /// <summary>
        /// Fills the preview window with sample data without touching any file. The three names are
        /// added directly, already in natural order. Setting the sample runs FromSample, and
        /// setting parts runs UpdateQueue. The status and log texts are fixed strings, not results
        /// of a real plan.
        /// </summary>
        public void SeedPreview()
        {
            sources.AddRange(new[] { "Gunsmoke Episode 1.mp4", "Gunsmoke Episode 2.mp4", "Gunsmoke Episode 10.mp4" });
            output.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "Gunsmoke");
            show.Text = "Gunsmoke";
            sample.Text = "Gunsmoke - E01 - Part01.mp4";
            parts.Value = 4;
            UpdateQueue();
            status.Text = "Ready. 12 parts planned from 3 videos.";
            log.Text = "E01 / Part 01  →  Gunsmoke - E01 - Part01.mp4\r\nE01 / Part 02  →  Gunsmoke - E01 - Part02.mp4\r\n";
        }
    }

    /// <summary>
    /// A flat button that paints its own colours and text, so a disabled themed button keeps its
    /// look instead of the system's grey.
    /// </summary>
    public sealed class StableButton : Button
    {
        /// <summary>
        /// The button is filled with BackColor and its text drawn centred in ForeColor, whatever
        /// Enabled is; no border or focus mark is drawn.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        }
    }

    /// <summary>
    /// Swallows keyboard, wheel and mouse-button input for the locked settings while a batch runs,
    /// so they keep their normal, unfaded look without being changed.
    /// </summary>
    public sealed class ProcessingInputFilter : IMessageFilter
    {
        /// <summary>
        /// Polled on every message, so the lock follows busy without adding or removing the filter.
        /// </summary>
        readonly Func<bool> active;
        readonly Control[] locked;
        public ProcessingInputFilter(Func<bool> active, params Control[] locked)
        {
            this.active = active;
            this.locked = locked;
        }

        /// <summary>
        /// Returning true drops the message before it reaches any control.
        /// </summary>
        public bool PreFilterMessage(ref Message m)
        {
            // Any message outside these ranges passes, and so does every message while active() is
            // false.
            bool input = (m.Msg >= 0x0100 && m.Msg <= 0x0109) || m.Msg == 0x020A || (m.Msg >= 0x0201 && m.Msg <= 0x0209);
            if (!input || !active()) return false;
            // Input reaches the inner window of a control, such as the edit box of a number box,
            // so the parents are searched for a locked control.
            for (var control = Control.FromChildHandle(m.HWnd); control != null; control = control.Parent)
                if (Array.IndexOf(locked, control) >= 0) return true;
            // Messages for controls that are not locked, such as Cancel or the output box, still
            // go through.
            return false;
        }
    }
}
