/*
 * Request pairing a Signature with a SessionId; its reply is read as an SSOResponse.
 */
using ServiceStack;
using Wellato.SSO;

namespace SSO2Rest.ServiceModel
{
    public class SSOFederatedLogoff : IReturn<SSOResponse>
    {
        public virtual Signature IDPSignature { get; set; }
        public virtual string SessionId { get; set; }
    }
}
