/*
 * Ends a session by DELETE, with both ids taken from the path; replies with an SSOResponse.
 */
using System;
using ServiceStack;
using Wellato.SSO;

namespace SSO2Rest.ServiceModel
{
    [Route("/session/{ApplicationId}/{SessionId}", "DELETE")]
    public class Logoff : IReturn<SSOResponse>
    {
        public virtual string ApplicationId {get; set;}
        public virtual string SessionId {get; set;}
    }
}
