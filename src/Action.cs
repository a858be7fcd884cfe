namespace Autoupdate
{
    /// <summary>
    /// Action.
    /// </summary>
    public delegate void Action();
    /// <summary>
    /// Invoke delegate.
    /// </summary>
    internal delegate void BeginInvokeDelegate();
}
