/*
 * GET request carrying only the two path ids; the reply is the generic SSOResponse status and
 * message.
 */
using System;
using ServiceStack;
using Wellato.SSO;


namespace SSO2Rest.ServiceModel
{
    [Route("/user/{UserId}/reset/{ApplicationId}", "GET")]
    public class PasswordResetCode : IReturn<SSOResponse>
    {
        public virtual string UserId { get; set; }
        public virtual string ApplicationId { get; set; }
    }
}
