/*
 * Declares the request and response contracts of a guest profile lookup service built on
 * ServiceStack, plus records that are stored in MongoDB. Each Route attribute maps URL path
 * segments onto same-named properties of its class, and IReturn fixes the response type a typed
 * client expects. GuestRequest and GuestRequest3 turn their raw route values into a SearchCriteria
 * through their Search property, which normalises the identifiers and bounds the result limit.
 * Subscribe returns a Guid that SubscriptionRenewal, Unsubscribe and WaitOnProfile take as their
 * SubscriptionId. TriggerProfile and UnsubscribeById instead address a subscriber by its
 * subscriber identifiers. Bson attributes control how documents are read from and written to
 * MongoDB.
 */
namespace GuestProfileService.ServiceModel
{
    using Wellato.ProfileLib;

    using MongoDB.Bson;
    using MongoDB.Bson.Serialization.Attributes;

    using ServiceStack;

    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    #region "ServiceStack Infrastructure Service"

    /// <summary>
    /// Response body of the Deployment request; it holds descriptive data only and has no
    /// behaviour.
    /// </summary>
    public class DeploymentInfo
    {
        public string AssemblyName
        {
            get;
            set;
        }
        public string Version
        {
            get;
            set;
        }
        public string Host
        {
            get;
            set;
        }
        public DbConnectionInfo[] Connections
        {
            get;
            set;
        }

        public DependencyInfo[] Dependencies
        {
            get;
            set;
        }
    }

    /// <summary>
    /// One named database connection and the host it points to, as listed in
    /// DeploymentInfo.Connections.
    /// </summary>
    public class DbConnectionInfo
    {
        public string Name
        {
            get;
            set;
        }
        public string Host
        {
            get;
            set;
        }
    }

    public class DependencyInfo
    {
        public string AssemblyName
        {
            get;
            set;
        }
        public string Version
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Carries no parameters: the route alone selects this request, and the reply is a
    /// DeploymentInfo.
    /// </summary>
    [Route("/deployment")]
    public class Deployment : IReturn<DeploymentInfo>
    {
    }

    /// <summary>
    /// An empty DataContract with no members, so nothing from the query or body binds to it; the
    /// reply is a plain string.
    /// </summary>
    [Route("/status")]
    [DataContract]
    public class Status : IReturn<string>
    {
    }

    [Route("/statusreport")]
    [DataContract]
    public class StatusReport : IReturn<string>
    {
    }

    #endregion

    #region "V1 API"

    /// <summary>
    /// The path supplies the search type, the limit and one to three identifiers. The bykey forms
    /// also supply FormKey, which must parse as a Guid to bind. Properties that the matched route
    /// does not name, such as SearchFilter, GlobalProfile or the dates, can still be set from the
    /// query string.
    /// </summary>
    [Route("/v1/Request/{SearchType}/{ResultsLimit}/{Identifier1}", "GET")]
    [Route("/v1/Request/{SearchType}/{ResultsLimit}/{Identifier1}/{Identifier2}", "GET")]
    [Route("/v1/Request/{SearchType}/{ResultsLimit}/{Identifier1}/{Identifier2}/{Identifier3}", "GET")]
    [Route("/v1/Request/bykey/{FormKey}/{SearchType}/{ResultsLimit}/{Identifier1}", "GET")]
    [Route("/v1/Request/bykey/{FormKey}/{SearchType}/{ResultsLimit}/{Identifier1}/{Identifier2}", "GET")]
    [Route("/v1/Request/bykey/{FormKey}/{SearchType}/{ResultsLimit}/{Identifier1}/{Identifier2}/{Identifier3}", "GET")]
    [Route("/v1/Request/{SearchType}/{ResultsLimit}/{Identifier1}", "GET")]
    public class GuestRequest : IReturn<List<Profile>>
    {
        public GuestSearchType SearchType
        {
            get;
            set;
        }

        /// <summary>
        /// Nullable so that an omitted filter can be told apart from a given one; Search replaces
        /// null with the enum's default value.
        /// </summary>
        public SearchFilterType? SearchFilter
        {
            get;
            set;
        }

        //Required
        public string Identifier1
        {
            get;
            set;
        }

        public string Identifier2
        {
            get;
            set;
        }
        public string Identifier3
        {
            get;
            set;
        }

