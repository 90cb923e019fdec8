/*
 * Builds the launcher window and runs the install flow from it. On first show it asks for an
 * install folder if none was chosen yet. A background thread then checks for a launcher update,
 * updates the game and loads the news text. Choosing a new folder later reruns only the game
 * update. Worker code reaches the controls only through Log, Progress and UI, which post work to
 * the UI thread with BeginInvoke.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace melritec
{
    public sealed class MainForm : Form
    {
        private readonly Config _cfg;
        private readonly TextBox _log = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
        private readonly TextBox _whatsNew = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Right, Width = 320 };
        private readonly ProgressBar _progress = new ProgressBar { Dock = DockStyle.Bottom };
        private readonly Label _installDir = new Label { Dock = DockStyle.Top, Height = 24, TextAlign = ContentAlignment.MiddleLeft };
        private readonly Button _folder = new Button { Text = "Install folder...", Width = 120 };

        public MainForm(Config cfg)
        {
            _cfg = cfg;
            Text = "Obvirex Launcher";
            ClientSize = new Size(860, 480);

            var cancel = new Button { Text = "Cancel", Width = 90 };
            var play = new Button { Text = "Play", Width = 90 };
            // Cancel does not stop the worker thread; it asks HttpClientEx to cancel, and any
            // resulting exception from the update is logged by the catch in StartWork.
            cancel.Click += (s, e) => HttpClientEx.RequestCancel();
            _folder.Click += (s, e) => { if (ChooseInstallDir()) StartWork(false); };
            play.Click += (s, e) => Play();

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36, FlowDirection = FlowDirection.RightToLeft };
            buttons.Controls.AddRange(new Control[] { play, cancel, _folder });

            Controls.Add(_log);
            Controls.Add(_whatsNew);
            Controls.Add(_installDir);
            Controls.Add(_progress);
            Controls.Add(buttons);
            ShowInstallDir();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The dialog's result is ignored: if it is cancelled, the work still runs against the
            // configured InstallDir.
            if (!_cfg.HasUserChosenInstallDir()) ChooseInstallDir();
            StartWork(true);
        }

        private bool ChooseInstallDir()
        {
            using (var dlg = new FolderBrowserDialog { Description = "Choose the folder to install Obvirex into", SelectedPath = _cfg.InstallDir })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return false;
                try { _cfg.SaveInstallDir(dlg.SelectedPath); }
                catch (Exception ex) { Log("Install folder not changed: " + ex.Message); return false; }
            }
            ShowInstallDir();
            return true;
        }

        private void ShowInstallDir()
        {
            _installDir.Text = "Install folder: " + _cfg.InstallDir;
        }

        // Updates run off the UI thread; the callbacks come back through BeginInvoke.
        private void StartWork(bool atStart)
        {
            // Disabled while the worker runs so a second folder change cannot start another update
            // alongside it; re-enabled after the game update, even when that update fails.
            _folder.Enabled = false;
            new Thread(() =>
            {
                // A true result closes the form, which skips the game update and the news.
                if (atStart && new LauncherUpdater(_cfg).CheckAndApply(Log, Progress))
                {
                    UI(Close);
                    return;
                }
                try { new Updater(_cfg).RunUpdateWithCallbacks(Log, Progress); }
                catch (Exception ex) { Log("Update failed: " + ex.Message); }
                UI(() => _folder.Enabled = true);
                if (!atStart) return;

                string error;
                // The service gets the log callback only when Verbose is set, and null otherwise.
                var items = new WhatsNewService(_cfg, _cfg.Verbose ? Log : (Action<string>)null).Fetch(out error);
                // A fetch error is shown in place of the news text.
                var text = error ?? WhatsNewService.FormatForDisplay(items);
                UI(() => _whatsNew.Text = text);
            }) { IsBackground = true }.Start();
        }

        private void Play()
        {
            try
            {
                Process.Start(new ProcessStartInfo { FileName = _cfg.ClientExePath, WorkingDirectory = _cfg.InstallDir, UseShellExecute = true });
                Log("Started " + _cfg.ClientExePath);
            }
            catch (Exception ex)
            {
                Log("Could not start the game: " + ex.Message);
            }
        }

        private void Log(string line)
        {
            UI(() => _log.AppendText(line + Environment.NewLine));
        }

        private void Progress(int pct)
        {
            // Clamps to the bar's default 0 to 100 range, so 130 shows as 100 and -5 as 0, because
            // ProgressBar.Value throws outside Minimum and Maximum.
            UI(() => _progress.Value = Math.Max(0, Math.Min(100, pct)));
        }

        private void UI(Action a)
        {
            // Calls made after the form is disposed are dropped instead of posted.
            if (!IsDisposed) BeginInvoke(a);
        }
    }
}
