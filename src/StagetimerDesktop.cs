using System;

namespace PowerpointTimeroverlay
{
    /// <summary>A Stagetimer desktop app found in the network.</summary>
    internal class StagetimerDesktop
    {
        public const int Port = 1000;
        public string Label;
        public string Address;
        public bool ApiV1;

        /// <summary>The app if host serves API v1 or an older Stagetimer page on its port, else null.</summary>
        internal static StagetimerDesktop Probe(string host)
        {
            string address = "http://" + host + ":" + Port;
            try
            {
                int v1 = Http.Send(address + "/v1/", 800).Status;
                bool apiV1 = v1 == 200 || v1 == 401;
                if (!apiV1 && Http.Send(address + "/", 800).Body.IndexOf("stagetimer", StringComparison.OrdinalIgnoreCase) < 0)
                    return null;
                return new StagetimerDesktop
                {
                    Address = address, ApiV1 = apiV1,
                    Label = L10n.T(apiV1 ? "Stagetimer-Desktop-App auf %@" : "Stagetimer-Desktop-App auf %@ (ohne API v1)", host)
                };
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
