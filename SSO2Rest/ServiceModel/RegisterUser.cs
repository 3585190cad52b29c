/*
 * Registration request: UserId and ApplicationId come from the path, while Profile carries the
 * remaining user data in the POST body.
 */
using System;
using ServiceStack;
using Wellato.SSO;

namespace SSO2Rest.ServiceModel
{
    [Route("/user/{UserId}/register/{ApplicationId}", "POST")]
    public class RegisterUser : IReturn<RegistrationResponse>
    {
        public virtual string UserId { get; set; }
        public virtual string ApplicationId { get; set; }
        public virtual UserProfile Profile {get; set;}
    }
}