        /// <summary>
        /// Raw value from the route; Search bounds it to the range 0 to 10000 rather than rejecting
        /// out-of-range input.
        /// </summary>
        public int ResultsLimit
        {
            get;
            set;
        }

        public bool GlobalProfile
        {
            get;
            set;
        }

        /// <summary>
        /// StartDate, EndDate and FormKey are not copied into Search, so code that reads only
        /// Search never sees them.
        /// </summary>
        public DateTime? StartDate
        {
            get;
            set;
        }
        public DateTime? EndDate
        {
            get;
            set;
        }
        public Guid? FormKey { get; set; }

        /// <summary>
        /// Builds a fresh SearchCriteria on every read, so changes made to the returned object are
        /// not kept on the request. Identifier1 and Identifier2 become null when they are missing
        /// or when their text is the word null in any letter case, which lets a client fill a path
        /// slot with that word. Identifier3 is passed through unchanged. For example, Identifier1
        /// "NULL" gives null, and ResultsLimit values of -5, 50 and 25000 give 0, 50 and 10000.
        /// </summary>
        public SearchCriteria Search
        {
            get
            {
                return new SearchCriteria()
                {
                    Identifier1 = this.Identifier1 == null || Identifier1.ToLower() == "null" ? null : Identifier1,
                    Identifier2 = this.Identifier2 == null || Identifier2.ToLower() == "null" ? null : Identifier2,
                    Identifier3 = Identifier3,
                    Type = SearchType,
                    GlobalProfile = GlobalProfile,
                    ResultsLimit = Clamp(this.ResultsLimit, 0, 10000),
                    SearchFilterType = SearchFilter.GetValueOrDefault()
                };
            }
        }

        // possible internal requests
        public int? SearchId { get; set; }
        public int? GroupId { get; set; }

        /// <summary>
        /// Returns min when val is below min, max when it is above max, and otherwise val itself.
        /// Because min is tested first, a value below min would still come back as min even if min
        /// exceeded max. Here it is used only with int.
        /// </summary>
        static T Clamp<T>(T val, T min, T max)
            where T : IComparable<T>
        {
            if (val.CompareTo(min) < 0) return min;
            else if (val.CompareTo(max) > 0) return max;
            else return val;
        }

        /// <summary>
        /// This class does not copy RequestOrigin into Search; GuestRequest3's Search does.
        /// </summary>
        public string RequestOrigin { get; set; }
    }
    #endregion

    #region "V2 API"
    /// <summary>
    /// Only SearchType comes from the path, and every identifier and history field arrives through
    /// the query string. Unlike GuestRequest, this class does no clamping and no handling of the
    /// word null.
    /// </summary>
    [Route("/v2/profile/{SearchType}", "GET")]
    public class GuestRequest2 : IReturn<List<Profile>>
    {
        //Param
        public GuestSearchType SearchType { get; set; }
        public string GuestId { get; set; }
        public string CRMId { get; set; }
        public string ReservationId { get; set; }
        public string MembershipId { get; set; }
        public string EmailAddress { get; set; }
        public string PhoneNumber { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string WellatoPropertyId { get; set; }
        public bool GlobalProfile { get; set; }
        public int ResultsLimit { get; set; }

        //History
        public string RequestWellatoPropertyID { get; set; }
        public int RequestGroupID { get; set; }
        public string RequestAgentID { get; set; }
        public string RequestOrigin { get; set; }

    }
    #endregion

    #region "V3 API"

    /// <summary>
    /// Uses the same route shapes as GuestRequest under /v3. The reply is a single
    /// GuestRequestResults that wraps the profiles with a history id and a success flag, instead of
    /// a bare list.
    /// </summary>
    [Route("/v3/Request/{SearchType}/{ResultsLimit}/{Identifier1}", "GET")]
    [Route("/v3/Request/{SearchType}/{ResultsLimit}/{Identifier1}/{Identifier2}", "GET")]
    [Route("/v3/Request/{SearchType}/{ResultsLimit}/{Identifier1}/{Identifier2}/{Identifier3}", "GET")]
    [Route("/v3/Request/bykey/{FormKey}/{SearchType}/{ResultsLimit}/{Identifier1}", "GET")]
    [Route("/v3/Request/bykey/{FormKey}/{SearchType}/{ResultsLimit}/{Identifier1}/{Identifier2}", "GET")]
    [Route("/v3/Request/bykey/{FormKey}/{SearchType}/{ResultsLimit}/{Identifier1}/{Identifier2}/{Identifier3}", "GET")]
    [Route("/v3/Request/{SearchType}/{ResultsLimit}/{Identifier1}", "GET")]
    public class GuestRequest3 : IReturn<GuestRequestResults>
    {
        public GuestSearchType SearchType
        {
            get;
            set;
        }

