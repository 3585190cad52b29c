/*
 * Parameterless GET /status request whose reply is read as a plain string.
 */
using ServiceStack;

namespace SSO2Rest.ServiceModel
{
    [Route("/status", "GET")]
    public class Status : IReturn<string>
    {
    }
}
