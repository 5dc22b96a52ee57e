/*
 * Keeps one shared list of timestamped log messages in an observable collection that views can
 * bind to. The list only grows, and Clear is the only way to remove entries.
 */
using CoreResources.MVVM;

namespace DeviceUpdater.Services
{
    using System;
    using System.Collections.ObjectModel;

    public class LogService : BindableBase
    {
        #region Singleton

        private static LogService instance;

        public static LogService Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new LogService();
                }

                return instance;
            }
        }

        #endregion

        #region Fields

        private readonly ObservableCollection<LogMessage> messages = new ObservableCollection<LogMessage>();

        #endregion

        #region Public properties

        public ObservableCollection<LogMessage> Messages
        {
            get
            {
                return this.messages;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Null messages are ignored. Each entry is stamped with local time from DateTime.Now when
        /// it is added.
        /// </summary>
        public void AddMessage(string message)
        {
            if (message == null)
            {
                return;
            }

            this.Messages.Add(new LogMessage(DateTime.Now, message));
        }

        /// <summary>
        /// Inserts parameter into message with string.Format, so "Port {0} opened" with "COM3" logs
        /// "Port COM3 opened". If the format string does not fit one argument, for example because
        /// it uses {1}, the throw is swallowed and nothing is logged.
        /// </summary>
        public void AddMessage(string message, string parameter)
        {
            if (message == null || parameter == null)
            {
                return;
            }

            try
            {
                this.Messages.Add(new LogMessage(DateTime.Now, string.Format(message, parameter)));
            }
            catch
            {
            }
        }

        public void Clear()
        {
            this.Messages.Clear();
        }

        #endregion
    }
}
