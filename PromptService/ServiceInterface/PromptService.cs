/*
 * Exposes ServiceStack endpoints for guest prompts and for managing rules, rulesets, groups,
 * reactions, client timings and form keys. The static constructor reads configuration once and
 * builds the shared state: the guest-service endpoint, the MongoDB form-key collection,
 * norrerioDal and the key lifetime. The PromptDAL, DalveFenDAL, ProfileDAL and Builder properties
 * are assigned from outside. Nearly every endpoint first calls Authenticate, which validates the
 * bearer JWT against the issuer's discovery document and checks company access, and only then
 * calls the DAL. Prompt endpoints hold Builder's read lock while they query the guest service and
 * run its evaluator on the first profile found.
 */
using System;
using System.Collections.Generic;
using ServiceStack;
using System.Linq;
using GuestProfileService.ServiceModel;
using Wellato.ProfileLib;
using ServiceStack.Text;
using Wellato.PromptLib;
using System.Configuration;
using System.Net;
using System.Text.RegularExpressions;
using System.Security.Claims;
using System.Threading;
using Wellato.EngageDAL;
using Wellato.DalveFenDAL;
using EngageCommon;
using MongoDB.Driver;
using MongoDB.Bson.Serialization.Attributes;
using System.Threading.Tasks;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using System.IdentityModel.Tokens.Jwt;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Tokens;
using Wellato.ProfileDAL;
using MongoDB.Bson;
using PromptService.ServiceModel;
using Group = Wellato.PromptLib.Group;
using Status = PromptService.ServiceModel.Status;
using RegisterFormKey = PromptService.ServiceModel.RegisterFormKey;
using OperationStatus = PromptService.ServiceModel.OperationStatus;

namespace PromptService.ServiceInterface
{
    public class PromptService : Service
    {
        /// <summary>
        /// Base address of the guest service; each prompt request builds its own client from it.
        /// </summary>
        private static string guestEndpoint;
        /// <summary>
        /// Issuer base URI. Authenticate uses it both to locate the discovery document and as the
        /// only accepted token issuer.
        /// </summary>
        private static string oktaAccessUri;
        private static JsonServiceClient guestClient;
        private static log4net.ILog log;
        private static EngageDAL promptDal;
        private static Wellato.DalveFenDAL.DalveFenDAL dalvefenDal;
        private static NorreRioAppDbDAL norrerioDal;
        /// <summary>
        /// Static, so it holds the subject of the last non-empty token subject seen by any
        /// instance. It is written before the company access check runs.
        /// </summary>
        private static string currentUser;
        /// <summary>
        /// Per-request instance field, set only when Authenticate's access check succeeds.
        /// Post(GuestResponse) passes it to SetResponse.
        /// </summary>
        private string authenticatedUser;
        /// <summary>
        /// The "FormKeys" collection that Post(RegisterFormKey) inserts into and prunes. It stays
        /// null if the MongoDB setup block in the static constructor throws.
        /// </summary>
        private static IMongoCollection<FormKeyData> formKeys;
        /// <summary>
        /// Lifetime added to DateTime.Now for each new form key. It defaults to zero until the
        /// static constructor sets it.
        /// </summary>
        private static TimeSpan keyExpiration;
        /// <summary>
        /// Supplies BuildLock and Evaluator. Both prompt endpoints hold BuildLock's read lock for
        /// as long as they use Evaluator.
        /// </summary>
        private static AssemblyBuilder builder;
        public static AssemblyBuilder Builder { get { return PromptService.builder; } set { PromptService.builder = value; } }

        private static GuestProfileDAL profileDAL;


        /// <summary>
        /// Assigned from outside. Most endpoints treat null as "not initialized" and return their
        /// default result, and Get(Status) reports it.
        /// </summary>
        public static EngageDAL PromptDAL
        {
            get { return promptDal; }
            set { promptDal = value; }
        }

        public static Wellato.DalveFenDAL.DalveFenDAL DalveFenDAL
        {
            get { return dalvefenDal; }
            set { dalvefenDal = value; }
        }

        public static GuestProfileDAL ProfileDAL
        {
            get { return profileDAL; }
            set { profileDAL = value; }
        }

