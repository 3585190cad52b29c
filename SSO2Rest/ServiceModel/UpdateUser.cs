/*
 * Sends a replacement UserProfile by PUT, finding the user through the SessionId path segment
 * instead of a user id.
 */
using System;
using ServiceStack;
using Wellato.SSO;

namespace SSO2Rest.ServiceModel
{
    [Route("/user/{SessionId}/update/{ApplicationId}", "PUT")]
    public class UpdateUser : IReturn<SSOResponse>
    {
        public virtual string SessionId { get; set; }
        public virtual string ApplicationId { get; set; }
        public virtual UserProfile Profile { get; set; }
    }
}
