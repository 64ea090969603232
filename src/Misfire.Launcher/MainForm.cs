/*
 * Every button runs its job through Start, which remembers the shown state in `before`, switches
 * to Busy and runs the job on a background thread. The job's result is applied back on the window
 * thread through BeginInvoke. That result is the state the job returns, `before` on cancellation,
 * or Failed with the exception message. SetState turns a state into label text and button
 * enablement. Examine compares the newest release with the installed tag, and install and repair
 * end by running it again. If Examine hands over to a newer launcher, the window closes instead.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace MisfireLauncher
{
    // The launcher's window. It shows what is published and what is installed, and runs every
    // job (check, install or update, repair, move, play) on a worker thread, Busy meanwhile.
    internal class MainForm : Form
    {
        /// <summary>
        /// A job reports through the progress callback, polls `cancelled`, and returns the state to
        /// show when it finishes.
        /// </summary>
        private delegate UpdateState Job(Core.Progress prog, Func<bool> cancelled);

        private readonly Label stateLabel = new Label();
        private readonly TextBox notesBox = new TextBox();
        private readonly Label folderLabel = new Label();
        private readonly Label stageLabel = new Label();
        private readonly ProgressBar bar = new ProgressBar();
        private readonly Button checkButton = new Button();
        private readonly Button installButton = new Button();
        private readonly Button updateButton = new Button();
        private readonly Button playButton = new Button();
        private readonly Button repairButton = new Button();
        private readonly Button openButton = new Button();
        private readonly Button folderButton = new Button();
        private readonly Button cancelButton = new Button();

        private UpdateState state = UpdateState.Checking;
        private UpdateState before;              // the state a job started from
        private string failure = "";
        private ReleaseInfo latest;
        private string installed;
        private bool cancellable;
        private bool handedOver;                 // a newer launcher was started in this one's place
        /// <summary>
        /// Volatile because the Cancel click sets it on the window thread while the worker's poll
        /// reads it.
        /// </summary>
        private volatile bool cancelRequested;

        public MainForm()
        {
            Text = "Misfire Launcher";
            ClientSize = new Size(600, 420);
            MinimumSize = new Size(616, 360);

            stateLabel.SetBounds(12, 12, 576, 40);
            stateLabel.Font = new Font(Font.FontFamily, 11f, FontStyle.Bold);
            notesBox.SetBounds(12, 56, 576, 200);
            notesBox.Multiline = true;
            notesBox.ReadOnly = true;
            notesBox.ScrollBars = ScrollBars.Vertical;
            folderLabel.SetBounds(12, 264, 576, 20);
            stageLabel.SetBounds(12, 288, 576, 20);
            bar.SetBounds(12, 312, 576, 20);
            // With a maximum of 1000, Report maps a fraction to per-mille, so 0.25 becomes 250.
            bar.Maximum = 1000;
            stateLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            notesBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            folderLabel.Anchor = stageLabel.Anchor = bar.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            Controls.AddRange(new Control[] { stateLabel, notesBox, folderLabel, stageLabel, bar });

            AddButton(checkButton, "Check", 0, delegate { Start(Examine, false); });
            AddButton(installButton, "Install", 1, delegate { Start(InstallLatest, true); });
            AddButton(updateButton, "Update", 2, delegate { Start(InstallLatest, true); });
            AddButton(playButton, "Play", 3, delegate
            {
                // Returning `before` puts the window back in the state it showed before the click,
                // because Start captures `before` ahead of Busy.
                Start(delegate { Core.Launch(); return before; }, false);
            });
            AddButton(repairButton, "Repair", 4, delegate
            {
                Start(delegate(Core.Progress prog, Func<bool> cancelled)
                {
                    // `latest` is not null here, because SetState enables Repair only when both a
                    // release and an installed tag are known.
                    Core.Repair(latest, prog, cancelled);
                    return Examine(prog, cancelled);
                }, true);
            });
            AddButton(openButton, "Open folder", 5, delegate
            {
                Start(delegate { Core.OpenInstallFolder(); return before; }, false);
            });
            AddButton(folderButton, "Change folder", 6, delegate { ChangeFolder(); });
            AddButton(cancelButton, "Cancel", 7, delegate { cancelRequested = true; });

            // Checking disables every button until the Shown handler starts the first check.
            SetState(UpdateState.Checking);
            // The first check waits for Shown so that the window handle exists for the worker's
            // BeginInvoke calls.
            Shown += delegate { Start(Examine, false); };
        }

        private void AddButton(Button button, string text, int slot, EventHandler click)
        {
            button.Text = text;
            // Four buttons go in each row, 146 px apart and 34 px down per row, so slot 5 sits at
            // x 158, y 382.
            button.SetBounds(12 + (slot % 4) * 146, 348 + (slot / 4) * 34, 138, 28);
            button.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            button.Click += click;
            Controls.Add(button);
        }

        // The check: what is published against what is installed.
        private UpdateState Examine(Core.Progress prog, Func<bool> cancelled)
        {
            // A negative fraction makes Report switch the bar to marquee.
            prog("Checking for updates", -1);
            // `latest` is cleared first, so if Latest or Fetch throws, the Failed state shows no
            // notes and Repair stays disabled.
            latest = null;
            ReleaseInfo rel = Core.Latest();
            if (rel != null && rel.ManifestUrl.Length > 0)
            {
                Manifest man = Patcher.Fetch(rel);
                handedOver = Patcher.TrySelfUpdate(rel, man);
                // Start sees handedOver and closes the window instead of applying this Busy state.
                if (handedOver) return UpdateState.Busy;     // the new launcher takes over
                // Throwing here makes Start show Failed with this message.
                if (man.Launcher > Core.LauncherVersion)
                    throw new Exception(rel.Pretty + " needs a newer launcher (version " + man.Launcher + ", this is "
                                        + Core.LauncherVersion + "). Download the new Misfire-Launcher.exe from its release.");
            }
            installed = Core.InstalledTag();
            latest = rel;
            // A release with neither an asset URL nor a manifest URL counts as no build.
            if (rel == null || (rel.AssetUrl.Length == 0 && rel.ManifestUrl.Length == 0)) return UpdateState.NoBuild;
            if (installed == null) return UpdateState.NotInstalled;
            // Any tag that differs counts as an update, whether or not it is newer.
            return installed != rel.Tag ? UpdateState.UpdateAvail : UpdateState.Ready;
        }

        private UpdateState InstallLatest(Core.Progress prog, Func<bool> cancelled)
        {
            // This uses the release found by the last Examine, and the resulting state comes from
            // checking again.
            Core.Install(latest, prog, cancelled);
            return Examine(prog, cancelled);
        }

        private void ChangeFolder()
        {
            using (var dialog = new FolderBrowserDialog())
            {
                dialog.Description = "Pick the folder to keep Misfire in.";
                dialog.SelectedPath = LauncherConfig.InstallDir;
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // The chosen path goes through InstallDirFor, and the job captures the result.
                // MoveInstall gets no cancel poll, so Start is told the job cannot be cancelled.
                string dir = Core.InstallDirFor(dialog.SelectedPath);
                Start(delegate(Core.Progress prog, Func<bool> cancelled)
                {
                    Core.MoveInstall(dir, prog);
                    return before;
                }, false);
            }
        }

        private void Start(Job job, bool canCancel)
        {
            // `before` is captured before the switch to Busy, so jobs and cancellation can return
            // to the state that was shown.
            before = state;
            cancellable = canCancel;
            cancelRequested = false;
            SetState(UpdateState.Busy);
            var worker = new Thread(delegate()
            {
                UpdateState next;
                string error = null;
                // The job receives Report for progress and a poll of cancelRequested for
                // cancellation.
                try { next = job(Report, delegate { return cancelRequested; }); }
                catch (OperationCanceledException) { next = before; }
                catch (Exception e) { next = UpdateState.Failed; error = e.Message; }
                OnWindow(delegate
                {
                    // `failure` keeps the last message and is replaced only when a new error
                    // occurs.
                    if (error != null) failure = error;
                    if (handedOver) Close();
                    else SetState(next);
                });
            });
            // As a background thread, a running job does not keep the process alive after the
            // window closes.
            worker.IsBackground = true;
            worker.Start();
        }

        private void Report(string stage, double frac)
        {
            OnWindow(delegate
            {
                stageLabel.Text = stage;
                // Math.Min caps the fraction at 1, so 1.3 gives 1000 rather than a value above
                // Maximum. A negative fraction leaves the value alone.
                bar.Style = frac < 0 ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
                if (frac >= 0) bar.Value = (int)(Math.Min(1, frac) * bar.Maximum);
            });
        }

        private void OnWindow(MethodInvoker action)
        {
            // BeginInvoke posts without waiting, so the worker never blocks on the window thread.
            try { BeginInvoke(action); }
            catch (InvalidOperationException) { }   // the window is already closed
        }

        private void SetState(UpdateState next)
        {
            state = next;
            // With no known release, the name is empty.
            string name = latest != null ? latest.Pretty : "";
            switch (next)
            {
                case UpdateState.Checking: stateLabel.Text = "Checking for updates..."; break;
                case UpdateState.NoBuild: stateLabel.Text = "No build of Misfire has been published yet."; break;
                case UpdateState.NotInstalled: stateLabel.Text = name + " is ready to install."; break;
                case UpdateState.UpdateAvail: stateLabel.Text = "Update available: " + name + " (installed: " + installed + ")"; break;
                case UpdateState.Ready: stateLabel.Text = name + " is installed and ready to play."; break;
                case UpdateState.Busy: stateLabel.Text = "Working..."; break;
                case UpdateState.Failed: stateLabel.Text = "Failed: " + failure; break;
            }
            // Line endings are normalised to CRLF for the multiline TextBox. Turning CRLF into LF
            // first keeps existing CRLF pairs from gaining an extra CR.
            notesBox.Text = latest != null ? latest.Notes.Replace("\r\n", "\n").Replace("\n", "\r\n") : "";
            folderLabel.Text = "Install folder: " + LauncherConfig.InstallDir;

            // Failed counts as idle, so folder actions and Repair stay available after an error.
            bool idle = next != UpdateState.Checking && next != UpdateState.Busy;
            // Check is offered only in NoBuild or Failed, because the other settled states come
            // from a check that succeeded.
            checkButton.Enabled = next == UpdateState.NoBuild || next == UpdateState.Failed;
            installButton.Enabled = next == UpdateState.NotInstalled;
            updateButton.Enabled = next == UpdateState.UpdateAvail;
            playButton.Enabled = next == UpdateState.Ready;
            repairButton.Enabled = idle && installed != null && latest != null;
            openButton.Enabled = folderButton.Enabled = idle;
            // Cancel is enabled only while a job started as cancellable is running.
            cancelButton.Enabled = !idle && cancellable;
            // Once idle, the stage text and progress bar are reset, since a job may have left them
            // mid-way or in marquee.
            if (idle)
            {
                stageLabel.Text = "";
                bar.Style = ProgressBarStyle.Continuous;
                bar.Value = 0;
            }
        }
    }
}