        /// <summary>
        /// Read from configuration on every access. A missing key gives false, while a value that
        /// is not "true" or "false" makes bool.Parse throw a FormatException.
        /// </summary>
        public bool ContactSyncEnabled
        {
            get
            {
                var contactSyncEnabled = ConfigurationManager.AppSettings["ContactSyncEnabled"];
                return contactSyncEnabled != null && bool.Parse(contactSyncEnabled);
            }
        }

        /// <summary>
        /// The class has no Id member, so the _id field MongoDB adds to each document is an extra
        /// element on read. The attribute lets that field be skipped instead of failing
        /// deserialization.
        /// </summary>
        [BsonIgnoreExtraElements]
        class FormKeyData
        {
            public Guid Key { get; set; }
            public DateTime Expiration { get; set; }
            public string SourceIP { get; set; }
        }

        /// <summary>
        /// Runs once, before first use of the type. The two try blocks are independent, so a
        /// failure reading the endpoints does not stop the MongoDB setup.
        /// </summary>
        static PromptService()
        {
            log = log4net.LogManager.GetLogger(typeof(PromptService));

            try
            {
                guestEndpoint = ConfigurationManager.AppSettings["GuestEndpoint"];
                oktaAccessUri = ConfigurationManager.AppSettings["OktaAccessUri"];
                guestClient = new JsonServiceClient(guestEndpoint);
            }
            catch(Exception e)
            {
                log.Error("Could not configure service endpoints", e);
            }

            // A missing "mongo" connection string falls back to a local server on the default
            // port.
            var mongoConnString = ConfigurationManager.ConnectionStrings["mongo"] == null ? "mongodb://localhost" : ConfigurationManager.ConnectionStrings["mongo"].ConnectionString;
            var appDbConnString = ConfigurationManager.ConnectionStrings["appDb"]?.ConnectionString;

            try
            {
                // The database name defaults to "GuestProfile" when the "mongodb" setting is
                // absent.
                var mongoDatabase = ConfigurationManager.AppSettings["mongodb"] == null ? "GuestProfile" : ConfigurationManager.AppSettings["mongodb"];
                // This setting is process-wide and is set before the collection is created, so
                // FormKeyData.Key is written as a standard UUID.
                BsonDefaults.GuidRepresentation = GuidRepresentation.Standard;
                // The driver connects lazily, so an unreachable server usually surfaces later at
                // InsertOne or DeleteMany rather than in this catch block.
                formKeys = new MongoClient(mongoConnString).GetDatabase(mongoDatabase).GetCollection<FormKeyData>("FormKeys");
                norrerioDal = new NorreRioAppDbDAL();
                var keyExpirationMinutes = 0;
                // Example: KeyExpiration "15" gives 15 minutes, while a missing value or "abc"
                // gives 5 minutes. "0" gives a zero lifetime, so the key is already expired when
                // inserted.
                keyExpiration = (ConfigurationManager.AppSettings["KeyExpiration"] == null || !Int32.TryParse(ConfigurationManager.AppSettings["KeyExpiration"], out keyExpirationMinutes)
                                                ? new TimeSpan(0, 5, 0) : TimeSpan.FromMinutes(keyExpirationMinutes));
            }
            catch (Exception e)
            {
                // After this, any of formKeys, norrerioDal or keyExpiration that were not yet
                // assigned keep their defaults (null, or a zero TimeSpan).
                log.Error(String.Format("Could not connect to MongoDB at {0}",mongoConnString), e);
            }

            log.Info("Service initialized");
        }

