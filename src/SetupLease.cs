using System;
using System.Threading;

namespace PrinterSetup
{
    /// <summary>One install batch at a time on this PC, across every running copy of the program.</summary>
    static class SetupLease
    {
        /// <summary>Waits until no other batch runs; disposing the lease (on the same thread) lets the next one in.</summary>
        public static IDisposable EnterInstall()
        {
            Mutex m = new Mutex(false, @"Global\MELTATRASetup.Install");
            // A copy that died mid-install leaves the mutex abandoned; the wait still grants it.
            try { m.WaitOne(); }
            catch (AbandonedMutexException) { }
            return new Lease(m);
        }

        sealed class Lease : IDisposable
        {
            Mutex _m;
            public Lease(Mutex m) { _m = m; }
            public void Dispose()
            {
                if (_m == null) return;
                _m.ReleaseMutex();
                _m.Dispose();
                _m = null;
            }
        }
    }
}
