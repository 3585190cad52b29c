/*
 * Starts the web application by configuring log4net from web.config, initializing the ServiceStack
 * host, and then building the data access objects and an AssemblyBuilder from four named
 * connection strings. Those objects are handed to static properties of PromptService so its
 * handlers can reach them. Setup runs only while the static dal is null, and a failure is logged
 * rather than rethrown. On application end the builder is disposed before the dal it was created
 * with.
 */
using System;
using System.Web;
using System.Web.Hosting;
using System.IO;
using System.Linq;
using log4net;
using System.Reflection;
using PromptService.ServiceInterface;

namespace PromptService
{
    public class Global : System.Web.HttpApplication
    {
        public ILog Log { get; protected set; }

        /// <summary>
        /// Static so the dal and builder are shared across HttpApplication instances, while the
        /// other two DALs are per-instance fields.
        /// </summary>
        private static Wellato.EngageDAL.EngageDAL dal;
        private Wellato.DalveFenDAL.DalveFenDAL dalvefenDal;
        private Wellato.ProfileDAL.GuestProfileDAL profileDal;
        private static AssemblyBuilder builder;

        protected void Application_Start(object sender, EventArgs e)
        {
            Log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
            log4net.Config.XmlConfigurator.Configure(new FileInfo(Path.Combine(HostingEnvironment.ApplicationPhysicalPath ,"web.config")));
            new AppHost().Init();
            
            // Once dal is set, later starts skip all of this setup, including the assignments to
            // the service.
            if (dal == null)
            {
                Log.Debug("Creating DAL and AssemblyBuilder");
                try
                {
                    // Each lookup throws if the named connection string is absent, which lands in
                    // the catch below.
                    string connString = System.Configuration.ConfigurationManager.ConnectionStrings["PromptDB"].ConnectionString;
                    string dalvefenConnString = System.Configuration.ConfigurationManager.ConnectionStrings["DalveFen"].ConnectionString;
                    string norrerioConnString = System.Configuration.ConfigurationManager.ConnectionStrings["norreRio"].ConnectionString;
                    string templateConnString = System.Configuration.ConfigurationManager.ConnectionStrings["TemplateDB"].ConnectionString;

                    dal = new Wellato.EngageDAL.EngageDAL(connString, this.Log, templateConnString);
                    this.dalvefenDal = new Wellato.DalveFenDAL.DalveFenDAL(dalvefenConnString, this.Log, null);
                    this.profileDal = new Wellato.ProfileDAL.GuestProfileDAL(norrerioConnString, this.Log);
                    builder = new AssemblyBuilder(dal);
                }
                catch (Exception ex)
                {
                    this.Log.Error("Could not connect to DB", ex);
                }

                // Runs even after a caught failure, so the service receives null for anything not
                // yet constructed.
                PromptService.ServiceInterface.PromptService.PromptDAL = dal;
                PromptService.ServiceInterface.PromptService.DalveFenDAL = dalvefenDal;
                PromptService.ServiceInterface.PromptService.ProfileDAL = profileDal;
                PromptService.ServiceInterface.PromptService.Builder = builder;
                // Builder stays null when construction failed, so Start is skipped.
                if (PromptService.ServiceInterface.PromptService.Builder != null)
                {
                    PromptService.ServiceInterface.PromptService.Builder.Start();
                }
            }
        }

        // Fixes options request in cross-domain scenario
        protected void Application_BeginRequest(object sender, EventArgs e)
        {
            // Cross-origin preflight requests get their response flushed here at the start of the
            // request.
            if (Request.Headers.AllKeys.Contains("Origin") && Request.HttpMethod == "OPTIONS")
            {
                Response.Flush();
            }
        }

        // At the application's end, not at the disposal of one of its HttpApplication instances: the
        // data access object and the builder are shared by the whole application.
        protected void Application_End(object sender, EventArgs e)
        {
            // The builder goes first because it was created over the dal. Nulling both lets a
            // later start rebuild them.
            if (builder != null)
            {
                builder.Dispose();
                builder = null;
            }

            if (dal != null)
            {
                dal.Dispose();
                dal = null;
            }
        }
    }
}
