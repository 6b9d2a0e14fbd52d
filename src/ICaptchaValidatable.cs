namespace EVLALIN.Common.Captcha
{
    /// <summary>
    /// Common interface for EVLALIN.Common.Captcha
    /// </summary>
    public interface ICaptchaValidatable
    {
        /// <summary>
        /// Validate a token based on some criteria
        /// </summary>
        /// <param name="token">Token to validate</param>
        /// <returns>true, if token is valid, false if token is invalid</returns>
        bool Validate(string token);
    }
   
}