        /// <summary>
        /// Returns true only when the header carries a bearer token that ValidateToken accepts and
        /// norrerioDal grants the subject access to the configured CompanyID. A new
        /// ConfigurationManager is created on each call, so its cached discovery data is not shared
        /// between requests. Exceptions raised inside the task reach the caller wrapped in an
        /// AggregateException from Wait.
        /// </summary>
        private bool Authenticate(string authHeader)
        {
            log.Debug("auth request.");
            bool success = false;
            var issuer = oktaAccessUri;
            string stsDiscoveryEndpoint = $"{issuer}/.well-known/oauth-authorization-server";
            var configurationManager = new ConfigurationManager<OpenIdConnectConfiguration>(stsDiscoveryEndpoint, new OpenIdConnectConfigurationRetriever(), new HttpDocumentRetriever());

            // The prefix test is case-sensitive, so "bearer abc" is rejected without any network
            // call.
            if (string.IsNullOrEmpty(authHeader) || !authHeader.StartsWith("Bearer "))
            {
                return false;
            }

            var token = authHeader.Substring("Bearer ".Length);
            // The async validation runs on the thread pool, and Wait blocks the request thread
            // until it finishes. success is captured by the lambda and is read after Wait returns.
            Task.Run(async () =>
            {
                var validatedToken = await ValidateToken(token, issuer, configurationManager);
                    string supportedAlgorithm = SecurityAlgorithms.RsaSha256;

                    // A mismatch here only writes to the log. The result still depends on
                    // validatedToken being non-null and on the access check below.
                    if (validatedToken?.Header?.Alg == null || validatedToken?.Header?.Alg != supportedAlgorithm)
                    {
                        log.Error($"{new SecurityTokenValidationException("The alg must be RS256.").Message}");
                    }

                    var subject = validatedToken?.Subject;
                    if (!string.IsNullOrEmpty(subject)) currentUser = subject;
                    // Parsed on every call, even when validation failed. A missing or non-numeric
                    // CompanyID throws, and the error surfaces through Wait.
                    int companyID = Int32.Parse(System.Configuration.ConfigurationManager.AppSettings["CompanyID"]);
                    if (validatedToken != null)
                    {
                        success = norrerioDal.CheckUserAccessByCompanyId(subject, companyID);
                        if (success)
                        {
                            authenticatedUser = subject;
                        }
                    }
                    else
                    {
                        success = false;
                    }

                    // The lambda's return value is discarded. Authenticate's result comes from the
                    // captured success variable.
                    return success;
            }).Wait();

            return success;
        }

        /// <summary>
        /// Needs no authentication. It reports the DAL's connection status, or a fixed message when
        /// PromptDAL was never assigned.
        /// </summary>
        public string Get(Status request)
        {
            if (promptDal != null)
            {
                return promptDal.ConnectionStatus;
            }
            else
            {
                return "Could not initialize";
            }
        }

        /// <summary>
        /// Returns only groups whose Category is exactly "Property". The list is empty when the DAL
        /// is missing or authentication fails, and null when anything throws.
        /// </summary>
        public List<Group> Get(GetActiveGroups request)
        {
            List<Group> g = new List<Group>();

            try
            {
                log.Debug("GetAllGroups request");

                if (promptDal != null)
                {

                    if (Authenticate(Request.Headers["Authorization"]))
                    {
                        g = (from grp in promptDal.GetGroups(false, true) where grp.Category == "Property" select grp).ToList();
                    }
                }
            }
            catch (Exception e)
            {
                log.Error("Error retrieving groups", e);
                return null;
            }

            log.DebugFormat("GetAllGroups request returning {0} groups", g.Count);
            return g;
        }

