namespace BelneDor
{
    /// <summary>
    /// Implemented by every page; MainWindow.SetRightPage registers the shown page's result
    /// callback and unregisters the others.
    /// </summary>
    public interface IUiCallback
    {
        void registerUiResultCallback();
        void unregisterUiResultCallback();
    }
}
