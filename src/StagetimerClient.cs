/*
 * Reads one Stagetimer room through API v1 on PollingClient's loop, once a second. Server, room ID
 * and API key are stored in Prefs, and the form writes them before calling Connect. Each poll asks
 * for the status, the current timer's name and the list of messages. The auth check runs only
 * while not connected. A refused key or room becomes an UnauthorizedAccessException, which Failure
 * turns into its own status line.
 */
using System;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace PowerpointTimeroverlay
{
    /// <summary>Polls a Stagetimer room over API v1: playback, timer name and the message on show.</summary>
    internal class StagetimerClient : PollingClient
    {
        public const string CloudServer = "https://api.stagetimer.io";

        /// <summary>
        /// Each read and write goes straight to Prefs, so nothing is held in the object.
        /// </summary>
        public string Server
        {
            get { return Prefs.Get("stagetimerServer", CloudServer); }
            set { Prefs.Set("stagetimerServer", value); }
        }

        public string RoomID
        {
            get { return Prefs.Get("stagetimerRoom", string.Empty); }
            set { Prefs.Set("stagetimerRoom", value); }
        }

        public string ApiKey
        {
            get { return Prefs.Get("stagetimerKey", string.Empty); }
            set { Prefs.Set("stagetimerKey", value); }
        }

        public override bool Enabled
        {
            // Without both a room ID and a key, Start does nothing.
            get { return Prefs.GetBool("stagetimerEnabled", false) && RoomID.Length > 0 && ApiKey.Length > 0; }
        }

        public string TimerName { get; private set; } = string.Empty;
        public double? RemainingMs { get; private set; }
        public double? DurationMs { get; private set; }
        public bool IsPaused { get; private set; }
        public bool Running { get; private set; }
        public string Message { get; private set; } = string.Empty;

        public StagetimerClient() : base("stagetimerEnabled", 1000) { }

        public void Connect() { Choose("stagetimer"); }

        /// <summary>The answer's data; a refused key or room throws UnauthorizedAccessException.</summary>
        private JToken Call(string endpoint, string query = "")
        {
            var answer = Http.Send(Server.TrimEnd('/') + "/v1/" + endpoint + "?room_id=" + Uri.EscapeDataString(RoomID)
                + "&api_key=" + Uri.EscapeDataString(ApiKey) + query, 3000);
            // The body is parsed before the status check, so a reply that is not JSON throws a
            // parse error; Failure reports that as the server not answering like Stagetimer.
            JObject j = JObject.Parse(answer.Body);
            if (answer.Status == 401 || answer.Status == 403 || (bool?)j["ok"] == false)
                throw new UnauthorizedAccessException((string)j["message"]);
            return j["data"];
        }

        protected override string Poll()
        {
            // The auth check runs only on the first poll after a start or a failure; later polls
            // skip it.
            if (!Connected) Call("test_auth");
            JToken s = Call("get_status");
            // The explicit casts throw when a field is missing, and the poll then counts as
            // failed. A missing pause counts as 0.
            long start = (long)s["start"], finish = (long)s["finish"], pause = (long?)s["pause"] ?? 0;
            bool running = (bool)s["running"];
            // Paused, the time left is what remained at the pause; stopped, the whole duration.
            RemainingMs = running ? finish - (long)s["server_time"] : finish - Math.Max(pause, start);
            DurationMs = finish - start;
            Running = running;
            // A stop with no pause after the start counts as stopped, not paused.
            IsPaused = !running && pause > start;
            // The name needs its own request; an empty timer_id is still sent, and a missing name
            // gives an empty string.
            TimerName = (string)Call("get_timer", "&timer_id=" + Uri.EscapeDataString((string)s["timer_id"] ?? string.Empty))["name"] ?? string.Empty;
            // Only the first message marked as showing is used; when none is marked, Message is
            // empty.
            JToken shown = Call("get_all_messages").FirstOrDefault(m => (bool?)m["showing"] == true);
            Message = shown == null ? string.Empty : (string)shown["text"] ?? string.Empty;
            return L10n.T("Verbunden mit Raum %@", RoomID);
        }

        protected override string Failure(Exception e)
        {
            if (e is UnauthorizedAccessException) return L10n.T("Raum-ID oder API-Schlüssel abgelehnt");
            return e is WebException
                ? L10n.T("Stagetimer-Server %@ nicht erreichbar", Server)
                : L10n.T("%@ antwortet nicht wie Stagetimer", Server);
        }
    }
}
