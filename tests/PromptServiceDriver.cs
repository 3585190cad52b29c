using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using GuestProfileService.ServiceModel;
using log4net;
using Newtonsoft.Json;
using PromptService.ServiceInterface;
using ServiceStack;
using ServiceStack.Host;
using ServiceStack.Testing;
using Gps = GuestProfileService.ServiceInterface.GuestProfileService;
using Ps = PromptService.ServiceInterface.PromptService;

namespace Tests
{
    /// <summary>
    /// Runs PromptService inside its site's application domain (SiteDomain "PromptService"). Start does what
    /// Global.Application_Start does after AppHost.Init, which stops at ServiceStack's licence check. Call hands a
    /// request DTO (as JSON) to the service's Get/Post method for its type, on a new service instance with a
    /// ServiceStack request carrying the headers, and gives back the result as JSON.
    /// </summary>
    public class PromptServiceDriver : MarshalByRefObject
    {
        public override object InitializeLifetimeService() => null;

        /// <summary>The site's domain, for unloading it.</summary>
        public AppDomain Domain => AppDomain.CurrentDomain;

        log4net.Appender.MemoryAppender events;

        /// <summary>Global.Application_Start from the line after new AppHost().Init(), setting the same statics.</summary>
        public void Start()
        {
            ILog Log = LogManager.GetLogger(typeof(PromptService.Global));
            log4net.Config.XmlConfigurator.Configure(new FileInfo(Path.Combine(HostingEnvironment.ApplicationPhysicalPath, "web.config")));
            // Lets WaitForBuild see the builder's outcome in the log events.
            events = new log4net.Appender.MemoryAppender();
            ((log4net.Repository.Hierarchy.Hierarchy)LogManager.GetRepository()).Root.AddAppender(events);

            Wellato.EngageDAL.EngageDAL dal = null;
            Wellato.DalveFenDAL.DalveFenDAL dalvefenDal = null;
            Wellato.ProfileDAL.GuestProfileDAL profileDal = null;
            AssemblyBuilder builder = null;
            try
            {
                string connString = ConfigurationManager.ConnectionStrings["PromptDB"].ConnectionString;
                string dalvefenConnString = ConfigurationManager.ConnectionStrings["DalveFen"].ConnectionString;
                string norrerioConnString = ConfigurationManager.ConnectionStrings["norreRio"].ConnectionString;
                string templateConnString = ConfigurationManager.ConnectionStrings["TemplateDB"].ConnectionString;

                dal = new Wellato.EngageDAL.EngageDAL(connString, Log, templateConnString);
                dalvefenDal = new Wellato.DalveFenDAL.DalveFenDAL(dalvefenConnString, Log, null);
                profileDal = new Wellato.ProfileDAL.GuestProfileDAL(norrerioConnString, Log);
                builder = new AssemblyBuilder(dal);
            }
            catch (Exception ex)
            {
                Log.Error("Could not connect to DB", ex);
            }

            Ps.PromptDAL = dal;
            Ps.DalveFenDAL = dalvefenDal;
            Ps.ProfileDAL = profileDal;
            Ps.Builder = builder;
            if (Ps.Builder != null)
                Ps.Builder.Start();
        }

        /// <summary>The errors logged since the last call (the site's log file is held by the first domain's log4net).</summary>
        public string Errors() => string.Join("\n", events.PopAllEvents().Where(e => e.Level >= log4net.Core.Level.Error).Select(e => e.RenderedMessage + " " + e.ExceptionObject));

        /// <summary>Where the service asks GuestProfileService for guests (web.config).</summary>
        public string GuestEndpoint => ConfigurationManager.AppSettings["GuestEndpoint"];

        /// <summary>Global.Application_End.</summary>
        public void Stop()
        {
            Ps.Builder?.Dispose();
            Ps.PromptDAL?.Dispose();
        }

