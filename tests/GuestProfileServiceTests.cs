/*
 * Drives the guest profile web service inside a separate site application domain through
 * GuestProfileServiceDriver. Each call sends an operation with named fields and an Okta bearer
 * token, and the tests check the short text forms the driver returns. GuestProfileServiceSite
 * seeds two customers, their stays, a membership, an icon and an engage group once per process
 * through the driver's Sql method, and shares the group id with the second fixture. The main tests
 * cover searches and their cache and history, counters, reservations, icons, subscriptions,
 * triggers and token checks. The trigger-cache tests run in a domain with no trigger handler,
 * where subscribers and pending triggers live in MongoDB only.
 */
using System;
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// GuestProfileService run behind ServiceStack's licence check: the service class inside the site's
    /// application domain (GuestProfileServiceDriver), against the SQL, MongoDB, Okta and Firestore replacements,
    /// with guests 2001-2002, stays R2001-R2002 at property 2100 and the engage group "Zephyr Hotel 2100".
    /// </summary>
    public class GuestProfileServiceSite
    {
        /// <summary>
        /// Each fixture creates its own application domain for the service. The token is fetched
        /// once and reused by every test of the class.
        /// </summary>
        public readonly GuestProfileServiceDriver Gps = SiteDomain.Create<GuestProfileServiceDriver>("GuestProfileService");
        public readonly string Bearer = OktaToken.Bearer();
        public readonly int GroupId;
        /// <summary>
        /// Static, so it is shared by both fixtures. Whichever fixture calls Seeded first writes
        /// the rows and the group; the other gets the same group id without rewriting anything.
        /// </summary>
        static int? seededGroup;

        public GuestProfileServiceSite()
        {
            GroupId = Seeded(Gps);
        }

        /// <summary>
        /// When an id is stored, ?? returns it. Otherwise Seed runs, and the assignment both stores
        /// and returns its result.
        /// </summary>
        public static int Seeded(GuestProfileServiceDriver gps) => seededGroup ?? (int)(seededGroup = Seed(gps));

        /// <summary>Rewrites this test's rows (norreRio CustomerIDs 2000-2999, property 2100) and finds or adds its engage group.</summary>
        static int Seed(GuestProfileServiceDriver gps)
        {
            // Dates are relative to today. 2001 arrives today for two nights, 2002 stayed from day
            // -10 to day -8, and their reservations were created 30 and 40 days back.
            var today = DateTime.Today;
            // The deletes cover the whole 2000-2999 id range and every stay at property 2100, so
            // rows from earlier runs cannot change the counts the tests expect.
            foreach (var sql in new[] {
                "DELETE FROM D_CUSTOMER WHERE CustomerID BETWEEN 2000 AND 2999",
                "DELETE FROM Global_Profile_Mapping WHERE CustomerID BETWEEN 2000 AND 2999",
                "DELETE FROM d_customer_stay WHERE PK_Reservations BETWEEN 2000 AND 2999 OR WellatoPropertyID = '2100'",
                "DELETE FROM PMS_PROFILE_MAPPING WHERE CustomerID BETWEEN 2000 AND 2999",
                "DELETE FROM PMS_Memberships WHERE FK_Profiles BETWEEN 2000 AND 2999",
                "DELETE FROM L_Guest_Icons WHERE ProgramCode = 'ZPH'",
                "DELETE FROM D_Property WHERE WellatoPropertyID = '2100'" })
                gps.Sql("norreRio", sql);
            gps.Sql("norreRio", "INSERT INTO D_Property (WellatoPropertyID, PropertyCode, ALTPropertyCode, PropertyName, CurrencyCode) VALUES (@p0, @p1, @p2, @p3, @p4)",
                "2100", "ZPH", "ZPHA", "Zephyr Hotel", "USD");
            // PK_Profiles reuses the customer id, so the PMS mapping and membership rows can refer
            // to 2001 directly. Both guests share last name and zip and differ in first name,
            // e-mail, phone and VIP code.
            const string customer = "INSERT INTO D_CUSTOMER (CustomerID, PK_Profiles, SourceGuestID, ExternalProfileID2, FirstName, LastName, Email, PhoneNumber, VIPCode, ZipCode) "
                + "VALUES (@p0, @p0, @p1, 'PMS', @p2, 'Zephyrine', @p3, @p4, @p5, '60601')";
            gps.Sql("norreRio", customer, 2001, "G2001", "Ann", "ann.zephyrine@example.com", "555-201-0001", "GLD");
            gps.Sql("norreRio", customer, 2002, "G2002", "Anna", "anna.zephyrine@example.com", "555-201-0002", null);
            // One global profile: 2001 is its ranking-1 member, 2002 the other.
            gps.Sql("norreRio", "INSERT INTO Global_Profile_Mapping (CustomerID, GroupID, GlobalRanking) VALUES (@p0, 2001, 1), (@p1, 2001, 2)", 2001, 2002);
            // In the stay template, PK_Reservations, CustomerID and SourceStayId all take @p0, so
            // reservation keys equal customer ids. Room, rate, party size, revenue of 320 and
            // channel fields are fixed.
            const string stay = "INSERT INTO d_customer_stay (PK_Reservations, CustomerID, SourceStayId, SourceGuestID, WellatoPropertyID, PropertyCode, ReservationNumber, StayStatus, "
                + "ArrivalDate, DepartureDate, TotalPersons, NumAdults, NumChildren, RoomCode, RoomTypeCode, RateType, RoomRevenue, OtherRevenue, TotalRevenue, CurrencyCode, "
                + "SourceOfBusiness, MarketSeg, ResCreationDate, ResAgent, CheckinAgent) "
                + "VALUES (@p0, @p0, @p0, @p1, '2100', 'ZPH', @p2, @p3, @p4, @p5, 2, 2, 0, '201', 'KING', 'BAR', 300, 20, 320, 'USD', 'WEB', 'LEIS', @p6, 'web', 'desk')";
            // 2001 has status R and arrives today, making it the one arrival and in-house guest at
            // 2100 today. 2002 has status O and departed eight days back, which the by-property
            // counter for day -8 reports.
            gps.Sql("norreRio", stay, 2001, "G2001", "R2001", "R", today, today.AddDays(2), today.AddDays(-30));
            gps.Sql("norreRio", stay, 2002, "G2002", "R2002", "O", today.AddDays(-10), today.AddDays(-8), today.AddDays(-40));
            gps.Sql("norreRio", "INSERT INTO PMS_PROFILE_MAPPING (FK_Profiles, CustomerID, FK_GlobalProfile) VALUES (@p0, @p0, @p0)", 2001);
            // Only 2001 gets a membership: GOLD in program ZPH, active from a year back to a year
            // ahead. This is why only G2001 has an icon and only M2001 finds a guest.
            gps.Sql("norreRio", "INSERT INTO PMS_Memberships (FK_Profiles, MembershipID, MembershipLevel, ProgramCode, RecordStatus, DateMembershipstarts, DateMembershipExpires) "
                + "VALUES (@p0, 'M2001', 'GOLD', 'ZPH', 'Active', @p1, @p2)", 2001, today.AddDays(-365), today.AddDays(365));
            gps.Sql("norreRio", "INSERT INTO L_Guest_Icons (Name, ProgramCode, MembershipLevel, iconByte) VALUES ('Zephyr Gold', 'ZPH', 'GOLD', 'icon-zph-gold')");

            // The engage group is found by name and inserted only when the lookup returns an empty
            // string, so reruns keep one group. The second lookup reads the key, whether the group
            // is new or old.
            const string find = "SELECT PK_Group FROM Groups WHERE Name = @p0";
            if (gps.Sql("engage", find, "Zephyr Hotel 2100") == "")
                gps.Sql("engage", "INSERT INTO Groups (Name, CustomerName, WellatoPropertyId, HotelName, LocationId, Category, DateFormat, Brand) "
                    + "VALUES (@p0, 'Zephyr', '2100', 'Zephyr Hotel', 'CHI', 'Hotel', 'dd/MM/yyyy', 'ZPH')", "Zephyr Hotel 2100");
            return int.Parse(gps.Sql("engage", find, "Zephyr Hotel 2100"));
        }
    }

    /// <summary>
    /// All tests share one GuestProfileServiceSite, so they read and write the same rows and
    /// caches. Distinct ResultsLimit values and subscriber ids keep each test's cache entries and
    /// subscriptions apart, and the one test that changes a row restores it in a finally block.
    /// </summary>
    public class GuestProfileServiceTests : IClassFixture<GuestProfileServiceSite>
    {
        readonly GuestProfileServiceDriver Gps;
        readonly string Bearer, Group;
        readonly int GroupId;

        public GuestProfileServiceTests(GuestProfileServiceSite site)
        {
            // Group is the field the grouped operations take, GroupId= followed by the seeded
            // group's key.
            Gps = site.Gps; Bearer = site.Bearer; GroupId = site.GroupId; Group = "GroupId=" + GroupId;
        }

        /// <summary>
        /// Every call through this helper carries the fixture's token. Tests that need no token, or
        /// a damaged one, call Gps.Call directly.
        /// </summary>
        string Call(string operation, params string[] fields) => Gps.Call(Bearer, operation, fields);

        /// <summary>
        /// Wraps a guid as a MongoDB shell UUID literal for the filters passed to Count and Delete.
        /// </summary>
        static string Uuid(string guid) => "UUID('" + guid + "')";

        /// <summary>
        /// Today at midnight in the sortable format, the form the StartDate and EndDate fields
        /// take.
        /// </summary>
        static string Today => DateTime.Today.ToString("s");

        [Fact]
        public void StaticConstructorCompletesAndStatusIsReady()
        {
            // "Ready" needs the key container (app), GuestProfileDAL, MongoDB and a running trigger release thread.
            Assert.Equal("Ready", Call("Status"));
            // A single Performance document is expected once the service has started.
            Assert.Equal(1, Gps.Count("Performance"));
        }

        [Fact]
        public void DeploymentNamesTheConnections()
        {
            Assert.Equal("GuestProfileService norreRio=127.0.0.1,1433/norreRio MongoDB=127.0.0.1/GuestProfile", Call("Deployment"));
        }

        [Fact]
        public void StatusReportCountsTheNamedGuests()
        {
            var report = Call("StatusReport");
            // The pattern accepts a count from 2 to 9, or any number of two or more digits. It
            // holds while the two seeded guests exist, whatever else the database contains. The
            // report is expected to end with an empty error line.
            Assert.Matches(@"Report Count:([2-9]|[1-9]\d+)\n", report);
            Assert.EndsWith("Report Error:", report);
        }

        [Fact]
        public void RegisterFormKeyStoresAKeyForAnAuthenticatedCaller()
        {
            var key = Call("RegisterFormKey", "AppName=Engage");
            // A registered key is a non-empty guid, stored once in FormKeys.
            Assert.NotEqual(Guid.Empty, Guid.Parse(key));
            Assert.Equal(1, Gps.Count("FormKeys", "{Key: " + Uuid(key) + "}"));
            // Without a token the call returns the empty guid instead of a key.
            Assert.Equal(Guid.Empty.ToString(), Gps.Call(null, "RegisterFormKey", "AppName=Engage"));
        }

        [Fact]
        public void GetStatsCountsTheCollections()
        {
            // A search runs first so the search cache is not empty. The expected line is then
            // built from the live collection counts, with onhold fixed at 0.
            Call("GuestRequest3", "SearchType=Reservation", "Identifier1=R2002", "ResultsLimit=3", Group);
            Assert.Equal($"subscriptions={Gps.Count("Subscribers")} triggers={Gps.Count("TriggerCache")} onhold=0 cached={Gps.Count("SearchCache")}", Call("GetStats"));
        }

        [Fact]
        public void GetPropertyDailyCountsByGroupAndByProperty()
        {
            // For the group today, 2001's arrival gives Arrivals 1/1 and InHouse 1/1, and nothing
            // departs. The grouped result ends with the group's date format; the by-property
            // result ends with an empty one.
            Assert.Equal("Arrivals=1/1 InHouse=1/1 Departures=0/0 dd/MM/yyyy", Call("GetPropertyDaily", Group, "StartDate=" + Today));
            // On day -8 at property 2100, 2002 departs, giving Departures 1/1.
            Assert.Equal("Arrivals=0/0 InHouse=1/0 Departures=1/1 ", Call("GetPropertyDaily", "WellatoPropertyId=2100", "StartDate=" + DateTime.Today.AddDays(-8).ToString("s")));
            // Without a token the counters come back as null.
            Assert.Equal("null", Gps.Call(null, "GetPropertyDaily", Group, "StartDate=" + Today));
        }

        [Fact]
        public void BulkGuestRequestLoadsEachCustomer()
        {
            // The bulk stays are those of the customers' global customer (2001), keyed by it.
            Assert.Equal("True [2001 Ann Zephyrine stays=R2001; 2002>2001 Anna Zephyrine]", Call("BulkGuestRequest", "CustomerIds=2001,2002"));
        }

        /// <summary>
        /// In the expected text, 2002&gt;2001 marks customer 2002 together with its ranking-1
        /// global customer 2001. With GlobalProfile=true only that global customer is returned. The
        /// SearchId case asks for today's arrivals at 2100, which is only 2001.
        /// </summary>
        [Theory]
        [InlineData("2001 Ann Zephyrine stays=R2001", "SearchType=Id", "Identifier1=2001", "Identifier2=Internal")]
        [InlineData("2002>2001 Anna Zephyrine stays=R2001,R2002", "SearchType=Id", "Identifier1=G2002", "Identifier2=PMS")]
        [InlineData("2001 Ann Zephyrine; 2002>2001 Anna Zephyrine", "SearchType=Name", "Identifier1=An_", "Identifier2=Zephyrine")]
        [InlineData("2001 Ann Zephyrine stays=R2001", "SearchType=Email", "Identifier3=ann.zephyrine@example.com")]
        [InlineData("2002>2001 Anna Zephyrine stays=R2001,R2002", "SearchType=Phone", "Identifier3=(555) 201-0002")]
        [InlineData("2001 Ann Zephyrine stays=R2001", "SearchType=Reservation", "Identifier1=R2001")]
        [InlineData("2001 Ann Zephyrine stays=R2001", "SearchType=MemberId", "Identifier1=M2001")]
        [InlineData("2001 Ann Zephyrine", "SearchType=Name", "Identifier2=Zephyrine", "GlobalProfile=true")]
        [InlineData("2001 Ann Zephyrine", "SearchType=Name", "SearchId=", "StartDate=")]
        public void GuestRequestAndGuestRequest3FindGuests(string expected, params string[] criteria)
        {
            // SearchId is the home counter "Arrivals": guests arriving on StartDate at the group's property.
            var arrivals = Gps.Sql("engage", "SELECT PK_Home FROM HomeConfigs WHERE Name = 'Arrivals'");
            // Placeholders are filled in at run time: SearchId= gets the Arrivals home key and
            // StartDate= gets today. Every case then appends a limit of 10 and the group.
            var fields = criteria.Select(f => f == "SearchId=" ? f + arrivals : f == "StartDate=" ? f + Today : f).Concat(new[] { "ResultsLimit=10", Group }).ToArray();
            Assert.Equal("[" + expected + "]", Call("GuestRequest", fields));
            // GuestRequest3 returns the same list prefixed by True.
            Assert.Equal("True [" + expected + "]", Call("GuestRequest3", fields));
        }

        /// <summary>
        /// Each case gives one named criterion. RequestGroupID takes the place of the GroupId field
        /// used by the other search operations.
        /// </summary>
        [Theory]
        [InlineData("2002>2001 Anna Zephyrine stays=R2001,R2002", "GuestId=G2002")]
        [InlineData("2001 Ann Zephyrine stays=R2001", "CRMId=2001")]
        [InlineData("2002>2001 Anna Zephyrine stays=R2001,R2002", "ReservationId=R2002")]
        [InlineData("2001 Ann Zephyrine stays=R2001", "MembershipId=M2001")]
        [InlineData("2002>2001 Anna Zephyrine stays=R2001,R2002", "EmailAddress=anna.zephyrine@example.com")]
        [InlineData("2001 Ann Zephyrine stays=R2001", "PhoneNumber=555.201.0001")]
        [InlineData("2001 Ann Zephyrine; 2002>2001 Anna Zephyrine", "LastName=Zephyrine")]
        [InlineData("2001 Ann Zephyrine", "LastName=Zephyrine", "GlobalProfile=true")]
        public void GuestRequest2FindsGuests(string expected, params string[] criteria)
        {
            Assert.Equal("[" + expected + "]", Call("GuestRequest2", criteria.Concat(new[] { "ResultsLimit=10", "RequestGroupID=" + GroupId }).ToArray()));
        }

        [Fact]
        public void SearchTypeSelection()
        {
            // An e-mail search without an address is let through as a name search (and recorded as one); an id search needs its id.
            Assert.Equal("[2001 Ann Zephyrine; 2002>2001 Anna Zephyrine]", Call("GuestRequest", "SearchType=Email", "Identifier1=An_", "Identifier2=Zephyrine", "ResultsLimit=10", Group));
            // The newest history row of the group records the search as Name, not Email.
            Assert.Equal("Name", Gps.Sql("engage", "SELECT SearchType FROM SearchHistory WHERE PK_SearchHistory = (SELECT max(PK_SearchHistory) FROM SearchHistory WHERE SearchGroupId = @p0)", GroupId));
            // An id search with no Identifier1 returns null.
            Assert.Equal("null", Call("GuestRequest", "SearchType=Id", "Identifier2=Internal", "ResultsLimit=10", Group));
            // GuestRequest2 takes the first criterion given, in the order GuestId, CRMId, ... LastName.
            Assert.Equal("[2002>2001 Anna Zephyrine stays=R2001,R2002]", Call("GuestRequest2", "GuestId=G2002", "CRMId=2001", "LastName=Nobody", "ResultsLimit=10"));
        }

        [Fact]
        public void SearchCacheAnswersARepeatedSearchAndSearchHistoryIsWritten()
        {
            // This baseline key limits the final comparison to the history rows this test writes;
            // coalesce gives 0 on an empty table.
            var lastHistory = Gps.Sql("engage", "SELECT coalesce(max(PK_SearchHistory), 0) FROM SearchHistory");
            var search = new[] { "SearchType=Name", "Identifier2=Zephyrine", "ResultsLimit=7", Group };
            Assert.Equal("True [2001 Ann Zephyrine; 2002>2001 Anna Zephyrine]", Call("GuestRequest3", search));
            // Changing the stored first name makes a cache hit visible: a hit still shows Ann,
            // while a database read shows Annie.
            Gps.Sql("norreRio", "UPDATE D_CUSTOMER SET FirstName = 'Annie' WHERE CustomerID = @p0", 2001);
            try
            {
                // Hit: the same criteria (type, identifiers, filter, group and limit) come back from the cache.
                Assert.Equal("True [2001 Ann Zephyrine; 2002>2001 Anna Zephyrine]", Call("GuestRequest3", search));
                // Exactly one cache entry exists for these criteria, found by its identifier and
                // the limit 7.
                Assert.Equal(1, Gps.Count("SearchCache", "{Identifier2: 'Zephyrine', Count: 7}"));
                // Hit of an internal id search: the guest is taken from a cached search holding it, its summary read anew.
                Assert.Equal("True [2001 Ann Zephyrine stays=R2001]", Call("GuestRequest3", "SearchType=Id", "Identifier1=2001", "Identifier2=Internal", "ResultsLimit=9", Group));
                // Miss: another limit reads the database.
                Assert.Equal("True [2002>2001 Anna Zephyrine; 2001 Annie Zephyrine]", Call("GuestRequest3", "SearchType=Name", "Identifier2=Zephyrine", "ResultsLimit=8", Group));
            }
            finally
            {
                // Restores the name and removes every cache entry holding Annie, so later cached
                // searches cannot return the changed name.
                Gps.Sql("norreRio", "UPDATE D_CUSTOMER SET FirstName = 'Ann' WHERE CustomerID = @p0", 2001);
                Gps.Delete("SearchCache", "{GuestProfiles: {$elemMatch: {FirstName: 'Annie'}}}");
            }
            // Every request is written to history, cache hits included. That makes three name
            // searches with 2 results each and the id search with 1, in request order.
            Assert.Equal("Name||Zephyrine|2\nName||Zephyrine|2\nProfileId|2001|Internal|1\nName||Zephyrine|2",
                Gps.Sql("engage", "SELECT SearchType, SearchId1, SearchId2, ResultCount FROM SearchHistory WHERE PK_SearchHistory > @p0 AND SearchGroupId = @p1 ORDER BY PK_SearchHistory",
                    int.Parse(lastHistory), GroupId));
        }

        [Fact]
        public void ResultsLimitIsClampedTo0Through10000()
        {
            // A limit of 25000 is stored in the cache entry as 10000.
            Assert.Equal("True [2001 Ann Zephyrine; 2002>2001 Anna Zephyrine]", Call("GuestRequest3", "SearchType=Name", "Identifier2=Zephyrine", "ResultsLimit=25000", Group));
            Assert.Equal(1, Gps.Count("SearchCache", "{Identifier2: 'Zephyrine', Count: 10000}"));
            // Below 0 gives 0, which reads every match.
            Assert.Equal("[2001 Ann Zephyrine; 2002>2001 Anna Zephyrine]", Call("GuestRequest", "SearchType=Name", "Identifier2=Zephyrine", "ResultsLimit=-5", Group));
            // The limit -5 is stored as 0.
            Assert.Equal(1, Gps.Count("SearchCache", "{Identifier2: 'Zephyrine', Count: 0}"));
        }

        [Fact]
        public void UpdateSpecialRequestsLogsTheChoiceAndDropsTheCustomersCacheEntries()
        {
            // The id search puts 2001 into a cache entry, which the special-request update must
            // then remove.
            Call("GuestRequest3", "SearchType=Id", "Identifier1=2001", "Identifier2=Internal", "ResultsLimit=11", Group);
            const string cached = "{GuestProfiles: {$elemMatch: {ProfileInternalId: 2001}}}";
            Assert.NotEqual(0, Gps.Count("SearchCache", cached));
            // Success followed by an empty message is the expected answer to an update sent with a
            // token.
            Assert.Equal("Success ", Gps.UpdateSpecialRequest(Bearer, GroupId, "2001", "Pillow", "FOAM"));
            // The cache entry is removed some time after the call returns, so the test polls every
            // 100 ms for up to 5 s before asserting.
            for (int i = 0; i < 50 && Gps.Count("SearchCache", cached) != 0; i++) System.Threading.Thread.Sleep(100);
            Assert.Equal(0, Gps.Count("SearchCache", cached));
            // The newest log row holds the request name, type PIL, code FOAM, the group's property
            // 2100, the group key and an empty user id.
            Assert.Equal($"Pillow|PIL|FOAM|2100|{GroupId}|", Gps.Sql("engage",
                "SELECT TOP 1 SpecialRequestName, RequestType, RequestCode, WellatoPropertyId, GroupId, UserId FROM SpecialRequestLog WHERE ProfileId = 2001 ORDER BY PK_SpecialRequestLog DESC"));
            // Without a token the update is Forbidden.
            Assert.Equal("Forbidden ", Gps.UpdateSpecialRequest(null, GroupId, "2001", "Pillow", "FOAM"));
        }

        [Fact]
        public void HistoryRequestReturnsTheGroupsSearchesWithASummary()
        {
            // A search by this group makes sure the date window holds at least one record.
            Call("GuestRequest3", "SearchType=Reservation", "Identifier1=R2001", "ResultsLimit=12", Group);
            var history = Call("HistoryRequest", Group, "IncludeSummary=true", "StartDate=" + Today, "EndDate=" + DateTime.Today.AddDays(1).ToString("s"));
            // The back-reference \1 requires the timeline count to equal the record count, and
            // that count must be at least 1.
            Assert.Matches(@"^([1-9]\d*) records, \d+% matched, \1 in timeline$", history);
            // Without a token every number is empty, leaving only the fixed words.
            Assert.Equal(" records, % matched,  in timeline", Gps.Call(null, "HistoryRequest", Group, "IncludeSummary=true", "StartDate=" + Today));
        }

        [Fact]
        public void SearchHistoryRequestReturnsTheUsersSearches()
        {
            // One second before now, so the search made right after falls inside the window.
            var since = DateTime.Now.AddSeconds(-1).ToString("s");
            Call("GuestRequest3", "SearchType=Reservation", "Identifier1=R2002", "ResultsLimit=13", Group);
            // The entry shows the type, value, result count and customer, and marks the search as
            // Manual.
            Assert.Contains("Search Reservation R2002// 1 2002 Manual", Call("SearchHistoryRequest", "UserId=engage", "StartDate=" + since));
            // The routes' variables are the request's properties.
            var types = new[] { typeof(GuestProfileService.ServiceModel.SearchHistoryRequest) };
            // Bind maps the segment after id/ to UserId and the one after session/ to SessionId,
            // with no query values.
            var byUser = (GuestProfileService.ServiceModel.SearchHistoryRequest)GuestProfileHost.Bind(types, "GET", "/v1/searchhistory/id/engage", new System.Collections.Specialized.NameValueCollection());
            Assert.Equal("engage", byUser.UserId);
            var session = Guid.NewGuid();
            Assert.Equal(session, ((GuestProfileService.ServiceModel.SearchHistoryRequest)GuestProfileHost.Bind(types, "GET", "/v1/searchhistory/session/" + session, new System.Collections.Specialized.NameValueCollection())).SessionId);
        }

        [Fact]
        public void GetIconForGuestListsTheIconsOfTheGuestsMemberships()
        {
            // G2001 holds the active ZPH GOLD membership that matches the seeded icon. G2002 has
            // no membership and gets an empty list.
            Assert.Equal("[icon-zph-gold]", Call("GetIconForGuest", "SourceGuestId=G2001"));
            Assert.Equal("[]", Call("GetIconForGuest", "SourceGuestId=G2002"));
        }

        [Fact]
        public void ReservationSearchByReservationAndByGuest()
        {
            // Each entry is reservation, customer>global customer, name and nights. Both stays
            // last two nights: day 0 to 2, and day -10 to -8.
            Assert.Equal("[R2001 2001>2001 Ann Zephyrine 2n]", Call("ReservationSearch", "ReservationId=R2001"));
            Assert.Equal("[R2002 2002>2001 Anna Zephyrine 2n]", Call("ReservationSearch", "SourceGuestId=G2002"));
        }

        [Fact]
        public void GetTCProfileByCrmIdAndByReservation()
        {
            // uniqueId is the global customer id.
            Assert.Equal("[2001 Ann Zephyrine ann.zephyrine@example.com]", Call("GetTCProfile", "CRMProfileId=2001"));
            // The reservation of 2002 returns 2002's name and e-mail under the id 2001.
            Assert.Equal("[2001 Anna Zephyrine anna.zephyrine@example.com]", Call("GetTCProfile", "ReservationId=R2002"));
        }

        [Fact]
        public void SubscribeAndUnsubscribeByIdKeepTheSubscriberInCydaNex()
        {
            // With a trigger handler present, Subscribe returns the empty guid and creates the
            // phone document under triggers/engage/ext2002. UnsubscribeById deletes it again.
            Assert.Equal(Guid.Empty.ToString(), Call("Subscribe", "SubscriberId1=ext1", "SubscriberId2=ext2002", Group));
            Assert.Equal("triggers/engage/ext2002/phone {}", Gps.Firestore("triggers/engage/ext2002/"));
            Assert.Equal("done", Call("UnsubscribeById", "SubscriberId1=ext1", "SubscriberId2=ext2002"));
            Assert.Equal("", Gps.Firestore("triggers/engage/ext2002/"));
            // A missing SubscriberId1 comes back as an ArgumentNullException naming the field.
            Assert.Equal("!ArgumentNullException: SubscriberId1", Call("Subscribe", "SubscriberId2=ext2002", Group));
        }

        [Fact]
        public void TriggerProfilePushesTheTriggerForACydaNexSubscriber()
        {
            // Subscribing ext2001 first gives the pushed trigger a place to land.
            Call("Subscribe", "SubscriberId1=ext1", "SubscriberId2=ext2001", Group);
            // The CydaNex path leaves the result it starts with; the push follows on a pool thread.
            Assert.Equal("Forbidden Not Authorized", Call("TriggerProfile", "SubscriberId1=ext1", "SubscriberId2=ext2001", "Phone=555-201-0001"));
            // The same answer comes for a subscriber that never subscribed, but no document is
            // written for it, as checked below.
            Assert.Equal("Forbidden Not Authorized", Call("TriggerProfile", "SubscriberId1=ext1", "SubscriberId2=ext2999", "Phone=555-201-0001"));
            string pending = "";
            // The pending trigger is polled every 100 ms for up to 10 s. Its text ends with the
            // phone and the matched customer 2001.
            for (int i = 0; i < 100 && pending == ""; i++) { System.Threading.Thread.Sleep(100); pending = Gps.Firestore("triggers/engage/ext2001/phone/pending/"); }
            Assert.EndsWith(" {id1=555-201-0001, id2=2001}", pending);
            Assert.Equal("", Gps.Firestore("triggers/engage/ext2999/"));
            // A request without a phone or other criterion is refused as empty. A request without
            // SubscriberId1 is refused for that field.
            Assert.Equal("!ArgumentNullException: The request contains no search criteria", Call("TriggerProfile", "SubscriberId1=ext1", "SubscriberId2=ext2001"));
            Assert.Equal("!ArgumentNullException: SubscriberId1", Call("TriggerProfile", "Phone=555-201-0001"));
        }

        [Fact]
        public void SubscriptionRenewalAndGetSubscribers()
        {
            var id = Guid.NewGuid();
            // Started five minutes ago with timeout 30, so it is still live. GetSubscribers lists
            // it by its two external ids joined with a slash.
            Gps.AddSubscriber(id, "ext3", "ext2003", GroupId, DateTime.Now.AddMinutes(-5), 30);
            Assert.Contains("ext3/ext2003", Call("GetSubscribers"));
            // Listing subscribers needs a token; without one the answer is null.
            Assert.Equal("null", Gps.Call(null, "GetSubscribers"));
            // Renewing a known subscription answers Success Success; an unknown id gives a failure
            // text.
            Assert.Equal("Success Success", Call("SubscriptionRenewal", "SubscriptionId=" + id));
            Assert.Equal("Failure Unknown Subscription", Call("SubscriptionRenewal", "SubscriptionId=" + Guid.NewGuid()));
            // The empty guid counts as a missing SubscriptionId.
            Assert.Equal("!ArgumentNullException: SubscriptionId", Call("SubscriptionRenewal", "SubscriptionId=" + Guid.Empty));
        }

        [Fact]
        public void WaitOnProfileIsReleasedWhenATriggerArrives()
        {
            var id = Guid.NewGuid();
            // The subscriber starts now with timeout 30, so it is live for the whole wait.
            Gps.AddSubscriber(id, "ext4", "ext2004", GroupId, DateTime.Now, 30);
            // The trigger release thread wakes the waiting subscriber well before PollingTimeout (30 s).
            Assert.Equal("Success [2001 Trigger Guest]", Gps.WaitWithTrigger(Bearer, id, 1000, 2001));
            // Once the wait is released, the subscription's TriggerCache entry is gone.
            Assert.Equal(0, Gps.Count("TriggerCache", "{SubscriptionID: " + Uuid(id.ToString()) + "}"));
            // An unknown subscription is answered with NoSubscription and no profile.
            Assert.Equal("NoSubscription null", Call("WaitOnProfile", "SubscriptionId=" + Guid.NewGuid()));
            Assert.Equal("!ArgumentNullException: SubscriptionId", Call("WaitOnProfile", "SubscriptionId=" + Guid.Empty));
        }

        [Fact]
        public void UnsubscribeRemovesTheSubscription()
        {
            var id = Guid.NewGuid();
            Gps.AddSubscriber(id, "ext5", "ext2005", GroupId, DateTime.Now, 30);
            // After Unsubscribe, no subscriber document with this id remains.
            Assert.Equal("done", Call("Unsubscribe", "SubscriptionId=" + id));
            Assert.Equal(0, Gps.Count("Subscribers", "{SubscriptionID: " + Uuid(id.ToString()) + "}"));
            Assert.Equal("!ArgumentNullException: SubscriptionId", Call("Unsubscribe", "SubscriptionId=" + Guid.Empty));
        }

        /// <summary>
        /// The subscription guid in these cases need not exist, since the expected answer is 403
        /// either way.
        /// </summary>
        [Theory]
        [InlineData("BulkGuestRequest", "CustomerIds=2001")]
        [InlineData("GuestRequest", "SearchType=Id", "Identifier1=2001", "Identifier2=Internal")]
        [InlineData("GuestRequest2", "CRMId=2001")]
        [InlineData("GuestRequest3", "SearchType=Id", "Identifier1=2001", "Identifier2=Internal")]
        [InlineData("GetIconForGuest", "SourceGuestId=G2001")]
        [InlineData("ReservationSearch", "ReservationId=R2001")]
        [InlineData("SearchHistoryRequest", "UserId=engage")]
        [InlineData("GetTCProfile", "CRMProfileId=2001")]
        [InlineData("Subscribe", "SubscriberId1=ext1", "SubscriberId2=ext2001")]
        [InlineData("SubscriptionRenewal", "SubscriptionId=5d1c7d7e-0000-4000-8000-000000002001")]
        [InlineData("Unsubscribe", "SubscriptionId=5d1c7d7e-0000-4000-8000-000000002001")]
        [InlineData("UnsubscribeById", "SubscriberId1=ext1", "SubscriberId2=ext2001")]
        [InlineData("WaitOnProfile", "SubscriptionId=5d1c7d7e-0000-4000-8000-000000002001")]
        public void OperationsRefuseAMissingOrBadToken(string operation, params string[] fields)
        {
            // A JWT has the form header.payload.signature. Swapping the first signature character
            // between A and B keeps the token well formed but breaks its signature.
            var parts = Bearer.Split('.');
            var badSignature = parts[0] + "." + parts[1] + "." + (parts[2].StartsWith("A") ? "B" : "A") + parts[2].Substring(1);
            // Both the missing token and the forged one are expected to end in HTTP 403, for every
            // listed operation.
            Assert.Equal("!HttpError: 403", Gps.Call(null, operation, fields));
            Assert.Equal("!HttpError: 403", Gps.Call(badSignature, operation, fields));
        }
    }

    /// <summary>
    /// The service in a second site domain whose TriggerHandler is null (no CydaNex): subscribers and triggers
    /// then live in MongoDB only.
    /// </summary>
    public class GuestProfileServiceWithoutCydaNex
    {
        /// <summary>
        /// A second application domain, apart from GuestProfileServiceSite's, so removing the
        /// trigger handler here leaves the other tests' service unchanged.
        /// </summary>
        public readonly GuestProfileServiceDriver Gps = SiteDomain.Create<GuestProfileServiceDriver>("GuestProfileService");
        public readonly string Bearer = OktaToken.Bearer();
        public readonly int GroupId;

        public GuestProfileServiceWithoutCydaNex()
        {
            // The trigger handler is removed before seeding and before any test call.
            Gps.WithoutTriggerHandler();
            // Reuses the seeded group when the other fixture ran first.
            GroupId = GuestProfileServiceSite.Seeded(Gps);
        }
    }

    public class GuestProfileServiceTriggerCacheTests : IClassFixture<GuestProfileServiceWithoutCydaNex>
    {
        readonly GuestProfileServiceWithoutCydaNex site;

        public GuestProfileServiceTriggerCacheTests(GuestProfileServiceWithoutCydaNex site) { this.site = site; }

        [Fact]
        public void TriggerProfileDropsATimedOutSubscriberAndQueuesForALiveOne()
        {
            var gps = site.Gps;
            Guid late = Guid.NewGuid(), live = Guid.NewGuid();
            // Added 31 minutes ago with timeout 30, which the test expects to count as timed out.
            gps.AddSubscriber(late, "ext6", "ext2006", site.GroupId, DateTime.Now.AddMinutes(-31), 30);
            // Without a token nothing is done.
            Assert.Equal("Forbidden Not Authorized", gps.Call(null, "TriggerProfile", "SubscriberId1=ext6", "SubscriberId2=ext2006", "Phone=555-201-0001"));
            // The refused call leaves the subscriber in place.
            Assert.Equal(1, gps.Count("Subscribers", "{SubscriptionID: UUID('" + late + "')}"));
            // With a token, the timed-out subscriber is reported and then deleted.
            Assert.Equal("Failure The client has timed out", gps.Call(site.Bearer, "TriggerProfile", "SubscriberId1=ext6", "SubscriberId2=ext2006", "Phone=555-201-0001"));
            Assert.Equal(0, gps.Count("Subscribers", "{SubscriptionID: UUID('" + late + "')}"));

            gps.AddSubscriber(live, "ext7", "ext2007", site.GroupId, DateTime.Now, 30);
            // Without a trigger handler, the trigger for a live subscriber is queued in MongoDB
            // and reported as Success Success.
            Assert.Equal("Success Success", gps.Call(site.Bearer, "TriggerProfile", "SubscriberId1=ext7", "SubscriberId2=ext2007", "Phone=555-201-0001"));
            // WaitOnProfile then delivers the profile matched by phone 555-201-0001, customer 2001
            // with its stay.
            Assert.Equal("Success [2001 Ann Zephyrine stays=R2001]", gps.Call(site.Bearer, "WaitOnProfile", "SubscriptionId=" + live));
        }
    }
}
