/*
 * Allows one remote desktop session or update at a time through a shared flag: 0 is idle, 1 a
 * session and 2 an update. Begin claims the flag atomically and returns a lease whose disposal
 * releases it.
 */
using System;
using System.Threading;

namespace BraveRen
{
    public static class DesktopActivity
    {
        private static int _activity;
        private sealed class Lease : IDisposable
        {
            private int _value;
            public Lease(int value) { _value = value; }
            /// <summary>
            /// Exchange makes a second Dispose do nothing, and CompareExchange clears the shared
            /// flag only while it still holds this lease's value.
            /// </summary>
            public void Dispose() { int current = Interlocked.Exchange(ref _value, 0); if (current != 0) Interlocked.CompareExchange(ref _activity, 0, current); }
        }

        public static bool IsSessionActive { get { return Volatile.Read(ref _activity) == 1; } }
        public static IDisposable BeginSession() { return Begin(1); }
        public static IDisposable BeginUpdate() { return Begin(2); }

        private static IDisposable Begin(int activity)
        {
            if (Interlocked.CompareExchange(ref _activity, activity, 0) != 0)
                throw new InvalidOperationException("Finish the current session or update before starting another operation.");
            return new Lease(activity);
        }
    }
}
