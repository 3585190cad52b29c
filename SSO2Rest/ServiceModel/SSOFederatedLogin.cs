/*
 * Federated login POST to /session/sso: a Signature plus the user's id and domain, answered with a
 * Session.
 */
using ServiceStack;
using Wellato.SSO;

namespace SSO2Rest.ServiceModel
{
    [Route("/session/sso", "POST")]
    public class SSOFederatedLogin : IReturn<Session>
    {
        public virtual Signature IDPSignature{get; set;}
        public virtual string UserId {get; set;}
        public virtual string UserDomain {get; set;}
    }
}
