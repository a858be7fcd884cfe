using System;

namespace Autoupdate
{
    /// <summary>
    /// Xử lý sự kiện cập nhật của 1 tập tin.
    /// </summary>
    internal class UpdateFileEventArgs : UpdateEventArgs
    {
        #region Fields.
        private int n_ProgressPercentage;
        private long n_Size;
        private long n_ReceiveSize;
        private string n_Name;
        #endregion

        #region Overide functions.
        /// <summary>
        /// Received size and percentage stay zero; used for the begin, completed and fail notices,
        /// which carry no byte counts.
        /// </summary>
        public UpdateFileEventArgs(string name, long size)
        {
            n_Name = name;
            n_Size = size;
        }

        /// <summary>
        /// Progress snapshot. Size comes from WebClient's TotalBytesToReceive, which is -1 when the
        /// server sends no length.
        /// </summary>
        public UpdateFileEventArgs(String name, long size, long receiveSize, int progressPercentage)
        {
            n_Name = name;
            n_Size = size;
            n_ReceiveSize = receiveSize;
            n_ProgressPercentage = progressPercentage;
        }
        #endregion

        #region Properites.

        /// <summary>
        /// % đã được tải về.
        /// </summary>
        public int ProgressPercentage
        {
            get { return n_ProgressPercentage; }
            // Only the percentage can be changed after construction; the other values are fixed.
            set { n_ProgressPercentage = value; }
        }
        /// <summary>
        /// Tổng kích thước.
        /// </summary>
        public long Size { get { return n_Size; } }
        /// <summary>
        /// Kích thước đã tải về.
        /// </summary>
        public long ReceiveSize { get { return n_ReceiveSize; } }
        /// <summary>
        /// Tên tập tin.
        /// </summary>
        public String Name { get { return n_Name; } }
        #endregion
    }
}
