using System;
using System.Threading;

namespace PELDEBEX.Library.CommonLibrary
{
    /// <summary>
    /// A background job that a host starts and stops.
    /// </summary>
    public interface IMonitor
    {
        void Start();
        void Stop();
    }

    /// <summary>
    /// Raises BufferedEvent when the data it serves has changed.
    /// </summary>
    public interface IBufferedEventSource
    {
        event EventHandler BufferedEvent;
    }

    /// <summary>
    /// Monitor lock on an object that throws a TimeoutException when it is not had within 10 s;
    /// Dispose releases it.
    /// </summary>
    public struct TimedLock : IDisposable
    {
        private readonly object m_target;

        private TimedLock(object target)
        {
            m_target = target;
        }

        public static TimedLock Lock(object target)
        {
            if (!Monitor.TryEnter(target, TimeSpan.FromSeconds(10)))
                throw new TimeoutException("Timeout waiting for lock");

            return new TimedLock(target);
        }

        public void Dispose()
        {
            Monitor.Exit(m_target);
        }
    }
}
