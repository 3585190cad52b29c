/*
 * Serves guest-profile lookups, search history, dashboard summaries and a subscribe, trigger and
 * long-poll channel as ServiceStack handlers; most handlers first check an OAuth bearer token
 * against the issuer's published signing keys. All shared state is static: the static constructor
 * reads configuration, opens the two SQL-side data layers and the MongoDB collections, empties
 * those collections, and starts a background release thread. Profile searches go through Search,
 * which tries a MongoDB result cache, then an optional profile cache, then the profile database,
 * and writes a search-history row for each hit. A trigger runs such a search for a subscriber and
 * parks the result in the trigger cache; the release thread wakes that subscriber's waiting
 * WaitOnProfile call through a semaphore in waitingClients, and the call consumes the result. When
 * the external trigger handler is set, subscribe, unsubscribe and trigger requests go to it
 * instead of the MongoDB collections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.IO;

using ServiceStack;
using GuestProfileService.ServiceModel;
using System.Reflection;
using log4net;
using System.Threading;
using Wellato.PromptLib;
using Wellato.ProfileLib;
using Wellato.EngageDAL;
using System.Configuration;
using Wellato.SSO;
using System.Diagnostics;
using Wellato.ProfileDAL;
using System.Security.Cryptography;
using MongoDB.Driver;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Bson;
using System.Web.Hosting;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;
using Microsoft.IdentityModel.Protocols;
using System.Security.Claims;
using System.IdentityModel.Tokens.Jwt;
using CydaNex;
using MongoDB.Bson.IO;
using Microsoft.IdentityModel.Logging;

namespace GuestProfileService.ServiceInterface
{
    /// <summary>
    /// Instance members only reach the current Request; everything shared across requests lives in
    /// static fields that the static constructor fills once, and handlers guard on profileDal or
    /// engageDal being non-null before touching the databases.
    /// </summary>
    public class GuestProfileService : Service
    {
        private static ILog																					log;
        /// <summary>
        /// Built from the optional KeyContainer setting; its Id is stored on the test form key and
        /// the SSO request filter uses it to build every outgoing authorization header.
        /// </summary>
        private static SubscriptionApp                              app;
        private static Assembly																			asm;
        private static string																				ssoEndpoint;
        private static string                                       serverName;
        /// <summary>
        /// Issuer base address: Authenticate appends the OAuth metadata path to it, and
        /// ValidateToken requires tokens to name exactly this issuer.
        /// </summary>
        private static string                                       oktaAccessUri;
        /// <summary>
        /// Client for the SSO endpoint; the filter set in the static constructor adds an
        /// AUTHORIZATION header built from app to each request it sends.
        /// </summary>
        private static JsonServiceClient														sso;
        private static GuestProfileDAL																			profileDal;
        private static EngageDAL																		engageDal;
        /// <summary>
        /// How long a newly registered form key stays valid; five minutes unless KeyExpiration
        /// gives a whole number of minutes.
        /// </summary>
        private static TimeSpan                                     keyExpiration;
        /// <summary>
        /// Started only when both the profile data layer and MongoDB came up; Any(Status) reports
        /// its thread state.
        /// </summary>
        private static Thread                                       triggerReleaseThread;

        /// <summary>
        /// Subscriptions used when no trigger handler is set, looked up by SubscriptionID or by
        /// either subscriber id.
        /// </summary>
        private static IMongoCollection<Subscriber>	                subscribers;
        /// <summary>
        /// Maps a SubscriptionID to the semaphore its pending WaitOnProfile call blocks on. The
        /// release thread, WaitOnProfile's cleanup and DeleteById all remove entries, each with
        /// TryRemove, so only the caller that obtains the semaphore acts on it.
        /// </summary>
        private static System.Collections.Concurrent.ConcurrentDictionary<Guid, SemaphoreSlim>
                                                                    waitingClients;
        /// <summary>
        /// Long-poll wait in milliseconds; the setting is read in seconds and multiplied by 1000.
        /// </summary>
        private static int                                          pollingTimeout;
        /// <summary>
        /// Age in seconds after which search-cache entries are deleted on the next Search.
        /// </summary>
        private static int                                          cacheTimeout;
        /// <summary>
        /// Default subscription timeout in minutes, used when a Subscribe request gives none.
        /// </summary>
        private static int                                          clientTimeout;
        private static MongoClient                                  mongoClient;
        private static IMongoDatabase                               mongoDb;
        /// <summary>
        /// Results produced by triggers, each tagged with the SubscriptionID whose WaitOnProfile
        /// call will consume it.
        /// </summary>
        private static IMongoCollection<ProfileResults>	            triggerCache;
        /// <summary>
        /// Whole result sets reused by identical searches until cacheTimeout has passed.
        /// </summary>
        private static IMongoCollection<ProfileResults>	            searchCache;		
        /// <summary>
        /// Opened only when ProfileCache is on; SearchProfileCache queries it.
        /// </summary>
        private static IMongoCollection<Profile>	                profileCache;
        /// <summary>
        /// Holds the counters document; every update here uses an always-true filter, so all of
        /// them land on the first document found.
        /// </summary>
        private static IMongoCollection<SubscriptionPerformance>	                performance;

        /// <summary>
        /// Issued form keys with their expiry and the address they were issued to.
        /// </summary>
        private static IMongoCollection<FormKeyData>				                formKeys;

        /// <summary>
        /// The counters document inserted at startup with empty lists.
        /// </summary>
        private static SubscriptionPerformance                      perfMarkers;

        /// <summary>
        /// Off unless the ProfileCache setting parses as true.
        /// </summary>
        private static bool                         ProfileCache = false;
        /// <summary>
        /// On unless the SearchCache setting parses as false.
        /// </summary>
        private static bool                         SearchCache = true;

        /// <summary>
        /// External trigger handler, assigned once in the static constructor. It stays null only
        /// when initialization failed before that assignment, and then Subscribe,
        /// Delete(UnsubscribeById) and Put(TriggerProfile) use the MongoDB subscriber and trigger
        /// collections instead.
        /// </summary>
        private static readonly ITriggerHandler TriggerHandler = null;

        // MongoDB deserializer class for Form Keys
        [BsonIgnoreExtraElements]
        private class FormKeyData
        {
            /// <summary>
            /// The value handed to the client. The class has no Id member, so the _id MongoDB adds
            /// on insert has nothing to map to, and BsonIgnoreExtraElements lets reads skip it.
            /// </summary>
            public Guid Key { get; set; }
            /// <summary>
            /// Keys whose Expiration is earlier than now are deleted each time a new key is
            /// registered; the seeded test key uses DateTime.MaxValue and so is never purged.
            /// </summary>
            public DateTime Expiration { get; set; }
            /// <summary>
            /// Caller address at registration; the test key stores "*".
            /// </summary>
            public string SourceIP { get; set; }
            public string ApplicationId { get; set; }
            public string UserId { get; set; }
            public Guid SessionId { get; set; }
        }

        /// <summary>
        /// Runs once before the class is first used. Each failing section is logged and leaves its
        /// static fields null rather than stopping the service, which is why handlers check
        /// profileDal and engageDal and why Any(Status) can report "Could not initialize".
        /// </summary>
        static GuestProfileService()
		{
			asm = Assembly.GetExecutingAssembly();
            log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

            // log4net is configured from the site's web.config; messages returned by the
            // configurator are written to logs\Log4NetStartup.log, replacing the previous file,
            // since the configured logger may not be usable when they occur.
            var configFile = Path.Combine(HostingEnvironment.ApplicationPhysicalPath, "web.config");

            System.Collections.ICollection configMessages = log4net.Config.XmlConfigurator.Configure(new FileInfo(configFile));

            string log4netError = null;
            if (configMessages.Count > 0)
            {
                try
                {
                    using (System.IO.StreamWriter sr = new StreamWriter(Path.Combine(HostingEnvironment.ApplicationPhysicalPath, @"logs\Log4NetStartup.log"), false))
                    {
                        sr.WriteLine("{0} --------------------", DateTime.Now.ToString("dd-MMM-yyyy HH:mm:ss"));
                        foreach (var message in configMessages)
                            sr.WriteLine(message);
                    }
                }
                catch (Exception ex)
                {
                    // A failure writing the startup log is kept only in log4netError and does not
                    // stop initialization.
                    log4netError = ex.Message;
                }
            }

            // Created before the try so the dictionary exists even when configuration reading
            // fails.
            waitingClients = new System.Collections.Concurrent.ConcurrentDictionary<Guid, SemaphoreSlim>();

            try
            {
                serverName = Dns.GetHostName();

                // A missing setting gives 30000 ms; a value of 45 gives 45 * 1000 = 45000 ms. A
                // non-numeric value throws FormatException, which skips everything after it and is
                // logged by the outer catch.
                pollingTimeout = (ConfigurationManager.AppSettings["PollingTimeout"] == null) ? 30000 :
                                    Convert.ToInt32(ConfigurationManager.AppSettings["PollingTimeout"]) * 1000;
                // Seconds; the default 900 is fifteen minutes.
                cacheTimeout = (ConfigurationManager.AppSettings["CacheTimeout"] == null) ? 900 :
                                    Convert.ToInt32(ConfigurationManager.AppSettings["CacheTimeout"]);
                // Minutes; default 30.
                clientTimeout = (ConfigurationManager.AppSettings["ClientTimeout"] == null) ? 30 :
                                    Convert.ToInt32(ConfigurationManager.AppSettings["ClientTimeout"]);

                var keyContainer = ConfigurationManager.AppSettings["KeyContainer"];	// can be null

				// Initialize our own SSO security handler
				app = new SubscriptionApp(keyContainer);

                // CSSOAuth.SSOUrl and the JSON client share this endpoint.
                ssoEndpoint = ConfigurationManager.AppSettings["SSOEndpoint"];
                oktaAccessUri = ConfigurationManager.AppSettings["OktaAccessUri"];
				CSSOAuth.SSOUrl = ssoEndpoint;
				sso = new JsonServiceClient(ssoEndpoint);

				// Use our SSOAuth callback to set the authentication header token
				sso.RequestFilter = httpReq =>
				{
					// Runs for each outgoing request, so every call gets a header freshly built
					// from app; app is created above so it exists before the filter can fire.
					httpReq.Headers.Add("AUTHORIZATION", CSSOAuth.CreateAuthHeader(app));
				};

                // A missing connection string is passed to the data layer as null.
                string strConn = (ConfigurationManager.ConnectionStrings["norreRio"] == null) ? null :
                                    ConfigurationManager.ConnectionStrings["norreRio"].ConnectionString;

                string engageConn = (ConfigurationManager.ConnectionStrings["engage"] == null) ? null :
                                    ConfigurationManager.ConnectionStrings["engage"].ConnectionString;

                // bool.Parse accepts only true or false, in any letter case; any other text throws
                // and ends initialization at this point.
                ProfileCache = (ConfigurationManager.AppSettings["ProfileCache"] != null && bool.Parse(ConfigurationManager.AppSettings["ProfileCache"]));
                SearchCache = (ConfigurationManager.AppSettings["SearchCache"] == null || bool.Parse(ConfigurationManager.AppSettings["SearchCache"]));

                var firestoreDbName = ConfigurationManager.AppSettings["FirestoreDbName"];
                var firestoreClientId = ConfigurationManager.AppSettings["FirestoreClientId"];

                // Both settings may be null and are passed on unchanged. Once this assignment
                // completes, the trigger-related handlers take their handler branch for the rest
                // of the process lifetime.
                TriggerHandler = new Wellato.CydaNex(firestoreDbName, firestoreClientId, null);

				// The two SQL-side layers get their own try so a failure here is logged while
				// MongoDB setup still runs.
				try
				{
					// A failed connection is only logged; the object is kept, so later handlers
					// still pass their profileDal != null checks.
					profileDal = new GuestProfileDAL(strConn, log);
					if (profileDal.Connected)
						log.InfoFormat("Subscriber Service initialized - connected to {0}\\{1}",
							profileDal.Server, profileDal.DB);
					else
						log.ErrorFormat("Subscriber Service cannot connect to DB: {0}",
							profileDal.ConnectionError);

					// Same pattern for the Engage layer: not connecting is logged, the instance
					// remains assigned.
					engageDal = new EngageDAL(engageConn, log);
					if (engageDal.Connected)
                        log.InfoFormat("Engage DB initialized - connected to {0}\\{1}",
                            engageDal.Server, engageDal.DB);
                    else
                        log.ErrorFormat("Cannot connect to Engage DB: {0}", engageDal.ConnectionError);
				}
				catch (Exception ex)
				{
                    log.Error("Could not connect to DB", ex);
				}

                // Falls back to a MongoDB server on the local host when no mongo connection string
                // is configured.
                string connectionString = (ConfigurationManager.ConnectionStrings["mongo"] == null) ? "mongodb://localhost" :
                    ConfigurationManager.ConnectionStrings["mongo"].ConnectionString;

                try
                {
                    // MongoDB connection initialization
                    string mongoDbName = (ConfigurationManager.AppSettings["mongodb"] == null) ? "GuestProfile" :
                        ConfigurationManager.AppSettings["mongodb"];

                    // Set before the client and collections are created so Guid fields such as
                    // SubscriptionID and FormKeyData.Key are written and queried in the standard
                    // representation.
                    BsonDefaults.GuidRepresentation = GuidRepresentation.Standard;
                    mongoClient = new MongoClient(connectionString);
                    mongoDb = mongoClient.GetDatabase(mongoDbName);
                    if (mongoDb != null)
                    {
                        // Get the collections
                        subscribers = mongoDb.GetCollection<Subscriber>("Subscribers");
                        triggerCache = mongoDb.GetCollection<ProfileResults>("TriggerCache");
                        searchCache = mongoDb.GetCollection<ProfileResults>("SearchCache");
                        if (ProfileCache)
                            profileCache = mongoDb.GetCollection<Profile>("ProfileCache");
                        performance = mongoDb.GetCollection<SubscriptionPerformance>("Performance");
                        formKeys = mongoDb.GetCollection<FormKeyData>("FormKeys");

                        // clean out everything from last time
                        subscribers.DeleteMany(x => true);
                        // Every collection emptied here holds runtime state (subscriptions,
                        // pending triggers, cached searches, form keys, counters); the profile
                        // cache is the only collection opened that is left intact.
                        triggerCache.DeleteMany(x => true);
                        searchCache.DeleteMany(x => true);
                        formKeys.DeleteMany(x => true);
                        performance.DeleteMany(x => true);

                        // Getting form key data
                        int minutes = 0;
                        // KeyExpiration "10" gives ten minutes; a missing or non-numeric value
                        // gives the five-minute default.
                        keyExpiration = (ConfigurationManager.AppSettings["KeyExpiration"] != null &&
                            Int32.TryParse(ConfigurationManager.AppSettings["KeyExpiration"], out minutes)) ?
                            TimeSpan.FromMinutes(minutes) : new TimeSpan(0, 5, 0);

                        // A configured, non-empty TestKey is seeded as a form key that never
                        // expires and accepts any source address ("*"), stamped with app's Id.
                        var testKey = ConfigurationManager.AppSettings["TestKey"];
                        Guid testKeyVal = Guid.Empty;
                        if (testKey != null && Guid.TryParse(testKey, out testKeyVal))
                        {
                            if (testKeyVal != Guid.Empty)
                                formKeys.InsertOne(new FormKeyData()
                                {
                                    Key = testKeyVal,
                                    Expiration = DateTime.MaxValue,
                                    SourceIP = "*",
                                    ApplicationId = app.Id,
                                    SessionId = Guid.Empty,
                                    UserId = null
                                });
                        }

                        // Empty lists are stored so the later AddToSet and Pull updates and the
                        // sums in Get(GetStats) always have arrays to work on.
                        perfMarkers = new SubscriptionPerformance
                        {
                            SubscribersOnHold = new List<Guid>(),
                            RollingQueryLatency = new List<LatencyTimer>(),
                            RollingTriggerLatency = new List<LatencyTimer>(),
                            RollingWaits = new List<DateTime>(),
                            RollingTriggers = new List<DateTime>()
                        };

                        // The insert is started without being awaited.
                        performance.InsertOneAsync(perfMarkers);
                    }
                }
                catch (Exception ex)
                {
                    // A failure here leaves mongoDb or the later collections unset and, through
                    // the check below, the release thread unstarted.
                    log.Error(string.Format("Could not connect to MongoDB at {0}", connectionString), ex);
                }

                // The release thread reads the trigger cache, so it starts only when both stores
                // exist; otherwise Any(Status) reports "Could not initialize".
                if (profileDal != null && mongoDb != null)
                {
                    triggerReleaseThread = new System.Threading.Thread(new ThreadStart(TriggerReleaseThread));
                    triggerReleaseThread.Start();
                }
            }
            catch (Exception ex)
            {
                // Catches parse errors from the settings and anything else raised outside the
                // inner database sections.
                log.Error("Could not initialize the service", ex);
            }
        }

        /// <summary>
        /// Returns true only for a "Bearer " header whose token ValidateToken accepts. The async
        /// validation runs on the thread pool and the request thread waits for it; exceptions other
        /// than SecurityTokenValidationException come out of Wait as an AggregateException and
        /// reach the handler that called this.
        /// </summary>
        private bool Authenticate(string authHeader)
        {
            log.Debug("auth request.");

            bool Success = false;
            string Issuer = oktaAccessUri;
            // Built on every call, so nothing is reused between requests: each authentication
            // fetches the issuer's OAuth authorization-server metadata and signing keys again.
            var configurationManager = new Microsoft
                                       .IdentityModel
                                       .Protocols
                                       .ConfigurationManager<OpenIdConnectConfiguration>(Issuer + "/.well-known/oauth-authorization-server",
                                                                                         new OpenIdConnectConfigurationRetriever(),
                                                                                         new HttpDocumentRetriever());

            // A missing header or another scheme fails before any network call; the prefix check
            // is case-sensitive, so "bearer " is rejected.
            if (string.IsNullOrEmpty(authHeader) || !authHeader.StartsWith("Bearer "))
            {
                return false;
            }

            var token = authHeader.Substring("Bearer ".Length);
            // Keeps personal data out of IdentityModel exception messages that may end up in the
            // log.
            IdentityModelEventSource.ShowPII = false;

            var validation = System.Threading.Tasks.Task.Run(async () =>
            {
                var validatedToken = await ValidateToken(token,
                                                   Issuer,
                                                   configurationManager);

                // A missing or different algorithm in the validated header is written to the log
                // as an error.
                var expectedAlg = "RS256";
                if ((validatedToken?.Header?.Alg == null) ||
                    (validatedToken?.Header?.Alg != expectedAlg))
                {
                    log.Error("The alg must be RS256.");
                }

                // The result is taken from whether ValidateToken returned a token.
                if (validatedToken == null) Success = false;
                else Success = true;
                return Success;
            });
            // Blocks until validation completes; Success is then read from the variable the lambda
            // assigned.
            validation.Wait();
            return Success;
        }


        /// <summary>
        /// Turns a SearchCriteria into a query on the profile cache, capped at ResultsLimit. Email
        /// and phone searches that include a name combine the name prefix filters with the contact
        /// value in one $and, while Id, Reservation and MemberId searches ignore names. Returns
        /// null for an Id search with an unrecognised source or for an unhandled type, which Search
        /// treats as a miss.
        /// </summary>
        private List<Profile> SearchProfileCache(SearchCriteria search)
        {
            bool noNameSearch;
            BsonArray nameSearch = GetNameWildcardFilter(search, out noNameSearch);
            switch (search.Type)
            {
                case GuestSearchType.Id:
                    // Parsed before the source is checked, so a non-numeric Identifier1 throws
                    // here for every Id search; Search catches it, logs it and goes on to the
                    // database.
                    var idAsInt = Int32.Parse(search.Identifier1);
                    // Identifier2 names the id source: "Internal" matches the internal profile id,
                    // while "PMS" or an empty value matches any entry in ProfileIds.
                    if (search.Identifier2 == "Internal")
                        return profileCache
                            .Find(p => p.ProfileInternalId == idAsInt)
                            .Limit(search.ResultsLimit).ToList();

                    if (search.Identifier2 == "PMS" || string.IsNullOrEmpty(search.Identifier2))
                        return profileCache
                            .Find(p => p.ProfileIds.Any(pp => pp.Id == search.Identifier1))
                            .Limit(search.ResultsLimit).ToList();
                    return null;

                case GuestSearchType.Email:
                    // nameSearch is null exactly when noNameSearch is true; in that case the
                    // address alone is matched.
                    if (noNameSearch || nameSearch == null)
                        return profileCache
                            .Find(p => p.EmailAddresses.Any(e => e.EmailAddress == search.Identifier3))
                            .Limit(search.ResultsLimit).ToList();

                    // The contact value is appended to the name filters, so first name "Jo" plus
                    // an address becomes $and of FirstName matching ^Jo, case-insensitive, and
                    // EmailAddresses.EmailAddress equal to the address.
                    nameSearch.Add(new BsonDocument { { "EmailAddresses.EmailAddress", search.Identifier3 } });
                    return profileCache
                        .Find(new BsonDocument("$and", nameSearch))
                        .Limit(search.ResultsLimit).ToList();

                case GuestSearchType.Phone:
                    if (noNameSearch || nameSearch == null)
                        return profileCache
                            .Find(p => p.PhoneNumbers.Any(pp => pp.Phone == search.Identifier3))
                            .Limit(search.ResultsLimit).ToList();

                    // Same combination as the email case, with the number compared against
                    // PhoneNumbers.Phone.
                    nameSearch.Add(new BsonDocument { { "PhoneNumbers.Phone", search.Identifier3 } });
                    return profileCache
                        .Find(new BsonDocument("$and", nameSearch))
                        .Limit(search.ResultsLimit).ToList();

                case GuestSearchType.Reservation:
                    return profileCache
                        .Find(p => p.GuestSummary.StayHistory.Any(data => data.ReservationId == search.Identifier1))
                        .Limit(search.ResultsLimit).ToList();

                case GuestSearchType.MemberId:
                    return profileCache
                        .Find(p => p.LoyaltyIds.Any(id => id.Id == search.Identifier1))
                        .Limit(search.ResultsLimit).ToList();

                case GuestSearchType.Name:
                    // A name search with both names blank returns the first ResultsLimit cached
                    // profiles with no filter.
                    if (noNameSearch || nameSearch == null)
                        return profileCache.Find(_ => true).Limit(search.ResultsLimit).ToList();

                    return profileCache
                        .Find(new BsonDocument("$and", nameSearch))
                        .Limit(search.ResultsLimit).ToList();

                default:
                    log.DebugFormat("SearchCriteria type not found. '{0}'", search.Type);
                    return null;
            }
        }

        /// <summary>
        /// Builds case-insensitive prefix matches for FirstName and LastName. One trailing
        /// underscore is stripped from each name first, so "Smi_" becomes ^Smi and a lone "_"
        /// becomes empty. When both names are blank after stripping, noNameSearch is true and null
        /// is returned; otherwise the array holds one or two documents ready to be wrapped in $and.
        /// </summary>
        private static BsonArray GetNameWildcardFilter(SearchCriteria search, out bool noNameSearch)
        {
            var firstName = search.Identifier1 ?? "";
            if (firstName.Length > 0 && firstName.Substring(firstName.Length - 1, 1) == "_")
                firstName = firstName.Substring(0, firstName.Length - 1);

            var lastName = search.Identifier2 ?? "";
            if (lastName.Length > 0 && lastName.Substring(lastName.Length - 1, 1) == "_")
                lastName = lastName.Substring(0, lastName.Length - 1);

            noNameSearch = string.IsNullOrWhiteSpace(lastName) && string.IsNullOrWhiteSpace(firstName);
            if (noNameSearch)
                return null;

            var nameSearch = new BsonArray();
            if (!string.IsNullOrWhiteSpace(firstName))
                nameSearch.Add(new BsonDocument { { "FirstName", new BsonDocument { { "$regex", "^" + firstName }, { "$options", "i" } } } });

            if (!string.IsNullOrWhiteSpace(lastName))
                nameSearch.Add(new BsonDocument { { "LastName", new BsonDocument { { "$regex", "^" + lastName }, { "$options", "i" } } } });

            return nameSearch;
        }
        /// <summary>
        /// Drops every cached search result set that contains the given customer, so the next
        /// search for them reads current data. customerId must be the numeric internal profile id;
        /// a parse failure is caught and logged and the purge is skipped. The delete is not
        /// awaited.
        /// </summary>
        private static void UpdateCaches(string customerId)
        {
            try
            {
                if(SearchCache)
                {
                    // Build the filter
                    var customerIdInt = int.Parse(customerId);
                    // ElemMatch selects result sets whose GuestProfiles array holds a profile with
                    // this internal id; the whole set is removed, not only that profile.
                    var filter = Builders<ProfileResults>.Filter.ElemMatch(x => x.GuestProfiles, p => p.ProfileInternalId == customerIdInt);

                    // Remove profile
                    searchCache.DeleteManyAsync(filter);
                }

                if(ProfileCache)
                {
                }
            }
            catch (Exception ex)
            {
                log.Error("Error Updating caches", ex);
            }
        }

        /// <summary>
        /// Runs the stored search identified by searchId against the group's property and records
        /// it in the search history. Returns null for an unknown group; otherwise Status is Pending
        /// for an empty list and ProfilesRetrieved when profiles were found. Neither cache is read
        /// or filled here. fk_history starts at -1 and is passed by ref to SetSearchHistory.
        /// </summary>
        private ProfileResults SearchById(SearchCriteria search, Subscriber subscriber, Session session, string searchWellatoPropertyId, out int fk_history, string requestorWellatoPropertyId, int groupId, int searchId, DateTime? startDate = null)
        {
            ProfileResults profileResults = null;
            fk_history = -1;
            Group group = engageDal.GetGroup(groupId);
            if (group == null)
            {
                log.Error("No groupid found. " + groupId);
                return null;
            }
            string wellatoPropertyId = group.WellatoPropertyId;

            List<Profile> profiles = profileDal.GetProfileBySearchId(searchId, wellatoPropertyId, startDate, engageDal);
            // Every profile is given the group's DateFormat.
            foreach (var p in profiles)
                p.DateFormat = group.DateFormat;

            profileResults = new ProfileResults
            {
                Status = (profiles.Count == 0) ? WaitResult.Pending : WaitResult.ProfilesRetrieved,
                SubscriptionID = Guid.Empty,
                Type = search.Type,
                Identifier1 = search.Identifier1,
                Identifier2 = search.Identifier2,
                Identifier3 = search.Identifier3,
                Count = search.ResultsLimit,
                GuestProfiles = profiles,
                LookupTime = DateTime.Now
            };

            // Always overwrites whatever origin the caller set.
            search.RequestOrigin = "Dashboard";
            if (profileResults != null)
            {
                engageDal.SetSearchHistory(
                    search,
                    profiles,
                    HistoryRecordType.Search,
                    (session == null) ? null : session.UserId,
                    (session == null) ? Guid.Empty : session.SessionId,
                    (subscriber == null) ? groupId : groupId,
                    ref fk_history,
                    searchWellatoPropertyId: searchWellatoPropertyId,
                    requestorWellatoPropertyId: requestorWellatoPropertyId,
                    subscriberId: (subscriber == null) ? null : subscriber.SubscriberId1,
                    subscriberId2: (subscriber == null) ? null : subscriber.SubscriberId2
                    );
            }
            return profileResults;
        }

        /// <summary>
        /// Resolves a search through up to three sources in order: the MongoDB search cache, the
        /// profile cache, then the profile database, each tried only when the previous one produced
        /// nothing. Every hit writes a search-history row, typed Trigger when the subscriber has a
        /// non-empty SubscriptionID and Search otherwise. Database results are added to the search
        /// cache and their latency to the rolling statistics. A failure inside a cache tier is
        /// logged and treated as a miss.
        /// </summary>
        private ProfileResults Search(SearchCriteria search, Subscriber subscriber, Session session, string searchWellatoPropertyId, out int fk_history, string requestorWellatoPropertyId, bool fullProfiles = true, 
            int? groupId = null, DateTime? startDate = null, SearchIdType? idType = null)
        {
            ProfileResults profileResults = null;

            // The group list is read on every call and passed to the data layer as property
            // context; currentGroupInfo stays null when groupId is null or matches no group.
            var groupDaoList = engageDal.GetGroups().ToList();

            var groupList = groupDaoList.Select(gr => new GroupInfo(gr.Id, gr.WellatoPropertyId, gr.DateFormat, gr.Brand, gr.HotelName)).ToList();
            var currentGroupInfo = groupList.FirstOrDefault(gi => groupId.HasValue && gi.GroupId == groupId.Value);

            var propertyInfo = new GuestProfileDAL.GroupPropertyInfo() { GroupInfo = groupList, CurrentGroupInfo = currentGroupInfo };

            fk_history = -1;

            if (SearchCache)
            {
                try
                {

                    // Cache expiry happens here: entries whose LookupTime is more than
                    // cacheTimeout seconds old (900 means fifteen minutes) are deleted before the
                    // lookup, without awaiting the delete.
                    searchCache.DeleteManyAsync(x => x.LookupTime < DateTime.Now.Subtract(new TimeSpan(0, 0, cacheTimeout)));
                    // Any new search field added must be tested to distinguish the new result
                    profileResults = searchCache.Find(x => x.Type == search.Type &&
                                x.Identifier1 == search.Identifier1 &&
                                x.Identifier2 == search.Identifier2 &&
                                x.Identifier3 == search.Identifier3 &&
                                x.SearchFilterType == search.SearchFilterType &&
                                x.GroupId == groupId &&
                                x.Count == search.ResultsLimit
                           ).FirstOrDefault();

                    // On an exact-match miss for an Id search, a cached set that already holds the
                    // profile is reused. "Internal" compares the internal id; "PMS" compares only
                    // the first ProfileIds entry; other sources skip this step.
                    if (profileResults == null && search.Type == GuestSearchType.Id)
                    {
                        // A non-numeric Identifier1 throws here, which the catch below turns into
                        // a miss for this tier.
                        var idAsInt = Int32.Parse(search.Identifier1);
                        if (search.Identifier2 == "Internal")
                        {
                            profileResults = searchCache.Find(x => x.GuestProfiles.Any(p => p.ProfileInternalId == idAsInt)).FirstOrDefault();
                        }
                        else if (search.Identifier2 == "PMS")
                        {
                            profileResults = searchCache.Find(x => x.GuestProfiles.Any(p => p.ProfileIds.Length > 0 && p.ProfileIds[0].Id == search.Identifier1)).FirstOrDefault();
                        }

                        if (profileResults != null)
                        {
                            // Only the matching profiles are kept from the larger cached set; when
                            // exactly one matches, its guest summary is loaded with the current
                            // property context.
                            var profiles = profileResults.GuestProfiles.Where(p => (search.Identifier2 == "Internal" && p.ProfileInternalId.ToString() == search.Identifier1) ||
                                                                                     (search.Identifier2 == "PMS" && p.ProfileIds.Length != 0 && p.ProfileIds[0].Id == search.Identifier1)).ToList();

                            if (profiles.Count == 1)
                                profileDal.LoadGuestSummary(profiles[0], engageDal, propertyInfo, startDate);

                            // Stored as a new cache entry so the exact-match lookup finds it next
                            // time; GroupId is not set, so it only matches later searches made
                            // without a group.
                            profileResults = new ProfileResults
                            {
                                Status = WaitResult.ProfilesRetrieved,
                                Type = search.Type,
                                Identifier1 = search.Identifier1,
                                Identifier2 = search.Identifier2,
                                Identifier3 = search.Identifier3,
                                GuestProfiles = profiles,
                                SearchFilterType = search.SearchFilterType,
                                Count = search.ResultsLimit,
                                LookupTime = DateTime.Now
                            };
                            searchCache.InsertOne(profileResults);
                        }
                    }

                    // Defaults to Manual when the caller set no origin.
                    if (search.RequestOrigin == null) search.RequestOrigin = "Manual";
                    if (profileResults != null)
                        engageDal.SetSearchHistory(
                            search,
                            profileResults.GuestProfiles,
                            (subscriber == null || subscriber.SubscriptionID == Guid.Empty) ? HistoryRecordType.Search : HistoryRecordType.Trigger,
                            (session == null) ? null : session.UserId,
                            (session == null) ? Guid.Empty : session.SessionId,
                            subscriber == null ? groupId : subscriber.GroupId,
                            ref fk_history,
                            searchWellatoPropertyId: searchWellatoPropertyId,
                            requestorWellatoPropertyId: requestorWellatoPropertyId,
                            subscriberId: (subscriber == null) ? null : subscriber.SubscriberId1,
                            subscriberId2: (subscriber == null) ? null : subscriber.SubscriberId2);
                }
                catch (Exception ex)
                {
                    log.Error("Could not search cached results", ex);
                    // Discards any partial result so the next tier runs.
                    profileResults = null;
                }
            }

            if (ProfileCache)
            {
                try
                {
                    // Runs only after a search-cache miss; a null from SearchProfileCache is also
                    // a miss and leads to the database.
                    if (profileResults == null && profileCache != null)
                    {
                        var profiles = SearchProfileCache(search);
                        if (profiles != null)
                        {
                            profileResults = new ProfileResults
                            {
                                Status = WaitResult.ProfilesRetrieved,
                                SubscriptionID = (subscriber == null) ? Guid.Empty : subscriber.SubscriptionID,
                                Type = search.Type,
                                Identifier1 = search.Identifier1,
                                Identifier2 = search.Identifier2,
                                Identifier3 = search.Identifier3,
                                GuestProfiles = profiles,
                                Count = search.ResultsLimit,
                                LookupTime = DateTime.Now
                            };

                            if (search.RequestOrigin == null) search.RequestOrigin = "Manual";
                            engageDal.SetSearchHistory(
                                search,
                                profileResults.GuestProfiles,
                                (subscriber == null || subscriber.SubscriptionID == Guid.Empty) ? HistoryRecordType.Search : HistoryRecordType.Trigger,
                                (session == null) ? null : session.UserId,
                                (session == null) ? Guid.Empty : session.SessionId,
                                subscriber == null ? groupId : subscriber.GroupId,
                                ref fk_history,
                                searchWellatoPropertyId: searchWellatoPropertyId,
                                requestorWellatoPropertyId: requestorWellatoPropertyId,
                                subscriberId: (subscriber == null) ? null : subscriber.SubscriberId1,
                                subscriberId2: (subscriber == null) ? null : subscriber.SubscriberId2);
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.Error("Could not search profile cache results", ex);
                    profileResults = null;
                }
            }

            // The database is the last resort and always produces a result object, even with zero
            // profiles.
            if (profileResults == null)
            {
                Stopwatch stopwatch = new Stopwatch();
                stopwatch.Start();

                // fullProfiles is false for trigger searches; idType is passed straight through.
                var profiles = profileDal.GetProfile(search, fullProfiles, true, propertyInfo, engageDal, startDate, idType);
                profileResults = new ProfileResults
                {
                    Status = (profiles.Count == 0) ? WaitResult.Pending : WaitResult.ProfilesRetrieved,
                    SubscriptionID = (subscriber == null) ? Guid.Empty : subscriber.SubscriptionID,
                    Type = search.Type,
                    Identifier1 = search.Identifier1,
                    Identifier2 = search.Identifier2,
                    Identifier3 = search.Identifier3,
                    GuestProfiles = profiles,
                    SearchFilterType = search.SearchFilterType,
                    Count = search.ResultsLimit,
                    GroupId = groupId,
                    LookupTime = DateTime.Now
                };

                // The timing covers the database call and building the result, not caching or
                // history writing.
                stopwatch.Stop();

                if (SearchCache)
                    searchCache.InsertOne(profileResults);

                if (search.RequestOrigin == null) search.RequestOrigin = "Manual";
                engageDal.SetSearchHistory(
                    search,
                    profiles,
                    (subscriber != null && subscriber.SubscriptionID != Guid.Empty) ? HistoryRecordType.Trigger : HistoryRecordType.Search,
                    (session == null) ? null : session.UserId,
                    (session == null) ? Guid.Empty : session.SessionId,
                    subscriber == null ? groupId : subscriber.GroupId,
                    ref fk_history,
                    searchWellatoPropertyId: searchWellatoPropertyId,
                    requestorWellatoPropertyId: requestorWellatoPropertyId,
                    subscriberId: (subscriber == null) ? null : subscriber.SubscriberId1,
                    subscriberId2: (subscriber == null) ? null : subscriber.SubscriberId2,
                    latencyMs: stopwatch.ElapsedMilliseconds
                    );

                // track for statistics
                try
                {
					// AddToSet appends this sample to RollingQueryLatency on the counters
					// document; nothing in this method trims the list.
					performance.UpdateOne(x => true,
						Builders<SubscriptionPerformance>.Update.AddToSet(y => y.RollingQueryLatency,
						new LatencyTimer
						{
							TimeStamp = DateTime.Now,
							Milliseconds = Convert.ToInt32(stopwatch.ElapsedMilliseconds)
						}));
                }
                catch(Exception ex)
                {
                    log.Error("Error tracking query latency", ex);
                }
            }

            if (profileResults != null)
            {
                // A single result is tagged with the requested group's info, which is null when no
                // groupId was given.
                if (profileResults.GuestProfiles != null && profileResults.GuestProfiles.Count == 1)
                    profileResults.GuestProfiles.First().CurrentGroup = propertyInfo.CurrentGroupInfo;
            }

            return profileResults;
        }


        #region Public methods for simple service status information


        /// <summary>
        /// Reports assembly name and version, host name, the two database endpoints and the
        /// versions of loaded modules; Version.ToString(3) keeps major.minor.build, for example
        /// 2.4.1. No authentication is done, and profileDal and mongoClient are read directly, so
        /// both must have been set up.
        /// </summary>
        public DeploymentInfo Any(Deployment request)
        {
			var assemblyName = asm.GetName();

            var connections = new List<DbConnectionInfo>();
            connections.Add(new DbConnectionInfo { Name = "norreRio", Host = profileDal.Server + "/" + profileDal.DB });
            connections.Add(new DbConnectionInfo { Name = "MongoDB", Host = mongoClient.Settings.Server.Host + "/" + mongoDb.DatabaseNamespace.DatabaseName });

            return new DeploymentInfo
            {
                AssemblyName = assemblyName.Name,
                Version = assemblyName.Version.ToString(3),
                Host = System.Net.Dns.GetHostName(),
                Connections = connections.ToArray(),
                Dependencies = asm.GetModules(false).Map(x => new DependencyInfo { AssemblyName = x.Name, Version = x.Assembly.GetName().Version.ToString(3) }).ToArray()
            };
        }
        /// <summary>
        /// Returns "Could not initialize" when a core static is missing, the thread state when the
        /// release thread is neither running nor waiting, and otherwise the profile layer's own
        /// status text. The release thread spends most of its time in Thread.Sleep, so
        /// WaitSleepJoin counts as normal.
        /// </summary>
        public string Any(Status request)
        {
            return (app == null || profileDal == null || mongoDb == null || triggerReleaseThread == null) ? "Could not initialize" :
                (triggerReleaseThread.ThreadState != System.Threading.ThreadState.Running && triggerReleaseThread.ThreadState != System.Threading.ThreadState.WaitSleepJoin) ? "Trigger release = " + triggerReleaseThread.ThreadState.ToString() :
                profileDal.Status;
        }
        /// <summary>
        /// Runs a timed probe search and returns a plain-text report with host name, local IPv4
        /// address, caller address, elapsed milliseconds, profile count and any error. The probe is
        /// a name search with "_" for both names, limited to 50 results, followed by a guest
        /// summary load for each profile.
        /// </summary>
        public string Any(StatusReport request)
        {
            var report = "Status Report\nServer:{0}\nServer Ip: {1}\nRequesting IP:{2}\nReport Time:{3}\nReport Count:{4}\nReport Error:{5}";

            int count = 0;
            string machineName = Environment.MachineName;
            string serverIPAddress = GetLocalIPAddress();
            string remoteIp = Request.RemoteIp;
            string reportError = string.Empty;

            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                var search = SearchCriteria.SearchByName("_", "_", false, null);
                search.ResultsLimit = 50;

                var profiles = profileDal.GetProfile(search, false, true, null, engageDal); //All properties, all dates for Guest Profile History
                foreach (Profile p in profiles)
                    profileDal.LoadGuestSummary(p, engageDal, null);
                count = profiles.Count;
            }
            catch (Exception e)
            {
                // The error text goes into the report instead of being thrown, so the host and
                // timing fields are still returned.
                reportError = e.ToString();
            }

            stopwatch.Stop();
            return string.Format(report, machineName, serverIPAddress, remoteIp, stopwatch.ElapsedMilliseconds, count, reportError);
        }

        /// <summary>
        /// Returns the first IPv4 address of this host, or an empty string when it has none.
        /// </summary>
        static string GetLocalIPAddress()
        {
            var host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (var ip in host.AddressList)
            {
                if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    return ip.ToString();
                }
            }
            return "";
        }

        #endregion

        #region Subscription service methods

        /// <summary>
        /// Issues a new form key to an authenticated caller, stored with the caller's address and
        /// an expiry of now plus keyExpiration. A failed authentication returns Guid.Empty instead
        /// of an error. Expired keys are purged only here, each time a key is issued.
        /// </summary>
        public Guid Post(RegisterFormKey request)
        {
			log.DebugFormat("RegisterFormKey: {0}", string.IsNullOrEmpty(this.Request.Headers["Authorization"]) ? "no authorization" : "authorization present");
            Guid key = Guid.Empty;
			log.DebugFormat("RegsiterFormKey ");

			if (this.Authenticate(Request.Headers["Authorization"]))
            {
                // Create a new form key
                key = Guid.NewGuid();
                FormKeyData data = new FormKeyData
                {
                    Key = key,
                    Expiration = DateTime.Now.Add(keyExpiration),
                    SourceIP = Request.RemoteIp
                };

                // Insert the new form key
                formKeys.InsertOne(data);

				// Remove all the expired keys
				formKeys.DeleteMany(x => x.Expiration < DateTime.Now);
            }

            return key;
        }

        #endregion

        #region Guest request methods (handles guest profile requests)

        /// <summary>
        /// Gets the statistics for the service
        /// </summary>
        /// <param name="request">get statistics request</param>
        /// <returns>statistics</returns>
        public Statistics Get(GetStats request)
        {
            var tenMinutesAgo = DateTime.Now.Subtract(new TimeSpan(0, 10, 0));
            // Reads the counters document inserted at startup; this assumes it exists.
            var perf = performance.Find(x => true).FirstOrDefault();
            return new Statistics
            {
                Subscriptions = Convert.ToInt32(subscribers.Count(x => true)),
                WaitingTriggers = Convert.ToInt32(triggerCache.Count(x => true)),
                SubscribersOnHold = perf.SubscribersOnHold.Count,

                ResultsInCache = Convert.ToInt32(searchCache.Count(x => true)),
                RollingTriggerLatency = perf.RollingTriggerLatency.Sum(x => x.Milliseconds) / Math.Max(perf.RollingTriggerLatency.Count, 1),
                RollingQueryLatency = perf.RollingQueryLatency.Sum(x => x.Milliseconds) / Math.Max(perf.RollingQueryLatency.Count, 1),
                RollingWaits = perf.RollingWaits.Count,
                RollingTriggers = perf.RollingTriggers.Count
            };
        }

        private static async System.Threading.Tasks.Task<JwtSecurityToken> ValidateToken(string token,
                                                                                          string issuer,
                                                                                          IConfigurationManager<OpenIdConnectConfiguration> configurationManager,
                                                                                          CancellationToken ct = default(CancellationToken))
        {
            // Empty input is rejected before any network call.
            if (string.IsNullOrEmpty(token))
                throw new ArgumentNullException(nameof(token));

            if (string.IsNullOrEmpty(issuer))
                throw new ArgumentNullException(nameof(issuer));

            var discoveryDocument = await configurationManager.GetConfigurationAsync(ct);
            var signingKeys = discoveryDocument.SigningKeys;

            // With a two-minute clock skew, a token that expired 90 seconds ago still passes,
            // while one that expired three minutes ago fails.
            var validationParameters = new TokenValidationParameters
            {
                RequireExpirationTime = true,
                RequireSignedTokens = true,
                ValidateIssuer = true,
                ValidIssuer = issuer,
                ValidateIssuerSigningKey = true,
                IssuerSigningKeys = signingKeys,
                ValidateLifetime = true,
                ClockSkew = TimeSpan.FromMinutes(2),
                ValidateAudience = true,
                ValidAudience = "api://default"
            };

            try
            {
                var principal = new JwtSecurityTokenHandler()
                                .ValidateToken(token,
                                               validationParameters,
                                               out var rawValidatedToken);

                return (JwtSecurityToken)rawValidatedToken;
            }
            catch (SecurityTokenValidationException)
            {
                // The token failed validation
                return null;
            }
        }

        /// <summary>
        /// Returns a property's dashboard summary for a date range. The property comes from the
        /// request or, when absent, from the group, which also supplies the date format; with an
        /// explicit property the date format stays null. An unknown group, a failed authentication
        /// or a missing data layer each return null without an HTTP error.
        /// </summary>
        public DashboardSummary Get(GetPropertyDaily request)
        {
            string dateFormat = null;

            if (profileDal != null && engageDal != null && Authenticate(Request.Headers["Authorization"]))
            {
                var property = request.WellatoPropertyId;
                if (string.IsNullOrEmpty(property))
                {
                    var group = engageDal.GetGroup(request.GroupId);
                    if (group == null)
                    {
                        log.Error("no groupid found. " + request.GroupId);
                        return null;
                    }
                    property = group.WellatoPropertyId;
                    dateFormat = group.DateFormat;
                }

                DashboardSummary result = new DashboardSummary { DateFormat = dateFormat };

                // The summary comes from the data layer, so the date format is set on that object
                // afterwards.
                result = profileDal.GetPropertySummary(property, request.StartDate, request.EndDate, engageDal);
                result.DateFormat = dateFormat;

                return result;
            }
            return null;
        }
		/// <summary>
		/// Rounds value to the nearest integer and handles possible 0 denominators
		/// </summary>
		private static double SmartRound(int count, int amount)
		{
			// Gives amount as a percentage of count. Math.Round uses banker's rounding, so 3 of 8
			// is 37.5 and rounds to 38, while 1 of 8 is 12.5 and rounds to 12.
			if (count == 0 || amount == 0)
				return 0;
			else
				return Math.Round(((double)amount / (double)count) * 100);
		}

		/// <summary>
		/// Gets a set of guest profiles matching the given search filter, property and date criteria
		/// </summary>
		/// <param name="request">guest request object (a search filter, search date ranges, a property and some miscellaneous flags)</param>
		/// <returns>A list of profiles matching the request</returns>
		public GuestRequestResults Post(BulkGuestRequest request)
        {
            // The format string has no placeholder, so only the fixed text is logged.
            log.DebugFormat("GuestRequest from ", new object[] { });
            int fk_history = 0;
			// With profileDal missing the call returns an unsuccessful result instead of a 403, so
			// a failed startup and a rejected token look different to the client.
			if (profileDal != null && Authenticate(Request.Headers["Authorization"]))
            {
                // Loads profiles for the listed customer ids, and the data layer supplies the
                // history id; Success is false for an empty list.
                List<Profile> profiles = profileDal.GetProfiles(request.CustomerIds, out fk_history);
                return new GuestRequestResults { HistoryId = fk_history, Results = profiles, Success = (profiles.Count == 0) ? false : true };
            }
            else
            {
                // The format string has no placeholder, so the message is just "Authentication
                // failed".
                if(profileDal != null) throw new HttpError(HttpStatusCode.Forbidden, string.Format("Authentication failed",
							"unknown application"));
                return new GuestRequestResults { Success = false };
            }
		}

        /// <summary>
        /// Gets a set of guest profiles (Rich object) matching the given search filter, property and date criteria
        /// </summary>
        /// <param name="request">guest request object (a search filter, search date ranges, a property and some miscellaneous flags)</param>
        /// <returns>Returns a GuestRequestResults class with Success as true or false</returns>
        public GuestRequestResults Get(GuestRequest3 request)
        {
            // Starts as unsuccessful so every early return reports failure.
            GuestRequestResults r = new GuestRequestResults { Success = false };
            log.DebugFormat("GuestRequest", new object[] { });
            int fk_history;
			if (profileDal != null && Authenticate(Request.Headers["Authorization"]))
            {
                // Exceptions from GuestSearch are not caught here and become an error response,
                // unlike Get(GuestRequest).
                var profiles = GuestSearch(
                        request.Identifier1, request.Identifier2, request.Identifier3, request.SearchType,
                        request.GroupId, request.Search, request.SearchId,
						request.StartDate, request.GlobalProfile, out fk_history, 
                        request.IdType
                );

                // An invalid search gives no list.
                r.Success = profiles != null && profiles.Any();
                // fk_history stays 0 when GuestSearch rejects the criteria.
                r.HistoryId = fk_history;
                r.Results = profiles;

                return r;
            }
            else
            {
                if (profileDal != null)
                {
                    throw new HttpError(HttpStatusCode.Forbidden, string.Format("Authentication failed",
                            "unknown application"));
                }
                return r;
            }
        }

        /// <summary>
        /// Gets a set of guest profiles (Anonymous object within a List) matching the given search filter, property and date criteria
        /// </summary>
        /// <param name="request">guest request object (a search filter, search date ranges, a property and some miscellaneous flags)</param>
        /// <returns>A list of profiles matching the request</returns>
        public List<Profile> Get(GuestRequest request)
        {
            log.DebugFormat("GuestRequest", new object[] { });
            if (profileDal != null && Authenticate(Request.Headers["Authorization"]))
            {
                try
                {
                    int fk_history;
                    // Same search as GuestRequest3 without IdType; any exception is logged and
                    // returns null instead of an error response.
                    return GuestSearch(
                            request.Identifier1, request.Identifier2, request.Identifier3, request.SearchType,
                            request.GroupId, request.Search, request.SearchId,
                            request.StartDate, request.GlobalProfile, out fk_history);
                }
                catch (Exception ex)
                {
                    log.Error("Error retrieving profiles", ex);
                    return null;
                }
            }
            else
            {
                if (profileDal != null)
                    throw new HttpError(HttpStatusCode.Forbidden, string.Format("Authentication failed ",
                            "unknown application"));
                return null;
            }
        }

        /// <summary>
        /// Checks that the search type has its required identifier, then runs SearchById when both
        /// groupId and searchId are given and Search otherwise. Returns null after a warning when
        /// the identifier is missing. The text "null" in identifier1 or identifier2, in any letter
        /// case, counts as missing, but only for this check: the search object passed on keeps its
        /// own identifiers. With globalProfile set, only profiles whose internal id equals their
        /// global id are returned.
        /// </summary>
        private List<Profile> GuestSearch(string identifier1, string identifier2, string identifier3, GuestSearchType searchType,
            int? groupId, SearchCriteria search, int? searchId, DateTime? startDate, bool globalProfile, out int fk_history,
            SearchIdType? idType = null, Session session = null)
        {
            fk_history = 0;
            log.DebugFormat("GuestRequest authenticated", new object[] { });

            identifier1 = (identifier1 != null && identifier1.ToLower() != "null") ? identifier1 : null;
            identifier2 = (identifier2 != null && identifier2.ToLower() != "null") ? identifier2 : null;

			// if given email or phone search with no other criteria then return all the profiles
			if ((searchType == GuestSearchType.Email || searchType == GuestSearchType.Phone) && (identifier3 == null))
			{
				// Both the local type and search.Type change, so the downstream search and its
				// cache key use Name.
				searchType = GuestSearchType.Name;
				search.Type = GuestSearchType.Name;
			}

            // Email and phone need search.Identifier3; Id, Reservation and MemberId need
            // identifier1; Name is always accepted, even with both names empty.
            if (((searchType == GuestSearchType.Email || searchType == GuestSearchType.Phone) && search.Identifier3 != null)
                || ((searchType == GuestSearchType.Id
                    || searchType == GuestSearchType.Reservation
                    || searchType == GuestSearchType.MemberId) && identifier1 != null)
                || searchType == GuestSearchType.Name)
            {
                // The null subscriber makes the history record type Search.
                ProfileResults results = (groupId != null && searchId != null)
                    ? SearchById(search, null, session, null, out fk_history, null, groupId.Value, searchId.Value, startDate)
                    : Search(search, null, session, null, out fk_history, null, fullProfiles: true, groupId: groupId, startDate: startDate, idType: idType);
                // For example, a result holding a profile with internal id 12 and global id 12
                // plus one with internal id 15 and global id 12 keeps only the first.
                var profiles = (globalProfile)
                    ? results.GuestProfiles.Where(x => x.ProfileInternalId == x.ProfileGlobalId).ToList()
                    : results.GuestProfiles;

                return profiles;
            }

            log.WarnFormat("Search by {0} invalid: '{1}', '{2}', '{3}', '{4}'", searchType, identifier1, identifier2, identifier3, idType);
            return null;
        }

        /// <summary>
        /// Replaces a guest's special requests for a property and then purges cached searches
        /// containing that guest. Errors come back as Failure with the exception message and failed
        /// authentication as Forbidden, both in the result rather than thrown. session is never
        /// assigned here, so the update carries a null user id.
        /// </summary>
        public OperationResult Post(UpdateSpecialRequests request)
        {
            Session session = null;
            OperationStatus status = OperationStatus.Success;
			var auth = CSSOAuth.GetAuthorization(this.Request.Headers["Authorization"]);
			
			string msg = string.Empty;
			if (engageDal!= null && Authenticate(Request.Headers["Authorization"]))
            {
                try
                {
                    string wellatoPropertyId = request.WellatoPropertyId;
                    // Without a property id in the request the group's is used; an unknown group
                    // leaves it empty.
                    if (string.IsNullOrEmpty(wellatoPropertyId))
                    {
                        var group = engageDal.GetGroup(request.GroupId);
                        if (group != null)
                            wellatoPropertyId = group.WellatoPropertyId;
                    }

                    engageDal.UpdateSpecialRequests(
                        session?.UserId,
                        request.GroupId,
                        wellatoPropertyId,
                        request.CustomerId, request.UpdatedSpecialRequests.ToList());

                    // Runs after the update so the next search reads the new requests; CustomerId
                    // must be the numeric internal id, otherwise only the purge is skipped.
                    UpdateCaches(request.CustomerId);
                }
                catch (Exception ex)
                {
                    log.Error("Error updating Special Requests.", ex);
                    status = OperationStatus.Failure;
                    msg = ex.Message;
                }
            }
            else status = OperationStatus.Forbidden;
            return new OperationResult { Status = status, Message = msg };
        }

        public HistoryReqResults Get(HistoryRequest request)
        {
            // Errors and failed authentication both return this empty result object.
            HistoryReqResults r = new HistoryReqResults();
            if (engageDal != null && Authenticate(Request.Headers["Authorization"]))
            {
                try
                {
                    var list = engageDal.GetSearchHistory(
                        request.GroupId,
                        request.SSOUserId,
                        request.SearchType,
                        request.RecordType,
                        request.StartDate,
                        request.EndDate,
                        request.ResultsLimit,
                        request.RequestOrigin);
                    // The summary is computed from the records just fetched, over the same date
                    // range.
                    if (request.IncludeSummary)
                        r.Summary = engageDal.GetSearchSummary(request.StartDate, request.EndDate, list);
                    r.Records = list;
                }
                catch (Exception ex)
                {
                    log.Error("Error retrieving history", ex);
                }
            }
            return r;
        }

        /// <summary>
        /// Given a guest customer ID, retrieves a list of icons relevant for them
        /// 
        /// Example:  Represent the "rewards member" icon, or "platinum card holder", the dots that represent
        /// platinum card status in their profile.
        /// </summary>
        public List<string> Get(GetIconForGuest request)
        {
            // Used only to name the caller in the 403 message; access itself is decided by
            // Authenticate.
            var authorization = CSSOAuth.GetAuthorization(this.Request.Headers["Authorization"]);
            Session session = null;	// token can only be used server-to-server, so this user is invalid
            if (profileDal != null && Authenticate(Request.Headers["Authorization"]))
            {
                try
                {
                    var icons = profileDal.GetIconList(request.SourceGuestId);
                    return icons;
                }
                catch (Exception ex)
                {
                    log.Error("Error retrieving icons", ex);
                    return null;
                }
            }
            else
            {
                // The message names the signing application, or else says whether a form key was
                // supplied.
                if (profileDal != null)
                    throw new HttpError(HttpStatusCode.Forbidden, string.Format("Authentication failed for {0}",
                            authorization.Sig == null ? request.FormKey != null ? "given form key" : "unknown application"
                            : string.Format("{0} application", authorization.Sig.SigningId)));
                return null;
            }
        }

        /// <summary>
        /// Searches reservations by id, source guest id, property, arrival window and guest name,
        /// all passed straight to the data layer. Errors return null; failed authentication gives
        /// 403 when the data layer exists and null otherwise.
        /// </summary>
        public List<Reservation> Get(ReservationSearch request)
        {
            CSSOAuth.Authentication authorization = CSSOAuth.GetAuthorization(this.Request.Headers["Authorization"]);
            Session session = null;	// token can only be used server-to-server, so this user is invalid
            if (profileDal != null && Authenticate(Request.Headers["Authorization"]))
            {
                try
                {
                    var reservations = profileDal.GetReservation(
                            request.ReservationId,
                            request.SourceGuestId,
                            request.WellatoPropertyId,
                            request.ArrivalFrom,
                            request.ArrivalTo,
                            request.FirstName,
                            request.LastName);
                    return reservations;
                }
                catch (Exception ex)
                {
                    log.Error("Error retrieving reservations", ex);
                    return null;
                }
            }
            else
            {
                if (profileDal != null)
                    throw new HttpError(HttpStatusCode.Forbidden, string.Format("Authentication failed for {0}",
                            authorization.Sig == null ? request.FormKey != null ? "given form key" : "unknown application"
                            : string.Format("{0} application", authorization.Sig.SigningId)));
                return null;
            }
        }

        /// <summary>
        /// Returns a user's search history across all groups and record types within a date range,
        /// passing -1 as the results limit. Errors return null; failed authentication gives 403
        /// when the Engage layer exists.
        /// </summary>
        public List<HistoryRecord> Get(SearchHistoryRequest request)
        {
			CSSOAuth.Authentication authorization = CSSOAuth.GetAuthorization(this.Request.Headers["Authorization"]);
			if (engageDal != null && Authenticate(Request.Headers["Authorization"]))
            {
                try
                {
                    var history = engageDal.GetSearchHistory(
                        null,
                        request.UserId,
                        request.SearchType,
                        null,
                        request.StartDate,
                        request.EndDate,
                        -1,
                        request.RequestOrigin);
                    return history;
                }
                catch (Exception ex)
                {
                    log.Error("Error retrieving search history", ex);
                    return null;
                }
            }
            else
            {
                if (engageDal != null)
                    throw new HttpError(HttpStatusCode.Forbidden, string.Format("Authentication failed for {0}",
							authorization.Sig == null ? "unknown application" : string.Format("{0} application",
							authorization.Sig.SigningId)));
                return null;
            }
        }

        /// <summary>
        /// Looks up guest info by CRM profile, property, source profile and reservation ids. There
        /// is no try/catch here, so data-layer exceptions become error responses.
        /// </summary>
        public List<TravelClickGuestInfo> Get(GetTCProfile request)
        {
			CSSOAuth.Authentication authorization = CSSOAuth.GetAuthorization(this.Request.Headers["Authorization"]);
			if (profileDal != null && Authenticate(Request.Headers["Authorization"]))
            {
                var tc = profileDal.GetTCProfile(request.CRMProfileId, request.WellatoPropertyId,
                        request.SourceProfileId, request.ReservationId);
                return tc;
            }
            else
            {
                if (profileDal != null)
                    throw new HttpError(HttpStatusCode.Forbidden, string.Format("Authentication failed for {0}",
							authorization.Sig == null ? "unknown application" : string.Format("{0} application",
							authorization.Sig.SigningId)));
                return null;
            }
        }

        /// <summary>
        /// Builds one SearchCriteria from the first non-empty identifier, in the order guest id,
        /// CRM id, reservation, membership, email, phone, last name, and runs it through Search
        /// with a Subscriber carrying the requesting agent and group. That Subscriber has an empty
        /// SubscriptionID, so history records a Search, and no groupId is passed, so the cache
        /// lookup matches entries stored without a group. With no identifier set, the default
        /// SearchCriteria is searched.
        /// </summary>
        public List<Profile> Get(GuestRequest2 request)
        {
            List<Profile> profiles = new List<Profile>();
            Session session = null;
			CSSOAuth.Authentication authorization = CSSOAuth.GetAuthorization(this.Request.Headers["Authorization"]);
			log.DebugFormat("GuestRequest from {0}", (authorization != null && authorization.Sig != null) ?
				authorization.Sig.SigningId : "unknown application");
			if (profileDal != null && Authenticate(Request.Headers["Authorization"]))
            {
                try
                {
                    log.DebugFormat("GuestRequest authenticated", new object[] { });
                    SearchCriteria search = new SearchCriteria();

                    // A guest id is a PMS profile id and a CRM id is the internal one. Every
                    // branch clamps ResultsLimit to 0..10000, so 50000 becomes 10000 and -5
                    // becomes 0.
                    if (!string.IsNullOrEmpty(request.GuestId))
                        search = new SearchCriteria
                        {
                            Type = GuestSearchType.Id,
                            Identifier1 = request.GuestId,
                            Identifier2 = "PMS",
                            ResultsLimit = Clamp(request.ResultsLimit, 0, 10000)
                        };
                    else if (!string.IsNullOrEmpty(request.CRMId))
                        search = new SearchCriteria
                        {
                            Type = GuestSearchType.Id,
                            Identifier1 = request.CRMId,
                            Identifier2 = "Internal",
                            ResultsLimit = Clamp(request.ResultsLimit, 0, 10000)
                        };
                    else if (!string.IsNullOrEmpty(request.ReservationId))
                        search = new SearchCriteria
                        {
                            Type = GuestSearchType.Reservation,
                            Identifier1 = request.ReservationId,
                            ResultsLimit = Clamp(request.ResultsLimit, 0, 10000)
                        };
                    else if (!string.IsNullOrEmpty(request.MembershipId))
                        search = new SearchCriteria
                        {
                            Type = GuestSearchType.MemberId,
                            Identifier1 = request.MembershipId,
                            ResultsLimit = Clamp(request.ResultsLimit, 0, 10000)
                        };
                    else if (!string.IsNullOrEmpty(request.EmailAddress))
                        search = new SearchCriteria
                        {
                            Type = GuestSearchType.Email,
                            Identifier1 = request.FirstName,
                            Identifier2 = request.LastName,
                            Identifier3 = request.EmailAddress,
                            ResultsLimit = Clamp(request.ResultsLimit, 0, 10000)
                        };
                    else if (!string.IsNullOrEmpty(request.PhoneNumber))
                        search = new SearchCriteria
                        {
                            Type = GuestSearchType.Phone,
                            Identifier1 = request.FirstName,
                            Identifier2 = request.LastName,
                            Identifier3 = request.PhoneNumber,
                            ResultsLimit = Clamp(request.ResultsLimit, 0, 10000)
                        };
                    // Cannot search by first name only
                    else if (!string.IsNullOrEmpty(request.LastName))
                        search = new SearchCriteria
                        {
                            Type = GuestSearchType.Name,
                            Identifier1 = request.FirstName,
                            Identifier2 = request.LastName,
                            ResultsLimit = Clamp(request.ResultsLimit, 0, 10000)
                        };

                    // Only identifies the requester for the history row; SSOSession is null here.
                    Subscriber subscriber = new Subscriber
                    {
                        SubscriberId1 = request.RequestAgentID,
                        GroupId = request.RequestGroupID,
                        SSOSession = session
                    };
                    int fk_history;

                    ProfileResults results = Search(search, subscriber, session, request.WellatoPropertyId, out fk_history, request.RequestWellatoPropertyID,
						fullProfiles: true);
                    var p = (request.GlobalProfile)
                        ? results.GuestProfiles.Where(x => x.ProfileInternalId == x.ProfileGlobalId).ToList()
                        : results.GuestProfiles;
                    // profiles is filled only after the search succeeds, so an exception returns
                    // null instead of a partial list.
                    profiles.Clear();
                    profiles.AddRange(p);
                }
                catch (Exception ex)
                {
                    log.Error("Error retrieving profiles", ex);
                    return null;
                }
            }
            else
            {
                if (profileDal != null)
                    throw new HttpError(HttpStatusCode.Forbidden, string.Format("Authentication failed for {0}",
							(authorization != null && authorization.Sig != null) ?
							string.Format("{0} application", authorization.Sig.SigningId) : "unknown application"));

                return null;
            }
            return profiles;
        }

        /// <summary>
        /// Works for any IComparable&lt;T&gt;; Clamp(150, 0, 100) returns 100 and Clamp(-3, 0, 100)
        /// returns 0.
        /// </summary>
        public static T Clamp<T>(T val, T min, T max) where T : IComparable<T>
        {
            if (val.CompareTo(min) < 0) return min;
            else if (val.CompareTo(max) > 0) return max;
            else return val;
        }

        #endregion

        #region Trigger service methods

        /// <summary>
        /// Loops forever, scanning the whole trigger cache every 500 ms. For each pending result
        /// whose subscription has a waiting WaitOnProfile call, it removes that call's semaphore
        /// from waitingClients and releases it; the waiter then reads and deletes the result
        /// itself. Because the entry is removed before the release, a result still in the cache on
        /// the next pass does not release anything twice. Results with no waiter stay until the
        /// subscriber's next WaitOnProfile finds them directly.
        /// </summary>
        private static void TriggerReleaseThread()
        {
            while (true)
            {
                try
                {
                    var result = triggerCache.Find(x => true);
                    if (result != null)
                    {
                        foreach (ProfileResults r in result.ToList())
                        {
                            if (waitingClients.ContainsKey(r.SubscriptionID))
                            {
                                try
                                {
                                    SemaphoreSlim s;
                                    // TryRemove leaves s null when the entry has already gone; the
                                    // exception that follows is caught and logged below.
                                    waitingClients.TryRemove(r.SubscriptionID, out s);
                                    s.Release();

                                    log.InfoFormat("Inbound trigger for {0} profiles ('{1}'/'{2}'/'{3}'/'{4}') routed to Subscriber {5}",
                                        r.GuestProfiles.Count, r.Type, r.Identifier1, r.Identifier2, r.Identifier3, r.SubscriptionID);
                                }
                                catch(Exception ex)
                                {
                                    log.Error("Error releasing trigger", ex);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure is logged and the loop carries on after the pause.
                    log.Error("Error in trigger release thread", ex);
                }

                // The half-second pause bounds how late a waiting client hears of a trigger stored
                // after its first cache check.
                System.Threading.Thread.Sleep(500);
            }
        }

        #region Service management methods (subscribe/unsubscribe/echo)

        /// <summary>
        /// Registers a subscriber for triggers and returns its SubscriptionID. Without a trigger
        /// handler, an existing subscription matching either id in either position is reused and
        /// refreshed for the same user, and a different user gets 409 Conflict. With a trigger
        /// handler the ids are handed to it and Guid.Empty is returned. SubscriberId1 is required
        /// and checked before authentication.
        /// </summary>
        public Guid Post(Subscribe request)
        {
            log.DebugFormat("Subscribe ");
            if (string.IsNullOrEmpty(request.SubscriberId1))
                throw new ArgumentNullException("SubscriberId1", "Subscriber ID missing");

            log.InfoFormat("Subscriber request {0} - {1}", request.SubscriberId1, request.SubscriberId2);

            Guid id = Guid.Empty;
			CSSOAuth.Authentication authorization = CSSOAuth.GetAuthorization(this.Request.Headers["Authorization"]);

			Session session = null;

            if (Authenticate(Request.Headers["Authorization"]))
            {
                if (TriggerHandler == null)
                {
                    // Fixed address stored on new subscriptions; WaitOnProfile compares against
                    // the same value.
                    string ip = "0.0.0.0";
                    // The crossed comparisons let a client register its ids in either order, so a
                    // request (A, B) finds a stored (B, A).
                    Subscriber subscriber = subscribers.Find(x => (x.SubscriberId1 == request.SubscriberId1) || (x.SubscriberId2 == request.SubscriberId2) ||
                                                                    (x.SubscriberId1 == request.SubscriberId2) || (x.SubscriberId2 == request.SubscriberId1)).FirstOrDefault();
                    if (subscriber == null)
                    {
                        // TimeoutMinutes defaults to clientTimeout and ProfileLimit to 20 when the
                        // request omits them.
                        subscriber = new Subscriber()
                        {
                            SubscriptionID = Guid.NewGuid(),
                            SSOSession = session,
                            SubscriberId1 = request.SubscriberId1,
                            SubscriberId2 = request.SubscriberId2,
                            GroupId = request.GroupId,
                            IPAddress = ip,
                            TimeoutMinutes = request.TimeoutMinutes ?? clientTimeout,
                            LastContact = DateTime.Now,
                            ProfileLimit = request.ProfileLimit ?? 20
                        };

                        subscribers.InsertOne(subscriber);
                        log.InfoFormat("New subscription {0}: id1 = '{1}', id2 = '{2}', IP='{3}', SSO = '{4}'",
                        subscriber.SubscriptionID, subscriber.SubscriberId1, subscriber.SubscriberId2, subscriber.IPAddress, subscriber.SSOSession.SessionId);
                    }
                    else if (session.UserId == subscriber.SSOSession.UserId)
                    {
                        // Update the subscriber sso information with the latest one
                        subscriber.SSOSession = session;

                        // Refreshing LastContact restarts the timeout that Put(TriggerProfile)
                        // checks; the SubscriptionID stays the same.
                        subscriber.TimeoutMinutes = request.TimeoutMinutes ?? clientTimeout;
                        subscriber.LastContact = DateTime.Now;

                        subscribers.ReplaceOne(x => x.SubscriptionID == subscriber.SubscriptionID, subscriber);
                        log.DebugFormat("Request for existing subscription {0}: id1 = '{1}', id2 = '{2}', IP='{3}', SSO = '{4}'",
                            subscriber.SubscriptionID, subscriber.SubscriberId1, subscriber.SubscriberId2, subscriber.IPAddress, subscriber.SSOSession.SessionId);
                    }
                    else
                    {
                        // A different user already holds one of these ids.
                        throw new HttpError(HttpStatusCode.Conflict,
								"There is another user already subscribed with this extension.");
					}

                    // Stays Guid.Empty when the trigger handler branch ran instead.
                    id = subscriber.SubscriptionID;
                }
                else if (TriggerHandler != null)
                {
                    TriggerHandler.Subscribe(request.SubscriberId1, request.SubscriberId2);
                }
            }
            else
                throw new HttpError(HttpStatusCode.Forbidden, "Not authorized");

            return id;
        }

        /// <summary>
        /// Keeps a subscription alive by setting LastContact to now; triggers are accepted while
        /// LastContact plus TimeoutMinutes has not passed. An unknown id returns Failure in the
        /// result rather than an error.
        /// </summary>
        public OperationResult Put(SubscriptionRenewal request)
        {
            if (request.SubscriptionId == Guid.Empty)
                throw new ArgumentNullException("SubscriptionId", "The subscription ID is missing in the request");

            var result = new OperationResult { Status = OperationStatus.Forbidden, Message = "Not Authorized" };
            if (Authenticate(Request.Headers["Authorization"]))
            {
                var subscriber = subscribers.Find(x => x.SubscriptionID == request.SubscriptionId).FirstOrDefault();
                if (subscriber != null)
                {
                    subscriber.LastContact = DateTime.Now;
                    subscribers.ReplaceOne(x => x.SubscriptionID == request.SubscriptionId, subscriber);

                    result.Status = OperationStatus.Success;
                    result.Message = "Success";
                }
                else
                {
                    result.Status = OperationStatus.Failure;
                    result.Message = "Unknown Subscription";
                }
            }
            else
                throw new HttpError(HttpStatusCode.Forbidden, "Not authorized");

            return result;
        }

        /// <summary>
        /// Removes every subscription matching the given ids in either position, each through
        /// DeleteById, and answers 409 when none match. With a trigger handler the ids are passed
        /// to it instead.
        /// </summary>
        public void Delete(UnsubscribeById request)
        {
            Session session = null;
			CSSOAuth.Authentication authorization = CSSOAuth.GetAuthorization(this.Request.Headers["Authorization"]);

			if (Authenticate(Request.Headers["Authorization"]))
            {
                if (TriggerHandler == null)
                {
                    var result = subscribers.Find(x => (x.SubscriberId1 == request.SubscriberId1) || (x.SubscriberId2 == request.SubscriberId2) ||
                                                                (x.SubscriberId1 == request.SubscriberId2) || (x.SubscriberId2 == request.SubscriberId1)).ToList();
                    if (result.Any())
                    {
                        foreach (var subscriber in result)
                        {
                            log.DebugFormat("subscription found. {0} {1} {2} (request: {3}-{4})", subscriber.SubscriberId1, subscriber.SubscriberId2, subscriber.SubscriptionID, request.SubscriberId1, request.SubscriberId2);
                            DeleteById(subscriber.SubscriptionID);
                        }
                    }
                    else throw new HttpError(HttpStatusCode.Conflict, "Subscribers not found");
                }
                else if (TriggerHandler != null)
                {
                    TriggerHandler.Unsubscribe(request.SubscriberId1, request.SubscriberId2);
                }
            }
            else
                throw new HttpError(HttpStatusCode.Forbidden, "Not authorized");
        }

        /// <summary>
        /// Removes one subscription by its SubscriptionID; the empty id is rejected before
        /// authentication.
        /// </summary>
        public void Delete(Unsubscribe request)
        {
            if (request.SubscriptionId == Guid.Empty)
                throw new ArgumentNullException("SubscriptionId", "The subscription ID is missing in the request");
			var authorization = CSSOAuth.GetAuthorization(this.Request.Headers["Authorization"]);

			Session session = null;
			if (Authenticate(Request.Headers["Authorization"]))
            {

                DeleteById(request.SubscriptionId);
            }
            else
                throw new HttpError(HttpStatusCode.Forbidden, "Not authorized");
        }
        /// <summary>
        /// Removes a subscription together with one pending trigger result and any waiting
        /// semaphore; an unknown id does nothing. The Delete handlers call it after Authenticate.
        /// </summary>
        public void DeleteById(Guid subscriptionId)
        {
            var subscriber = subscribers.Find(x => x.SubscriptionID == subscriptionId).FirstOrDefault();
            if (subscriber != null)
            {
                subscribers.DeleteOne(x => x.SubscriptionID == subscriptionId);
                log.InfoFormat("Unsubscribe: {0}", subscriptionId);

                // Remove the profiles if they exists
                var rp = triggerCache.Find(x => x.SubscriptionID == subscriptionId).FirstOrDefault();
                // DeleteOne removes only the first pending result for this subscription.
                if (rp != null) triggerCache.DeleteOne(x => x.SubscriptionID == subscriptionId);

                // Cancel the trigger request if they exists
                if (waitingClients.ContainsKey(subscriptionId))
                {
                    SemaphoreSlim s;
                    waitingClients.TryRemove(subscriptionId, out s);
                    // TryRemove ensures that only one of this method, the release thread and
                    // WaitOnProfile's cleanup obtains the semaphore.
                    if (s != null) s.Dispose();
                }
            }
        }

        #endregion

        #region Subscription retrieve triggers

        /// <summary>
        /// Long-poll endpoint: returns a pending trigger result at once if one exists, otherwise
        /// blocks up to pollingTimeout milliseconds for the release thread to signal, then checks
        /// once more. Returns null when nothing arrived or an internal error was logged, and a
        /// result with Status UnknownSubscriber for an unknown id. Every call counts as contact and
        /// refreshes LastContact.
        /// </summary>
        public ProfileResults Get(WaitOnProfile request)
        {
            if (request.SubscriptionId == Guid.Empty)
                throw new ArgumentNullException("SubscriptionId", "The subscription ID is missing in the request");
            ProfileResults results = null;
			CSSOAuth.Authentication authorization = CSSOAuth.GetAuthorization(this.Request.Headers["Authorization"]);
			Session session = null;
            if (Authenticate(Request.Headers["Authorization"]))
            {
                var subscriber = subscribers.Find(x => x.SubscriptionID == request.SubscriptionId).FirstOrDefault();
                if (subscriber != null)
                {
                    subscriber.LastContact = DateTime.Now;
                    subscribers.ReplaceOne(x => x.SubscriptionID == request.SubscriptionId, subscriber);

                    var http = Request.OriginalRequest as HttpListenerRequest;
                    string ip = "0.0.0.0";

                    // This is low level trigger but in hosted it can have different working method
                    if (subscriber.IPAddress == ip)
                    {
                        try
                        {
                            results = RetrieveFromTriggerCache(subscriber.SubscriptionID);
                            if (results == null)
                            {
                                // Initial count 0, so Wait blocks until the release thread calls
                                // Release or the timeout expires.
                                SemaphoreSlim s = new SemaphoreSlim(0);
                                try
                                {
                                    // Mark as subscriber on hold
                                    performance.UpdateOne(x => true, Builders<SubscriptionPerformance>.Update.AddToSet(y => y.SubscribersOnHold, request.SubscriptionId));

                                    // Registered only after the first cache check; a trigger
                                    // stored in between is found by the release thread on its next
                                    // pass.
                                    waitingClients.TryAdd(request.SubscriptionId, s);
                                    // The outcome of the wait is only logged; the cache is read in
                                    // either case, so a result stored right at the timeout is
                                    // still returned.
                                    if (!s.Wait(pollingTimeout))
                                        log.DebugFormat("Trigger timed out for subscriber {0}", request.SubscriptionId);

                                    // We try to get the trigger to see if it is there
                                    results = RetrieveFromTriggerCache(subscriber.SubscriptionID);

                                    log.DebugFormat("Subscriber {0} returning {1} results",
                                        request.SubscriptionId, (results == null || results.GuestProfiles == null) ? "no" : results.GuestProfiles.Count.ToString());
                                }
                                finally
                                {
                                    // Remove
                                    waitingClients.TryRemove(request.SubscriptionId, out s);
                                    // s is null when the release thread already removed the entry,
                                    // and then nothing is disposed here.
                                    if (s != null) s.Dispose();

                                    // Remove subscriber on hold
                                    performance.UpdateOne(x => true, Builders<SubscriptionPerformance>.Update.Pull(y => y.SubscribersOnHold, request.SubscriptionId));
                                }
                            }
                            else
                            {
                                log.DebugFormat("Subscriber {0} retrieved {1} results without wait", request.SubscriptionId, results.GuestProfiles == null ? "no" : results.GuestProfiles.Count.ToString());
                            }
                        }
                        catch (Exception ex)
                        {
                            log.Error("Error occurred trying to retrive trigger", ex);
                        }
                    }
                    else
                    {
                        log.WarnFormat("Subscriber {0} subscribed from {1}, but is now waiting from {2}",
                            request.SubscriptionId, subscriber.IPAddress, ip);
                    }
                }
                else
                {
                    log.DebugFormat("Unknown subscriber, {0}", request.SubscriptionId);
                    results = new ProfileResults { Status = WaitResult.UnknownSubscriber };
                }
            }
            else
                throw new HttpError(HttpStatusCode.Forbidden, "Not authorized");

            return results;
        }

        /// <summary>
        /// Consumes the first pending result for the subscription: it is read and then deleted, so
        /// each trigger result is delivered once. Returns null when none is waiting.
        /// </summary>
        private ProfileResults RetrieveFromTriggerCache(Guid id)
        {
            var result = triggerCache.Find(x => x.SubscriptionID == id).FirstOrDefault();
            if (result != null)
            {
                triggerCache.DeleteOne(x => x.SubscriptionID == id);
                log.InfoFormat("Trigger ('{0}'/'{1}'/'{2}/'{3}') retrieved by Subscriber {4}: {5} profiles",
                    result.Type, result.Identifier1, result.Identifier2, result.Identifier3, id, result.GuestProfiles.Count);
            }
            return result;
        }

        #endregion

        #region Trigger processing

        /// <summary>
        /// Accepts an inbound trigger, turns it into a search capped at 20 profiles, and delivers
        /// the result. Without a trigger handler, the result is stored in the trigger cache for the
        /// subscriber's WaitOnProfile call if the subscription has not timed out, and a timed-out
        /// subscription is deleted. With a trigger handler, the search runs only when the handler
        /// reports a subscriber, and the handler receives the guest id when exactly one profile
        /// matched. Latency is recorded for every call.
        /// </summary>
        public OperationResult Put(TriggerProfile request)
        {
            if (string.IsNullOrEmpty(request.SubscriberId1))
                throw new ArgumentNullException("SubscriberId1", "The subscriber ID is missing in the request");

            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();

            var result = new OperationResult { Status = OperationStatus.Forbidden, Message = "Not Authorized" };
			CSSOAuth.Authentication authorization = CSSOAuth.GetAuthorization(this.Request.Headers["Authorization"]);
			Session session = null;

			// Runs before authentication; a request with no search field makes GetSearchCriteria
			// throw whatever the token.
			SearchCriteria search = GetSearchCriteria(request);
            if (search != null && Authenticate(Request.Headers["Authorization"]))
            {
                log.DebugFormat("Trigger for {0} - {1}/{2}/{3}", search.Type, search.Identifier1, search.Identifier2, search.Identifier3);

                // To save resources we do not return so many profiles, the purpose is alert and also the TC does not accept more profiles
                search.ResultsLimit = 20;

                bool found = true;
                if (TriggerHandler == null)
                {
                    // Same crossed id matching as Subscribe, with null stored ids excluded from
                    // the two direct comparisons.
                    var subscriber = subscribers.Find(x => ((x.SubscriberId1 != null) && x.SubscriberId1 == request.SubscriberId1) ||
                                                                ((x.SubscriberId2 != null) && x.SubscriberId2 == request.SubscriberId2) ||
                                                                (x.SubscriberId1 == request.SubscriberId2) || (x.SubscriberId2 == request.SubscriberId1)).FirstOrDefault();
                    if (subscriber != null)
                    {
                        // LastContact 10:00 with TimeoutMinutes 30 accepts triggers up to and
                        // including 10:30.
                        if (subscriber.LastContact.AddMinutes(subscriber.TimeoutMinutes) >= DateTime.Now)
                        {
                            result = new OperationResult { Status = OperationStatus.Success, Message = "Success" };

                            int fk_history;
                            // The subscriber's non-empty SubscriptionID makes the history record a
                            // Trigger, and fullProfiles false asks for less profile detail.
                            var ret = Search(search, subscriber, session, null, out fk_history, null, fullProfiles: false);  // null indicates using group's cendynpropertyform norreRiodb
                            log.DebugFormat("Added trigger for Subscriber ({0}/{1}/{2})", subscriber.SubscriberId1, subscriber.SubscriberId2, subscriber.SubscriptionID);
                            // Stored even when no profile matched (Status Pending), so the waiting
                            // client still receives an answer for the trigger.
                            triggerCache.InsertOne(ret);
                        }
                        else
                        {
                            log.WarnFormat("Client ({0}, {1}) has timed out - last contact was {2}",
                                subscriber.SubscriberId1,
                                subscriber.SubscriberId2,
                                subscriber.LastContact.ToString("MM/dd/yyyy HH:mm"));

                            // The stale subscription is removed; the client has to Subscribe again
                            // to receive triggers.
                            subscribers.DeleteOne(x => x.SubscriptionID == subscriber.SubscriptionID);

                            result = new OperationResult { Status = OperationStatus.Failure, Message = "The client has timed out" };
                        }
                    }
                    else
                    {
                        log.WarnFormat("Inbound trigger ('{0}'/'{1}'/'{2}'/'{3}') routed to unknown Subscriber ({4}, {5})",
                            search.Type, search.Identifier1, search.Identifier2, search.Identifier3, request.SubscriberId1, request.SubscriberId2);

                        result = new OperationResult { Status = OperationStatus.Failure, Message = "Unknown subscriber ID" };
                    }
                }
                else if (TriggerHandler != null)
                {
                    var subId1 = request.SubscriberId1;
                    var subId2 = request.SubscriberId2;
                    var triggerSearch = request.Phone;

                    // Placeholder subscriber: new Guid() is Guid.Empty, so history records these
                    // searches as Search, and GroupId 999 becomes the history group.
                    Subscriber subscriber = new Subscriber
                    {
                        GroupId = 999,
                        SubscriptionID = new Guid(),
                        SubscriberId1 = subId1,
                        SubscriberId2 = subId2
                    };

                    // The search runs inside the handler's callback, and only when it reports a
                    // subscriber for these ids.
                    TriggerHandler.HasTriggerSubscriber(subId1, subId2, null, (hasSubscriber) =>
                    {
                        if (hasSubscriber)
                        {
                            int fk_history;
                            var ret = Search(search, subscriber, session, null, out fk_history, null, fullProfiles: false);
                            var guestId = string.Empty;
                            // guestId stays empty unless exactly one profile matched.
                            if (ret.GuestProfiles.Count == 1)
                                guestId = ret.GuestProfiles.First().ProfileInternalId.ToString();
                            TriggerHandler.PushTrigger(subId1, subId2, triggerSearch, guestId);
                        }
                    });
                }


            }
            else
                log.Debug("Trigger profile not authorized, or could not resolve search crtieria");
            // track for statistics
            stopwatch.Stop();
            try
            {
				// Recorded even when authentication failed or no subscriber was found.
				performance.UpdateOne(x => true, Builders<SubscriptionPerformance>.Update.AddToSet(y => y.RollingTriggerLatency,
					new LatencyTimer
					{
						TimeStamp = DateTime.Now,
						Milliseconds = Convert.ToInt32(stopwatch.ElapsedMilliseconds)
					}));
			}
			catch(Exception ex)
            {
                log.Error("Error tracking query latency", ex);
            }

            return result;
        }

        /// <summary>
        /// Returns every stored subscription to an authenticated caller, and null otherwise.
        /// </summary>
        public List<Subscriber> Get(GetSubscribers request)
        {
            if (Authenticate(Request.Headers["Authorization"]))
            {
                var result = subscribers.Find(x => true).ToList();
                return result;
            }
            else
                return null;
        }

        /// <summary>
        /// Picks the search from the first non-empty field in the order profile id (with
        /// ProfileSource as the id source), reservation, membership, email, phone, then first or
        /// last name; email and phone searches carry the names too. With none set it throws, and
        /// the (Exception)null cast selects the constructor that takes a message and an inner
        /// exception rather than a parameter name and message.
        /// </summary>
        private SearchCriteria GetSearchCriteria(TriggerProfile request)
        {
            if (!string.IsNullOrEmpty(request.ProfileId))
                return new SearchCriteria { Type = GuestSearchType.Id, Identifier1 = request.ProfileId, Identifier2 = request.ProfileSource };
            else if (!string.IsNullOrEmpty(request.ReservationId))
                return new SearchCriteria { Type = GuestSearchType.Reservation, Identifier1 = request.ReservationId };
            else if (!string.IsNullOrEmpty(request.MembershipId))
                return new SearchCriteria { Type = GuestSearchType.MemberId, Identifier1 = request.MembershipId };
            else if (!string.IsNullOrEmpty(request.Email))
                return new SearchCriteria { Type = GuestSearchType.Email, Identifier1 = request.FirstName, Identifier2 = request.LastName, Identifier3 = request.Email };
            else if (!string.IsNullOrEmpty(request.Phone))
                return new SearchCriteria { Type = GuestSearchType.Phone, Identifier1 = request.FirstName, Identifier2 = request.LastName, Identifier3 = request.Phone };
            else if (!string.IsNullOrEmpty(request.FirstName) || !string.IsNullOrEmpty(request.LastName))
                return new SearchCriteria { Type = GuestSearchType.Name, Identifier1 = request.FirstName, Identifier2 = request.LastName };

            throw new ArgumentNullException("The request contains no search criteria", (Exception)null);
        }

        #endregion

        #endregion
    }
}
