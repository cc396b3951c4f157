/*
 * Persisted plugin settings. Generate fills in three sample jobs and returns the same object,
 * which CMAN saves when nothing is stored.
 */
using System.Collections.Generic;
using static SharedLibraryCore.Server;
using SharedLibraryCore.Interfaces;

namespace CMAN
{
    class Configuration : IBaseConfiguration
    {
        internal const string _name = "IW4MAdmin";
        public List<JobCFGHelper> CronJobs { get; set; }

        public IBaseConfiguration Generate() {
            // Patterns have six fields with seconds first, matching Job's parse options. A null
            // game targets every server.
            CronJobs = new List<JobCFGHelper>() {
                new JobCFGHelper("0 30 5 * * *", "quit", true, null),
                new JobCFGHelper("1 30 5 * * *", "!!taskkill /F /IM t6rmp.exe ", true, null),
                new JobCFGHelper("*/5 * * * * *", "say \"TEST\"", true, Game.IW4),
            };

            return this;
        }

        public string Name() {
            return "CronManager";
        }
    }
}
