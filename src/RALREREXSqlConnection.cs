using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;

namespace EVLALIN.Common.Captcha
{
    /// <summary>
    /// Class used when connecting to and using a SQL Server database using the RALREREX Component Object.
    /// </summary>
    public class RALREREXSqlConnection : IDisposable
    {
        /// <summary>
        /// Taken once per instance from the creating thread's culture and used as the Locale of
        /// every DataSet returned.
        /// </summary>
        readonly System.Globalization.CultureInfo Culture = System.Globalization.CultureInfo.CurrentCulture;

        /// <summary>
        /// Gets or sets SqlConnection
        /// </summary>
        protected System.Data.SqlClient.SqlConnection Connection { get; set; }

        /// <summary>
        /// Gets or sets SqlCommand
        /// </summary>
        protected System.Data.SqlClient.SqlCommand Command { get; set; }

        /// <summary>
        /// Gets or sets Owner
        /// </summary>
        protected string Owner { get; set; }

        /// <summary>
        /// Gets or sets ConnectionString
        /// </summary>
        protected string ConnectionString { get; set; }

        /// <summary>
        /// Gets or sets Disposed
        /// </summary>
        protected bool Disposed { get; set; }

        /// <summary>
        /// Initializes a new instance of the RALREREXSqlConnection class using no member.
        /// </summary>
        public RALREREXSqlConnection()
        {
        }

