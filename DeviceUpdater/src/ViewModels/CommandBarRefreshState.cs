/*
 * States of the command bar refresh: idle, running, succeeded or failed.
 */
namespace DeviceUpdater.ViewModels
{
    public enum CommandBarRefreshState
    {
        None,
        IsRefreshing,
        RefreshSuccessful,
        RefreshFailed
    }
}
