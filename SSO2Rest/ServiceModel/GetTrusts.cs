/*
 * GET /trust/{ApplicationId} request; the reply deserializes as a string array.
 */
using System;
using ServiceStack;
using Wellato.SSO;

namespace SSO2Rest.ServiceModel
{
    [Route("/trust/{ApplicationId}", "GET")]
    public class GetTrusts : IReturn<string[]>
    {
        public virtual string ApplicationId { get; set; }
    }
}
