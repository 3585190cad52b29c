using ServiceStack;
using Wellato.SSO;
using SSO2Rest.ServiceModel;


namespace Wellato.SSO
{
    public class RequestHelper
    {
        public static void BindCSSOHeader(ref JsonServiceClient client, BaseApp app)
        {
            // The header is built for each request, so every request has a nonce and signature of its own.
            client.RequestFilter = httpReq => httpReq.Headers.Add("AUTHORIZATION", CSSOAuth.CreateAuthHeader(app));
        }
    }
}