        public SearchFilterType? SearchFilter
        {
            get;
            set;
        }

        //Required
        public string Identifier1
        {
            get;
            set;
        }

        public string Identifier2
        {
            get;
            set;
        }
        public string Identifier3
        {
            get;
            set;
        }

        /// <summary>
        /// Can only be bound from the query string, because no route names it; it is also not
        /// copied into Search.
        /// </summary>
        public SearchIdType IdType { get; set; }

        public int ResultsLimit
        {
            get;
            set;
        }

        public bool GlobalProfile
        {
            get;
            set;
        }

        public DateTime? StartDate
        {
            get;
            set;
        }
        public DateTime? EndDate
        {
            get;
            set;
        }
        public Guid? FormKey { get; set; }

        /// <summary>
        /// Applies the same normalisation as GuestRequest.Search, but also copies RequestOrigin
        /// into the criteria.
        /// </summary>
        public SearchCriteria Search
        {
            get
            {
                return new SearchCriteria()
                {
                    Identifier1 = this.Identifier1 == null || Identifier1.ToLower() == "null" ? null : Identifier1,
                    Identifier2 = this.Identifier2 == null || Identifier2.ToLower() == "null" ? null : Identifier2,
                    Identifier3 = Identifier3,
                    Type = SearchType,
                    GlobalProfile = GlobalProfile,
                    ResultsLimit = Clamp(this.ResultsLimit, 0, 10000),
                    SearchFilterType = SearchFilter.GetValueOrDefault(),
                    RequestOrigin = this.RequestOrigin
                };
            }
        }

        // possible internal requests
        public int? SearchId { get; set; }

        public int? GroupId { get; set; }

        /// <summary>
        /// Applies the same bounding as GuestRequest.Clamp; each class keeps its own private copy.
        /// </summary>
        static T Clamp<T>(T val, T min, T max)
            where T : IComparable<T>
        {
            if (val.CompareTo(min) < 0) return min;
            else if (val.CompareTo(max) > 0) return max;
            else return val;
        }

        // History
        public string RequestOrigin
        {
            get;
            set;
        }
    }

    /// <summary>
    /// The CustomerIds list arrives in the POST body, and the reply is a list of
    /// GuestRequestResults.
    /// </summary>
    [Route("/v1/BulkRequest", "POST")]
    public class BulkGuestRequest : IReturn<List<GuestRequestResults>>
    {
        public List<int> CustomerIds { get; set; }
    }

    /// <summary>
    /// Success and ErrorMessage let a reply report a failure in its body, next to the Results list
    /// and a HistoryId.
    /// </summary>
    public class GuestRequestResults
    {
        public List<Profile> Results { get; set; }
        public int HistoryId { get; set; }
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// Inherits HistoryReqResults, so the request object itself also carries Records and Summary
    /// properties.
    /// </summary>
    [Route("/v1/HistoryRequest", "GET")]
    public class HistoryRequest : HistoryReqResults
    {
        // Param
        public string GroupId { get; set; }

        public string SSOUserId { get; set; }
        public string SearchType { get; set; }
        public string RecordType { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }

        public int ResultsLimit { get; set; }
        public bool IncludeSummary { get; set; }

        //History
        public string RequestOrigin { get; set; }
    }

    public class HistoryReqResults
    {
        public List<HistoryRecord> Records { get; set; }
        public HistorySummary Summary { get; set; }
    }

    /// <summary>
    /// PercentMatched and each UsageResults.Amount are text rather than numbers, so a consumer must
    /// parse them before computing with them.
    /// </summary>
    public class HistorySummary
    {
        public List<UsageResults> UsageTimeline { get; set; }
        public List<AgentTimeline> AgentUsageTimeline { get; set; }
        public string PercentMatched { get; set; }
    }

    /// <summary>
    /// Pairs one UserId with its own list of dated UsageResults.
    /// </summary>
    public class AgentTimeline
    {
        public string UserId { get; set; }
        public List<UsageResults> Usage { get; set; }
    }

