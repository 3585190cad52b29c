/*
 * POSTs a SAML assertion string to /session/saml and receives a Session.
 */
using ServiceStack;
using Wellato.SSO;

namespace SSO2Rest.ServiceModel
{
    [Route("/session/saml", "POST")]
    public class SAMLFederatedLogin : IReturn<Session>
    {
        public virtual string SAMLAssertion { get; set; }
    }
}
