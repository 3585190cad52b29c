/*
 * Reads and writes prompts, responses, rules, rule sets, groups, special requests, configuration
 * rows and search history in SQL Server. It keeps one SqlConnection to the main database and an
 * optional second one to a template database, both opened by the constructor. Many methods first
 * call Connect or TemplateConnect, which reopen a connection that is no longer open. Each method
 * then builds a SqlCommand, either inline SQL or a stored procedure, and locks the connection
 * object while the command and its reader run. Nested lookups, such as the rules of each rule set,
 * run only after the outer reader has closed, and search summaries are computed in memory from
 * loaded records.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using Wellato.PromptLib;
using log4net;
using System.ComponentModel;
using GuestProfileService.ServiceModel;
using Wellato.ProfileLib;
using System.Linq;
using Group = Wellato.PromptLib.Group;
using Rule = Wellato.PromptLib.Rule;
using HistoryRecord = GuestProfileService.ServiceModel.HistoryRecord;
using HistorySummary = GuestProfileService.ServiceModel.HistorySummary;
using AgentTimeline = GuestProfileService.ServiceModel.AgentTimeline;
using UsageResults = GuestProfileService.ServiceModel.UsageResults;

namespace Wellato.EngageDAL
{
    /// <summary>
    /// Owns both connections and releases them in Dispose. Every command in the class executes
    /// inside a lock on the connection object it uses, so calls made through one instance from
    /// several threads take turns on that connection. A reader is also closed before another
    /// command on the same connection starts.
    /// </summary>
    public class EngageDAL : IDisposable
    {
        /// <summary>
        /// Static, so one logger is shared by every instance. The static constructor sets a
        /// default, and each instance constructor then replaces it. As a result, all instances log
        /// through the logger handed to, or created for, the most recently constructed instance.
        /// </summary>
        private static ILog log;
        #region Enum Type Converters

        /// <summary>
        /// These converters are created once in the static constructor. Their ConvertFromString
        /// turns an enum member name stored as text back into the enum value, and it throws
        /// FormatException when the stored text names no member.
        /// </summary>
        private static EnumConverter dtCvt;
        private static EnumConverter rtCvt;
        private static EnumConverter reactCvt;
        private static EnumConverter searchCvt;
        private static EnumConverter histRecordCvt;
        #endregion
        
        #region Properties

        /// <summary>
        /// Only reports the current state and never tries to reopen. ConnectionStatus, by contrast,
        /// calls Connect and may rebuild the connection as a side effect of being read.
        /// </summary>
        public bool Connected
        {
            get { return connection != null && connection.State == System.Data.ConnectionState.Open; }
        }

        /// <summary>
        /// Reading this property calls Connect. It can therefore log an error, dispose a broken
        /// connection and open a new one, and then reports the outcome of that attempt as text.
        /// </summary>
        public string ConnectionStatus
        {
            get
            {
                if (Connect())
                    return "Ready";
                return "No connection to database";
            }
        }

        /// <summary>
        /// Holds an empty string after the constructor opens the main connection, the error text if
        /// that open failed, and "Disposed" after Dispose. Connect does not update it when it later
        /// reconnects or fails.
        /// </summary>
        public string ConnectionError
        {
            get { return connectionError; }
        }

        /// <summary>
        /// Reports DataSource from the connection object even when it is closed or broken. The
        /// fallback text appears only while the field is null, which happens after Dispose.
        /// </summary>
        public string Server
        {
            get
            {
                if (connection != null)
                    return connection.DataSource;
                else
                    return "No server connection";
            }
        }

        /// <summary>
        /// Like Server, this shows the configured database name of whatever connection object
        /// exists, whether or not it is open.
        /// </summary>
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
        /// Returns DateTime.MinValue when no connection can be made or the view yields no row.
        /// Otherwise it returns LastUpdated from the first row read from v_LastDBUpdate.
        /// </summary>
        public DateTime LatestUpdate
        {
            get
            {
                DateTime latest = DateTime.MinValue;
                // The query runs only if Connect succeeds. On failure the MinValue default is
                // returned, and no exception is raised for the missing connection.
                if (Connect())
                {
                    using (SqlCommand cmdSelect = new SqlCommand("Select LastUpdated from v_LastDBUpdate", connection))
                    {
                        lock (connection)
                        {
                            using (SqlDataReader rdr = cmdSelect.ExecuteReader())
                            {
                                // Only the first row is read. With no ORDER BY, if the view
                                // returns several rows, the value is whichever row the server
                                // sends first.
                                if (rdr.Read())
                                    latest = (DateTime)rdr["LastUpdated"];
                            }
                        }
                    }
                }
                return latest;
            }
        }

        #endregion
        /// <summary>
        /// Runs once, before the first use of the class. It gives log a default so that static
        /// members and the converters are ready even before any instance constructor supplies its
        /// own logger.
        /// </summary>
        static EngageDAL()
        {
            log = LogManager.GetLogger(typeof(EngageDAL));
            dtCvt = new EnumConverter(typeof(DisplayType));
            rtCvt = new EnumConverter(typeof(ResponseType));
            reactCvt = new EnumConverter(typeof(Reaction));
            searchCvt = new EnumConverter(typeof(Wellato.ProfileLib.GuestSearchType));
            histRecordCvt = new EnumConverter(typeof(Wellato.ProfileLib.HistoryRecordType));
        }

        /// <summary>
        /// Empty after a successful open, or the formatted error from the constructor's failed
        /// open; Dispose sets it to "Disposed".
        /// </summary>
        private string connectionError;
        /// <summary>
        /// Kept so that Connect can build a fresh SqlConnection after the current one breaks or
        /// after Dispose has set the connection to null.
        /// </summary>
        private string connectionString;
        /// <summary>
        /// When this is null, TemplateConnect never opens anything and returns false, so
        /// GetRuleTemplates returns an empty list.
        /// </summary>
        private string templateConnectionString;
        /// <summary>
        /// The single main-database connection, shared by all methods and also used as the lock
        /// object around every command on it.
        /// </summary>
        private SqlConnection connection;
        /// <summary>
        /// Only opened when a template connection string was given. GetRuleTemplates reads through
        /// it, locking on this object rather than on the main connection.
        /// </summary>
        private SqlConnection templateConnection;
        
        /// <summary>
        /// Connect to the database without using the global property objects; for use by external sources
        /// </summary>
        /// <param name="connectionString">Conection string for the mainDB</param>
        /// <param name="logger">A logger to use when database errors occur</param>
        /// <param name="tConnectionString">Connection string for the template database</param>
        public EngageDAL(string connectionString, ILog logger = null, string tConnectionString = null)
        {
            this.connectionString = connectionString;
            this.templateConnectionString = tConnectionString;

            
            // A null logger falls back to one named after the runtime type. Because log is static,
            // this assignment affects every other instance as well.
            log = logger==null?LogManager.GetLogger(GetType()):logger;
            


            // The template database is opened first. If that fails, the error is logged and
            // wrapped in an ArgumentException with the original as inner exception, and no main
            // connection has been created yet.
            if (tConnectionString != null)
            {
                try
                {
                    templateConnection = new SqlConnection(tConnectionString);
                    templateConnection.Open();
                }
                catch (Exception ex)
                {
                    log.Error("Error initializing template DB connection", ex);
                    throw new ArgumentException("The database connection failed", "connectionString", ex);
                }
            }


            // If the main open fails after the template connection opened, the template connection
            // is disposed before the exception is thrown. The caller never receives an instance it
            // could Dispose, so this is the only place that connection gets released.
            try
            {
                connection = new SqlConnection(connectionString);
                connection.Open();
                // Cleared here so ConnectionError reads empty for a successfully constructed
                // instance.
                connectionError = "";
            }
            catch (Exception ex)
            {
                // Only the exception message is kept in connectionError and logged here. The
                // original exception travels as the inner exception of the ArgumentException
                // thrown below.
                connectionError = String.Format("Error initializing DB connection: {0}", ex.Message);
                log.Error(connectionError);
                templateConnection?.Dispose();
                throw new ArgumentException("The database connection failed", "connectionString", ex);
            }
        }

        /// <summary>
        /// Update of a prompt
        /// </summary>
        /// <param name="p">prompt to update</param>
        /// <returns>id of the prompt</returns>  
        public int UpdatePrompt(Prompt p)
        {
            // Throws a plain Exception when no connection can be made. Otherwise it returns p.Id
            // if a row with that key was updated, or 0 if no row matched.
            int result;
            if (Connect())
            {
                lock (connection)
                {
                    // LastUpdated is set on the server with GetDate(), so the caller's clock and
                    // any LastUpdated value on p play no part.
                    using (SqlCommand cmdUpdate = new SqlCommand(@"Update Prompts set Text=@text,LastUpdated =GetDate()" +
                    ",DisplayType =@displayType,ResponseType =@responseType" +
                    ",ResponseTitle =@responseTitle where PK_Prompt=@id", connection))
                    {
                        cmdUpdate.Parameters.Add(new SqlParameter("@text", p.Text));
                        // Enum values are stored by member name, which is the form GetPrompt later
                        // reads back with Enum.Parse.
                        cmdUpdate.Parameters.Add(new SqlParameter("@displayType", p.Display.ToString()));
                        cmdUpdate.Parameters.Add(new SqlParameter("@responseType", p.ResponseType.ToString()));
                        cmdUpdate.Parameters.Add(new SqlParameter("@responseTitle", p.ResponseTitle));
                        cmdUpdate.Parameters.Add(new SqlParameter("@id", p.Id));
                        // An UPDATE returns no scalar: the id is returned when the row was updated, 0 otherwise.
                        result = cmdUpdate.ExecuteNonQuery() > 0 ? p.Id : 0;
                    }
                }

                return result;
            }
            else throw new Exception("Error updating prompt");
        }

        /// <summary>
        /// Effectively, get the count of rows for each reaction (grouped by reactions), where the prompts are all in the specified group
        /// </summary>
        /// <param name="groupId">The group to pull results for</param>
        /// <returns>A dictionary that contains all reactions and the amount of that reaction for the prompts in the given group</returns>
        public ReactionResults GetReactionResults(int? groupId, int? promptId)
        {
            // The column is chosen from two literals, and groupId wins when both ids are given.
            // For example, groupId 5 and promptId 9 filter on FK_Group = 5, while a null groupId
            // with promptId 9 filters on FK_Prompt = 9.
            var col = "FK_Prompt";
            if (groupId.HasValue)
                col = "FK_Group";
            
            // Only the column name is formatted into the text, and it is always one of the two
            // fixed names above. The id itself goes in as the @id parameter.
            var query = String.Format(
                @"select Reaction, count(*) as Count from Responses WITH(NOLOCK) where {0}=@id group by Reaction", col);
            // GROUP BY yields one row per Reaction value, so each key is added once. A reaction
            // with no responses has no row and therefore no key, rather than a zero count.
            var ret = new ReactionResults {Results = new Dictionary<Reaction, int>()};
            using (var cmdReactionQuery = new SqlCommand(query, connection))
            {
                cmdReactionQuery.Parameters.Add(new SqlParameter("@id", groupId ?? promptId));
                lock (connection)
                {
                    using (SqlDataReader rdr = cmdReactionQuery.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            // Enum.Parse throws ArgumentException for text that names no Reaction
                            // member. That exception is not caught here and reaches the caller.
                            var reaction = (Reaction) Enum.Parse(typeof (Reaction), (string) rdr["Reaction"]);
                            // COUNT(*) comes back from SQL Server as int, which is why the cast to
                            // int holds.
                            var count = (int) rdr["Count"];
                            ret.Results.Add(reaction, count);
                        }
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Get a prompt by id
        /// </summary>
        /// <param name="id"> Id of the prompt. </param>
        /// <returns> A prompt </returns>
        public Prompt GetPrompt(int id)
        {
            // Returns null when no prompt has that key. For a found row, the nullable text columns
            // become an empty string or null, as chosen field by field below.
            Prompt p = null;
            using (SqlCommand cmdSelect = new SqlCommand("Select * from Prompts WITH(NOLOCK) where PK_Prompt = @id", connection))
            {
                cmdSelect.Parameters.Add(new SqlParameter("@id", id));
                lock (connection)
                {
                    using (SqlDataReader rdr = cmdSelect.ExecuteReader())
                    {
                        if (rdr.Read())
                        {
                            p = new Prompt();
                            p.Id = (int)rdr["PK_Prompt"];
                            p.Text = (string)rdr["Text"];
                            // The stored DisplayType and ResponseType names must match enum
                            // members. An unknown name makes Enum.Parse throw ArgumentException
                            // out of this method.
                            p.Display = (DisplayType)Enum.Parse(typeof(DisplayType), (string)rdr["DisplayType"]);
                            p.ResponseType = (ResponseType)Enum.Parse(
                                typeof(ResponseType),
                                (string)rdr["ResponseType"]);
                            // ResponseTitle and Collects become an empty string when NULL here,
                            // whereas GetRules maps the same columns to null.
                            p.ResponseTitle = (rdr["ResponseTitle"] is DBNull) ? string.Empty : (string)rdr["ResponseTitle"];
                            p.Collects = (rdr["Collects"] is DBNull) ? string.Empty : (string)rdr["Collects"];
                            //the options are stored as a bar delimited string '|'
                            p.Options = (rdr["BarDelimitedOptions"] is DBNull)
                                            ? null
                                            : ((string)rdr["BarDelimitedOptions"]).Split('|').ToList();
                            // A new Regex is compiled from the stored pattern on every read. A
                            // pattern that is not valid regex syntax throws ArgumentException from
                            // the Regex constructor.
                            p.Validator = (rdr["Validator"] is DBNull)
                                              ? null
                                              : new Regex(rdr["Validator"].ToString());
                            // The raw pattern text is kept alongside the compiled Regex, and both
                            // are null together when the column is NULL.
                            p.ValidatorPattern = (rdr["Validator"] is DBNull)
                                              ? null
                                              : (string)rdr["Validator"];
                            p.Author = (rdr["Author"] is DBNull)
                                           ? string.Empty
                                           : (string)rdr["Author"];
                            // Both date columns are cast without a DBNull check, so a NULL in
                            // either raises InvalidCastException.
                            p.DateCreated = (DateTime)rdr["DateCreated"];
                            p.LastUpdated = (DateTime)rdr["LastUpdated"];
                        }
                    }
                }
            }

            return p;
        }
        /// <summary>
        /// Create table queries used to obtain placeholder values from newPromptEvaluator
        /// </summary>
        /// <returns>Empty list or a list of table generation queries where each key is the table name and the value is the query</returns>
        public List<TempTableConfiguration> GetTempTableConfigurations()
        {
            // Returns an empty list when no connection can be made. If an error occurs mid-read,
            // it is logged and the rows read before the failure are still returned.
            var configs = new List<TempTableConfiguration>();
            if (Connect())
            {
                try
                {
                    using (SqlCommand command = new SqlCommand(@"select TableName, TableGenerationQuery from TempTableConfiguration", connection))
                    {

                        lock (connection)
                        {

                            using (SqlDataReader rdr = command.ExecuteReader())
                            {
                                while (rdr.Read())
                                {
                                    // Both columns are cast straight to string, so a NULL in
                                    // either one throws InvalidCastException. That lands in the
                                    // catch below and ends the read at that row.
                                    configs.Add(new TempTableConfiguration
                                    {
                                        Query = (string)rdr["TableGenerationQuery"],
                                        TableName = (string)rdr["TableName"]
                                    });
                                }
                            }
                        }
                    }

                }
                catch (Exception ex)
                {
                    log.Error("Error retrieving parent groups", ex);

                }
            }

            return configs;
        }

        /// <summary>
        /// Get the banner configurations given a group id
        /// </summary>
        /// <param name="GroupId">groupId of the group to get banner configs for</param>
        /// <returns>List of BannerConfigurations</returns>
        public List<BannerConfiguartion> GetBannerConfigs(int GroupId)
        {
            // Same shape as GetTempTableConfigurations: an empty list without a connection, and a
            // partial list if a row fails to map.
            var configs = new List<BannerConfiguartion>();
            if (Connect())
            {
                try
                {
                    using (SqlCommand command = new SqlCommand(@"usp_GetBannerConfigs", connection))
                    {
                        // The group id goes to the procedure usp_GetBannerConfigs as @id, and the
                        // rows it selects are mapped in the order it returns them.
                        command.CommandType = CommandType.StoredProcedure;
                        command.Parameters.Add(new SqlParameter("@id", GroupId));

                        lock (connection)
                        {

                            using (SqlDataReader rdr = command.ExecuteReader())
                            {
                                while (rdr.Read())
                                {
                                    // Label and Sql are cast directly, so a NULL there ends the
                                    // read. Icon, Html, Color and ToolTip become empty strings
                                    // through IfNullString, while a NULL FK_TempTableName becomes
                                    // null instead.
                                    configs.Add(new BannerConfiguartion
                                    {
                                        PK_Banner = (int)rdr["PK_Banner"],
                                        Fk_group = (int)rdr["Fk_group"],
                                        Label = (string)rdr["Label"],
                                        Icon = (IfNullString(rdr, "Icon")),
                                        Html = (IfNullString(rdr, "Html")),
                                        Sql = (string)rdr["Sql"],
                                        TempTableName = (rdr["FK_TempTableName"] is DBNull) ? null : (string)rdr["FK_TempTableName"],
                                        Color = (IfNullString(rdr, "Color")),
                                        ToolTip = (IfNullString(rdr, "ToolTip")),
                                        Priority = (int)rdr["Priority"]
                                    });
                                }
                            }
                        }
                    }

                }
                catch (Exception ex)
                {
                    log.Error("Error retrieving parent groups", ex);

                }
            }

            return configs;
        }
        /// <summary>
        /// Returns true at once if the connection is open. Otherwise, provided a connection string
        /// is known, it logs the attempt, throws away a connection that is not open, opens a new
        /// one and returns whether that open worked. Failures are logged and reported as false,
        /// never thrown.
        /// </summary>
        public bool Connect()
        {
            bool result = connection != null && connection.State == System.Data.ConnectionState.Open;
            // A null connection string skips the repair attempt, and false is returned without
            // logging anything.
            if (!result  && connectionString != null)
            {
                try
                {
                    // This logs at error level on every repair attempt, including the first
                    // reconnect after Dispose, since Dispose leaves the connection string in
                    // place.
                    log.ErrorFormat("Attempt to fix broken DB connection: {0}", connection == null ? "No Connection" : connection.State.ToString());
                    if (connection != null)
                    {
                        if (connection.State != System.Data.ConnectionState.Open)
                        {
                            // A closed or broken SqlConnection is replaced rather than reopened.
                            // The old object is disposed first so its resources are released
                            // before the field points at the new one.
                            connection.Dispose();
                            connection = null;
                        }
                    }
                    if (connection == null)
                    {
                        connection = new SqlConnection(connectionString);
                    }
                    // If Open throws, the new connection object stays in the field unopened. The
                    // next call to Connect will dispose it and try again.
                    connection.Open();
                    result = true;
                }
                catch (Exception ex)
                {
                    log.ErrorFormat("Error initializing DB connection: {0}", ex.Message);
                }
            }
            return result;
        }
        /// <summary>
        /// Connect to the templates database
        /// </summary>
        /// <returns>True if connected</returns>
        public bool TemplateConnect()
        {
            // Mirrors Connect for the template database. It returns false without trying anything
            // when no template connection string was given to the constructor.
            bool result = templateConnection != null && templateConnection.State == System.Data.ConnectionState.Open;
            if (!result && templateConnectionString != null)
            {
                try
                {
                    log.ErrorFormat("Attempt to fix broken DB connection: {0}", templateConnection == null ? "No Connection" : templateConnection.State.ToString());
                    if (templateConnection != null)
                    {
                        if (templateConnection.State != System.Data.ConnectionState.Open)
                        {
                            // As in Connect, a template connection that is not open is disposed
                            // and rebuilt rather than reopened.
                            templateConnection.Dispose();
                            templateConnection = null;
                        }
                    }
                    if (templateConnection == null)
                    {
                        templateConnection = new SqlConnection(templateConnectionString);
                    }
                    templateConnection.Open();
                    result = true;
                }
                catch (Exception ex)
                {
                    log.ErrorFormat("Error initializing template DB connection: {0}", ex.Message);
                }
            }
            return result;
        }

        /// <summary>
        /// Get All Home Configs
        /// </summary>
        /// <returns>List of Homeconfigs</returns>
        public List<HomeConfig> GetHomeConfigs()
        {
            // Returns an empty list without a connection, and on a mapping error returns the
            // configs read so far. Every text column goes through IfNullString, so NULLs become
            // empty strings. Only PK_Home is cast directly.
            List<HomeConfig> configs = new List<HomeConfig>();
            if (Connect())
            {
                try
                {
                    using (SqlCommand cmdSelect = new SqlCommand(@"usp_GetHomeConfigs", connection))
                    {
                        cmdSelect.CommandType = CommandType.StoredProcedure;
                        lock (connection)
                        {
                            using (SqlDataReader rdr = cmdSelect.ExecuteReader())
                            {
                                while (rdr.Read())
                                {
                                    configs.Add(new HomeConfig()
                                    {
                                        PK_Home = (int)rdr["PK_Home"],
                                        CountQuery = (IfNullString(rdr, "CountQuery")),
                                        ConditionalCountQuery = (IfNullString(rdr, "ConditionalCountQuery")),
                                        StayStatus = (IfNullString(rdr, "StayStatus")),
                                        Name = (IfNullString(rdr, "Name")),
                                        Icon = (IfNullString(rdr, "Icon")),
                                        ConditionalLabel  = (IfNullString(rdr, "ConditionalLabel")),
                                        ToolTip = (IfNullString(rdr, "ToolTip")),
                                        Author = (IfNullString(rdr, "Author"))

                                    });
                                }
                            }
                        }
                    }

                }
                catch (Exception ex)
                {
                    log.Error("Error retrieving Home Config", ex);

                }
            }
            return configs;
        }
        /// <summary>
        /// Gets a list of the active special requests, along with whether each option is selected for the profile.
        /// They are grouped by special request name
        /// </summary>
        /// <param name="customerId"> Id of the profile to get special request selections for. </param>
        /// <returns> List of SpecialRequests with their active options </returns>
        public List<SpecialRequest> GetSpecialRequests(int customerId)
        {
            // Options are grouped by the request's Name. The first row seen for a name creates the
            // SpecialRequest, and each later row adds one more option to it.
            Dictionary<string, SpecialRequest> requests = new Dictionary<string, SpecialRequest>();
            using (SqlCommand cmdSelect = new SqlCommand())
            {
                cmdSelect.Connection = connection;
                // Selected is worked out per option row. For the Preference category, it is 1 only
                // when the profile's most recent log entry for that request name has this option's
                // type and code. For example, if Soft was logged before Firm, Firm gets 1 and Soft
                // gets 0. For other categories, it looks at the latest entry for this exact option
                // and gives 1 when that entry has an option key. COALESCE turns a missing log
                // entry into 0.
                cmdSelect.CommandText = @"SELECT
CASE WHEN r.Category='Preference' THEN
COALESCE((SELECT TOP 1 
(CASE WHEN l.RequestType = o.RequestType and l.RequestCode = o.RequestCode THEN 1 ELSE 0 END) as Match
FROM SpecialRequestLog l WITH(NOLOCK) 
WHERE ProfileId=@profileId and SpecialRequestName = r.Name
ORDER BY LastUpdated desc), 0)
else
COALESCE((SELECT TOP 1 
(CASE WHEN l.FK_SpecialRequestOption is null THEN 0 ELSE 1 END) as Match
FROM SpecialRequestLog l WITH(NOLOCK) 
WHERE ProfileId=@profileId and SpecialRequestName = r.Name
and l.RequestType = o.RequestType and l.RequestCode = o.RequestCode
ORDER BY LastUpdated desc), 0)
end
 as Selected,
r.*, o.* FROM SpecialRequestOptions o WITH(NOLOCK) 
join SpecialRequests r WITH(NOLOCK) on o.FK_SpecialRequest=r.PK_SpecialRequest
WHERE r.Active=1 and o.Active=1";
                // The same @profileId value feeds both correlated subqueries in the CASE.
                cmdSelect.Parameters.Add(new SqlParameter("@profileId", customerId));

                // A failure is logged and swallowed, so the method returns whatever requests and
                // options were collected before it happened.
                try
                {
                    lock (connection)
                    {
                        using (SqlDataReader rdr = cmdSelect.ExecuteReader())
                        {
                            while (rdr.Read())
                            {
                                //The unique name from the SpecialRequests table
                                var key = (string)rdr["Name"];
                                SpecialRequest current;

                                //Create a new special request if it doesn't already exist
                                if (!requests.TryGetValue(key, out current))
                                {
                                    current = new SpecialRequest();
                                    current.Id = (int)rdr["PK_SpecialRequest"];
                                    current.Name = (string)rdr["Name"];
                                    current.Category = (string)rdr["Category"];
                                    current.SubCategory = (IfNullString(rdr, "SubCategory"));
                                    current.UiType = (string)rdr["UiType"];
                                    // The query keeps only rows where both tables have Active = 1,
                                    // so this flag, and the option's flag below, read true for
                                    // every row returned.
                                    current.Active = (bool)rdr["Active"];
                                    // Starts as an empty array so that the append step below can
                                    // copy it with ToList on the first option as well.
                                    current.Options = new SpecialRequestOption[0];

                                    requests.Add(key, current);
                                }

                                var newOption = new SpecialRequestOption();
                                newOption.Id = (int)rdr["PK_SpecialRequestOption"];
                                newOption.Active = (bool)(rdr["Active"]);
                                newOption.LastUpdated = (DateTime)(rdr["LastUpdated"]);
                                newOption.RequestCode = (string)rdr["RequestCode"];
                                newOption.RequestComments = (IfNullString(rdr, "RequestComments"));
                                newOption.RequestType = (string)rdr["RequestType"];

                                // Every option built here is tagged with the same fixed source
                                // value, since all of them come from this database's tables.
                                newOption.Source = SpecialRequestSource.Wellato;

                                // The CASE expression yields the integer 0 or 1, hence the int
                                // cast and the comparison with 1.
                                newOption.Selected = (int)rdr["Selected"] == 1;
                              
                                //Put the new option on the end of the current array
                                var tempOptions = current.Options.ToList();
                                // The array is copied into a list, grown by one and copied back
                                // for each row. After three rows for one name, Options holds those
                                // three options in reading order.
                                tempOptions.Add(newOption);
                                current.Options = tempOptions.ToArray();
                            }
                        }
                    }

                }
                catch (Exception ex)
                {
                    log.Error("Error getting special requests", ex);

                }
            }

            // The SQL has no ORDER BY, so the order of the returned requests is simply the
            // dictionary's enumeration order.
            return requests.Values.ToList();
        }

        /// <summary>
        /// Logs the special request updates for the given profile, one entry per option
        /// </summary>
        /// <param name="groupId"> Id of the group the update is made in. </param>
        /// <param name="updatedSpecialRequests"> List of special request categories with their options. </param>
        /// <returns> whether the update succeeded </returns>
        public bool UpdateSpecialRequests(string UserId, int groupId, string wellatoPropertyId, string customerId, List<SpecialRequest> updatedSpecialRequests)
        {
            // Returns true only if a connection exists and every option's procedure call reports
            // exactly one affected row. An empty list of requests returns true without running
            // anything.
            bool isSuccessful = false;
            try
            {
                if (Connect())
                {
                    isSuccessful = true;
                    // Each option is a separate command with no transaction around them. A failed
                    // count marks the result false but the loop carries on, while an exception
                    // stops it with earlier writes already made.
                    foreach (var sr in updatedSpecialRequests)
                    {
                        foreach (var option in sr.Options)
                        {
                            using (
                                SqlCommand cmdAdd = new SqlCommand("usp_AddSpecialRequestUpdate",
                                                                   connection))
                            {
                                cmdAdd.CommandType = CommandType.StoredProcedure;
                                cmdAdd.Parameters.Add(new SqlParameter("@FK_SpecialRequest", sr.Id));
                                cmdAdd.Parameters.Add(new SqlParameter("@FK_SpecialRequestOption", option.Id));
                                cmdAdd.Parameters.Add(new SqlParameter("@SpecialRequestName", sr.Name));
                                cmdAdd.Parameters.Add(new SqlParameter("@SpecialRequestCategory", sr.Category));
                                cmdAdd.Parameters.Add(new SqlParameter("@SpecialRequestSubCategory", sr.SubCategory));
                                cmdAdd.Parameters.Add(new SqlParameter("@RequestType", option.RequestType));
                                cmdAdd.Parameters.Add(new SqlParameter("@RequestCode", option.RequestCode));
                                cmdAdd.Parameters.Add(new SqlParameter("@ProfileId", customerId));
                                cmdAdd.Parameters.Add(new SqlParameter("@WellatoPropertyId", wellatoPropertyId));
                                cmdAdd.Parameters.Add(new SqlParameter("@GroupId", groupId));
                                // A SqlParameter whose Value is null is not sent at all, so the
                                // procedure falls back to its own defaults for these three
                                // parameters.
                                cmdAdd.Parameters.Add(new SqlParameter("@OriginalRequestType", null));
                                cmdAdd.Parameters.Add(new SqlParameter("@OriginalRequestCode", null));
                                cmdAdd.Parameters.Add(new SqlParameter("@OriginalSource", null));
                                cmdAdd.Parameters.Add(new SqlParameter("@UserId", UserId));

                                lock (connection)
                                {
                                    // ExecuteNonQuery reports the rows the procedure affected, or
                                    // -1 when the procedure turns row counts off. Anything other
                                    // than exactly 1 therefore counts as a failure.
                                    if (cmdAdd.ExecuteNonQuery() != 1)
                                        isSuccessful = false;
                                }
                            }
                        }
                        
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from Connect or from building parameters, leaves
                // the method returning false.
                log.Error("Could not log special request", ex);
                isSuccessful = false;
            }

            return isSuccessful;
        }

        /// <summary>
        /// Safe to call more than once because each field is nulled after disposal. Connect can
        /// still reopen the main connection afterwards, since connectionString is kept.
        /// </summary>
        public void Dispose()
        {
            if (connection != null)
            {
                connection.Dispose();
                connection = null;
                connectionError = "Disposed";
            }

            if (templateConnection != null)
            {
                templateConnection.Dispose();
                templateConnection = null;
            }
        }



        public Reaction GetReaction(string wellatoProfileId, int promptId)
        {
            // Falls back to Skipped when there is no connection, no response for that prompt and
            // profile in the last 90 days, or the stored reaction is NULL.
            var ret = Reaction.Skipped;
            if (Connect())
            {

                // The 90-day window is measured against the server's GETDATE(), not the caller's
                // clock.
                using (var cmdQuery = new SqlCommand("Select Reaction From Responses WITH(NOLOCK) where FK_Prompt=@promptId and WellatoProfileId = @profileId and LastUpdated > DATEADD(DAY, -90, GETDATE())", connection))
                {
                    cmdQuery.Parameters.Add(new SqlParameter("@promptId", promptId));
                    cmdQuery.Parameters.Add(new SqlParameter("@profileId", wellatoProfileId));
                    lock (connection)
                    {
                        using (SqlDataReader rdr = cmdQuery.ExecuteReader())
                        {
                            // Only the first row is read. With several recent responses and no
                            // ORDER BY, the value is whichever row the server returns first.
                            if (rdr.Read())
                            {
                                if(rdr["Reaction"] != DBNull.Value)
                                    ret = (Reaction)reactCvt.ConvertFromString((string)rdr["Reaction"]);
                            }
                        }
                    }
                }
            }

            return ret;
        }

        public bool UpdateResponseSyncDate(int pkResponse, DateTime syncDate)
        {
            // Returns true only when exactly one response row got the new SyncDate. A missing key
            // or no connection gives false.
            var query = "Update Responses Set SyncDate=@syncDate where PK_Response=@pkResponse";
            bool result = false;
            if (Connect())
            {
                using (var cmdUpdate = new SqlCommand(query, connection))
                {
                    cmdUpdate.Parameters.Add(new SqlParameter("@pkResponse", pkResponse));
                    cmdUpdate.Parameters.Add(new SqlParameter("@syncDate", syncDate));
                    lock (connection)
                    {
                        result = cmdUpdate.ExecuteNonQuery() == 1;
                    }
                }
            }
            return result;
        }
        public bool SetResponse(Response response, string currentUser, out int fk_response)
        {

            // fk_response starts at 0 so the out value is defined even when no connection can be
            // made.
            fk_response = 0;
            bool result = false;
            if (Connect())
            {
                using (SqlCommand cmd = new SqlCommand("usp_SetResponse", connection))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    // This output parameter receives the response key chosen by usp_SetResponse
                    // and is read once the command has run.
                    SqlParameter retVal = new SqlParameter("@id", SqlDbType.Int, 0, ParameterDirection.Output, false, 0, 0, null, DataRowVersion.Current, null);
                    cmd.Parameters.Add(new SqlParameter("@promptId", response.PromptId));
                    cmd.Parameters.Add(new SqlParameter("@promptText", response.PromptText));
                    cmd.Parameters.Add(new SqlParameter("@wellatoProfileId", response.WellatoProfileId));
                    cmd.Parameters.Add(new SqlParameter("@pmsProfileId", response.PMSProfileId));
                    // A Skipped reaction is not sent at all, so the procedure uses its own default
                    // for @reaction.
                    if (response.UserReaction != Reaction.Skipped)
                        cmd.Parameters.Add(new SqlParameter("@reaction", response.UserReaction.ToString()));
                    cmd.Parameters.Add(new SqlParameter("@response", response.Value));
                    cmd.Parameters.Add(new SqlParameter("@profileSource", string.Empty));
                    cmd.Parameters.Add(new SqlParameter("@ssoUserId", currentUser));
                    cmd.Parameters.Add(retVal);
                    cmd.Parameters.Add(new SqlParameter("@groupId", response.GroupId));
                    lock (connection)
                    {
                        var rows = cmd.ExecuteNonQuery();

                        // The output is cast straight to int. If the procedure leaves @id NULL,
                        // the cast throws InvalidCastException, and since nothing here catches it,
                        // the exception reaches the caller.
                        fk_response = (int)retVal.Value;
                        
                        // Success needs both exactly one affected row and a positive new key. A
                        // procedure that returns -1 rows because counts are off makes this false
                        // even though a key may have been written.
                        if (rows == 1 && fk_response > 0)
                        {
                            result = true;
                        }
                    }
                }
            }

            return result;
        }

        public List<Rule> GetRuleByRuleSet(int rulesetId, bool onlyShowActive = false)
        {   
            // Stays empty when no connection can be made, so callers cannot tell a missing
            // connection apart from a rule set that has no rules.
            var rules = new List<Rule>();
            // The T-SQL IF picks the filtered or the unfiltered select on the server. The bool
            // travels as a bit.
            // Both tables have DateCreated and LastUpdated; the prompt's come under names of their own.
            const string fetchRules = @"if @active = 1 Select *, p.DateCreated as PromptDateCreated, p.LastUpdated as PromptLastUpdated from Rules r WITH(NOLOCK) inner Join Prompts p WITH(NOLOCK) " + 
                @"on p.PK_Prompt = r.FK_Prompt where r.FK_RuleSet = @rsId and r.Active = 1 " +
                @"else Select *, p.DateCreated as PromptDateCreated, p.LastUpdated as PromptLastUpdated from Rules r WITH(NOLOCK) inner Join Prompts p WITH(NOLOCK) on p.PK_Prompt = r.FK_Prompt where r.FK_RuleSet = @rsId";
            
            if (Connect())
            {
                using (SqlCommand cmd = new SqlCommand(fetchRules, connection))
                {
                    cmd.Parameters.Add(new SqlParameter("@rsId", rulesetId));
                    cmd.Parameters.Add(new SqlParameter("@active", onlyShowActive));
                    // GetRules runs the command under the connection lock. OrderBy is a stable
                    // sort, so rules that share a priority keep the order in which the server
                    // returned them.
                    rules = GetRules(cmd);
                }
            }
            
            //force the list to come out ordered by priority
            return rules.OrderBy(r => r.Priority).ToList();
        }

        public Rule GetRule(int id)
        {
            return null;
        }

        /// <summary>
        /// The rule's current Priority is passed as the old priority, so this must run before the
        /// caller copies the new value into rule.Priority.
        /// </summary>
        public bool UpdateRulePriority(Rule rule, int priority)
        {
            return UpdateRulePriority(rule.Id, priority, rule.RuleSetId, rule.Priority);
        }
        
        /// <summary>
        /// Hands the rule set, rule id, new priority and old priority to usp_UpdateRulePriority.
        /// Any count of zero or more counts as success, so a move that affects no rows still
        /// returns true. A -1 count or an exception returns false.
        /// </summary>
        public bool UpdateRulePriority(int id, int priority, int rulesetId, int OldPriority)
        {
            var result = false;
            if (Connect())
            {
                lock (connection)
                {
                    try
                    {
                        using (var cmdUpdate = new SqlCommand("usp_UpdateRulePriority", connection))
                        {
                            cmdUpdate.CommandType = CommandType.StoredProcedure;
                            cmdUpdate.Parameters.Add(new SqlParameter("@FKRuleSet", rulesetId));
                            cmdUpdate.Parameters.Add(new SqlParameter("@Id", id));
                            cmdUpdate.Parameters.Add(new SqlParameter("@Priority", priority));
                            cmdUpdate.Parameters.Add(new SqlParameter("@OldPriority", OldPriority));

                            if (cmdUpdate.ExecuteNonQuery() >= 0)
                            {
                                result = true;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        log.Error("Error updating rule priority", e);
                    }
                }

            }
            return result;
        }
        /// <summary>
        /// Modifies all priorities greater than or equal to priority by modifier
        /// </summary>
        /// <param name="priority">minium priority to change</param>
        /// <param name="modifier">change in value for each rule's priority</param>
        /// <returns>true if successful</returns>
        public bool UpdateRulePriorities(int priority, int modifier)
        {
            var result = false;
            if (Connect())
            {
                lock (connection)
                {
                    try
                    {
                        using (var cmdUpdate = new SqlCommand("usp_UpdateRulePriorities", connection))
                        {
                            cmdUpdate.CommandType = CommandType.StoredProcedure;
                            cmdUpdate.Parameters.Add(new SqlParameter("@Priority", priority));
                            cmdUpdate.Parameters.Add(new SqlParameter("@modifier", modifier));

                            if (cmdUpdate.ExecuteNonQuery() >= 0)
                            {
                                result = true;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        log.Error("Error updating rule priorities", e);
                    }
                }

            }
            return result;
        }

        public bool CreateRule(Rule rule)
        {
            // The procedure receives the prompt's text and display settings together with the
            // rule's fields in one call. On success only rule.Id is filled in from the @id output;
            // rule.Prompt.Id is not changed.
            bool result = false;
            if (Connect())
            {
                lock (connection)
                {
                    try
                    {
                        using (var cmdInsert = new SqlCommand("usp_CreateRule", connection))
                        {
                            cmdInsert.CommandType = CommandType.StoredProcedure;
                            SqlParameter retStatus = new SqlParameter("@status", SqlDbType.VarChar, 100, ParameterDirection.Output, false, 0, 0, null, DataRowVersion.Current, null);
                            SqlParameter retID = new SqlParameter("@id", SqlDbType.Int, 0, ParameterDirection.Output, false, 0, 0, null, DataRowVersion.Current, null);
                            cmdInsert.Parameters.Add(retStatus);
                            cmdInsert.Parameters.Add(retID);
                            cmdInsert.Parameters.Add(new SqlParameter("@PromptText", rule.Prompt.Text));
                            cmdInsert.Parameters.Add(new SqlParameter("@DisplayType", rule.Prompt.Display.ToString()));
                            cmdInsert.Parameters.Add(new SqlParameter("@ResponseType", rule.Prompt.ResponseType.ToString()));
                            cmdInsert.Parameters.Add(new SqlParameter("@ResponseTitle", rule.Prompt.ResponseTitle));
                            cmdInsert.Parameters.Add(new SqlParameter("@FKRuleSet ", rule.RuleSetId));
                            cmdInsert.Parameters.Add(new SqlParameter("@Name", rule.Name));
                            // The parse tree is sent as the XML text of ParseTreeDocument here,
                            // while UpdateRule sends the ParseTree string property instead.
                            cmdInsert.Parameters.Add(new SqlParameter("@ParseTree", rule.ParseTreeDocument.InnerXml));
                            cmdInsert.Parameters.Add(new SqlParameter("@Active", rule.Active));

                            if (cmdInsert.ExecuteNonQuery() > 0)
                            {
                                // The @id output is cast to int, so a NULL output throws. The
                                // catch then logs it and the method returns false.
                                rule.Id = (int)retID.Value;
                                result = true;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        log.Error("Error creating ruleset", e);
                    }
                }
            }
            return result;
        }

        public bool UpdateRule(Rule rule, int? priority)
        {
            var result = false;
            // When priority has a value, the shift runs first and a failed shift ends the method
            // before the rule row is touched. If the shift succeeds but the update below fails,
            // the shift stays in place, since the two are separate commands.
            log.Debug("Updating rule");

            // As in UpdateRuleSet, the shift takes rule.Priority as the old priority.
            if (priority.HasValue && !UpdateRulePriority(rule, priority.Value))
            {
                return false;
            }
            log.Debug("Connecting");
            
            if (Connect())
            {
                log.Debug("Connected!");
                lock (connection)
                {
                    try
                    {
                        log.Debug("Running SQL");
                        
                        using (var cmdUpdate = new SqlCommand("usp_UpdateRule", connection))
                        {
                            cmdUpdate.CommandType = CommandType.StoredProcedure;
                            cmdUpdate.Parameters.Add(new SqlParameter("@id", rule.Id));
                            // The prompt is addressed by rule.Prompt.Id, and its text and display
                            // settings are sent in the same procedure call, so a rule update also
                            // rewrites its prompt.
                            cmdUpdate.Parameters.Add(new SqlParameter("@FKPrompt", rule.Prompt.Id));
                            cmdUpdate.Parameters.Add(new SqlParameter("@FKRuleSet ", rule.RuleSetId));
                            cmdUpdate.Parameters.Add(new SqlParameter("@Name", rule.Name));
                            cmdUpdate.Parameters.Add(new SqlParameter("@ParseTree", rule.ParseTree));
                            // The rules in between were shifted by UpdateRulePriority above.
                            cmdUpdate.Parameters.Add(new SqlParameter("@Priority", (priority.HasValue ? priority.Value : rule.Priority)));
                            cmdUpdate.Parameters.Add(new SqlParameter("@Active", rule.Active));
                            cmdUpdate.Parameters.Add(new SqlParameter("@PromptText", rule.Prompt.Text));
                            cmdUpdate.Parameters.Add(new SqlParameter("@DisplayType", rule.Prompt.Display.ToString()));
                            cmdUpdate.Parameters.Add(new SqlParameter("@ResponseType", rule.Prompt.ResponseType.ToString()));
                            // A null ResponseTitle is sent as an empty string, so this parameter
                            // is always supplied to the procedure.
                            cmdUpdate.Parameters.Add(new SqlParameter("@ResponseTitle", rule.Prompt.ResponseTitle ?? String.Empty));    
                            if (cmdUpdate.ExecuteNonQuery() > 0)
                            {
                                result = true;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Error("Error updating rule", ex);
                    }
                }
                
            }
            return result;
        }

        public bool DeleteRule(Rule rule)
        {
            // Deletes only the one rule row and returns true if a row went away. Unlike
            // DeleteRuleSet, it does not call a priority shift for the remaining rules.
            bool result = false;
            if (Connect())
            {
                lock (connection)
                {
                    try
                    {
                        using (
                            var cmdDelete =
                                new SqlCommand(
                                    "DELETE Rules WHERE PK_Rule = " + rule.Id
                                              ,
                                    connection))
                        {
                            if (cmdDelete.ExecuteNonQuery() > 0)
                            {
                                result = true;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Error("Error deleting rule", ex);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Expects the joined Rules and Prompts row shape built in GetRuleByRuleSet, including the
        /// PromptDateCreated and PromptLastUpdated aliases. It does not call Connect, so the caller
        /// must have done so already.
        /// </summary>
        private List<Rule> GetRules(SqlCommand cmd)
        {
            List<Rule> rules = new List<Rule>();

            lock (connection)
            {

                using (SqlDataReader rdr = cmd.ExecuteReader())
                {
                    
                    while (rdr.Read())
                    {
                        // Both Id and the prompt's RuleId come from PK_Rule. A NULL
                        // BarDelimitedOptions gives an empty list here, where GetPrompt gives
                        // null, and every prompt gets a fresh Basis with an empty Items
                        // dictionary.
                        Rule r = new Rule
                        {
                            Id = (int) rdr["PK_Rule"],
                            RuleSetId = (int) rdr["FK_RuleSet"],
                            Name = (string) rdr["Name"],
                            ParseTree = (string) rdr["ParseTree"],
                            Prompt = new Prompt
                            {
                                Id = (int) rdr["PK_Prompt"],
                                Text = (string) rdr["Text"],
                                RuleId = (int) rdr["PK_Rule"],
                                Display = (DisplayType) dtCvt.ConvertFromString((string) rdr["DisplayType"]),
                                ResponseType = (ResponseType) rtCvt.ConvertFromString((string) rdr["ResponseType"]),
                                ResponseTitle =
                                    (rdr["ResponseTitle"] is DBNull) ? null : (string) rdr["ResponseTitle"],
                                Collects = (rdr["Collects"] is DBNull) ? null : (string) rdr["Collects"],
                                Options = (rdr["BarDelimitedOptions"] is DBNull)
                                              ? new List<string>()
                                              : new List<string>(((string) rdr["BarDelimitedOptions"]).Split('|')),
                                Validator = (rdr["Validator"] is DBNull) ? null : new Regex((string) rdr["Validator"]),
                                ValidatorPattern = (rdr["Validator"] is DBNull) ? null : (string) rdr["Validator"],
                                Basis = new Reason {Items = new Dictionary<string, string>()},
                                Author = (rdr["Author"] is DBNull) ? null : (string) rdr["Author"],
                                DateCreated = (DateTime) rdr["PromptDateCreated"],
                                LastUpdated = (DateTime) rdr["PromptLastUpdated"],
                                Metadata = (rdr["Metadata"] is DBNull) ? null : (string) rdr["Metadata"],
                            },
                            Priority = (int) rdr["Priority"],
                            Active = (bool) rdr["Active"],
                            DateCreated = (DateTime) rdr["DateCreated"],
                            LastUpdated = (DateTime) rdr["LastUpdated"],

                        };

                        rules.Add(r);
                    }
                }
            }
            return rules;
        }

        public List<RuleSet> GetAllRuleSets(bool activeRuleSetsOnly = true)
        {
            // The filter is Active = @active, so passing false returns only inactive rule sets,
            // not every rule set. The same flag is passed on to GetRuleSets, which filters each
            // set's rules.
            var rulesets = new List<RuleSet>();
            // GroupName comes from a correlated subquery on the outer FK_Group. A rule set whose
            // group is missing gets a NULL there, which GetRuleSets cannot cast.
            using (SqlCommand cmdSelect = new SqlCommand("Select *, (select top 1 Name from Groups WITH(NOLOCK) where PK_Group=FK_Group) as GroupName from RuleSets WITH(NOLOCK) where Active = @active", connection))
            {
                try
                {
                    cmdSelect.Parameters.Add(new SqlParameter("@active", activeRuleSetsOnly));
                    rulesets = GetRuleSets(cmdSelect, activeRuleSetsOnly);
                }
                catch (Exception ex)
                {
                    // An error leaves rulesets as the empty list created above, because the
                    // assignment from GetRuleSets never happens.
                    log.Error("Could not retrieve RuleSets", ex);
                }
            }
            return rulesets;
        }

        public List<GroupView> GetSubGroupsForGroup(int groupId)
        {
            // Lists only direct children, but each child's counts call back into this method. One
            // call therefore walks the whole subtree below groupId and loads every rule set in it.
            List<GroupView> subGroups = new List<GroupView>();
            using (SqlCommand cmdSelect = new SqlCommand("Select * from Groups WITH(NOLOCK) where ParentGroup = @groupId", connection))
            {
                try
                {
                    cmdSelect.Parameters.Add(new SqlParameter("@groupId", groupId));
                    subGroups = GetSubGroupsForGroup(cmdSelect);
                }
                catch (Exception ex)
                {
                    log.Error("Could not retrieve SubGroups", ex);
                }
            }
            return subGroups;
        }

        public List<RuleSet> GetRuleSetsForGroup(int groupId, bool onlyShowActive = false)
        {
            // The T-SQL IF chooses between two selects on the server. With onlyShowActive true,
            // only active rule sets of the group come back; with false, all of them do. The flag
            // also decides whether their rules are filtered.
            const string fetchRuleSets = @"if @active = 1 Select *, (select top 1 Name from Groups WITH(NOLOCK) where PK_Group=@groupId) as GroupName from RuleSets WITH(NOLOCK) where Active = 1  and FK_Group = @groupId " + 
                                         @"else Select *, (select top 1 Name from Groups WITH(NOLOCK) where PK_Group=@groupId) as GroupName from RuleSets WITH(NOLOCK) where FK_Group = @groupId";
            var rulesets = new List<RuleSet>();
            
            using (SqlCommand cmdSelect = new SqlCommand(fetchRuleSets, connection))
            {
                try
                {
                    cmdSelect.Parameters.Add(new SqlParameter("@groupId", groupId));
                    cmdSelect.Parameters.Add(new SqlParameter("@active", onlyShowActive));
                    rulesets = GetRuleSets(cmdSelect, onlyShowActive);
                }
                catch (Exception ex)
                {
                    log.Error("Could not retrieve RuleSets", ex);
                }
            }
            
            return rulesets;
        }

        public RuleSet GetRuleSet(int id)
        {
            // Returns null for a missing or inactive rule set. Rules and GroupName are left unset,
            // because this query does not go through GetRuleSets.
            RuleSet ret = null;
            using (SqlCommand cmdSelect = new SqlCommand("Select * from RuleSets WITH(NOLOCK) where  Active= 1 and PK_RuleSet = @id", connection))
            {
                cmdSelect.Parameters.Add(new SqlParameter("@id", id));
                lock (connection)
                {
                    using (SqlDataReader rdr = cmdSelect.ExecuteReader())
                    {
                        if (rdr.Read())
                        {
                            ret = new RuleSet
                            {
                                Id = (int)rdr["PK_RuleSet"],
                                GroupId = (int)rdr["FK_Group"],
                                Name = (string)rdr["Name"],
                                Priority = (int)rdr["Priority"],
                                Category = (string)rdr["Category"],
                                Active = (bool)rdr["Active"],
                                DateCreated = (DateTime)rdr["DateCreated"],
                                LastUpdated = (DateTime)rdr["LastUpdated"],                                
                            };
                        }
                    }
                }
            }

            return ret;
        }

        public bool CreateRuleSet(RuleSet ruleset)
        {
            // Like CreateRule: on a positive row count, ruleset.Id is set from the @id output. Any
            // exception is logged and the method returns false.
            bool result = false;
            if (Connect())
            {
                lock (connection)
                {
                    try
                    {
                        using (var cmdInsert = new SqlCommand("usp_CreateRuleSet", connection))
                        {
                            cmdInsert.CommandType = CommandType.StoredProcedure;
                            SqlParameter retStatus = new SqlParameter("@status", SqlDbType.VarChar, 100, ParameterDirection.Output, false, 0, 0, null, DataRowVersion.Current, null);
                            SqlParameter retID = new SqlParameter("@id", SqlDbType.Int, 0, ParameterDirection.Output, false, 0, 0, null, DataRowVersion.Current, null);
                            cmdInsert.Parameters.Add(retStatus);
                            cmdInsert.Parameters.Add(retID);
                            cmdInsert.Parameters.Add(new SqlParameter("@FKGroup", ruleset.GroupId));
                            cmdInsert.Parameters.Add(new SqlParameter("@Name", ruleset.Name));
                            cmdInsert.Parameters.Add(new SqlParameter("@Category", ruleset.Category));
                            cmdInsert.Parameters.Add(new SqlParameter("@Priority", ruleset.Priority));
                            cmdInsert.Parameters.Add(new SqlParameter("@Active", ruleset.Active));

                            if (cmdInsert.ExecuteNonQuery() > 0)
                            {
                                ruleset.Id = (int)retID.Value;
                                result = true;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        log.Error("Error creating ruleset", e);
                    }
                }
            }
            return result;
        }

        public bool UpdateRuleSetPriority(RuleSet ruleset, int priority)
        {
            // Takes ruleset.Priority as the old priority, so it must be called before the new
            // value is written into the object.
            return UpdateRuleSetPriority(ruleset.Id, priority, ruleset.GroupId, ruleset.Priority);
        }
        public bool UpdateRuleSetPriority(int id, int priority, int groupId, int OldPriority)
        {
            var result = false;
            if (Connect())
            {
                lock (connection)
                {
                    try
                    {
                        using (var cmdUpdate = new SqlCommand("usp_UpdateRuleSetPriority", connection))
                        {
                            cmdUpdate.CommandType = CommandType.StoredProcedure;
                            cmdUpdate.Parameters.Add(new SqlParameter("@FKGroup", groupId));
                            cmdUpdate.Parameters.Add(new SqlParameter("@Id", id));
                            cmdUpdate.Parameters.Add(new SqlParameter("@Priority", priority));
                            cmdUpdate.Parameters.Add(new SqlParameter("@OldPriority", OldPriority));

                            if (cmdUpdate.ExecuteNonQuery() >= 0)
                            {
                                result = true;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        log.Error("Error updating ruleset priority", e);
                    }
                }

            }
            return result;
        }
        /// <summary>
        /// Modifies all priorities greater than or equal to priority by modifier
        /// </summary>
        /// <param name="priority">minium priority to change</param>
        /// <param name="modifier">change in value for each ruleset's priority</param>
        /// <param name="groupId"> group to modify priorities for </param>
        /// <returns>true if successful</returns>
        public bool UpdateRuleSetPriorities(int priority, int modifier, int groupId)
        {
            var result = false;
            if (Connect())
            {
                lock (connection)
                {
                    try
                    {
                        using (var cmdUpdate = new SqlCommand("usp_UpdateRuleSetPriorities", connection))
                        {
                            cmdUpdate.CommandType = CommandType.StoredProcedure;
                            cmdUpdate.Parameters.Add(new SqlParameter("@FKGroup", groupId));
                            cmdUpdate.Parameters.Add(new SqlParameter("@Priority", priority));
                            cmdUpdate.Parameters.Add(new SqlParameter("@modifier", modifier));

                            if (cmdUpdate.ExecuteNonQuery() >= 0)
                            {
                                result = true;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        log.Error("Error updating ruleset priorities", e);
                    }
                }

            }
            return result;
        }

        public bool UpdateRuleSet(RuleSet ruleset, int? priority = null)
        {
            bool result = false;

            // The shift runs first and a failure stops the method before usp_UpdateRuleSet runs. A
            // shift that succeeds is not undone if the later update fails.
            if (priority.HasValue)
            {
                if (!UpdateRuleSetPriority(ruleset, priority.Value))
                {
                    return false;
                }

            }
            if (Connect())
            {
                lock (connection)
                {
                    try
                    {
                        using (var cmdUpdate = new SqlCommand("usp_UpdateRuleSet", connection))
                        {
                            cmdUpdate.CommandType = CommandType.StoredProcedure;
                            cmdUpdate.Parameters.Add(new SqlParameter("@ID", ruleset.Id));
                            cmdUpdate.Parameters.Add(new SqlParameter("@FKGroup", ruleset.GroupId));
                            cmdUpdate.Parameters.Add(new SqlParameter("@Name", ruleset.Name));
                            // When a new priority is given, it is written to the row, since the
                            // neighbours were already moved by the shift above. Otherwise the rule
                            // set's own Priority is kept.
                            cmdUpdate.Parameters.Add(new SqlParameter("@Priority", (priority.HasValue ? priority.Value : ruleset.Priority)));
                            cmdUpdate.Parameters.Add(new SqlParameter("@Category", ruleset.Category));
                            cmdUpdate.Parameters.Add(new SqlParameter("@Active", ruleset.Active));

                            if (cmdUpdate.ExecuteNonQuery() > 0)
                            {
                                result = true;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        log.Error("Error updating ruleset", e);
                    }
                }

            }
            return result;
        }

        public bool DeleteRuleSet(RuleSet ruleset)
        {
            // Takes the group and priority from the object, so those must still match the stored
            // row for the shift to hit the right rule sets.
            return DeleteRuleSet(ruleset.Id, ruleset.Priority, ruleset.GroupId);
        }
        public bool DeleteRuleSet(int id, int priority, int groupId)
        {
            bool result = false;

            // The priorities in the group are shifted by -1 from this rule set's priority before
            // anything is deleted. If the shift fails nothing is deleted, but if the delete then
            // fails the shift has already been applied.
            if (!UpdateRuleSetPriorities(priority, -1, groupId))
            {
                return false;
            }

            if (Connect())
            {
                lock (connection)
                {
                    try
                    {
                        // The rule set's rules are deleted before the rule set itself, in one
                        // batch, so no rule row is left pointing at a removed rule set. The
                        // affected-row count covers both statements.
                        using (var cmdDelete = new SqlCommand("DELETE Rules WHERE FK_RuleSet = " + id + ";DELETE RuleSets WHERE PK_RuleSet = " + id + " ;", connection))
                        {
                            if (cmdDelete.ExecuteNonQuery() > 0)
                            {
                                result = true;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        log.Error("Error deleting rule", e);
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Uses the rule evaluator to simplify a lot of the code
        /// </summary>
        /// <param name="groupId">the group that you want the results for</param>
        /// <returns>ruleset that match the groupId passed in</returns>
        public List<RuleSet> GetRuleSetsUsingEvaluation(int groupId)
        {
            // Loads every group, inactive ones included, each with all of its rule sets, and gives
            // them to RuleEvaluator. It then asks the evaluator for the groups for groupId and
            // returns their rule sets; any failure is logged and yields an empty list.
            var emptyList = new List<RuleSet>();

            try
            {
                var re = new RuleEvaluator(GetGroups(true, false), null, log);//dont pass in a referencing assembly, we already have the data
                var groups = re.GetGroups(groupId);
                return re.GetRulesets(groups);
            }
            catch (Exception ex)
            {
                log.Error("Could not retrieve RuleSets with evaulation", ex);
            }
            return emptyList;
        }
        /// <summary>
        /// Maps each row to a RuleSet, and only after the reader is disposed and the lock released
        /// does it load each set's rules. This is needed because GetRuleByRuleSet opens its own
        /// reader on the same connection, which cannot run while this reader is still open.
        /// </summary>
        private List<RuleSet> GetRuleSets(SqlCommand cmd, bool onlyShowActive = false)
        {
            List<RuleSet> rulesets = new List<RuleSet>();
            
            lock (connection)
            {
                using (SqlDataReader rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        var rs = new RuleSet
                            {
                                Id = (int) rdr["PK_RuleSet"],
                                GroupId = (int) rdr["FK_Group"],
                                Name = (string) rdr["Name"],
                                Priority = (int) rdr["Priority"],
                                Active = (bool) rdr["Active"],
                                Category = (string) rdr["Category"],
                                DateCreated = (DateTime) rdr["DateCreated"],
                                LastUpdated = (DateTime) rdr["LastUpdated"],
                                GroupName = (string) rdr["GroupName"]
                            };

                        rulesets.Add(rs);
                    }
                }
            }

            foreach (var rs in rulesets)
            {
                // Each call runs one more query, so N rule sets take N + 1 round trips. The active
                // flag passed in also decides whether inactive rules are included.
                rs.Rules = GetRuleByRuleSet(rs.Id, onlyShowActive).ToArray();
            }

            // Rule sets are sorted in memory by Priority, and ties keep the server's row order
            // because OrderBy is stable.
            return rulesets.OrderBy(rs => rs.Priority).ToList();
        }

        /// <summary>
        /// Builds each GroupView from the current row through GetGroup(SqlDataReader), then fills
        /// in the counts after the reader has closed, for the same reason as in GetRuleSets.
        /// </summary>
        private List<GroupView> GetSubGroupsForGroup(SqlCommand cmd)
        {
            List<GroupView> groups = new List<GroupView>();

            lock (connection)
            {
                using (SqlDataReader rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        GroupView g = new GroupView
                        {
                            Group = GetGroup(rdr)
                        };

                        groups.Add(g);
                    }
                }
            }

            foreach (var g in groups)
            {
                // Each count is a full load: every rule set with its rules for RuleSetCount, and
                // the child groups along with their own counts for SubGroupCount.
                g.RuleSetCount = GetRuleSetCount(g.Group.Id);
                g.SubGroupCount = GetSubGroupCount(g.Group.Id);
            }

            return groups;
        }

        private int GetRuleSetCount(int groupId)
        {
            // Uses the default onlyShowActive of false, so inactive rule sets are counted too.
            // Their rules are also loaded even though only the count is used.
            return GetRuleSetsForGroup(groupId).Count;
        }

        private int GetSubGroupCount(int groupId)
        {
            // Counts direct children only, but it gets there through the full recursive load in
            // GetSubGroupsForGroup(int).
            return GetSubGroupsForGroup(groupId).Count;
        }

        /// <summary>
        /// Retreives the rule templates. Regardless of connection, it defaults to this. If this fails, the 
        /// system assumes that there are no rule templates at all
        /// </summary>
        /// <returns>List of rule templates, can be empty if the call fails</returns>
        public List<RuleTemplate> GetRuleTemplates()
        {
            // The join is inner, so rule templates without a matching prompt template are not
            // returned at all.
            var query =
              @"select r.Name as RuleName, r.ParseTree as ParseTree, p.Name as PromptName, p.PromptText as PromptText from RuleTemplates r WITH(NOLOCK) join PromptTemplates p WITH(NOLOCK) on r.FK_PromptTemplate = p.PK_PromptTemplate";

            var ret = new List<RuleTemplate>();
            // Runs on the template connection and locks that object, so these reads do not wait on
            // commands against the main connection.
            if (TemplateConnect())
            {
                lock (templateConnection)
                {
                    try
                    {
                        using (var cmdTemplateQuery = new SqlCommand(query, templateConnection))
                        using (var rdr = cmdTemplateQuery.ExecuteReader())
                        {
                            while (rdr.Read())
                            {
                                PromptTemplate promptTemplate = null;

                                // The prompt template is left null when its PromptText is NULL,
                                // and the rule template is still added with its name and parse
                                // tree.
                                if (!(rdr["PromptText"] is DBNull))
                                {
                                    promptTemplate = new PromptTemplate
                                        {
                                            Name = (string)rdr["PromptName"],
                                            PromptText = (string)rdr["PromptText"]
                                        };
                                }
                                var ruleTemplate = new RuleTemplate
                                {
                                    Name = (string)rdr["RuleName"],
                                    RuleText = (string)rdr["ParseTree"],
                                    PromptTemplate = promptTemplate
                                };
                                ret.Add(ruleTemplate);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors are logged and the templates read so far are returned. When the
                        // template database is unreachable, the result is an empty list.
                        log.Error("Error retrieving rule templates", ex);
                    }

                }
            }
            else
            {
                log.Error("Could not connect to rule templates db");
            }
            return ret;

        }

        public bool InsertCacheComparison(CacheComparison cacheComparison)
        {
            // Writes one comparison row through usp_InsertCacheComparison. It returns true on a
            // positive affected-row count and false on no connection or any exception.
            bool result = false;
            if (Connect())
            {
                lock (connection)
                {
                    try
                    {
                        using (var cmdInsert = new SqlCommand("usp_InsertCacheComparison", connection))
                        {
                            cmdInsert.CommandType = CommandType.StoredProcedure;
                            cmdInsert.Parameters.Add(new SqlParameter("@Passed", cacheComparison.Passed));
                            cmdInsert.Parameters.Add(new SqlParameter("@ComparisonDate", cacheComparison.ComparisonDate));
                            cmdInsert.Parameters.Add(new SqlParameter("@ProfileId", cacheComparison.ProfileId));
                            cmdInsert.Parameters.Add(new SqlParameter("@CacheData", cacheComparison.CacheData));
                            cmdInsert.Parameters.Add(new SqlParameter("@GuestRequestData", cacheComparison.GuestRequestData));
                            cmdInsert.Parameters.Add(new SqlParameter("@CacheDate", cacheComparison.CacheDate));
                            cmdInsert.Parameters.Add(new SqlParameter("@CacheTime", cacheComparison.CacheTime));
                            cmdInsert.Parameters.Add(new SqlParameter("@GuestRequestTime", cacheComparison.GuestRequestTime));

                            if (cmdInsert.ExecuteNonQuery() > 0)
                            {
                                result = true;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        log.Error("Error inserting CacheComparison", e);
                    }
                }
            }
            return result;
        }

        public bool UpdateClientTiming(ClientTimings clientTiming)
        {
            // Passes the timing fields to usp_ClientTiming with @Payload always set to an empty
            // string. Any property that is null is left unsent, so the procedure's default applies
            // to it.
            bool result = false;
            if (Connect())
            {
                lock (connection)
                {
                    try
                    {
                        using (var cmdInsert = new SqlCommand("usp_ClientTiming", connection))
                        {
                            cmdInsert.CommandType = CommandType.StoredProcedure;
                            cmdInsert.Parameters.Add(new SqlParameter("@Status", clientTiming.Status));
                            cmdInsert.Parameters.Add(new SqlParameter("@URL", clientTiming.URL));
                            cmdInsert.Parameters.Add(new SqlParameter("@Payload", ""));
                            cmdInsert.Parameters.Add(new SqlParameter("@UserId", clientTiming.UserId));
                            cmdInsert.Parameters.Add(new SqlParameter("@TimeSpent", clientTiming.TimeSpent));
                            cmdInsert.Parameters.Add(new SqlParameter("@Browser", clientTiming.Browser));
                            cmdInsert.Parameters.Add(new SqlParameter("@OS", clientTiming.OS));
                            cmdInsert.Parameters.Add(new SqlParameter("@UserAgent", clientTiming.UserAgent));
                            cmdInsert.Parameters.Add(new SqlParameter("@BrowserVersion", clientTiming.BrowserVersion));
                            cmdInsert.Parameters.Add(new SqlParameter("@FK_History", clientTiming.HistoryId));
                            cmdInsert.Parameters.Add(new SqlParameter("@ScreenHeight", clientTiming.ScreenHeight));
                            cmdInsert.Parameters.Add(new SqlParameter("@ScreenWidth", clientTiming.ScreenWidth));
                            cmdInsert.Parameters.Add(new SqlParameter("@WindowHeight", clientTiming.WindowHeight));
                            cmdInsert.Parameters.Add(new SqlParameter("@WindowWidth", clientTiming.WindowWidth));
                            cmdInsert.Parameters.Add(new SqlParameter("@ErrorCode", clientTiming.ErrorCode));
                            cmdInsert.Parameters.Add(new SqlParameter("@ErrorMessage", clientTiming.ErrorMessage));
                            cmdInsert.Parameters.Add(new SqlParameter("@IPAddress", clientTiming.IPAddress));
                            cmdInsert.Parameters.Add(new SqlParameter("@Header", clientTiming.Header));

                            if (cmdInsert.ExecuteNonQuery() > 0)
                            {
                                result = true;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        log.Error("Error inserting Client Timing", e);
                    }
                }
            }
            return result;
        }

        public List<Group> GetGroups(bool addRuleSets = false, bool active = true)
        {
            // Returns an empty list without a connection. On an error, it returns the groups read
            // so far, and when the error comes while loading rule sets, some groups keep their
            // empty RuleSets list.
            var groups = new List<Group>();
            if (Connect())
            {
                try
                {
                    // With @active = 1 only active groups are selected; otherwise every group is,
                    // and that branch reads without NOLOCK.
                    using (SqlCommand cmdSelect = new SqlCommand("if @active = 1 Select * from Groups WITH(NOLOCK) where Active = 1 else Select * from Groups;", connection))
                    {
                        cmdSelect.Parameters.Add(new SqlParameter("@active", active));
                        lock (connection)
                        {
                            using (SqlDataReader rdr = cmdSelect.ExecuteReader())
                            {
                                while (rdr.Read())
                                {
                                    var g = new Group();
                                    g.Id = (int)rdr["PK_Group"];
                                    g.ParentId = (rdr["ParentGroup"] is DBNull) ? null : (int?)rdr["ParentGroup"];
                                    g.Name = (string)rdr["Name"];
                                    g.RuleSets = new List<RuleSet>();
                                    g.Description = (rdr["Description"] is DBNull) ? null : (string)rdr["Description"];
                                    g.Active = (bool)rdr["Active"];
                                    g.CustomerName = (string)rdr["CustomerName"];
                                    g.LocationId = (string)rdr["LocationId"];
                                    g.WellatoPropertyId = (rdr["WellatoPropertyId"] is DBNull) ? null : (string)rdr["WellatoPropertyId"];
                                    g.HotelName = (string)rdr["HotelName"];
                                    g.DateCreated = (DateTime)rdr["DateCreated"];
                                    g.LastUpdated = (DateTime)rdr["LastUpdated"];
                                    g.Category = (string)rdr["Category"];
                                    g.DateFormat = (rdr["DateFormat"] is DBNull) ? null : (string)rdr["DateFormat"];
                                    g.Brand = (rdr["Brand"] is DBNull) ? null : (string)rdr["Brand"];
                                    g.CenAdminCompanyID = (rdr["CenAdminCompanyID"] is DBNull) ? null : (string)rdr["CenAdminCompanyID"];

                                    // When active is true the SQL has already dropped inactive
                                    // groups, so this keeps everything it was given. When active
                                    // is false every group is kept.
                                    if (g.Active || !active)
                                        groups.Add(g);
                                }
                            }
                        }
                    }

                    // Rule sets are loaded after the reader has closed, using the same active
                    // flag. So GetGroups(true, false) returns all groups with all of their rule
                    // sets.
                    if (addRuleSets)
                    {
                        foreach (var g in groups)
                        {
                            g.RuleSets = GetRuleSetsForGroup(g.Id, active);
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.Error("Error retrieving parent groups", ex);
                }
            }
            return groups;
        }

        public Group GetTopLevelGroup()
        {
            // A made-up root with Id -1 and no name. Its SubGroups are the groups whose
            // ParentGroup is NULL, whether active or not, each with its counts.
            var top = new Group
            {
                Id = -1,
                ParentId = null,
                Name = null,
                RuleSets = new List<RuleSet>(),
                Active = true,
                SubGroups = new List<GroupView>()
            };
            if (Connect())
            {
                try
                {
                    using (SqlCommand cmdSelect = new SqlCommand("Select * from Groups WITH(NOLOCK) where ParentGroup is null", connection))
                    {
                        top.SubGroups = GetSubGroupsForGroup(cmdSelect);
                    }
                }
                catch (Exception ex)
                {
                    log.Error("Error retrieving parent groups", ex);
                }
            }
            return top;
        }

        /// <summary>
        /// Maps the row the reader currently points at, so the caller must have called Read and got
        /// true. RuleSets and SubGroups start as empty lists.
        /// </summary>
        public Group GetGroup(SqlDataReader rdr)
        {
            var g = new Group { Id = (int)rdr["PK_Group"] };
            g.ParentId = (rdr["ParentGroup"] is DBNull) ? null : (int?)rdr["ParentGroup"];
            g.Name = (string)rdr["Name"];
            g.RuleSets = new List<RuleSet>();
            g.Description = (rdr["Description"] is DBNull) ? null : (string)rdr["Description"];
            g.Active = (bool)rdr["Active"];
            g.CustomerName = (string)rdr["CustomerName"];
            g.WellatoPropertyId = (rdr["WellatoPropertyId"] is DBNull) ? null : (string)rdr["WellatoPropertyId"];
            g.HotelName = (string)rdr["HotelName"];
            g.LocationId = (string)rdr["LocationId"];
            g.Category = (string)rdr["Category"];
            g.Brand = (rdr["Brand"] is DBNull) ? null : (string)rdr["Brand"];
            g.CenAdminCompanyID = (rdr["CenAdminCompanyID"] is DBNull) ? null : (string)rdr["CenAdminCompanyID"];
            g.DateCreated = (DateTime)rdr["DateCreated"];
            g.LastUpdated = (DateTime)rdr["LastUpdated"];
            g.DateFormat = (rdr["DateFormat"] is DBNull) ? null : (string)rdr["DateFormat"];
            g.SubGroups = new List<GroupView>();
            return g;
        }

        public Group GetGroup(int id, bool addRuleSets = false, bool addSubGroups = false, bool evalRulesets = false)
        {
            // Returns null when there is no connection or no such group. An exception after the
            // row was read returns the group with only the parts filled before the failure.
            Group group = null;
            if (Connect())
            {
                try
                {
                    using (SqlCommand cmdSelect = new SqlCommand("Select * from Groups WITH(NOLOCK) where PK_Group = @id", connection))
                    {
                        cmdSelect.Parameters.Add(new SqlParameter("@id", id));
                        lock (connection)
                        {
                            using (SqlDataReader rdr = cmdSelect.ExecuteReader())
                            {
                                if (rdr.Read())
                                    group = GetGroup(rdr);
                            }
                        }
                    }

                    // Reaction counts are filled for every group that is found, whatever the
                    // flags. GetReactionResults is called with the group id, so responses are
                    // counted by FK_Group.
                    if (group != null)
                        group.ReactionResults = GetReactionResults(group.Id, null);

                    // With evalRulesets the rule sets come from RuleEvaluator over all groups.
                    // Otherwise only this group's active rule sets with their active rules are
                    // loaded.
                    if (group != null && addRuleSets)
                        group.RuleSets = evalRulesets ? GetRuleSetsUsingEvaluation(group.Id) : GetRuleSetsForGroup(group.Id, true);

                    if (group != null && addSubGroups)
                        group.SubGroups = GetSubGroupsForGroup(group.Id);
                }
                catch (Exception ex)
                {
                    log.Error("Error retrieving parent groups", ex);
                }
            }
            return group;
        }

        public bool CreateGroup(string name, int parentId, string location, string description, string customerName, string wellatoPropertyId, string hotelName, string groupCategory, string dateFormat, string brand)
        {
            // Success depends only on the affected-row count. The new group's id in the @id output
            // is not read, so the caller cannot learn it from this form.
            bool result = false;
            if (Connect())
            {
                try
                {
                    using (var cmdInsert = new SqlCommand("usp_CreateGroup", connection))
                    {
                        cmdInsert.CommandType = CommandType.StoredProcedure;
                        SqlParameter retStatus = new SqlParameter("@status", SqlDbType.VarChar, 100, ParameterDirection.Output, false, 0, 0, null, DataRowVersion.Current, null);
                        SqlParameter retID = new SqlParameter("@id", SqlDbType.Int, 0, ParameterDirection.Output, false, 0, 0, null, DataRowVersion.Current, null);
                        cmdInsert.Parameters.Add(retStatus);
                        cmdInsert.Parameters.Add(retID);
                        cmdInsert.Parameters.Add(new SqlParameter("@ParentGroup", parentId));
                        cmdInsert.Parameters.Add(new SqlParameter("@Name", name));
                        // A null description is sent as an empty string, while other null
                        // arguments are left unsent and take the procedure's defaults.
                        cmdInsert.Parameters.Add(new SqlParameter("@Description", description ?? string.Empty));
                        cmdInsert.Parameters.Add(new SqlParameter("@CustomerName", customerName));
                        cmdInsert.Parameters.Add(new SqlParameter("@WellatoPropertyId", wellatoPropertyId));
                        cmdInsert.Parameters.Add(new SqlParameter("@HotelName", hotelName));
                        cmdInsert.Parameters.Add(new SqlParameter("@LocationId", location));
                        cmdInsert.Parameters.Add(new SqlParameter("@Category", groupCategory));
                        cmdInsert.Parameters.Add(new SqlParameter("@DateFormat", dateFormat));
                        cmdInsert.Parameters.Add(new SqlParameter("@Brand", brand));

                        int rows = 0;
                        lock (connection)
                        {
                            rows = cmdInsert.ExecuteNonQuery();
                        }
                        if (rows > 0)
                        {
                            result = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.Error("Error creating group", ex);
                }
            }
            return result;
        }

        public bool CreateGroup(ref Group group)
        {
            // Success depends on the @id output, not the row count: a positive id is written back
            // into group.Id. A NULL output makes the int cast throw, and the catch logs it and
            // returns false.
            bool result = false;
            if (Connect())
            {
                try
                {
                    using (var cmdInsert = new SqlCommand("usp_CreateGroup", connection))
                    {
                        cmdInsert.CommandType = CommandType.StoredProcedure;
                        SqlParameter retStatus = new SqlParameter("@status", SqlDbType.VarChar, 100, ParameterDirection.Output, false, 0, 0, null, DataRowVersion.Current, null);
                        SqlParameter retID = new SqlParameter("@id", SqlDbType.Int, 0, ParameterDirection.Output, false, 0, 0, null, DataRowVersion.Current, null);
                        cmdInsert.Parameters.Add(retStatus);
                        cmdInsert.Parameters.Add(retID);
                        // Only the parent, name, description, customer, property, hotel and
                        // location values are passed here. A null ParentId leaves @ParentGroup
                        // unsent.
                        cmdInsert.Parameters.Add(new SqlParameter("@ParentGroup", group.ParentId));
                        cmdInsert.Parameters.Add(new SqlParameter("@Name", group.Name));
                        cmdInsert.Parameters.Add(new SqlParameter("@Description", group.Description));
                        cmdInsert.Parameters.Add(new SqlParameter("@CustomerName", group.CustomerName));
                        cmdInsert.Parameters.Add(new SqlParameter("@WellatoPropertyId", group.WellatoPropertyId));
                        cmdInsert.Parameters.Add(new SqlParameter("@HotelName", group.HotelName));
                        cmdInsert.Parameters.Add(new SqlParameter("@LocationId", group.LocationId));

                        lock (connection)
                        {
                            cmdInsert.ExecuteNonQuery();
                        }
                        if ((int)retID.Value > 0)
                        {
                            group.Id = (int)retID.Value;
                            result = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.Error("Error creating group", ex);
                }
            }
            return result;
        }

        public bool UpdateGroup(Group group)
        {
            // Sends every editable field of the group to usp_UpdateGroup and reports success when
            // at least one row is affected.
            bool result = false;
            if (Connect())
            {
                try
                {
                    using (var cmdUpdate = new SqlCommand("usp_UpdateGroup", connection))
                    {
                        cmdUpdate.CommandType = CommandType.StoredProcedure;
                        cmdUpdate.Parameters.Add(new SqlParameter("@id", group.Id));
                        cmdUpdate.Parameters.Add(new SqlParameter("@ParentGroup", group.ParentId));
                        cmdUpdate.Parameters.Add(new SqlParameter("@Name", group.Name));
                        cmdUpdate.Parameters.Add(new SqlParameter("@Description", group.Description));
                        cmdUpdate.Parameters.Add(new SqlParameter("@Active", group.Active));
                        cmdUpdate.Parameters.Add(new SqlParameter("@CustomerName", group.CustomerName));
                        cmdUpdate.Parameters.Add(new SqlParameter("@WellatoPropertyId", group.WellatoPropertyId));
                        cmdUpdate.Parameters.Add(new SqlParameter("@HotelName", group.HotelName));
                        cmdUpdate.Parameters.Add(new SqlParameter("@LocationId", group.LocationId));
                        cmdUpdate.Parameters.Add(new SqlParameter("@Category", group.Category));
                        cmdUpdate.Parameters.Add(new SqlParameter("@DateFormat", group.DateFormat));
                        cmdUpdate.Parameters.Add(new SqlParameter("@Brand", group.Brand));

                        int rows = 0;
                        lock (connection)
                        {
                            rows = cmdUpdate.ExecuteNonQuery();
                        }
                        if (rows > 0)
                        {
                            result = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.Error(String.Format("Error updating group {0}", group.Id), ex);
                }
            }
            return result;
        }

        public bool DeleteGroup(int groupId)
        {
            // Deletes only the single group row and returns true when a row was removed. Nothing
            // here touches the group's rule sets or child groups.
            bool result = false;
            if (Connect())
            {
                try
                {
                    using (var cmdDelete = new SqlCommand("DELETE Groups WHERE PK_Group = " + groupId, connection))
                    lock (connection)
                    {
                        if (cmdDelete.ExecuteNonQuery() > 0)
                        {
                            result = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.Error(String.Format("Error deleting group {0}", groupId), ex);
                }
            }
            return result;
        }

        public bool SetSearchHistory(Wellato.ProfileLib.SearchCriteria req, List<Wellato.ProfileLib.Profile> results, Wellato.ProfileLib.HistoryRecordType searchRecordType, string userId, int? searchGroupId, out int fk_history, string searchWellatoPropertyId = null, string requestorWellatoPropertyId = null, string subscriberId1 = null, string subscriberId2 = null, long? elapsedMilliseconds = null)
        {
            // fk_history starts at 0 so the out value is defined on every path, including no
            // connection and exceptions.
            fk_history = 0;
            bool result = false;
            try
            {
                if (Connect())
                {
                    using (SqlCommand cmd = new SqlCommand("usp_AddSearchHistory", connection))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        SqlParameter retVal = new SqlParameter("@id", SqlDbType.Int, 0, ParameterDirection.Output, false, 0, 0, null, DataRowVersion.Current, null);
                        // Name and profile id are recorded only when exactly one profile was
                        // found. With zero or several results those parameters get null and are
                        // left unsent, while @count still records how many came back.
                        bool singleResult = results.Count == 1;
                        cmd.Parameters.Add(retVal);
                        // A null user id is recorded as "engage".
                        cmd.Parameters.Add(new SqlParameter("@ssoUser", userId ?? "engage"));
                        cmd.Parameters.Add(new SqlParameter("@searchType", req.Type.ToString()));
                        cmd.Parameters.Add(new SqlParameter("@subscriberId1", subscriberId1));
                        cmd.Parameters.Add(new SqlParameter("@subscriberId2", subscriberId2));
                        cmd.Parameters.Add(new SqlParameter("@searchGroupId", searchGroupId));
                        cmd.Parameters.Add(new SqlParameter("@id1", req.Identifier1));
                        cmd.Parameters.Add(new SqlParameter("@id2", req.Identifier2));
                        cmd.Parameters.Add(new SqlParameter("@id3", req.Identifier3));
                        cmd.Parameters.Add(new SqlParameter("@count", results.Count));
                        cmd.Parameters.Add(new SqlParameter("@profileId", singleResult ? results[0].ProfileInternalId.ToString() : null));
                        cmd.Parameters.Add(new SqlParameter("@firstName", singleResult ? results[0].FirstName : null));
                        cmd.Parameters.Add(new SqlParameter("@lastName", singleResult ? results[0].LastName : null));
                        cmd.Parameters.Add(new SqlParameter("@recordType", searchRecordType.ToString()));
                        cmd.Parameters.Add(new SqlParameter("@searchTime", elapsedMilliseconds));
                        cmd.Parameters.Add(new SqlParameter("@requestOrigin", req.RequestOrigin));

                        lock (connection)
                        {
                            var rows = cmd.ExecuteNonQuery();
                            // The new history key comes from the @id output. Success needs both
                            // exactly one affected row and a positive key. A NULL output throws on
                            // the cast, and the catch logs it and returns false.
                            fk_history = (int)retVal.Value;
                            if (rows == 1 && fk_history > 0)
                            {
                                result = true;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(String.Format("Could not log Search History; subscriberId1:{0} subscriberId2:{1}", subscriberId1, subscriberId2), ex);
            }
            return result;
        }

        /// <summary>
        /// The form GuestProfileService calls; the SSO session id is not part of the record.
        /// </summary>
        public bool SetSearchHistory(Wellato.ProfileLib.SearchCriteria req, List<Wellato.ProfileLib.Profile> results, Wellato.ProfileLib.HistoryRecordType searchRecordType, string userId, Guid sessionId, int? searchGroupId, ref int fk_history, string searchWellatoPropertyId = null, string requestorWellatoPropertyId = null, string subscriberId = null, string subscriberId2 = null, long? latencyMs = null)
        {
            // Forwards to the overload above and drops sessionId. Because that overload takes
            // fk_history as out, any value the caller put in the ref argument is replaced, with 0
            // on failure.
            return SetSearchHistory(req, results, searchRecordType, userId, searchGroupId, out fk_history, searchWellatoPropertyId, requestorWellatoPropertyId, subscriberId, subscriberId2, latencyMs);
        }

        public List<HistoryRecord> GetSearchHistory(string groupId, string ssoUserId, string searchType, string recordType, DateTime? startDate, DateTime? endDate, int resultCount, string requestOrigin)
        {
            // Returns null when no connection can be made but an empty list when the procedure
            // finds nothing, and it catches nothing, so query errors reach the caller.
            List<HistoryRecord> records = null;
            if (Connect())
            {
                using (SqlCommand cmdSelect = new SqlCommand("usp_GetSearchHistoryExcludeOrigin", connection))
                {
                    cmdSelect.CommandType = CommandType.StoredProcedure;
                    cmdSelect.Parameters.Add(new SqlParameter("@groupId", groupId));
                    cmdSelect.Parameters.Add(new SqlParameter("@ssoUserId", ssoUserId));
                    cmdSelect.Parameters.Add(new SqlParameter("@searchType", searchType));
                    cmdSelect.Parameters.Add(new SqlParameter("@recordType", recordType));
                    // A zero or negative result count becomes 50.
                    cmdSelect.Parameters.Add(new SqlParameter("@resultCount", resultCount <= 0 ? 50 : resultCount));
                    cmdSelect.Parameters.Add(new SqlParameter("@requestOrigin", requestOrigin));
                    // Dates are only added when given, so an absent bound falls back to the
                    // procedure's own default for that parameter.
                    if (startDate.HasValue)
                        cmdSelect.Parameters.Add(new SqlParameter("@startDate", startDate.Value));
                    if (endDate.HasValue)
                        cmdSelect.Parameters.Add(new SqlParameter("@endDate", endDate.Value));

                    records = new List<HistoryRecord>();
                    lock (connection)
                    {
                        using (SqlDataReader rdr = cmdSelect.ExecuteReader())
                        {
                            while (rdr.Read())
                            {
                                var record = new HistoryRecord();
                                record.RecordType = IfNullString(rdr, "RecordType");
                                record.SSOUserId = IfNullString(rdr, "SSOUserId");
                                record.SubscriptionIdentifier1 = IfNullString(rdr, "SubscriptionIdentifier1");
                                record.SubscriptionIdentifier2 = IfNullString(rdr, "SubscriptionIdentifier2");
                                record.SearchType = IfNullString(rdr, "SearchType");
                                record.SearchId1 = IfNullString(rdr, "SearchId1");
                                record.SearchId2 = IfNullString(rdr, "SearchId2");
                                record.SearchId3 = IfNullString(rdr, "SearchId3");
                                record.ResultCount = (rdr["ResultCount"] is DBNull) ? 0 : (int)rdr["ResultCount"];
                                record.TimeReceived = (DateTime)rdr["TimeReceived"];
                                // ProfileId is stored as an int and turned into text, with an
                                // empty string for NULL. The session id becomes Guid.Empty when
                                // NULL.
                                record.ProfileId = (rdr["ProfileId"] is DBNull) ? "" : ((int)rdr["ProfileId"]).ToString();
                                record.FirstName = IfNullString(rdr, "FirstName");
                                record.LastName = IfNullString(rdr, "LastName");
                                record.SSOSessionId = (rdr["SSOSessionId"] is DBNull) ? Guid.Empty : (Guid)rdr["SSOSessionId"];
                                record.SearchTime = IfNullString(rdr, "SearchTime");
                                record.RequestOrigin = IfNullString(rdr, "RequestOrigin");
                                records.Add(record);
                            }
                        }
                    }
                }
            }
            return records;
        }

        public HistorySummary GetSearchSummary(DateTime? startDate, DateTime? endDate, List<HistoryRecord> records)
        {
            // Sorting assigns a new list to the local parameter, so the caller's list is left in
            // its original order. Both timelines are null unless both dates are given.
            var summary = new HistorySummary();
            records = records.OrderByDescending(r => r.TimeReceived).ToList();
            summary.UsageTimeline = GetUsageTimeline(startDate, endDate, records);
            summary.AgentUsageTimeline = GetAgentUsageTimeline(startDate, endDate, records);
            summary.PercentMatched = GetPercentMatched(records);
            return summary;
        }

        /// <summary>
        /// Counts only records whose SearchType is exactly "Profile", and a search counts as
        /// matched when it returned at least one result. The percentage is truncated, so 2 matches
        /// out of 3 give 66.
        /// </summary>
        private static string GetPercentMatched(List<HistoryRecord> records)
        {
            int searches = 0;
            int matched = 0;
            foreach (var record in records)
            {
                if (record.SearchType == "Profile")
                {
                    searches++;
                    if (record.ResultCount > 0)
                        matched++;
                }
            }
            // With no profile searches at all, the result is "100" rather than a division by zero.
            if (searches == 0)
                return "100";
            return ((int)((double)matched / searches * 100)).ToString();
        }

        /// <summary>
        /// Builds one day-by-day count per user, with user ids lowercased so that different casings
        /// merge into one timeline.
        /// </summary>
        private static List<AgentTimeline> GetAgentUsageTimeline(DateTime? startDate, DateTime? endDate, List<HistoryRecord> records)
        {
            if (!startDate.HasValue || !endDate.HasValue)
                return null;

            var start = startDate.Value;
            var end = endDate.Value;
            var usage = new Dictionary<string, Dictionary<DateTime, int>>();
            // Slots are start plus whole days for every i below days + 1. For example, a span of 3
            // days gives 4 slots, and a span of 2.5 days also gives 4, since i runs from 0 to 3.
            var days = (end - start).TotalDays;

            foreach (var user in records.Select(record => record.SSOUserId.ToLower()).Distinct().ToList())
            {
                usage.Add(user, new Dictionary<DateTime, int>());
                // Keys keep start's time of day. A record's Date finds its slot only when start
                // falls on midnight and the record lies inside the range; otherwise the lookup
                // throws KeyNotFoundException.
                for (int i = 0; i < days + 1; i++)
                {
                    usage[user].Add(start.AddDays(i), 0);
                }
            }

            foreach (var record in records)
            {
                // Records have already been through IfNullString in GetSearchHistory, so SSOUserId
                // is never null when it comes from there.
                usage[record.SSOUserId.ToLower()][record.TimeReceived.Date]++;
            }

            var timelines = new List<AgentTimeline>();
            foreach (var agent in usage)
            {
                var timeline = new AgentTimeline { Usage = new List<UsageResults>(), UserId = agent.Key };
                foreach (var day in agent.Value)
                {
                    timeline.Usage.Add(new UsageResults { Date = day.Key, Amount = day.Value.ToString() });
                }
                timelines.Add(timeline);
            }
            return timelines;
        }

        /// <summary>
        /// Counts records per hour when the range is 7 days or less, and per day otherwise. It
        /// works in UTC and hands the slot times back in local time.
        /// </summary>
        private static List<UsageResults> GetUsageTimeline(DateTime? startDate, DateTime? endDate, List<HistoryRecord> records)
        {
            if (!startDate.HasValue || !endDate.HasValue)
                return null;

            var start = TimeZoneInfo.ConvertTimeToUtc(startDate.Value, TimeZoneInfo.Local);
            var end = TimeZoneInfo.ConvertTimeToUtc(endDate.Value, TimeZoneInfo.Local);
            var usage = new Dictionary<DateTime, int>();
            var days = (end - start).TotalDays;
            // For example, a 2-day range is hourly with slices = 3 × 24 = 72, and the loop creates
            // 73 hourly keys from midnight of the UTC start date. A 30-day range is daily with
            // slices = 31, giving 32 daily keys.
            bool hourly = days <= 7;
            double slices = (days + 1) * (hourly ? 24 : 1);

            for (int i = 0; i < slices + 1; i++)
            {
                usage.Add(hourly ? start.Date.AddHours(i) : start.Date.AddDays(i), 0);
            }

            foreach (var record in records)
            {
                var received = TimeZoneInfo.ConvertTimeToUtc(record.TimeReceived, TimeZoneInfo.Local);
                // Hourly slots use the nearest hour, so a record at 10:40 counts toward 11:00. A
                // record whose slot lies outside the prepared keys makes the increment throw
                // KeyNotFoundException.
                var slot = hourly ? RoundNearestHour(received) : received.Date;
                usage[slot]++;
            }

            // Each key is turned back from UTC to local time, and each count becomes text.
            return usage.Select(kp => new UsageResults
            {
                Amount = kp.Value.ToString(),
                Date = TimeZoneInfo.ConvertTimeFromUtc(kp.Key, TimeZoneInfo.Local)
            }).ToList();
        }

        /// <summary>
        /// Adds 30 minutes and then drops the minutes and seconds, keeping the original Kind. So
        /// 10:29 becomes 10:00, 10:30 becomes 11:00, and 23:45 rolls over to midnight of the next
        /// day.
        /// </summary>
        private static DateTime RoundNearestHour(DateTime dateTime)
        {
            var shifted = dateTime.AddMinutes(30);
            return new DateTime(shifted.Year, shifted.Month, shifted.Day, shifted.Hour, 0, 0, dateTime.Kind);
        }

        /// <summary>
        /// The slice is taken as a number of days, and time is rounded up to the next whole
        /// multiple of that length.
        /// </summary>
        private static DateTime GetSummaryIncrement(double slice, DateTime time)
        {
            return RoundUp(time, TimeSpan.FromDays(slice));
        }

        /// <summary>
        /// This is an integer ceiling on ticks counted from DateTime.MinValue. With d = 10 ticks,
        /// 25 gives (25 + 9) / 10 × 10 = 30, while 30 stays 30. The result has Kind Unspecified.
        /// </summary>
        private static DateTime RoundUp(DateTime dt, TimeSpan d)
        {
            return new DateTime((dt.Ticks + d.Ticks - 1) / d.Ticks * d.Ticks);
        }

        /// <summary>
        /// Turns DBNull into an empty string. A non-NULL value is cast to string, so a non-text
        /// column throws InvalidCastException.
        /// </summary>
        private static string IfNullString(SqlDataReader rdr, string name)
        {
            if (rdr[name] != DBNull.Value)
                return (string)rdr[name];
            return "";
        }

    }
}
