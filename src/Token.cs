using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.Configuration;
using System.Security.Cryptography;

namespace EVLALIN.Common.Captcha
{
    /// <summary>
    /// Token based request validation
    /// </summary>
    public class TokenCaptcha : ICaptchaValidatable
    {
        private string _connString = "";
        private string _dbOwner;

        /// <summary>
        /// Maximum life time of a token
        /// </summary>
        protected int MaxLifeTime
        {
            get
            {
                try
                {
                    // Minutes, read from configuration on every access. A missing or non-integer
                    // setting gives 120.
                    return int.Parse(ConfigurationManager.AppSettings["CaptchaTokenMaxLife"]);
                }
                catch (Exception)
                {
                    return 120;
                }
            }
        }
        /// <summary>
        /// Lifetime of a token from the last validation
        /// </summary>
        protected int SessionLifeTime
        {
            get
            {
                try
                {
                    // Minutes, with the same fallback rule, giving 20.
                    return int.Parse(ConfigurationManager.AppSettings["CaptchaTokenSessionLife"]);
                }
                catch (Exception)
                {
                    return 20;
                }
            }
        }

        /// <summary>
        /// Connection String to Token Database
        /// </summary>
        protected string connString
        {
            get
            {
                // A null or empty value, including one passed to a constructor, falls back to the
                // CaptchaSqlConnection setting. A missing setting yields empty, and the lookup
                // then repeats on each access.
                if (string.IsNullOrEmpty(_connString))
                {
                    try
                    {
                        _connString = ConfigurationManager.ConnectionStrings["CaptchaSqlConnection"].ConnectionString;
                    }
                    catch
                    {
                        _connString = string.Empty;
                    }
                }
                return _connString;
            }
            private set 
            {
                _connString = value; 
            }
        }

        /// <summary>
        /// Owner of database objects (Defaults to dbo)
        /// </summary>
        protected string dbOwner
        {
            get 
            {
                // A null or empty owner becomes dbo.
                if (string.IsNullOrEmpty(_dbOwner))
                {
                    _dbOwner = "dbo"; 
                }
                return _dbOwner; 
            }
            private set 
            {
                _connString = value;
            }
        }
        /// <summary>
        /// initializes a new instance and sets default configuration parameters
        /// </summary>
        public TokenCaptcha()
        {

        }
        /// <summary>
        /// Initializes a new instance and sets the Database connection string
        /// </summary>
        /// <param name="ConnectionString">Connection string to store and validate tokens</param>
        public TokenCaptcha(string ConnectionString) : this()
        {
            _connString = ConnectionString;
        }
        /// <summary>
        /// Initializes a new instance, sets the DatabaseConnection and Owner of database objects.
        /// </summary>
        /// <param name="ConnectionString">Connection string to store and validate tokens</param>
        /// <param name="dbOwner">Owner of the token database objects</param>
        public TokenCaptcha(string ConnectionString, string dbOwner) : this(ConnectionString)
        {
            _dbOwner = dbOwner;
        }

        /// <summary>
        /// Validate a captcha token
        /// </summary>
        /// <param name="token">Token to validate</param>
        /// <returns>Result of the Captcha token</returns>
        public bool Validate(string token)
        {
            // An empty connection string makes RALREREXSqlConnection throw ArgumentNullException,
            // so validation without a database throws rather than returning false.
            SqlConnector sql = new SqlConnector(connString, dbOwner);
            return sql.ValidateToken(token);
        }

        /// <summary>
        /// Register a Captcha token on the repository
        /// </summary>
        /// <param name="token">Token to register</param>
        public void RegisterCaptchaToken(string token)
        {
            try
            {
                // One UtcNow reading anchors both expirations. With the defaults, a token
                // registered at T expires for the session at T+20 minutes and absolutely at T+120.
                DateTime now = DateTime.UtcNow;
                SqlConnector repo = new SqlConnector(connString, dbOwner);
                repo.RegisterToken(token, now.AddMinutes(MaxLifeTime), now.AddMinutes(SessionLifeTime));
            }
            catch(Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Register a captcha token on the repository
        /// </summary>
        /// <param name="token">Token to register</param>
        /// <param name="maxExpiration">Absolute maximum life time of the token</param>
        /// <param name="sessionExpiration">Life time for a validation session</param>
        public void RegisterCaptchaToken(string token, DateTime maxExpiration, DateTime sessionExpiration)
        {
            try
            {
                SqlConnector repo = new SqlConnector(connString, dbOwner);
                repo.RegisterToken(token, maxExpiration, sessionExpiration);
            }
            catch(Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Create a new Captcha token.
        /// </summary>
        /// <returns>New Captcha Token</returns>
        public string CreateCaptchaToken()
        {
            const int keyLength = 50;
            // The HashSet drops duplicates so each character has exactly one slot; here there are
            // 38 distinct characters.
            char[] allowedChars = new HashSet<char>("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789-_").ToArray();

            // Each random byte selects one character, so an alphabet of more than 256 characters
            // could not be fully reached.
            if (256 < allowedChars.Length)
            {
                throw new ArgumentException(string.Format("allowedChars may contain no more than {0} characters.", 256));
            }
            using (var rng = new RNGCryptoServiceProvider())
            {
                var result = new StringBuilder();
                var buf = new byte[128];
                // The 128-byte buffer is refilled until 50 characters are accepted. About 11% of
                // bytes are rejected, so one buffer usually suffices.
                while (result.Length < keyLength)
                {
                    rng.GetBytes(buf);
                    for (var iter = 0; iter < buf.Length && result.Length < keyLength; ++iter)
                    {
                        // Bytes at or above the largest multiple of the alphabet size are
                        // discarded, which keeps every character equally likely. Since 256 % 38 =
                        // 28, the cut-off is 228, and each character owns exactly 6 of the bytes
                        // from 0 to 227.
                        var outOfRangeStart = 256 - (256 % allowedChars.Length);
                        if (outOfRangeStart > buf[iter])
                        {
                            result.Append(allowedChars[buf[iter] % allowedChars.Length]);
                        }
                    }
                }
                return result.ToString();
            }
        }
    }
}
