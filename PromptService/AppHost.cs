using ServiceStack;
using System.Web;
using System.Net;

namespace PromptService
{
    public class AppHost : AppHostBase
    {
        /// <summary>
        /// Default constructor.
        /// Base constructor requires a name and assembly to locate web service classes. 
        /// </summary>
        public AppHost()
            : base("PromptService", typeof(PromptService.ServiceInterface.PromptService).Assembly) {}

        /// <summary>
        /// Application specific configuration
        /// </summary>
        public override void Configure(Funq.Container container)
        {
            // Applies to every outbound connection in the process and allows only TLS 1.2, which
            // .NET 4.5 does not enable by default.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }
    }
}
