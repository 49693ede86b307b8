/*
 * Keeps the latest state of one Ontime server by fetching /api/poll every 500 ms on
 * PollingClient's loop. The timer window reads the properties filled in by Poll. The same class
 * searches the network for Ontime servers and Stagetimer desktop apps on a background thread and
 * passes both result lists to OnChoice. Connect stores the chosen address and restarts polling
 * through Choose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace PowerpointTimeroverlay
{
    /// <summary>Polls an Ontime server's HTTP API, and searches the network for timers.</summary>
    internal class OntimeClient : PollingClient
    {
        public const int Port = 4001;
        private volatile bool scanning;

        /// <summary>
        /// Called on the search thread, not the UI thread, with one list for each kind of timer.
        /// Both lists are empty when the search could not run.
        /// </summary>
        public Action<List<OntimeServer>, List<StagetimerDesktop>> OnChoice;

        public string Address { get { return Prefs.Get("ontimeServer", string.Empty); } }
        /// <summary>
        /// Stays false while no address is stored, so Start does nothing.
        /// </summary>
        public override bool Enabled { get { return Prefs.GetBool("ontimeEnabled", false) && Address.Length > 0; } }
        public bool Scanning { get { return scanning; } }

        public string EventTitle { get; private set; } = string.Empty;
        /// <summary>
        /// The time values are null when the poll answer does not contain them.
        /// </summary>
        public double? RemainingMs { get; private set; }
        public double? DurationMs { get; private set; }
        public double? WarningMs { get; private set; }
        public double? DangerMs { get; private set; }
        public bool IsPaused { get; private set; }
        public bool IsRunning { get; private set; }
        public string TimerMessage { get; private set; } = string.Empty;
        public bool TimerMessageBlinks { get; private set; }
        public string SecondaryMessage { get; private set; } = string.Empty;

        public OntimeClient() : base("ontimeEnabled", 500) { }

        internal static string Url(string address)
        {
            return "http://" + (address.Contains(":") ? address : address + ":" + Port);
        }

        public void Connect(OntimeServer server)
        {
            Prefs.Set("ontimeServer", server.Address);
            Choose("ontime");
        }

        protected override string Poll()
        {
            string address = Address;
            // A body that is not JSON, or has no payload object, throws something other than a
            // WebException; Failure then reports the address as not being an Ontime server.
            JObject p = (JObject)JObject.Parse(Http.Send(Url(address) + "/api/poll", 2000).Body)["payload"];
            string playback = (string)p.SelectToken("timer.playback");
            bool visible = (bool?)p.SelectToken("message.timer.visible") ?? false;
            RemainingMs = (double?)p.SelectToken("timer.current");
            DurationMs = (double?)p.SelectToken("timer.duration");
            // "roll" counts as running, like "play"; any other playback value clears both flags.
            IsRunning = playback == "play" || playback == "roll";
            IsPaused = playback == "pause";
            EventTitle = (string)p.SelectToken("eventNow.title") ?? string.Empty;
            WarningMs = (double?)p.SelectToken("eventNow.timeWarning");
            DangerMs = (double?)p.SelectToken("eventNow.timeDanger");
            // The timer message is taken only while Ontime marks it as visible, and blinking also
            // needs it to be visible.
            TimerMessage = visible ? (string)p.SelectToken("message.timer.text") ?? string.Empty : string.Empty;
            TimerMessageBlinks = visible && ((bool?)p.SelectToken("message.timer.blink") ?? false);
            SecondaryMessage = (string)p.SelectToken("message.secondary") ?? string.Empty;
            return L10n.T("Verbunden mit %@", address);
        }

        protected override string Failure(Exception e)
        {
            // A WebException means the host did not answer at all; any other failure means it
            // answered, but not as Ontime does.
            return e is WebException
                ? L10n.T("Ontime-Server %@ nicht erreichbar", Address)
                : L10n.T("%@ ist kein Ontime-Server", Address);
        }

        /// <summary>Probes the hosts in searchHosts (default: localhost and the machine's IPv4 /24s).</summary>
        public void Search(bool ontime, bool stagetimer)
        {
            // Set before the thread starts, so Scanning is already true when Search returns.
            scanning = true;
            new Thread(() =>
            {
                var ontimes = new List<OntimeServer>();
                var stagetimers = new List<StagetimerDesktop>();
                try
                {
                    List<string> hosts = SearchHosts();
                    // Each kind of probe runs only when asked for. The Stagetimer probes start
                    // after all Ontime probes have finished.
                    if (ontime) ontimes = Probe(hosts, OntimeServer.Probe);
                    if (stagetimer) stagetimers = Probe(hosts, StagetimerDesktop.Probe);
                }
                catch (Exception)
                {
                    // An unreadable network list finds nothing.
                }
                // Cleared before the callback, so a handler reading Scanning sees the search as
                // finished.
                scanning = false;
                if (OnChoice != null) OnChoice(ontimes, stagetimers);
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Probes every host at once and waits for all of them. The results keep the order of
        /// hosts, because each thread writes only its own slot; hosts with no answer are left out.
        /// </summary>
        private static List<T> Probe<T>(List<string> hosts, Func<string, T> probe) where T : class
        {
            // A thread a host: the pool would add threads too slowly for probes that mostly wait.
            var found = new T[hosts.Count];
            List<Thread> threads = hosts.Select((host, i) => new Thread(() => found[i] = probe(host))).ToList();
            threads.ForEach(t => t.Start());
            // The wait lasts about as long as the slowest probe, since the probes run in parallel.
            threads.ForEach(t => t.Join());
            return found.Where(f => f != null).ToList();
        }

        private static List<string> SearchHosts()
        {
            string configured = Prefs.Get("searchHosts", string.Empty).Trim();
            // Hosts set in Prefs are separated by spaces and replace the automatic list; doubled
            // spaces do not produce empty hosts.
            if (configured.Length > 0) return configured.Split(' ').Where(h => h.Length > 0).ToList();
            return NetworkInterface.GetAllNetworkInterfaces().SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(a => a.Address).Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))
                .SelectMany(a => Enumerable.Range(1, 254).Select(i => string.Join(".", a.GetAddressBytes().Take(3)) + "." + i))
                .Prepend("localhost").Distinct().ToList();
        }
    }
}