        /// <summary>
        /// Initializes a new instance of the RALREREXSqlConnection class using connectionString.
        /// </summary>
        /// <param name="connectionString">string containing the appropriate connection values for the sql database</param>
        public RALREREXSqlConnection(string connectionString)
        {
            // The SqlConnection is created here but not opened. Open and the GetDataSet methods
            // open it and close it again after each call.
            if (string.IsNullOrEmpty(connectionString)) { throw new ArgumentNullException("connectionString"); }

            try
            {
                Connection = new SqlConnection(connectionString);
                Owner = "";
                ConnectionString = connectionString;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Initializes a new instance of the RALREREXSqlConnection class using connectionString and owner of stored procedure.
        /// </summary>
        /// <param name="owner">owner of stored procedure</param>
        /// <param name="connectionString">string containing the appropriate connection values for the sql database</param>
        public RALREREXSqlConnection(string owner, string connectionString)
        {
            // Both values are required, and an empty string is rejected the same way as null, with
            // ArgumentNullException.
            if (string.IsNullOrEmpty(owner)) { throw new ArgumentNullException("owner"); }
            if (string.IsNullOrEmpty(connectionString)) { throw new ArgumentNullException("connectionString"); }

            try
            {
                Connection = new SqlConnection(connectionString);
                // Owner is prefixed, with a dot, to every stored procedure name sent by this
                // instance.
                Owner = owner;
                ConnectionString = connectionString;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Opens the database connection.
        /// </summary>
        public void Open()
        {
            try
            {
                CheckDisposed();
                // The stored ConnectionString is reapplied only when the SqlConnection's own
                // string is empty; a nonempty one is left as it is.
                if (string.IsNullOrEmpty(Connection.ConnectionString))
                {
                    Connection.ConnectionString = ConnectionString;
                }

                Connection.Open();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Disposes objects
        /// </summary>
        public void DisposeObjects()
        {
            // Connection is disposed before Command. Any failure is written to the Windows event
            // log under the source "Object Dispose Exception", with its stack trace, and then
            // rethrown.
            try
            {
                if (Connection != null)
                    Connection.Dispose();

                if (Command != null)
                    Command.Dispose();
            }
            catch (Exception ex)
            {
                System.Diagnostics.EventLog.WriteEntry("Object Dispose Exception", ex.Message + "  " + ex.StackTrace, System.Diagnostics.EventLogEntryType.Warning);
                throw;
            }
        }

        /// <summary>
        /// Used internally to check if the RALREREXSqlConnection has been previously disposed.
        /// Call before accessing an instance method on publicly-available.
        /// </summary>
        public void CheckDisposed()
        {
            // The parameter factories, Open, Close and the command and data methods call this
            // first, so use after Dispose raises ObjectDisposedException.
            if (this.Disposed)
                throw new ObjectDisposedException("The {0} object has been disposed already.", this.GetType().Name);
        }

        /// <summary>
        /// Closes the current database connection.
        /// </summary>
        public void Close()
        {
            try
            {
                CheckDisposed();
                // An already closed connection is skipped, so Close can run in finally blocks even
                // after a failed Open.
                if (Connection.State != ConnectionState.Closed)
                    Connection.Close();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns a new instance of a SqlParameter configured for an Input parameter direction and type.
        /// </summary>
        /// <param name="parName">Name of the SqlParameter object</param>
        /// <param name="parType">The type of the array or variable as defined in class System.Data.SqlDbType</param>
        /// <param name="parSize">size of array or variable to be passed in</param>
        /// <param name="parValue">object containing value to assign to the parameter.</param>
        /// <returns>New SqlParameter</returns>
        public System.Data.SqlClient.SqlParameter MakeInputParameter(string parName, SqlDbType parType, int parSize, string parValue)
        {
            this.CheckDisposed();

            // Size limits what is sent. For a VarChar of size 50, a longer string is cut to 50
            // characters.
            return new System.Data.SqlClient.SqlParameter { ParameterName = parName, SqlDbType = parType, Direction = System.Data.ParameterDirection.Input, Size = parSize, Value = parValue };
        }

        /// <summary>
        /// Returns a new instance of a SqlParameter configured for an Input parameter direction and type.
        /// </summary>
        /// <param name="parName">Name of the SqlParameter object</param>
        /// <param name="parType">The type of the array or variable as defined in class System.Data.SqlDbType</param>
        /// <param name="parValue">object containing value to assign to the parameter.</param>
        /// <returns>New SqlParameter</returns>
        public System.Data.SqlClient.SqlParameter MakeInputParameter(string parName, SqlDbType parType, short parValue)
        {
            this.CheckDisposed();

            // Size is left unset, so the provider infers it from the value.
            return new System.Data.SqlClient.SqlParameter { ParameterName = parName, SqlDbType = parType, Direction = System.Data.ParameterDirection.Input, Value = parValue };
        }

        /// <summary>
        /// Returns a new instance of a SqlParameter configured for an Input parameter direction and type.
        /// </summary>
        /// <param name="parName">Name of the SqlParameter object</param>
        /// <param name="parType">The type of the array or variable as defined in class System.Data.SqlDbType</param>
        /// <param name="parValue">object containing value to assign to the parameter.</param>
        /// <returns>New SqlParameter</returns>
        public System.Data.SqlClient.SqlParameter MakeInputParameter(string parName, SqlDbType parType, string parValue)
        {
            this.CheckDisposed();

            return new System.Data.SqlClient.SqlParameter { ParameterName = parName, SqlDbType = parType, Direction = System.Data.ParameterDirection.Input, Value = parValue };
        }

        /// <summary>
        /// Returns a new instance of a SqlParameter configured for an InOut parameter direction and type.
        /// </summary>
        /// <param name="parName">Name of the SqlParameter object</param>
        /// <param name="parType">The type of the array or variable as defined in class System.Data.SqlDbType</param>
        /// <param name="parSize">size of array or variable to be passed in</param>
        /// <param name="parValue">object containing value to assign to the parameter.</param>
        /// <returns>New SqlParameter</returns>
        public System.Data.SqlClient.SqlParameter MakeInOutParameter(string parName, SqlDbType parType, int parSize, string parValue)
        {
            this.CheckDisposed();

            return new System.Data.SqlClient.SqlParameter { ParameterName = parName, SqlDbType = parType, Direction = System.Data.ParameterDirection.InputOutput, Size = parSize, Value = parValue };
        }

        /// <summary>
        /// Returns a new instance of a SqlParameter configured for an InOut parameter direction and type.
        /// </summary>
        /// <param name="parName">Name of the SqlParameter object</param>
        /// <param name="parType">The type of the array or variable as defined in class System.Data.SqlDbType</param>
        /// <param name="parSize">size of array or variable to be passed in</param>
        /// <returns>New SqlParameter</returns>
        public System.Data.SqlClient.SqlParameter MakeInOutParameter(string parName, SqlDbType parType, int parSize)
        {
            this.CheckDisposed();

            // No Value is set; the procedure fills it after execution.
            return new System.Data.SqlClient.SqlParameter { ParameterName = parName, SqlDbType = parType, Direction = System.Data.ParameterDirection.InputOutput, Size = parSize };
        }

        /// <summary>
        /// Returns a new instance of SqlParameter configured for a ReturnValue param direction and type.
        /// </summary>
        /// <param name="parName">Name of the SqlParameter object</param>
        /// <param name="parType">The type of the array or variable as defined in class SqlDbType</param>
        /// <param name="parSize">size of array or variable to be passed in</param>
        /// <returns>A new SqlParameter.</returns>
        public System.Data.SqlClient.SqlParameter MakeReturnParameter(string parName, SqlDbType parType, int parSize)
        {
            this.CheckDisposed();

            // The procedure's return code arrives in Value once the reader is closed.
            return new System.Data.SqlClient.SqlParameter { ParameterName = parName, SqlDbType = parType, Direction = System.Data.ParameterDirection.ReturnValue, Size = parSize };
        }

        /// <summary>
        /// Returns a new instance of SqlParameter configured for a ReturnValue param direction and type.
        /// </summary>
        /// <param name="parName">Name of the SqlParameter object</param>
        /// <param name="parType">The type of the array or variable as defined in class SqlDbType</param>
        /// <param name="parSize">size of array or variable to be passed in</param>
        /// <param name="parValue">object containing value to assign to the parameter.</param>
        /// <returns>A new SqlParameter.</returns>
        public System.Data.SqlClient.SqlParameter MakeReturnParameter(string parName, SqlDbType parType, int parSize, string parValue)
        {
            this.CheckDisposed();

            return new System.Data.SqlClient.SqlParameter { ParameterName = parName, SqlDbType = parType, Direction = System.Data.ParameterDirection.ReturnValue, Size = parSize, Value = parValue };
        }

        /// <summary>
        /// Returns a new instance of SqlParameter configured for an Output param direction and type.
        /// </summary>
        /// <param name="parName">Name of the SqlParameter object</param>
        /// <param name="parType">The type of the array or variable as defined in class SqlDbType</param>
        /// <returns>A new SqlParameter.</returns>
        public System.Data.SqlClient.SqlParameter MakeOutputParameter(string parName, SqlDbType parType, int parSize)
        {
            this.CheckDisposed();

            return new System.Data.SqlClient.SqlParameter { ParameterName = parName, SqlDbType = parType, Direction = System.Data.ParameterDirection.Output, Size = parSize };
        }

        /// <summary>
        /// Returns a new instance of SqlParameter configured for an Output param direction and type.
        /// </summary>
        /// <param name="parName">Name of the SqlParameter object</param>
        /// <param name="parType">The type of the array or variable as defined in class SqlDbType</param>
        /// <returns>A new SqlParameter.</returns>
        public System.Data.SqlClient.SqlParameter MakeOutputParameter(string parName, SqlDbType parType)
        {
            this.CheckDisposed();

            // Without a size this suits fixed-length types such as Bit. Variable-length output
            // types need the overload that takes parSize.
            return new System.Data.SqlClient.SqlParameter { ParameterName = parName, SqlDbType = parType, Direction = System.Data.ParameterDirection.Output };
        }

        /// <summary>
        /// Make SqlCommand with the parameterized information
        /// </summary>
        /// <param name="parameters">command parameters to use in preparing the SqlCommand</param>
        /// <param name="storedProcedureName">the stored procedure to run</param>
        /// <returns>new SqlCommand</returns>
        public System.Data.SqlClient.SqlCommand MakeCommand(IList<System.Data.SqlClient.SqlParameter> parameters, string storedProcedureName)
        {
            this.CheckDisposed();
            if (parameters == null) { throw new ArgumentNullException("parameters"); }
            if (storedProcedureName == null) { throw new ArgumentNullException("storedProcedureName"); }

            // The command text is Owner, a dot and the procedure name: dbo with InsertCaptchaToken
            // gives dbo.InsertCaptchaToken. The command is kept in Command so DisposeObjects
            // disposes it.
            Command = new System.Data.SqlClient.SqlCommand(this.Owner + "." + storedProcedureName, Connection);
            Command.CommandType = CommandType.StoredProcedure;
            // A SqlParameter can belong to only one command at a time. Adding one that another
            // command still holds throws, so each list is used once.
            foreach (SqlParameter item in parameters)
            {
                Command.Parameters.Add(item);
            }
            return Command;
        }
        /// <summary>
        /// Gets a DataSet while making the SqlCommand
        /// </summary>
        /// <param name="command">Command to use</param>
        /// <returns>DataSet object</returns>
        public DataSet GetDataSet(System.Data.SqlClient.SqlCommand command)
        {
            CheckDisposed();
            if (command == null) { throw new ArgumentNullException("command"); }

            // Open and Close act on this instance's Connection, so the command must use that
            // connection, as commands from MakeCommand do.
            using (DataSet data = new DataSet())
            {
                data.Locale = Culture;
                Open();
                try
                {
                    System.Data.SqlClient.SqlDataReader reader = command.ExecuteReader();
                    // The result set is loaded into a table named SP_QUERY_RESULTS.
                    data.Load(reader, LoadOption.PreserveChanges, new string[] { "SP_QUERY_RESULTS" });
                }
                finally
                {
                    // The connection is closed even when execution throws.
                    Close();
                }
                return data;
            }
        }

        /// <summary>
        /// Using the parameterized input, load the dataset using the designated SP.
        /// </summary>
        /// <param name="parameters">command parameters to use in preparing the SqlCommand</param>
        /// <param name="storedProcedureName">the stored procedure to run</param>
        /// <param name="outputTable">return table to use in building the dataset</param>
        /// <returns>DataSet object</returns>
        public DataSet GetDataSet(IList<System.Data.SqlClient.SqlParameter> parameters, string storedProcedureName, System.Collections.Hashtable outputTable)
        {
            this.CheckDisposed();
            if (parameters == null) { throw new ArgumentNullException("parameters"); }
            if (storedProcedureName == null) { throw new ArgumentNullException("storedProcedureName"); }
            if (outputTable == null) { throw new ArgumentNullException("outputTable"); }

            using (DataSet data = new DataSet())
            {
                data.Locale = Culture;
                try
                {
                    this.Open();
                    Command = new System.Data.SqlClient.SqlCommand(this.Owner + "." + storedProcedureName, Connection);
                    Command.CommandType = CommandType.StoredProcedure;
                    foreach (SqlParameter item in parameters)
                    {
                        Command.Parameters.Add(item);
                    }
                    System.Data.SqlClient.SqlDataReader reader = Command.ExecuteReader();
                    data.Load(reader, LoadOption.PreserveChanges, new string[] { "SP_QUERY_RESULTS" });
                    // Output, InputOutput and return values are filled in only after the reader
                    // closes, so this must come before the loop below.
                    reader.Close();
                    foreach (SqlParameter item in parameters)
                    {
                        // Only parameters whose names appear as values in outputTable are copied
                        // out; its keys are ignored.
                        if (outputTable.ContainsValue(item.ParameterName))
                        {
                            // Input parameters are skipped even when listed, and so are outputs
                            // the procedure left as NULL.
                            if ((item.Direction == System.Data.ParameterDirection.Output) || (item.Direction == System.Data.ParameterDirection.InputOutput) || (item.Direction == System.Data.ParameterDirection.ReturnValue))
                            {
                                if (!System.DBNull.Value.Equals(item.Value))
                                {
                                    // Message parameters under any of these three names go to
                                    // SP_ERROR_MESSAGES, where SqlConnector treats any row as an
                                    // error. All other outputs go to SP_OUT_PARAMETERS.
                                    if (item.ParameterName.Equals("SP_MSG_TXT") || item.ParameterName.Equals("SP-OUT-MSG-TXT") || item.ParameterName.Equals("SP_OUT_MSG_TXT"))
                                    {
                                        if (!data.Tables.Contains("SP_ERROR_MESSAGES"))
                                        {
                                            data.Tables.Add("SP_ERROR_MESSAGES");
                                        }
                                        // Each name becomes a new column, so listing the same
                                        // parameter name twice throws DuplicateNameException.
                                        data.Tables["SP_ERROR_MESSAGES"].Columns.Add(item.ParameterName);
                                        data.Tables["SP_ERROR_MESSAGES"].Rows.Add(new Object[] { item.Value });
                                        data.Tables["SP_ERROR_MESSAGES"].Rows[0].ItemArray = new Object[] { item.Value };
                                    }
                                    else
                                    {
                                        if (!data.Tables.Contains("SP_OUT_PARAMETERS"))
                                        {
                                            data.Tables.Add("SP_OUT_PARAMETERS");
                                        }
                                        data.Tables["SP_OUT_PARAMETERS"].Columns.Add(item.ParameterName);
                                        // All out parameters share one row, which is created on
                                        // the first value and then filled column by column.
                                        if (data.Tables["SP_OUT_PARAMETERS"].Rows.Count == 0)
                                        {
                                            data.Tables["SP_OUT_PARAMETERS"].Rows.Add(new Object[] {});
                                        }
                                        // Bit values are stored as Boolean. Because the column
                                        // holds strings, they read back as "True" or "False".
                                        if (item.SqlDbType == SqlDbType.Bit)
                                        {
                                            data.Tables["SP_OUT_PARAMETERS"].Rows[0][item.ParameterName] = System.Convert.ToBoolean(item.Value);
                                        }
                                        else
                                        {
                                            data.Tables["SP_OUT_PARAMETERS"].Rows[0][item.ParameterName] = item.Value;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    throw;
                }
                finally
                {
                    this.Close();
                }
                return data;
            }
        }

        /// <summary>
        /// Add a parameter's value to the first table row of an exisitng dataset
        /// </summary>
        /// <param name="myData">dataset to be added to</param>
        /// <param name="parameters">command parameters to use in preparing the SqlCommand</param>
        /// <param name="index">row index to be added</param>
        /// <returns>DataSet object</returns>
        public DataSet AddToDataSet(DataSet myData, IList<System.Data.SqlClient.SqlParameter> parameters, int index)
        {
            if (myData == null) { throw new ArgumentNullException("myData"); }
            if (parameters == null) { throw new ArgumentNullException("parameters"); }
            // index is one-based and selects parameters[index - 1]. Accepted values run from 1 to
            // Count - 1; with 4 parameters, index 1 to 3 picks one of the first three.
            if (index < 1 || (index > parameters.Count - 1)) { throw new ArgumentOutOfRangeException("index"); }
            this.CheckDisposed();
            // The value goes into row 0 of SP_QUERY_RESULTS, under a new column named after the
            // parameter. The table and row are created when missing, and an existing column with
            // the same name throws.
            if (!myData.Tables.Contains("SP_QUERY_RESULTS"))
            {
                myData.Tables.Add("SP_QUERY_RESULTS");
            }
            myData.Tables["SP_QUERY_RESULTS"].Columns.Add(parameters[index - 1].ParameterName);
            if (myData.Tables["SP_QUERY_RESULTS"].Rows.Count == 0)
            {
                myData.Tables["SP_QUERY_RESULTS"].Rows.Add(new Object[] {});
            }
            myData.Tables["SP_QUERY_RESULTS"].Rows[0][parameters[index - 1].ParameterName] = parameters[index - 1].Value;
            return myData;
        }

        /// <summary>
        /// Releases the unmanaged resources used by the RALREREXSqlConnection object.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            //Take this object off of the finaize queue 
            //and prevent finalization code from execution a second time.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Convert a string to boolean
        /// </summary>
        /// <param name="value">String to convert</param>
        /// <returns>True if string is "Y", otherwise false.</returns>
        public static bool StringToBoolean(string value)
        {
            if (value == null) { throw new ArgumentNullException("value"); }
            // The value is trimmed and upper-cased before comparing, so "y" and " Y " are true.
            // Anything else, including an empty string, is false, and null throws.
            return value.Trim().ToUpper(CultureInfo.CurrentCulture) == "Y";
         }

        /// <summary>
        /// Convert a boolean to string
        /// </summary>
        /// <param name="value">Boolean type</param>
        /// <returns>String type</returns>
        public static string BooleanToString(bool value)
        {
            // Inverse of StringToBoolean; the result is only ever "Y" or "N".
            if (value == false)
            {
                return "N";
            }
            else
            {
                return "Y";
            }
        }

        /// <summary>
        /// Method used to handle the disposing of a RALREREXSqlConnection
        /// </summary>
        /// <param name="disposing">Indicates whether the method was called from the Dispose method</param>
        protected virtual void Dispose(Boolean disposing)
        {
            // Runs only once. Disposed is set last, so if DisposeObjects throws the instance stays
            // undisposed and a later Dispose call tries again.
            if (!this.Disposed)
            {
                // If you need thread safety, use a lock around these  
                // operations, as well as in your methods that use the resource. 
                if ((this.Connection != null) && (this.Connection.State != ConnectionState.Closed))
                {
                    this.Connection.Close();
                }

                // Managed objects are disposed only on the Dispose path; the finalizer passes
                // false and skips them.
                if (disposing)
                {
                    this.DisposeObjects();
                }
                this.Disposed = true;

            }
        }

        /// <summary>
        /// Finalizes a RALREREXSqlConnection.
        /// </summary>
        ~RALREREXSqlConnection()
        {
            // Runs only when Dispose was never called, because Dispose suppresses finalization.
            this.Dispose(false);
        }
    }
}
