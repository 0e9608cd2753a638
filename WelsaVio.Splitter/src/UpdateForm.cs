/*
 * A Windows Forms dialog that edits the update feed address and the automatic-check option, checks
 * the feed for a newer release, and downloads it and hands it to an installer. Check and Install
 * share one pattern: Working(true) locks the inputs and turns Close into Cancel, a
 * CancellationTokenSource lives only for that run, and the finally block unlocks and disposes it.
 * Closing mid-run goes through ClosingUpdate, which cancels the token and sets closeWhenStopped so
 * the finally block closes the form later. Preferences are validated and saved before each check,
 * before each install, and on an ordinary close.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WelsaVio
{
    public sealed class UpdateForm : Form
    {
        readonly UpdatePreferences preferences;
        readonly UpdateClient client = new UpdateClient();
        // The main window and the progress bar take their colours from here too, so the theme is
        // set in one place.
        internal static readonly Color bg = ColorTranslator.FromHtml("#0a0a0a");
        internal static readonly Color field = ColorTranslator.FromHtml("#1c1c10");
        internal static readonly Color gold = ColorTranslator.FromHtml("#f5c400");
        internal static readonly Color ink = ColorTranslator.FromHtml("#f0f0e8");
        TextBox feed, notes;
        CheckBox auto;
        Label state, latest;
        Button check, install, close;
        ThemedProgress progress;
        /// <summary>
        /// The release being shown, or null when none is known or the last check failed; it counts
        /// as installable only when its Number exceeds AppRelease.Current.
        /// </summary>
        ReleaseInfo release;
        /// <summary>
        /// Non-null only while Check or Install runs, which is why ClosingUpdate tests it for null
        /// before cancelling.
        /// </summary>
        CancellationTokenSource cancellation;
        bool working;
        /// <summary>
        /// Set when a close was asked for mid-run; the running method's finally block then calls
        /// Close again, after working is false.
        /// </summary>
        bool closeWhenStopped;
        /// <summary>
        /// True from download verification until the installer hands off or fails; while set,
        /// ClosingUpdate refuses every close without cancelling.
        /// </summary>
        bool installing;
        /// <summary>
        /// True only after LaunchInstaller returns, which tells ClosingUpdate not to save
        /// preferences and tells the caller an update has started.
        /// </summary>
        public bool UpdateStarted { get; private set; }
        public UpdateForm(UpdatePreferences preferences, ReleaseInfo knownRelease, bool checkOnOpen = false)
        {
            this.preferences = preferences;
            release = knownRelease;
            Text = "WelsaVio Splitter — Updates";
            ClientSize = new Size(680, 475);
            MinimumSize = new Size(650, 490);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = bg;
            ForeColor = ink;
            Font = new Font("Segoe UI", 10f);
            MaximizeBox = false;
            MinimizeBox = false;
            Build();
            ShowRelease();
            FormClosing += ClosingUpdate;
            // The automatic check runs only when the caller passed no release, and it waits for
            // Shown so the window is visible before the network call starts.
            if (checkOnOpen && knownRelease == null)
                Shown += async delegate { await Check(); };
        }

        Label TextLabel(string text, Color color)
        {
            return new Label
            {
                Text = text,
                AutoSize = true,
                ForeColor = color,
                Dock = DockStyle.Top,
                Margin = new Padding(0, 0, 0, 8)
            };
        }

        /// <summary>
        /// Also builds the main window's buttons, so both windows share one button theme.
        /// </summary>
        internal static Button ActionButton(string text, bool primary, EventHandler action)
        {
            var button = new StableButton
            {
                Text = text,
                AutoSize = true,
                MinimumSize = new Size(95, 35),
                FlatStyle = FlatStyle.Flat,
                BackColor = primary ? gold : field,
                ForeColor = primary ? bg : ink,
                Padding = new Padding(10, 3, 10, 3),
                Margin = new Padding(0, 0, 8, 0)
            };
            // With a zero border, a flat button shows only its fill colour.
            button.FlatAppearance.BorderSize = 0;
            button.Click += action;
            return button;
        }

        void Build()
        {
            var layout = new TableLayoutPanel
            {
                ColumnCount = 1,
                RowCount = 10,
                Dock = DockStyle.Fill,
                Padding = new Padding(22, 18, 22, 18)
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Six fixed rows hold the title through the latest label; row 6, the notes box, takes
            // all remaining height via the percent row, followed by the fixed state, progress and
            // button rows, ten rows in all.
            foreach (var height in new[] { 32, 29, 24, 31, 31, 30 })
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 29));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 41));
            var title = TextLabel("SOFTWARE UPDATES", gold);
            title.Font = new Font("Segoe UI Semibold", 16f);
            layout.Controls.Add(title, 0, 0);
            layout.Controls.Add(TextLabel("Installed version: " + AppRelease.Version, ink), 0, 1);
            layout.Controls.Add(TextLabel("Update address on your website", ink), 0, 2);
            feed = new TextBox { Text = preferences.FeedUrl, Dock = DockStyle.Fill, BackColor = field, ForeColor = ink, BorderStyle = BorderStyle.FixedSingle };
            layout.Controls.Add(feed, 0, 3);
            auto = new CheckBox { Text = "Automatically check for updates when the app opens", Checked = preferences.AutomaticChecks, AutoSize = true, ForeColor = ink, Dock = DockStyle.Top };
            layout.Controls.Add(auto, 0, 4);
            latest = TextLabel("", gold);
            layout.Controls.Add(latest, 0, 5);
            notes = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, BackColor = field, ForeColor = ink, BorderStyle = BorderStyle.None, Margin = new Padding(0, 0, 0, 9) };
            layout.Controls.Add(notes, 0, 6);
            state = TextLabel("Check for an available release.", ink);
            state.AutoSize = false;
            state.Dock = DockStyle.Fill;
            state.AutoEllipsis = true;
            state.Margin = new Padding(0, 3, 0, 0);
            layout.Controls.Add(state, 0, 7);
            // A maximum of 1000 gives per-mille resolution, which Install's progress scaling
            // targets.
            progress = new ThemedProgress { Maximum = 1000, Dock = DockStyle.Fill, Margin = new Padding(0, 3, 0, 10) };
            layout.Controls.Add(progress, 0, 8);
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = new Padding(0) };
            check = ActionButton("Save & check", false, async delegate { await Check(); });
            install = ActionButton("Download, install & restart", true, async delegate { await Install(); });
            close = ActionButton("Close", false, delegate { Close(); });
            buttons.Controls.Add(check);
            buttons.Controls.Add(install);
            buttons.Controls.Add(close);
            layout.Controls.Add(buttons, 0, 9);
            Controls.Add(layout);
        }

        void SavePreferences()
        {
            // The trimmed address goes to UpdateSecurity.Https before anything is assigned, so if
            // that call throws, the preferences keep their old values and callers can show the
            // exception message.
            UpdateSecurity.Https(feed.Text.Trim());
            preferences.FeedUrl = feed.Text.Trim();
            preferences.AutomaticChecks = auto.Checked;
            preferences.Save();
        }

        void ShowRelease()
        {
            var available = release != null && release.Number > AppRelease.Current;
            latest.Text = available ? "New version available: " + release.version : "Current version: " + AppRelease.Version;
            notes.Text = release == null
                ? "App updates come from your website.\r\n\r\nInstall restarts the app. Your saved settings and videos are kept."
                : release.notes ?? "";
            // While a run is in progress the install button stays disabled, even if a newer
            // release is already known.
            install.Enabled = working ? false : available;
        }

        void Working(bool value)
        {
            working = value;
            feed.Enabled = auto.Enabled = check.Enabled = !value;
            // Recomputes the same availability test as ShowRelease, so leaving the working state
            // re-enables Install only for a newer release.
            install.Enabled = !value && release != null && release.Number > AppRelease.Current;
            close.Text = value ? "Cancel" : "Close";
        }

        async Task Check()
        {
            // If saving fails, for example because the address is rejected, the message is shown
            // and no check starts, so the working state is never entered.
            try { SavePreferences(); } catch (Exception ex) { state.Text = ex.Message; return; }
            Working(true);
            cancellation = new CancellationTokenSource();
            state.Text = "Checking your website…";
            // Clearing the release before the request means a failed or cancelled check leaves
            // nothing stale that Install could act on.
            release = null;
            ShowRelease();
            try
            {
                release = await client.Check(preferences.FeedUrl, cancellation.Token);
                // The check time is recorded and saved only when the feed returned a release.
                preferences.LastCheckUtc = DateTime.UtcNow;
                preferences.Save();
                state.Text = release.Number > AppRelease.Current
                    ? "Update ready. Install will close and restart this app."
                    : "You have the latest version.";
            }
            catch (OperationCanceledException)
            {
                state.Text = "Update check cancelled or timed out.";
            }
            catch (Exception ex)
            {
                state.Text = "Could not check for updates.";
                notes.Text = "The update address may not be live yet, or the internet connection failed.\r\n\r\n" + ex.Message;
            }
            finally
            {
                // Working(false) must run before ShowReleaseAfterCheck, because ShowRelease keeps
                // Install disabled while working is still true.
                Working(false);
                ShowReleaseAfterCheck();
                cancellation.Dispose();
                cancellation = null;
                // When a close arrived mid-check, this Close now passes ClosingUpdate's
                // non-working branch, saving preferences and closing.
                if (closeWhenStopped) Close();
            }
        }

        /// <summary>
        /// After a failure this keeps the error text the catch block put in the notes box; calling
        /// ShowRelease with a null release would replace it with the default text.
        /// </summary>
        void ShowReleaseAfterCheck()
        {
            if (release != null) ShowRelease();
            else
            {
                latest.Text = "Installed version: " + AppRelease.Version;
                install.Enabled = false;
            }
        }

        async Task Install()
        {
            // Install does nothing unless a strictly newer release is known; equal or older
            // versions are ignored.
            if (release == null || release.Number <= AppRelease.Current) return;
            Working(true);
            cancellation = new CancellationTokenSource();
            progress.Value = 0;
            try
            {
                SavePreferences();
                state.Text = "Downloading update…";
                // Progress<T> is created on the UI thread, so its handler runs there and can touch
                // controls. Example: size 52428800 bytes and received 26214400 give 500 per mille,
                // shown as "25.0 / 50.0 MiB"; Math.Min caps the value at 1000 before the cast.
                var report = new Progress<long>(received => { progress.Value = (int)Math.Min(1000L, (received * 1000L) / release.size); state.Text = "Downloading: " + (received / 1048576.0).ToString("0.0") + " / " + (release.size / 1048576.0).ToString("0.0") + " MiB"; });
                var clock = Stopwatch.StartNew();
                // Starting at -200 makes the first callback pass the 150 ms test at elapsed time
                // 0, since 0 − (−200) = 200.
                long lastReport = -200;
                string job = await client.Download(release, received =>
                {
                    // Reports are throttled to one per 150 ms, but the final byte count always
                    // gets through, so the bar reaches its end.
                    if (clock.ElapsedMilliseconds - lastReport >= 150 || received == release.size)
                    {
                        lastReport = clock.ElapsedMilliseconds;
                        ((IProgress<long>)report).Report(received);
                    }
                }, cancellation.Token);
                // A cancel that lands after the download completes still stops the run here,
                // before the installer is launched.
                cancellation.Token.ThrowIfCancellationRequested();
                state.Text = "Verified. Preparing restart…";
                // From here the form cannot be closed: installing makes ClosingUpdate reject the
                // close, and the Close button is disabled.
                installing = true;
                close.Enabled = false;
                // The program's own file: under Mono the process's main module is the runtime.
                string target = Application.ExecutablePath;
                // LaunchInstaller runs on a pool thread so the UI thread stays responsive while it
                // works.
                await Task.Run(() => UpdateClient.LaunchInstaller(job, target));
                FinishInstallerHandoff();
            }
            catch (OperationCanceledException)
            {
                state.Text = "Download cancelled. Current app is unchanged.";
            }
            catch (Exception ex)
            {
                state.Text = "Update not installed. Current app is unchanged.";
                notes.Text = ex.Message;
            }
            finally
            {
                // This also runs after a successful handoff, which has already closed the form,
                // hence the IsDisposed test before any second Close.
                installing = false;
                Working(false);
                close.Enabled = true;
                if (cancellation != null) { cancellation.Dispose(); cancellation = null; }
                if (closeWhenStopped && !IsDisposed) Close();
            }
        }

        /// <summary>
        /// installing is cleared before Close, because ClosingUpdate would otherwise cancel this
        /// close; UpdateStarted is set first so the close does not re-save preferences.
        /// </summary>
        void FinishInstallerHandoff()
        {
            UpdateStarted = true;
            installing = false;
            Working(false);
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Three cases: during install handoff the close is refused; during a check or download it
        /// is deferred and the token is cancelled; otherwise preferences are saved unless an update
        /// has started.
        /// </summary>
        void ClosingUpdate(object sender, FormClosingEventArgs e)
        {
            if (installing) { e.Cancel = true; return; }
            if (working)
            {
                closeWhenStopped = true;
                e.Cancel = true;
                if (cancellation != null) cancellation.Cancel();
                state.Text = "Cancelling…";
            }
            else if (!UpdateStarted)
            {
                // Save errors are swallowed here so an invalid address in the box cannot keep the
                // window from closing.
                try { SavePreferences(); }
                catch { }
            }
        }
    }
}
