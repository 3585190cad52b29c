/*
 * DELETE on /trust/{ApplicationId}; TrustedApplication is not in the route, so the client sends it
 * outside the path.
 */
using System;
using ServiceStack;
using Wellato.SSO;

namespace SSO2Rest.ServiceModel
{
    [Route("/trust/{ApplicationId}", "DELETE")]
    public class RemoveTrust : IReturn<SSOResponse>
    {
        public virtual string ApplicationId { get; set; }
        public virtual string TrustedApplication { get; set; }
    }
}