        /// <summary>
        /// Starts from a NotFound response with null Prompts. That response is returned unchanged
        /// when the DAL is missing or authentication fails, and null is returned when anything
        /// throws. Otherwise the method searches the guest service, copies its HistoryId and
        /// evaluates prompts for the first profile.
        /// </summary>
        public PromptResponse Get(GetPrompts2 request)
        {
            PromptResponse r = new PromptResponse
            {
                Status = PromptResponseStatus.NotFound
            };

            try
            {
                log.Debug("GetPrompts request");

                if (promptDal != null)
                {
                    if (Authenticate(Request.Headers["Authorization"]))
                    {
                        // Taken before any use of builder.Evaluator; the finally block releases it
                        // even when the guest call throws.
                        builder.BuildLock.EnterReadLock();
                        try
                        {
                            // A client of this request's own, so that its filter sends this caller's token.
                            var client = new JsonServiceClient(guestEndpoint);
                            client.RequestFilter = httpReq =>
                            {
                                // Forwards the caller's Authorization header unchanged, so the
                                // guest service sees the same token.
                                httpReq.Headers.Add("AUTHORIZATION", Request.Headers["Authorization"]);
                            };

                            // Search is compared case-insensitively: "Profile" gives a profile
                            // search with Source as the second identifier, and any other value
                            // gives a reservation search with no second identifier. A null Search
                            // throws, and the outer catch returns null.
                            GuestRequest3 guestRequest = new GuestRequest3
                            {
                                SearchType = request.Search.ToLower() == "profile" ? GuestSearchType.Profile : GuestSearchType.Reservation,
                                Identifier1 = request.SearchId,
                                Identifier2 = request.Search.ToLower() == "profile" ? request.Source : null,
                                ResultsLimit = 5,
                                GroupId = request.GroupId,
                                SearchFilter = SearchFilterType.MergeTree,
                                StartDate = request.StartDate,
                                RequestOrigin = "GetPrompts"
                            };
                            SearchFilterType sfilter;
                            // Overrides the MergeTree default only when the string parses.
                            // Enum.TryParse here is case-sensitive, so "mergetree" keeps the
                            // default, while a numeric string such as "7" parses even if no member
                            // has that value.
                            if (!string.IsNullOrEmpty(request.SearchFilter) && Enum.TryParse(request.SearchFilter, out sfilter))
                            {
                                guestRequest.SearchFilter = sfilter;
                            }

                            GuestRequestResults response = client.Get(guestRequest);

                            // Defaults to 3. A non-numeric setting throws a FormatException, which
                            // makes the method return null.
                            int promptCount = ConfigurationManager.AppSettings["promptCount"] == null ? 3 : Int32.Parse(ConfigurationManager.AppSettings["promptCount"]);

                            log.DebugFormat("GuestRequest by {0} for id = {1} returned {2} profile(s)", request.Search, request.SearchId, response.Results.Count);

                            r.HistoryId = response.HistoryId;
                            r.Prompts = new List<Prompt>();

                            // With results and an evaluator, only Results[0] is evaluated and
                            // returned as Profile, although up to 5 profiles were requested. With
                            // no results, a "not found" prompt is returned, and with results but
                            // no evaluator, a ruleset-problem prompt is returned.
                            if (response.Results.Count > 0 && builder.Evaluator != null)
                            {
                                r.Prompts = builder.Evaluator.Evaluate(request.GroupId, response.Results[0], promptCount);
                                r.Status = PromptResponseStatus.OK;
                                r.Profile = response.Results[0];
                            }
                            else if (response.Results.Count == 0)
                            {
                                var emptyPrompt = new Prompt();
                                emptyPrompt.Id = 0;
                                emptyPrompt.RuleId = 0;
                                // Example: Search "RESERVATION" and SearchId "123" give
                                // "Reservation ID 123 not found". An empty Search reaches this
                                // branch and makes Substring throw, so null is returned.
                                emptyPrompt.Text = string.Format("{0}{1} ID {2} not found", request.Search.Substring(0, 1).ToUpper(), request.Search.Substring(1).ToLower(), request.SearchId);
                                r.Prompts.Add(emptyPrompt);
                                r.Status = PromptResponseStatus.NotFound;
                            }
                            else
                            {
                                var errorPrompt = new Prompt();
                                errorPrompt.Id = 0;
                                errorPrompt.RuleId = 0;
                                errorPrompt.Text = "There is a problem with the current ruleset";
                                r.Prompts.Add(errorPrompt);
                                r.Status = PromptResponseStatus.NotFound;
                            }
                        }
                        finally
                        {
                            builder.BuildLock.ExitReadLock();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log.Error("Error retrieving prompts", e);

                return null;
            }

            // Prompts is still null when the DAL was missing or authentication failed, hence the
            // null-conditional.
            log.DebugFormat("GetPrompts request returning {0} prompts", r.Prompts?.Count);
            return r;
        }
        /// <summary>
        /// Same flow as the GetPrompts2 handler, but the guest service returns a bare profile list,
        /// no StartDate is sent, and only the prompt list is returned, with no status, history id
        /// or profile.
        /// </summary>
        public List<Prompt> Get(GetPrompts request)
        {
            List<Prompt> prompts = new List<Prompt>();

            try
            {
                log.Debug("GetPrompts request");

                if (promptDal != null)
                {
                    if (Authenticate(Request.Headers["Authorization"]))
                    {
                        builder.BuildLock.EnterReadLock();
                        try
                        {
                            // A client of this request's own, so that its filter sends this caller's token.
                            var client = new JsonServiceClient(guestEndpoint);
                            client.RequestFilter = httpReq =>
                            {
                                httpReq.Headers.Add("AUTHORIZATION", Request.Headers["Authorization"]);
                            };
                            GuestRequest guestRequest = new GuestRequest
                            {
                                SearchType = request.Search.ToLower() == "profile" ? GuestSearchType.Profile : GuestSearchType.Reservation,
                                Identifier1 = request.SearchId,
                                Identifier2 = request.Search.ToLower() == "profile" ? request.Source : null,
                                ResultsLimit = 5,
                                GroupId = request.GroupId,
                                SearchFilter = SearchFilterType.MergeTree,
                                RequestOrigin = "GetPrompts"
                            };
                            SearchFilterType sfilter;
                            if (!string.IsNullOrEmpty(request.SearchFilter) && Enum.TryParse(request.SearchFilter, out sfilter))
                            {
                                guestRequest.SearchFilter = sfilter;
                            }

                            // Count is read below without a null check, so a null list from the
                            // client throws and the method returns null.
                            List<Profile> response = client.Get(guestRequest);
                            
                            int promptCount = ConfigurationManager.AppSettings["promptCount"] == null ? 3 : Int32.Parse(ConfigurationManager.AppSettings["promptCount"]);

                            log.DebugFormat("GuestRequest by {0} for id = {1} returned {2} profile(s)", request.Search, request.SearchId, response.Count);

                            if (response.Count > 0 && builder.Evaluator != null)
                            {
                                prompts = builder.Evaluator.Evaluate(request.GroupId, response[0], promptCount);
                            }
                            else if(response.Count == 0)
                            {
                                var p = new Prompt();
                                p.Id = 0;
                                p.RuleId = 0;
                                p.Text = string.Format("{0}{1} ID {2} not found", request.Search.Substring(0, 1).ToUpper(), request.Search.Substring(1).ToLower(), request.SearchId);
                                prompts.Add(p);
                            }
                            else
                            {
                                var p = new Prompt();
                                p.Id = 0;
                                p.RuleId = 0;
                                p.Text = "There is a problem with the current ruleset";
                                prompts.Add(p);
                            }
                        }
                        finally
                        {
                            builder.BuildLock.ExitReadLock();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log.Error("Error retrieving prompts", e);

                return null;
            }

            log.DebugFormat("GetPrompts request returning {0} prompts", prompts.Count);
            return prompts;
        }

        /// <summary>
        /// The pattern shared by the Post handlers below: authenticate, call one DAL mutation, then
        /// reload the affected group. The result is null when authentication or the mutation fails,
        /// or when the try block throws. The reload sits outside the try, so an exception there
        /// propagates to ServiceStack instead of giving null.
        /// </summary>
        public Group Post(UpdateRule request)
        {
            log.Debug("UpdateRule request received");

            bool success = false;

            try
            {
                log.Debug("Attempting Authentication"); 
                if (Authenticate(Request.Headers["Authorization"]))
                {
                    log.Debug("Authentication did things"); 
                    // promptDal is not null-checked here; when it is null the call throws, and the
                    // catch block returns null.
                    success = promptDal.UpdateRule(request.Rule, request.NewPriority);
                    log.Debug("promptDAL success " + success.ToString()); 
                }
            }
            catch (Exception e)
            {
                log.Error("Error updating Rule", e);
                return null;
            }

            Group g = null;

            if (success)
            {
                g = promptDal.GetGroup(request.GroupId, true, true, true);
            }

            return g;
        }

        /// <summary>
        /// Reloads the group named by request.GroupId, not one taken from the rule.
        /// </summary>
        public Group Post(AddRule request)
        {
            bool success = false;

            try
            {
                if (Authenticate(Request.Headers["Authorization"]))
                {
                    success = promptDal.CreateRule(request.Rule);
                }
            }
            catch (Exception e)
            {
                log.Error("Error creating Rule", e);
                return null;
            }

            Group g = null;

            if (success)
            {
                g = promptDal.GetGroup(request.GroupId, true, true, true);
            }

            return g;
        }

        /// <summary>
        /// As with AddRule, the reloaded group comes from request.GroupId.
        /// </summary>
        public Group Post(DeleteRule request)
        {
            bool success = false;

            try
            {
                if (Authenticate(Request.Headers["Authorization"]))
                {
                    success = promptDal.DeleteRule(request.Rule);
                }
            }
            catch (Exception e)
            {
                log.Error("Error deleting Rule", e);
                return null;
            }

            Group g = null;

            if (success)
            {
                g = promptDal.GetGroup(request.GroupId, true, true, true);
            }

            return g;
        }

        /// <summary>
        /// Ruleset handlers take the group id from the ruleset itself, so request.RuleSet must be
        /// non-null.
        /// </summary>
        public Group Post(UpdateRuleset request)
        {
            bool success = false;

            try
            {
                if (Authenticate(Request.Headers["Authorization"]))
                {
                    success = promptDal.UpdateRuleSet(request.RuleSet, request.NewPriority);
                }
            }
            catch (Exception e)
            {
                log.Error("Error updating ruleset", e);
                return null;
            }

            Group g = null;

            if (success)
            {
                g = promptDal.GetGroup(request.RuleSet.GroupId, true, true, true);
            }

            return g;
        }

        public Group Post(AddRuleset request)
        {
            bool success = false;

            try
            {
                if (Authenticate(Request.Headers["Authorization"]))
                {
                    success = promptDal.CreateRuleSet(request.RuleSet);
                }
            }
            catch (Exception e)
            {
                log.Error("Error creating ruleset", e);
                return null;
            }

            Group g = null;

            if (success)
            {
                g = promptDal.GetGroup(request.RuleSet.GroupId, true, true, true);
            }

            return g;
        }

        public Group Post(DeleteRuleset request)
        {
            bool success = false;

            try
            {
                if (Authenticate(Request.Headers["Authorization"]))
                {
                    success = promptDal.DeleteRuleSet(request.RuleSet);
                }
            }
            catch (Exception e)
            {
                log.Error("Error deleting ruleset", e);
                return null;
            }

            Group g = null;

            if (success)
            {
                g = promptDal.GetGroup(request.RuleSet.GroupId, true, true, true);
            }

            return g;
        }


        /// <summary>
        /// Returns the parent group, so the caller sees the new group among the parent's children.
        /// </summary>
        public Group Post(AddGroup request)
        {
            bool success = false;

            try
            {
                if (Authenticate(Request.Headers["Authorization"]))
                {
                    success = promptDal.CreateGroup(request.Name, request.ParentId, request.Location, request.Description, request.CustomerName, request.WellatoPropertyId, request.HotelName, request.Category, request.DateFormat, request.Brand);
                }
            }
            catch (Exception e)
            {
                log.Error("Error creating Rule", e);
                return null;
            }

            Group g = null;

            if (success)
            {
                g = promptDal.GetGroup(request.ParentId, true, true, true);
            }

            return g;
        }
        /// <summary>
        /// Calls no Authenticate. It stores client timings with the caller IP and a redacted copy
        /// of the raw headers, and returns false on any exception, including a null ClientTimings.
        /// </summary>
        public bool Post(UpdateClientTimings request)
        {
            log.Debug("Get Client request received");

            bool success = false;

            try
            {
                // The patterns assume the headers render as name=value pairs joined by &. Each
                // Authorization value is replaced up to the next & or the end of the string.
                log.DebugFormat("{0}", Regex.Replace(Request.Headers.Original.ToString(), "Authorization=[^&]*", "Authorization=[redacted]", RegexOptions.IgnoreCase));
                string str = Request.Headers.Original.ToString();
                Regex rgx = new Regex("X-CLIENT-IP=(\\b(?:\\d{1,3}\\.){3}\\d{1,3}\\b)");
                String requestIp = rgx.Match(str).ToString();
                Regex rgx1 = new Regex("(\\b(?:\\d{1,3}\\.){3}\\d{1,3}\\b)");
                request.ClientTimings.IPAddress = rgx1.Match(requestIp).ToString();
                request.ClientTimings.Header = Regex.Replace(str, "Authorization=[^&]*", "Authorization=[redacted]", RegexOptions.IgnoreCase);
                success = promptDal.UpdateClientTiming(request.ClientTimings);
                log.Debug("promptDAL success " + success.ToString());
            }
            catch (Exception e)
            {
                log.Error("Error updating Client Timings", e);
                return false;
            }

            return success;
        }
        /// <summary>
        /// When IsChild is true, the parent group is reloaded instead of the group itself. A null
        /// ParentId then throws outside the try block, so that exception propagates.
        /// </summary>
        public Group Post(UpdateGroup request)
        {
            bool success = false;

            try
            {
                if (Authenticate(Request.Headers["Authorization"]))
                {
                    success = promptDal.UpdateGroup(request.Group);
                }
            }
            catch (Exception e)
            {
                log.Error("Error creating Rule", e);
                return null;
            }

            Group g = null;

            if (success)
            {
                g = promptDal.GetGroup(request.IsChild ? request.Group.ParentId.Value : request.Group.Id, true, true, true);
            }

            return g;
        }

        /// <summary>
        /// PositiveReaction is returned when the DAL is missing or authentication fails as well.
        /// There is no try/catch, so DAL and authentication exceptions propagate.
        /// </summary>
        public Reaction Get(GetResponse request)
        {
            Reaction r = Reaction.PositiveReaction; // default value

            if (promptDal != null)
            {
                if (Authenticate(Request.Headers["Authorization"]))
                {
                    r = promptDal.GetReaction(request.WellatoProfileId, request.PromptId);
                }
            }

            return r;
        }

        /// <summary>
        /// Returns null when the DAL is missing or authentication fails. Exceptions propagate
        /// because there is no try/catch.
        /// </summary>
        public ReactionResults Get(GetReactionResults request)
        {
            ReactionResults results = null;

            if (promptDal != null)
            {
                if (Authenticate(Request.Headers["Authorization"]))
                {
                    results = promptDal.GetReactionResults(request.GroupId, request.PromptId);
                }
            }
            return results;
        }

        /// <summary>
        /// Failures are logged and give null, the same as an unauthenticated call.
        /// </summary>
        public List<RuleTemplate> Get(GetTemplates request)
        {
            List<RuleTemplate> list = null;
            try
            {
                log.Debug("GetTemplates request.");
                if (promptDal != null)
                {
                    if (Authenticate(Request.Headers["Authorization"]))
                    {
                        log.Debug("GetTemplates request authenticated.");
                        list = PromptDAL.GetRuleTemplates();
                    }
                }
            }
            catch (Exception e)
            {
                log.Error("Error retrieving rule templates", e);
            }
            return list;
        }
        /// <summary>
        /// WellatoProfileId carries the group id. Example: "-1" returns the top-level group, "42"
        /// returns group 42 with its contents, and "abc" throws during parsing, so null is
        /// returned.
        /// </summary>
        public Group Get(GetGroup request)
        {
            Group g = null;

            try
            {
                log.Debug("GetPrompts request");

                if (promptDal != null)
                {
                    if (Authenticate(Request.Headers["Authorization"]))
                    {
                        int groupID = Int32.Parse(request.WellatoProfileId);

                        if (groupID == -1) // request for top-level nodes
                        {
                            g = promptDal.GetTopLevelGroup();
                        }
                        else
                        {
                            g = promptDal.GetGroup(groupID, true, true, true);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log.Error("Error retrieving prompts", e);

                return null;
            }

            log.DebugFormat("GetGroups request returning group {0}", request.WellatoProfileId);
            return g;
        }

        /// <summary>
        /// Returns Guid.Empty when authentication fails. There is no try/catch, so a MongoDB error
        /// propagates.
        /// </summary>
        public Guid Post(RegisterFormKey request)
        {
            Guid key = Guid.Empty;

            if (Authenticate(Request.Headers["Authorization"]))
            {
                key = Guid.NewGuid();

                // Example: with the default 5 minutes, a key registered at 10:00 expires at 10:05
                // and is removed by the first registration after that.
                var newKey = new FormKeyData()
                {
                    Key = key,
                    Expiration = DateTime.Now.Add(keyExpiration),
                    SourceIP = Request.RemoteIp
                };

                formKeys.InsertOne(newKey);

                /* clear out old unused keys */
                formKeys.DeleteMany(x => x.Expiration < DateTime.Now);
            }

            return key;
        }
        /// <summary>
        /// Returns InvalidParameters for null properties, Failed when the DAL is missing,
        /// authentication fails or SetResponse returns false, OK on success, and Exception when
        /// anything throws. Because &amp;&amp; short-circuits, SetResponse runs only after
        /// Authenticate has set authenticatedUser.
        /// </summary>
        public OperationStatus Post(GuestResponse request)
        {
            OperationStatus r = OperationStatus.Failed;
            if (request.ResponseProperties != null)
            {
                try
                {
                    log.Debug("GuestResponse request");
                    var resultResId = 0;
                    if (promptDal != null)
                    {
                        if (Authenticate(Request.Headers["Authorization"]) && promptDal.SetResponse(request.ResponseProperties, authenticatedUser, out resultResId))
                        {
                            r = OperationStatus.OK;
                            // The response is already saved here. If ContactSync throws, the
                            // caller receives Exception even though the response was stored.
                            ContactSync(request.ResponseProperties, resultResId);
                        }
                    }
                }
                catch (Exception e)
                {
                    log.Error(string.Format("Error posting response for guest: {0}", request.ResponseProperties.WellatoProfileId), e);
                    r = OperationStatus.Exception;
                }
            }
            else { r = OperationStatus.InvalidParameters; };
            return r;
        }

        /// <summary>
        /// Runs only when sync is enabled, a value is present and all three DALs are assigned, and
        /// does nothing unless the prompt's Collects field is non-empty. The order matters:
        /// UpdateCustomerContact produces the wellatoPropertyId that UpdateProfileContactMethod
        /// needs, and the sync date is stamped last. This method does not undo earlier steps when a
        /// later one fails.
        /// </summary>
        private void ContactSync(Response responseProperties, int pkResponse)
        {
            if (ContactSyncEnabled
                && responseProperties != null
                && responseProperties.Value != null
                && DalveFenDAL != null
                && ProfileDAL != null
                && promptDal != null)

            {
                try
                {
                    // Replaces any Prompt the caller sent with the stored prompt, so Collects
                    // always comes from the DAL.
                    responseProperties.Prompt = promptDal.GetPrompt(responseProperties.PromptId);

                    if (!string.IsNullOrEmpty(responseProperties.Prompt.Collects))
                    {
                        string wellatoPropertyId;
                        ProfileDAL.UpdateCustomerContact(responseProperties, pkResponse, out wellatoPropertyId);
                        DalveFenDAL.UpdateProfileContactMethod(responseProperties, pkResponse, wellatoPropertyId);
                        promptDal.UpdateResponseSyncDate(pkResponse, DateTime.Now);
                    }

                }
                catch (Exception e)
                {
                    log.Error($"Error during Contact Sync: {e}");
                    // Rethrown so that Post(GuestResponse) reports Exception instead of OK.
                    throw new Exception("Error Saving GuestResponse", e);
                }
            }
        }
        /// <summary>
		/// Helper method validates signature and lifetime. 
		/// </summary>
		/// <param name="token">The token to be validated</param>
		/// <param name="issuer">The issuer of the token</param>
		/// <param name="configurationManager">Configuration manager to handle configuration for openidconnect discovery endpoint, used for real time validation</param>
		/// <returns>the validated token as <see cref="JwtSecurityToken"/> or null if invalid</returns>
		private static async Task<JwtSecurityToken> ValidateToken(string token, string issuer, IConfigurationManager<OpenIdConnectConfiguration> configurationManager, CancellationToken ct = default(CancellationToken))
        {
            /* validate our input values */
            if (string.IsNullOrEmpty(token))
            {
                // Empty arguments throw here, and the exception reaches Authenticate's caller
                // through Wait.
                throw new ArgumentNullException(nameof(token));
            }

            if (string.IsNullOrEmpty(issuer))
            {
                throw new ArgumentNullException(nameof(issuer));
            }

            // Fetches the discovery document and its signing keys. A network or parse failure is
            // not caught here and propagates.
            var config = await configurationManager.GetConfigurationAsync(ct);
            var signingCerts = config.SigningKeys;

            var tokenValidationParameters = new TokenValidationParameters
            {
                RequireExpirationTime = true,
                RequireSignedTokens = true,
                ValidateIssuer = true,
                ValidIssuer = issuer,
                ValidateIssuerSigningKey = true,
                IssuerSigningKeys = signingCerts,
                ValidateLifetime = true,
                ClockSkew = TimeSpan.FromMinutes(2),
                ValidateAudience = true,
                ValidAudience = "api://default"
            };

            var tokenHandler = new JwtSecurityTokenHandler();
            try
            {
                SecurityToken validatedToken;
                tokenHandler.ValidateToken(token, tokenValidationParameters, out validatedToken);
                // Gives null if the handler produced a token that is not a JwtSecurityToken.
                return validatedToken as JwtSecurityToken;
            }
            catch (SecurityTokenValidationException)
            {
                // Only SecurityTokenValidationException and its subclasses, such as expired-token
                // or bad-signature failures, turn into null. Other exception types are not caught
                // here.
                return null;
            }
        }
    }
}
