using ServiceStack;
using Wellato.SSO;
using SSO2Rest.ServiceModel;


namespace Wellato.SSO
{
    public class RequestHelper
    {
        public static void BindCSSOHeader(ref JsonServiceClient client, BaseApp app)
        {
            // The header is built once, so every request on this client repeats the same nonce and
            // signature.
            string authHeader = CSSOAuth.CreateAuthHeader(app);
            client.RequestFilter = httpReq => httpReq.Headers.Add("AUTHORIZATION", authHeader);
        }
    }
}
