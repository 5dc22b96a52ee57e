using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Threading;

namespace CoreResources.MVVM
{
    /// <summary>
    /// Registrations are kept by strong reference in a static, unsynchronized dictionary, so
    /// subscribers stay alive until unregistered and all calls must come from one thread.
    /// </summary>
    public static class Mediator
    {
        // store lists of actions registered by a token
        static IDictionary<string, List<Action<object>>> actions =
          new Dictionary<string, List<Action<object>>>();

        public static void Register(string token, Action<object> callback)
        {
            // A null token throws here, because Dictionary rejects null keys.
            if (!actions.ContainsKey(token))
            {
                var list = new List<Action<object>>();
                list.Add(callback);
                actions.Add(token, list);
            }
            else
            {
                bool found = false;

                // jeżeli istnieją wpisy dla powtarzające się na liście <token> to odrzucaj rejestrację jako zbędną
                foreach (Action<object> act in actions[token])
                {
                    // The same target and the same method, so equal methods of different types
                    // do not match. Two lambdas in one class are distinct methods and do not match.
                    if (act.Target == callback.Target && act.Method == callback.Method)
                    {
                        found = true;
                    }
                }

                if (!found)
                    actions[token].Add(callback);
            }

        }

        // remove the first matching item from the token list
        public static void Unregister(string token, Action<object> callback)
        {
            // An empty list is left in the dictionary after its last callback is removed.
            if (actions.ContainsKey(token))
            {
                for (int i = 0; i < actions[token].Count; ++i)
                {
                    if (actions[token][i].Target == callback.Target && actions[token][i].Method == callback.Method)
                    {
                        // Registration blocks duplicates, so at most one entry can match and
                        // stopping at the first is enough.
                        actions[token].RemoveAt(i);
                        break;
                    }
                }
            }
        }

        // call all actions in token list
        public static void NotifyColleagues(string token, object args)
        {
            if (actions.ContainsKey(token))
            {
                // A callback that registers or unregisters on the same token during this loop
                // changes the list and makes the enumerator throw.
                foreach (var action in actions[token])
                {
                    // An exception in one callback stops delivery to the rest.
                    action(args);
                }
            }
        }

        /// <summary>
        /// Wysyła wiadomość zostanie dostarczona w wątku zdefiniowanym przez dispatcher.
        /// </summary>
        /// <param name="token">token wiadomości</param>
        /// <param name="args">argument wiadomości</param>
        /// <param name="dispatcher">dispatcher obioektowy</param>
        public static void NotifyColleagues(string token, object args, Dispatcher dispatcher)
        {
            // Invoke blocks the caller until all callbacks finish on the dispatcher thread.
            dispatcher.Invoke(delegate
            {
                NotifyColleagues(token, args);
            });
        }

        /// <summary>
        /// Wysyła wiadomość zostanie dostarczona w wątku zdefiniowanym przez SynchronizationContext.
        /// </summary>
        /// <param name="token">token wiadomości</param>
        /// <param name="args">argument wiadomości</param>
        /// <param name="context">synchronization context</param>
        public static void NotifyColleagues(string token, object args, SynchronizationContext context)
        {
            // Post returns at once; the callbacks run later on the context's thread, and their
            // exceptions do not reach the sender.
            context.Post(o =>
            {
                NotifyColleagues(token, args);
            }, null);
        }
    }


}
