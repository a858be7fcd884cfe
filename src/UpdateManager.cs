using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.IO;

namespace Autoupdate
{
    /// <summary>
    /// Quản lý quá trình cập nhật.
    /// </summary>
    internal class UpdateManager
    {
        #region Fileds.

        /// <summary>
        /// Position of the current file in n_Files, read by the completion handler. It advances
        /// only after a download that was neither cancelled nor failed.
        /// </summary>
        private int index = 0;
        private List<FileCheckSum> n_Files;
        /// <summary>
        /// Set once and never cleared here, so only the first StartAsync starts downloading; later
        /// calls only make sure the folder exists.
        /// </summary>
        private bool n_Downloading;

        /// <summary>
        /// Đường dẫn chứa file.
        /// </summary>
        private string n_FolderPath;
        /// <summary>
        /// Đường dẫn tải về file cập nhật.
        /// </summary>
        private string n_FolderUpdate;

        private AutoupdateConfig n_Config;
        private WebClient webUpdate;
        #endregion

        #region Events.
        /// <summary>
        /// Phát sinh khi bắt đầu cập nhật.
        /// </summary>
        public event EventHandler BeginUpdate;
        /// <summary>
        /// Phát sinh khi cập nhật thành công toàn bộ chương trình.
        /// </summary>
        public event EventHandler UpdateCompleted;
        /// <summary>
        /// Phát sinh khi tiết trình cập nhật thay đổi.
        /// </summary>
        public event EventHandler ProcessUpdateChanged;
        /// <summary>
        /// Phát sinh khi bắt đầu cập nhật file.
        /// </summary>
        public event EventHandler<UpdateFileEventArgs> BeginUpdateFile;
        /// <summary>
        /// Phát sinh khi tập tin gặp lỗi.
        /// </summary>
        public event EventHandler<UpdateFileEventArgs> UpdateFileFail;
        /// <summary>
        /// Phát sinh khi cập nhật file thành công.
        /// </summary>
        public event EventHandler<UpdateFileEventArgs> UpdateFileCompleted;
        /// <summary>
        /// Phát sinh khi tiến trình cập nhật file thay đổi.
        /// </summary>
        public event EventHandler<UpdateFileEventArgs> ProcessUpdateFileChanged;
        /// <summary>
        /// Phát sinh khi dừng cập nhật.
        /// </summary>
        public event EventHandler Stopped;
        #endregion

        #region Contruction.
        internal UpdateManager(List<FileCheckSum> files, AutoupdateConfig config)
        {
            n_Files = files;
            n_Config = config;
            n_FolderPath = Directory.GetCurrentDirectory();
            n_FolderUpdate = Path.Combine(n_FolderPath, "autoupdate");
            n_Downloading = false;
        }
        #endregion

        #region Update functions.
        public void StartAsync()
        {
            // DoWork runs on a thread-pool thread, so BeginUpdate and the first BeginUpdateFile
            // are raised off the UI thread. Handlers that touch controls must marshal.
            BackgroundWorker startWork = new BackgroundWorker();
            startWork.DoWork += new DoWorkEventHandler(startWork_DoWork);
            startWork.RunWorkerAsync();
        }

        private void startWork_DoWork(object sender, DoWorkEventArgs e)
        {
            //Folder update.
            if (!Directory.Exists(n_FolderUpdate))
            {
                Directory.CreateDirectory(n_FolderUpdate);
            }
            //Start.
            if (!n_Downloading)
            {
                n_Downloading = true;
                if (BeginUpdate != null)
                {
                    BeginUpdate.Invoke(this, EventArgs.Empty);
                }
                StartUpdate();
            }
        }

        public void StopAsync()
        {
            // Cancels only the current file. The completion handler then raises Stopped and leaves
            // index on that file. Before the first download there is nothing to cancel.
            if (webUpdate != null)
            {
                webUpdate.CancelAsync();
            }
        }

        private void StartUpdate()
        {
            // An empty list raises UpdateCompleted at once.
            if (index < n_Files.Count)
            {
                StartUpdate(n_Files[index]);
            }
            else
            {
                if (UpdateCompleted != null)
                {
                    UpdateCompleted.Invoke(this, EventArgs.Empty);
                }
            }
        }

        private void StartUpdate(FileCheckSum file)
        {
            // Any exception before DownloadFileAsync raises UpdateFileFail. Nothing calls
            // StartUpdate again after that, so the remaining files are not fetched.
            try
            {
                //Begin update file.
                if (BeginUpdateFile != null)
                {
                    BeginUpdateFile.Invoke(this, new UpdateFileEventArgs(file.Path, 0));
                }
                //Check folder.
                string fileName = Path.Combine("autoupdate", file.Path);
                // Path.Combine returns a rooted file.Path unchanged, and ".." can climb out. For
                // example, "..\x.dll" resolves beside "autoupdate", not inside it. Checking the
                // full path rejects both.
                if (!IsInsideFolder(fileName, n_FolderUpdate))
                {
                    throw new InvalidOperationException("File path is outside the update folder: " + file.Path);
                }
                string folderPath = Path.GetDirectoryName(fileName);
                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }
                //Link
                string sLink = n_Config.Server + file.Link;
                //Begin update.
                webUpdate = new WebClient();
                webUpdate.DownloadProgressChanged += new DownloadProgressChangedEventHandler(webUpdate_DownloadProgressChanged);
                webUpdate.DownloadFileCompleted += new AsyncCompletedEventHandler(webUpdate_DownloadFileCompleted);
                // Returns at once. The next file is started from DownloadFileCompleted, not from
                // here. The file goes with each event, as progress can come in after index moved on.
                webUpdate.DownloadFileAsync(new Uri(sLink), fileName, file);
            }
            catch (Exception e)
            {
                if (UpdateFileFail != null)
                {
                    UpdateFileFail.Invoke(this, new UpdateFileEventArgs(file.Path, 0));
                }
                Console.WriteLine(e.Message);
            }

        }

        private static bool IsInsideFolder(string path, string folder)
        {
            // The trailing separator stops a sibling such as "C:\app\autoupdateX\f" from matching
            // the prefix "C:\app\autoupdate".
            string fullFolder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            // Case is ignored because Windows paths are not case-sensitive.
            return fullPath.StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase);
        }

        private void webUpdate_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            ((WebClient)sender).Dispose();
            if (e.Cancelled)
            {
                if (Stopped != null)
                {
                    Stopped.Invoke(this, EventArgs.Empty);
                }
            }
            else if (e.Error != null)
            {
                // A download that met an error fails like StartUpdate(FileCheckSum) does: the
                // remaining files are not fetched.
                if (UpdateFileFail != null)
                {
                    UpdateFileFail.Invoke(this, new UpdateFileEventArgs(n_Files[index].Path, 0));
                }
                Console.WriteLine(e.Error.Message);
            }
            else
            {
                if (UpdateFileCompleted != null)
                {
                    UpdateFileCompleted.Invoke(this, new UpdateFileEventArgs(n_Files[index].Path, 0));
                }
                index++;
                StartUpdate();
            }
        }

        private void webUpdate_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            if (ProcessUpdateFileChanged != null)
            {
                // Size can be -1 when the length is unknown.
                ProcessUpdateFileChanged.Invoke(this, new UpdateFileEventArgs(((FileCheckSum)e.UserState).Path, e.TotalBytesToReceive, e.BytesReceived, e.ProgressPercentage));
            }
            if (ProcessUpdateChanged != null)
            {
                // Carries no data, so listeners must work out overall progress themselves.
                ProcessUpdateChanged.Invoke(this, EventArgs.Empty);
            }
        }

        #endregion
    }
}
