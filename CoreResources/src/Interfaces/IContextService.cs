/*
 * Contract for handing an action to a context, waiting (Invoke) or not (BeginInvoke).
 */
using System;

namespace CoreResources.Interfaces
{
    public interface IContextService
    {
        void BeginInvoke(Action action);
        void Invoke(Action action);
    }
}
