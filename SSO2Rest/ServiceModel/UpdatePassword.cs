/*
 * PUT request identified by SessionId rather than UserId in the path; Credentials carries the
 * current and new passwords.
 */
using System;
using ServiceStack;
using Wellato.SSO;

namespace SSO2Rest.ServiceModel
{
    [Route("/user/{SessionId}/updatePassword/{ApplicationId}", "PUT")]
    public class UpdatePassword : IReturn<SSOResponse>
    {
        public virtual string SessionId { get; set; }
        public virtual string ApplicationId { get; set; }
        public virtual PasswordCredentials Credentials { get; set;}
    }
}
