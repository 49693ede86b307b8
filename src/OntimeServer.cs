using System;
using Newtonsoft.Json.Linq;

namespace PowerpointTimeroverlay
{
    /// <summary>An Ontime server found by the search or typed into the set-up form.</summary>
    internal class OntimeServer
    {
        public string Address;
        public string Label;

        /// <summary>The server when host answers Ontime's version call, else null.</summary>
        internal static OntimeServer Probe(string host)
        {
            try
            {
                var answer = Http.Send(OntimeClient.Url(host) + "/api/version", 800);
                string version = (string)JObject.Parse(answer.Body)["payload"];
                if (answer.Status != 200 || version == null) return null;
                return new OntimeServer { Address = host, Label = L10n.T("Ontime %@ auf %@", version, host) };
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
