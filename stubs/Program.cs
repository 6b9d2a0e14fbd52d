// Starts the stand-in for Google's reCAPTCHA siteverify service on 127.0.0.1.
using System;
using System.Threading;

namespace EVLALIN.Common.Captcha
{
    /// <summary>
    /// Command line: [reCAPTCHA port] [secret key]
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Starts the stand-in and serves until the process ends
        /// </summary>
        public static void Main(string[] args)
        {
            int recaptchaPort = args.Length > 0 ? int.Parse(args[0]) : 5080;
            string secret = args.Length > 1 ? args[1] : "example-secret";
            new RecaptchaStub(recaptchaPort, secret).Start();
            Console.WriteLine("reCAPTCHA stand-in on http://127.0.0.1:{0}/recaptcha/api/ (solve, siteverify)", recaptchaPort);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