    public class UsageResults
    {
        public DateTime Date { get; set; }
        public string Amount { get; set; }
    }

    public class HistoryRecord
    {
        public string RecordType { get; set; }
        public string SSOUserId { get; set; }
        public Guid SSOSessionId { get; set; }
        public string SubscriptionIdentifier1 { get; set; }
        public string SubscriptionIdentifier2 { get; set; }
        public int GroupId { get; set; }
        public string SearchType { get; set; }
        public string SearchId1 { get; set; }
        public string SearchId2 { get; set; }
        public string SearchId3 { get; set; }
        public int ResultCount { get; set; }
        public DateTime TimeReceived { get; set; }
        public string ProfileId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string SearchTime { get; set; }
        public string RequestOrigin { get; set; }
    }

    /// <summary>
    /// The route supplies only AppName, so SessionId must come from the query string or the body.
    /// The reply is a Guid, the same type that the bykey routes accept as FormKey.
    /// </summary>
    [Route("/v1/register/{AppName}")]
    public class RegisterFormKey : IReturn<Guid>
    {
        public string AppName { get; set; }
        public Guid SessionId { get; set; }
    }

    /// <summary>
    /// Searches by ReservationId or by SourceGuestId, and each has a bykey form that adds a FormKey
    /// Guid. The arrival range, names and property come from the query string.
    /// </summary>
    [Route("/v1/reservation/id/{ReservationId}", "GET")]
    [Route("/v1/reservation/guest/{SourceGuestId}", "GET")]
    [Route("/v1/reservation/bykey/{FormKey}/id/{ReservationId}", "GET")]
    [Route("/v1/reservation/bykey/{FormKey}/guest/{SourceGuestId}", "GET")]
    public class ReservationSearch : IReturn<List<Reservation>>
    {
        public string ReservationId { get; set; }

        public string SourceGuestId { get; set; }
        public string WellatoPropertyId { get; set; }

        public DateTime? ArrivalFrom { get; set; }

        public DateTime? ArrivalTo { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public Guid? FormKey { get; set; }

        /// <summary>
        /// RequestGroupID is a string here, while GuestRequest2 types its RequestGroupID as an int.
        /// </summary>
        public string RequestWellatoPropertyID { get; set; }
        public string RequestGroupID { get; set; }
        public string RequestAgentID { get; set; }
    }

    /// <summary>
    /// GroupId comes from the path and must parse as an int; the property and the dates come from
    /// the query string.
    /// </summary>
    [Route("/v1/dashboard/{GroupId}", "GET")]
    public class GetPropertyDaily : IReturn<DashboardSummary>
    {
        public string WellatoPropertyId { get; set; }
        public int GroupId { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
    }

    /// <summary>
    /// The routes select the lookup by UserId, by SessionId (which must parse as a Guid), or by the
    /// date path with no identifier in it.
    /// </summary>
    [Route("/v1/searchhistory/id/{UserId}", "GET")]
    [Route("/v1/searchhistory/session/{SessionId}", "GET")]
    [Route("/v1/searchhistory/date", "GET")]
    public class SearchHistoryRequest : IReturn<List<SearchHistory>>
    {
        public string UserId { get; set; }
        public string WellatoPropertyID { get; set; }
        public Guid SessionId { get; set; }
        public string SearchType { get; set; }
        public string RecordType { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }

        public string RequestOrigin { get; set; }
    }

    /// <summary>
    /// The reply is a list of strings for the given source guest; the bykey form also takes a
    /// FormKey Guid.
    /// </summary>
    [Route("/v1/icons/{SourceGuestId}", "GET")]
    [Route("/v1/icons/bykey/{FormKey}/{SourceGuestId}", "GET")]
    public class GetIconForGuest : IReturn<List<String>>
    {
        public string SourceGuestId { get; set; }
        public Guid? FormKey { get; set; }
    }

    /// <summary>
    /// Has no path parameters, so all four identifiers come from the query string.
    /// </summary>
    [Route("/v2/tc/profile", "GET")]
    public class GetTCProfile : IReturn<List<TravelClickGuestInfo>>
    {
        public string CRMProfileId { get; set; }
        public string WellatoPropertyId { get; set; }
        public string SourceProfileId { get; set; }
        public string ReservationId { get; set; }
    }

