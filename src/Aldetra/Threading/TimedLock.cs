/*
 * Wraps Monitor.TryEnter in a disposable struct so that a using block takes an object's monitor
 * with a time limit and releases it in Dispose. Lock throws LockTimeoutException instead of
 * returning when the wait runs out.
 */
using System;
using System.Threading;

namespace Aldetra.Threading
{
    public struct TimedLock : IDisposable
    {
        public static TimedLock Lock(object o)
        {
            return Lock(o, TimeSpan.FromSeconds(10));
        }

        public static TimedLock Lock(object o, TimeSpan timeout)
        {
            TimedLock tl = new TimedLock(o);
            if (!Monitor.TryEnter(o, timeout))
            {
                // At this point no monitor is held, so the caller never receives a value it would
                // have to dispose.
                throw new LockTimeoutException();
            }

            return tl;
        }

        object _target;
        private TimedLock(object o)
        {
            _target = o;
        }

        public void Dispose()
        {
            // This must run on the thread that called Lock, because Monitor.Exit throws when the
            // current thread does not own the monitor.
            Monitor.Exit(_target);
        }
    }


    [Serializable]
    public class LockTimeoutException : System.ApplicationException
    {
        public LockTimeoutException()
            : base("Timeout waiting for lock") { }

        public LockTimeoutException(string message)
            : base(message) { }

        public LockTimeoutException(string message, System.Exception innerException)
            : base(message, innerException) { }

        protected LockTimeoutException(System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }

        public override string ToString() { return base.ToString(); }
    }
}
