using CoreResources.Interfaces;
using System;

using System.Windows.Threading;

namespace CoreResources.Services
{
    /// <summary>
    /// Serwis invoke i beginInvoke
    /// </summary>
    public class ContextService : IContextService
	{
        Dispatcher dispatcher;

        /// <summary>
        /// The parameterless constructor binds to the dispatcher of the calling thread, so it must
        /// be created on the UI thread to marshal onto it.
        /// </summary>
        public ContextService() : this(Dispatcher.CurrentDispatcher) { }


        public ContextService(Dispatcher dispatcher)
        {
            this.dispatcher = dispatcher;
        }

        /// <summary>
        /// BeginInvoke
        /// </summary>
        /// <param name="action"></param>
        public void BeginInvoke(Action action)
        {
            // Runs inline when already on the dispatcher thread, so the action may complete before
            // this call returns; otherwise it is queued and returns at once.
            if (dispatcher.CheckAccess()) // jesteśmy na wątku UI
                action();
            else dispatcher.BeginInvoke(action);
        }

        /// <summary>
        /// Invoke
        /// </summary>
        /// <param name="action"></param>
        public void Invoke(Action action)
        {
            // Checking access first avoids a needless dispatcher round trip when already on the
            // dispatcher thread.
            if (dispatcher.CheckAccess()) // jesteśmy na wątku UI
                action();
            else dispatcher.Invoke(action);
        }

    }
}
