namespace Autoupdate
{
    /// <summary>
    /// Lasted status type.
    /// </summary>
    public enum UpdateStatusType
    {
        /// <summary>
        /// Susess.
        /// </summary>
        Susess,
        /// <summary>
        /// Error network.
        /// </summary>
        FailNetwork,
        /// <summary>
        /// Error other.
        /// </summary>
        Fail,
        /// <summary>
        /// Unknown.
        /// </summary>
        Unknown,
        /// <summary>
        /// Sussess checksum.
        /// </summary>
        CheckSumSusses,
        /// <summary>
        /// Values are numbered by position. Inserting a member earlier shifts the number of this
        /// member and every later one.
        /// </summary>
        BeginUpdate,
        /// <summary>
        /// Đang cập nhật.
        /// </summary>
        Updating,
        Stopped
    }
}
