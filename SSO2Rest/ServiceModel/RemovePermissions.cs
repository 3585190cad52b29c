/*
 * DELETE request carrying a whole Permission object, with the application id taken from the path;
 * replies with SSOResponse.
 */
using System;
using ServiceStack;
using Wellato.SSO;

namespace SSO2Rest.ServiceModel
{
    [Route("/permissions/{ApplicationId}", "DELETE")]
    public class RemovePermissions : IReturn<SSOResponse>
    {
        public virtual string ApplicationId { get; set; }
        public virtual Permission UserPermissions { get; set; }
    }
}
