/*
 * Empty GET request DTO for /version, answered with a string.
 */
namespace SSO2Rest.ServiceModel
{
    using ServiceStack;

    [Route("/version", HttpMethods.Get)]
    public class Version : IReturn<string>
    {
    }
}
