namespace Autoupdate
{
    /// <summary>
    /// Kiểu hộp thoại sẽ hiển thị trong quá trình cập nhật.
    /// </summary>
    public enum AlertFormType
    {
        /// <summary>
        /// Exit has value 0, so an unset AlertFormType reads as Exit.
        /// </summary>
        Exit,
        Notification
    }
}
