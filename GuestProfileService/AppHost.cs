/*
 * Configures the ServiceStack host, which finds its services in the assembly that holds the guest
 * profile service. It adds admin-only request logging when an app setting allows it, turns off
 * several output formats, and keeps error details out of responses. It also sets TLS 1.2 for
 * outgoing connections.
 */
using Funq;
using ServiceStack;
using System;
using System.Net;
using System.Reflection;

namespace GuestProfileService
{
    public class AppHost : AppHostBase
    {
        public AppHost()
            : base("GuestProfileService", typeof(ServiceInterface.GuestProfileService).Assembly)
        {
        }

        public override void Configure(Container container)
        {
            // The setting is compared case-insensitively with "true"; if the key is missing or has
            // any other value, logging stays off.
            if (System.Configuration.ConfigurationManager.AppSettings["RequestLogsFeature"] != null && System.Configuration.ConfigurationManager.AppSettings["RequestLogsFeature"].ToLower() == "true")
            {
                // Keeps only the last 100 requests, which Admin-role users can view at
                // /RequestLogs.
                Plugins.Add(new RequestLogsFeature
                {
                    RequestLogger = new CsvRequestLogger()
                    ,
                    EnableErrorTracking = true,
                    EnableRequestBodyTracking = true,
                    EnableSessionTracking = false,
                    EnableResponseTracking = true,
                    Capacity = 100,
                    AtRestPath = "/RequestLogs",
                    RequiredRoles = new[] { ServiceStack.Configuration.RoleNames.Admin }
                });
            }
            SetConfig(new HostConfig
            {
                EnableFeatures = Feature.All.Remove(Feature.Csv | Feature.Html | Feature.CustomFormat | Feature.Markdown),
                DebugMode = false,
                WriteErrorsToResponse = false
            });
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }
    }
}
