using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Web.Hosting;

namespace Tests
{
    /// <summary>
    /// An application domain set up for a web app's folder the way Mono's ASP.NET host sets one up
    /// (the folder as base with bin/ probed, its web.config, its physical and virtual paths), so that
    /// code reading ConfigurationManager and HostingEnvironment runs as it does in the site. Each
    /// domain also has its own ServiceStack statics.
    /// </summary>
    public static class SiteDomain
    {
        public static string RepoRoot
        {
            get
            {
                var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Engage.sln"))) dir = dir.Parent;
                return dir.FullName;
            }
        }

        /// <summary>Creates T (a MarshalByRefObject of this assembly) inside a new domain for the site folder.</summary>
        public static T Create<T>(string siteFolder) where T : MarshalByRefObject
        {
            var root = Path.Combine(RepoRoot, siteFolder) + Path.DirectorySeparatorChar;
            var setup = new AppDomainSetup
            {
                ApplicationBase = root,
                PrivateBinPath = "bin",
                PrivateBinPathProbe = "*",
                ConfigurationFile = Path.Combine(root, "web.config"),
            };
            var id = siteFolder + "-" + Guid.NewGuid().ToString("N");
            var domain = AppDomain.CreateDomain(id, null, setup);
            domain.SetData(".appDomain", "*");
            domain.SetData(".appPath", root);
            domain.SetData(".appVPath", "/");
            domain.SetData(".appId", id);
            domain.SetData(".domainId", id);
            domain.SetData(".hostingVirtualPath", "/");
            domain.SetData(".hostingInstallDir", Path.GetDirectoryName(typeof(object).Assembly.Location));
            domain.SetData(".:!MonoAspNetHostedApp!:.", "yes");
            var setHosting = typeof(ApplicationHost).GetMethod("SetHostingEnvironment", BindingFlags.NonPublic | BindingFlags.Static);
            domain.DoCallBack((CrossAppDomainDelegate)Delegate.CreateDelegate(typeof(CrossAppDomainDelegate), setHosting));
            // T's assembly is loaded from a copy in a folder of its own: next to it (or to xunit's shadow copy) lie the
            // test run's copies of the site's assemblies, which the runtime would take for its references, and a type
            // would then come in two copies, the driver's and the site's.
            var own = Path.Combine(RepoRoot, ".run", "site-domain", Process.GetCurrentProcess().Id.ToString(), Path.GetFileName(typeof(T).Assembly.Location));
            if (!File.Exists(own))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(own));
                File.Copy(typeof(T).Assembly.Location, own);
            }
            return (T)domain.CreateInstanceFromAndUnwrap(own, typeof(T).FullName);
        }
    }
}
