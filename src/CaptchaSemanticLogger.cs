using System;
using System.Diagnostics.Tracing;

namespace EVLALIN.Common.Captcha
{
    /// <summary>
    /// Listeners subscribe by this name, and EventSource derives the provider GUID from it, so
    /// renaming it cuts off existing trace sessions.
    /// </summary>
    [EventSource(Name = "EVLALIN-Common-CaptchaSemanticLogging")]
    public sealed class CaptchaSemanticLogger : EventSource, ICaptchaLogger
    {
        /// <summary>
        /// Created with the class, and the private constructor makes Local the only way to reach
        /// it.
        /// </summary>
        static CaptchaSemanticLogger Instance = new CaptchaSemanticLogger();

        private CaptchaSemanticLogger() { }

        /// <summary>
        /// The one and only instance for the class
        /// </summary>
        public static CaptchaSemanticLogger Local
        {
            get
            {
                if (Instance == null)
                {
                    Instance = new CaptchaSemanticLogger();
                }
                return Instance;
            }
        }

        /// <summary>
        /// Log generic information
        /// </summary>
        /// <param name="message">Information to be logged</param>
        [Event(1, Message = "Information: {0}", Level = EventLevel.Informational)]
        public void InformationMessage(string message)
        {
            // The event ID in each Event attribute must equal the first WriteEvent argument, and
            // the other arguments must follow the method's parameters in order. IsEnabled skips
            // the write when no session is listening.
            if (IsEnabled())
            {
                WriteEvent(1, message);
            }
        }
        /// <summary>
        /// Log critical database error.
        /// </summary>
        /// <param name="message">Exception string</param>
        [Event(2, Message = "Database Error: {0}", Level = EventLevel.Critical)]
        public void DatabaseError(string message)
        {
            if (IsEnabled())
            {
                WriteEvent(2, message);
            }
        }
        /// <summary>
        /// Log method error
        /// </summary>
        /// <param name="methodName">Method that failed</param>
        /// <param name="errorMessage">Exception string</param>
        [Event(3, Level = EventLevel.Error, Message = "Error in method {0}: {1}")]
        public void MethodError(string methodName, string errorMessage)
        {
            if (IsEnabled())
            {
                // In the message template, {0} takes methodName and {1} takes errorMessage.
                WriteEvent(3, methodName, errorMessage);
            }
        }
        /// <summary>
        /// Log verbose information
        /// </summary>
        /// <param name="message">Information to be logged</param>
        [Event(4, Message = "Verbose: {0}", Level = EventLevel.Verbose)]
        public void VerboseMessage(string message)
        {
            if (IsEnabled())
            {
                WriteEvent(4, message);
            }
        }
        /// <summary>
        /// Log Json Body messages
        /// </summary>
        /// <param name="message">Information to be logged</param>
        [Event(5, Message = "Information: {0}", Level = EventLevel.LogAlways)]
        public void LogMessage(string message)
        {
            if (IsEnabled())
            {
                // Level LogAlways means this event passes any level filter a listener sets.
                WriteEvent(5, message);
            }
        }

        [Event(6, Message ="Service Error: {0}", Level =EventLevel.Critical)]
        public void ServiceError(string message)
        {
            if (IsEnabled())
            {
                WriteEvent(6, message);
            }
        }

        [Event(7, Message ="Insufficient Information: {0}", Level = EventLevel.Warning)]
        public void InsufficientInformation(string expectedParameter)
        {
            if (IsEnabled())
            {
                WriteEvent(7, expectedParameter);
            }
        }
    }
}
