namespace GaldaVex.Browser
{
    /// <summary>
    /// The items of the browsers' context menus; 0 is the greyed version line.
    /// </summary>
    public enum ContextMenuCommand
    {
        DevTools = 1,
        DownloadManager,
        Refresh,
        Copy,
        CheckUpdate
    }
}
