using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Configuration;
using System.Text;
using System.Collections.Generic;
namespace EVLALIN.Common.Captcha
{
    /// <summary>
    /// Class to maintain Captcha tokens in database
    /// </summary>
    public class SqlConnector
    {
        /// <summary>
        /// Object owner for database (dbo by default)
        /// </summary>
        private string owner;
        /// <summary>
        /// ConnectionString for database
        /// </summary>
        private string connectionString;
        /// <summary>
        /// Setup database instance from ConnectionStrings CaptchaSqlConnection and dbo owner
        /// </summary>
        public SqlConnector()
        {
            owner = "dbo";
            // A missing CaptchaSqlConnection entry throws NullReferenceException here, unlike
            // GoogleCaptcha, which falls back to an empty string.
            connectionString = ConfigurationManager.ConnectionStrings["CaptchaSqlConnection"].ConnectionString;
        }
        /// <summary>
        /// Override default connection string
        /// </summary>
        /// <param name="connectionString">Sql Database connection string</param>
        public SqlConnector(string connectionString)
        {
            owner = "dbo";
            this.connectionString = connectionString;
        }
        /// <summary>
        /// Override Sql objects Owner and default ConnectionString
        /// </summary>
        /// <param name="connectionString">Sql Database connection string</param>
        /// <param name="owner">Sql objects Owner</param>
        public SqlConnector(string connectionString, string owner)
        {
            this.owner = owner;
            this.connectionString = connectionString;
        }
        /// <summary>
        /// Insert a Captcha toekn, max expiration time and session expiration time into database.
        /// </summary>
        /// <param name="token">Captcha Token to store</param>
        /// <param name="maxExpiration">Absolute Date and Time the token expires</param>
        /// <param name="sessionExpiration">Date and Time the token is valid for a session.</param>
        public void RegisterToken(string token, DateTime maxExpiration, DateTime sessionExpiration)
        {
            // Called as owner.InsertCaptchaToken. The procedure must return NULL in SP_MSG_TXT on
            // success, since CheckForErrors raises any non-null message as an exception.
            string storedprocedure = "InsertCaptchaToken";
            using (RALREREXSqlConnection connection = new RALREREXSqlConnection(this.owner, this.connectionString))
            {
                List<SqlParameter> parameters = new List<SqlParameter>();

                parameters.Add(connection.MakeInputParameter("@token", SqlDbType.VarChar, 50, token));
                // Times are converted to UTC first. A Utc-kind value, such as TokenCaptcha passes,
                // is unchanged, while an Unspecified kind is treated as local time. The string is
                // formatted in the current culture.
                parameters.Add(connection.MakeInputParameter("@maxExpiration", SqlDbType.DateTime, maxExpiration.ToUniversalTime().ToString()));
                parameters.Add(connection.MakeInputParameter("@sessionExpiration", SqlDbType.DateTime, sessionExpiration.ToUniversalTime().ToString()));
                // Named without @ so that it matches one of the message names GetDataSet
                // recognizes.
                parameters.Add(connection.MakeOutputParameter("SP_MSG_TXT", SqlDbType.VarChar, 80));


                Hashtable outputTable = new Hashtable();
                // Only the values are matched against parameter names; the integer keys carry no
                // meaning.
                outputTable.Add(0, "SP_MSG_TXT");
                DataSet data = connection.GetDataSet(parameters, storedprocedure, outputTable);
                CheckForErrors(data);
               
            }
        }
        /// <summary>
        /// Check for Captcha Token in the database
        /// </summary>
        /// <param name="token">Captcha Token to validate</param>
        /// <returns>True, if the token is valid, False if token is invalid</returns>
        public bool ValidateToken(string token)
        {
            string storedprocedure = "ValidateCaptchaToken";
            using (RALREREXSqlConnection connection = new RALREREXSqlConnection(this.owner, this.connectionString))
            {
                List<SqlParameter> parameters = new List<SqlParameter>();

                parameters.Add(connection.MakeInputParameter("@token", SqlDbType.VarChar, 50, token));
                parameters.Add(connection.MakeOutputParameter("@isValid", SqlDbType.Bit));
                parameters.Add(connection.MakeOutputParameter("SP_MSG_TXT", SqlDbType.VarChar, 80));


                Hashtable outputTable = new Hashtable();
                outputTable.Add(0, "@isValid");
                outputTable.Add(1, "SP_MSG_TXT");
                DataSet data = connection.GetDataSet(parameters, storedprocedure, outputTable);
                CheckForErrors(data);
                // If @isValid came back NULL it is not copied, the table is missing, and this
                // throws instead of returning false.
                if (data.Tables.Contains("SP_OUT_PARAMETERS") && data.Tables["SP_OUT_PARAMETERS"].Rows.Count > 0)
                {
                    // The stored Boolean reads back as "True" or "False", which bool.Parse
                    // accepts.
                    return bool.Parse(data.Tables["SP_OUT_PARAMETERS"].Rows[0]["@isValid"].ToString());
                }
                else
                {
                    throw new Exception("Return Parameters table was not populated.");
                }
            }
        }

        private void CheckForErrors(DataSet ds)
        {
            // Only row 0 is reported, with one "name: value; " pair per column, for example
            // "Database Error - SP_MSG_TXT: text; ".
            if (ds.Tables.Contains("SP_ERROR_MESSAGES") && ds.Tables["SP_ERROR_MESSAGES"].Rows.Count > 0)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("Database Error - ");
                foreach (DataColumn dc in ds.Tables["SP_ERROR_MESSAGES"].Columns)
                {
                    sb.AppendFormat("{0}: {1}; ", dc.ColumnName, ds.Tables["SP_ERROR_MESSAGES"].Rows[0][dc.ColumnName]);
                }
                throw new Exception(sb.ToString());
            }
        }
    }
}
