/*
 * Exposes the application-wide LogService log to the view. Every instance shows the same Messages
 * collection from the singleton, and in design mode the constructor adds three sample messages to
 * it.
 */
using CoreResources.MVVM;
using DeviceUpdater.Services;
using System.Collections.ObjectModel;

namespace DeviceUpdater.ViewModels
{
    public class LogViewModel : BindableBase
    {
        #region Constructor
        public LogViewModel()
        {
            if (IsInDesignMode)
            {
                var logsService = LogService.Instance;
                logsService.AddMessage("Test message 1.");
                logsService.AddMessage("Test message 2.");
                logsService.AddMessage("Test message 3.");
            }
        }
        #endregion

        public ObservableCollection<LogMessage> Messages
        {
            get
            {
                return LogService.Instance.Messages;
            }
        }
    }
}
