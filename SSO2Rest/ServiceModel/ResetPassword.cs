/*
 * PUT request keyed by path ids; Credentials holds the PasswordCredentials fields UserId,
 * ResetToken, CurrentPassword and NewPassword.
 */
using System;
using ServiceStack;
using Wellato.SSO;

namespace SSO2Rest.ServiceModel
{
    [Route("/user/{UserId}/resetPassword/{ApplicationId}", "PUT")]
    public class ResetPassword : IReturn<SSOResponse>
    {
        public virtual string UserId { get; set; }
        public virtual string ApplicationId { get; set; }
        public virtual PasswordCredentials Credentials { get; set; }
    }
}