    #endregion

    #region "Special Requests"
    /// <summary>
    /// GroupId and CustomerId come from the path, with GroupId parsing as an int; the replacement
    /// SpecialRequest array arrives in the POST body.
    /// </summary>
    [Route("/v1/specialrequests/{GroupId}/{CustomerId}", "POST")]
    public class UpdateSpecialRequests : IReturn<OperationResult>
    {
        //Param
        public string WellatoPropertyId { get; set; }
        public int GroupId { get; set; }
        public string CustomerId { get; set; }
        public SpecialRequest[] UpdatedSpecialRequests { get; set; }
    }
    #endregion

    #region "NEW API"

    /// <summary>
    /// With BsonIgnoreExtraElements, the MongoDB driver skips stored fields that have no matching
    /// property instead of throwing during deserialization.
    /// </summary>
    [BsonIgnoreExtraElementsAttribute]
    public class ProfileResults
    {
        public WaitResult Status { get; set; }
        public Guid SubscriptionID { get; set; }
        public GuestSearchType Type { get; set; }
        public string Identifier1 { get; set; }
        public string Identifier2 { get; set; }
        public string Identifier3 { get; set; }
        public SearchFilterType SearchFilterType { get; set; }
        public int? GroupId { get; set; }
        public int? Count { get; set; }
        public DateTime LookupTime { get; set; }
        public List<Profile> GuestProfiles { get; set; }
    }

    /// <summary>
    /// Success, NoProfile and NoSubscription take the values 0, 1 and 2, and each alias below
    /// shares one of those values. As a result, ProfilesRetrieved == Success is true, and either
    /// name may come back when the value is turned into text.
    /// </summary>
    public enum WaitResult
    {
        Success,
        NoProfile,
        NoSubscription,

        // Names GuestProfileService uses for the same values.
        ProfilesRetrieved = Success,
        Pending = NoProfile,
        UnknownSubscriber = NoSubscription
    }

    /// <summary>
    /// Each field is a single number; SubscriptionPerformance keeps fields with the same names as
    /// lists of timers or timestamps.
    /// </summary>
    [BsonIgnoreExtraElementsAttribute]
    public class Statistics
    {
        public int Subscriptions { get; set; }
        public int WaitingTriggers { get; set; }
        public int SubscribersOnHold { get; set; }
        public int ResultsInCache { get; set; }
        public long RollingTriggerLatency { get; set; }
        public int RollingQueryLatency { get; set; }
        public int RollingWaits { get; set; }
        public int RollingTriggers { get; set; }
    }

    /// <summary>
    /// ProfileLimit and TimeoutMinutes are plain ints here, whereas Subscribe makes them nullable
    /// so that a caller may leave them out.
    /// </summary>
    [BsonIgnoreExtraElementsAttribute]
    public class Subscriber
    {
        public string SubscriberId1 { get; set; }
        public string SubscriberId2 { get; set; }
        public int GroupId { get; set; }
        public string IPAddress { get; set; }
        public int ProfileLimit { get; set; }
        public int TimeoutMinutes { get; set; }
        public DateTime LastContact { get; set; }
        public Guid SubscriptionID { get; set; }
        public Wellato.SSO.Session SSOSession { get; set; }
    }

    /// <summary>
    /// GroupId must parse as an int, and SubscriberId2 is optional in the path. The returned Guid
    /// is the SubscriptionId that the renewal, unsubscribe and wait routes take.
    /// </summary>
    [Route("/v1/subscribe/{GroupId}/{SubscriberId1}", "POST")]
    [Route("/v1/subscribe/{GroupId}/{SubscriberId1}/{SubscriberId2}", "POST")]
    public class Subscribe : IReturn<Guid>
    {
        public string SubscriberId1 { get; set; }
        public string SubscriberId2 { get; set; }
        public int GroupId { get; set; }
        public int? ProfileLimit { get; set; }
        public int? TimeoutMinutes { get; set; }
    }

    [Route("/v1/subscribe/{SubscriptionId}", "PUT")]
    public class SubscriptionRenewal : IReturn<OperationResult>
    {
        public Guid SubscriptionId { get; set; }
    }

    [Route("/v1/subscribe/{SubscriptionId}", "DELETE")]
    public class Unsubscribe : IReturnVoid
    {
        public Guid SubscriptionId { get; set; }
    }

