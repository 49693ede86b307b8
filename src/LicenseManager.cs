/*
 * Counts the seconds of trial use in Prefs and asks a licence server whether a key is valid. The
 * licensed flag lives only in memory. It is set from the server's answer, either when the user
 * registers or when a key stored in Prefs is checked again on a background thread at construction.
 * TrialEnded and MinutesLeft are derived from the stored seconds and that flag.
 */
using System;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace PowerpointTimeroverlay
{
    /// <summary>Trial time, and a licence only the licence server grants; a stored key is checked at start.</summary>
    internal class LicenseManager
    {
        public const int TrialSeconds = 30 * 60;
        private volatile bool licensed;

        public LicenseManager()
        {
            string key = Prefs.Get("licenseKey", string.Empty);
            // The stored key is checked on its own thread, so the constructor does not wait for
            // the request, which can take up to 5 s.
            if (key.Length > 0) new Thread(() => Register(key)) { IsBackground = true }.Start();
        }

        public bool IsLicensed { get { return licensed; } }

        public int UsedSeconds
        {
            get { int n; return int.TryParse(Prefs.Get("trialUsed", "0"), out n) ? n : 0; }
        }

        public bool TrialEnded { get { return !licensed && UsedSeconds >= TrialSeconds; } }

        /// <summary>
        /// Rounds up to whole minutes: with 61 s used, (1800 - 61 + 59) / 60 = 29, so 28:59 left
        /// shows as 29. Once the trial time is used up, the result is 0.
        /// </summary>
        public int MinutesLeft { get { return Math.Max(0, (TrialSeconds - UsedSeconds + 59) / 60); } }

        /// <summary>
        /// Adds to the stored total, so the count carries over from one session to the next.
        /// </summary>
        public void Count(int seconds) { Prefs.Set("trialUsed", (UsedSeconds + seconds).ToString()); }

        /// <summary>Sends the key to the licence server named in Prefs; returns what to tell the user.</summary>
        public string Register(string key)
        {
            try
            {
                var answer = Http.Send(Prefs.Get("licenseServer", string.Empty), 5000,
                    "product=PowerpointTimeroverlay&key=" + Uri.EscapeDataString(key));
                JObject j = JObject.Parse(answer.Body);
                // Needs both status 200 and "valid": true. Any other answer sets licensed back to
                // false. If the body is not JSON, the exception skips this line and the flag keeps
                // its value.
                licensed = answer.Status == 200 && (bool?)j["valid"] == true;
                if (licensed)
                {
                    // A key is stored only after the server accepts it, so the next start checks
                    // it again.
                    Prefs.Set("licenseKey", key);
                    return L10n.T("Vielen Dank! Die Lizenz ist gültig.");
                }
                return L10n.T("Der Lizenzserver hat den Schlüssel abgelehnt: %@", (string)j["message"] ?? string.Empty);
            }
            catch (Exception)
            {
                return L10n.T("Der Lizenzserver ist nicht erreichbar.");
            }
        }
    }
}
