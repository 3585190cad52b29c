/*
 * Seeds a fixed set of guests, stays, memberships, contact and revenue rows into the warehouse
 * database with plain SqlClient commands, then checks GuestProfileDAL and DalveFenDAL against
 * those rows. xUnit builds GuestWarehouseRows once for the test class. Its constructor first
 * deletes every row in the tests' id ranges, then inserts properties, customers and stays dated
 * relative to one captured Today, so expected counts and orders stay the same from run to run.
 * Each test gets its own GuestProfileDAL and EngageDAL, released in Dispose. The tests cover
 * searches, summaries, dashboard counters, reservations, icons and contact updates, and the
 * contact updates write to both the warehouse and the DalveFen database.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Wellato.EngageDAL;
using Wellato.ProfileDAL;
using Wellato.ProfileLib;
using Wellato.PromptLib;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Guests, stays, memberships and contact data of the norreRio guest warehouse, inserted through the
    /// SQL Server replacement, that the GuestProfileDAL and DalveFenDAL tests read. Ids of these tests:
    /// customers 1101-1105, PMS profiles 1201-1205, properties '1701'/'1702', reservations 1501-1510,
    /// responses 1901-1902. Rows left by an earlier run are deleted first.
    /// </summary>
    public class GuestWarehouseRows
    {
        /// <summary>
        /// Connection strings of the three databases the tests use: the guest warehouse, the engage
        /// configuration and DalveFen, all on one local SQL Server instance with encryption off.
        /// The DAL constructors and Row take them unchanged.
        /// </summary>
        public const string NorreRio = "Data Source=127.0.0.1,1433;Initial Catalog=norreRio;User ID=sa;Password=stand-in;Encrypt=False";
        public const string Engage = "Data Source=127.0.0.1,1433;Initial Catalog=engage;User ID=sa;Password=stand-in;Encrypt=False";
        public const string DalveFen = "Data Source=127.0.0.1,1433;Initial Catalog=DalveFen;User ID=sa;Password=stand-in;Encrypt=False";
        /// <summary>
        /// Read once when the type initializes, so the seeded dates and every date-based
        /// expectation refer to the same day, even when a test runs after midnight.
        /// </summary>
        public static readonly DateTime Today = DateTime.Today;

        /// <summary>
        /// Runs once per test class, as an xUnit class fixture. Every delete runs before any
        /// insert, so leftovers from an interrupted run cannot collide with the keys inserted
        /// below. Prompt_Contact_Updates and PromptContactInfo are cleared for responses 1901-1902,
        /// the ids the contact-update tests pass.
        /// </summary>
        public GuestWarehouseRows()
        {
            using (var db = new SqlConnection(NorreRio))
            {
                db.Open();
                // The range conditions cover customers 1101-1105 even though 1104 is never
                // inserted. Stay rows are matched by reservation key or by customer, so a leftover
                // of either kind is removed.
                foreach (var delete in new[]
                {
                    "DELETE FROM D_CUSTOMER WHERE CustomerID BETWEEN 1101 AND 1105",
                    "DELETE FROM D_CUSTOMER_PROFILE WHERE CustomerID BETWEEN 1101 AND 1105",
                    "DELETE FROM Global_Profile_Mapping WHERE CustomerID BETWEEN 1101 AND 1105",
                    "DELETE FROM d_customer_stay WHERE PK_Reservations BETWEEN 1501 AND 1510 OR CustomerID BETWEEN 1101 AND 1105",
                    "DELETE FROM D_CUSTOMER_STAY_ACTIVITIES WHERE CustomerId BETWEEN 1101 AND 1105",
                    "DELETE FROM PMS_SpecialRequests WHERE FK_Profiles BETWEEN 1201 AND 1205 OR FK_Reservations BETWEEN 1501 AND 1510",
                    "DELETE FROM PMS_ProfilePolicies WHERE FK_Profiles BETWEEN 1201 AND 1205",
                    "DELETE FROM email_subscription_status WHERE email_id BETWEEN 1101 AND 1105",
                    "DELETE FROM eFolio_CustomerRevenue_Summary_Conversion WHERE CustomerId BETWEEN 1101 AND 1105",
                    "DELETE FROM customer_rfm WHERE customer_id BETWEEN 1101 AND 1105",
                    "DELETE FROM Customer_RFM_Score WHERE OriginalCustomerID BETWEEN 1101 AND 1105",
                    "DELETE FROM PMS_PROFILE_MAPPING WHERE FK_Profiles BETWEEN 1201 AND 1205",
                    "DELETE FROM PMS_Memberships WHERE FK_Profiles BETWEEN 1201 AND 1205",
                    "DELETE FROM Memberships WHERE FK_CustomerId BETWEEN 1101 AND 1105",
                    "DELETE FROM Profile WHERE ID BETWEEN 1301 AND 1305",
                    "DELETE FROM ProfileLoyaltyDetail WHERE ProfileID BETWEEN 1301 AND 1305",
                    "DELETE FROM D_Customer_Cluster WHERE CustomerId BETWEEN 1101 AND 1105",
                    "DELETE FROM D_CUSTOMER_CLUSTER_SETUP WHERE Id = 1101",
                    "DELETE FROM L_Guest_Icons WHERE ProgramCode = 'HX1'",
                    "DELETE FROM D_Property WHERE WellatoPropertyID IN ('1701', '1702')",
                    "DELETE FROM Prompt_Contact_Updates WHERE PK_Response BETWEEN 1901 AND 1902",
                })
                    Exec(db, delete);

                // Two properties with different currencies. 1701 (EUR) is the desk's property and
                // supplies DefaultCurrency. 1702 (GBP) holds one future stay of 1101 and the only
                // stay of 1105, which is the property the contact update is expected to return.
                Exec(db, "INSERT INTO D_Property (WellatoPropertyID, PropertyCode, ALTPropertyCode, PropertyName, CurrencyCode, IsCorporateProperty) VALUES (@p0, @p1, @p2, @p3, @p4, 0)",
                    "1701", "NORD", "NRD", "Nordic Harbour", "EUR");
                Exec(db, "INSERT INTO D_Property (WellatoPropertyID, PropertyCode, ALTPropertyCode, PropertyName, CurrencyCode, IsCorporateProperty) VALUES (@p0, @p1, @p2, @p3, @p4, 0)",
                    "1702", "FJEL", "FJL", "Fjell Lodge", "GBP");

                // The contact fields are picked per search test. 1101 has a formatted main phone
                // and a leap-day birthday. 1102 has only a mobile number and VIP code V2, making
                // it the one VIP in house. 1103 has no e-mail, so its profile has none. 1105 has
                // an old address that the contact update replaces.
                Customer(db, 1101, 1201, 1301, "PX-1101", "Ingrid", "Holmqvist", "ingrid.holmqvist@example.test", "(555) 010-1101", null, null, "1980-02-29", "11011");
                Customer(db, 1102, 1202, 1302, "PX-1102", "Oskar", "Lindqvist", "oskar.lindqvist@example.test", null, "555-010-1102", "V2", null, "11022");
                Customer(db, 1103, 1203, 1303, "PX-1103", "Greta", "Sundqvist", null, "555 010 1103", null, null, null, "11033");
                Customer(db, 1105, 1205, 1305, "PX-1105", "Nils", "Bergqvist", "nils.old@example.test", null, null, null, null, "11055");
                // Only 1101 gets a global profile mapping, as group 1101 with ranking 1.
                Exec(db, "INSERT INTO Global_Profile_Mapping (CustomerID, GroupID, GlobalRanking) VALUES (@p0, @p1, 1)", 1101, 1101);

                // Ingrid: a past stay, arriving today, a future stay elsewhere and a cancelled one.
                Stay(db, 1501, 1101, "PX-1101", "1701", "R-1501", "O", Today.AddDays(-60), Today.AddDays(-57), 600m);
                // Take Today as day 0. 1502 arrives on day 0 and departs on day 2, so it is the
                // current stay. 1503 at 1702 runs from day 40 to day 42. 1504 has status C and
                // zero revenue: the banners leave it out, but history and reservation search still
                // list it.
                Stay(db, 1502, 1101, "PX-1101", "1701", "R-1502", "R", Today, Today.AddDays(2), 400m);
                Stay(db, 1503, 1101, "PX-1101", "1702", "R-1503", "R", Today.AddDays(40), Today.AddDays(42), 500m);
                Stay(db, 1504, 1101, "PX-1101", "1701", "R-1504", "C", Today.AddDays(10), Today.AddDays(12), 0m);
                // Oskar in house (VIP), Greta departing today, Nils stayed last month at 1702.
                Stay(db, 1505, 1102, "PX-1102", "1701", "R-1505", "I", Today.AddDays(-1), Today.AddDays(2), 300m);
                // 1505 runs from day -1 to day 2, the 3 nights asserted later. 1506 departs on day
                // 0, and 1507 ran from day -30 to day -28 at 1702. For the 1701 dashboard on day
                // 0, 1502, 1505 and 1506 make three in house, 1502 is the one arrival and 1506 the
                // one departure.
                Stay(db, 1506, 1103, "PX-1103", "1701", "R-1506", "I", Today.AddDays(-3), Today, 450m);
                Stay(db, 1507, 1105, "PX-1105", "1702", "R-1507", "O", Today.AddDays(-30), Today.AddDays(-28), 200m);

                // An activity tied to the past stay 1501, dated the day after its arrival; it is
                // the single entry expected in ActivityHistory.
                Exec(db, "INSERT INTO D_CUSTOMER_STAY_ACTIVITIES (CustomerId, SourceStayId, WellatoPropertyID, ActivityName, ActivityDescription, StartDate) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)",
                    1101, 1501, "1701", "Sauna", "Evening sauna", Today.AddDays(-59));
                // One request hangs on PMS profile 1201 and the next one only on reservation 1502.
                // The summary and bulk tests expect both among customer 1101's preferences.
                Exec(db, "INSERT INTO PMS_SpecialRequests (FK_Profiles, FK_Reservations, RequestType, RequestCode, RequestComments) VALUES (@p0, NULL, @p1, @p2, @p3)",
                    1201, "PREF", "Bed Type", "King");
                Exec(db, "INSERT INTO PMS_SpecialRequests (FK_Profiles, FK_Reservations, RequestType, RequestCode, RequestComments) VALUES (NULL, @p0, @p1, @p2, @p3)",
                    1502, "SPEC", "Room Location", "High Floor");
                // One policy on profile 1201, started a year back; it is the single
                // ProfilePolicies entry expected.
                Exec(db, "INSERT INTO PMS_ProfilePolicies (FK_Profiles, FK_PolicyTypes, AttributeName, IntegerValue, StringValue, StartDate) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)",
                    1201, 1, "Privacy", 1, "Opt in", Today.AddDays(-365));
                // Two mailing-list rows for the same address, one subscribed and one not. Both are
                // expected in the subscriptions list, NEWS before OFFERS.
                Exec(db, "INSERT INTO email_subscription_status (email_id, email_address, mailing_list_id, mailing_list_code, mailing_list_name, is_subscribed) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)",
                    1101, "ingrid.holmqvist@example.test", (short)1, "NEWS", "Newsletter", true);
                Exec(db, "INSERT INTO email_subscription_status (email_id, email_address, mailing_list_id, mailing_list_code, mailing_list_name, is_subscribed) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)",
                    1101, "ingrid.holmqvist@example.test", (short)2, "OFFERS", "Offers", false);
                // Lifetime revenue in two currencies for 1101. RFMData is expected to be keyed by
                // currency, with 1000 under EUR and 430.5 under GBP.
                Exec(db, "INSERT INTO eFolio_CustomerRevenue_Summary_Conversion (CustomerId, CurrencyCode, LTDTotalRev) VALUES (@p0, @p1, @p2)", 1101, "EUR", 1000.0);
                Exec(db, "INSERT INTO eFolio_CustomerRevenue_Summary_Conversion (CustomerId, CurrencyCode, LTDTotalRev) VALUES (@p0, @p1, @p2)", 1101, "GBP", 430.5);
                // The monetary value 1000 is what the found profile's RFM.TotalSpend is expected
                // to carry.
                Exec(db, "INSERT INTO customer_rfm (customer_id, monetary, frequency, recency, total_stay_nights) VALUES (@p0, @p1, @p2, @p3, @p4)", 1101, 1000m, 2, 57, 5);
                // A score of 0.82 is expected to appear as the RFMScore text 82/100.
                Exec(db, "INSERT INTO Customer_RFM_Score (OriginalCustomerID, RFMScore) VALUES (@p0, @p1)", 1101, 0.82);

                // Ingrid: GOLD in the PMS membership table; Oskar: PLATINUM in the loyalty tables.
                Exec(db, "INSERT INTO PMS_PROFILE_MAPPING (FK_Profiles, CustomerID, FK_GlobalProfile) VALUES (@p0, @p1, @p0)", 1201, 1101);
                // This is the PMS path. It links profile 1201 to customer 1101; FK_GlobalProfile
                // reuses @p0, so it is also 1201. It gives membership M-1101 at level GOLD,
                // started 400 days back and expiring in 300, so it is active today.
                Exec(db, "INSERT INTO PMS_Memberships (FK_Profiles, MembershipID, MembershipLevel, ProgramCode, RecordStatus, DateMembershipstarts, DateMembershipExpires) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6)",
                    1201, "M-1101", "GOLD", "HX1", "Active", Today.AddDays(-400), Today.AddDays(300));
                // This is the loyalty path. Profile 1302 is customer 1102's ProfileID
                // (loyaltyProfile in Customer). Its detail row carries PLATINUM, and the
                // Memberships row carries member id L-1102, which the member-id search finds.
                Exec(db, "INSERT INTO Profile (ID, LoyaltyMemberID) VALUES (@p0, @p1)", 1302, "L-1102");
                Exec(db, "INSERT INTO ProfileLoyaltyDetail (ProfileID, MembershipLevel, MemberShipStatus) VALUES (@p0, @p1, 1)", 1302, "PLATINUM");
                Exec(db, "INSERT INTO Memberships (FK_CustomerId, profileid, MemberID, MembershipLevel, MemberType, MemberShipStatus, MemberSinceDate) VALUES (@p0, @p1, @p2, @p3, @p4, 1, @p5)",
                    1102, 1302, "L-1102", "PLATINUM", "HX1", Today.AddDays(-900));

                // A cluster setup with id 1101 and a membership of customer 1101 in it; the
                // summary test expects that cluster marked Included.
                Exec(db, "INSERT INTO D_CUSTOMER_CLUSTER_SETUP (Id, ClusterCode, ClusterName, ClusterDesc) VALUES (@p0, @p1, @p2, @p3)", 1101, "C1101", "Sauna lovers", "Book the sauna");
                Exec(db, "INSERT INTO D_Customer_Cluster (CustomerId, ClusterCode) VALUES (@p0, @p1)", 1101, "C1101");
                // Icons for program HX1, one with no level and one for GOLD. Customer 1101 (GOLD
                // in HX1) is expected to get both; 1102 (PLATINUM in HX1, through the loyalty
                // tables) gets only the level-less one.
                Exec(db, "INSERT INTO L_Guest_Icons (Name, ProgramCode, MembershipLevel, iconByte) VALUES (@p0, @p1, NULL, @p2)", "HX1 member", "HX1", "<svg id='hx1'/>");
                Exec(db, "INSERT INTO L_Guest_Icons (Name, ProgramCode, MembershipLevel, iconByte) VALUES (@p0, @p1, @p2, @p3)", "HX1 gold", "HX1", "GOLD", "<svg id='hx1-gold'/>");
            }
            // The DalveFen database gets only its own cleanup, for the responses the contact tests
            // write there.
            using (var db = new SqlConnection(DalveFen))
            {
                db.Open();
                Exec(db, "DELETE FROM PromptContactInfo WHERE PK_Response BETWEEN 1901 AND 1902");
            }
        }

        /// <summary>
        /// Inserts one D_CUSTOMER row and its D_CUSTOMER_PROFILE row. pmsProfile goes into
        /// PK_Profiles and loyaltyProfile into ProfileID, the keys the PMS and loyalty rows refer
        /// to. dob is passed as text, and the server converts it for the DOB column. Null arguments
        /// become SQL NULL through Exec.
        /// </summary>
        static void Customer(SqlConnection db, int id, int pmsProfile, int loyaltyProfile, string pmsId, string first, string last,
            string email, string phone, string cell, string vip, string dob, string zip)
        {
            Exec(db, @"INSERT INTO D_CUSTOMER (CustomerID, SourceID, RecordStatus, PK_Profiles, ProfileID, SourceGuestID, ExternalProfileID2,
                         FirstName, LastName, Email, EmailStatus, PhoneNumber, CellPhoneNumber, VIPCode, DOB, ZipCode, City, CountryCode)
                       VALUES (@p0, 1, 1, @p1, @p2, @p3, 'PMS', @p4, @p5, @p6, 1, @p7, @p8, @p9, @p10, @p11, 'Visby', 'SE')",
                id, pmsProfile, loyaltyProfile, pmsId, first, last, email, phone, cell, vip, dob, zip);
            Exec(db, "INSERT INTO D_CUSTOMER_PROFILE (CustomerID) VALUES (@p0)", id);
        }

        static void Stay(SqlConnection db, int pk, int customer, string pmsId, string property, string resNumber, string status,
            DateTime arrival, DateTime departure, decimal revenue)
        {
            Exec(db, @"INSERT INTO d_customer_stay (PK_Reservations, CustomerID, SourceStayId, SourceGuestID, WellatoPropertyID, PropertyCode,
                         ReservationNumber, StayStatus, ArrivalDate, DepartureDate, TotalPersons, RoomTypeCode, RateType,
                         RoomRevenue, OtherRevenue, TotalRevenue, CurrencyCode)
                       VALUES (@p0, @p1, @p0, @p2, @p3, @p4, @p5, @p6, @p7, @p8, 2, 'KING', 'BAR', @p9, 0, @p9, 'EUR')",
                pk, customer, pmsId, property, property == "1701" ? "NORD" : "FJEL", resNumber, status, arrival, departure, revenue);
        }

        public static void Exec(SqlConnection db, string sql, params object[] values)
        {
            using (var cmd = new SqlCommand(sql, db))
            {
                for (int i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>The first row a query returns.</summary>
        public static object[] Row(string connectionString, string sql, params object[] values)
        {
            // Opens its own connection for the single query, so it can read any of the three
            // databases. The Assert.True fails the calling test when the query returns no row.
            // Only the first row is read, and SQL NULLs come back as DBNull.Value.
            using (var db = new SqlConnection(connectionString))
            using (var cmd = new SqlCommand(sql, db))
            {
                db.Open();
                for (int i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
                using (var rdr = cmd.ExecuteReader())
                {
                    Assert.True(rdr.Read());
                    var row = new object[rdr.FieldCount];
                    rdr.GetValues(row);
                    return row;
                }
            }
        }
    }

    /// <summary>GuestProfileDAL and DalveFenDAL against the SQL Server replacement.</summary>
    public class GuestProfileDalTests : IClassFixture<GuestWarehouseRows>, IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance of the test class for each test, so every test gets fresh
        /// DAL objects, which Dispose then releases.
        /// </summary>
        readonly GuestProfileDAL dal = new GuestProfileDAL(GuestWarehouseRows.NorreRio);
        readonly EngageDAL engage = new EngageDAL(GuestWarehouseRows.Engage);
        static readonly DateTime Today = GuestWarehouseRows.Today;

        public void Dispose()
        {
            dal.Dispose();
            engage.Dispose();
        }

        // The group of the agent's desk: the top group (it carries the shipped banner counters) at property 1701.
        static GuestProfileDAL.GroupPropertyInfo Desk()
        {
            // Group 1 at property 1701, with date format dd/MM/yyyy and brand Nordic. The found
            // profile's DateFormat and NextStay.Brand are expected to come from here, and the EUR
            // currency of 1701 to become DefaultCurrency.
            var current = new GroupInfo(1, "1701", "dd/MM/yyyy", "Nordic", "Nordic Harbour");
            return new GuestProfileDAL.GroupPropertyInfo { CurrentGroupInfo = current, GroupInfo = new List<GroupInfo> { current } };
        }

        List<Profile> Search(GuestSearchType type, string id1, string id2 = null, string id3 = null, SearchIdType? idType = null)
        {
            // Every helper search is capped at 20 results and runs with the desk group, the engage
            // DAL and Today. idType is passed through only where a test gives one.
            var search = new SearchCriteria { Type = type, Identifier1 = id1, Identifier2 = id2, Identifier3 = id3, ResultsLimit = 20 };
            return dal.GetProfile(search, true, true, Desk(), engage, Today, idType);
        }

        // ---- Profile search (usp_GetBaseProfile) ----

        [Fact]
        public void SearchByInternalAndPmsIdFindsTheGuest()
        {
            // Identifier2 names the kind of id. Internal matches the CustomerID; PMS matches the
            // SourceGuestID, which comes back as the first entry of ProfileIds.
            Assert.Equal(1101, Assert.Single(Search(GuestSearchType.ProfileId, "1101", "Internal")).ProfileInternalId);
            var byPms = Assert.Single(Search(GuestSearchType.ProfileId, "PX-1102", "PMS"));
            Assert.Equal(1102, byPms.ProfileInternalId);
            Assert.Equal("PX-1102", byPms.ProfileIds[0].Id);
        }

        [Fact]
        public void SearchByNameMatchesNamesCaseInsensitivelyWithTheUnderscoreWildcard()
        {
            // A lower-case first name and an upper-case last name both match the stored mixed-case
            // names. In _skar and Lindq_ist the underscore takes the place of one letter.
            Assert.Equal(1101, Assert.Single(Search(GuestSearchType.NameAndZip, "ingrid", "HOLMQVIST")).ProfileInternalId);
            Assert.Equal(1102, Assert.Single(Search(GuestSearchType.NameAndZip, "_skar", "Lindq_ist")).ProfileInternalId);
            // "_" stands for any name: the health check's search for "_", "_" lists guests.
            var any = dal.GetProfile(new SearchCriteria { Type = GuestSearchType.Name, Identifier1 = "_", Identifier2 = "_", ResultsLimit = 1000 }, false, false);
            // Assert.Subset checks that all four seeded customers are among the results. It is a
            // subset check because other customers in the database may also match the wildcard
            // search.
            Assert.Subset(new HashSet<int>(any.Select(p => p.ProfileInternalId)), new HashSet<int> { 1101, 1102, 1103, 1105 });
        }

        [Fact]
        public void SearchByEmailOrPhoneFindsTheGuest()
        {
            // The address is given in mixed case and is still expected to find the stored
            // lower-case address, which comes back unchanged.
            var byEmail = Assert.Single(Search(GuestSearchType.EmailOrName, null, null, "Ingrid.Holmqvist@example.test"));
            Assert.Equal(1101, byEmail.ProfileInternalId);
            Assert.Equal("ingrid.holmqvist@example.test", byEmail.EmailAddresses[0].EmailAddress);
            // Only the digits of a phone number count, on the main and the mobile number.
            Assert.Equal(1101, Assert.Single(Search(GuestSearchType.PhoneOrName, null, null, "555-010-1101")).ProfileInternalId);
            // The digits of (555) 0101102 are 5550101102, the same as those of 1102's mobile
            // 555-010-1102. Likewise 555-010-1101 matched 1101's main number (555) 010-1101.
            Assert.Equal(1102, Assert.Single(Search(GuestSearchType.PhoneOrName, null, null, "(555) 0101102")).ProfileInternalId);
            // The same searches as the factories make them.
            var byPhone = SearchCriteria.SearchByPhone("555 010 1103", null, null);
            var byReservation = SearchCriteria.SearchByReservation("R-1506");
            // The factory-made criteria get the same 20-result cap as Search and are then run
            // without a desk group or engage DAL.
            byPhone.ResultsLimit = byReservation.ResultsLimit = 20;
            Assert.Equal(1103, Assert.Single(dal.GetProfile(byPhone, true, false)).ProfileInternalId);
            Assert.Equal(1103, Assert.Single(dal.GetProfile(byReservation, true, false)).ProfileInternalId);
        }

        [Fact]
        public void SearchByReservationAndMemberIdFindsTheGuest()
        {
            // Reservation R-1506 belongs to customer 1103 and is matched as a PMS reservation
            // number.
            Assert.Equal(1103, Assert.Single(Search(GuestSearchType.Reservation, "R-1506", idType: SearchIdType.PMS)).ProfileInternalId);
            // M-1101 comes from the PMS membership table and L-1102 from the loyalty Memberships
            // table, so both sources are searched. An unknown id gives an empty list.
            Assert.Equal(1101, Assert.Single(Search(GuestSearchType.MembershipId, "M-1101")).ProfileInternalId);
            Assert.Equal(1102, Assert.Single(Search(GuestSearchType.MembershipId, "L-1102")).ProfileInternalId);
            Assert.Empty(Search(GuestSearchType.MembershipId, "M-0000"));
        }

        [Fact]
        public void FoundProfileCarriesContactDataMembershipRfmAndNextStay()
        {
            var p = Assert.Single(Search(GuestSearchType.ProfileId, "1101", "Internal"));
            Assert.Equal("Ingrid", p.FirstName);
            // DOB was inserted as the text 1980-02-29 and must come back as that leap day.
            Assert.Equal(new DateTime(1980, 2, 29), p.Birthday);
            Assert.Equal("(555) 010-1101", p.PhoneNumbers.Single().Phone);
            // The score 0.82 from Customer_RFM_Score appears as 82/100, and TotalSpend is
            // customer_rfm's monetary value of 1000.
            Assert.Equal("82/100", p.RFMScore);
            Assert.Equal(1000m, p.RFM.TotalSpend);
            Assert.Equal("dd/MM/yyyy", p.DateFormat);
            // Next stay: the earliest that departs today or later, measured from today.
            Assert.Equal("R-1502", p.NextStay.ReservationId);
            // 1501 departed before today, and 1502 departs on day 2, before 1503 on day 42, so
            // 1502 is chosen. It arrives today, which makes it Current rather than Future.
            Assert.Equal(TypeOfStay.Current, p.NextStay.StayType);
            Assert.Equal("Nordic", p.NextStay.Brand);
        }

        // ---- Guest summary (banner script, usp_GetGuestSummary) ----

        [Fact]
        public void OneFoundGuestGetsTheSummaryWithStaysMembershipsAndBanners()
        {
            var p = Assert.Single(Search(GuestSearchType.ProfileId, "1101", "Internal"));
            var stays = p.GuestSummary.StayHistory;
            // Stay history is ordered by arrival, latest first: days 40, 10, 0 and -60. The
            // cancelled 1504 is still listed.
            Assert.Equal(new[] { "R-1503", "R-1504", "R-1502", "R-1501" }, stays.Select(s => s.ReservationId).ToArray());
            Assert.Equal(new[] { TypeOfStay.Future, TypeOfStay.Future, TypeOfStay.Current, TypeOfStay.Past }, stays.Select(s => s.StayType).ToArray());
            // The status code O of 1501 is expected as the text Checked Out.
            Assert.Equal("Checked Out", stays[3].Status);

            // GOLD needs 10 nights: the 3 and 2 nights of the stays that began since the membership leave 5.
            var gold = Assert.Single(p.LoyaltyIds);
            Assert.Equal("M-1101", gold.Id);
            // The gap comes from the seeded rows: the GOLD level needs 10 nights, and the 5 nights
            // counted leave 5.
            Assert.Equal(5, gold.NightsToNextLevel);
            Assert.Equal(2, gold.LifetimeStays);

            // The shipped banners of the top group count the guest's stays that are not cancelled (temp table
            // #GuestStays), and those arriving after now.
            var banners = p.GuestSummary.BannerIcons.ToDictionary(b => b.Label, b => b.Amount);
            // Worked from the seed: 1501, 1502 and 1503 are not cancelled, which gives 3. Of
            // those, only 1503 (day 40) arrives after now, since 1502 arrived at midnight today.
            Assert.Equal("3", banners["Stays"]);
            Assert.Equal("1", banners["Upcoming"]);
        }

        [Fact]
        public void SummaryCarriesPreferencesPoliciesSubscriptionsActivitiesCurrenciesAndClusters()
        {
            var p = Assert.Single(Search(GuestSearchType.ProfileId, "1101", "Internal"));
            // The names are sorted before comparing, so the order in which the profile-level and
            // reservation-level requests come back does not matter.
            Assert.Equal(new[] { "Bed Type", "Room Location" }, p.Preferences.Select(x => x.PreferenceName).OrderBy(x => x).ToArray());
            Assert.Equal("Privacy", Assert.Single(p.ProfilePolicies).AttributeName);
            // Both lists appear, the unsubscribed OFFERS included, in mailing-list id order.
            Assert.Equal(new[] { "NEWS", "OFFERS" }, p.EmailAddresses[0].Subscriptions.Select(s => s.mailing_list_code).ToArray());
            Assert.Equal("Sauna", Assert.Single(p.GuestSummary.ActivityHistory).ActivityName);
            var rfm = p.GuestSummary.RFMData;
            Assert.Equal("EUR", rfm.DefaultCurrency); // the currency of the desk's property
            // The EUR symbol comes from SupportedCurrencies, and the GBP revenue row of 430.5
            // comes back as a decimal TotalSpend under its currency key.
            Assert.Equal("€", rfm.SupportedCurrencies["EUR"]);
            Assert.Equal(430.50m, rfm.RFMData["GBP"].TotalSpend);
            // Cluster 1101 is marked Included because customer 1101 is a member of C1101.
            Assert.True(p.Clusters.Single(c => c.Id == 1101).Included);
        }

        // ---- Bulk profiles (the base query and the six-result summary batch) ----

        [Fact]
        public void BulkProfilesReturnEveryRequestedGuestWithSummaries()
        {
            int history;
            // The out value is expected to be -1 in this call. Keying the result by internal id
            // lets each customer be checked on its own.
            var profiles = dal.GetProfiles(new List<int> { 1101, 1102, 1103 }, out history).ToDictionary(p => p.ProfileInternalId);
            Assert.Equal(-1, history);
            Assert.Equal(new[] { 1101, 1102, 1103 }, profiles.Keys.OrderBy(k => k).ToArray());
            var ingrid = profiles[1101];
            Assert.Equal("Holmqvist", ingrid.LastName);
            // The counts mirror the seed: four stays of 1101 including the cancelled one, two
            // preferences and two list subscriptions.
            Assert.Equal(4, ingrid.GuestSummary.StayHistory.Length);
            Assert.Equal(2, ingrid.Preferences.Length);
            Assert.Equal(2, ingrid.EmailAddresses[0].Subscriptions.Count);
            // In the bulk path, the EUR entry carries the revenue table's 1000 for 1101.
            Assert.Equal(1000m, ingrid.GuestSummary.RFMData.RFMData["EUR"].TotalSpend);
            Assert.Equal("M-1101", ingrid.LoyaltyIds.Single().Id);
            Assert.Equal("Sauna", Assert.Single(ingrid.GuestSummary.ActivityHistory).ActivityName);
            // 1102 has one stay, the in-house 1505.
            Assert.Equal("R-1505", profiles[1102].GuestSummary.StayHistory.Single().ReservationId);
        }

        // ---- Dashboard (home counters) and search by search id ----

        [Fact]
        public void PropertyDashboardCountsTodaysArrivalsInHouseAndDepartures()
        {
            // Worked with the 1701 stays on day 0. 1502 arrives, so Arrivals is 1. 1502, 1505 and
            // 1506 are in house, so InHouse is 3. 1505 belongs to the VIP 1102, giving
            // ConditionalAmount 1, and 1 of 3 as a whole percent is 33. 1506 departs, so
            // Departures is 1.
            var blocks = dal.GetPropertySummary("1701", Today, null, engage).DashboardBlocks.ToDictionary(b => b.Name);
            Assert.Equal(1, blocks["Arrivals"].Amount);
            Assert.Equal(3, blocks["InHouse"].Amount);
            Assert.Equal(1, blocks["InHouse"].ConditionalAmount); // VIPs in house
            Assert.Equal(33, blocks["InHouse"].Percent);
            Assert.Equal(1, blocks["Departures"].Amount);
        }

        [Fact]
        public void SearchBySearchIdReturnsTheDashboardsGuests()
        {
            // Home counters are looked up by name in the engage configuration, so the test does
            // not depend on their keys.
            var homes = engage.GetHomeConfigs().ToDictionary(h => h.Name, h => h.PK_Home);
            var arrivals = dal.GetProfileBySearchId(homes["Arrivals"], "1701", Today, engage);
            Assert.Equal(1101, Assert.Single(arrivals).ProfileInternalId);
            Assert.Equal("R-1502", arrivals[0].NextStay.ReservationId);
            var inHouse = dal.GetProfileBySearchId(homes["InHouse"], "1701", Today, engage);
            // In-house guests are expected in last-name order. The PLATINUM member 1102 comes
            // second and carries its loyalty member id L-1102.
            Assert.Equal(new[] { "Holmqvist", "Lindqvist", "Sundqvist" }, inHouse.Select(p => p.LastName).ToArray());
            Assert.Equal("L-1102", inHouse[1].LoyaltyIds.Single().Id);
            // No arrivals at 1702 today yields null rather than an empty list.
            Assert.Null(dal.GetProfileBySearchId(homes["Arrivals"], "1702", Today, engage));
        }

        // ---- Reservations, icons, TravelClick ----

        [Fact]
        public void ReservationSearchByNumberGuestPropertyDatesAndName()
        {
            // A null argument leaves its criterion unused, and a missing middle name comes back as
            // an empty string. StayNights 3 is day -1 to day 2 of 1505.
            var r = Assert.Single(dal.GetReservation("R-1505", null, null, null, null, null, null));
            Assert.Equal(1102, r.ProfileInternalId);
            Assert.Equal("Oskar", r.FirstName);
            Assert.Equal("", r.MiddleName);
            Assert.Equal(3, r.StayNights);
            // All four of 1101's reservations match its PMS id, the cancelled 1504 included.
            Assert.Equal(4, dal.GetReservation(null, "PX-1101", null, null, null, null, null).Count);
            // Arrival dates from day -1 to day 0 at 1701 take 1505 and 1502. 1506 arrived on day
            // -3 and 1504 arrives on day 10, so both are outside.
            var arrivingAt1701 = dal.GetReservation(null, null, "1701", Today.AddDays(-1), Today, null, null);
            Assert.Equal(new[] { "R-1502", "R-1505" }, arrivingAt1701.Select(x => x.ReservationId).OrderBy(x => x).ToArray());
            // Lower-case first and last names still match 1103's only reservation.
            Assert.Equal("R-1506", Assert.Single(dal.GetReservation(null, null, null, null, null, "greta", "sundqvist")).ReservationId);
        }

        [Fact]
        public void IconsFollowTheGuestsActiveMemberships()
        {
            // The level-less HX1 icon comes first, then the GOLD one.
            Assert.Equal(new[] { "<svg id='hx1'/>", "<svg id='hx1-gold'/>" }, dal.GetIconList("PX-1101").ToArray());
            Assert.Equal(new[] { "<svg id='hx1'/>" }, dal.GetIconList("PX-1102").ToArray());
            // 1103 has no membership, so it has no icon.
            Assert.Empty(dal.GetIconList("PX-1103"));
        }

        [Fact]
        public void TravelClickProfileByCrmIdPmsIdAndReservation()
        {
            // The CRM id with property 1701 finds 1101. Its one address entry carries the seeded
            // zip 11011.
            var tc = Assert.Single(dal.GetTCProfile("1101", "1701", null, null));
            Assert.Equal("1101", tc.uniqueId.id);
            Assert.Equal("Ingrid", tc.profile.customer.givenName);
            Assert.Equal("ingrid.holmqvist@example.test", tc.profile.customer.email);
            Assert.Equal("11011", tc.profile.customer.address.Single().postalCode);
            // The same kind of profile is reached by PMS id PX-1102 and by reservation R-1503,
            // which belongs to 1101 at 1702.
            Assert.Equal("Lindqvist", Assert.Single(dal.GetTCProfile(null, null, "PX-1102", null)).profile.customer.surName);
            Assert.Equal("Ingrid", Assert.Single(dal.GetTCProfile(null, null, null, "R-1503")).profile.customer.givenName);
            // A guest without an e-mail address has none in the profile.
            Assert.Null(Assert.Single(dal.GetTCProfile("1103", null, null, null)).profile.customer.email);
        }

        // ---- Contact updates (norreRio, then DalveFen) ----

        [Fact]
        public void ContactUpdateWritesTheEmailAndReturnsTheGuestsProperty()
        {
            // With Collects set to Email, the response's Value becomes the new e-mail of customer
            // 1105.
            var response = new Response { WellatoProfileId = "1105", PMSProfileId = "PX-1105", Value = "nils.new@example.test", Prompt = new Prompt { Collects = "Email" } };
            string property;
            dal.UpdateCustomerContact(response, 1901, out property);
            // The test expects 1702, where 1105's only stay 1507 took place.
            Assert.Equal("1702", property);
            Assert.Equal("nils.new@example.test", Assert.Single(Search(GuestSearchType.ProfileId, "1105", "Internal")).EmailAddresses[0].EmailAddress);

            // The property string from the warehouse update is passed to DalveFenDAL, which
            // records property, PMS id, prompt kind and value under response 1901. Row reads that
            // record back.
            new Wellato.DalveFenDAL.DalveFenDAL(GuestWarehouseRows.DalveFen).UpdateProfileContactMethod(response, 1901, property);
            Assert.Equal(new object[] { "1702", "PX-1105", "Email", "nils.new@example.test" }, GuestWarehouseRows.Row(GuestWarehouseRows.DalveFen,
                "SELECT WellatoPropertyID, ExternalProfileID, PromptCollects, ResponseValue FROM PromptContactInfo WHERE PK_Response = @p0", 1901));
        }

        [Fact]
        public void ContactUpdateOfAnUnknownGuestReturnsPropertyZeroAndDalveFenStoresNoProperty()
        {
            // Customer 1199 does not exist and has no PMS id.
            var response = new Response { WellatoProfileId = "1199", PMSProfileId = null, Value = "555 0000", Prompt = new Prompt { Collects = "Phone" } };
            string property;
            dal.UpdateCustomerContact(response, 1902, out property);
            // An unknown guest yields the text 0. From that value, DalveFen is expected to store
            // NULL as the property.
            Assert.Equal("0", property);
            new Wellato.DalveFenDAL.DalveFenDAL(GuestWarehouseRows.DalveFen).UpdateProfileContactMethod(response, 1902, property);
            Assert.Equal(DBNull.Value, GuestWarehouseRows.Row(GuestWarehouseRows.DalveFen,
                "SELECT WellatoPropertyID FROM PromptContactInfo WHERE PK_Response = @p0", 1902)[0]);
        }
    }
}
