/*
 * POSTs Credentials (user id and password) to /session/{ApplicationId}; the reply deserializes as
 * a Session.
 */
using System;
using ServiceStack;
using Wellato.SSO;

namespace SSO2Rest.ServiceModel
{
    [Route("/session/{ApplicationId}", "POST")]
    public class Login : IReturn<Session>
    {
        public virtual string ApplicationId { get; set; }
        public virtual UserCredential Credentials { get; set; }
    }
}
