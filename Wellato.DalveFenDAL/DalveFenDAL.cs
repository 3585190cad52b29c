/*
 * Keeps one SQL Server connection per instance and uses it to save a prompt response's contact
 * details through a stored procedure. The constructor opens the connection at once and throws if
 * it cannot. Connect is the gate before each database call: it returns true for an open
 * connection, otherwise it disposes the old one and opens a new one. UpdateProfileContactMethod
 * calls Connect first and skips the write when it returns false. ConnectionStatus also calls
 * Connect, so reading it may reconnect.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Wellato.PromptLib;
using log4net;

namespace Wellato.DalveFenDAL
{
    public class DalveFenDAL
    {
        /// <summary>
        /// Static, so the constructor's assignment replaces the logger for every instance, and all
        /// instances share the logger given to the last one constructed.
        /// </summary>
        private static ILog log = log4net.LogManager.GetLogger(typeof(DalveFenDAL));
        private SqlConnection connection;
        private string connectionError;
        private string connectionString;
        private string templateConnectionString;
        public Boolean Connected
        {
            get
            {
                return (connection != null && connection.State == System.Data.ConnectionState.Open);
            }
        }
        public string ConnectionStatus
        {
            get
            {
                // Reading this may open a new connection as a side effect, and logs an error-level
                // message whenever the connection was not already open.
                if (!Connect())
                    return "No connection to database";
                else
                    return "Ready";
            }
        }
        public string ConnectionError
        {
            get
            {
                return connectionError;
            }
        }
        public string Server
        {
            get
            {
                if (connection != null)
                    return connection.DataSource;
                else
                    return "No server connection";
            }
        } // Server Name
        public string DB
        {
            get
            {
                if (connection != null)
                    return connection.Database;
                else
                    return "No DB connection";
            }
        }
        /// <summary>
        /// This is the constructor function for getting the Database connection constructor
        /// </summary>
        /// <param name="connectionString">This will hold the connection string</param>
        public DalveFenDAL(string connectionString,ILog logger=null,string tConnectionString=null)
        {
            this.connectionString = connectionString;
            this.templateConnectionString = tConnectionString;
            log = (logger == null ? log4net.LogManager.GetLogger(this.GetType()) : logger);
            try
            {
                connection = new SqlConnection(connectionString);
                connection.Open();
                connectionError = "";
            }
            catch (Exception ex)
            {
                // SafeConnectionString keeps the password out of both the log and the
                // ConnectionError property.
                connectionError = String.Format("Error initializing DB connection, '{0}': {1}", SafeConnectionString(connectionString), ex.Message);
                log.Error(connectionError);
                // The original exception goes along as the inner exception, and no instance is
                // returned to the caller.
                throw new ArgumentException("The database connection failed", "connectionString", ex);
            }
        } // End of Constructor function 
        /// <summary>
        /// Get the connection to a particular databse based on given connectionString
        /// </summary>
        /// <returns>Returns a status Boolean</returns>
        public Boolean Connect()
        {
            Boolean isConnected = (connection != null && connection.State == System.Data.ConnectionState.Open);
            // With a null connection string no attempt is made and the result stays false.
            if (!isConnected && connectionString!=null)
            {
                try
                {
                    log.ErrorFormat("Attempt to fix broken DB connection: {0}", (connection == null ? "No Connection" : connection.State.ToString()));
                    // A connection that is not open is disposed and replaced, not reopened, so
                    // each retry starts from a fresh SqlConnection.
                    if (connection != null && connection.State != System.Data.ConnectionState.Open)
                    {
                        connection.Dispose();
                        connection = null;
                    }
                    if (connection == null)
                    {
                        connection = new SqlConnection(connectionString);
                    }
                    connection.Open();
                    isConnected = true;
                }
                catch (Exception ex)
                {
                    // A failure is only logged; the result stays false and the unopened connection
                    // is kept, so the next call disposes and replaces it.
                    log.ErrorFormat("Error initializing DB connection, '{0}': {1}", SafeConnectionString(connectionString), ex.Message);
                }
            }
            return isConnected;
        } // End of Connect function

        /// <summary>
        /// Drops the Password key through the builder, so "Server=s;Password=p" comes back as "Data
        /// Source=s" in the builder's own key names.
        /// </summary>
        private static string SafeConnectionString(string value)
        {
            try
            {
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(value ?? string.Empty);
                builder.Remove("Password");
                return builder.ConnectionString;
            }
            catch (Exception)
            {
                // A string the builder cannot parse yields this fixed text, so logging never
                // throws here and never echoes the raw value.
                return "(unreadable connection string)";
            }
        }

        /// <summary>
        /// Writes the response's external profile id, the prompt's Collects value and the response
        /// value for the given property and response key. If Connect returns false, nothing is
        /// written and the method returns normally.
        /// </summary>
        public void UpdateProfileContactMethod(Response itm, int pkResponse, string wellatoPropertyId)
        {
            try
            {
                log.DebugFormat("UpdateContactMethod: {0}, {1}, {2}", itm.WellatoProfileId.ToString(), wellatoPropertyId, pkResponse);
                if (Connect())
                {
                    using (SqlCommand objCmd = new SqlCommand("ecx_UpdatePromptContactInfo", connection))
                    {
                        objCmd.CommandType = CommandType.StoredProcedure;
                        objCmd.Parameters.AddWithValue("@WellatoPropertyID", wellatoPropertyId);
                        objCmd.Parameters.AddWithValue("@ExternalProfileID", itm.PMSProfileId);
                        // The second external profile id is always sent as an empty string.
                        objCmd.Parameters.AddWithValue("@ExternalProfileID2", string.Empty);
                        objCmd.Parameters.AddWithValue("@PK_Response", pkResponse);
                        objCmd.Parameters.AddWithValue("@PromptCollects", itm.Prompt.Collects);
                        objCmd.Parameters.AddWithValue("@ResponseValue", itm.Value);
                        // ADO.NET leaves out a parameter whose Value is null, so each one is set
                        // to DBNull.Value to make the procedure receive SQL NULL.
                        foreach (SqlParameter p in objCmd.Parameters)
                        {
                            if (p.Value == null)
                            {
                                p.Value = DBNull.Value;
                            }
                        }
                        objCmd.ExecuteNonQuery();
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Every failure, including a null itm or a SQL error, reaches the caller as a
                // plain Exception wrapping the original.
                throw new Exception("Error in ContactSynch(DalveFen): ", ex);
            }
        }
    }
}
