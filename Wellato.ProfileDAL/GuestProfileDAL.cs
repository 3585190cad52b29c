/*
 * Reads guest profiles and related guest data from a SQL Server database through one SqlConnection
 * held per instance, and writes contact details collected by prompts back through a stored
 * procedure. Queries run either as stored procedures or as inline SQL, and each reader is consumed
 * inside lock(connection); many public methods first call Connect(), which reopens a dropped
 * connection. LoadProfiles turns base rows into Profile objects. After that, either the
 * per-profile loaders fill one profile from the ordered result sets of usp_GetGuestSummary, or the
 * bulk loaders group rows by CustomerId and attach them to many profiles. Dashboard methods build
 * count queries from home configurations and expand helper tokens in them, and the static logger
 * and property-code flag are shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using System.Data;
using System.Diagnostics;
using Wellato.ProfileLib;
using System.Text.RegularExpressions;
using System.ComponentModel;
using Wellato.PromptLib;
using Wellato.EngageDAL;
using log4net;
using System.Configuration;
using Wellato.ProfileDAL.AccessLayerMappers;
using System.Collections;

namespace Wellato.ProfileDAL
{
    /// <summary>
    /// Holds one SqlConnection for its whole lifetime, and every query below runs on it. Concurrent
    /// callers are serialized by locking on that connection object while a reader is open. Dispose
    /// closes the connection but keeps the connection string, so a later Connect() opens a fresh
    /// connection.
    /// </summary>
    public class GuestProfileDAL : IDisposable
    {
        #region Helper constants
        /// <summary>
        /// Static, so every instance writes to the logger given to the most recently constructed
        /// instance.
        /// </summary>
        private static ILog log;
        private static EnumConverter statusCvt;
        private static EnumConverter stayTypeCvt;
        /// <summary>
        /// Maps each preference category name to the values accepted for it. The static constructor
        /// fills it once.
        /// </summary>
        private static Dictionary<string, string[]> allowedPreferenceValues;
        /// <summary>
        /// Static, and set by every constructor from the UseFriendlyPropertyCode app setting.
        /// LoadGuestSummary passes it to usp_GetGuestSummary. GetProfileBySearchId uses it to
        /// choose between the alternate code from d_Property and the stay's own property code.
        /// </summary>
        private static bool useAltPropertyCode;

        /// <summary>
        /// Runs once per AppDomain before first use, so the lookup table and the converters exist
        /// before any instance method needs them.
        /// </summary>
        static GuestProfileDAL()
        {
            allowedPreferenceValues = new Dictionary<string, string[]>();

            allowedPreferenceValues.Add("Room Type", new string[] { "Oceanfront", "Suite", "Jr. Suite", "Garden View" });
            allowedPreferenceValues.Add("Room Location", new string[] { "No Preference", "High Floor", "Low Floor" });
            allowedPreferenceValues.Add("Floor Location", new string[] { "No Preference", "Near Elevator", "Near Stairs", "Ocean View", "Garden View" });
            allowedPreferenceValues.Add("Bed Type", new string[] { "No Preference", "Single", "Double", "Queen", "King" });
            allowedPreferenceValues.Add("Accessibility", new string[] { "Sight Impaired", "Hearing Impaired", "Wheelchair Access" });
            allowedPreferenceValues.Add("Comms-Email", new string[] { "HTML", "Text" });
            allowedPreferenceValues.Add("Comms-SMS", new string[] { "Yes", "No" });
            allowedPreferenceValues.Add("Comms-Phone", new string[] { "Yes", "No" });

            // EnumConverter.ConvertFromString maps a member name to its enum value. LoadProfiles
            // uses stayTypeCvt to turn the StayType text computed in SQL into a TypeOfStay.
            statusCvt = new EnumConverter(typeof(ProfileStatus));
            stayTypeCvt = new EnumConverter(typeof(TypeOfStay));
        }
        #endregion

        #region Connection Member Variables and Accessors
        /// <summary>
        /// Set to null when the constructor cannot open the connection. Connect() then skips its
        /// reconnect attempt for good and returns false.
        /// </summary>
        private string connectionString;
        private string connectionError;
        private SqlConnection connection;

        /// <summary>
        /// Only reports the current state; unlike Status, it never tries to reconnect.
        /// </summary>
        public bool Connected { get { return this.connection != null && connection.State == System.Data.ConnectionState.Open; } }
        public string ConnectionError { get { return this.connectionError; } }
        public string Server { get { return this.connection != null ? this.connection.DataSource : "No server connection"; } }
        public string DB { get { return this.connection != null ? this.connection.Database : "No DB connection"; } }
        /// <summary>
        /// Leaves connectionString untouched, so calling Connect() or reading Status after Dispose
        /// creates and opens a new connection.
        /// </summary>
        public void Dispose()
        {
            if (this.connection != null)
            {
                this.connection.Dispose();
                this.connection = null;
                this.connectionError = "Disposed";
            }
        }

        /// <summary>
        /// Reading this property has a side effect: it calls Connect(), which may dispose the
        /// connection and open a new one.
        /// </summary>
        public string Status
        {
            get
            {
                return Connect() ? "Ready" : "No connection to database";
            }
        }

        /// <summary>
        /// Batch of six active SELECTs, in this order: stays, preferences, policies, email
        /// subscriptions, activities and currency RFM. GetProfiles reads the result sets in exactly
        /// this order, so adding or uncommenting a block needs a loader at the same position.
        /// AddArrayParameters replaces every {customerId} with the same parameter list. Because the
        /// CASE tests 1 = 0, PropertyCode always comes from d_Property's ALTPropertyCode. StayType
        /// is relative to today: Past when departure is before today, Pending when arrival is one
        /// to four days ahead, Future when five or more days ahead, otherwise Current.
        /// </summary>
        private string m_GuestSummarySql =
            @"--Stays
                SELECT DISTINCT s.CustomerId, s.SourceStayId, WellatoPropertyID, 
								(CASE WHEN 1 = 0 THEN s.PropertyCode ELSE (SELECT TOP 1 ALTPropertyCode FROM d_Property p With(Nolock) WHERE p.WellatoPropertyID=s.WellatoPropertyID) END) AS PropertyCode, s.ReservationNumber, IATA, l.StayStatus, StayStatusDes, ArrivalDate, DepartureDate, TotalPersons, RoomTypeCode, 
								RateType, RoomRevenue, OtherRevenue, 
								COALESCE(TotalRevenue_local, TotalRevenue) AS TotalRevenue,
								SourceOfBusiness, MarketSeg, MarketSubSeg, 
								CASE WHEN s.TotalRevenue_local IS NULL THEN s.CurrencyCode ELSE s.CurrencyCode_Local END AS CurrencyCode,
								(SELECT TOP 1 CurrencySymbol FROM dbo.L_Data_Currency_Code_Symbols ss With(Nolock) WHERE (s.TotalRevenue_local IS NULL AND ss.CurrencyCode=s.CurrencyCode) OR ss.CurrencyCode=s.CurrencyCode_local) AS CurrencySymbol, 
								CompanyName, GroupName,
								CASE WHEN CAST(DepartureDate AS DATE) < CAST(GetDate() AS DATE) 
									 THEN 'Past'
									 ELSE CASE WHEN CAST(ArrivalDate AS DATE) > CAST(GetDate() AS DATE)
											   THEN CASE WHEN CAST(ArrivalDate AS DATE) < CAST(DATEADD(DAY, 5, GetDate()) AS DATE)
														 THEN 'Pending'
														 ELSE 'Future' END
											   ELSE 'Current' END
									 END AS StayType
							  FROM [dbo].[d_customer_stay] s WITH (NOLOCK) 
								INNER JOIN [dbo].[DIM_STAY_STATUS] l WITH (NOLOCK) ON s.StayStatus = l.StayStatus 
							  WHERE s.CustomerId IN (SELECT customer_global.global_customer_id FROM customer_global WITH (NOLOCK) WHERE 
							  customer_global.customer_id in ({customerId})) 
							  Order By ArrivalDate DESC

							--Memberships
							-- SELECT [CustomerId], [MembershipID], [MembershipLevel], [ProgramCode],[RecordStatus],[StartDate], [ExpirationDate], [LevelChangedDate]
							  -- FROM
									-- ((SELECT pm.CustomerID AS [CustomerID], [MembershipID], [MembershipLevel], [ProgramCode], m.[RecordStatus], [DateMembershipstarts] AS StartDate, [DateMembershipExpires] AS ExpirationDate,
											   -- [DateMembershipstarts] AS LevelChangedDate
										   -- FROM PMS_Memberships m WITH (NOLOCK)
										   -- JOIN PMS_PROFILE_MAPPING pm WITH (NOLOCK) ON m.FK_Profiles = pm.FK_Profiles
										   -- JOIN dbo.SG_membership sg WITH(NOLOCK) ON sg.Id = cm.sg_membership_id AND m.ProgramCode = 'SG')
									-- UNION
									-- (SELECT FK_CustomerId AS [CustomerId], MemberID AS [MembershipID], MembershipLevel AS [MembershipLevel], MemberType AS [ProgramCode],
												-- CASE WHEN MemberShipStatus=1 THEN 'Active' ELSE 'Inactive' END AS [RecordStatus],
												-- COALESCE([MemberActivationDate], [MemberSinceDate]) AS StartDate, [ExpirationDate],
												-- COALESCE([MemberActivationDate], [MemberSinceDate]) AS LevelChangedDate
										   -- FROM Memberships m WITH(NOLOCK))
									   -- ) t 
							  -- WHERE CustomerId in ({customerId})
								-- AND RecordStatus='Active'

							--Preferences
							SELECT CustomerId, 'Profile' AS PrefType, NULL AS ArrivalDate, RequestType, RequestCode, RequestComments, ResortField, LastUpdated 
							  FROM PMS_SpecialRequests WITH(NOLOCK) JOIN D_Customer WITH(NOLOCK) ON FK_Profiles=PK_Profiles 
							  WHERE FK_Profiles IS NOT NULL AND CustomerID in ({customerId})
							UNION ALL 
							SELECT CustomerId, 'Reservation' AS PrefType, ArrivalDate, RequestType, RequestCode, RequestComments, ResortField, LastUpdated 
							  FROM PMS_SpecialRequests WITH (NOLOCK) JOIN d_customer_stay WITH (NOLOCK) ON FK_Reservations=PK_Reservations 
							  WHERE CustomerID in ({customerId})

							--Policies
							SELECT CustomerId, FK_PolicyTypes, AttributeName, IntegerValue, StringValue, StartDate ,ExpirationDate,Comments 
							  FROM PMS_ProfilePolicies WITH(NOLOCK) JOIN D_Customer WITH(NOLOCK) ON FK_Profiles=PK_Profiles 
							  WHERE FK_Profiles IS NOT NULL AND CustomerID in ({customerId})

							--Email Subscriptions
							select CustomerId, [email_id], [email_address], [mailing_list_id], [mailing_list_code], [mailing_list_name], [is_subscribed]
							  FROM email_subscription_status es WITH (NOLOCK)
							  join d_customer c with (nolock) on es.email_address=c.Email
							  where CustomerId in ({customerId})

							--Activities
							SELECT CustomerId, ActivityName, StartDate, ActivityDescription, WellatoPropertyID, SourceStayId 
							  FROM dbo.D_CUSTOMER_STAY_ACTIVITIES WITH (NOLOCK) 
							  WHERE CustomerId in ({customerId})

							--Spend History
							--Select Top 100 TransactionGroup, case when CreditAmount = 0.00 then DebitAmount else CreditAmount end as Spend, TransactionDate, WellatoPropertyID, Description, SourceStayId from dbo.D_Customer_Stay_Transactions WITH (NOLOCK) where CustomerId = @guestId Order By TransactionDate DESC

							--Supported Currencies
							-- SELECT DISTINCT p.CurrencyCode, s.CurrencySymbol,
								   -- COALESCE((SELECT 1 FROM D_Property pp WITH (NOLOCK)
											   -- WHERE p.CurrencyCode = pp.CurrencyCode
												 -- AND ((@propId IS NOT NULL AND @propId=pp.WellatoPropertyId) OR (@propId IS NULL AND IsCorporateProperty = 1))),
												-- 0) AS IsCorporateProperty
							  -- FROM D_Property p
							  -- JOIN L_Data_Currency_Code_Symbols s ON s.CurrencyCode = p.CurrencyCode
							  -- WHERE p.CurrencyCode IS NOT NULL
								-- AND LTRIM(RTRIM(p.CurrencyCode)) <> ''
								-- AND s.CurrencySymbol IS NOT NULL
								 -- OR LTRIM(RTRIM(s.CurrencySymbol)) <> ''

							--Currency RFM
							SELECT CustomerId, CurrencyCode, LTDTotalRev 
							  FROM eFolio_CustomerRevenue_Summary_Conversion WITH (NOLOCK) WHERE CustomerId in ({customerId})

							--Clusters
							--SELECT a.Id AS ClusterId,
								   --a.ClusterCode,
								   --a.ClusterName,
								   --a.ClusterDesc,
								   --b.CustomerId AS Customer_Id,
								   --b.CustomerId AS CustomerClusterYN
							  --FROM dbo.D_CUSTOMER_CLUSTER_SETUP AS a WITH(NOLOCK)
							  --LEFT OUTER JOIN (SELECT CustomerId, ClusterCode
												 --FROM dbo.D_Customer_Cluster WITH(NOLOCK)
												 --WHERE CustomerId in ({customerId})) AS b
								--ON a.ClusterCode = b.ClusterCode";

        /// <summary>
        /// Base rows for bulk loading: only customers in the {customerId} list whose SourceID and
        /// RecordStatus both equal 1. The left join to PMS_Memberships can give several rows per
        /// customer, one per membership, and LoadProfiles keeps only the first. GlobalCustomerId is
        /// the CustomerID ranked 1 in the customer's global group, or the customer's own id when
        /// there is no mapping. No stay or RFMScore columns are selected, which is why GetProfiles
        /// passes collectStayData false.
        /// </summary>
        private string m_BaseProfilesSql =
            @"with customer_search as (
              SELECT 
				c.CustomerId,
				c.SourceID, 
				m.GroupID,
				SourceGuestID, 
				ExternalProfileID2,
				FirstName, 
				MiddleName, 
				LastName, 
				Salutation, 
				Company, --as CompanyName,
				Title, 
				Address1, 
				Address2, 
				City, 
				StateProvinceCode, 
				ZipCode, 
				CountryCode, 
				PhoneNumber, 
				CellPhoneNumber, 
				case when ltrim(rtrim(Email)) = '' then NULL else ltrim(rtrim(Email)) end as Email, 
				EmailStatus, 
				VIPCode,
				Languages as LanguageCode,
				DOB,
				Anniversary,
				c.UpdateDate,
				IsNull(monetary, 0) as Monetary,
				IsNull(frequency, 0) as Frequency,
				IsNull(recency, 0) as Recency,
				IsNull(total_stay_nights, 0) as TotalNights,
				pm.[MembershipID], 
				pm.[MembershipLevel], 
				pm.[ProgramCode], 
				pm.[RecordStatus] 
              FROM dbo.D_CUSTOMER c with (nolock) 
				left join dbo.D_CUSTOMER_PROFILE as pro with (nolock) ON c.CustomerID = pro.CustomerID
				left join dbo.PMS_PROFILE_MAPPING AS ppm With(Nolock) ON c.PK_Profiles = ppm.FK_Profiles
				left join dbo.PMS_Memberships AS pm WITH(Nolock) on pm.FK_Profiles = ppm.FK_Profiles
				left join customer_rfm rfm with (nolock) on c.CustomerId = rfm.customer_id
				LEFT JOIN Global_Profile_Mapping m WITH(NOLOCK) ON c.CustomerID = m.CustomerID
              Where 
				c.CustomerId in ({customerId})
				AND c.SourceID=1
				AND c.RecordStatus=1
              )

              Select ISNULL(m.CustomerID, c.CustomerID) AS GlobalCustomerId, c.*
              From customer_search c
				left JOIN Global_Profile_Mapping m WITH(NOLOCK) ON c.GroupID = m.GroupID AND m.GlobalRanking = 1";


        #endregion

        #region Bulk Get Profiles
        /// <summary>
        /// Retrieve Bulk Profiles by Id
        /// </summary>
        /// <param name="requestCustomerIds">List of internal profile IDs</param>
        /// <param name="historyId">OUTPUT - History ID, currently always -1</param>
        public List<Profile> GetProfiles(List<int> requestCustomerIds, out int historyId)
        {
            // Starts empty, so a failed first Connect() returns an empty list. Requested ids that
            // the base query filters out get no Profile, and their summary rows are ignored,
            // because each bulk loader walks the profiles rather than the rows.
            List<Profile> result = new List<Profile>();
            // Get base data
            if (Connect())
            {
                using (SqlCommand cmd = new SqlCommand(m_BaseProfilesSql, connection))
                {
                    // Rewrites the command text, turning each {customerId} into a typed Int
                    // parameter list. For example, ids [7, 12] give @customerId1 and @customerId2,
                    // and every IN list then reads IN (@customerId1,@customerId2).
                    AddArrayParameters(cmd, "customerId", requestCustomerIds, dbType: SqlDbType.Int);
                    // Without MARS a SqlConnection can have only one open reader at a time, so the
                    // whole read happens under the lock shared with every other query on this
                    // instance.
                    lock (connection)
                    {
                        using (SqlDataReader rdr = cmd.ExecuteReader())
                        {
                            // LoadProfiles yields lazily, so ToList must run here while the reader
                            // is still open. int.MaxValue lifts the row limit, null groupInfo
                            // skips the brand lookup, and false skips NextStay because the base
                            // query has no stay columns.
                            result = LoadProfiles(rdr, int.MaxValue, null, false).ToList();
                        }
                    }
                }
            }

            // Get guest summaries
            if (Connect())
            {
                // A new command built from the raw SQL, so the placeholders have to be expanded
                // again for this batch.
                using (SqlCommand cmd = new SqlCommand(m_GuestSummarySql, connection))
                {
                    AddArrayParameters(cmd, "customerId", requestCustomerIds, dbType: SqlDbType.Int);
                    lock (connection)
                    {
                        using (SqlDataReader rdr = cmd.ExecuteReader())
                        {
                            // Each loader reads its result set to the end, and then NextResult
                            // moves to the next one; the calls must keep the SQL block order.
                            // LoadBulkStays goes first because it creates any missing GuestSummary
                            // that the activity and RFM loaders write into.
                            LoadBulkStays(result, rdr); rdr.NextResult();
                            LoadBulkPreferences(result, rdr); rdr.NextResult();
                            LoadBulkPolicies(result, rdr); rdr.NextResult();
                            LoadBulkEmailSubscriptions(result, rdr); rdr.NextResult();
                            LoadBulkActivities(result, rdr); rdr.NextResult();
                            LoadBulkCurrencyRFM(result, rdr); rdr.NextResult();
                        }
                    }
                }
            }

            // No history is recorded here, and the out value is always -1.
            historyId = -1;
            return result;
        }

        /// <summary>
        /// Replaces each matching profile's per-currency RFM map with one entry per CurrencyCode.
        /// Profiles without rows keep what LoadProfiles gave them.
        /// </summary>
        private void LoadBulkCurrencyRFM(List<Profile> profiles, SqlDataReader reader)
        {
            var data = LoadBulkCollection<RFMData>(reader);

            foreach (var p in profiles)
            {
                var pid = p.ProfileInternalId;
                if (data.ContainsKey(pid))
                {
                    if (p.GuestSummary.RFMData == null) p.GuestSummary.RFMData = new MultiCurrencyRFMData();
                    // ToDictionary throws ArgumentException when one customer has two rows with
                    // the same CurrencyCode, and ArgumentNullException for a null code.
                    p.GuestSummary.RFMData.RFMData = data[pid].ToDictionary(a => a.CurrencyCode);
                }
            }
        }

        /// <summary>
        /// Appends subscription rows to the profile's existing email entries instead of replacing
        /// them. It relies on LoadProfiles having given each email a non-null Subscriptions list.
        /// </summary>
        private void LoadBulkEmailSubscriptions(List<Profile> profiles, SqlDataReader reader)
        {
            var data = LoadBulkCollection<EmailSubscriptions>(reader);

            foreach (var p in profiles)
            {
                var pid = p.ProfileInternalId;
                if (data.ContainsKey(pid))
                {
                    foreach (var em in p.EmailAddresses)
                    {
                        foreach (var sub in data[pid])
                        {
                            // Uses ordinal, case-sensitive comparison, so an address that differs
                            // only in letter case is not matched. A row that matches two equal
                            // addresses is added to both.
                            if (em.EmailAddress == sub.email_address) em.Subscriptions.Add(sub);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Overwrites ActivityHistory only for customers present in the result; everyone else keeps
        /// the empty array set by LoadProfiles.
        /// </summary>
        private void LoadBulkActivities(List<Profile> profiles, SqlDataReader reader)
        {
            var data = LoadBulkCollection<ActivityData>(reader);

            foreach (var p in profiles)
            {
                var pid = p.ProfileInternalId;
                if (data.ContainsKey(pid))
                {
                    p.GuestSummary.ActivityHistory = data[pid].ToArray();
                }
            }
        }

        /// <summary>
        /// Sets ProfilePolicies only for customers with rows; other profiles are not touched.
        /// </summary>
        private void LoadBulkPolicies(List<Profile> profiles, SqlDataReader reader)
        {
            var data = LoadBulkCollection<ProfilePolicies>(reader);

            foreach (var p in profiles)
            {
                var pid = p.ProfileInternalId;
                if (data.ContainsKey(pid))
                {
                    p.ProfilePolicies = data[pid].ToArray();
                }
            }
        }

        /// <summary>
        /// Sets StayHistory from the bulk stay rows, which arrive ordered by ArrivalDate
        /// descending. Grouping keeps that order, so each array lists the newest arrivals first.
        /// </summary>
        private void LoadBulkStays(List<Profile> profiles, SqlDataReader reader)
        {
            var data = LoadBulkCollection<StayData>(reader);

            foreach (var p in profiles)
            {
                // Ensures every profile has a GuestSummary, including those without stays, before
                // the later bulk loaders write into it.
                if (p.GuestSummary == null) p.GuestSummary = new GuestSummary();//if no stays data
                var pid = p.ProfileInternalId;
                if (data.ContainsKey(pid))
                {
                    p.GuestSummary.StayHistory = data[pid].ToArray();                    
                }
            }
        }

        /// <summary>
        /// Preferences hold both profile-level and reservation-level rows, told apart by the
        /// PrefType column of the SQL union.
        /// </summary>
        private void LoadBulkPreferences(List<Profile> profiles, SqlDataReader reader)
        {
            var data = LoadBulkCollection<Preference>(reader);

            foreach (var p in profiles)
            {
                var pid = p.ProfileInternalId;
                if (data.ContainsKey(pid)) p.Preferences = data[pid].ToArray();
            }
        }

        /// <summary>
        /// Linear, case-insensitive scan of the result columns. It lets one loader serve queries
        /// whose column sets differ.
        /// </summary>
        private static bool HasColumn(SqlDataReader reader, string name)
        {
            return Enumerable.Range(0, reader.FieldCount).Any(i => string.Equals(reader.GetName(i), name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Load a Dictionary<int, List<T>> where the int key is the ProfileId
        /// </summary>
        private static Dictionary<int, List<T>> LoadBulkCollection<T>(SqlDataReader reader)
        {
            // Reads the current result set to its end and groups the mapped rows by CustomerId,
            // keeping the read order within each group.
            var result = new Dictionary<int, List<T>>();
            while (reader.Read())
            {
                // The direct cast needs a non-null int CustomerId column in every result set
                // passed here.
                int pid = (int)reader["CustomerId"];
                var item = AccessLayerManager.DataMap<T>(reader);
                // The key is created even when the mapper returns null, so such a customer still
                // counts as present and gets an empty array or map.
                if (!result.ContainsKey(pid)) result.Add(pid, new List<T>());
                if (item != null) result[pid].Add(item);
            }
            return result;
        }

        /// <summary>
        /// Load a Dictionary<int, T> where the int key is the ProfileId
        /// </summary>
        private static Dictionary<int, T> LoadBulkItem<T>(SqlDataReader reader)
        {
            // Keeps only the first non-null mapped item for each CustomerId; later rows for the
            // same customer are read and discarded.
            var result = new Dictionary<int, T>();
            while (reader.Read())
            {
                int pid = (int)reader["CustomerId"];
                var item = AccessLayerManager.DataMap<T>(reader);
                if (!result.ContainsKey(pid) && item != null) result.Add(pid, item);
            }
            return result;
        }
        #endregion

        #region Get Profile

        /// <summary>
        /// Opens the connection immediately, so construction fails fast with ArgumentException when
        /// the database cannot be reached.
        /// </summary>
        public GuestProfileDAL(string connectionString, ILog logger = null)
        {
            this.connectionString = connectionString;
            // Writes the static logger, so every existing instance switches to this one.
            GuestProfileDAL.log = logger ?? LogManager.GetLogger(this.GetType());
            // A missing setting means false. A value other than true or false makes Boolean.Parse
            // throw FormatException before any connection is tried.
            GuestProfileDAL.useAltPropertyCode = ConfigurationManager.AppSettings["UseFriendlyPropertyCode"] != null ? Boolean.Parse(ConfigurationManager.AppSettings["UseFriendlyPropertyCode"]) : false;

            try
            {
                this.connection = new SqlConnection(connectionString);
                this.connection.Open();
                this.connectionError = "";
            }
            catch (Exception ex)
            {
                this.connectionError = string.Format("Error initializing DB connection: {0}", ex.Message);
                log.Error(this.connectionError);
                // With the string cleared, Connect() skips its reconnect branch for the rest of
                // this object's life.
                this.connectionString = null; //prevent retry
                // The caller gets ArgumentException with the original failure as InnerException,
                // and connectionError keeps the message.
                throw new ArgumentException("The database connection failed", "connectionString", ex);
            }
        }

        /// <summary>
        /// Returns true when the connection is open; otherwise it tries once to replace it with a
        /// new one. Failures are logged rather than thrown and leave the result false.
        /// </summary>
        public bool Connect()
        {
            bool result = this.connection != null && connection.State == System.Data.ConnectionState.Open;
            if (!result && this.connectionString != null)
            {
                try
                {
                    log.ErrorFormat("Attempt to fix broken DB connection: {0}", this.connection == null ? "No Connection" : this.connection.State.ToString());
                    // A connection in any state other than Open, such as Closed or Broken, is
                    // discarded rather than reopened.
                    if (this.connection != null && this.connection.State != System.Data.ConnectionState.Open)
                    {
                        this.connection.Dispose();
                        this.connection = null;
                    }
                    // Covers both the connection disposed just above and one set to null by
                    // Dispose().
                    if (this.connection == null) this.connection = new SqlConnection(this.connectionString);

                    this.connection.Open();
                    result = true;
                }
                catch (Exception ex)
                {
                    // The failed SqlConnection stays in the field, so the next call disposes it
                    // and tries again.
                    log.ErrorFormat("Error initializing DB connection: {0}", ex.Message);
                }
            }
            return result;
        }

        /// <summary>
        /// Turns each value into its own parameter, optionally typed and sized. The returned array
        /// holds the same objects that were added to cmd.Parameters. An empty sequence adds no
        /// parameters and leaves IN () in the text.
        /// </summary>
        private static SqlParameter[] AddArrayParameters<T>(SqlCommand cmd, string paramNameRoot, IEnumerable<T> values, SqlDbType? dbType = null, int? size = null)
        {
            var sqlParams = new List<SqlParameter>();

            /* An array cannot be simply added as a parameter to a SqlCommand so we need to loop through things and add it manually. 
                * Each item in the array will end up being its own SqlParameter and the {paramNameRoot} placeholder is replaced with "@paramNameRoot1,@paramNameRoot2,..." 
                * This can be used in an IN condition for a query
                */
            List<String> paramNames = new List<string>();
            // Numbering starts at 1 and ignores repeats, so values [3, 8, 8] become @customerId1,
            // @customerId2 and @customerId3.
            var paramNbr = 1;
            foreach (T value in values)
            {
                var paramName = string.Format("@{0}{1}", paramNameRoot, paramNbr++);
                paramNames.Add(paramName);
                var p = new SqlParameter(paramName, value);
                if (dbType != null) p.SqlDbType = (SqlDbType)dbType;
                if (size != null) p.Size = (int)size;
                cmd.Parameters.Add(p);
                sqlParams.Add(p);
            }


            // string.Replace swaps every occurrence, so one call serves a batch that repeats the
            // placeholder in several statements.
            cmd.CommandText = cmd.CommandText.Replace("{" + paramNameRoot + "}", string.Join(",", paramNames));

            return sqlParams.ToArray();
        }

        /// <summary>
        /// Runs usp_GetBaseProfile with parameters chosen by the search type and turns the rows
        /// into profiles. The full guest summary is loaded only when exactly one profile is found
        /// and an EngageDAL is given. With verbose set, the elapsed milliseconds of each step are
        /// logged.
        /// </summary>
        public List<Profile> GetProfile(SearchCriteria search, bool fullProfiles = true, bool verbose = true, GroupPropertyInfo groupInfo = null, Wellato.EngageDAL.EngageDAL engageDal = null, DateTime? startDate = null, SearchIdType? idType = null)
        {
            if (verbose) log.DebugFormat("Search by {0}: {1}, {2}, {3}",
                search.Type,
                search.Identifier1 == null ? "null" : "'" + search.Identifier1 + "'",
                search.Identifier2 == null ? "null" : "'" + search.Identifier2 + "'",
                search.Identifier3 == null ? "null" : "'" + search.Identifier3 + "'");

            Stopwatch timer = new Stopwatch();
            // Holds the timestamp of the last logged step. Each log line reports the difference
            // from it, and the value is then moved forward.
            long currentTimestamp = 0;

            timer.Start();
            List<Profile> output = new List<Profile>();

            // Get base data
            if (Connect())
            {
                if (verbose) log.DebugFormat("Connected: {0} ms.", timer.ElapsedMilliseconds - currentTimestamp);
                currentTimestamp = timer.ElapsedMilliseconds;
                using (SqlCommand cmd = new SqlCommand("usp_GetBaseProfile", connection))
                {
                    cmd.CommandType = CommandType.StoredProcedure;


                    //Parameters
                    cmd.Parameters.Add(new SqlParameter("@limit", search.ResultsLimit))
;
                    // Only the branch for search.Type adds identifier parameters. A type without a
                    // branch sends just @limit, the optional property id and @filterType.
                    if (search.Type == GuestSearchType.ProfileId)
                    {
                        cmd.Parameters.Add(new SqlParameter("@profileId", search.Identifier1));
                        cmd.Parameters.Add(new SqlParameter("@profileSource", search.Identifier2));
                    }
                    else if (search.Type == GuestSearchType.EmailOrName)
                    {
                        cmd.Parameters.Add(new SqlParameter("@email", search.Identifier3));
                        cmd.Parameters.Add(new SqlParameter("@firstName", search.Identifier1));
                        cmd.Parameters.Add(new SqlParameter("@lastName", search.Identifier2));
                    }
                    else if (search.Type == GuestSearchType.PhoneOrName)
                    {
                        // Strips every non-digit, so "+1 (212) 555-0100" becomes "12125550100". A
                        // null or empty phone sends no @phone parameter at all.
                        if (!string.IsNullOrEmpty(search.Identifier3)) cmd.Parameters.Add(new SqlParameter("@phone", Regex.Replace(search.Identifier3, "[^\\d]", "")));
                        cmd.Parameters.Add(new SqlParameter("@firstName", search.Identifier1));
                        cmd.Parameters.Add(new SqlParameter("@lastName", search.Identifier2));
                    }
                    else if (search.Type == GuestSearchType.Reservation)
                    {
                        cmd.Parameters.Add(new SqlParameter("@resId", search.Identifier1));
                        // @referenceType is sent only for SearchIdType.PMS, as the enum member
                        // name "PMS"; other id types send nothing.
                        if(idType != null && idType== SearchIdType.PMS)
                        cmd.Parameters.Add(new SqlParameter("@referenceType", idType.ToString()));
                    }
                    else if (search.Type == GuestSearchType.MembershipId)
                    {
                        cmd.Parameters.Add(new SqlParameter("@membershipId", search.Identifier1));
                    }
                    else if (search.Type == GuestSearchType.NameAndZip)
                    {
                        cmd.Parameters.Add(new SqlParameter("@firstName", search.Identifier1));
                        cmd.Parameters.Add(new SqlParameter("@lastName", search.Identifier2));
                        cmd.Parameters.Add(new SqlParameter("@zipCode", search.Identifier3));
                    }
                    
                    // The search's own property id wins; otherwise the current group's is used. An
                    // empty result sends no @wellatoPropertyId.
                    string propId = search.WellatoPropertyId ?? (groupInfo != null && groupInfo.CurrentGroupInfo != null ? groupInfo.CurrentGroupInfo.WellatoPropertyId : null);
                    if (!string.IsNullOrEmpty(propId)) cmd.Parameters.Add(new SqlParameter("@wellatoPropertyId", propId));

                    // Sent as the enum member's name, not its numeric value.
                    cmd.Parameters.Add(new SqlParameter("@filterType", search.SearchFilterType.ToString()));

                    if (verbose) log.DebugFormat("Loaded Parameters: {0} ms.", timer.ElapsedMilliseconds - currentTimestamp);
                    currentTimestamp = timer.ElapsedMilliseconds;

                    lock (connection)
                    {
                        using (SqlDataReader rdr = cmd.ExecuteReader())
                        {
                            if (verbose) log.DebugFormat("Executed usp_GetBaseProfile: {0} ms.", timer.ElapsedMilliseconds - currentTimestamp);
                            currentTimestamp = timer.ElapsedMilliseconds;

                            // LoadProfiles is lazy, and AddRange enumerates it here, before the
                            // reader is disposed. groupInfo lets each NextStay pick up its brand.
                            output.AddRange(LoadProfiles(rdr, search.ResultsLimit, groupInfo));
                            // Copies the current group's DateFormat to every profile; without a
                            // current group, DateFormat is left unset.
                            if (groupInfo != null && groupInfo.CurrentGroupInfo != null && output.Any())
                            {
                                foreach (var p in output)
                                {
                                    p.DateFormat = groupInfo.CurrentGroupInfo.DateFormat;
                                }
                            }

                            if (verbose) log.DebugFormat("Loaded {0} profiles: {1} ms.", output.Count, timer.ElapsedMilliseconds - currentTimestamp);
                            currentTimestamp = timer.ElapsedMilliseconds;

                        }
                    }
                }
            }
            // Runs after the base reader is closed, because LoadGuestSummary opens further readers
            // on the same connection.
            if (output.Count == 1 && engageDal != null)
            {
                // The stopwatch is passed only when verbose, so in that case the summary's step
                // timings continue from those of the base search.
                LoadGuestSummary(output[0], engageDal, groupInfo, startDate, timer: verbose ? timer : null, currentTimestamp: currentTimestamp);
            }
            timer.Stop();
            if (verbose) log.DebugFormat("Completed loading profile: {0} ms total.", timer.ElapsedMilliseconds);
            return output;
        }
       

        /// <summary>
        /// Iterator that yields one Profile per distinct CustomerId in read order and stops after
        /// resultsLimit profiles; a limit below 1 means no limit. Nothing runs until the caller
        /// enumerates, and the reader must stay open until enumeration ends. Later rows for a
        /// customer already seen, such as extra membership rows, are skipped entirely.
        /// </summary>
        IEnumerable<Profile> LoadProfiles(SqlDataReader rdr, int? resultsLimit, GroupPropertyInfo groupInfo = null, bool collectStayData = true)/*Will Load profiles without guest summary*/
        {
            int count = 0;
            DateTime bday;
            // List lookup makes each row's duplicate check linear in the number of profiles seen
            // so far.
            List<int> capturedProfiles = new List<int>();
            // The bulk query has no RFMScore column.
            bool hasRfmScore = HasColumn(rdr, "RFMScore");
            // Read() is evaluated before the limit test, so with limit 20 one more row is read and
            // dropped after the 20th profile is yielded.
            while (rdr.Read() && (resultsLimit < 1 || count < resultsLimit))
            {
              
                if (!capturedProfiles.Contains((int)rdr["CustomerId"]))
                {
                    capturedProfiles.Add((int)rdr["CustomerId"]);
                    // Text columns map NULL to "", and ProfileGlobalId falls back to CustomerId.
                    // DOB is read as a string and parsed with the current culture, so unparsable
                    // text gives a null Birthday. RFMScore is scaled to a whole percent, so 0.734
                    // becomes "73/100"; it is "" when the column is absent or NULL.
                    var tempProfile = new Profile
                    {
                        Version = Profile.InterfaceVersion,
                        ProfileInternalId = (int)rdr["CustomerId"],
                        ProfileGlobalId = rdr["GlobalCustomerId"] == DBNull.Value ? (int)rdr["CustomerId"] : (int)rdr["GlobalCustomerId"],
                        CompanyName = rdr["Company"] == DBNull.Value ? "" : (string)rdr["Company"],
                        FirstName = rdr["FirstName"] == DBNull.Value ? "" : (string)rdr["FirstName"],
                        MiddleName = rdr["MiddleName"] == DBNull.Value ? "" : (string)rdr["MiddleName"],
                        LastName = rdr["LastName"] == DBNull.Value ? "" : (string)rdr["LastName"],
                        VIPCode = rdr["VIPCode"] == DBNull.Value ? "" : (string)rdr["VIPCode"],
                        LanguageCode = rdr["LanguageCode"] == DBNull.Value ? "" : (string)rdr["LanguageCode"],
                        Birthday = rdr["DOB"] != DBNull.Value ? ((DateTime.TryParse((string)rdr["DOB"], out bday)) ? DateTime.Parse((string)rdr["DOB"]) : (DateTime?)null) : (DateTime?)null,
                        Salutation = rdr["Salutation"] == DBNull.Value ? "" : (string)rdr["Salutation"],
                        Title = rdr["Title"] == DBNull.Value ? "" : (string)rdr["Title"],
                        Suffix = null,
                        RecordStatus = ProfileStatus.Active,
                        EmailAddresses = new Email[] { }, // Populated later
                        PhoneNumbers = new PhoneNumber[] { }, // Populated later
                        LoyaltyIds = new LoyaltyId[] { }, // Populated later
                        Addresses = new Address[]
                        {
                            new Address()
                            {
                                // Exactly one address is built per profile, even when all its
                                // columns are NULL.
                                Address1 = rdr["Address1"] == DBNull.Value ? "" : (string)rdr["Address1"],
                                Address2 = rdr["Address2"] == DBNull.Value ? "" : (string)rdr["Address2"],
                                City = rdr["City"] == DBNull.Value ? "" : (string)rdr["City"],
                                State = rdr["StateProvinceCode"] == DBNull.Value ? "" : (string)rdr["StateProvinceCode"],
                                PostalCode = rdr["ZipCode"] == DBNull.Value ? "" : (string)rdr["ZipCode"],
                                Country = rdr["CountryCode"] == DBNull.Value ? "" : (string)rdr["CountryCode"],
                                AddressType = null,
                                RecordStatus = ProfileStatus.Active,
                            },
                        },

                        ProfileIds = new ProfileId[]
                        {
                            new ProfileId()
                            {
                                // Likewise one source id, taking SourceGuestID as the id and
                                // ExternalProfileID2 as its source.
                                Id = rdr["SourceGuestID"] == DBNull.Value ? "" : (string)rdr["SourceGuestID"],
                                Source = rdr["ExternalProfileID2"] == DBNull.Value ? "": (string)rdr["ExternalProfileID2"],
                                RecordStatus = ProfileStatus.Active,
                            },
                        },

                        GuestSummary = new GuestSummary(),
                        RFMScore = hasRfmScore && rdr["RFMScore"] != DBNull.Value
                                   ? (int)Math.Round((((double)rdr["RFMScore"]) * 100)) + "/100"
                                   : "",

                    };

                    //Load email with primary address for pre CLA Approval
                    if (rdr["Email"] != DBNull.Value)
                    {
                        // Builds at most one email. The inline queries turn blank or
                        // whitespace-only addresses into NULL, so those produce no entry.
                        // Subscriptions starts as an empty list so the subscription loaders can
                        // append to it.
                        tempProfile.EmailAddresses = new Email[]
                            {
                                new Email()
                                {
                                    EmailAddress = (string)rdr["Email"],
                                    EmailStatus = (int)rdr["EmailStatus"],
                                    Source = rdr["ExternalProfileID2"] == DBNull.Value ? "" : (string)rdr["ExternalProfileID2"],
                                    RecordStatus = ProfileStatus.Active,
                                    Subscriptions = new List<EmailSubscriptions>(), // Populated later
                                }
                            };
                    }

                    //Load phone with all addresses for pre CLA Approval
                    var phoneList = new List<PhoneNumber>();
                    // The landline and mobile columns each add a phone only when non-null, so a
                    // profile can have zero, one or two numbers.
                    if (rdr["PhoneNumber"] != DBNull.Value)
                    {
                        phoneList.Add(new PhoneNumber()
                        {
                            Phone = (string)rdr["PhoneNumber"],
                            PhoneType = "Primary",
                            Source = rdr["ExternalProfileID2"] == DBNull.Value ? "" : (string)rdr["ExternalProfileID2"],
                            RecordStatus = ProfileStatus.Active,
                        });
                    }

                    if (rdr["CellPhoneNumber"] != DBNull.Value)
                    {
                        phoneList.Add(new PhoneNumber()
                        {
                            Phone = (string)rdr["CellPhoneNumber"],
                            PhoneType = "Mobile",
                            Source = rdr["ExternalProfileID2"] == DBNull.Value ? "" : (string)rdr["ExternalProfileID2"],
                            RecordStatus = ProfileStatus.Active,
                        });
                    }
                    tempProfile.PhoneNumbers = phoneList.ToArray();

                    // Frequency, TotalNights, Recency and Monetary become the stay count, total
                    // nights, days since the last stay and total spend. The inline queries already
                    // replace NULL with 0.
                    tempProfile.RFM = new RFMData
                    {
                        TotalStays = rdr["Frequency"] == DBNull.Value ? 0 : (int)rdr["Frequency"],
                        TotalNights = rdr["TotalNights"] == DBNull.Value ? 0 : (int)rdr["TotalNights"],
                        DaysSinceLastStay = rdr["Recency"] == DBNull.Value ? 0 : (int)rdr["Recency"],
                        TotalSpend = rdr["Monetary"] == DBNull.Value ? 0M : ((decimal)rdr["Monetary"]),
                    };

                    //LoyaltyIds
                    if (rdr["MembershipID"] != DBNull.Value)
                    {
                        // Only this row's membership is kept, because later rows for the same
                        // customer are skipped. Any RecordStatus other than exactly "Active"
                        // counts as Inactive.
                        tempProfile.LoyaltyIds = new LoyaltyId[] { new LoyaltyId()
                            {
                                Id = (string)rdr["MembershipId"],
                                ProgramName = rdr["ProgramCode"].ToString(),
                                MembershipLevel = rdr["MembershipLevel"].ToString(),
                                RecordStatus = rdr["RecordStatus"] == DBNull.Value ? ProfileStatus.Inactive : ((string)rdr["RecordStatus"] == "Active" ? ProfileStatus.Active : ProfileStatus.Inactive),
                            }
                        };
                    }

                    //NextStay for pre CLA Approval
                    if (collectStayData && GetStringOrNull(rdr, "WellatoPropertyId") != null)
                    {
                        // Built only when stay columns are requested and the row carries a
                        // property id. GetStringOrNull throws for a missing column, so
                        // collectStayData must be false for queries without stay columns.
                        // ArrivalDate and DepartureDate are cast directly and must be non-null.
                        tempProfile.NextStay = new StayData
                        {
                            WellatoPropertyId = GetStringOrNull(rdr, "WellatoPropertyId"),
                            PropertyCode = GetStringOrNull(rdr, "PropertyCode"),
                            ReservationId = GetStringOrNull(rdr, "ReservationNumber"),
                            StatusCode = GetStringOrNull(rdr, "StayStatus"),
                            ArriveDate = (DateTime)rdr["ArrivalDate"],
                            DepartDate = (DateTime)rdr["DepartureDate"],
                            NumberOfGuests = (rdr["TotalPersons"] == DBNull.Value) ? 0 : (int)rdr["TotalPersons"],
                            RoomType = GetStringOrNull(rdr, "RoomTypeCode"),
                            RateType = GetStringOrNull(rdr, "RateType"),
                            RoomRevenue = (rdr["RoomRevenue"] == DBNull.Value) ? 0.0m : (decimal)rdr["RoomRevenue"],
                            OtherRevenue = (rdr["OtherRevenue"] == DBNull.Value) ? 0.0m : (decimal)rdr["OtherRevenue"],
                            TotalRevenue = (rdr["TotalRevenue"] == DBNull.Value) ? 0.0m : (decimal)rdr["TotalRevenue"],
                            BookingSource = GetStringOrNull(rdr, "SourceOfBusiness"),
                            MarketSegment = GetStringOrNull(rdr, "MarketSeg"),
                            MarketSubSegment = GetStringOrNull(rdr, "MarketSubSeg"),
                            CompanyName = GetStringOrNull(rdr, "CompanyName"),
                            GroupName = GetStringOrNull(rdr, "GroupName"),
                        };

                        var stayType = GetStringOrNull(rdr, "StayType");
                        // The SQL emits Past, Pending, Future or Current, which the converter maps
                        // to TypeOfStay by member name. NULL or empty text leaves StayType at its
                        // default.
                        if (!string.IsNullOrEmpty(stayType)) tempProfile.NextStay.StayType = (TypeOfStay)stayTypeCvt.ConvertFromString(stayType);

                        if (groupInfo != null)
                        {
                            // The first group entry with the same property id supplies the brand;
                            // with no match, Brand is left unset.
                            var match = groupInfo.GroupInfo.FirstOrDefault(gi => tempProfile.NextStay.WellatoPropertyId == gi.WellatoPropertyId);
                            if (match != null) tempProfile.NextStay.Brand = match.Brand;
                        }
                    }

                    //Temporary guest summary that will get overwritten later
                    tempProfile.GuestSummary = new GuestSummary { ActivityHistory = new ActivityData[] { }, SpendHistory = new SpendData[] { }, StayHistory = new StayData[] { } };
                    // Execution is deferred: code after this line runs only when the caller asks
                    // for the next item, and count grows only for yielded profiles.
                    yield return tempProfile;
                    count++;
                }
            }
        }

        /// <summary>
        /// Fills one profile's banners, stays, memberships, preferences, policies, email
        /// subscriptions, activities, currencies, RFM, clusters and special requests. It does not
        /// call Connect(), so the connection must already be open, as it is right after GetProfile.
        /// </summary>
        public void LoadGuestSummary(Profile profile, Wellato.EngageDAL.EngageDAL engageDal, GroupPropertyInfo groupInfo, DateTime? startDate = null, Stopwatch timer = null, long currentTimestamp = 0)
        {
            // A missing timer becomes a new, unstarted Stopwatch whose elapsed time stays 0. The
            // debug lines below are still written, but they report 0 ms.
            if (timer == null) timer = new Stopwatch();
            // With no current group there are no banner configs, and the banner query is skipped.
            var bannerConfigs = groupInfo?.CurrentGroupInfo == null ? new List<BannerConfiguartion>() : engageDal.GetBannerConfigs(groupInfo.CurrentGroupInfo.GroupId);
            if (timer != null) log.DebugFormat("Got {0} BannerConfigs: {1} ms.", bannerConfigs.Count, timer.ElapsedMilliseconds - currentTimestamp);
            currentTimestamp = timer.ElapsedMilliseconds;
            // Temp-table configurations are fetched on every call and passed with the configs to
            // the banner query builder.
            var tables = engageDal.GetTempTableConfigurations();
            if (timer != null) log.DebugFormat("Got {0} TempTableConfigurations: {1} ms.", tables.Count, timer.ElapsedMilliseconds - currentTimestamp);
            currentTimestamp = timer.ElapsedMilliseconds;

            //Getting Banner Info
            if (bannerConfigs.Any())
            {
                // One query covers all configured banners. LoadBannerInfo then reads one column
                // per banner, named by its PK_Banner.
                string bannerQuery = BannerConfiguartion.AssembleQuery(bannerConfigs, tables);
                if (timer != null) log.DebugFormat("Assembled banner query: {0} ms.", timer.ElapsedMilliseconds - currentTimestamp);
                currentTimestamp = timer.ElapsedMilliseconds;
                using (SqlCommand banncmd = new SqlCommand(bannerQuery, connection))
                {
                    banncmd.Parameters.Add(new SqlParameter("@guestId", profile.ProfileInternalId));
                    banncmd.Parameters.Add(new SqlParameter("@propId", groupInfo != null && groupInfo.CurrentGroupInfo != null ? groupInfo.CurrentGroupInfo.WellatoPropertyId : null));
                    banncmd.Parameters.Add(new SqlParameter("@startDate", startDate));
                    // An empty brand is sent as SQL NULL rather than as an empty string.
                    if (string.IsNullOrEmpty(groupInfo.CurrentGroupInfo.Brand)) banncmd.Parameters.AddWithValue("@groupBrand", DBNull.Value);
                    else banncmd.Parameters.Add(new SqlParameter("@groupBrand", groupInfo.CurrentGroupInfo.Brand));
                    lock (connection)
                    {
                        using (SqlDataReader banncmdRdr = banncmd.ExecuteReader())
                        {
                            if (timer != null) log.DebugFormat("Executed banner query: {0} ms.", timer.ElapsedMilliseconds - currentTimestamp);
                            currentTimestamp = timer.ElapsedMilliseconds;
                            LoadBannerInfo(profile, groupInfo, banncmdRdr, bannerConfigs);
                            if (timer != null) log.DebugFormat("Loaded banner info: {0} ms.", timer.ElapsedMilliseconds - currentTimestamp);
                            currentTimestamp = timer.ElapsedMilliseconds;
                        }
                    }
                }
            }

            // Nine result sets are read in a fixed order, so the loader calls must follow the
            // procedure's SELECT order.
            using (SqlCommand cmd = new SqlCommand("usp_GetGuestSummary", connection))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add(new SqlParameter("@guestId", profile.ProfileInternalId));
                cmd.Parameters.Add(new SqlParameter("@propId", groupInfo != null && groupInfo.CurrentGroupInfo != null ? groupInfo.CurrentGroupInfo.WellatoPropertyId : null));
                cmd.Parameters.Add(new SqlParameter("@startDate", startDate));
                // This is the static flag, so it carries the value read by the most recent
                // constructor of any instance.
                cmd.Parameters.Add(new SqlParameter("@useAltPropertyCode", useAltPropertyCode));
                lock(connection)  
                { 
                    using (SqlDataReader rdr = cmd.ExecuteReader())
                    {
                        if (timer != null) log.DebugFormat("Executed usp_GetGuestSummary: {0} ms.", timer.ElapsedMilliseconds - currentTimestamp);
                        currentTimestamp = timer.ElapsedMilliseconds;
                        // Stays load first because LoadMemberships counts nights from StayHistory,
                        // and supported currencies load before RFM because both share RFMData.
                        // Each loader catches and logs its own read errors, so the later loaders
                        // still run on their result sets.
                        LoadCurrentStays(profile, groupInfo, rdr); rdr.NextResult();
                        LoadMemberships(profile, groupInfo, rdr); rdr.NextResult();
                        LoadPreferences(profile, groupInfo, rdr); rdr.NextResult();
                        LoadPolicies(profile, groupInfo, rdr); rdr.NextResult();
                        LoadEmailSubscriptions(profile, groupInfo, rdr); rdr.NextResult();
                        LoadActivities(profile, groupInfo, rdr); rdr.NextResult();
                        LoadSupportedCurrencies(profile, groupInfo, rdr); rdr.NextResult();
                        LoadCurrencyRFM(profile, groupInfo, rdr); rdr.NextResult();
                        LoadClusters(profile, groupInfo, rdr);

                        if (timer != null) log.DebugFormat("Loaded GetGuestSummary: {0} ms.", timer.ElapsedMilliseconds - currentTimestamp);
                        currentTimestamp = timer.ElapsedMilliseconds;
                    }
                }
            }
            // Special requests come from EngageDAL after the summary reader is closed and outside
            // the lock.
            profile.SpecialRequests = engageDal.GetSpecialRequests(profile.ProfileInternalId);
            if (timer != null) log.DebugFormat("Got Special Requests: {0} ms.", timer.ElapsedMilliseconds - currentTimestamp);
        }
        #endregion

        #region Load Objects from SqlDataReader
        /// <summary>
        /// Included is true when the left-joined CustomerClusterYN is non-null. Clusters is
        /// assigned inside the try, so after an error it is not set at all.
        /// </summary>
        private void LoadClusters(Profile profile, GroupPropertyInfo groupInfo, SqlDataReader reader)
        {
            var itemList = new List<Cluster>();
            try
            {
                while (reader.Read())
                {
                    itemList.Add(new Cluster
                    {
                        Id = (int)reader["ClusterId"],
                        Code = (string)reader["ClusterCode"],
                        Name = (string)reader["ClusterName"],
                        Desc = (string)reader["ClusterDesc"],
                        Included = reader["CustomerClusterYN"] != DBNull.Value,
                    });
                }
                profile.Clusters = itemList.ToArray();
            }
            catch (Exception ex)
            {
                log.Error(string.Format("Could not retrieve cluster data"), ex);
            }
        }

        /// <summary>
        /// Rows read before an error are kept. The map is then replaced, not merged, and keyed by
        /// CurrencyCode.
        /// </summary>
        private void LoadCurrencyRFM(Profile profile, GroupPropertyInfo groupInfo, SqlDataReader reader)
        {
            //LoadCurrencyData
            var itemList = new List<RFMData>();
            try
            {
                while (reader.Read())
                {
                    itemList.Add(AccessLayerManager.DataMap<RFMData>(reader));
                }
            }
            catch (Exception ex)
            {
                log.Error(string.Format("Could not retrieve currency data"), ex);
            }

            if (profile.GuestSummary.RFMData == null) profile.GuestSummary.RFMData = new MultiCurrencyRFMData();
            // This is outside the try, so a duplicate or null CurrencyCode throws out of this
            // method and out of LoadGuestSummary.
            profile.GuestSummary.RFMData.RFMData = itemList.ToDictionary(a => a.CurrencyCode);
        }

        /// <summary>
        /// Builds the map from currency code to currency symbol for the guest summary.
        /// </summary>
        private void LoadSupportedCurrencies(Profile profile, GroupPropertyInfo groupInfo, SqlDataReader reader)
        {
            if (profile.GuestSummary.RFMData == null) profile.GuestSummary.RFMData = new MultiCurrencyRFMData();

            Dictionary<string, string> supportedCurrencies = new Dictionary<string, string>();
            try
            {
                while (reader.Read())
                {
                    // Dictionary.Add throws on a repeated CurrencyCode. The catch logs it and
                    // keeps the entries read before that row.
                    supportedCurrencies.Add((string)reader["CurrencyCode"], (string)reader["CurrencySymbol"]);
                    if ((int)reader["IsCorporateProperty"] == 1)
                    {
                        // When several rows are flagged, the last one read becomes the default
                        // currency; with none flagged, DefaultCurrency is left as it was.
                        profile.GuestSummary.RFMData.DefaultCurrency = (string)reader["CurrencyCode"];
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(string.Format("Could not retrieve currency data"), ex);
            }
            // Assigned even after an error, so this method always leaves SupportedCurrencies
            // non-null.
            profile.GuestSummary.RFMData.SupportedCurrencies = supportedCurrencies;
        }

        /// <summary>
        /// For every row of the banner result, one BannerIcon is added per config, so two rows and
        /// three configs give six icons.
        /// </summary>
        private void LoadBannerInfo(Profile profile, GroupPropertyInfo groupInfo, SqlDataReader reader, List<BannerConfiguartion> bannerConfigs)
        {
            var itemList = new List<BannerIcon>();
            try
            {
                while (reader.Read())
                {
                    foreach (BannerConfiguartion bc in bannerConfigs)
                    {
                        // The column name is the banner's key as text; for example, PK_Banner 12
                        // reads column "12".
                        var bannerAmount = LoadBannerAmount(bc.PK_Banner, reader);
                        itemList.Add(new BannerIcon()
                        {
                            Html = bc.Html,
                            Icon = bc.Icon,
                            Label = bc.Label,
                            Amount = bannerAmount,
                            Color = bc.Color,
                            ToolTip = bc.ToolTip,
                            Priority = bc.Priority,
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(string.Format("Could not retrieve banner Info for ProfileId = {0}", profile.ProfileInternalId), ex);
            }
            // Icons built before an error are kept.
            profile.GuestSummary.BannerIcons = itemList.ToArray();
        }

        /// <summary>
        /// Non-empty text is returned as is, and an int as its decimal text. NULL, empty text and
        /// any other type give the literal string "null".
        /// </summary>
        private static string LoadBannerAmount(int PK_Banner, SqlDataReader rdr)
        {
            var rawValue = rdr[PK_Banner.ToString()];
            if (!string.IsNullOrEmpty(rawValue as string))
                return (string)rawValue;
            else if (rawValue is int)
                return ((int)rawValue).ToString();

            return "null";
        }

        /// <summary>
        /// NULL transaction group or description stays null, and NULL spend becomes 0. Date,
        /// property id and the int SourceStayId are cast directly.
        /// </summary>
        private void LoadSpendHistory(Profile profile, GroupPropertyInfo groupInfo, SqlDataReader reader)
        {
            var itemList = new List<SpendData>();
            try
            {
                while (reader.Read())
                {
                    itemList.Add(new SpendData()
                    {
                        SpendBucket = reader["TransactionGroup"] != DBNull.Value ? (string)reader["TransactionGroup"] : null,
                        Spend = reader["Spend"] != DBNull.Value ? (decimal)reader["Spend"] : 0.0m,
                        DateOfSpend = (DateTime)reader["TransactionDate"],
                        WellatoPropertyId = (string)reader["WellatoPropertyID"],
                        Description = reader["Description"] != DBNull.Value ? (string)reader["Description"] : null,
                        ReservationId = ((int)reader["SourceStayId"]).ToString(),
                    });
                }
            }
            catch (Exception ex)
            {
                log.Error(string.Format("Could not retrieve spend data for ProfileId = {0}", profile.ProfileInternalId), ex);
            }
            profile.GuestSummary.SpendHistory = itemList.ToArray();
        }

        /// <summary>
        /// AccessLayerManager maps each row, and rows read before an error are kept.
        /// </summary>
        private void LoadActivities(Profile profile, GroupPropertyInfo groupInfo, SqlDataReader reader)
        {
            var itemList = new List<ActivityData>();
            try
            {
                while (reader.Read())
                {
                    itemList.Add(AccessLayerManager.DataMap<ActivityData>(reader));
                }
            }
            catch (Exception ex)
            {
                log.Error(string.Format("Could not retrieve activity data for ProfileId = {0}", profile.ProfileInternalId), ex);
            }
            profile.GuestSummary.ActivityHistory = itemList.ToArray();
        }

        /// <summary>
        /// Resets every email's Subscriptions before reading, so repeated calls do not pile up
        /// entries.
        /// </summary>
        private void LoadEmailSubscriptions(Profile profile, GroupPropertyInfo groupInfo, SqlDataReader reader)
        {
            //Initialize email subscriptions for all email addresses to empty lists
            foreach (var e in profile.EmailAddresses) { e.Subscriptions = new List<EmailSubscriptions>(); }

            try
            {
                while (reader.Read())
                {
                    //Assign subscription to its corresponding email address
                    foreach (var e in profile.EmailAddresses)
                    {
                        // A row attaches to each email with an ordinally equal address; a row that
                        // matches none is dropped.
                        if (e.EmailAddress == (string)reader["email_address"]) { e.Subscriptions.Add(AccessLayerManager.DataMap<EmailSubscriptions>(reader)); }
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(string.Format("Could not retrieve email subscription data for ProfileId = {0}, Email = {1}", profile.ProfileInternalId, profile.EmailAddresses[0]), ex);
            }
        }

        /// <summary>
        /// Rows with a NULL FK_PolicyTypes are skipped, and the resulting array replaces any
        /// existing policies, even when it is empty.
        /// </summary>
        private void LoadPolicies(Profile profile, GroupPropertyInfo groupInfo, SqlDataReader reader)
        {
            var policies = new List<ProfilePolicies>();
            try
            {
                while (reader.Read())
                {
                    //Populate only non-null policies
                    if (reader["FK_PolicyTypes"] != DBNull.Value)
                    {
                        policies.Add(AccessLayerManager.DataMap<ProfilePolicies>(reader));
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(string.Format("Could not retrieve profilePolicies data for ProfileId = {0}", profile.ProfileInternalId), ex);
            }
            profile.ProfilePolicies = policies.ToArray();
        }

        /// <summary>
        /// Maps each row to StayData, then sets Brand from the group entry with the same property
        /// id. Without groupInfo, brands stay unset.
        /// </summary>
        private void LoadCurrentStays(Profile profile, GroupPropertyInfo groupInfo, SqlDataReader reader)
        {
            var itemList = new List<StayData>();
            try
            {
                while (reader.Read())
                {
                    itemList.Add( AccessLayerManager.DataMap<StayData>(reader));
                }
            }
            catch (Exception ex)
            {
                log.Error(string.Format("Could not retrieve stay data for ProfileId = {0}", profile.ProfileInternalId), ex);
            }

            // Assign propertyId and brands
            if (groupInfo != null)
            {
                foreach (var stay in itemList)
                {
                    var match = groupInfo.GroupInfo.FirstOrDefault(gi => stay.WellatoPropertyId == gi.WellatoPropertyId);
                    if (match != null) stay.Brand = match.Brand;
                }
            }
            profile.GuestSummary.StayHistory = itemList.ToArray();
        }

        /// <summary>
        /// Rows with a NULL RequestCode are skipped, and the array replaces any existing
        /// preferences.
        /// </summary>
        private void LoadPreferences(Profile profile, GroupPropertyInfo groupInfo, SqlDataReader reader)
        {
            var itemList = new List<Preference>();
            try
            {
                while (reader.Read())
                {
                    if (reader["RequestCode"] != DBNull.Value)
                    {
                        itemList.Add(AccessLayerManager.DataMap<Preference>(reader));
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(string.Format("Could not retrieve preference data for ProfileId = {0}", profile.ProfileInternalId), ex);
            }
            profile.Preferences = itemList.ToArray();
        }

        /// <summary>
        /// Needs StayHistory to be loaded already. Every membership gets ProgramName "Loyalty".
        /// Missing dates become DateTime.MinValue, which makes every past stay count as falling
        /// after the start.
        /// </summary>
        private void LoadMemberships(Profile profile, GroupPropertyInfo groupInfo, SqlDataReader reader)
        {
            var itemList = new List<LoyaltyId>();
            try
            {
                while (reader.Read())
                {
                    if (reader["MembershipId"] != DBNull.Value)
                    {
                        var membership = new LoyaltyId
                        {
                            ProgramName = "Loyalty",
                            Id = (string)reader["MembershipId"],
                            MembershipLevel = reader["MembershipLevel"] == DBNull.Value ? "" : (string)reader["MembershipLevel"],
                            RecordStatus = reader["RecordStatus"] == DBNull.Value ? ProfileStatus.Inactive : ((string)reader["RecordStatus"] == "Active" ? ProfileStatus.Active : ProfileStatus.Inactive),
                            ProgramCode = reader["ProgramCode"] == DBNull.Value ? "" : (string)reader["ProgramCode"],
                            StartDate = reader["StartDate"] == DBNull.Value ? DateTime.MinValue : (DateTime)reader["StartDate"],
                            ExpirationDate = reader["ExpirationDate"] == DBNull.Value ? DateTime.MinValue : (DateTime)reader["ExpirationDate"],
                            LevelChangedDate = reader["LevelChangedDate"] == DBNull.Value ? DateTime.MinValue : (DateTime)reader["LevelChangedDate"],
                            NightsToNextLevel = reader["NightsToNextLevel"] == DBNull.Value ? 1000 : (int)reader["NightsToNextLevel"],

                        };
                        // Without a stored count, LifetimeStays counts the stays that arrive after
                        // StartDate and before now and whose Status is not "C".
                        membership.LifetimeStays = reader["LifetimeStays"] == DBNull.Value ?
                            profile.GuestSummary.StayHistory.Count(s => s.ArriveDate > membership.StartDate && s.ArriveDate < DateTime.Now && s.Status != "C")
                            : (int)reader["LifetimeStays"];
                        // 1000 marks an unknown value, whether it came from NULL or was stored. In
                        // that case the nights are estimated from the same qualifying stays.
                        if (membership.NightsToNextLevel == 1000)
                        {
                            // The thresholds are 10 nights for GOLD and 30 for PLATINUM, matched
                            // case-sensitively. For example, GOLD with qualifying stays of 3 and 4
                            // nights gives 10 - 7 = 3. The result can go negative, and other
                            // levels start from 1000.
                            var nightsRemain = membership.MembershipLevel == "GOLD" ? 10 : (membership.MembershipLevel == "PLATINUM" ? 30 : 1000);
                            membership.NightsToNextLevel = nightsRemain -
                                profile.GuestSummary.StayHistory.Where(s => s.ArriveDate > membership.StartDate && s.ArriveDate < DateTime.Now && s.Status != "C").Sum(s => (s.DepartDate - s.ArriveDate).Days);
                        }
                        itemList.Add(membership);
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(string.Format("Could not retrieve Loyalty data for customerId = {0}", profile.ProfileInternalId), ex);
            }
            profile.LoyaltyIds = itemList.ToArray();
        }
        #endregion

        /// <summary>
        /// Returns the active memberships of one customer from both membership sources, without
        /// dates or night counts.
        /// </summary>
        public List<LoyaltyId> GetMembership(int customerId)
        {
            using (var cmd = new SqlCommand())
            {
                cmd.Connection = connection;
                // The union merges PMS_Memberships, reached through the profile mapping, with
                // Memberships, where MemberShipStatus 1 is reported as Active. UNION also removes
                // identical rows.
                cmd.CommandText = @"select [CustomerId], [MembershipID], [MembershipLevel], [ProgramCode],[RecordStatus] from
			((SELECT pm.CustomerID as [CustomerID], [MembershipID],  [MembershipLevel], [ProgramCode], [RecordStatus] from PMS_Memberships m with (nolock) join PMS_PROFILE_MAPPING pm WITH(NOLOCK) on m.FK_Profiles = pm.FK_Profiles)
			union
			(select FK_CustomerId as [CustomerId], MemberID as [MembershipID], MembershipLevel as [MembershipLevel], MemberType as [ProgramCode], case when MemberShipStatus=1 then 'Active' else 'Inactive' end as [RecordStatus] from Memberships WITH(NOLOCK))) t 
			where CustomerId=@customerId
            and RecordStatus='Active'";
                cmd.Parameters.Add(new SqlParameter("@customerId", customerId));

                // The reader is opened and closed inside the lock, also when a read fails. An
                // exception is logged and the rows read so far are returned.
                var itemList = new List<LoyaltyId>();
                try
                {
                    lock (connection)
                    {
                        using (SqlDataReader rdr = cmd.ExecuteReader())
                        while (rdr.Read())
                        {
                            if (rdr["MembershipId"] != DBNull.Value)
                            {

                                // A NULL level or program code becomes "", and every entry gets
                                // ProgramName "Loyalty".
                                itemList.Add(new LoyaltyId
                                {
                                    ProgramName = "Loyalty",
                                    Id = (string)rdr["MembershipId"],
                                    MembershipLevel = rdr["MembershipLevel"] == DBNull.Value ? "" : (string)rdr["MembershipLevel"],
                                    RecordStatus = rdr["RecordStatus"] == DBNull.Value ? ProfileStatus.Inactive : ((string)rdr["RecordStatus"] == "Active" ? ProfileStatus.Active : ProfileStatus.Inactive),
                                    ProgramCode = rdr["ProgramCode"] == DBNull.Value ? "" : (string)rdr["ProgramCode"],
                                });
                            }
                        }
                    }
                }
                catch (Exception ex)
                {

                    log.Error(string.Format("Could not retrieve Loyalty data for customerId = {0}", customerId), ex);
                }
                return itemList;
            }

        }
        
        #region Gardelio One more Stay
        /// <summary>
        /// Appends the host entries and then the tier entries to profile.Metadata, creating the
        /// list when it is null. This happens only when the feature's app setting is true.
        /// </summary>
        public void LoadGardelioOneMoreStayInformation(Profile profile)
        {
            // A missing setting returns early. A value other than true or false, in any case,
            // makes Convert.ToBoolean throw FormatException.
            if (ConfigurationManager.AppSettings["GardelioOMS"] == null || !Convert.ToBoolean(ConfigurationManager.AppSettings["GardelioOMS"]))
                return;

            profile.Metadata = profile.Metadata ?? new List<ProfileMetadata>();
            profile.Metadata.AddRange(this.LoadGardelioOneMoreStayHostInformation(profile));
            profile.Metadata.AddRange(this.LoadGardelioOneMoreStayTierInformation(profile));
        }

        /// <summary>
        /// Returns four metadata entries for each tier row found for the customer.
        /// </summary>
        public List<ProfileMetadata> LoadGardelioOneMoreStayTierInformation(Profile profile)
        {
            using (var cmd = new SqlCommand())
            {
                cmd.Connection = connection;
                // The displayed tier is the admin-assigned one when set, otherwise Current_tier,
                // through ISNULL.
                cmd.CommandText = @"Select oms_tier.tier_id, oms_tier.tier_description, oms_tier.Tier_Level_sequence, otd.html as Display
from oms_profile_tier ot with(nolock)
inner join D_Customer dc  With (NOLOCK) on ot.Profile_id = dc.ProfileId
INNER JOIN dbo.oms_tier_display otd With (NOLOCK) on otd.FK_tier_id = ISNULL(ot.admin_assigned_tier,Current_tier)
INNER JOIN dbo.oms_tier With (NOLOCK) on otd.FK_tier_id = oms_tier.tier_id
where dc.CustomerID = @customerId";
                cmd.Parameters.Add(new SqlParameter("@customerId", profile.ProfileInternalId));

                var metadata = new List<ProfileMetadata>();
                try
                {
                    lock (connection)
                    {
                        using (var rdr = cmd.ExecuteReader())
                        {
                            while (rdr.Read())
                            {
                                var tierId = (int)rdr["tier_id"];
                                var tierDesc = GetStringOrNull(rdr, "tier_description");
                                // The reader indexer falls back to a case-insensitive column
                                // match, so this finds the Tier_Level_sequence alias.
                                var tierLevel = (int)rdr["tier_level_sequence"];
                                var tierDispDesc = (string)rdr["Display"];

                                // Each tier row adds four entries under Key "OMS". An exception is
                                // logged, and the entries gathered so far are returned.
                                metadata.Add(new ProfileMetadata { Value = tierId.ToString(), Name = "TierId", Key = "OMS" });
                                metadata.Add(new ProfileMetadata { Value = tierDesc, Name = "Description", Key = "OMS" });
                                metadata.Add(new ProfileMetadata { Value = tierLevel.ToString(), Name = "LevelSequence", Key = "OMS" });
                                metadata.Add(new ProfileMetadata { Value = tierDispDesc, Name = "Display", Key = "OMS" });
                            }
                        }
                        
                    }
                }
                catch (Exception ex)
                {
                    log.Error(string.Format("Could not retrieve OMS tier data for customerId = {0}", profile.ProfileInternalId), ex);
                }
                return metadata;
            }
        }

        /// <summary>
        /// Reads up to 100 active hosts linked to any profile in the customer's global group, and
        /// turns each host into five entries under Key "Host".
        /// </summary>
        public List<ProfileMetadata> LoadGardelioOneMoreStayHostInformation(Profile profile)
        {
            using (var cmd = new SqlCommand())
            {
                cmd.Connection = connection;
                cmd.CommandText = @"select top 100 h.* from host h with (nolock)
join host_customer c with (nolock) on h.id=c.host_id
join OMS_Host_customer_gp_profile gp WITH(NOLOCK) on h.id=gp.host_id
join Global_Profile_Mapping pm WITH(NOLOCK) on pm.GroupID=gp.GroupID
where c.Active=1
and pm.CustomerID=@customerId";
                cmd.Parameters.Add(new SqlParameter("@customerId", profile.ProfileInternalId));

                var metadata = new List<ProfileMetadata>();
                try
                {
                    lock (connection)
                    {
                        using (var rdr = cmd.ExecuteReader())
                        {
                            while (rdr.Read())
                            {
                                var fname = GetStringOrNull(rdr, "first_name");
                                var lname = GetStringOrNull(rdr, "last_name");

                                // string.Format renders a null name part as empty, so a missing
                                // first name leaves a leading space.
                                var hostName = new ProfileMetadata { Value = string.Format("{0} {1}", fname, lname), Name = "Host", Key = "Host" };
                                // The email and chat link are stored as ready-made HTML anchors;
                                // the phone and SMS numbers stay plain text.
                                var hostEmail = new ProfileMetadata { Name = "Email Address", Key = "Host", Value = HackyStringToMailTo(GetStringOrNull(rdr, "email")) };
                                var hostPhone = new ProfileMetadata { Name = "Phone Number", Key = "Host", Value = GetStringOrNull(rdr, "telephone") };
                                var hostSms = new ProfileMetadata { Name = "SMS Number", Key = "Host", Value = GetStringOrNull(rdr, "sms_digits") };
                                var hostChatLink = new ProfileMetadata { Name = "Chat Link", Key = "Host", Value = HackyStringToUrl(GetStringOrNull(rdr, "chat_url")) };

                                metadata.Add(hostName);
                                metadata.Add(hostEmail);
                                metadata.Add(hostPhone);
                                metadata.Add(hostSms);
                                metadata.Add(hostChatLink);
                            }
                        }

                    }
                }
                catch (Exception ex)
                {
                    log.Error(string.Format("Could not retrieve OMS host data for customerId = {0}", profile.ProfileInternalId), ex);
                }
                return metadata;
            }
        }

        /// <summary>
        /// Wraps the URL in an anchor that opens in a new tab, using the URL as both target and
        /// text. Null or empty input gives "".
        /// </summary>
        private static string HackyStringToUrl(string url)
        {
            return !string.IsNullOrEmpty(url) ? string.Format("<a target=\"_blank\" href=\"{0}\">{0}</a>", url) : string.Empty;
        }

        /// <summary>
        /// Builds the same kind of anchor with a mailto: link; null or empty input gives "".
        /// </summary>
        private static string HackyStringToMailTo(string email)
        {
            return !string.IsNullOrEmpty(email) ? string.Format("<a target=\"_blank\" href=\"mailto:{0}\">{0}</a>", email) : string.Empty;
        }
        #endregion

        #region Reservation search functions
        /// <summary>
        /// Runs usp_SearchReservations with every filter passed through as given and maps each row
        /// to a Reservation. Returns an empty list when Connect() fails.
        /// </summary>
        public List<Reservation> GetReservation(string resId, string guestId, string propertyId, DateTime? arrivalFrom, DateTime? arrivalTo, string firstName, string lastName)
        {
            var res = new List<Reservation>();
            if (Connect())
            {
                using (SqlCommand cmd = new SqlCommand("usp_SearchReservations", connection))
                {
                    cmd.CommandType = CommandType.StoredProcedure;

                    //Parameters
                    cmd.Parameters.Add(new SqlParameter("@resNumber", resId));
                    cmd.Parameters.Add(new SqlParameter("@guestID", guestId));
                    cmd.Parameters.Add(new SqlParameter("@propertyId", propertyId));
                    cmd.Parameters.Add(new SqlParameter("@arrivalFrom", arrivalFrom));
                    cmd.Parameters.Add(new SqlParameter("@arrivalTo", arrivalTo));
                    cmd.Parameters.Add(new SqlParameter("@firstName", firstName));
                    cmd.Parameters.Add(new SqlParameter("@lastName", lastName));

                    lock (connection)
                    {
                        using (SqlDataReader rdr = cmd.ExecuteReader())
                        {
                            while (rdr.Read())
                            {
                                // Every column is cast directly, so a NULL in any of them throws
                                // InvalidCastException out of the method.
                                res.Add(new Reservation
                                {
                                    ProfileInternalId = (int)rdr["CustomerID"],
                                    ProfileGlobalId = (int)rdr["GlobalCustomerId"],
                                    PMSProfileId = (string)rdr["SourceGuestID"],
                                    FirstName = (string)rdr["Firstname"],
                                    MiddleName = (string)rdr["MiddleName"],
                                    LastName = (string)rdr["LastName"],
                                    Salutation = (string)rdr["Salutation"],
                                    Title = (string)rdr["Title"],
                                    WellatoPropertyId = (string)rdr["WellatoPropertyID"],
                                    PropertyCode = (string)rdr["propertyCode"],
                                    ReservationId = (string)rdr["ReservationNumber"],
                                    Status = (string)rdr["StayStatus"],
                                    ArriveDate = (DateTime)rdr["ArrivalDate"],
                                    DepartDate = (DateTime)rdr["DepartureDate"],
                                    NumberOfAdults = (int)rdr["NumAdults"],
                                    NumberOfChildren = (int)rdr["NumChildren"],
                                    RoomNumber = (string)rdr["RoomCode"],
                                    RoomType = (string)rdr["RoomTypeCode"],
                                    RateType = (string)rdr["RateType"],
                                    RoomRevenue = (decimal)rdr["RoomRevenue"],
                                    OtherRevenue = (decimal)rdr["OtherRevenue"],
                                    TotalRevenue = (decimal)rdr["TotalRevenue"],
                                    ResCreationDate = (DateTime)rdr["ResCreationDate"],
                                    SourceOfBusiness = (string)rdr["SourceOfBusiness"],
                                    MarketSegment = (string)rdr["MarketSeg"],
                                    StayNights = (int)rdr["StayNights"],
                                    ReservationAgent = (string)rdr["ResAgent"],
                                    CheckinAgent = (string)rdr["CheckinAgent"],
                                });
                            }
                        }
                    }
                }
            }

            return res;
        }

        #endregion

        #region Dashboard
        /// <summary>
        /// Works in two steps. First, the home configuration picked by searchId supplies a WHERE
        /// clause, and the stays that match it give customer ids. Then those customers are loaded
        /// as profiles with their next stay and RFM score. The property-code expression is the
        /// alternate code from d_Property when useAltPropertyCode is set, otherwise the stay's own
        /// code.
        /// </summary>
        public List<Profile> GetProfileBySearchId(int searchId, string wellatoPropertyId, DateTime? startDate, Wellato.EngageDAL.EngageDAL engageDal = null)
        {
            //  Get the home configuration
            var propertyCodeQuery = useAltPropertyCode ?
                "(SELECT TOP 1 ALTPropertyCode FROM d_Property p WITH(NOLOCK) WHERE p.WellatoPropertyID=s.WellatoPropertyID)"
                : "s.PropertyCode";

            // engageDal supplies the configurations, and an unknown searchId throws.
            var homeConfig = engageDal.GetHomeConfigs().FirstOrDefault(con => con.PK_Home == searchId);
            if (homeConfig == null) throw new Exception("Search\u00A0ID\u00A0not\u00A0found");

            // Build Query
            var query = ApplyHelperMapping(string.Format(
                    @"SELECT DISTINCT s.SourceGuestID, s.CustomerID, s.StayStatus, s.ArrivalDate, s.DepartureDate, s.WellatoPropertyID, pm.MembershipId, c.VIPCode
                    ,case when (CONVERT(Date,s.DepartureDate) = Convert(Date, @startDate)) then 'true' else 'false' end as Departure
                    ,case when (CONVERT(Date,s.ArrivalDate) = Convert(Date, @startDate)) then 'true' else 'false' end as Arrival
                    FROM D_CUSTOMER_STAY s WITH(NOLOCK)
                    JOIN D_CUSTOMER c WITH(NOLOCK) ON s.CustomerID = c.CustomerID
                    LEFT JOIN dbo.PMS_PROFILE_MAPPING ppm WITH(NOLOCK) ON c.PK_Profiles = ppm.FK_Profiles
                    OUTER APPLY (
	                    SELECT TOP 1 [MembershipID], [MembershipLevel], [ProgramCode], [RecordStatus]
	                    FROM (
		                    SELECT
			                    pm.[MembershipID],
			                    pm.[MembershipLevel],
			                    pm.[ProgramCode],
			                    pm.[RecordStatus],
			                    2 AS [Priority]
		                    FROM dbo.PMS_PROFILE_MAPPING ppm WITH(NOLOCK)
			                    JOIN dbo.PMS_Memberships pm WITH(NOLOCK)
			                    ON pm.FK_Profiles = ppm.FK_Profiles
		                    WHERE ppm.FK_GlobalProfile = c.PK_Profiles AND pm.RecordStatus = 'Active'
	                    UNION ALL
		                    SELECT
			                    p.LoyaltyMemberID AS [MembershipID],
			                    d.[MembershipLevel],
			                    m.MemberType AS [ProgramCode],
			                    CASE WHEN d.MemberShipStatus = 1 THEN 'Active' ELSE 'Inactive' END AS [RecordStatus],
			                    1 AS [Priority]
		                    FROM dbo.[Profile] p WITH(NOLOCK)
			                    JOIN ProfileLoyaltyDetail d WITH(NOLOCK)
			                    ON p.ID = d.ProfileID
			                    JOIN MemberShips m WITH(NOLOCK)
			                    ON p.ID = m.profileid
		                    WHERE p.ID = c.ProfileID AND d.MemberShipStatus = 1
	                    ) ms
	                    ORDER BY [Priority], [ProgramCode]
                    ) pm
                    WHERE {1}", wellatoPropertyId, homeConfig.CountQuery));

            // Run query
            var customerIds = new List<int>();
            if (Connect())
            {
                using (SqlCommand cmd = new SqlCommand(query, connection))
                {
                    // @startDate and the property id feed the helper conditions that
                    // ApplyHelperMapping expanded inside the configured WHERE clause.
                    cmd.Parameters.Add(new SqlParameter("@startDate", startDate));
                    cmd.Parameters.Add(new SqlParameter("@WellatoPropertyID", wellatoPropertyId));
                    lock (connection)
                    {
                        using (SqlDataReader rdr = cmd.ExecuteReader())
                        {
                            while (rdr.Read())
                            {
                                // DISTINCT covers whole rows, so a customer with several matching
                                // stays appears several times. The repeats do no harm in the IN
                                // list below.
                                customerIds.Add((int)rdr["CustomerID"]);
                            }
                        }
                    }
                }
            }
            // No matching customer returns null, not an empty list.
            if (!customerIds.Any()) return null;

            // The ids are ints read back from the database and are joined straight into the IN
            // list, and {1} inserts the chosen property-code expression. The stay apply picks the
            // earliest-arriving stay that departs on or after @startDate, which becomes NextStay.
            // The RFM apply takes the score with the lowest GlobalRanking, where the customer's
            // own score counts as rank 1.
            var profileQuery = string.Format(
              @"with customer_search as (
                          SELECT
                            c.CustomerId,
                            m.GroupID,
                            SourceGuestID,
                            ExternalProfileID2,
                            FirstName,
                            MiddleName,
                            LastName,
                            Salutation,
                            Company,
                            Title,
                            Address1,
                            Address2,
                            City,
                            StateProvinceCode,
                            ZipCode,
                            CountryCode,
                            PhoneNumber,
                            CellPhoneNumber,
                            case when ltrim(rtrim(Email)) = '' then NULL else ltrim(rtrim(Email)) end as Email,
                            EmailStatus,
                            VIPCode,
		                    Languages as LanguageCode,
		                    DOB,
                            c.UpdateDate,
                            IsNull(monetary, 0) as Monetary,
                            IsNull(frequency, 0) as Frequency,
                            IsNull(recency, 0) as Recency,
                            IsNull(total_stay_nights, 0) as TotalNights,
                            pm.[MembershipID],
                            pm.[ProgramCode],
                            pm.[MembershipLevel],
                            pm.[RecordStatus],
                            s.*,
                            rfmv.RFMScore
                          FROM dbo.D_CUSTOMER c with (nolock)
		                    left join dbo.D_CUSTOMER_PROFILE as pro with (nolock) ON c.CustomerID = pro.CustomerID
                            left join customer_rfm rfm with (nolock) on c.CustomerId = rfm.customer_id
                            LEFT JOIN Global_Profile_Mapping m WITH(NOLOCK) ON c.CustomerID = m.CustomerID
		                    OUTER APPLY (
			                    SELECT TOP 1
					                p.LoyaltyMemberID AS [MembershipID],
					                d.[MembershipLevel],
					                m.MemberType AS [ProgramCode],
					                CASE WHEN d.MemberShipStatus = 1 THEN 'Active' ELSE 'Inactive' END AS [RecordStatus]
				                FROM dbo.[Profile] p WITH(NOLOCK)
					                JOIN ProfileLoyaltyDetail d WITH(NOLOCK)
					                ON p.ID = d.ProfileID
					                JOIN MemberShips m WITH(NOLOCK)
					                ON p.ID = m.profileid
				                WHERE p.ID = c.ProfileID AND d.MemberShipStatus = 1
			                    ORDER BY [ProgramCode]
		                    ) pm
		                    outer apply (
			                    select top 1
			                    s.WellatoPropertyID, {1} as PropertyCode, s.ReservationNumber, s.StayStatus, ArrivalDate, DepartureDate, TotalPersons, 
                                RoomTypeCode, RateType, RoomRevenue, OtherRevenue, TotalRevenue, SourceOfBusiness, MarketSeg, MarketSubSeg, CompanyName, GroupName
                                ,case when Cast(DepartureDate as Date) < Cast(@startDate as Date) then 'Past' else case when Cast(ArrivalDate as Date) > Cast(@startDate as Date) then case when Cast(ArrivalDate as Date) < Cast(DateAdd(day, 5, @startDate) as Date) then 'Pending' else 'Future' end else 'Current' end end as StayType
			                    from d_customer_stay s With(Nolock)
			                    where s.CustomerId = c.CustomerId
			                    and DepartureDate>=Convert(Date,@startDate)
			                    order by ArrivalDate
		                    ) s
                            OUTER APPLY (
								SELECT TOP 1 RFMScore
								FROM (
									SELECT RFMScore, 1 AS GlobalRanking
									FROM Customer_RFM_Score WITH(NOLOCK)
									WHERE OriginalCustomerID = c.CustomerId

									UNION

									SELECT R.RFMScore, G.GlobalRanking
									FROM Global_Profile_Mapping M WITH(NOLOCK)
									JOIN Global_Profile_Mapping G WITH(NOLOCK) ON M.GroupID = G.GroupID
									JOIN Customer_RFM_Score R WITH(NOLOCK) ON G.CustomerID = R.OriginalCustomerID
									WHERE M.CustomerID = c.CustomerId
								) R
								ORDER BY GlobalRanking
							) rfmv
                          WHERE
                            c.CustomerId in ({0})
                          )
                          SELECT ISNULL(m.CustomerID, c.CustomerID) AS GlobalCustomerId, c.*
                          FROM customer_search c
                            left JOIN Global_Profile_Mapping m WITH(NOLOCK) ON c.GroupID = m.GroupID AND m.GlobalRanking = 1
                          ORDER BY c.LastName, c.FirstName", string.Join(",", customerIds), propertyCodeQuery);

            // If this second Connect() fails, the method returns null.
            if (this.Connect())
            {
                using (SqlCommand cmd = new SqlCommand(profileQuery, this.connection))
                {
                    cmd.Parameters.Add(new SqlParameter("@startDate", startDate));
                    lock (this.connection)
                    {
                        using (var rdr = cmd.ExecuteReader())
                        {
                            // ToList runs inside the using blocks because LoadProfiles is lazy. At
                            // most 1000 profiles come back, ordered by last name and then first
                            // name, with NextStay filled because collectStayData defaults to true.
                            return this.LoadProfiles(rdr, 1000).ToList();
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Builds a one-row SELECT with two columns per home config, ordered by PK_Home. NameCount
        /// wraps CountQuery in a distinct-customer count over stays. NameConditional wraps
        /// ConditionalCountQuery the same way, or is select null when there is none. For example,
        /// Name "Arrivals" without a conditional query gives (select count(distinct s.CustomerId)
        /// ... where CountQuery) as 'ArrivalsCount',(select null) as 'ArrivalsConditional'. Helper
        /// tokens are expanded last.
        /// </summary>
        public static string AssembleQuery(List<HomeConfig> configs)
        {
            return ApplyHelperMapping(string.Format("select {0}",
                string.Join(",", configs
                    .OrderBy(config => config.PK_Home)
                    .Select(config => string.Format(
                         "({0}{1}) as '{2}',({5}{3}) as '{4}'",
                     @"select count(distinct s.CustomerId) from d_customer_stay s With(Nolock) join d_customer c With(Nolock) on s.CustomerID=c.CustomerID left join dbo.PMS_PROFILE_MAPPING AS ppm With(Nolock) ON c.PK_Profiles = ppm.FK_Profiles where ",
                     config.CountQuery,
                     config.Name + "Count",
                     string.IsNullOrEmpty(config.ConditionalCountQuery) ? "select null" : config.ConditionalCountQuery,
                     config.Name + "Conditional",
                     string.IsNullOrEmpty(config.ConditionalCountQuery) ? string.Empty : "select count(distinct s.CustomerId) from d_customer_stay s With(Nolock) join d_customer c With(Nolock) on s.CustomerID=c.CustomerID left join dbo.PMS_PROFILE_MAPPING AS ppm With(Nolock) ON c.PK_Profiles = ppm.FK_Profiles where ")))));
        }

        private static string ApplyHelperMapping(string query)
        {
            // Add in some helper mappings.
            var helperText = new Dictionary<string, string>();
            // True when @startDate's date falls between the arrival and departure dates, both
            // inclusive, and the stay status is not 'C'.
            helperText.Add("&HasStayDuringDate", "not (Convert(Date,@startDate) > CONVERT(Date,DepartureDate) or Convert(Date,@startDate) < Convert(Date,ArrivalDate)) and StayStatus <> 'C'");
            // True for a stay at the requested property whose status is not 'C'.
            helperText.Add("&HasStayAtProperty", "s.WellatoPropertyID=@wellatoPropertyId and s.StayStatus <> 'C'");
            foreach (var helper in helperText)
            {
                // Replace Ampersands with real code
                query = query.Replace(helper.Key, helper.Value);
            }

            return query;
        }

        /// <summary>
        /// Runs the assembled count query for one property and turns its row into one
        /// DashboardBlock per home config.
        /// </summary>
        public DashboardSummary GetPropertySummary(string wellatoPropertyId, DateTime? startDate, DateTime? endDate, Wellato.EngageDAL.EngageDAL engageDal = null)
        {
            var output = new DashboardSummary();
            output.DashboardBlocks = new List<DashboardBlock>();


            //  Get the banner configuration
            var query = string.Empty;
            var homeConfigs = new List<HomeConfig>();
            homeConfigs = engageDal.GetHomeConfigs();
            if (homeConfigs.Any())
            {
                query += AssembleQuery(homeConfigs);
            }

            // Without home configs there is no query, and the summary stays empty.
            if (query != string.Empty && Connect())
            {
                using (SqlCommand cmd = new SqlCommand(query, connection))
                {
                    // A null startDate means the current date and time.
                    cmd.Parameters.Add(new SqlParameter("@startDate", startDate != null ? startDate : DateTime.Now));
                    cmd.Parameters.Add(new SqlParameter("@wellatoPropertyId", wellatoPropertyId));
                    lock (connection)
                    {
                        using (SqlDataReader rdr = cmd.ExecuteReader())
                        {
                            // Replaces the empty list set above. If the read fails, LoadHomeInfo
                            // logs the error and returns the blocks built so far.
                            output.DashboardBlocks = this.LoadHomeInfo(rdr, homeConfigs);
                        }
                    }
                }
            }
            return output;
        }


        /// <summary>
        /// Holds the columns of the first GetProfileBySearchId query plus StayNights, with
        /// Departure and Arrival as booleans instead of the 'true'/'false' text that query emits.
        /// </summary>
        public class PropertySummaryResults
        {
            public string SourceGuestID { get; set; }
            public int CustomerID { get; set; }
            public string StayStatus { get; set; }
            public DateTime ArrivalDate { get; set; }
            public DateTime DepartureDate { get; set; }
            public string WellatoPropertyID { get; set; }
            public string MembershipId { get; set; }
            public string VIPCode { get; set; }
            public bool Departure { get; set; }
            public bool Arrival { get; set; }
            public int StayNights { get; set; }
        }


        /// <summary>
        /// Returns amount as a percentage of count, rounded to a whole number with banker's
        /// rounding; count 40 and amount 10 give 25. An amount of 0 returns 0 even when count is 0.
        /// </summary>
        private static double SmartRound(int count, int amount)
        {
            if (amount == 0) return 0;
            return Math.Round((((double)amount / (double)count) * 100));
        }

        /// <summary>
        /// Normally reads a single row, in which each config's count and conditional count become
        /// one block. ConditionalAmount falls back to the count, Percent is 0 without a conditional
        /// count, and HideProgress is set when the config has no ConditionalLabel.
        /// </summary>
        private List<DashboardBlock> LoadHomeInfo(SqlDataReader reader, List<HomeConfig> homeConfig)
        {
            var output = new DashboardSummary();
            output.DashboardBlocks = new List<DashboardBlock>();
            try
            {
                while (reader.Read())
                {
                    foreach (var home in homeConfig)
                    {
                        // Reads the NameCount and NameConditional aliases that AssembleQuery wrote
                        // for the same config.
                        var count = LoadHomeAmount(home.Name + "Count", reader);
                        var conditionalCount = LoadHomeAmount(home.Name + "Conditional", reader);
                        output.DashboardBlocks.Add(new DashboardBlock()
                        {
                            SearchId = home.PK_Home.ToString(),
                            Name = home.Name,
                            Amount = (double)count.Value,
                            ConditionalAmount = conditionalCount ?? count.Value,
                            Icon = home.Icon,
                            ProgressText = home.ConditionalLabel,
                            HideProgress = string.IsNullOrEmpty(home.ConditionalLabel),
                            Percent = conditionalCount.HasValue ? SmartRound(count.Value, conditionalCount.Value) : 0,
                            ToolTip = home.ToolTip,
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(string.Format("Could not load Home Dashboard. {0}", ex));
            }
            return output.DashboardBlocks;
        }

        /// <summary>
        /// Only int values are returned. NULL, such as from select null, and any other type give
        /// null.
        /// </summary>
        private static int? LoadHomeAmount(string name, SqlDataReader rdr)
        {
            var rawValue = rdr[name];
            if (rawValue == DBNull.Value) return null;
            if (rawValue is int) return (int)rawValue;

            return null;
        }

        #endregion

        /// <summary>
        /// NULL becomes null. A non-string value makes the cast throw, and a missing column throws
        /// IndexOutOfRangeException.
        /// </summary>
        private static string GetStringOrNull(SqlDataReader rdr, string columnName)
        {
            return rdr[columnName] != DBNull.Value ? (string)rdr[columnName] : null;
        }
        
        public List<string> GetIconList(string sourceGuestId)
        {
            var output = new List<string>();
            if (Connect())
            {
                using (SqlCommand cmd = new SqlCommand("usp_GetIconsForCustomer", connection))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@customerId", sourceGuestId));
                    lock (connection)
                    { 
                        using (SqlDataReader rdr = cmd.ExecuteReader())
                        {
                            while (rdr.Read())
                            {
                                output.Add((string)rdr["iconByte"]);
                            }
                        }
                    }
                }
            }
            return output;
        }

        /// <summary>
        /// Looks the guest up by reservation id when one is given, else by CRM profile id, else by
        /// source profile id. Each of up to 20 profiles is converted into the guest-info DTOs. No
        /// EngageDAL is passed, so no guest summaries are loaded.
        /// </summary>
        public List<TravelClickGuestInfo> GetTCProfile(string crmProfileId, string wellatoPropertyId, string sourceProfileId, string reservationId)
        {
            var combined = new List<TravelClickGuestInfo>();
            // Identifier2 names the id source: "Internal" for a CRM id, "PMS" for a source id, and
            // null for reservation searches.
            foreach (var profile in this.GetProfile(new SearchCriteria
            {
                GlobalProfile = true,
                Type = reservationId != null ? GuestSearchType.Reservation : GuestSearchType.ProfileId,
                Identifier1 = reservationId != null ? reservationId : crmProfileId != null ? crmProfileId : sourceProfileId,
                Identifier2 = reservationId != null ? null : crmProfileId != null ? "Internal" : "PMS",
                Identifier3 = null,
                ResultsLimit = 20
            }, fullProfiles: true, verbose: false))
            {
                // The global id is exposed with type "CRM". The email is the first active,
                // non-empty one, and country and state fill both the code and the name fields.
                combined.Add(new TravelClickGuestInfo
                {
                    uniqueId = new TCId
                    {
                        id = profile.ProfileGlobalId.ToString(),
                        type = "CRM",
                    },
                    profile = new TCProfile
                    {
                        customer = new TCCustomer
                        {
                            givenName = profile.FirstName,
                            surName = profile.LastName,
                            namePrefix = profile.Salutation,
                            nameSuffix = null,
                            title = profile.Title,
                            email = profile.EmailAddresses.FirstOrDefault(x => x.RecordStatus == ProfileStatus.Active && !string.IsNullOrEmpty(x.EmailAddress))?.EmailAddress,
                            telephone = profile.PhoneNumbers.Select(x => new TCPhone { phoneNumber = x.Phone, phoneUseType = x.PhoneType }).ToList(),
                            address = profile.Addresses.Select(x => new TCAddress
                            {
                                addressLine1 = x.Address1,
                                addressLine2 = x.Address2,
                                cityName = x.City,
                                countryCode = x.Country,
                                countryName = x.Country,
                                postalCode = x.PostalCode,
                                stateCode = x.State,
                                stateName = x.State,
                            }).ToList(),
                        }
                    }
                });
            }
            
            return combined;
        }
        

        /// <summary>
        /// Calls ecx_UpdatePromptContactInfo to store a prompt response as contact data, and
        /// returns the procedure's integer property id as text through the out parameter. The out
        /// value stays null when Connect() fails, and any exception is wrapped in a new Exception.
        /// </summary>
        public void UpdateCustomerContact(Response itm, int pkResponse, out string wellatoPropertyId)
        {
            wellatoPropertyId = null;
            try
            {
                log.DebugFormat("UpdateContactMethod (norreRio): {0}, {1}", itm.WellatoProfileId.ToString(), pkResponse);

                if (Connect())
                {
                    using (SqlCommand cmd = new SqlCommand("ecx_UpdatePromptContactInfo", connection))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        // Output-only Int parameter whose value is read after ExecuteNonQuery.
                        var propParam = new SqlParameter("@wellatoPropertyId", SqlDbType.Int, 0, ParameterDirection.Output, false, 0, 0, null, DataRowVersion.Current, null);

                        cmd.Parameters.AddWithValue("@CustomerId", itm.WellatoProfileId);
                        cmd.Parameters.AddWithValue("@PMSProfileID", itm.PMSProfileId);
                        cmd.Parameters.AddWithValue("@PK_Response", pkResponse);
                        cmd.Parameters.AddWithValue("@PromptCollects", itm.Prompt.Collects);
                        cmd.Parameters.AddWithValue("@ResponseValue", itm.Value);
                        cmd.Parameters.Add(propParam);

                        // A parameter whose Value is null is not sent at all, so nulls are turned
                        // into DBNull to pass as SQL NULL.
                        foreach (SqlParameter p in cmd.Parameters)
                        {
                            if (p.Value == null) p.Value = DBNull.Value;
                        }

                        cmd.ExecuteNonQuery();
                        // The cast needs the procedure to set the output. A NULL output makes it
                        // throw, and the catch wraps that exception.
                        wellatoPropertyId = ((int)propParam.Value).ToString();
                    }
                }
            }
            catch (Exception e)
            {
                throw new Exception("Error in ContactSynch(norreRio): ", e);
            }
        }


        /// <summary>
        /// GroupInfo lists the group's properties and is searched by property id to find brands.
        /// CurrentGroupInfo supplies the property id, group id, brand and date format that the
        /// searches use.
        /// </summary>
        public class GroupPropertyInfo
        {
            public List<GroupInfo> GroupInfo { get; set; }
            public GroupInfo CurrentGroupInfo { get; set; }
        }
    }
}
