using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace EVLALIN.Common.Captcha
{
    /// <summary>
    /// Starts the stand-ins of stubs/ once for all tests, each on a free port of 127.0.0.1
    /// </summary>
    internal static class StandIns
    {
        public const string Secret = "test-secret";
        public static readonly string SiteverifyUrl;
        public static readonly string ConnectionString;
        private static readonly string solveUrl;

        static StandIns()
        {
            int recaptchaPort = FreePort();
            int sqlPort = FreePort();
            new RecaptchaStub(recaptchaPort, Secret).Start();
            new SqlServerStub(sqlPort).Start();
            SiteverifyUrl = string.Format("http://127.0.0.1:{0}/recaptcha/api/siteverify", recaptchaPort);
            solveUrl = string.Format("http://127.0.0.1:{0}/recaptcha/api/solve", recaptchaPort);
            // Encrypt=False keeps the client from requiring an encrypted connection.
            ConnectionString = string.Format("Data Source=127.0.0.1,{0};Initial Catalog=Captcha;User ID=captcha;Password=captcha;Encrypt=False", sqlPort);
        }

        /// <summary>
        /// A response of the reCAPTCHA widget, as a person's browser gets it
        /// </summary>
        public static string Solve()
        {
            using (var client = new HttpClient())
            {
                return client.GetStringAsync(solveUrl).Result;
            }
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
