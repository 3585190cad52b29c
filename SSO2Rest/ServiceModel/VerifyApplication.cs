/*
 * Request DTO that posts an application Signature to /application/verify and gets a bool back.
 */
namespace SSO2Rest.ServiceModel
{
    using Wellato.SSO;
    using ServiceStack;

    [Route("/application/verify", HttpMethods.Post)]
    public class VerifyApplication : IReturn<bool>
    {
        public virtual Signature AppSig { get; set; }
    }
}