    /// <summary>
    /// Addresses the subscription by the subscriber identifier pair instead of the Guid; its only
    /// route requires both segments.
    /// </summary>
    [Route("/v1/subscribebyid/{SubscriberId1}/{SubscriberId2}", "DELETE")]
    public class UnsubscribeById : IReturnVoid
    {
        public string SubscriberId1 { get; set; }
        public string SubscriberId2 { get; set; }
    }

    /// <summary>
    /// Takes the Guid that Subscribe returned; the Status of the reply is a WaitResult.
    /// </summary>
    [Route("/v1/wait/{SubscriptionId}", "GET")]
    public class WaitOnProfile : IReturn<ProfileResults>
    {
        public Guid SubscriptionId { get; set; }
    }

    /// <summary>
    /// Addresses the subscriber by the same one or two identifiers given to Subscribe; the profile
    /// fields arrive from the query string or the body.
    /// </summary>
    [Route("/v1/trigger/{SubscriberId1}", "PUT")]
    [Route("/v1/trigger/{SubscriberId1}/{SubscriberId2}", "PUT")]
    public class TriggerProfile : IReturn<OperationResult>
    {
        public string SubscriberId1 { get; set; }
        public string SubscriberId2 { get; set; }
        public string ProfileId { get; set; }
        public string ProfileSource { get; set; }
        public string ReservationId { get; set; }
        public string MembershipId { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
    }

    [Route("/v1/stats", "GET")]
    public class GetStats : IReturn<Statistics>
    {
    }

    [Route("/v1/subscribers", "GET")]
    public class GetSubscribers : IReturn<List<Subscriber>>
    {
    }

    /// <summary>
    /// Keeps raw rolling samples, one entry per event or measurement, under the same field names as
    /// Statistics.
    /// </summary>
    [BsonIgnoreExtraElementsAttribute]
    public class SubscriptionPerformance
    {
        public List<Guid> SubscribersOnHold { get; set; }
        public List<LatencyTimer> RollingTriggerLatency { get; set; }
        public List<LatencyTimer> RollingQueryLatency { get; set; }
        public List<DateTime> RollingWaits { get; set; }
        public List<DateTime> RollingTriggers { get; set; }
    }

    /// <summary>
    /// One timed sample: when it was taken and how many milliseconds it lasted.
    /// </summary>
    public class LatencyTimer
    {
        public DateTime TimeStamp { get; set; }
        public int Milliseconds { get; set; }
    }

    /// <summary>
    /// Log record of one subscription operation, with its outcome in Status and optional result
    /// counts and timing.
    /// </summary>
    [BsonIgnoreExtraElementsAttribute]
    public class SubscriptionEvent
    {
        /// <summary>
        /// Stored as the member name rather than its number, so reordering EventType keeps stored
        /// documents readable, but renaming a member does not.
        /// </summary>
        [BsonRepresentation(BsonType.String)]
        public EventType Event { get; set; }
        public string SubscriberId1 { get; set; }

        /// <summary>
        /// When a stored document lacks this element, the property is set to null on read.
        /// </summary>
        [BsonDefaultValue(null)]
        public string SubsciberId2 { get; set; }

        /// <summary>
        /// The search type is also stored by name, so the same reorder-versus-rename rule applies.
        /// </summary>
        [BsonRepresentation(BsonType.String)]
        public GuestSearchType SearchType { get; set; }
        public string ProfileId { get; set; }
        public string ProfileSource { get; set; }
        public string ReservationId { get; set; }
        public string MembershipId { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }

        [BsonRepresentation(BsonType.String)]
        public EventStatus Status { get; set; }
        /// <summary>
        /// Nullable so that an event which produced no count or timing can leave these unset.
        /// </summary>
        public int? ProfileResults { get; set; }
        public int? OperationMilliseconds { get; set; }
        public string Detail { get; set; }
        public DateTime Occurred { get; set; }

        public enum EventType
        {
            Subscribe,
            Unsubscribe,
            Trigger,
            WaitOnProfile,
            Pickup
        }

        /// <summary>
        /// Also stored by name, through the BsonRepresentation attribute on the Status property.
        /// </summary>
        public enum EventStatus
        {
            Success,
            Failed,
            Error,
            UnknownSubscriber,
            AuthenticationFailed,
            AlreadySubscribed
        }
    }

    #endregion
}
