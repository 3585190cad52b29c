/*
 * GET request with both ids in the path; its IReturn<string> reply is read as one plain string.
 */
using System;
using ServiceStack;
using Wellato.SSO;

namespace SSO2Rest.ServiceModel
{
    [Route("/user/{UserId}/challenge/{ApplicationId}", "GET")]
    public class PasswordChallenge : IReturn<string>
    {
        public virtual string UserId { get; set; }
        public virtual string ApplicationId { get; set; }
    }
}
