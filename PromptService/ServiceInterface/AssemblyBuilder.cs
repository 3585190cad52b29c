using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Web.Configuration;
using System.Web.Hosting;
using Wellato.EngageDAL;
using Wellato.PromptLib;
using log4net;

namespace PromptService.ServiceInterface
{
    /// <summary>
    /// The AssemblyBuilder builds the Prompt assembly, which includes both the Prompt Rules and Actions.
    /// It will monitor the database for changes to determine when a new assembly needs to be built.
    /// </summary>
    public class AssemblyBuilder : IDisposable
    {
        private Thread builderThread;
        private bool running;
        private SemaphoreSlim buildSem;

        private Assembly assembly;

        private EngageDAL promptDal;
        private ILog log;

        /// <summary>
        /// Accesses to the generated RuleEvaluator - always check for null
        /// </summary>
        public RuleEvaluator Evaluator
        {
            get;
            protected set;
        }

        /// <summary>
        /// When accessing the Rule Evaluator, this lock must be taken (at least in read mode) since it will prevent
        /// a rebuild from occuring in the meantime.
        /// </summary>
        public ReaderWriterLockSlim BuildLock
        {
            get;
            protected set;
        }

        /// <summary>
        /// Builds the prompt assembly from the given database
        /// </summary>
        /// <param name="dal">The PromptDAL</param>
        public AssemblyBuilder(EngageDAL dal)
        {
            log = log4net.LogManager.GetLogger(typeof(AssemblyBuilder));

            promptDal = dal;
            BuildLock = new ReaderWriterLockSlim();
            CreateBuilderThread();
        }

        /// <summary>
        /// Call this to start a thread that will periodically rebuild, as needed.
        /// </summary>
        public void Start()
        {
            running = true;
            builderThread.Start();
        }

        public void Dispose()
        {
            // Only acts after Start, since the thread runs only then.
            if (running)
            {
                running = false;
                buildSem.Release();
                // Waits for the builder loop to finish its pass and leave, so that it never waits on a
                // disposed semaphore.
                builderThread.Join();
                buildSem.Dispose();
            }
        }

        protected void CreateBuilderThread()
        {
            buildSem = new SemaphoreSlim(0, 1);

            DateTime lastBuild = DateTime.MinValue;
            RuleParser parser = new RuleParser(Path.Combine(HostingEnvironment.ApplicationPhysicalPath, "bin"),
                Path.Combine(HostingEnvironment.ApplicationPhysicalPath, "build"));

            builderThread = new Thread(() =>
                {
                    while (running)
                    {
                        try
                        {

                            // lastBuild starts at DateTime.MinValue, so the first pass builds. A
                            // failed build leaves lastBuild unchanged, so it is retried on the
                            // next pass.
                            if (lastBuild < promptDal.LatestUpdate)
                            {
                                // The write lock is held for the whole fetch and build, so readers
                                // holding BuildLock never see a half-built evaluator.
                                BuildLock.EnterWriteLock();
                                List<Group> groups;
                                RuleParser.BuildStatus results;
                                DateTime buildStart = DateTime.Now;

                                try
                                {
                                    groups = promptDal.GetGroups(true, true);

                                    results = parser.Build(groups, out assembly);

                                    if (results.Success)
                                    {
                                        // The local clock before the groups were read is recorded, not
                                        // promptDal.LatestUpdate, so a change saved during the build is
                                        // built on the next pass.
                                        lastBuild = buildStart;
                                        Evaluator = new RuleEvaluator(groups, assembly, log);
                                    }
                                    else
                                    {
                                        // A failed build clears the evaluator, which is why
                                        // readers must check for null. An exception instead leaves
                                        // the previous evaluator in place.
                                        Evaluator = null;
                                    }
                                }
                                catch (Exception e)
                                {
                                    log.Error("Build error", e);
                                }
                                finally
                                {
                                    BuildLock.ExitWriteLock();
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            log.Error("Error in build thread", e);
                        }
                        finally
                        {
                            // Waits up to 60 seconds between database checks. Dispose releases the
                            // semaphore so the loop wakes early and sees running is false.
                            buildSem.Wait(60000);
                        }
                    }
                });
        }
    }
}
