/*
 * POST on /trust/{ApplicationId} naming one TrustedApplication; the counterpart of RemoveTrust.
 */
using System;
using ServiceStack;
using Wellato.SSO;

namespace SSO2Rest.ServiceModel
{
    [Route("/trust/{ApplicationId}", "POST")]
    public class SetTrust : IReturn<SSOResponse>
    {
        public virtual string ApplicationId { get; set; }
        public virtual string TrustedApplication { get; set; }
    }
}
