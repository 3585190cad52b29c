/*
 * GET request DTO whose two route segments fill ApplicationId and SessionId, answered with a
 * Session.
 */
namespace SSO2Rest.ServiceModel
{
    using Wellato.SSO;
    using ServiceStack;

    [Route("/session/verify/{ApplicationId}/{SessionId}", HttpMethods.Get)]
    public class VerifySession : IReturn<Session>
    {
        public virtual string ApplicationId { get; set; }

        public virtual string SessionId { get; set; }
    }
}
