/*
 * Sends JSON requests to the backend and parses each reply into a dictionary. Goi returns the body
 * of an HTTP error response (for example 4xx or 5xx) instead of throwing, so callers check the
 * reply with IsOk rather than catching exceptions. Only failures that have no response propagate.
 * GetString and IsOk read fields and return ""/false when the reply is null or the field is
 * missing.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace WelbeNor
{
    // Lỗi HTTP vẫn đọc body trả về ⇒ luôn đọc body verbatim.
    static class Cong
    {
        static readonly JavaScriptSerializer Js = new JavaScriptSerializer();

        static string Goi(string method, string url, string json)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = method;
            // 15000 ms covers connecting and getting the response.
            req.Timeout = 15000;
            req.UserAgent = "WelbeNorLauncher/" + Program.PhienBan;
            if (json != null)
            {
                byte[] b = Encoding.UTF8.GetBytes(json);
                req.ContentType = "application/json; charset=utf-8";
                // Uses the UTF-8 byte count, not the character count, because Vietnamese
                // characters take several bytes.
                req.ContentLength = b.Length;
                using (var s = req.GetRequestStream()) s.Write(b, 0, b.Length);
            }
            try
            {
                using (var rsp = req.GetResponse())
                using (var r = new StreamReader(rsp.GetResponseStream(), Encoding.UTF8))
                    return r.ReadToEnd();
            }
            catch (WebException ex)
            {
                // No response, as with a DNS failure or timeout, means there is no body to return,
                // so the exception is rethrown.
                if (ex.Response == null) throw;
                using (var r = new StreamReader(ex.Response.GetResponseStream(), Encoding.UTF8))
                    return r.ReadToEnd();
            }
        }

        /// <summary>
        /// A body that is not valid JSON makes Deserialize throw.
        /// </summary>
        public static Dictionary<string, object> Get(string url) { return Js.Deserialize<Dictionary<string, object>>(Goi("GET", url, null)); }

        public static Dictionary<string, object> Post(string url, object body) { return Js.Deserialize<Dictionary<string, object>>(Goi("POST", url, Js.Serialize(body))); }

        public static string GetString(Dictionary<string, object> d, string k)
        {
            object v;
            return d != null && d.TryGetValue(k, out v) && v != null ? v.ToString() : "";
        }

        public static bool IsOk(Dictionary<string, object> d)
        {
            object v;
            // Only a JSON boolean true counts; "true" as a string or 1 gives false.
            return d != null && d.TryGetValue("ok", out v) && v is bool && (bool)v;
        }
    }
}
