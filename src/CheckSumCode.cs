namespace Autoupdate
{
    /// <summary>
    /// Kiểu kiểm tra checksum.
    /// </summary>
    internal enum CheckSumCode
    {
        /// <summary>
        /// Giống nhau.
        /// </summary>
        Susses,
        /// <summary>
        /// Khác nhau.
        /// </summary>
        Fail
    }
}
