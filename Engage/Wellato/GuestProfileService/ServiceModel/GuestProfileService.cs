/*
 * Declares the ServiceStack request and response types for guest profile lookups, reservation
 * lookups, app registration and a status check. ServiceStack binds each {Name} segment of a
 * matching route to the property with the same name, and fills the other properties from the query
 * string or body. IReturn<T> fixes the response type that typed clients deserialize into. The
 * request classes hold only data and have no behaviour.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Wellato.ProfileLib;
using ServiceStack;

namespace Wellato.GuestProfileService.ServiceModel
{
    /// <summary>
    /// No verb is given, so this route matches any HTTP method; AppName is the only field it binds.
    /// </summary>
    [Route("/v1/register/{AppName}")]
    public class RegisterFormKey : IReturn<Guid>
    {
        public virtual string AppName{ get; set; }
    }

    /// <summary>
    /// Each 'bykey' route fills FormKey from the path, and the other routes leave it null.
    /// Identifier2 and Identifier3 stay null on the shorter routes. GlobalProfile and Search appear
    /// in no route, so they can only come from the query string or body.
    /// </summary>
    [Route("/v1/Request/bykey/{FormKey}/{SearchType}/{ResultsLimit}/{Identifier1}/{Identifier2}", "GET")]
    [Route("/v1/Request/{SearchType}/{ResultsLimit}/{Identifier1}", "GET")]
    [Route("/v1/Request/{SearchType}/{ResultsLimit}/{Identifier1}/{Identifier2}", "GET")]
    [Route("/v1/Request/bykey/{FormKey}/{SearchType}/{ResultsLimit}/{Identifier1}/{Identifier2}/{Identifier3}", "GET")]
    [Route("/v1/Request/{SearchType}/{ResultsLimit}/{Identifier1}/{Identifier2}/{Identifier3}", "GET")]
    [Route("/v1/Request/bykey/{FormKey}/{SearchType}/{ResultsLimit}/{Identifier1}", "GET")]
    public class GuestRequest : IReturn<List<Profile>>
    {
        public virtual GuestSearchType SearchType { get; set; }
        public virtual string Identifier1 { get; set; }
        public virtual string Identifier2 { get; set; }
        public virtual string Identifier3 { get; set; }
        public virtual int ResultsLimit { get; set; }
        public virtual bool GlobalProfile{ get; set; }
        public virtual Guid? FormKey { get; set; }
        public virtual SearchCriteria Search{ get; set; }
    }
    /// <summary>
    /// Only SourceGuestId, ReservationId and FormKey are bound from the path. The property,
    /// arrival-range and name filters can only come from the query string, and the DateTime? fields
    /// stay null when they are omitted.
    /// </summary>
    [Route("/v1/reservation/bykey/{FormKey}/guest/{SourceGuestId}", "GET")]
    [Route("/v1/reservation/guest/{SourceGuestId}", "GET")]
    [Route("/v1/reservation/bykey/{FormKey}/id/{ReservationId}", "GET")]
    [Route("/v1/reservation/id/{ReservationId}", "GET")]
    public class ReservationSearch : IReturn<List<Reservation>>
    {
        public virtual string ReservationId { get; set; }
        public virtual string SourceGuestId { get; set; }
        public virtual string WellatoPropertyId { get; set; }
        public virtual DateTime? ArrivalFrom { get; set; }
        public virtual DateTime? ArrivalTo { get; set; }
        public virtual string FirstName { get; set; }
        public virtual string LastName { get; set; }
        public virtual Guid? FormKey { get; set; }
    }

    /// <summary>
    /// These routes have the same shapes as GuestRequest under /v1/Summary, and bind the same
    /// fields into the same List&lt;Profile&gt; response type.
    /// </summary>
    [Route("/v1/Summary/{SearchType}/{ResultsLimit}/{Identifier1}/{Identifier2}", "GET")]
    [Route("/v1/Summary/{SearchType}/{ResultsLimit}/{Identifier1}/{Identifier2}/{Identifier3}", "GET")]
    [Route("/v1/Summary/bykey/{FormKey}/{SearchType}/{ResultsLimit}/{Identifier1}/{Identifier2}/{Identifier3}", "GET")]
    [Route("/v1/Summary/{SearchType}/{ResultsLimit}/{Identifier1}", "GET")]
    [Route("/v1/Summary/bykey/{FormKey}/{SearchType}/{ResultsLimit}/{Identifier1}", "GET")]
    [Route("/v1/Summary/bykey/{FormKey}/{SearchType}/{ResultsLimit}/{Identifier1}/{Identifier2}", "GET")]
    public class GuestSummaryRequest : IReturn<List<Profile>>
    {
        public virtual GuestSearchType SearchType { get; set; }
        public virtual string Identifier1 { get; set; }
        public virtual string Identifier2 { get; set; }
        public virtual string Identifier3 { get; set; }
        public virtual int ResultsLimit { get; set; }
        public virtual bool GlobalProfile { get; set; }
        public virtual Guid? FormKey { get; set; }
        public virtual SearchCriteria Search{ get; set; }
    }
    
    [DataContract]
    public class GuestSearchResponse
    {
        /// <summary>
        /// Profiles starts as an empty list, so an instance built in code never exposes a null
        /// collection before profiles are added.
        /// </summary>
        public GuestSearchResponse()
        {
            Profiles = new List<Profile>();
        }
        [DataMember]
        public virtual List<Profile> Profiles{ get; set; }
    }

    [Route("/v1/status")]
    [DataContract]
    public class Status : IReturn<string>
    {

    }
}
