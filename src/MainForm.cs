/*
 * Builds a fixed-size window with a status label, a per-file progress bar, a size label, an
 * overall progress bar and a Stop button, then loads AutoupdateConfig.xml from beside the exe and
 * hands its file list to an UpdateManager whose events drive the controls. The update starts once
 * the form is shown, and Stop asks the manager to stop. Each manager event reaches the controls
 * through BeginInvoke. Progress is coalesced: ProcessUpdateFileChanged only stores the latest
 * arguments, and ProcessUpdateChanged posts at most one ShowProgress until that one has run. The
 * overall bar adds the completed files to the current file's percentage and divides by the file
 * count.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Autoupdate
{
    /// <summary>
    /// The update window: reads the settings, runs UpdateManager and shows its progress.
    /// </summary>
    internal class MainForm : Form
    {
        #region Fields.
        private UpdateManager n_Manager;
        /// <summary>
        /// Number of entries in the settings, read once; it divides every overall-progress sum.
        /// </summary>
        private int n_FileCount;
        /// <summary>
        /// Files completed so far, from which with the current file's percentage the whole
        /// update's progress is worked out. Changed only on the UI thread.
        /// </summary>
        private int n_CompletedFiles;
        /// <summary>
        /// The latest progress of the current file, kept by the manager's threads. One
        /// ShowProgress at a time waits on the UI thread (n_ProgressPosted), so a fast download
        /// does not flood it.
        /// </summary>
        private UpdateFileEventArgs n_Progress;
        /// <summary>
        /// 1 while a ShowProgress is queued and has not yet started, 0 otherwise; it is set and
        /// cleared only with Interlocked.Exchange.
        /// </summary>
        private int n_ProgressPosted;

        private Label n_Status;
        private ProgressBar n_FileProgress;
        private Label n_FileSize;
        private ProgressBar n_UpdateProgress;
        private Button n_Stop;
        #endregion

        #region Contruction.
        internal MainForm()
        {
            Text = "Autoupdate";
            ClientSize = new Size(400, 150);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;

            // The controls are stacked at 24-pixel steps inside the 400x150 client area, with Stop
            // at the bottom right.
            n_Status = new Label();
            n_Status.SetBounds(12, 12, 376, 20);
            n_FileProgress = new ProgressBar();
            n_FileProgress.SetBounds(12, 36, 376, 20);
            n_FileSize = new Label();
            n_FileSize.SetBounds(12, 60, 376, 20);
            n_UpdateProgress = new ProgressBar();
            n_UpdateProgress.SetBounds(12, 84, 376, 20);
            n_Stop = new Button();
            n_Stop.SetBounds(313, 114, 75, 25);
            n_Stop.Text = "Stop";
            // Stop is enabled only once a file begins (BeginUpdateFile), and a click or EndUpdate
            // disables it again.
            n_Stop.Enabled = false;
            n_Stop.Click += new EventHandler(n_Stop_Click);
            Controls.AddRange(new Control[] { n_Status, n_FileProgress, n_FileSize, n_UpdateProgress, n_Stop });

            //Settings beside the exe.
            AutoupdateConfig config = AutoupdateConfig.Load(Path.Combine(Application.StartupPath, "AutoupdateConfig.xml"));
            n_FileCount = config.Files.Count;
            n_Manager = new UpdateManager(config.Files, config);
            n_Manager.BeginUpdate += new EventHandler(n_Manager_BeginUpdate);
            n_Manager.BeginUpdateFile += new EventHandler<UpdateFileEventArgs>(n_Manager_BeginUpdateFile);
            n_Manager.ProcessUpdateFileChanged += new EventHandler<UpdateFileEventArgs>(n_Manager_ProcessUpdateFileChanged);
            n_Manager.ProcessUpdateChanged += new EventHandler(n_Manager_ProcessUpdateChanged);
            n_Manager.UpdateFileCompleted += new EventHandler<UpdateFileEventArgs>(n_Manager_UpdateFileCompleted);
            n_Manager.UpdateFileFail += new EventHandler<UpdateFileEventArgs>(n_Manager_UpdateFileFail);
            n_Manager.Stopped += new EventHandler(n_Manager_Stopped);
            n_Manager.UpdateCompleted += new EventHandler(n_Manager_UpdateCompleted);
            // Starting on Shown rather than here means the window handle exists before any handler
            // calls BeginInvoke, which throws on a control that has no handle.
            Shown += new EventHandler(MainForm_Shown);
        }
        #endregion

        #region Form events.
        private void MainForm_Shown(object sender, EventArgs e)
        {
            n_Manager.StartAsync();
        }

        private void n_Stop_Click(object sender, EventArgs e)
        {
            // Disabled first so a second click issues no further StopAsync; the result arrives
            // later through Stopped.
            n_Stop.Enabled = false;
            n_Manager.StopAsync();
        }
        #endregion

        #region Update events.
        // UpdateManager raises these off the UI thread, so each one that touches a control
        // marshals with BeginInvoke.
        private void n_Manager_BeginUpdate(object sender, EventArgs e)
        {
            BeginInvoke(new BeginInvokeDelegate(delegate
            {
                n_Status.Text = "Updating...";
            }));
        }

        private void n_Manager_BeginUpdateFile(object sender, UpdateFileEventArgs e)
        {
            BeginInvoke(new BeginInvokeDelegate(delegate
            {
                n_Status.Text = "Downloading " + e.Name;
                // Clears the bar and size text left over from the previous file.
                n_FileProgress.Value = 0;
                n_FileSize.Text = "";
                n_Stop.Enabled = true;
            }));
        }

        private void n_Manager_ProcessUpdateFileChanged(object sender, UpdateFileEventArgs e)
        {
            // Only a reference is stored, with no UI work, so newer arguments overwrite older ones
            // and only the newest gets painted.
            n_Progress = e;
        }

        private void n_Manager_ProcessUpdateChanged(object sender, EventArgs e)
        {
            // Exchange returns the old value. The first caller after a paint sees 0 and posts;
            // later callers see 1 and skip, because the queued ShowProgress will read whatever
            // n_Progress holds by then. For example, fifty changes before the UI thread gets to it
            // give one paint.
            if (Interlocked.Exchange(ref n_ProgressPosted, 1) == 0)
            {
                BeginInvoke(new BeginInvokeDelegate(ShowProgress));
            }
        }

        private void n_Manager_UpdateFileCompleted(object sender, UpdateFileEventArgs e)
        {
            BeginInvoke(new BeginInvokeDelegate(delegate
            {
                n_CompletedFiles++;
                n_FileProgress.Value = 100;
                // For example, with 2 files, the first completion gives 1 * 100 / 2 = 50.
                n_UpdateProgress.Value = n_CompletedFiles * 100 / n_FileCount;
            }));
        }

        private void n_Manager_UpdateFileFail(object sender, UpdateFileEventArgs e)
        {
            // Failure, stop and completion all end through EndUpdate and differ only in the status
            // text.
            EndUpdate("Failed: " + e.Name);
        }

        private void n_Manager_Stopped(object sender, EventArgs e)
        {
            EndUpdate("Stopped");
        }

        private void n_Manager_UpdateCompleted(object sender, EventArgs e)
        {
            EndUpdate("Update completed");
        }

        private void ShowProgress()
        {
            // Cleared before n_Progress is read, so a change that arrives after the read posts a
            // new ShowProgress instead of being lost.
            Interlocked.Exchange(ref n_ProgressPosted, 0);
            // Read once into a local, so both bars and the label use one snapshot. For example,
            // with 4 files, 1 completed and 50% on the current file, the overall bar gets (100 +
            // 50) / 4 = 37.
            UpdateFileEventArgs e = n_Progress;
            n_FileProgress.Value = e.ProgressPercentage;
            // When Size is -1, the size label keeps its previous text.
            if (e.Size != -1)
            {
                n_FileSize.Text = e.ReceiveSize + " / " + e.Size + " bytes";
            }
            // Progress can come in late, after its file completed, so the sum is kept within the bar.
            n_UpdateProgress.Value = Math.Min(100, (n_CompletedFiles * 100 + e.ProgressPercentage) / n_FileCount);
        }

        /// <summary>
        /// Marshals by itself, so the manager's handlers can call it from any thread.
        /// </summary>
        private void EndUpdate(string status)
        {
            BeginInvoke(new BeginInvokeDelegate(delegate
            {
                n_Status.Text = status;
                n_Stop.Enabled = false;
            }));
        }
        #endregion
    }
}
