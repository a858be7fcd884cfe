using System;

namespace Autoupdate
{
    /// <summary>
    /// Class define all events about update.
    /// </summary>
    internal class UpdateEventArgs : EventArgs
    {
        /// <summary>
        /// Trạng thái của chương trình update.
        /// </summary>
        public UpdateStatusType UpdateStatus { get; set; }
    }
}
