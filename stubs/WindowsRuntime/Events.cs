// Stand-in for the Windows Runtime event types that IxneVexMail calls (System.Runtime.InteropServices.WindowsRuntime
// EventRegistrationToken and EventRegistrationTokenTable<T>); runs on .NET delegates.
using System.Collections.Generic;

namespace System.Runtime.InteropServices.WindowsRuntime
{
    /// <summary>Names one added handler, so that it can be removed by token.</summary>
    public struct EventRegistrationToken
    {
        internal readonly long Value;

        internal EventRegistrationToken(long value)
        {
            Value = value;
        }
    }

    /// <summary>The handlers of one event, each under its token, and the delegate that invokes them all.</summary>
    public sealed class EventRegistrationTokenTable<T> where T : class
    {
        private readonly List<KeyValuePair<long, T>> handlers = new List<KeyValuePair<long, T>>();
        private long lastToken;

        /// <summary>The field holds the table; a null field gets a new one.</summary>
        public static EventRegistrationTokenTable<T> GetOrCreateEventRegistrationTokenTable(ref EventRegistrationTokenTable<T> refEventTable)
        {
            if (refEventTable == null)
            {
                Threading.Interlocked.CompareExchange(ref refEventTable, new EventRegistrationTokenTable<T>(), null);
            }
            return refEventTable;
        }

        /// <summary>All handlers combined in the order they were added; null when there are none.</summary>
        public T InvocationList
        {
            get
            {
                lock (handlers)
                {
                    Delegate all = null;
                    foreach (KeyValuePair<long, T> handler in handlers)
                    {
                        all = Delegate.Combine(all, (Delegate)(object)handler.Value);
                    }
                    return (T)(object)all;
                }
            }
        }

        public EventRegistrationToken AddEventHandler(T handler)
        {
            lock (handlers)
            {
                if (handler == null)
                {
                    return new EventRegistrationToken(0);
                }
                lastToken++;
                handlers.Add(new KeyValuePair<long, T>(lastToken, handler));
                return new EventRegistrationToken(lastToken);
            }
        }

        /// <summary>Removes the handler added last that equals the given one.</summary>
        public void RemoveEventHandler(T handler)
        {
            lock (handlers)
            {
                for (int i = handlers.Count - 1; i >= 0; i--)
                {
                    if (Equals(handlers[i].Value, handler))
                    {
                        handlers.RemoveAt(i);
                        return;
                    }
                }
            }
        }
    }
}
