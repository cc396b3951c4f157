/*
 * One job entry as stored in the configuration: a six-field cron pattern, the command text, a flag
 * to run even with players connected, and an optional game filter. Job copies these values when it
 * is constructed.
 */
using SharedLibraryCore;
using SharedLibraryCore.Interfaces;
using NCrontab;

namespace CMAN
{
    class JobCFGHelper
    {
        public string cron { get; set; }
        public string command { get; set; }
        public bool ignorePlayers { get; set; }
        /// <summary>
        /// Null means the job targets every server.
        /// </summary>
        public Server.Game? game { get; set; }


        public JobCFGHelper(string cron, string command, bool ignorePlayers, Server.Game? game) {
            this.cron = cron;
            this.command = command;
            this.ignorePlayers = ignorePlayers;
            this.game = game;
        }

        /// <summary>
        /// Allows an entry to be created first and have its properties set afterwards.
        /// </summary>
        public JobCFGHelper() { }

        public override string ToString() {
            return base.ToString() + $" CRON pattern: \"{cron}\", Command: \"{command}\", ignorePlayers: \"{ignorePlayers}\" and game: \"{game}\"";
        }
    }
}
