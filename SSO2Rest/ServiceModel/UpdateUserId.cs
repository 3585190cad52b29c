/*
 * PUT request that supplies a UserCredential body, its UserId and Password, for the user found by
 * SessionId in the path.
 */
using System;
using ServiceStack;
using Wellato.SSO;

namespace SSO2Rest.ServiceModel
{
    [Route("/user/{SessionId}/updateId/{ApplicationId}", "PUT")]
    public class UpdateUserId : IReturn<SSOResponse>
    {
        public virtual string SessionId { get; set; }
        public virtual string ApplicationId { get; set; }
        public virtual UserCredential Credentials { get; set; }
    }
}
