/*
 * Request DTO that posts a password to /validatePassword and gets a bool back.
 */
namespace SSO2Rest.ServiceModel
{
    [ServiceStack.Route("/validatePassword", "POST")]
    public class ValidatePassword: ServiceStack.IReturn<bool>
    {
        public virtual string Password { get; set; }
    }
}
