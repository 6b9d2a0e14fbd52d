using System;

namespace EVLALIN.Common.Captcha
{
    /// <summary>
    /// Logging contract implemented by CaptchaSemanticLogger, where each method maps to one event.
    /// </summary>
    public interface ICaptchaLogger
    {
        /// <summary>
        /// Log generic information
        /// </summary>
        /// <param name="message">Information to be logged</param>
        void InformationMessage(string message);

        /// <summary>
        /// Log critical database error.
        /// </summary>
        /// <param name="message">Exception string</param>
        void DatabaseError(string message);
        /// <summary>
        /// Log method error
        /// </summary>
        /// <param name="methodName">Method that failed</param>
        /// <param name="errorMessage">Exception string</param>
        void MethodError(string methodName, string errorMessage);
        /// <summary>
        /// Log verbose information
        /// </summary>
        /// <param name="message">Information to be logged</param>
        void VerboseMessage(string message);
        /// <summary>
        /// Log Json Body messages
        /// </summary>
        /// <param name="message">Information to be logged</param>
        void LogMessage(string message);

        /// <summary>
        /// CaptchaSemanticLogger writes this at Critical level.
        /// </summary>
        void ServiceError(string message);

        /// <summary>
        /// expectedParameter names the missing input; CaptchaSemanticLogger writes it at Warning
        /// level.
        /// </summary>
        void InsufficientInformation(string expectedParameter);
    }
}
