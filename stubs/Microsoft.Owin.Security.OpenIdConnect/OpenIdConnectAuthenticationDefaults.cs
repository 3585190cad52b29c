// Stand-in for the unserved package Microsoft.Owin.Security.OpenIdConnect: the default authentication type.
namespace Microsoft.Owin.Security.OpenIdConnect
{
    public static class OpenIdConnectAuthenticationDefaults
    {
        public const string AuthenticationType = "OpenIdConnect";
    }
}
