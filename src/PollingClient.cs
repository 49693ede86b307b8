/*
 * Base class for timer sources that are read by repeated requests. Start runs a loop on a
 * background thread that calls Poll, stores its status line, and sets Connected. When a poll
 * throws, the loop stores the line from Failure instead. A shared generation counter stops loops:
 * Start, Suspend and Disconnect increment it, and a loop ends once the number it started with is
 * no longer the current one. Subclasses fill in Poll, Failure and Enabled.
 */
using System;
using System.Threading;

namespace PowerpointTimeroverlay
{
    /// <summary>A timer source polled on a background thread; a stopped loop's generation is stale.</summary>
    internal abstract class PollingClient
    {
        private readonly string enabledKey;
        private readonly int intervalMs;
        /// <summary>
        /// Only changed through Interlocked and read through Volatile, because every loop thread
        /// checks it.
        /// </summary>
        private int generation;
        private volatile bool connected;
        /// <summary>
        /// Written by the polling thread and read by the forms, so it is volatile.
        /// </summary>
        private volatile string status = L10n.T("Nicht verbunden");

        public Action OnConnected;

        public bool Connected { get { return connected; } }
        public string Status { get { return status; } }
        public abstract bool Enabled { get; }

        protected PollingClient(string enabledKey, int intervalMs)
        {
            this.enabledKey = enabledKey;
            this.intervalMs = intervalMs;
        }

        /// <summary>Reads the server once and returns the status line; throws when it cannot.</summary>
        protected abstract string Poll();

        /// <summary>The status line for a failed poll.</summary>
        protected abstract string Failure(Exception e);

        private bool Current(int gen) { return gen == Volatile.Read(ref generation); }

        public void Start()
        {
            if (!Enabled) return;
            // Any loop already running becomes stale and ends at its next check, so only one loop
            // writes the status.
            int gen = Interlocked.Increment(ref generation);
            connected = false;
            status = L10n.T("Verbinde …");
            new Thread(() =>
            {
                while (Current(gen))
                {
                    try
                    {
                        string ok = Poll();
                        // A poll that finished after a Suspend or a new Start is discarded, so an
                        // old loop never overwrites the newer status.
                        if (!Current(gen)) return;
                        status = ok;
                        // OnConnected fires once each time the state goes from disconnected to
                        // connected, and it runs on the polling thread.
                        if (!connected)
                        {
                            connected = true;
                            if (OnConnected != null) OnConnected();
                        }
                    }
                    catch (Exception e)
                    {
                        if (!Current(gen)) return;
                        connected = false;
                        status = Failure(e);
                    }
                    // The sleep comes after each poll, so the time between starts is the interval
                    // plus the time the request took.
                    Thread.Sleep(intervalMs);
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Stops the loop but keeps the enabled setting and the last status, so a later Start
        /// resumes the same source.
        /// </summary>
        public void Suspend()
        {
            Interlocked.Increment(ref generation);
            connected = false;
        }

        public void Disconnect()
        {
            Suspend();
            // With the setting cleared, Enabled is false and later Start calls do nothing until
            // Choose runs again.
            Prefs.Set(enabledKey, false);
            status = L10n.T("Nicht verbunden");
        }

        protected void Choose(string source)
        {
            // Must come before Start, because Start checks Enabled.
            Prefs.Set(enabledKey, true);
            Prefs.Set("timerSource", source);
            Start();
        }
    }
}