        /// <summary>
        /// Waits for the builder thread's next build to end and returns how it ended: the rule parser's
        /// "Build Succeeded!" or "Build Failed." (with the compiler's messages), or the builder's "Build error".
        /// </summary>
        public string WaitForBuild(int seconds)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < until)
            {
                if (events.GetEvents().Any(IsBuildEnd))
                {
                    // The builder logs the compiler's messages and replaces the evaluator before it lets readers in again.
                    Ps.Builder.BuildLock.EnterReadLock();
                    Ps.Builder.BuildLock.ExitReadLock();
                    var messages = events.PopAllEvents().SkipWhile(e => !IsBuildEnd(e)).Where(e => IsBuildEnd(e) || e.LoggerName == typeof(Wellato.PromptLib.RuleParser).FullName);
                    return string.Join("\n", messages.Select(e => e.RenderedMessage));
                }
                Thread.Sleep(200);
            }
            return "no build";
        }

        /// <summary>Waits until the builder's next build has read the groups and hands their code to the compiler.</summary>
        public bool WaitForCompile(int seconds)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < until)
            {
                if (events.GetEvents().Any(e => e.LoggerName == typeof(Wellato.PromptLib.RuleParser).FullName && e.RenderedMessage.Contains("*** Begin code block")))
                    return true;
                Thread.Sleep(5);
            }
            return false;
        }

        /// <summary>Wakes the builder thread for its next pass now, as Dispose does, instead of at the end of its minute.</summary>
        public void Wake() => ((SemaphoreSlim)typeof(AssemblyBuilder).GetField("buildSem", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(Ps.Builder)).Release();

        /// <summary>Whether the builder waits to take its lock for a build.</summary>
        public bool BuildWaiting => Ps.Builder.BuildLock.WaitingWriteCount > 0;

        /// <summary>Holds the builder's lock for reading, as a GetPrompts in progress does, for the given time, on a thread of its own.</summary>
        public void HoldBuildLock(int milliseconds)
        {
            var held = new ManualResetEventSlim();
            new Thread(() =>
            {
                Ps.Builder.BuildLock.EnterReadLock();
                held.Set();
                Thread.Sleep(milliseconds);
                Ps.Builder.BuildLock.ExitReadLock();
            }) { IsBackground = true }.Start();
            held.Wait();
        }

        static bool IsBuildEnd(log4net.Core.LoggingEvent e) =>
            e.RenderedMessage == "Build Succeeded!" || e.RenderedMessage == "Build Failed." || e.RenderedMessage == "Build error";

        /// <summary>
        /// Calls the service's method for the request type named (a PromptService.ServiceModel type), with the
        /// Authorization header and, if given, an X-CLIENT-IP header; returns the result as JSON.
        /// </summary>
        public string Call(string requestType, string requestJson, string authorization, string clientIp = null)
        {
            var type = typeof(PromptService.ServiceModel.Status).Assembly.GetType(requestType, true);
            var method = typeof(Ps).GetMethods().Single(m => (m.Name == "Get" || m.Name == "Post") && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == type);
            // ASP.NET's header collection prints as "name=value&name=value", which UpdateClientTimings reads.
            var headers = HttpUtility.ParseQueryString("");
            if (authorization != null) headers["Authorization"] = authorization;
            if (clientIp != null) headers["X-CLIENT-IP"] = clientIp;
            var service = new Ps { Request = new MockHttpRequest { Headers = new NameValueCollectionWrapper(headers), RemoteIp = "127.0.0.1" } };
            var result = method.Invoke(service, new[] { JsonConvert.DeserializeObject(requestJson, type) });
            return JsonConvert.SerializeObject(result);
        }
    }

    /// <summary>
    /// The part of GuestProfileService's host that PromptService's GetPrompts and GetPrompts2 reach over HTTP
    /// (its web.config's GuestEndpoint), run inside that site's domain (SiteDomain "GuestProfileService")
    /// since the real host stops at ServiceStack's licence check: an HttpListener that binds a GET on
    /// GuestRequest's or GuestRequest3's routes to the request DTO as ServiceStack does (path, then query
    /// string), hands it to a GuestProfileService with the caller's Authorization header, and writes the
    /// result back as ServiceStack's JSON (an HttpError as its status code).
    /// </summary>
    public class GuestProfileHost : MarshalByRefObject
    {
        public override object InitializeLifetimeService() => null;

        public AppDomain Domain => AppDomain.CurrentDomain;

        HttpListener listener;

        public void Start(string prefix)
        {
            // The service's static constructor (settings, DALs, MongoDB) runs at the host's start, as in the site.
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(Gps).TypeHandle);
            listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try { Handle(listener.GetContext()); }
                    catch (Exception) { }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop() => listener?.Close();

        /// <summary>
        /// The request DTO that a request to one of the routes of the given types gives: ServiceStack's route match,
        /// then the path's variables and the query string put in by its StringMapTypeDeserializer (RestPath.CreateRequest's
        /// binding, short of its last step, which asks the AppHost's config).
        /// </summary>
        public static object Bind(Type[] types, string verb, string pathInfo, NameValueCollection query)
        {
            var parts = RestPath.GetPathPartsForMatching(pathInfo);
            var route = types
                .SelectMany(t => t.AllAttributes<RouteAttribute>().Select(r => new RestPath(t, r.Path, r.Verbs, null, null)))
                .Where(r => r.IsMatch(verb, parts))
                .OrderByDescending(r => r.MatchScore(verb, parts)).FirstOrDefault();
            if (route == null) throw new HttpError(HttpStatusCode.NotFound, "NotFound", pathInfo);
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var names = route.Path.Split('/');
            var values = pathInfo.Split('/');
            for (int i = 0; i < names.Length; i++)
                if (names[i].StartsWith("{")) map[names[i].Trim('{', '}')] = Uri.UnescapeDataString(values[i]);
            foreach (var key in query.AllKeys) map[key] = query[key];
            return new ServiceStack.Serialization.StringMapTypeDeserializer(route.RequestType).PopulateFromMap(Activator.CreateInstance(route.RequestType), map, new List<string>());
        }

        static void Handle(HttpListenerContext context)
        {
            int status = 200;
            string body;
            try
            {
                var request = Bind(new[] { typeof(GuestRequest), typeof(GuestRequest3) }, context.Request.HttpMethod, context.Request.Url.AbsolutePath, context.Request.QueryString);
                var headers = new NameValueCollection { { "Authorization", context.Request.Headers["Authorization"] } };
                var service = new Gps { Request = new MockHttpRequest { Headers = new NameValueCollectionWrapper(headers) } };
                var result = typeof(Gps).GetMethod("Get", new[] { request.GetType() }).Invoke(service, new[] { request });
                body = ServiceStack.Text.JsonSerializer.SerializeToString(result, result?.GetType() ?? typeof(object));
            }
            catch (Exception e)
            {
                var error = (e as System.Reflection.TargetInvocationException)?.InnerException ?? e;
                status = (error as HttpError)?.Status ?? 500;
                body = "{\"ResponseStatus\":{\"ErrorCode\":\"" + error.GetType().Name + "\",\"Message\":" + JsonConvert.ToString(error.Message) + "}}";
            }
            var bytes = Encoding.UTF8.GetBytes(body ?? "");
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
