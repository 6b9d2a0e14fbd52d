using Newtonsoft.Json;
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Linq;
using System.Text;
using System.Net;

namespace EVLALIN.Common.Captcha
{
    /// <summary>
    /// Shape of the JSON returned by the verification service; the property names match its keys,
    /// so Json.NET binds them without attributes.
    /// </summary>
    public class GoogleResponse
    {
        /// <summary>
        /// [Webhooks only] the timestamp of the challenge load (ISO format yyyy-MM-dd'T'HH:mm:ssZZ)
        /// </summary>
        public string challenge_ts { get; set; }
        /// <summary>
        /// [Webhooks only] the hostname of the site where the reCAPTCHA was solved
        /// </summary>
        public string hostname { get; set; }
        /// <summary>
        /// result of Captcha challenge
        /// </summary>
        public bool success {get; set;}
        /// <summary>
        /// list of errors encountered from the service
        /// </summary>
        public string[] error_codes { get; set; }
        /// <summary>
        /// set response values for defaults
        /// </summary>
        public GoogleResponse()
        {
            // These defaults remain for any key missing from the JSON, and they are the whole
            // result when parsing fails.
            challenge_ts = "";
            hostname = "";
            success = false;
            error_codes = new string[0];
        }
        /// <summary>
        /// Hydrate default response from json string
        /// </summary>
        /// <param name="json"></param>
        /// <returns></returns>
        public static GoogleResponse Load(string json)
        {
            // The service sends "error-codes", which is not a valid C# name, so the key is renamed
            // to bind to error_codes. The replace runs over the whole text, values included. A
            // null json throws here, outside the try.
            json = json.Replace("error-codes", "error_codes");
            try
            {
                return JsonConvert.DeserializeObject<GoogleResponse>(json);
            }
            catch (Exception ex)
            {
                // Malformed JSON yields success false and a single error code carrying the parser
                // message, so callers never see a parse exception.
                GoogleResponse response = new GoogleResponse();
                response.error_codes = new string[] { string.Format("Invalid Json: {0}", ex.Message) };
                return response;
            }
        }
    }

    /// <summary>
    /// This implementation of CaptchaValidation sends the token to the Google reCaptcha Service. Success returns a new token, while failure returns an empty value.
    /// </summary>
    public class GoogleCaptcha : ICaptchaValidatable
    {
        /// <summary>
        /// Url for ReCaptcha Service
        /// </summary>
        protected string googleUrl;
        /// <summary>
        /// Secret Key for ReCaptcha Service
        /// </summary>
        protected string privateGoogleKey;

        /// <summary>
        /// ConnectionString for TokenCaptcha
        /// </summary>
        protected string connString;
        /// <summary>
        /// Sql Owner for TokenCaptcha
        /// </summary>
        protected string dbOwner;

        /// <summary>
        /// gets a local instance of the configuration url and privateKey
        /// </summary>
        public GoogleCaptcha()
        {
            // Missing app settings leave these null. The constructors taking a key or url
            // overwrite them after this runs.
            googleUrl = ConfigurationManager.AppSettings["GoogleCaptchaUrl"];
            privateGoogleKey = ConfigurationManager.AppSettings["GoogleCaptchaKey"];
            InitDefaultDbValues();
        }

        protected void InitDefaultDbValues()
        {
            // A missing CaptchaSqlConnection entry leaves an empty connection string instead of
            // throwing. Construction therefore succeeds without a database, and token creation is
            // what fails later.
            try
            {
                dbOwner = "dbo";
                connString = ConfigurationManager.ConnectionStrings["CaptchaSqlConnection"].ConnectionString;
            }
            catch (Exception)
            {
                connString = string.Empty;
            }
        }

        /// <summary>
        /// set custom key for validation - uses default url
        /// </summary>
        /// <param name="key">key to validate the token</param>
        public GoogleCaptcha(string key) : this()
        {
            privateGoogleKey = key;
        }

        /// <summary>
        /// set custom key for validation - set custom url
        /// </summary>
        /// <param name="key">key to validate the token</param>
        /// <param name="googleUrl">url of service to evaluate the token</param>
        public GoogleCaptcha(string key, string googleUrl) : this(key)
        {
            this.googleUrl = googleUrl;
        }

        /// <summary>
        /// set custom key for validation - set custom url - connectionString and Owner for TokenCaptcha 
        /// </summary>
        /// <param name="key"></param>
        /// <param name="googleUrl"></param>
        /// <param name="connectionString"></param>
        /// <param name="dbOwner"></param>
        public GoogleCaptcha(string key, string googleUrl, string connectionString, string dbOwner) : this(key, googleUrl)
        {
            this.connString = connectionString;
            this.dbOwner = dbOwner;
        }
        /// <summary>
        /// Validate the token and push to url and return status
        /// </summary>
        /// <param name="token">token to validate</param>
        /// <returns>result of the validation</returns>
        public bool Validate(string token)
        {
            return CheckGoogle(token);
        }

        /// <summary>
        /// Validate the token and push to url and return status and new token value if valid.
        /// </summary>
        /// <param name="token">token to validate</param>
        /// <param name="newToken">Token to use to resubmit</param>
        /// <returns>Result of the validation</returns>
        public bool Validate(string token, out string newToken)
        {
            bool isValid = CheckGoogle(token);
            // A new token is created and stored only after the service accepts the old one;
            // otherwise newToken is empty. A database failure here throws even though the service
            // already returned success.
            newToken = GetNewToken(isValid);
            return isValid;
        }

        /// <summary>
        /// Create and register a new TokenCaptcha
        /// </summary>
        /// <param name="isValid"></param>
        /// <returns></returns>
        protected string GetNewToken(bool isValid)
        {
            string newtoken = string.Empty;
            if (isValid)
            {
                TokenCaptcha tc = new TokenCaptcha(connString, dbOwner);
                newtoken = tc.CreateCaptchaToken();
                tc.RegisterCaptchaToken(newtoken);
            }
            return newtoken;
        }

        /// <summary>
        /// Submits the token to the service for validation
        /// </summary>
        /// <param name="token">token to submit</param>
        /// <returns>Result of the token submission (success or failure)</returns>
        protected bool CheckGoogle(string token)
        {
            // An empty or whitespace token fails without any call to the service.
            if (string.IsNullOrEmpty(token) || string.IsNullOrWhiteSpace(token))
            {
                return false;
            }
            try
            {
                using (var wc = new WebClient())
                {
                    NameValueCollection nvc = new NameValueCollection();
                    nvc.Add("secret", privateGoogleKey);
                    nvc.Add("response", token);
                    // UploadValues posts secret and response as form fields. Network and HTTP
                    // errors reach the caller as exceptions rather than as false.
                    var response = wc.UploadValues(googleUrl, nvc);
                    return GoogleResponse.Load(Encoding.Default.GetString(response)).success;
                }
            }
            catch(Exception)
            {
                throw;
            }
            
        }
    }
}
