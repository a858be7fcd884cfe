namespace Autoupdate
{
    /// <summary>
    /// Loại hình màn hình.
    /// </summary>
    public enum ScreenType
    {
        /// <summary>
        /// Kiểu 3D.
        /// </summary>
        Type3D,
        /// <summary>
        /// Kiểu 2D.
        /// </summary>
        Type2D,
    }
}
