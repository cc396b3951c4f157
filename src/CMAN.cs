/*
 * Plugin entry point that reads the scheduled-job configuration on load, builds one Job per
 * configured entry and stops them all on unload. The constructor gets the configuration handler
 * under the key "CronManager". OnLoadAsync writes generated defaults first when no saved
 * configuration exists, then reads it back. Each Job arms its own timer when constructed, so a job
 * starts running as soon as OnLoadAsync creates it. The event and tick hooks do nothing, because
 * scheduling is driven by timers and not by server ticks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SharedLibraryCore;
using SharedLibraryCore.Interfaces;

namespace CMAN
{
    public class CMAN : IPlugin
    {
        #region VARIABLES
        private Configuration Config;
        private IManager manager = null;
        private readonly IConfigurationHandler<Configuration> _configurationHandler; 
        /// <summary>
        /// Filled in OnLoadAsync and kept so OnUnloadAsync can stop each job's timer.
        /// </summary>
        private readonly List<Job> jobs = new List<Job>();
        #endregion

        #region IPlugin
        string IPlugin.Name => "CronManager";
                                                                     
        /// <summary>
        /// Major plus minor divided by ten, so assembly version 1.3 reports 1.3f.
        /// </summary>
        public float Version => System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Major 
                                + (System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Minor / 10.0f);
        
        string IPlugin.Author => "[TEAM] Example Author";

        public CMAN(IConfigurationHandlerFactory configurationHandlerFactory)
        {
            _configurationHandler = configurationHandlerFactory.GetConfigurationHandler<Configuration>("CronManager");
        }

        System.Threading.Tasks.Task IPlugin.OnEventAsync(GameEvent E, Server S) {
            return System.Threading.Tasks.Task.CompletedTask;
        }

        System.Threading.Tasks.Task IPlugin.OnLoadAsync(IManager manager) {
            var logger = manager.GetLogger(0);

            // A missing configuration is replaced by the generated defaults and saved, so the read
            // below sees those defaults on first run.
            if (_configurationHandler.Configuration() == null) {
                _configurationHandler.Set((Configuration)new Configuration().Generate());
                _configurationHandler.Save();
            }
            Config = _configurationHandler.Configuration();

            this.manager = manager;

            logger.WriteInfo($"Got {Config.CronJobs.Count} Jobs!");
            foreach (var cfg in Config.CronJobs) {
                logger.WriteInfo($"Loading job: {cfg.ToString()}");
                // Construction parses the cron pattern and arms the timer. A pattern the parser
                // rejects throws here, and the remaining entries are not loaded.
                jobs.Add(new Job(cfg, manager));
            }

            var _assembly = typeof(CMAN).Assembly;
            // The assembly version, a plus sign, then the value of the metadata entry keyed
            // GitHash. Nothing follows the plus when that entry is absent.
            var _version = _assembly.GetName().Version.ToString() + "+" +
                           _assembly.GetCustomAttributes<System.Reflection.AssemblyMetadataAttribute>().FirstOrDefault(attr =>
                               attr.Key == "GitHash")?.Value;
            var versionString = $"Loaded {((IPlugin)this).Name} ({_version}) by {((IPlugin)this).Author} in IW4MAdmin ({manager.Version})!";
            logger.WriteInfo(versionString);
            
            return System.Threading.Tasks.Task.CompletedTask;
        }

        System.Threading.Tasks.Task IPlugin.OnTickAsync(Server S) {
            return System.Threading.Tasks.Task.CompletedTask;
        }

        System.Threading.Tasks.Task IPlugin.OnUnloadAsync() {
            // Stop each timer before dropping the references, so no new tick is scheduled after
            // unload.
            jobs.ForEach(job => job.Stop());
            jobs.Clear();
            return System.Threading.Tasks.Task.CompletedTask;
        }

        #endregion
    }
}
