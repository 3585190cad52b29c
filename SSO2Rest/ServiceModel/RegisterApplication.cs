/*
 * POSTs an ApplicationInfo body to /application and reads back a RegistrationResponse.
 */
using ServiceStack;
using Wellato.SSO;

namespace SSO2Rest.ServiceModel
{
    [Route("/application", "POST")]
    public class RegisterApplication : IReturn<RegistrationResponse>
    {
        public virtual ApplicationInfo AppInfo { get; set; }
    }
}
