// Stand-in for Google's reCAPTCHA siteverify service (https://www.google.com/recaptcha/api/siteverify),
// which can't be reached here. GET /recaptcha/api/solve plays the person who solves the widget in a
// browser and returns a new response; POST /recaptcha/api/siteverify checks secret and response.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Web;

namespace EVLALIN.Common.Captcha
{
    /// <summary>
    /// reCAPTCHA stand-in: an HttpListener on 127.0.0.1
    /// </summary>
    public class RecaptchaStub
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string secret;
        private readonly Dictionary<string, DateTime> solved = new Dictionary<string, DateTime>();
        private readonly HashSet<string> verified = new HashSet<string>();

        /// <summary>
        /// Serves http://127.0.0.1:port/recaptcha/api/ for the site's secret key
        /// </summary>
        /// <param name="port">port to listen on</param>
        /// <param name="secret">secret key of the site</param>
        public RecaptchaStub(int port, string secret)
        {
            this.secret = secret;
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/recaptcha/api/", port));
        }

        /// <summary>
        /// Starts answering requests in the background
        /// </summary>
        public void Start()
        {
            listener.Start();
            Task.Run(() =>
            {
                while (true)
                {
                    Answer(listener.GetContext());
                }
            });
        }

        private void Answer(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            string body = "";
            if (context.Request.HttpMethod == "GET" && path == "/recaptcha/api/solve")
            {
                body = Solve();
            }
            else if (context.Request.HttpMethod == "POST" && path == "/recaptcha/api/siteverify")
            {
                using (var reader = new StreamReader(context.Request.InputStream))
                {
                    var form = HttpUtility.ParseQueryString(reader.ReadToEnd());
                    // Only secret and response are read here; the optional remoteip field that
                    // Google's service accepts is ignored.
                    body = Verify(form["secret"], form["response"]);
                }
            }
            else
            {
                context.Response.StatusCode = 404;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private string Solve()
        {
            string response = Convert.ToBase64String(RandomNumberGenerator.GetBytes(30)).Replace('+', '-').Replace('/', '_');
            lock (solved)
            {
                solved[response] = DateTime.UtcNow;
            }
            return response;
        }

        private string Verify(string key, string response)
        {
            var errors = new List<string>();
            DateTime solvedAt = DateTime.MinValue;
            lock (solved)
            {
                if (string.IsNullOrEmpty(key))
                {
                    errors.Add("missing-input-secret");
                }
                else if (key != secret)
                {
                    errors.Add("invalid-input-secret");
                }
                if (string.IsNullOrEmpty(response))
                {
                    errors.Add("missing-input-response");
                }
                else if (!solved.TryGetValue(response, out solvedAt))
                {
                    errors.Add("invalid-input-response");
                }
                else if (errors.Count == 0 && !verified.Add(response))
                {
                    // A response passes only once, but here it never ages out, unlike Google's
                    // service, which also rejects a response about two minutes after it was
                    // solved.
                    errors.Add("timeout-or-duplicate");
                }
            }
            var answer = new Dictionary<string, object> { { "success", errors.Count == 0 } };
            if (errors.Count == 0)
            {
                answer["challenge_ts"] = solvedAt.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
                // The host name is fixed in this stub, whereas Google's service reports the site
                // on which the widget was solved.
                answer["hostname"] = "localhost";
            }
            else
            {
                answer["error-codes"] = errors;
            }
            return JsonSerializer.Serialize(answer);
        }
    }
}
