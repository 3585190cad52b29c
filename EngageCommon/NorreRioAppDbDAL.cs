/*
 * Data access for the application database: checks a user's eNgage access to a company, looks up a
 * user id by email, records login attempts and reads login result code rows. Each method opens its
 * own connection from the "appDb" connection string, runs one parameterized query through Dapper
 * or plain ADO.NET, and disposes the connection before returning. SaveLoginAttempt stores
 * attempt.ResultCode.Id, so a LoginResultCode from GetSuccessResultCode or
 * GetUserDeactivatedResultCode is expected on the attempt first. The access check, the id lookup
 * and the insert catch and log their errors, while the two result-code getters let exceptions
 * reach the caller.
 */
using Dapper;
using log4net;
using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Linq;


namespace EngageCommon
{
    public class NorreRioAppDbDAL
    {

        private static readonly ILog log = LogManager.GetLogger(typeof(NorreRioAppDbDAL));

        /// <summary>
        /// Returns true only if some company in the user's comma-separated access list has the same
        /// ParentCompany as companyId. For example, with an access list "3,7", company 5 under
        /// parent 1 and company 7 also under parent 1, the result is true. If the user has no
        /// active access row, STRING_SPLIT gets NULL and yields no ids, so the result is false.
        /// More than one access row, or a list entry that is not an integer, makes SQL Server raise
        /// an error, which is caught and also returns false.
        /// </summary>
        public bool CheckUserAccessByCompanyId(string userEmail, int companyId)
        {
            log.Error("checking user Access" + userEmail + " companyid: " + companyId);
            // Query the database to check if this user has Access to the company's parent group
            string query = @"SELECT CASE WHEN EXISTS (
                                    SELECT 1 FROM Company c
                                    INNER JOIN (
                                        SELECT CAST(value AS INT) AS CompanyID
                                        FROM STRING_SPLIT(
                                            (SELECT CompanyID
                                            FROM Users_norreRio_Access_Control UC
                                            INNER JOIN WellatoAdmin_Users U ON U.UserId = UC.UserID 
                                            WHERE U.Email = @userEmail 
                                            AND U.ActiveYN= 'Y' 
                                            AND UC.Item = 'eNgage Access' 
                                            AND UC.AccessYN = 1), ',')
                                    ) AS split_company_ids ON c.CompanyID = split_company_ids.CompanyID
                                    WHERE c.ParentCompany = (SELECT Parentcompany FROM Company WHERE CompanyID = @companyId)
                                ) THEN 'True' ELSE 'False'
                            END;";

