// Checks a reCAPTCHA response as a web site's server side would, with the settings of App.config.
using System;
using System.Diagnostics.Tracing;
using System.Linq;

namespace EVLALIN.Common.Captcha
{
    /// <summary>
    /// Prints the events of CaptchaSemanticLogger to the console
    /// </summary>
    public class ConsoleListener : EventListener
    {
        /// <summary>
        /// Prints one event with its message
        /// </summary>
        protected override void OnEventWritten(EventWrittenEventArgs eventData)
        {
            Console.WriteLine(eventData.Message, eventData.Payload.ToArray());
        }
    }

    /// <summary>
    /// Command line: the response of the reCAPTCHA widget
    /// </summary>
    public static class Example
    {
        /// <summary>
        /// Validates the response, then the token handed out for it
        /// </summary>
        public static void Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("usage: dotnet run --project example -- <reCAPTCHA response>");
                return;
            }
            using (var listener = new ConsoleListener())
            {
                listener.EnableEvents(CaptchaSemanticLogger.Local, EventLevel.Verbose);
                string newToken;
                bool human = new GoogleCaptcha().Validate(args[0], out newToken);
                CaptchaSemanticLogger.Local.InformationMessage(string.Format("GoogleCaptcha.Validate: {0}, new token: '{1}'", human, newToken));
                bool tokenValid = new TokenCaptcha().Validate(newToken);
                CaptchaSemanticLogger.Local.InformationMessage(string.Format("TokenCaptcha.Validate: {0}", tokenValid));
            }
        }
    }
}
