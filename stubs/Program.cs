// Starts the stand-ins for Google's reCAPTCHA siteverify service and for SQL Server on 127.0.0.1.
using System;
using System.Threading;

namespace EVLALIN.Common.Captcha
{
    /// <summary>
    /// Command line: [reCAPTCHA port] [secret key] [SQL Server port]
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Starts both stand-ins and serves until the process ends
        /// </summary>
        public static void Main(string[] args)
        {
            int recaptchaPort = args.Length > 0 ? int.Parse(args[0]) : 5080;
            string secret = args.Length > 1 ? args[1] : "example-secret";
            int sqlPort = args.Length > 2 ? int.Parse(args[2]) : 1433;
            new RecaptchaStub(recaptchaPort, secret).Start();
            new SqlServerStub(sqlPort).Start();
            Console.WriteLine("reCAPTCHA stand-in on http://127.0.0.1:{0}/recaptcha/api/ (solve, siteverify), SQL Server stand-in on 127.0.0.1,{1}", recaptchaPort, sqlPort);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