            try
            {
                using (var connection = new SqlConnection(ConfigurationManager.ConnectionStrings["appDb"]?.ConnectionString))
                {
                    connection.Open();
                    // The CASE yields the text 'True' or 'False', which Dapper converts to bool.
                    // SingleOrDefault gives false if no row comes back.
                    var result = connection.Query<bool>(query, new
                    {
                        userEmail,
                        companyId
                    }).SingleOrDefault();
                    log.Error("user Access" + result);
                    return result;
                }
            }
            catch (Exception ex)
            {
                log.Error("Error checking user access control", ex);
                return false;
            }
        }
        /// <summary>
        /// Returns the UserId of the first row whose Email matches, or 0 when no user matches or
        /// the query fails, so callers cannot tell those two cases apart.
        /// </summary>
        public int GetUserIdByEmail(string userEmail)
        {
            // Query the database for the user with this email
            string query = @"SELECT U.UserId FROM WellatoAdmin_Users U
                             WHERE U.Email = @userEmail";

            int userId = 0;

            try
            {
                using (SqlConnection myConnection = new SqlConnection(ConfigurationManager.ConnectionStrings["appDb"]?.ConnectionString))
                {
                    using (SqlCommand command = new SqlCommand(query, myConnection))
                    {
                        // Add parameters to the query
                        command.Parameters.Add(new SqlParameter("@userEmail", userEmail));

                        myConnection.Open();

                        using (SqlDataReader reader = command.ExecuteReader())
                        {
                            // If there are any rows returned, it means the user exists
                            if (reader.Read())
                            {
                                // The cast expects a non-null int column. Any other type or a NULL
                                // throws, is caught below, and leaves 0.
                                userId = (int)reader["UserId"];
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("Error: ", ex);
            }
            return userId;
        }

        /// <summary>
        /// Inserts one row per attempt. Reading attempt.ResultCode.Id throws if ResultCode is null,
        /// and that exception, like any insert failure, is only logged, so the caller never learns
        /// the row was not written.
        /// </summary>
        public void SaveLoginAttempt(UserLoginAttempt attempt)
        {
            try
            {
                const string insertQuery = @"INSERT INTO dbo.WellatoAdmin_Users_LoginAttempts (Email, UserId, AttemptTimeStamp, AttemptIPAddress, ResultCode) VALUES (@email, @userId, @attemptTimeStamp, @attemptIpAddress, @resultCode)";

                using (SqlConnection myConnection = new SqlConnection(ConfigurationManager.ConnectionStrings["appDb"]?.ConnectionString))
                {
                    myConnection.Open();
                    var parameters = new
                    {
                        email = attempt.Email,
                        userId = attempt.UserId,
                        attemptTimeStamp = attempt.AttemptTimeStamp,
                        attemptIpAddress = attempt.AttemptIPAddress,
                        resultCode = attempt.ResultCode.Id,
                    };

                    myConnection.Query(insertQuery, parameters);
                }
            }
            catch (Exception ex)
            {
                log.Error("Error: ", ex);
            }
        }

        /// <summary>
        /// Returns the row whose ResultCode is "SUCCESS", or null if there is none. Nothing is
        /// caught here, so a connection error or more than one matching row throws to the caller.
        /// </summary>
        public LoginResultCode GetSuccessResultCode()
        {
            string query = @"SELECT * FROM norreRio_L_LoginResultCode WHERE ResultCode = @ResultCode";

            using (SqlConnection myConnection = new SqlConnection(ConfigurationManager.ConnectionStrings["appDb"]?.ConnectionString))
            {
                myConnection.Open();
                return myConnection.Query<LoginResultCode>(query, new
                {
                    ResultCode = "SUCCESS"
                }).SingleOrDefault();
            }
        }
        /// <summary>
        /// Same lookup as GetSuccessResultCode, for the "DEACTIVATE" row, with the same null and
        /// exception behaviour.
        /// </summary>
        public LoginResultCode GetUserDeactivatedResultCode()
        {
            string query = @"SELECT * FROM norreRio_L_LoginResultCode WHERE ResultCode = @ResultCode";

            using (SqlConnection myConnection = new SqlConnection(ConfigurationManager.ConnectionStrings["appDb"]?.ConnectionString))
            {
                myConnection.Open();
                return myConnection.Query<LoginResultCode>(query, new
                {
                    ResultCode = "DEACTIVATE"
                }).SingleOrDefault();
            }
        }
    }

    /// <summary>
    /// Holds one login attempt for SaveLoginAttempt. UserId is nullable, and a null is passed to
    /// the insert as a database NULL.
    /// </summary>
    public class UserLoginAttempt
    {
        public virtual string Email { get; set; }
        public virtual DateTime AttemptTimeStamp { get; set; }
        public virtual string AttemptIPAddress { get; set; }
        public virtual LoginResultCode ResultCode { get; set; }
        public virtual int? UserId { get; set; }
    }


    /// <summary>
    /// A row of norreRio_L_LoginResultCode. Columns map to properties by name.
    /// </summary>
    public class LoginResultCode
    {
        /// <summary>
        /// This value, not the ResultCode text, is what SaveLoginAttempt writes into the attempt's
        /// ResultCode column.
        /// </summary>
        public virtual int Id { get; set; }
        public virtual string ResultCode { get; set; }
        public virtual string Comment { get; set; }
    }

}
