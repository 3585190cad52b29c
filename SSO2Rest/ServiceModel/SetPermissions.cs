/*
 * POSTs one Permission, whose Permissions may hold comma-separated values, to
 * /permissions/{ApplicationId}; replies with SSOResponse.
 */
using System;
using ServiceStack;
using Wellato.SSO;

namespace SSO2Rest.ServiceModel
{
    [Route("/permissions/{ApplicationId}", "POST")]
    public class SetPermissions : IReturn<SSOResponse>
    {
        public virtual string ApplicationId { get; set; }
        public virtual Permission UserPermissions { get; set; }
    }
}
