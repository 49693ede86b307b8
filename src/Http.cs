/*
 * Sends one HTTP request, a GET or a form POST, and returns the status code with the body decoded
 * as UTF-8. Error statuses come back as ordinary results, so callers can tell a refusal from a
 * host that does not answer.
 */
using System.IO;
using System.Net;
using System.Text;

namespace PowerpointTimeroverlay
{
    internal static class Http
    {
        /// <summary>GET, or POST of a form; only no answer at all throws.</summary>
        public static (int Status, string Body) Send(string url, int timeoutMs, string form = null)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            // The same limit in milliseconds applies to getting a response and to each read or
            // write on the streams.
            request.Timeout = request.ReadWriteTimeout = timeoutMs;
            // Requests go straight to the host rather than through a configured proxy, which
            // matters for addresses on the local network.
            request.Proxy = null;
            if (form != null)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(form);
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                // The body has to be written before GetResponse is called, because the request is
                // sent at that point.
                using (Stream s = request.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
            }
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e) when (e.Response is HttpWebResponse)
            {
                response = (HttpWebResponse)e.Response;
            }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return ((int)response.StatusCode, reader.ReadToEnd());
        }
    }
}
