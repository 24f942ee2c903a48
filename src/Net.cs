/*
 * Sends HTTP requests to the leaderboard on behalf of coroutines. Call starts Send, yields once a
 * frame until its task completes, then copies the reply's error and reason fields into the
 * caller's Resp. A 426 reply also sets the static UpdateRequired and MinVersion. Send never
 * throws: any failure to get a reply, the 15 s timeout included, only sets Resp.Net. A body that
 * isn't a JSON object leaves Json null while Code keeps the status.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SpeedrunCU
{
    class Resp
    {
        public int Code;        // 0 when no reply came
        public JObject Json;
        public bool Net;        // no reply: the leaderboard couldn't be reached
        public string Error;
        public string Reason;
    }

    static class Net
    {
        public static bool UpdateRequired;
        public static string MinVersion;

        static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        /// <summary>
        /// Quotes and escapes s as a JSON string for bodies built by concatenation, so quotes and
        /// backslashes in it stay inside the string.
        /// </summary>
        public static string Str(string s) { return JsonConvert.ToString(s); }
        /// <summary>
        /// Invariant culture keeps the number's text the same whatever the player's locale.
        /// </summary>
        public static string I(long n) { return n.ToString(CultureInfo.InvariantCulture); }

        // Yielded from a coroutine, so the game keeps running while the request waits.
        public static IEnumerator Call(string method, string path, string body, bool auth, Resp r)
        {
            // The token is sent only when auth is asked for and Account.Ready holds; otherwise the
            // request goes out with no Authorization header.
            Task t = Send(method, path, body, auth && Account.Ready ? Account.Token : null, r);
            while (!t.IsCompleted) yield return null;
            if (r.Json != null)
            {
                r.Error = (string)r.Json["error"];
                r.Reason = (string)r.Json["reason"];
            }
            if (r.Code == 426)
            {
                UpdateRequired = true;
                MinVersion = r.Json != null ? (string)r.Json["minVersion"] : null;
            }
        }

        static async Task Send(string method, string path, string body, string token, Resp r)
        {
            try
            {
                HttpRequestMessage req = new HttpRequestMessage(new HttpMethod(method), Plugin.Server.Value + path);
                if (body != null) req.Content = new StringContent(body, Encoding.UTF8, "application/json");
                req.Headers.Add("X-SpeedrunCU-Version", Plugin.Version);
                if (token != null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using (HttpResponseMessage res = await client.SendAsync(req).ConfigureAwait(false))
                {
                    r.Code = (int)res.StatusCode;
                    string text = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                    try { r.Json = JObject.Parse(text); }
                    catch (JsonException) { }   // not a JSON object
                }
            }
            catch (Exception) { r.Net = true; }
        }
    }
}
